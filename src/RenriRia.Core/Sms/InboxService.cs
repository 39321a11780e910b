namespace RenriRia.Core.Sms;

using System.Globalization;
using RenriRia.Core.Data;
using RenriRia.Core.Models;

/// <summary>
/// Everything the Inbox screen needs, kept away from the UI: the local cache, syncing it from Mobile
/// Message, and folding contact names onto numbers for display.
/// </summary>
public sealed class InboxService
{
    private const int PageSize = 100;

    /// <summary>
    /// A sync reads at most 50 pages of 100, so 5,000 messages. The loop stops there even if more
    /// remain.
    /// </summary>
    private const int MaxPages = 50;

    private readonly SettingsStore _settings;

    private readonly InboundRepository _repo;

    private readonly ContactRepository _contacts;

    private readonly IMobileMessageClient _client;

    public InboxService(
        SettingsStore settings,
        InboundRepository repo,
        ContactRepository contacts,
        IMobileMessageClient client)
    {
        _settings = settings;
        _repo = repo;
        _contacts = contacts;
        _client = client;
    }

    private (string Key, string Secret) Credentials()
        => ((_settings.Get("sms_api_key", "") ?? "").Trim(), _settings.GetSecret("sms_api_secret").Trim());

    /// <summary>Replies can only be fetched if there are credentials to do it with.</summary>
    public bool IsConfigured()
    {
        var (key, secret) = Credentials();
        return key.Length > 0 && secret.Length > 0;
    }

    public int UnreadTotal() => _repo.UnreadTotal();

    public void MarkRead(string e164) => _repo.MarkRead(e164);

    /// <summary>
    /// One line per person who has written back, named from the Contacts table where that number is known
    /// and showing the bare number where it isn't. Never a raw <c>+614…</c>.
    /// </summary>
    public IReadOnlyList<ConversationSummary> Conversations()
    {
        var list = _repo.Conversations();
        // With nothing to name, the contacts lookup is skipped.
        if (list.Count == 0) return list;

        var names = _contacts.AllNames();
        foreach (var convo in list)
        {
            // A contact stored with an empty name still falls back to the national number.
            convo.DisplayName = names.TryGetValue(convo.Number, out var name) && name.Length > 0
                ? name
                : PhoneNumbers.ToMobileMessageNational(convo.Number);
        }

        return list;
    }

    public IReadOnlyList<ConversationMessage> Thread(string e164) => _repo.Thread(e164);

    /// <summary>How a number reads in the thread header: the contact's name, or the bare number.</summary>
    public string DisplayNameFor(string e164)
    {
        var name = _contacts.NameFor(e164);
        return name is { Length: > 0 } ? name : PhoneNumbers.ToMobileMessageNational(e164);
    }

    /// <summary>
    /// Pulls received messages from Mobile Message page by page and keeps only what isn't already in the
    /// local cache. Safe to call on every open — duplicates are dropped against the message's own id.
    /// </summary>
    public async Task<InboxSyncResult> SyncFromProviderAsync(CancellationToken ct = default)
    {
        var (key, secret) = Credentials();
        if (key.Length == 0 || secret.Length == 0)
        {
            return new InboxSyncResult { Error = "Add your Mobile Message API keys first (Settings ▸ SMS & sending)." };
        }

        int added = 0;
        int offset = 0;

        for (int page = 0; page < MaxPages; page++)
        {
            // Checked before each page so a cancel never starts another request.
            ct.ThrowIfCancellationRequested();

            var result = await _client.GetReceivedAsync(key, secret, PageSize, offset, ct).ConfigureAwait(false);
            if (!result.Ok)
            {
                // Rows inserted from earlier pages stay, but their count is not reported.
                return new InboxSyncResult { Error = result.Error ?? "Could not read replies from Mobile Message." };
            }

            foreach (var msg in result.Messages)
            {
                var e164 = PhoneNumbers.NormaliseAu(msg.From);
                // Senders that don't normalise to an Australian number are skipped and not
                // counted.
                if (e164 is null) continue;

                // Only rows that Insert reports as new are counted.
                if (_repo.Insert(e164, msg.Body ?? "", msg.MessageId, ParseWhen(msg.ReceivedAtRaw))) added++;
            }

            // A short page means the end. An exactly full last page costs one more request.
            if (result.Messages.Count < PageSize) break;
            offset += PageSize;
        }

        return new InboxSyncResult { Ok = true, NewMessages = added };
    }

    /// <summary>
    /// <c>receivedAt</c> arrives as GMT (<c>2011-01-31 14:21:49</c>). Best-effort: a row that won't parse
    /// still lands, it just lands now rather than when the reply actually came in.
    /// </summary>
    private static DateTime ParseWhen(string? raw)
    {
        if (!string.IsNullOrWhiteSpace(raw) &&
            DateTime.TryParse(raw, CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal, out var utc))
        {
            // Converted to local time to match the DateTime.Now fallback. At UTC+11, 14:21:49 GMT
            // becomes 01:21:49 the next day.
            return utc.ToLocalTime();
        }

        return DateTime.Now;
    }
}
