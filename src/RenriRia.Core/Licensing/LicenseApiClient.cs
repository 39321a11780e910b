/*
 * Sends licence check and registration requests as JSON POSTs and turns each reply into a
 * LicenseApiResult. Both public calls build a JsonObject and hand it to PostAsync, which sends it
 * and maps HTTP status codes to failure messages. PostAsync then checks the signature through the
 * injected ILicenseVerifier, over a string built by EcdsaLicenseVerifier.Canonical, and copies the
 * reply fields into a LicenseSnapshot. Failures inside PostAsync, including thrown network errors
 * and cancellation, are returned as Fail results rather than thrown.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json.Nodes;

namespace RenriRia.Core.Licensing;

public sealed class LicenseApiClient : ILicenseApi
{
    public const string DefaultBaseUrl = "https://licensing.example";

    private readonly HttpClient _http;
    private readonly ILicenseVerifier _verifier;
    private readonly string _baseUrl;

    public LicenseApiClient(HttpClient http, ILicenseVerifier verifier, string? baseUrl = null)
    {
        _http = http;
        _verifier = verifier;
        // A base URL ending in '/' loses that slash, so joining it with a path that starts with
        // '/' gives a single slash.
        _baseUrl = (baseUrl ?? DefaultBaseUrl).TrimEnd('/');
    }

    public Task<LicenseApiResult> CheckAsync(string licenceKey, string machineId, CancellationToken ct = default)
    {
        // A blank key returns a failure straight away, with no request sent.
        if (string.IsNullOrWhiteSpace(licenceKey))
            return Task.FromResult(LicenseApiResult.Fail("No licence key."));
        var body = new JsonObject
        {
            ["licence_key"] = licenceKey,
            ["machine_id"] = machineId,
            ["app_version"] = "1.0",
        };
        // The sent key is passed as the expected key, so a reply that omits licence_key is still
        // verified against the key that was checked.
        return PostAsync("/licence/check.php", body, licenceKey, ct);
    }

    public Task<LicenseApiResult> RegisterAsync(RegisterRequest r, CancellationToken ct = default)
    {
        var body = new JsonObject
        {
            ["entity_name"] = r.EntityName,
            ["email"] = r.Email,
            ["abn"] = r.Abn,
            ["machine_id"] = r.MachineId,
        };
        // With no expected key, a reply without licence_key is verified against an empty key,
        // making the canonical string begin "v1||".
        return PostAsync("/licence/register.php", body, null, ct);
    }

    private async Task<LicenseApiResult> PostAsync(string path, JsonObject body, string? expectedLicenceKey, CancellationToken ct)
    {
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _baseUrl + path);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Content = new StringContent(body.ToJsonString(), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var raw = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            int code = (int)resp.StatusCode;

            JsonNode? data = null;
            // A body that is not JSON leaves data null; for a 2xx status that then falls through
            // to the server-error result below.
            try { data = string.IsNullOrWhiteSpace(raw) ? null : JsonNode.Parse(raw); } catch { /* non-JSON body */ }

            // This runs before the JSON check, so any 404 reports an unknown key whatever its body
            // says.
            if (code == 404)
                return LicenseApiResult.Fail("This licence key wasn't recognised.");
            // Any non-2xx status, or a 2xx body that is not a JSON object (an array, say), fails
            // here; for example HTTP 500 gives "Licence server error (HTTP 500)."
            if (code < 200 || code >= 300 || data is not JsonObject o)
                return LicenseApiResult.Fail($"Licence server error (HTTP {code}).");

            // Verify the ECDSA signature over the canonical fields (§2.2). Testing-mode
            // responses may be unsigned, which the verifier accepts while it has no public key.
            string? licenceKey = JsonHelp.Str(o, "licence_key") ?? expectedLicenceKey;
            // A paid_until value that is absent or not yyyy-MM-dd becomes null, which leaves the
            // date part of the canonical string empty; key "ABC" then gives "v1|ABC|".
            DateOnly? paidUntil = ParseDate(JsonHelp.Str(o, "paid_until"));
            // A missing signature becomes an empty string, which EcdsaLicenseVerifier rejects once
            // it has a public key.
            string signature = JsonHelp.Str(o, "signature") ?? "";
            string canonical = EcdsaLicenseVerifier.Canonical(licenceKey ?? "", paidUntil);
            if (!_verifier.Verify(canonical, signature))
                return LicenseApiResult.Fail("Licence response failed signature verification.");

            // Absent or unparsable fields stay null here; the snapshot only carries what the reply
            // contained.
            var snap = new LicenseSnapshot
            {
                State = JsonHelp.Str(o, "state"),
                PaidUntil = paidUntil,
                PriceExGst = ParseDecimal(JsonHelp.Str(o, "price_ex_gst")),
                Currency = JsonHelp.Str(o, "currency"),
                Message = JsonHelp.Str(o, "message"),
                InvoiceUrl = JsonHelp.Str(o, "invoice_url"),
            };
            // For checks, LicenceKey falls back to the key that was sent when the reply omits it.
            return new LicenseApiResult { Ok = true, Snapshot = snap, LicenceKey = licenceKey };
        }
        catch (Exception ex)
        {
            return LicenseApiResult.Fail("Couldn't reach the licence server: " + ex.Message);
        }
    }

    /// <summary>
    /// The exact format means a month or day without a leading zero fails and yields null rather
    /// than throwing.
    /// </summary>
    private static DateOnly? ParseDate(string? s)
        => DateOnly.TryParseExact(s, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                                  System.Globalization.DateTimeStyles.None, out var d) ? d : null;

    /// <summary>
    /// Invariant culture makes "60.00" parse as sixty regardless of the machine's locale.
    /// </summary>
    private static decimal? ParseDecimal(string? s)
        => decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                            System.Globalization.CultureInfo.InvariantCulture, out var d) ? d : null;
}
