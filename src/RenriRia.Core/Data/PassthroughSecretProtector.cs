/*
 * Implements the secret interface with no transformation: values pass through unchanged, and none
 * count as protected.
 */
namespace RenriRia.Core.Data;

/// <summary>Non-Windows implementation: identity (no protection).</summary>
public sealed class PassthroughSecretProtector : ISecretProtector
{
    public string Protect(string plaintext) => plaintext;
    public string Unprotect(string stored) => stored;
    public bool IsProtected(string stored) => false;
}
