using System.Text.Json.Nodes;

namespace RenriRia.Core.Xero;

/// <summary>
/// Outcome of one Xero call. Body keeps the raw text alongside the parsed Data.
/// </summary>
public sealed class XeroResponse
{
    public bool Ok { get; init; }

    public int HttpCode { get; init; }

    public JsonNode? Data { get; init; }

    /// <summary>Populated on failure so the UI can show something useful.</summary>
    public string? Error { get; init; }

    /// <summary>Raw response body.</summary>
    public string Body { get; init; } = "";
}
