namespace RenriRia.Core.Licensing;

/// <summary>Parsed licence state from the server (spec §2.3). Treat absent fields as unknown — never as lapsed.</summary>
public sealed class LicenseSnapshot
{
    /// <summary>"active" | "expired" | "suspended" | "not_found" | "testing". Unknown/null → "can't tell".</summary>
    public string? State { get; init; }
    /// <summary>
    /// Null when the server omitted the field or sent something other than yyyy-MM-dd.
    /// </summary>
    public DateOnly? PaidUntil { get; init; }
    /// <summary>Per period, excluding GST (spec §10.9). Defaults to 60.00 until a response says otherwise.</summary>
    public decimal? PriceExGst { get; init; }
    public string? Currency { get; init; }
    public string? Message { get; init; }
    public string? InvoiceUrl { get; init; }        // where "open invoice"/"make payment" goes
}

/// <summary>Outcome of a /licence/check.php or /licence/register.php call.</summary>
public sealed class LicenseApiResult
{
    public bool Ok { get; init; }
    /// <summary>Human-readable failure. Only set when <see cref="Ok"/> is false.</summary>
    public string? Error { get; init; }
    public LicenseSnapshot? Snapshot { get; init; }
    /// <summary>Returned by register.php so the app can store the key it was given.</summary>
    public string? LicenceKey { get; init; }

    /// <summary>
    /// Only Ok and Error are set, so Snapshot and LicenceKey stay null on failure.
    /// </summary>
    public static LicenseApiResult Fail(string error) => new() { Ok = false, Error = error };
}

/// <summary>
/// Abn is the only optional field. The others default to empty strings, never null.
/// </summary>
public sealed class RegisterRequest
{
    public string EntityName { get; init; } = "";
    public string? Abn { get; init; }
    public string Email { get; init; } = "";
    public string MachineId { get; init; } = "";
}

/// <summary>Licence status computed from the cached snapshot.</summary>
public sealed class LicenseInfo
{
    public LicenseStatus Status { get; init; }
    public bool HasLicenceKey { get; init; }
    public DateOnly? PaidUntil { get; init; }
    /// <summary>Paid-until date plus the grace period.</summary>
    public DateOnly? ActiveUntil { get; init; }
    /// <summary>
    /// Not nullable here, because LicenseService substitutes its default when no price is cached.
    /// </summary>
    public decimal PriceExGst { get; init; }
    public string Currency { get; init; } = "AUD";
    public string? Message { get; init; }
    public string? InvoiceUrl { get; init; }
    public DateTime? LastCheckedUtc { get; init; }
    public bool LastCheckFailed { get; init; }
    public string? LastError { get; init; }

    /// <summary>
    /// Lapsed, ReadOnly and any other status all count as not active.
    /// </summary>
    public bool IsActive => Status == LicenseStatus.Active;
}
