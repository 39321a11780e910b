namespace RenriRia.Core.Sms;

/// <summary>
/// Outcome of one Mobile Message call, with the HTTP status alongside Ok.
/// </summary>
public sealed class MobileMessageResult
{
    public bool Ok { get; init; }

    /// <summary>Quote this if asking Mobile Message support about a specific message.</summary>
    public string? MessageId { get; init; }

    public string? Error { get; init; }

    public int HttpCode { get; init; }
}
