namespace RenriRia.Core.Sms;

public sealed class ReceivedSms
{
    public string From { get; init; } = "";

    public string Body { get; init; } = "";

    /// <summary>Raw GMT stamp from Mobile Message: <c>yyyy-mm-dd hh:mm:ss</c>.</summary>
    public string? ReceivedAtRaw { get; init; }

    /// <summary>
    /// The provider's id, which the inbox cache uses to drop duplicates.
    /// </summary>
    public string? MessageId { get; init; }
}
