// Stand-in for Xero: a plain sign-in (authorize redirects straight back with a code; the token endpoint checks
// the PKCE verifier and issues and refreshes tokens; connections lists the one tenant) and an accounting API
// over the data file's invoices and contacts, refusing any request without a valid token and tenant.
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;

namespace RenriRia.Stubs;

/// <summary>
/// Map registers each route as a closure over one set of in-memory dictionaries guarded by a single
/// lock. An authorize code can be redeemed at the token route only once, and every route that
/// serves data checks the bearer token through Refuse first. Responses carry deep copies of the
/// data file's nodes, so the stored nodes are never returned directly.
/// </summary>
public static class XeroStub
{
    private const int PageSize = 100;
    private static readonly TimeSpan TokenLifetime = TimeSpan.FromMinutes(30);

    public static void Map(WebApplication app, JsonObject data)
    {
        var clientId = (string)data["clientId"]!;
        var tenant = data["tenant"]!.AsObject();
        var tenantId = (string)tenant["tenantId"]!;
        var invoices = data["invoices"]!.AsArray();
        var contacts = data["contacts"]!.AsArray();
        var codes = new Dictionary<string, (string Challenge, string RedirectUri)>();
        var accessTokens = new Dictionary<string, DateTime>();
        var refreshTokens = new HashSet<string>();
        var gate = new object();

        static string NewToken() => Convert.ToHexString(RandomNumberGenerator.GetBytes(24)).ToLowerInvariant();
        IResult Json(JsonNode node) => Results.Text(node.ToJsonString(), "application/json");

        app.MapGet("/identity/connect/authorize", (HttpRequest req) =>
        {
            var q = req.Query;
            if (q["response_type"] != "code" || q["client_id"] != clientId || q["code_challenge_method"] != "S256"
                || string.IsNullOrEmpty(q["code_challenge"]) || string.IsNullOrEmpty(q["redirect_uri"]))
                return Results.BadRequest("unauthorized_client");
            var code = NewToken();
            lock (gate) codes[code] = (q["code_challenge"]!, q["redirect_uri"]!);
            return Results.Redirect($"{q["redirect_uri"]}?code={code}&state={Uri.EscapeDataString(q["state"].ToString())}");
        });

        app.MapPost("/connect/token", async (HttpRequest req) =>
        {
            var form = await req.ReadFormAsync();
            if (form["client_id"] != clientId) return Results.Json(new { error = "invalid_client" }, statusCode: 400);
            lock (gate)
            {
                if (form["grant_type"] == "authorization_code")
                {
                    var verifier = form["code_verifier"].ToString();
                    var challenge = Convert.ToBase64String(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)))
                        .TrimEnd('=').Replace('+', '-').Replace('/', '_');
                    if (!codes.Remove(form["code"].ToString(), out var issued) || issued.Challenge != challenge
                        || issued.RedirectUri != form["redirect_uri"])
                        return Results.Json(new { error = "invalid_grant" }, statusCode: 400);
                }
                else if (form["grant_type"] != "refresh_token" || !refreshTokens.Remove(form["refresh_token"].ToString()))
                    return Results.Json(new { error = "invalid_grant" }, statusCode: 400);

                var access = NewToken();
                var refresh = NewToken();
                accessTokens[access] = DateTime.UtcNow + TokenLifetime;
                refreshTokens.Add(refresh);
                return Results.Json(new { access_token = access, refresh_token = refresh, expires_in = (int)TokenLifetime.TotalSeconds, token_type = "Bearer" });
            }
        });

        bool ValidToken(HttpRequest req)
        {
            var header = req.Headers.Authorization.ToString();
            lock (gate)
                return header.StartsWith("Bearer ", StringComparison.Ordinal)
                    && accessTokens.TryGetValue(header[7..], out var expires) && expires > DateTime.UtcNow;
        }

        IResult? Refuse(HttpRequest req, bool needTenant = true)
        {
            if (!ValidToken(req)) return Results.Json(new { Title = "Unauthorized", Detail = "TokenExpired or invalid" }, statusCode: 401);
            if (needTenant && req.Headers["xero-tenant-id"] != tenantId)
                return Results.Json(new { Title = "Forbidden", Detail = "AuthenticationUnsuccessful" }, statusCode: 403);
            return null;
        }

        app.MapGet("/connections", (HttpRequest req) => Refuse(req, needTenant: false)
            ?? Json(new JsonArray(new JsonObject
            {
                ["id"] = Guid.NewGuid().ToString(),
                ["tenantId"] = tenantId,
                ["tenantType"] = "ORGANISATION",
                ["tenantName"] = tenant["tenantName"]?.DeepClone(),
            })));

        app.MapGet("/api.xro/2.0/Invoices", (HttpRequest req) =>
        {
            if (Refuse(req) is { } refused) return refused;
            // Only the Type== test and the Date>= and Date<= bounds written as DateTime(y, m, d)
            // are read from the where filter, and any other condition is ignored, whereas Xero
            // applies the whole expression.
            var where = req.Query["where"].ToString();
            var type = Regex.Match(where, "Type==\"(\\w+)\"");
            DateOnly? Bound(string op)
            {
                var m = Regex.Match(where, "Date" + op + @"DateTime\((\d+),\s*(\d+),\s*(\d+)\)");
                return m.Success ? new DateOnly(int.Parse(m.Groups[1].Value), int.Parse(m.Groups[2].Value), int.Parse(m.Groups[3].Value)) : null;
            }
            var from = Bound(">=");
            var to = Bound("<=");
            var matched = invoices.Where(i =>
            {
                var date = DateOnly.Parse((string)i!["Date"]!);
                return (!type.Success || (string?)i["Type"] == type.Groups[1].Value)
                    && (from is null || date >= from) && (to is null || date <= to);
            });
            // The stub always sorts by Date, and the order text only chooses the direction, unlike
            // Xero, which sorts by the field the order names.
            matched = req.Query["order"].ToString().EndsWith("DESC", StringComparison.OrdinalIgnoreCase)
                ? matched.OrderByDescending(i => (string)i!["Date"]!)
                : matched.OrderBy(i => (string)i!["Date"]!);
            var page = int.TryParse(req.Query["page"], out var p) && p > 0 ? p : 1;
            var items = matched.Skip((page - 1) * PageSize).Take(PageSize).Select(i => i!.DeepClone()).ToArray();
            return Json(new JsonObject { ["Invoices"] = new JsonArray(items) });
        });

        app.MapGet("/api.xro/2.0/Invoices/{id}", (HttpRequest req, string id) =>
        {
            if (Refuse(req) is { } refused) return refused;
            var invoice = invoices.FirstOrDefault(i => (string?)i!["InvoiceID"] == id);
            return invoice is null
                ? Results.Json(new { Title = "Not Found", Detail = "The resource you're looking for cannot be found" }, statusCode: 404)
                : Json(new JsonObject { ["Invoices"] = new JsonArray(invoice.DeepClone()) });
        });

        app.MapGet("/api.xro/2.0/Contacts", (HttpRequest req) =>
        {
            if (Refuse(req) is { } refused) return refused;
            var ids = req.Query["IDs"].ToString().Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
            var found = contacts.Where(c => ids.Length == 0 || ids.Contains((string?)c!["ContactID"])).Select(c => c!.DeepClone()).ToArray();
            return Json(new JsonObject { ["Contacts"] = new JsonArray(found) });
        });
    }
}
