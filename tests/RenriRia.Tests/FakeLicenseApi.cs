using RenriRia.Core.Licensing;

namespace RenriRia.Tests;

/// <summary>A test's own licence server: answers a snapshot paid until the given day. Nothing outside the tests has one.</summary>
public sealed class FakeLicenseApi : ILicenseApi
{
    private readonly DateOnly _paidUntil;

    public FakeLicenseApi(DateOnly paidUntil) => _paidUntil = paidUntil;

    /// <summary>
    /// Every check succeeds with the same paid-until day and echoes back the key it was given. The
    /// machine id is never looked at.
    /// </summary>
    public Task<LicenseApiResult> CheckAsync(string licenceKey, string machineId, CancellationToken ct = default)
        => Task.FromResult(new LicenseApiResult { Ok = true, LicenceKey = licenceKey, Snapshot = new LicenseSnapshot { State = "active", PaidUntil = _paidUntil } });

    /// <summary>
    /// Registration always returns the fixed key "TEST-KEY", whatever the request holds, so tests
    /// can activate without knowing a key.
    /// </summary>
    public Task<LicenseApiResult> RegisterAsync(RegisterRequest request, CancellationToken ct = default)
        => Task.FromResult(new LicenseApiResult { Ok = true, LicenceKey = "TEST-KEY", Snapshot = new LicenseSnapshot { State = "active", PaidUntil = _paidUntil } });

    /// <summary>Writes an active licence into the database behind <paramref name="services"/>, as a registration would.</summary>
    public static Task ActivateAsync(RenriRia.Core.AppServices services)
        => new LicenseService(services.Settings, new FakeLicenseApi(DateOnly.FromDateTime(DateTime.Today).AddDays(30)))
            .RegisterAsync("Test Pty Ltd", "billing@test.invalid", null);
}
