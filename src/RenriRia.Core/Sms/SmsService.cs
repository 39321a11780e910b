/*
 * Sends one SMS through the provider client and keeps a local log of every attempt. Status derives
 * the mode from saved settings: no key or secret means not configured, keys without the live flag
 * mean dry-run, and both mean live. SendAsync fills in the workshop name, normalises the number,
 * then checks in order for an invalid number, an opt-out and a not-live mode before it calls the
 * provider. Each path writes exactly one log row and returns its id with the outcome.
 */
using RenriRia.Core.Data;
using RenriRia.Core.Models;

namespace RenriRia.Core.Sms;

public sealed class SmsService
{
    private readonly SettingsStore _settings;
    private readonly SmsLogRepository _log;
    private readonly IMobileMessageClient _client;
    private readonly OptOutRepository _optOuts;

    public SmsService(SettingsStore settings, SmsLogRepository log, IMobileMessageClient client, OptOutRepository optOuts)
    { _settings = settings; _log = log; _client = client; _optOuts = optOuts; }

    public SmsStatusInfo Status()
    {
        // Settings are read fresh on each call, so a change takes effect on the next Status or
        // SendAsync.
        var key = (_settings.Get("sms_api_key", "") ?? "").Trim();
        var secret = _settings.GetSecret("sms_api_secret").Trim();
        var configured = key.Length > 0 && secret.Length > 0;
        var live = _settings.GetBool("sms_live", false);
        string state, label;
        if (!configured) { state = "ready"; label = "Ready to link"; }
        else if (!live)  { state = "dryrun"; label = "Keys saved — dry-run mode"; }
        else             { state = "live"; label = "LIVE — sending real SMS"; }
        return new SmsStatusInfo
        {
            Configured = configured,
            Live = live,
            ApiKey = key,
            HasSecret = secret.Length > 0,
            Sender = (_settings.Get("sms_sender", "") ?? "").Trim(),
            State = state,
            Label = label,
        };
    }

    public async Task<SendResult> SendAsync(string to, string body, long? bookingId = null,
        long? campaignId = null, CancellationToken ct = default)
    {
        var st = Status();
        // A missing or blank workshop name falls back to "My Company", so {entity} never renders
        // empty.
        var ws = (_settings.Get("sms_workshop_name", "My Company") ?? "").Trim();
        if (ws.Length == 0) ws = "My Company";
        // Entity is per-deployment config (the workshop/licensee name), not per-
        // recipient — so resolve it here and let {entity} work in every send path.
        body = SmsTemplates.Render(body, new Dictionary<string, string> { ["entity"] = ws });
        // For example "0412 345 678" becomes "+61412345678"; only null input or input with no
        // digits gives null.
        var dest = PhoneNumbers.NormaliseAu(to);
        if (dest is null)
        {
            // The raw input is logged because there is no normalised number; the body is already
            // rendered.
            var logId = _log.Insert(to, body, "failed", bookingId, null, "No valid destination number.", campaignId);
            return new SendResult { Outcome = SendOutcome.Failed, LogId = logId, Error = "No valid destination number." };
        }
        // STOP handling: a recipient who has opted out (replied STOP or was added by
        // hand) never gets another message; the attempt is logged as suppressed.
        if (_optOuts.IsOptedOut(dest))
        {
            var logId = _log.Insert(dest, body, "suppressed", bookingId, null,
                "Recipient has opted out (unsubscribed).", campaignId);
            return new SendResult { Outcome = SendOutcome.Suppressed, LogId = logId, Error = null };
        }
        // The opt-out check comes first, so an opted-out number is logged as suppressed even in
        // dry-run mode; dry-run logs without calling the provider.
        if (!st.Configured || !st.Live)
        {
            var logId = _log.Insert(dest, body, "dry_run", bookingId, null, null, campaignId);
            return new SendResult { Outcome = SendOutcome.DryRun, LogId = logId };
        }
        // Live: this provider also needs a registered Sender ID.
        var apiKey = st.ApiKey;
        var apiSecret = _settings.GetSecret("sms_api_secret");
        var fromNum = st.Sender;

        MobileMessageResult r;
        try
        {
            // The provider gets the national form, for example 0412345678 for +61412345678, while
            // the log keeps the E.164 form.
            r = await _client.SendAsync(apiKey, apiSecret,
                PhoneNumbers.ToMobileMessageNational(dest), body, fromNum, ct).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            // Covers a client that throws instead of returning an error result; the exception
            // message becomes the logged error.
            var logId = _log.Insert(dest, body, "failed", bookingId, null, ex.Message, campaignId);
            return new SendResult { Outcome = SendOutcome.Failed, LogId = logId, Error = ex.Message };
        }
        // A failed result without error text is logged as "Unknown send error."; the provider
        // message id is stored whatever the outcome.
        bool ok = r.Ok; string? error = ok ? null : (r.Error ?? "Unknown send error.");
        var finalLogId = _log.Insert(dest, body, ok ? "sent" : "failed", bookingId, r.MessageId, error, campaignId);
        return new SendResult { Outcome = ok ? SendOutcome.Sent : SendOutcome.Failed, LogId = finalLogId, Error = error };
    }
}
