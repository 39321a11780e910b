/*
 * Wraps the SMS provider's HTTP API for four jobs: sending one message, reading pages of the
 * unsubscribe list, reading pages of received messages, and adding or removing a block-list
 * number. Every call builds HTTP Basic auth from the username and password passed in, so the
 * client holds no credentials; the shared HttpClient and three endpoint URLs fixed at construction
 * are its only state. Each public method checks its inputs, sends the request and turns the reply
 * into a result object instead of throwing. JSON bodies are parsed leniently, non-200 replies
 * become an "HTTP code: detail" error, and any exception becomes a "Network error" message.
 */
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using RenriRia.Core.Models;

namespace RenriRia.Core.Sms;

public sealed class MobileMessageClient : IMobileMessageClient
{
    public const string Endpoint = "https://api.mobilemessage.com.au/v1/messages";
    public const string UnsubscribesEndpoint = "https://api.mobilemessage.com.au/v1/unsubscribes";
    public const string ReceivedEndpoint = "https://api.mobilemessage.com.au/v1/inbound";

    private readonly HttpClient _http;
    /// <summary>
    /// Full URLs for sending, the unsubscribe list and received messages, computed once in the
    /// constructor and reused by every request.
    /// </summary>
    private readonly string _endpoint, _unsubscribesEndpoint, _receivedEndpoint;

    public MobileMessageClient(HttpClient http, string? baseUrl = null)
    {
        _http = http;
        // A base address (e.g. a local stand-in) replaces the host only; the paths stay the real ones.
        _endpoint = Rebase(Endpoint, baseUrl);
        _unsubscribesEndpoint = Rebase(UnsubscribesEndpoint, baseUrl);
        _receivedEndpoint = Rebase(ReceivedEndpoint, baseUrl);
    }

    /// <summary>
    /// Keeps only the path of the real URL and appends it to the given base, so a base of X/ with
    /// the send endpoint gives X/v1/messages; a null, empty or blank base leaves the URL unchanged,
    /// and trimming the trailing slash avoids a doubled slash.
    /// </summary>
    private static string Rebase(string url, string? baseUrl)
        => string.IsNullOrWhiteSpace(baseUrl) ? url : baseUrl.TrimEnd('/') + new Uri(url).AbsolutePath;

    /// <summary>
    /// Builds the Basic Authorization value: "username:password" encoded as UTF-8 bytes, then
    /// Base64.
    /// </summary>
    private static AuthenticationHeaderValue Basic(string username, string password) =>
        new("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes($"{username}:{password}")));

    public async Task<MobileMessageResult> SendAsync(string username, string password, string to, string body,
        string? sender, CancellationToken ct = default)
    {
        // Both input checks return before any HTTP call, so these errors carry no HttpCode.
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return new MobileMessageResult { Error = "Missing Mobile Message username/password." };
        if (string.IsNullOrWhiteSpace(sender))
            return new MobileMessageResult { Error = "Mobile Message requires a registered Sender ID." };

        // The API takes a batch array; this always sends a batch of exactly one message, and only
        // the first entry of the reply's results is read back.
        var payload = new JsonObject
        {
            ["messages"] = new JsonArray
            {
                new JsonObject
                {
                    ["to"] = to,
                    ["message"] = body,
                    ["sender"] = sender,
                },
            },
        };
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Post, _endpoint);
            req.Headers.Authorization = Basic(username, password);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;

            JsonNode? res = null;
            // A blank or unparseable body leaves res null, which the checks below treat as a
            // failed reply rather than throwing.
            try { res = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { /* non-JSON */ }

            // Only a 200 with a JSON object body is inspected for per-message results; anything
            // else falls through to the generic HTTP error below.
            if (code == 200 && res is JsonObject resObj)
            {
                var first = JsonHelp.Array(resObj, "results")?.FirstOrDefault() as JsonObject;
                // A missing status reads as the empty string, which counts as accepted along with
                // success, queued and scheduled, compared case-insensitively.
                var status = (JsonHelp.Str(first, "status") ?? "").ToLowerInvariant();
                // An empty or missing results array leaves first null, so the send is reported as
                // rejected even on a 200.
                if (first is not null && status is "" or "success" or "queued" or "scheduled")
                {
                    // Prefers the per-message id and falls back to the batch-level send_id; both
                    // may be absent, leaving MessageId null.
                    var mid = JsonHelp.Str(first, "message_id") ?? JsonHelp.Str(resObj, "send_id");
                    return new MobileMessageResult { Ok = true, MessageId = mid, HttpCode = code };
                }
                // Builds, for example, "Send rejected: failed - invalid number" from whichever of
                // status and error the first result carries.
                var err = "Send rejected";
                var s = JsonHelp.Str(first, "status"); if (s is not null) err += ": " + s;
                var e = JsonHelp.Str(first, "error"); if (e is not null) err += " - " + e;
                return new MobileMessageResult { Error = err, HttpCode = code };
            }
            // The detail prefers the body's error field; otherwise it appends up to 300 characters
            // of the raw body, and an empty body leaves just "HTTP 500".
            var detail = $"HTTP {code}";
            var helpful = JsonHelp.Str(res as JsonObject, "error");
            if (helpful is not null) detail += ": " + helpful;
            else if (!string.IsNullOrEmpty(text)) detail += ": " + Truncate(text, 300);
            return new MobileMessageResult { Error = detail, HttpCode = code };
        }
        catch (Exception ex)
        {
            // Any exception from building, sending or reading the request ends up here as a
            // result, so callers never see it thrown.
            return new MobileMessageResult { Error = "Network error: " + ex.Message };
        }
    }

    public async Task<UnsubscribeListResult> GetUnsubscribesAsync(string username, string password,
        int limit, int offset, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return new UnsubscribeListResult { Error = "Missing Mobile Message username/password." };
        // Paging is by limit and offset query parameters; the caller picks the page size and
        // advances the offset between calls.
        var url = $"{_unsubscribesEndpoint}?limit={limit}&offset={offset}";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = Basic(username, password);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            JsonNode? res = null;
            try { res = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { /* non-JSON */ }
            if (code == 200 && res is JsonObject body)
            {
                var numbers = new List<string>();
                // A missing results array is treated as an empty page, and entries with no number
                // or an empty one are skipped.
                foreach (var item in JsonHelp.Array(body, "results") ?? new JsonArray())
                {
                    var n = JsonHelp.Str(item, "number");
                    if (!string.IsNullOrEmpty(n)) numbers.Add(n);
                }
                // Uses the reply's total when it reads as an integer; otherwise falls back to how
                // many numbers this page held.
                var total = int.TryParse(JsonHelp.Str(body, "total"), out var t) ? t : numbers.Count;
                return new UnsubscribeListResult { Ok = true, Numbers = numbers, Total = total, HttpCode = code };
            }
            var detail = $"HTTP {code}";
            var helpful = JsonHelp.Str(res as JsonObject, "error");
            if (helpful is not null) detail += ": " + helpful;
            else if (!string.IsNullOrEmpty(text)) detail += ": " + Truncate(text, 300);
            return new UnsubscribeListResult { Error = detail, HttpCode = code };
        }
        catch (Exception ex)
        {
            return new UnsubscribeListResult { Error = "Network error: " + ex.Message };
        }
    }

    public async Task<ReceivedListResult> GetReceivedAsync(string username, string password,
        int limit, int offset, CancellationToken ct = default)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return new ReceivedListResult { Error = "Missing Mobile Message username/password." };
        var url = $"{_receivedEndpoint}?limit={limit}&offset={offset}";
        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = Basic(username, password);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            JsonNode? res = null;
            try { res = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { /* non-JSON */ }
            if (code == 200 && res is JsonObject body)
            {
                // Tolerate the likely envelope shapes: results[]/messages[]/data[].
                var arr = JsonHelp.Array(body, "results")
                       ?? JsonHelp.Array(body, "messages")
                       ?? JsonHelp.Array(body, "data")
                       ?? new JsonArray();
                var list = new List<ReceivedSms>();
                foreach (var item in arr)
                {
                    // Each field is taken from the first of several candidate keys that is
                    // present, so differently named item fields map onto the same ReceivedSms
                    // shape.
                    var from = JsonHelp.Str(item, "sender") ?? JsonHelp.Str(item, "from")
                            ?? JsonHelp.Str(item, "from_number") ?? "";
                    var msg = JsonHelp.Str(item, "message") ?? JsonHelp.Str(item, "body")
                           ?? JsonHelp.Str(item, "content") ?? JsonHelp.Str(item, "text") ?? "";
                    // An item with neither sender nor text is dropped; one with only one of them
                    // is kept, with the other as an empty string.
                    if (from.Length == 0 && msg.Length == 0) continue;
                    // The time is kept as the raw string with no parsing here, and stays null when
                    // none of the candidate keys is present.
                    string? at = JsonHelp.Str(item, "received_at") ?? JsonHelp.Str(item, "received")
                              ?? JsonHelp.Str(item, "timestamp") ?? JsonHelp.Str(item, "date");
                    string? id = JsonHelp.Str(item, "message_id") ?? JsonHelp.Str(item, "id");
                    list.Add(new ReceivedSms { From = from, Body = msg, ReceivedAtRaw = at, MessageId = id });
                }
                // No total is reported for received messages; callers get only this page's list.
                return new ReceivedListResult { Ok = true, Messages = list, HttpCode = code };
            }
            var detail = $"HTTP {code}";
            var helpful = JsonHelp.Str(res as JsonObject, "error");
            if (helpful is not null) detail += ": " + helpful;
            else if (!string.IsNullOrEmpty(text)) detail += ": " + Truncate(text, 300);
            return new ReceivedListResult { Error = detail, HttpCode = code };
        }
        catch (Exception ex)
        {
            return new ReceivedListResult { Error = "Network error: " + ex.Message };
        }
    }

    // POST /v1/unsubscribes with {"number":"04…"} adds a number to the account block-list.
    public Task<MobileMessageResult> AddUnsubscribeAsync(string username, string password, string number,
        CancellationToken ct = default)
        => UnsubscribeWriteAsync(HttpMethod.Post, username, password, number, ct);

    // DELETE /v1/unsubscribes with {"number":"04…"} removes a number from the block-list.
    public Task<MobileMessageResult> RemoveUnsubscribeAsync(string username, string password, string number,
        CancellationToken ct = default)
        => UnsubscribeWriteAsync(HttpMethod.Delete, username, password, number, ct);

    /// <summary>
    /// Shared by add and remove: the same {"number": ...} JSON body goes to the unsubscribe
    /// endpoint, and only the HTTP method differs.
    /// </summary>
    private async Task<MobileMessageResult> UnsubscribeWriteAsync(HttpMethod method, string username,
        string password, string number, CancellationToken ct)
    {
        if (string.IsNullOrEmpty(username) || string.IsNullOrEmpty(password))
            return new MobileMessageResult { Error = "Missing Mobile Message username/password." };
        if (string.IsNullOrWhiteSpace(number))
            return new MobileMessageResult { Error = "A number is required." };
        var payload = new JsonObject { ["number"] = number };
        try
        {
            using var req = new HttpRequestMessage(method, _unsubscribesEndpoint);
            req.Headers.Authorization = Basic(username, password);
            req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
            req.Content = new StringContent(payload.ToJsonString(), Encoding.UTF8, "application/json");

            using var resp = await _http.SendAsync(req, ct).ConfigureAwait(false);
            var text = await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
            var code = (int)resp.StatusCode;
            // Only exactly 200 counts as success, and its body is not read; any other status,
            // including other 2xx codes, takes the error path.
            if (code == 200)
                return new MobileMessageResult { Ok = true, HttpCode = code };

            JsonNode? res = null;
            try { res = string.IsNullOrWhiteSpace(text) ? null : JsonNode.Parse(text); } catch { /* non-JSON */ }
            var detail = $"HTTP {code}";
            var helpful = JsonHelp.Str(res as JsonObject, "error");
            if (helpful is not null) detail += ": " + helpful;
            else if (!string.IsNullOrEmpty(text)) detail += ": " + Truncate(text, 300);
            return new MobileMessageResult { Error = detail, HttpCode = code };
        }
        catch (Exception ex)
        {
            return new MobileMessageResult { Error = "Network error: " + ex.Message };
        }
    }

    /// <summary>
    /// Cuts to the first max characters, so error detail taken from a long body is capped at 300.
    /// </summary>
    private static string Truncate(string s, int max) => s.Length <= max ? s : s[..max];
}
