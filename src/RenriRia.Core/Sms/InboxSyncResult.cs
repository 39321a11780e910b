namespace RenriRia.Core.Sms;

/// <summary>
/// Outcome of one inbox sync. Every failure carries an Error message.
/// </summary>
public sealed class InboxSyncResult
{
    public bool Ok { get; init; }

    /// <summary>Messages newly added this run (already-known ones are skipped).</summary>
    public int NewMessages { get; init; }

    public string? Error { get; init; }
}
