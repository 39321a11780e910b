namespace RenriRia.Core.Data;

/// <summary>How <see cref="SettingsStore"/> keeps secrets at rest: DPAPI on Windows, passthrough elsewhere.</summary>
public interface ISecretProtector
{
    string Protect(string plaintext);
    string Unprotect(string stored);
    /// <summary>
    /// Tells whether a stored value is already in protected form.
    /// </summary>
    bool IsProtected(string stored);
}
