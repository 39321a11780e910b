// Stand-in for the Mobile Message SMS API (/v1/messages, /v1/unsubscribes, /v1/inbound): checks Basic auth
// against the account in the data file, stores sent messages, keeps the unsubscribe list and serves the
// inbound replies from the data file.
using System.Text;
using System.Text.Json.Nodes;

namespace RenriRia.Stubs;

public static class MobileMessageStub
{
    public static void Map(WebApplication app, JsonObject account)
    {
        var user = (string)account["username"]!;
        var pass = (string)account["password"]!;
        var unsubscribes = account["unsubscribes"]?.AsArray().Select(n => (string)n!).ToList() ?? new List<string>();
        var inbound = account["inbound"]?.AsArray() ?? new JsonArray();
        var sent = new List<JsonObject>();
        var gate = new object();

        bool Authorised(HttpRequest req)
        {
            var header = req.Headers.Authorization.ToString();
            if (!header.StartsWith("Basic ", StringComparison.Ordinal)) return false;
            try { return Encoding.UTF8.GetString(Convert.FromBase64String(header[6..])) == user + ":" + pass; }
            catch (FormatException) { return false; }
        }

        IResult Unauthorised() => Results.Json(new { error = "Invalid API credentials." }, statusCode: 401);

        IResult Page(IEnumerable<JsonNode?> items, int total, HttpRequest req)
        {
            var limit = int.TryParse(req.Query["limit"], out var l) && l > 0 ? l : 100;
            var offset = int.TryParse(req.Query["offset"], out var o) && o > 0 ? o : 0;
            var page = new JsonArray(items.Skip(offset).Take(limit).Select(n => n?.DeepClone()).ToArray());
            return Results.Text(new JsonObject { ["total"] = total, ["results"] = page }.ToJsonString(), "application/json");
        }

        app.MapPost("/v1/messages", async (HttpRequest req) =>
        {
            if (!Authorised(req)) return Unauthorised();
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            var messages = body?["messages"] as JsonArray;
            if (messages is null || messages.Count == 0)
                return Results.Json(new { error = "No messages given." }, statusCode: 400);
            var results = new JsonArray();
            lock (gate)
            {
                foreach (var m in messages)
                {
                    var to = (string?)m?["to"];
                    if (string.IsNullOrWhiteSpace(to) || string.IsNullOrWhiteSpace((string?)m?["sender"]))
                    {
                        results.Add(new JsonObject { ["to"] = to, ["status"] = "failed", ["error"] = "A number and a sender are required." });
                        continue;
                    }
                    var stored = m!.DeepClone().AsObject();
                    stored["message_id"] = Guid.NewGuid().ToString();
                    stored["status"] = "success";
                    // Messages are only kept in this in-memory list and nothing is delivered,
                    // unlike the real SMS service, which sends them to the phone.
                    sent.Add(stored);
                    results.Add(stored.DeepClone());
                }
            }
            return Results.Text(new JsonObject { ["status"] = "complete", ["results"] = results }.ToJsonString(), "application/json");
        });

        app.MapGet("/v1/unsubscribes", (HttpRequest req) =>
        {
            if (!Authorised(req)) return Unauthorised();
            lock (gate) return Page(unsubscribes.Select(n => (JsonNode)new JsonObject { ["number"] = n }).ToList(), unsubscribes.Count, req);
        });

        async Task<IResult> WriteUnsubscribe(HttpRequest req, bool add)
        {
            if (!Authorised(req)) return Unauthorised();
            var number = (string?)(await JsonNode.ParseAsync(req.Body))?["number"];
            if (string.IsNullOrWhiteSpace(number)) return Results.Json(new { error = "A number is required." }, statusCode: 400);
            lock (gate)
            {
                unsubscribes.Remove(number);
                if (add) unsubscribes.Add(number);
            }
            return Results.Json(new { status = "success", number });
        }

        app.MapPost("/v1/unsubscribes", (HttpRequest req) => WriteUnsubscribe(req, add: true));
        app.MapDelete("/v1/unsubscribes", (HttpRequest req) => WriteUnsubscribe(req, add: false));

        app.MapGet("/v1/inbound", (HttpRequest req) => Authorised(req) ? Page(inbound, inbound.Count, req) : Unauthorised());
    }
}
