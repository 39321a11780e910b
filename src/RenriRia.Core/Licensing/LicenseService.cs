using System.Globalization;
using RenriRia.Core.Data;

namespace RenriRia.Core.Licensing;

/// <summary>
/// Monthly licence state (spec §10.2-§10.5): pure local computation over the cached
/// snapshot and object store. The network only happens when a UI calls Refresh/Register.
///
/// Cache (spec §10.3), plain settings rows:
///   config_json "license_paid_until"   YYYY-MM-DD (from /licence/check.php)
///   config_json "license_price_ex_gst" e.g. "60.00"
///   config_json "license_currency"     "AUD"
///   config_json "license_invoice_url"  (from /licence/check.php)
///   config_json "license_last_check_utc" ISO 8601 UTC timestamp
///   store "licence_key"                the key
/// </summary>
public sealed class LicenseService
{
    /// <summary>
    /// Extra days after paid_until during which the licence still counts as active.
    /// </summary>
    public const int GraceDays = 7;
    public static readonly decimal DefaultPriceExGst = 60.00m;
    public const string DefaultCurrency = "AUD";

    private readonly SettingsStore _settings;
    private readonly ILicenseApi _api;
    private readonly Func<DateTimeOffset> _clock;

    public LicenseService(SettingsStore settings, ILicenseApi api, Func<DateTimeOffset>? clock = null)
    {
        _settings = settings;
        _api = api;
        // Local time is used because the status compares against the local calendar day.
        _clock = clock ?? (() => DateTimeOffset.Now);
    }

    /// <summary>True when a (non-blank) licence key is saved.</summary>
    public bool HasLicenceKey => _settings.GetSecret("licence_key").Trim().Length > 0;

    /// <summary>Anonymous install id, created once and stored in config_json "license_install_id" (spec §10.1).</summary>
    public string MachineId
    {
        get
        {
            string id = (_settings.Get("license_install_id", "") ?? "").Trim();
            if (id.Length == 0)
            {
                // Created on first read and persisted, so later reads return the same 32-hex-digit
                // id.
                id = Guid.NewGuid().ToString("N");
                _settings.Set("license_install_id", id);
            }
            return id;
        }
    }

    /// <summary>Saves the licence key (Licence settings tab).</summary>
    public void SetLicenceKey(string? key) => _settings.SetSecret("licence_key", (key ?? "").Trim());

    /// <summary>Computes licence status from the cached snapshot. No network.</summary>
    public LicenseInfo Load() => Build(false, null, null, null);

    /// <summary>Calls check.php with the saved key, then recomputes from the refreshed cache (spec §10.4).</summary>
    public async Task<LicenseInfo> RefreshAsync(CancellationToken ct = default)
    {
        string key = _settings.GetSecret("licence_key").Trim();
        if (key.Length == 0)
            return Build(false, null, null, null); // nothing to refresh

        var result = await _api.CheckAsync(key, MachineId, ct).ConfigureAwait(false);
        // Only a successful result that carries a snapshot touches the cache. A failed check
        // leaves the last known state in place, so an offline install keeps its status.
        if (result.Ok && result.Snapshot is { } snap)
        {
            CacheSnapshot(snap);
            // The message is not cached, so only the result of this call shows it; Load never
            // does.
            return Build(false, null, snap.Message, snap.InvoiceUrl);
        }
        return Build(true, result.Error, null, null); // failure: cached state wins
    }

    /// <summary>Registers a new business, stores the returned key, caches the first snapshot (spec §10.5).</summary>
    public async Task<(bool Ok, string? Error)> RegisterAsync(string entityName, string email, string? abn, CancellationToken ct = default)
    {
        var result = await _api.RegisterAsync(new RegisterRequest
        {
            EntityName = entityName,
            Email = email,
            Abn = abn,
            MachineId = MachineId,
        }, ct).ConfigureAwait(false);

        if (!result.Ok)
            return (false, result.Error);

        // An empty key in the reply leaves any previously stored key untouched.
        if (!string.IsNullOrEmpty(result.LicenceKey))
            _settings.SetSecret("licence_key", result.LicenceKey);
        if (result.Snapshot is { } snap)
            CacheSnapshot(snap);
        return (true, null);
    }

    /// <summary>Persists a parsed server snapshot into the cache keys above.</summary>
    private void CacheSnapshot(LicenseSnapshot snap)
    {
        // paid_until and the invoice URL are always overwritten, with blanks when absent, so an
        // old date cannot outlive a response without one. Price and currency are kept unless the
        // response supplies them.
        _settings.Set("license_paid_until", snap.PaidUntil?.ToString("yyyy-MM-dd") ?? "");
        if (snap.PriceExGst is { } price)
            _settings.Set("license_price_ex_gst", price.ToString("0.00", CultureInfo.InvariantCulture));
        if (!string.IsNullOrWhiteSpace(snap.Currency))
            _settings.Set("license_currency", snap.Currency.Trim());
        _settings.Set("license_invoice_url", snap.InvoiceUrl ?? "");
        // The round-trip "o" format is what ParseUtc reads back with RoundtripKind.
        _settings.Set("license_last_check_utc", _clock().UtcDateTime.ToString("o", CultureInfo.InvariantCulture));
    }

    private LicenseInfo Build(bool lastFailed, string? lastError, string? message, string? invoiceUrl)
    {
        bool hasKey = HasLicenceKey;
        // A blank or malformed cached date parses to null, which makes the status ReadOnly.
        DateOnly? paidUntil = ParseDate(_settings.Get("license_paid_until", null));
        decimal price = ParseDecimal(_settings.Get("license_price_ex_gst", null)) ?? DefaultPriceExGst;
        string currency = (_settings.Get("license_currency", DefaultCurrency) ?? DefaultCurrency).Trim();
        // A stored blank currency also falls back to the default.
        if (currency.Length == 0) currency = DefaultCurrency;
        string cachedInvoice = _settings.Get("license_invoice_url", "") ?? "";
        DateTime? lastCheck = ParseUtc(_settings.Get("license_last_check_utc", null));

        // For example, paid until the 10th gives active until the 17th.
        DateOnly? activeUntil = paidUntil?.AddDays(GraceDays);
        DateOnly today = DateOnly.FromDateTime(_clock().LocalDateTime);

        // Without a key or a cached date the status is ReadOnly. Otherwise it is Active through
        // the last grace day inclusive, and Lapsed from the next day.
        LicenseStatus status = !hasKey || activeUntil is null
            ? LicenseStatus.ReadOnly
            : today <= activeUntil.Value ? LicenseStatus.Active : LicenseStatus.Lapsed;

        // A URL from this call wins over the cached one; blank values from either source become
        // null.
        string? invoice = !string.IsNullOrWhiteSpace(invoiceUrl)
            ? invoiceUrl
            : (!string.IsNullOrWhiteSpace(cachedInvoice) ? cachedInvoice : null);

        return new LicenseInfo
        {
            Status = status,
            HasLicenceKey = hasKey,
            PaidUntil = paidUntil,
            ActiveUntil = activeUntil,
            PriceExGst = price,
            Currency = currency,
            Message = message,
            InvoiceUrl = invoice,
            LastCheckedUtc = lastCheck,
            LastCheckFailed = lastFailed,
            LastError = lastError,
        };
    }

    private static DateOnly? ParseDate(string? s)
        => DateOnly.TryParseExact(s, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d) ? d : null;

    private static decimal? ParseDecimal(string? s)
        => decimal.TryParse(s, NumberStyles.Number, CultureInfo.InvariantCulture, out var d) ? d : null;

    private static DateTime? ParseUtc(string? s)
        => DateTime.TryParse(s, CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var d) ? d : null;
}
