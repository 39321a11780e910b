namespace RenriRia.Core.Models;

public sealed class ConversationMessage
{
    /// <summary>
    /// True for a reply received from the number; false for a message this app sent, which is when
    /// Status applies.
    /// </summary>
    public bool Inbound { get; init; }
    public string Body { get; init; } = "";
    public DateTime At { get; init; }
    public string? Status { get; init; }          // outbound only
}

public sealed class ConversationSummary
{
    public string Number { get; init; } = "";
    /// <summary>
    /// Settable, unlike the other properties, so the name can be filled in after the summary is
    /// built.
    /// </summary>
    public string? DisplayName { get; set; } = "";      // resolved from the contact list
    public string LastMessage { get; init; } = "";
    public DateTime LastAt { get; init; }
    public bool LastWasInbound { get; init; }

    // Unread = inbound replies from this number that haven't been opened yet.
    public int UnreadCount { get; init; }
    public bool HasUnread => UnreadCount > 0;
}
