using System.Text.Json;
using System.Text.Json.Nodes;

namespace RenriRia.Core;

/// <summary>Null-tolerant reads over parsed JSON: a missing key, a null node or a value of another kind gives null.</summary>
public static class JsonHelp
{
    /// <summary>A string value, or the text of a number (providers send ids and totals either way).</summary>
    public static string? Str(JsonNode? node, string key)
        => (node as JsonObject)?[key] is JsonValue v
            ? v.GetValueKind() switch
            {
                JsonValueKind.String => v.GetValue<string>(),
                JsonValueKind.Number => v.ToJsonString(),
                _ => null,
            }
            : null;

    /// <summary>
    /// A key holding a non-array value gives null, as does a node that isn't an object.
    /// </summary>
    public static JsonArray? Array(JsonNode? node, string key) => (node as JsonObject)?[key] as JsonArray;

    /// <summary>
    /// A key holding a non-object value gives null, as does a node that isn't an object.
    /// </summary>
    public static JsonObject? Obj(JsonNode? node, string key) => (node as JsonObject)?[key] as JsonObject;
}
