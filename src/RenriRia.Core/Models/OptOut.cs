namespace RenriRia.Core.Models;

/// <summary>One number on the do-not-contact list (local opt_out table). Written by
/// manual entry and synced from Mobile Message's unsubscribe list.</summary>
public sealed class OptOut
{
    public string Number { get; init; } = "";     // normalised E.164
    /// <summary>
    /// Free text; entries added by provider sync carry "Mobile Message sync".
    /// </summary>
    public string? Reason { get; init; }
    public DateTime CreatedAt { get; init; }
}
