namespace RenriRia.Core.Licensing;

/// <summary>Active: sending allowed. Lapsed: past paid-until plus grace. ReadOnly: no key or never checked.</summary>
public enum LicenseStatus { Active, Lapsed, ReadOnly }

/// <summary>The licence server's two calls; <see cref="LicenseApiClient"/> is the real one.</summary>
public interface ILicenseApi
{
    Task<LicenseApiResult> CheckAsync(string licenceKey, string machineId, CancellationToken ct = default);
    Task<LicenseApiResult> RegisterAsync(RegisterRequest request, CancellationToken ct = default);
}

/// <summary>Checks the signature on a licence response (<see cref="EcdsaLicenseVerifier"/>).</summary>
public interface ILicenseVerifier
{
    /// <summary>
    /// canonical is the text the signature covers; the signature comes base64url-encoded.
    /// </summary>
    bool Verify(string canonical, string signatureBase64Url);
}
