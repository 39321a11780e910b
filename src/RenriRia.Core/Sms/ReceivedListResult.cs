/*
 * Result of a received-SMS fetch; Messages starts as an empty list.
 */
namespace RenriRia.Core.Sms;

public sealed class ReceivedListResult
{
    public bool Ok { get; init; }

    public List<ReceivedSms> Messages { get; init; } = new();

    public string? Error { get; init; }

    public int HttpCode { get; init; }
}
