/*
 * Pairs a send outcome with an optional log row id and error text; Status turns the outcome into
 * the same lowercase strings that SmsService writes to the log.
 */
namespace RenriRia.Core.Models;

public enum SendOutcome { Queued, Sent, Failed, DryRun, Suppressed }

public static class SendOutcomeExtensions
{
    /// <summary>
    /// Queued is the only value without its own case, so it falls to the default "queued".
    /// </summary>
    public static string ToStatusString(this SendOutcome outcome) => outcome switch
    {
        SendOutcome.Sent => "sent",
        SendOutcome.Failed => "failed",
        SendOutcome.DryRun => "dry_run",
        SendOutcome.Suppressed => "suppressed",
        _ => "queued",
    };
}

public sealed class SendResult
{
    public SendOutcome Outcome { get; init; }
    public long? LogId { get; init; }
    public string? Error { get; init; }
    public string Status => Outcome.ToStatusString();
}
