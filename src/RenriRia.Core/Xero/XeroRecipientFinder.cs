/*
 * Finds SMS recipients from Xero sales invoices (Type ACCREC) dated within a window. It pages
 * through the invoice list and tests each invoice against either a phrase or an item code.
 * Invoices whose list entry has no LineItems and did not match are queued and fetched one by one.
 * Matched contact ids are then loaded in batches, and each contact's phones become one
 * deduplicated AU number. Failures come back in the result's Error, except cancellation, which is
 * rethrown.
 */
using System.Text.Json.Nodes;
using RenriRia.Core.Models;
using RenriRia.Core.Sms;

namespace RenriRia.Core.Xero;

public sealed class XeroRecipientFinder
{
    /// <summary>Xero returns 100 invoices per page.</summary>
    public const int PageSize = 100;

    /// <summary>Hard stop on pages fetched.</summary>
    public const int MaxPages = 50;

    /// <summary>
    /// Number of contact ids joined into one Contacts request's IDs parameter; 120 matched contacts
    /// give requests of 50, 50 and 20.
    /// </summary>
    public const int ContactBatch = 50;

    /// <summary>Extra per-invoice detail GETs allowed when the list omits line items.</summary>
    public const int MaxDetail = 600;

    /// <summary>
    /// Every Xero request in FindAsync goes through this client, set once by the constructor.
    /// </summary>
    private readonly IXeroApi _api;

    public XeroRecipientFinder(IXeroApi api) => _api = api;

    /// <summary>
    /// Collect invoice ids + contact ids (on the invoices), then load each distinct <c>Contact</c> once.
    /// A focused <c>Contacts</c> pass supplies Name and <c>Phones</c> for each matched contact.
    /// </summary>
    public async Task<RecipientLookupResult> FindAsync(
        DateOnly from,
        DateOnly to,
        InvoiceMatchMode mode,
        string criteria,
        CancellationToken ct = default)
    {
        // This object is returned on every path; Ok is set only on the two success paths, and
        // Error on the failure paths.
        var result = new RecipientLookupResult();
        // Normalise UI input.
        criteria = (criteria ?? "").Trim();
        // Empty criteria stop the run before any Xero call, leaving Ok false.
        if (criteria.Length == 0)
        {
            result.Error = mode == InvoiceMatchMode.Phrase
                ? "Enter a word or phrase to search invoices for."
                : "Choose a Xero item code to target.";
            return result;
        }

        // Lower-cased once so InvoiceMatches and InvoiceHasItem can compare it against lower-cased
        // invoice fields.
        var want = criteria.ToLowerInvariant();

        try
        {
            // 1. Iterate invoices over the date window, recording which contacts see the trigger text.
            string where = $"Type==\"ACCREC\""
                         + $" AND Date>=DateTime({from.Year},{from.Month},{from.Day})"
                         + $" AND Date<=DateTime({to.Year},{to.Month},{to.Day})";

            // A contact matched by several invoices is stored once, so it is fetched once in step
            // 2.
            var matchedContactIds = new HashSet<string>(StringComparer.Ordinal);
            // Holds ids of invoices that did not match and whose list entry had no LineItems; they
            // are rechecked with a detail GET after paging.
            var fallback = new List<string>();

            // Xero pages are counted from 1 here.
            for (int page = 1; page <= MaxPages; page++)
            {
                ct.ThrowIfCancellationRequested();
                var r = await _api.GetAsync("Invoices", new Dictionary<string, string>
                {
                    ["where"] = where,
                    ["order"] = "Date ASC",
                    ["page"] = page.ToString()
                }, ct).ConfigureAwait(false);
                if (!r.Ok)
                {
                    result.Error = r.Error;
                    return result;
                }

                // A missing Invoices array counts as an empty page, which the short-page check
                // then ends.
                var invoices = JsonHelp.Array(r.Data, "Invoices") ?? new JsonArray();
                foreach (var node in invoices)
                {
                    result.InvoicesScanned++;
                    var lineItems = JsonHelp.Array(node, "LineItems");

                    // In UnitCode mode an invoice without LineItems never matches here, so it goes
                    // to the fallback queue. In Phrase mode a Reference hit can match without line
                    // items.
                    if (InvoiceMatches(node, lineItems, mode, want))
                    {
                        var cid = JsonHelp.Str(JsonHelp.Obj(node, "Contact"), "ContactID");
                        if (!string.IsNullOrEmpty(cid)) matchedContactIds.Add(cid);
                    }
                    else if (lineItems is null)
                    {
                        // The list often omits LineItems; queue the invoice so we can re-check it below.
                        var invId = JsonHelp.Str(node, "InvoiceID");
                        if (!string.IsNullOrEmpty(invId)) fallback.Add(invId);
                    }
                }

                // A short page means whole range scanned
                if (invoices.Count < PageSize) break;
                // Reached only when page 50 came back full, meaning at least 5000 invoices. With
                // no short page seen, the range may hold more, so the run fails rather than return
                // a partial list.
                if (page == MaxPages)
                {
                    result.Error = $"That date range has {MaxPages * PageSize} or more invoices, more than one search can scan. "
                                 + "Please narrow the date range and try again.";
                    return result;
                }
            }

            // Checked before any detail GET, so an oversized queue (for example 601 ids) costs no
            // extra calls.
            if (fallback.Count > MaxDetail)
            {
                result.Error = $"That date range needs {fallback.Count} extra Xero lookups, more than the {MaxDetail} limit. "
                             + "Please narrow the date range and try again.";
                return result;
            }

            foreach (var invId in fallback)
            {
                ct.ThrowIfCancellationRequested();
                // The id goes into the URL path, so it is escaped.
                var r = await _api.GetAsync($"Invoices/{Uri.EscapeDataString(invId)}", null, ct).ConfigureAwait(false);
                if (!r.Ok)
                {
                    // A 404 skips that invoice; any other failure aborts the whole run.
                    if (r.HttpCode == 404) continue; // invoice vanished between calls; not fatal
                    result.Error = r.Error ?? "Could not read an invoice from Xero.";
                    return result;
                }

                // The detail response wraps the invoice in an Invoices array; only its first
                // element is used, and an empty or missing array skips the invoice.
                var invExtra = JsonHelp.Array(r.Data, "Invoices")?.FirstOrDefault();
                if (invExtra is null) continue;

                var lineItems = JsonHelp.Array(invExtra, "LineItems");
                if (InvoiceMatches(invExtra, lineItems, mode, want))
                {
                    var cid = JsonHelp.Str(JsonHelp.Obj(invExtra, "Contact"), "ContactID");
                    if (!string.IsNullOrEmpty(cid)) matchedContactIds.Add(cid);
                }
            }

            // No matches yields Ok with an empty Recipients list and no Error.
            if (matchedContactIds.Count == 0)
            {
                result.Ok = true; // a valid run that simply matched nothing
                return result;
            }

            // 2. Fetch contacts, batched (option "IDs"); de-duplicate recipients by mobile.
            var seenMobiles = new HashSet<string>(StringComparer.Ordinal);

            // The set's enumeration order decides which contacts share a batch.
            foreach (var batch in Chunk(matchedContactIds.ToList(), ContactBatch))
            {
                ct.ThrowIfCancellationRequested();
                var r = await _api.GetAsync("Contacts", new Dictionary<string, string>
                {
                    ["IDs"] = string.Join(",", batch)
                }, ct).ConfigureAwait(false);
                if (!r.Ok)
                {
                    result.Error = r.Error;
                    return result;
                }

                // Ids the response leaves out are simply absent; nothing counts them.
                foreach (var c in JsonHelp.Array(r.Data, "Contacts") ?? new JsonArray())
                {
                    var raw = ContactMobileRaw(c);
                    var name = JsonHelp.Str(c, "Name") ?? "";
                    var contactId = JsonHelp.Str(c, "ContactID") ?? "";

                    // Both "no usable phone" and "phone that NormaliseAu rejects" increment
                    // SkippedNoMobile.
                    if (raw.Length == 0)
                    {
                        result.SkippedNoMobile++;
                        continue;
                    }

                    var e164 = PhoneNumbers.NormaliseAu(raw);
                    if (e164 is null)
                    {
                        result.SkippedNoMobile++;
                        continue;
                    }

                    // When two contacts share a mobile, the first seen in response order is kept;
                    // later ones are dropped without being counted.
                    if (!seenMobiles.Add(e164)) continue;

                    // MobileRaw keeps the assembled Xero form; Mobile holds the normalised number
                    // used for sending.
                    result.Recipients.Add(new Recipient
                    {
                        ContactId = contactId,
                        Name = name,
                        MobileRaw = raw,
                        Mobile = e164
                    });
                }
            }

            result.Ok = true;
            return result;
        }
        catch (OperationCanceledException) { throw; }
        catch (Exception ex)
        {
            result.Error = "Unexpected error talking to Xero: " + ex.Message;
            return result;
        }
    }

    /// <summary>Does this invoice satisfy the requested match mode?</summary>
    /// <param name="want">Always lower-cased and trimmed by the caller.</param>
    internal static bool InvoiceMatches(
        JsonNode? inv,
        JsonArray? lineItems,
        InvoiceMatchMode mode,
        string want)
    {
        // UnitCode mode needs line items; a null array returns false, which sends the invoice to
        // the caller's fallback queue.
        if (mode == InvoiceMatchMode.UnitCode)
            return lineItems is not null && InvoiceHasItem(lineItems, want);

        // Phrase mode: substring, case-insensitive, over the invoice Reference AND every line's Description.
        var reference = JsonHelp.Str(inv, "Reference");
        // Reference is checked before line items, so Phrase mode can match from the list entry
        // alone.
        if (reference is not null && reference.ToLowerInvariant().Contains(want)) return true;

        if (lineItems is not null)
        {
            foreach (var li in lineItems)
            {
                var description = JsonHelp.Str(li, "Description");
                if (description is not null && description.ToLowerInvariant().Contains(want)) return true;
            }
            return false;
        }

        return false;
    }

    internal static bool InvoiceHasItem(JsonArray lineItems, string wantCode)
    {
        foreach (var li in lineItems)
        {
            var code = JsonHelp.Str(li, "ItemCode");
            // The item code is trimmed and lower-cased, then compared for whole equality: " ABC-1
            // " matches "abc-1", but "ABC-10" does not.
            if (code is not null && code.Trim().ToLowerInvariant() == wantCode) return true;
        }
        return false;
    }

    /// <summary>
    /// Mobile for SMS: prefer a <c>MOBILE</c> phone row; otherwise any row that normalises to an AU mobile.
    /// </summary>
    internal static string ContactMobileRaw(JsonNode contact)
    {
        var phones = JsonHelp.Array(contact, "Phones");
        if (phones is null) return "";

        foreach (var p in phones)
        {
            // First pass takes the first MOBILE row that assembles to non-empty text. It is not
            // checked as a mobile here, so FindAsync may still reject it and count it in
            // SkippedNoMobile.
            if (JsonHelp.Str(p, "PhoneType") != "MOBILE") continue;
            var s = AssemblePhone(p);
            if (s.Length > 0) return s;
        }

        foreach (var p in phones)
        {
            // Second pass looks at the other phone types and accepts one only if its normalised
            // form is an AU mobile.
            if (JsonHelp.Str(p, "PhoneType") == "MOBILE") continue;
            var s = AssemblePhone(p);
            if (s.Length == 0) continue;
            if (PhoneNumbers.IsAuMobile(PhoneNumbers.NormaliseAu(s))) return s;
        }

        return "";
    }

    /// <summary>Joins country, area and number fields; with a country code the result is in international form.</summary>
    private static string AssemblePhone(JsonNode ph)
    {
        var country = (JsonHelp.Str(ph, "PhoneCountryCode") ?? "").Trim();
        var area = (JsonHelp.Str(ph, "PhoneAreaCode") ?? "").Trim();
        var number = (JsonHelp.Str(ph, "PhoneNumber") ?? "").Trim();
        // Without a number the row yields nothing, whatever country or area it has.
        if (number.Length == 0) return "";

        if (country.Length > 0)
        {
            country = country.TrimStart('+');
            var rest = area + number;
            // With country "+61", area "0412" and number "345678", rest becomes "412345678" and
            // the result is "+61412345678".
            if (rest.StartsWith('0')) rest = rest.Substring(1); // drop trunk zero before the country code
            return "+" + country + rest;
        }

        // Without a country code, area and number are joined unchanged and left for NormaliseAu to
        // interpret.
        return area + number;
    }

    private static IEnumerable<List<T>> Chunk<T>(IReadOnlyList<T> source, int size)
    {
        // The last chunk may be shorter than size; an empty source yields no chunks.
        for (int i = 0; i < source.Count; i += size)
            yield return source.Skip(i).Take(size).ToList();
    }
}
