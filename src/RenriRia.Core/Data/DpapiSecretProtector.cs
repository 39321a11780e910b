using System;
using System.Security.Cryptography;
using System.Text;

namespace RenriRia.Core.Data;

/// <summary>
/// Windows implementation: wraps values with DPAPI (<c>ProtectedData</c>), prefixed so stored values are
/// self-describing. Uses CurrentUser scope.
/// </summary>
public sealed class DpapiSecretProtector : ISecretProtector
{
    private const string Prefix = "dpapi:";
    /// <summary>
    /// Protect and Unprotect must use identical entropy. Changing it makes every stored value fail
    /// to decrypt, and Unprotect then returns "".
    /// </summary>
    private static readonly byte[] Entropy = Encoding.UTF8.GetBytes("RenriRia.v1");

    /// <summary>
    /// The prefix test is ordinal and case-sensitive.
    /// </summary>
    public bool IsProtected(string stored) => !string.IsNullOrEmpty(stored) && stored.StartsWith(Prefix, StringComparison.Ordinal);

    public string Protect(string plaintext)
    {
        if (string.IsNullOrEmpty(plaintext)) return plaintext;
        // Off Windows the value is stored plain with no prefix, so Unprotect later returns it
        // unchanged.
        if (!OperatingSystem.IsWindows()) return plaintext;
        var cipher = ProtectedData.Protect(Encoding.UTF8.GetBytes(plaintext), Entropy, DataProtectionScope.CurrentUser);
        return Prefix + Convert.ToBase64String(cipher);
    }

    public string Unprotect(string stored)
    {
        // A value without the prefix comes back unchanged, so plain stored values still read
        // correctly.
        if (string.IsNullOrEmpty(stored) || !IsProtected(stored)) return stored;
        if (!OperatingSystem.IsWindows()) return stored;
        try
        {
            // The range drops the six-character prefix before base64 decoding.
            var cipher = Convert.FromBase64String(stored[Prefix.Length..]);
            var plain = ProtectedData.Unprotect(cipher, Entropy, DataProtectionScope.CurrentUser);
            return Encoding.UTF8.GetString(plain);
        }
        catch (Exception ex) when (ex is CryptographicException or FormatException)
        {
            // Decrypt failed — the DB was copied to another machine (or the user profile was reset).
            // Fall back to empty so the caller can re-prompt rather than crash.
            return "";
        }
    }
}
