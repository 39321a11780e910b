using RenriRia.Core.Data;
using RenriRia.Core.Models;

namespace RenriRia.Core.Sms;

public sealed class OptOutSyncResult
{
    public bool Ok { get; init; }
    public int Fetched { get; init; }          // how many the provider returned
    public int TotalNow { get; init; }         // local table size afterwards
    public string? Error { get; init; }
}

/// <summary>
/// Keeps the local opt-out table and the provider's unsubscribe list in step. The local table is
/// what blocks sends; provider calls are skipped when either credential is blank.
/// </summary>
public sealed class OptOutService
{
    private const int PageSize = 200;

    private readonly SettingsStore _settings;
    private readonly OptOutRepository _repo;
    private readonly IMobileMessageClient _client;

    public OptOutService(SettingsStore settings, OptOutRepository repo, IMobileMessageClient client)
    { _settings = settings; _repo = repo; _client = client; }

    public int LocalCount() => _repo.Count();
    public IReadOnlyList<OptOut> All() => _repo.All();
    public bool IsOptedOut(string e164) => _repo.IsOptedOut(e164);

    /// <summary>
    /// Both are trimmed, so whitespace-only values count as missing.
    /// </summary>
    private (string User, string Pass) Credentials() => (
        (_settings.Get("sms_api_key", "") ?? "").Trim(),
        _settings.GetSecret("sms_api_secret").Trim());

    /// <summary>Pull the unsubscribe list from Mobile Message and union it into the
    /// local table. Additive — a number the provider no longer lists is the one case
    /// a full sync would un-block, so we never delete locally. Paginates until the
    /// provider returns a short page.</summary>
    public async Task<OptOutSyncResult> SyncFromProviderAsync(CancellationToken ct = default)
    {
        var (user, pass) = Credentials();
        if (user.Length == 0 || pass.Length == 0)
            return new OptOutSyncResult { Error = "Add your Mobile Message API keys first (Settings ▸ SMS & sending)." };

        int fetched = 0;
        // Requests offsets 0, 200, 400… until a page has fewer than 200 numbers; a list of exactly
        // 400 costs one extra empty request.
        for (int offset = 0; ; offset += PageSize)
        {
            ct.ThrowIfCancellationRequested();
            var page = await _client.GetUnsubscribesAsync(user, pass, PageSize, offset, ct).ConfigureAwait(false);
            // Numbers added from earlier pages stay in the local table when a later page fails.
            if (!page.Ok)
                return new OptOutSyncResult { Error = page.Error ?? "Could not read the unsubscribe list." };
            foreach (var raw in page.Numbers)
            {
                var e164 = PhoneNumbers.NormaliseAu(raw);
                // Entries that don't normalise are skipped and not counted in fetched.
                if (e164 is null) continue;
                _repo.Add(e164, "Mobile Message sync");
                fetched++;
            }
            if (page.Numbers.Count < PageSize) break;   // short page → that was the last one
        }
        return new OptOutSyncResult { Ok = true, Fetched = fetched, TotalNow = _repo.Count() };
    }

    /// <summary>Add a number to the STOP list (local + provider). Returns an error
    /// string on failure, or null on success. The local add is kept even if the
    /// provider call fails — the local table is what actually blocks sends.</summary>
    public async Task<string?> AddAsync(string number, string? reason, CancellationToken ct = default)
    {
        var e164 = PhoneNumbers.NormaliseAu(number);
        if (e164 is null) return "That doesn't look like a valid mobile number.";
        // Added locally before calling the provider, so the block holds even if that call fails or
        // throws.
        _repo.Add(e164, reason);

        var (user, pass) = Credentials();
        if (user.Length == 0 || pass.Length == 0) return null;   // local-only is fine
        // The provider takes national format, e.g. +61412345678 → 0412345678.
        var res = await _client.AddUnsubscribeAsync(user, pass, PhoneNumbers.ToMobileMessageNational(e164), ct).ConfigureAwait(false);
        return res.Ok ? null : "Saved locally, but Mobile Message rejected the opt-out: " + res.Error;
    }

    /// <summary>Re-opt a number back in (local + provider DELETE). Returns an error
    /// string on failure, or null on success.</summary>
    public async Task<string?> RemoveAsync(string e164, CancellationToken ct = default)
    {
        // Used as given, unlike AddAsync which normalises first, so callers should pass the stored
        // E.164 form.
        _repo.Remove(e164);
        var (user, pass) = Credentials();
        if (user.Length == 0 || pass.Length == 0) return null;
        var res = await _client.RemoveUnsubscribeAsync(user, pass, PhoneNumbers.ToMobileMessageNational(e164), ct).ConfigureAwait(false);
        return res.Ok ? null : "Removed locally, but Mobile Message rejected the change: " + res.Error;
    }
}
