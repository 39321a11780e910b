/*
 * Plain data record for a campaign: item code, from/to dates held as strings, message text,
 * optional creator id, creation time, and recipient, sent, dry-run and failed counts.
 */
namespace RenriRia.Core.Models;

public sealed class Campaign
{
    public long Id { get; init; }
    public string ItemCode { get; init; } = "";
    public string DateFrom { get; init; } = "";
    public string DateTo { get; init; } = "";
    public string Message { get; init; } = "";
    public long? CreatedBy { get; init; }
    public int RecipientCount { get; init; }
    public int SentCount { get; init; }
    public int DryRunCount { get; init; }
    public int FailedCount { get; init; }
    public DateTime CreatedAt { get; init; }
}
