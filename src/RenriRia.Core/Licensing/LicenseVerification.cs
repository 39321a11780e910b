using System.Security.Cryptography;
using System.Text;

namespace RenriRia.Core.Licensing;

/// <summary>
/// Verifies the ECDSA signature on licence responses (companion spec §2.2).
/// The backend signs a fixed canonical string — it must match <see cref="Canonical"/>
/// byte for byte — and base64url-encodes the DER signature.
/// </summary>
public sealed class EcdsaLicenseVerifier : ILicenseVerifier
{
    private readonly string _spkiBase64;

    public EcdsaLicenseVerifier(string? spkiBase64) => _spkiBase64 = spkiBase64 ?? "";

    /// <summary>True once a public key has been configured.</summary>
    public bool IsEnabled => !string.IsNullOrWhiteSpace(_spkiBase64);

    /// <summary>
    /// Accepts every response while no public key is configured (<see cref="IsEnabled"/> false);
    /// otherwise a valid signature is required.
    /// </summary>
    public bool Verify(string canonical, string signatureBase64Url)
    {
        // While no public key is configured, every response passes, unsigned ones included.
        if (!IsEnabled) return true;
        if (string.IsNullOrEmpty(signatureBase64Url)) return false;
        // A malformed key or signature throws, and the catch turns that into a failed
        // verification.
        try
        {
            using var ecdsa = ECDsa.Create();
            // The key is standard base64 SubjectPublicKeyInfo, while the signature arrives as
            // base64url.
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(_spkiBase64), out _);
            byte[] sig = FromBase64Url(signatureBase64Url);
            byte[] data = Encoding.UTF8.GetBytes(canonical);
            // The signature is SHA-256 over the UTF-8 bytes and must be DER-encoded, not raw r||s.
            return ecdsa.VerifyData(data, sig, HashAlgorithmName.SHA256, DSASignatureFormat.Rfc3279DerSequence);
        }
        catch { return false; }
    }

    /// <summary>Canonical string for signature verification (companion spec §2.2).</summary>
    public static string Canonical(string licenceKey, DateOnly? paidUntil)
        => $"v1|{licenceKey}|{(paidUntil?.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture) ?? "")}";

    internal static byte[] FromBase64Url(string s)
    {
        string p = s.Replace('-', '+').Replace('_', '/');
        // This restores stripped padding: a length of 2 mod 4 needs "==" and 3 mod 4 needs "=", so
        // a 22-character input becomes 24.
        p = (p.Length % 4) switch { 2 => p + "==", 3 => p + "=", _ => p };
        return Convert.FromBase64String(p);
    }
}
