/*
 * Plain data record for one received message: sender number, text, receipt time, read flag and
 * optional provider id.
 */
namespace RenriRia.Core.Models;

public sealed class InboundMessage
{
    public long Id { get; init; }
    public string FromNumber { get; init; } = "";
    public string Body { get; init; } = "";
    public DateTime ReceivedAt { get; init; }
    public bool IsRead { get; init; }
    public string? ProviderMessageId { get; init; }
}
