using RenriRia.Core.Models;

namespace RenriRia.Core.Xero;

/// <summary>How invoices are matched: by a line's item code, or by a phrase in the reference or a line's description.</summary>
public enum InvoiceMatchMode { UnitCode, Phrase }

public sealed class RecipientLookupResult
{
    public bool Ok { get; set; }
    public string? Error { get; set; }
    public int InvoicesScanned { get; set; }
    public int SkippedNoMobile { get; set; }
    /// <summary>
    /// Getter-only: callers add to this list rather than replacing it.
    /// </summary>
    public List<Recipient> Recipients { get; } = new();
}
