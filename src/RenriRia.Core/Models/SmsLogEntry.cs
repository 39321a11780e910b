/*
 * Plain data record for one SMS log row: destination, text, status (defaulting to "queued"),
 * optional booking and campaign links, provider message id, error and creation time.
 */
namespace RenriRia.Core.Models;

public sealed class SmsLogEntry
{
    public long Id { get; init; }
    public string ToNumber { get; init; } = "";
    public string Body { get; init; } = "";
    public string Status { get; init; } = "queued";
    public long? BookingId { get; init; }
    public long? CampaignId { get; init; }
    public string? CampaignCode { get; init; }
    public string? ProviderMessageId { get; init; }
    public string? Error { get; init; }
    public DateTime CreatedAt { get; init; }
}
