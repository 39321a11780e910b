/*
 * Fills message templates by plain text replacement of {key} placeholders; RenderForRecipient
 * supplies {name} and {first_name}, falling back to "there" for a blank name.
 */
using System.Text;

namespace RenriRia.Core.Sms;

public static class SmsTemplates
{
    /// <summary>
    /// Takes the first space-separated word, so "  Alex  Ray " gives "Alex"; null or blank input
    /// gives "there".
    /// </summary>
    public static string FirstName(string? name)
    {
        var s = (name ?? "").Trim();
        if (s.Length == 0) return "there";
        var parts = s.Split(' ', StringSplitOptions.RemoveEmptyEntries);
        return parts.Length > 0 ? parts[0] : "there";
    }

    public static string Render(string? template, IReadOnlyDictionary<string, string> fields)
    {
        // A null template returns the empty string, and placeholders with no matching key stay as
        // written.
        if (string.IsNullOrEmpty(template)) return template ?? "";
        var sb = new StringBuilder(template);
        foreach (var kv in fields)
            sb.Replace("{" + kv.Key + "}", kv.Value ?? "");
        return sb.ToString();
    }

    public static string RenderForRecipient(string? template, string? name)
        => Render(template, new Dictionary<string, string>
        {
            ["name"] = string.IsNullOrWhiteSpace(name) ? "there" : name!.Trim(),
            ["first_name"] = FirstName(name),
            // {entity} is deliberately NOT here: it's a per-deployment workshop-name
            // setting, not per-recipient, so SmsService.SendAsync resolves it for
            // every send path.
        });
}
