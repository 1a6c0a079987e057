// Stand-in for the SOLSANEX Incident Management cloud: the /api/connector/* routes the Agent calls
// (BelvitorCloudClient, SetupRouter's token lookup, the wizard's ConnectionTester.PingCloudAsync).
// Not the real server. Pairing tokens and the kind each was made for come from data/cloud.json; actions,
// monitoring configs, results and reports live in memory, set and read back through /stub/*.
using System.Text.Json.Nodes;

namespace GarriRio.Stubs;

/// <summary>The cloud the Agent pairs with, answering from the tokens it knows and what a person queued.</summary>
public static class CloudStandIn
{
    /// <summary>The products with their own monitoring routes, and the JSON section each config is answered in.</summary>
    private static readonly Dictionary<string, string> Sections = new()
    {
        ["controlm"] = "controlM", ["goanywhere"] = "goAnywhere", ["tidal"] = "tidal",
    };

    public static WebApplication Create(string url)
    {
        var app = StandIn.NewApp(url);
        var kinds = StandIn.Seed("cloud")["tokens"]!.AsArray()
            .ToDictionary(t => (string)t!["token"]!, t => (string)t!["kind"]!);
        var gate = new object();
        var queue = new List<JsonObject>();
        var results = new JsonArray();
        var configs = new Dictionary<string, JsonNode>();
        var reports = Sections.Keys.Append("service").ToDictionary(p => p, _ => new JsonArray());

        // The kind the bearer pairing token was made for; null for a token the cloud never issued.
        string? KindOf(HttpRequest req)
        {
            var auth = req.Headers.Authorization.ToString();
            return auth.StartsWith("Bearer ", StringComparison.Ordinal) && kinds.TryGetValue(auth[7..].Trim(), out var k) ? k : null;
        }

        // 401 for an unknown token, 409 for a token of another product, 404 while the product has no config.
        IResult? Refusal(HttpRequest req, string product)
        {
            var kind = KindOf(req);
            if (kind is null) return Results.Unauthorized();
            if (!Sections.ContainsKey(product)) return Results.NotFound();
            if (kind != product) return Results.Conflict(new { error = $"This pairing token was made for {kind}, not {product}." });
            lock (gate) return configs.ContainsKey(product) ? null : Results.NotFound();
        }

        app.MapGet("/api/connector/ping", (HttpRequest req) =>
            KindOf(req) is { } kind ? Results.Json(new { ok = true, kind }) : Results.Unauthorized());

        // Every queued action goes to the first Agent that polls; it is not handed out again.
        app.MapGet("/api/connector/actions", (HttpRequest req) =>
        {
            if (KindOf(req) is null) return Results.Unauthorized();
            lock (gate)
            {
                var due = new JsonArray(queue.Select(a => (JsonNode)a.DeepClone()).ToArray());
                queue.Clear();
                return Results.Json(due);
            }
        });

        app.MapPost("/api/connector/actions/result", (HttpRequest req, JsonNode report) =>
        {
            if (KindOf(req) is null) return Results.Unauthorized();
            lock (gate) results.Add(report);
            return Results.Ok();
        });

        app.MapGet("/api/connector/config", (HttpRequest req) =>
        {
            if (KindOf(req) is null) return Results.Unauthorized();
            lock (gate)
                return configs.TryGetValue("service", out var c)
                    ? Results.Json(new JsonObject { ["serviceWatch"] = c.DeepClone() })
                    : Results.NotFound();
        });

        app.MapPost("/api/connector/service-report", (HttpRequest req, JsonNode report) =>
        {
            if (KindOf(req) is null) return Results.Unauthorized();
            lock (gate)
            {
                if (!configs.ContainsKey("service")) return Results.NotFound();
                reports["service"].Add(report);
            }
            return Results.Ok();
        });

        app.MapGet("/api/connector/{product}/config", (HttpRequest req, string product) =>
        {
            if (Refusal(req, product) is { } refused) return refused;
            lock (gate) return Results.Json(new JsonObject { [Sections[product]] = configs[product].DeepClone() });
        });

        app.MapPost("/api/connector/{product}/report", (HttpRequest req, string product, JsonNode report) =>
        {
            if (Refusal(req, product) is { } refused) return refused;
            lock (gate) reports[product].Add(report);
            return Results.Ok();
        });

        // ---- for a person and the tests ----

        // Queues one action as the cloud sends it (actionId, kind, verb, targetId, entryId, params).
        app.MapPost("/stub/actions", (JsonObject action) =>
        {
            if (string.IsNullOrEmpty((string?)action["actionId"])) action["actionId"] = Guid.NewGuid().ToString("N");
            lock (gate) queue.Add(action);
            return Results.Json(new { actionId = (string?)action["actionId"] });
        });

        // Turns a product's monitoring on or off: the body is the config the Agent is answered with.
        app.MapPut("/stub/{product}/config", (string product, JsonNode config) =>
        {
            if (!reports.ContainsKey(product)) return Results.NotFound();
            lock (gate) configs[product] = config;
            return Results.NoContent();
        });

        app.MapGet("/stub/results", () => { lock (gate) return Results.Json(results.DeepClone()); });

        app.MapGet("/stub/reports/{product}", (string product) =>
        {
            lock (gate) return reports.TryGetValue(product, out var list) ? Results.Json(list.DeepClone()) : Results.NotFound();
        });

        return app;
    }
}
