// Stand-in for Grafana's HTTP API, not the real server.
// Serves only what GrafanaClient calls, from in-memory state seeded from data/grafana.json.
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Mvc;

namespace GarriRio.Stubs;

/// <summary>
/// Grafana as the Agent calls it with a service-account token (Bearer): the token's permissions,
/// dashboard annotations, Alertmanager silences (created with an id, expired by it), the
/// Prometheus-style alert rule state, and a rendered panel image (a small PNG from data/).
/// </summary>
public static class GrafanaStandIn
{
    public static WebApplication Create(string url)
    {
        var seed = StandIn.Seed("grafana");
        var accounts = seed["serviceAccounts"]!.AsArray().Select(a => a!.AsObject()).ToList();
        var dashboards = seed["dashboards"]!.AsArray().Select(d => d!.AsObject()).ToList();
        var rules = seed["rules"]!.AsArray().Select(r => r!.AsObject()).ToList();
        var silences = seed["silences"]!.AsArray().Select(s => s!.DeepClone().AsObject()).ToList();
        var annotations = new List<JsonObject>();
        var image = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", (string)seed["image"]!));
        var gate = new object();

        var app = StandIn.NewApp(url);

        JsonObject? Account(HttpRequest req) =>
            req.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal)
                ? accounts.FirstOrDefault(a => (string?)a["token"] == h[7..].Trim())
                : null;

        // 401 without a known token, 403 when the account's role lacks the permission.
        IResult? Refused(HttpRequest req, string? permission)
        {
            var account = Account(req);
            if (account is null) return Message("Invalid API key", 401);
            if (permission is not null && !account["permissions"]!.AsArray().Any(p => (string?)p == permission))
                return Message($"You'll need additional permissions to perform this action. Permissions needed: {permission}", 403);
            return null;
        }

        app.MapGet("/api/access-control/user/permissions", (HttpRequest req) =>
        {
            if (Refused(req, null) is { } refused) return refused;
            var perms = new JsonObject();
            // Every permission is reported with the single scope "*" in this stub, while Grafana
            // lists the scopes the account actually holds for each action.
            foreach (var p in Account(req)!["permissions"]!.AsArray()) perms[(string)p!] = new JsonArray("*");
            return Results.Json(perms);
        });

        app.MapPost("/api/annotations", async (HttpRequest req) =>
        {
            if (Refused(req, "annotations:create") is { } refused) return refused;
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            var uid = (string?)body?["dashboardUID"];
            lock (gate)
            {
                var dashboard = dashboards.FirstOrDefault(d => (string?)d["uid"] == uid);
                if (dashboard is null) return Message("Dashboard not found", 404);
                if (body!["panelId"] is { } panel && !dashboard["panels"]!.AsArray().Any(p => (int)p! == (int)panel))
                    return Message("Panel not found", 404);
                var id = annotations.Count + 1;
                body["id"] = id;
                annotations.Add(body);
                return Results.Json(new JsonObject { ["message"] = "Annotation added", ["id"] = id });
            }
        });

        app.MapPost("/api/alertmanager/grafana/api/v2/silences", async (HttpRequest req) =>
        {
            if (Refused(req, "alert.silences:create") is { } refused) return refused;
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject;
            if (body?["matchers"] is not JsonArray { Count: > 0 })
                return Message("silence invalid: at least one matcher required", 400);
            lock (gate)
            {
                // A new id is always made here, even when the body already carries one, whereas
                // Alertmanager treats a posted id as an update of that silence.
                var id = Guid.NewGuid().ToString();
                body["id"] = id;
                silences.Add(body);
                return Results.Json(new JsonObject { ["silenceID"] = id });
            }
        });

        app.MapDelete("/api/alertmanager/grafana/api/v2/silence/{id}", (HttpRequest req, string id) =>
        {
            if (Refused(req, "alert.silences:write") is { } refused) return refused;
            // The silence is dropped from the list here, whereas Alertmanager keeps an expired
            // silence and reports it with the state expired.
            lock (gate)
                return silences.RemoveAll(s => (string?)s["id"] == id) > 0
                    ? Message("silence deleted", 200)
                    : Message($"silence {id} not found", 404);
        });

        app.MapGet("/api/prometheus/grafana/api/v1/rules", (HttpRequest req, [FromQuery(Name = "rule_uid")] string? ruleUid) =>
        {
            if (Refused(req, "alert.rules:read") is { } refused) return refused;
            var groups = rules.Where(r => ruleUid is null || (string?)r["uid"] == ruleUid)
                .GroupBy(r => ((string)r["group"]!, (string)r["folder"]!))
                .Select(g => (JsonNode)new JsonObject
                {
                    ["name"] = g.Key.Item1,
                    ["file"] = g.Key.Item2,
                    ["rules"] = new JsonArray(g.Select(r => (JsonNode)new JsonObject
                    {
                        ["uid"] = (string?)r["uid"],
                        ["name"] = (string?)r["title"],
                        ["state"] = (string?)r["state"],
                        ["health"] = (string?)r["health"],
                        ["type"] = "alerting",
                        ["labels"] = r["labels"]!.DeepClone(),
                    }).ToArray()),
                }).ToArray();
            return Results.Json(new JsonObject { ["status"] = "success", ["data"] = new JsonObject { ["groups"] = new JsonArray(groups) } });
        });

        // The image renderer: one panel of a dashboard, as PNG.
        app.MapGet("/render/d-solo/{uid}/{slug}", (HttpRequest req, string uid, int? panelId) =>
        {
            if (Refused(req, null) is { } refused) return refused;
            var dashboard = dashboards.FirstOrDefault(d => (string?)d["uid"] == uid);
            if (dashboard is null || !dashboard["panels"]!.AsArray().Any(p => (int)p! == panelId))
                return Message("Dashboard or panel not found", 404);
            // The same seeded image comes back whatever width, height or time range is asked for,
            // unlike Grafana's renderer, which draws the panel at the requested size.
            return Results.Bytes(image, "image/png");
        });

        return app;
    }

    private static IResult Message(string message, int status) =>
        Results.Json(new JsonObject { ["message"] = message }, statusCode: status);
}
