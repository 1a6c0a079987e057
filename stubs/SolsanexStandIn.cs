// Stand-in for the SOLSANEX Scheduler's older (legacy) REST API, not the real server.
// Serves only what LegacyApiAdapter (and the wizard's login test) call, from in-memory state seeded
// from data/solsanex.json. The new keyed API is SolsanexKeyedStandIn.
using System.Text.Json.Nodes;

namespace GarriRio.Stubs;

/// <summary>
/// The legacy SOLSANEX API: the OAuth2-style login (<c>password</c> and <c>refresh_token</c> grants)
/// with expiring Bearer access tokens, entries under <c>/api/entry</c> with their log and the verbs
/// (restart, hold, release, delete), methods under <c>/api/method</c>, and <c>/api/submit</c>
/// (the job's template by GET, a new entry by POST).
/// </summary>
public static class SolsanexStandIn
{
    public static WebApplication Create(string url)
    {
        var seed = StandIn.Seed("solsanex");
        var users = seed["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
        var lifetime = (int)seed["tokenLifetimeSeconds"]!;
        var methods = seed["methods"]!.AsArray().Select(m => m!.AsObject()).ToList();
        var jobs = seed["jobs"]!.AsArray().Select(j => j!.AsObject()).ToList();
        var entries = seed["entries"]!.AsArray().Select(e => e!.DeepClone().AsObject()).ToList();
        var access = new Dictionary<string, DateTimeOffset>();
        var refresh = new Dictionary<string, string>();
        var ron = 0L;
        var gate = new object();

        var app = StandIn.NewApp(url);

        bool Authorized(HttpRequest req)
        {
            var h = req.Headers.Authorization.ToString();
            lock (gate)
                return h.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase)
                       && access.TryGetValue(h[7..].Trim(), out var expires) && DateTimeOffset.UtcNow < expires;
        }

        IResult Denied() => Results.Json(new JsonObject { ["message"] = "Authorization has been denied for this request." }, statusCode: 401);
        JsonObject? Entry(long id) => entries.FirstOrDefault(e => (long)e["solsanexEntry"]! == id);
        JsonObject? Job(string? name) => jobs.FirstOrDefault(j => string.Equals((string?)j["name"], Normalize(name), StringComparison.OrdinalIgnoreCase));

        app.MapPost("/api/authentication/login", async (HttpRequest req) =>
        {
            var body = await JsonNode.ParseAsync(req.Body) as JsonObject ?? new JsonObject();
            // Field names are read without regard to case (grant_type, grant_Type…).
            string? Field(string name) => body.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value?.ToString();
            lock (gate)
            {
                string? user;
                switch (Field("grant_type"))
                {
                    case "password":
                        user = users.FirstOrDefault(u => (string?)u["username"] == Field("username") && (string?)u["password"] == Field("password"))?["username"]?.ToString();
                        if (user is null) return Grant("invalid_grant", "The user name or password is incorrect.");
                        break;
                    case "refresh_token":
                        // A refresh token is used once; the answer carries its successor.
                        if (Field("refresh_token") is not { } old || !refresh.Remove(old, out user))
                            return Grant("invalid_grant", "The refresh token is invalid or has expired.");
                        break;
                    default:
                        return Grant("unsupported_grant_type", "Use the password or refresh_token grant.");
                }
                var accessToken = Guid.NewGuid().ToString("N");
                var refreshToken = Guid.NewGuid().ToString("N");
                access[accessToken] = DateTimeOffset.UtcNow.AddSeconds(lifetime);
                refresh[refreshToken] = user;
                return Results.Json(new JsonObject
                {
                    ["access_token"] = accessToken,
                    ["token_type"] = "bearer",
                    ["expires_in"] = lifetime.ToString(System.Globalization.CultureInfo.InvariantCulture),
                    ["refresh_token"] = refreshToken,
                    ["userName"] = user,
                });
            }
        });

        app.MapGet("/api/authentication", (HttpRequest req) =>
            Authorized(req) ? Results.Json(new JsonObject { ["authenticated"] = true }) : Denied());

        app.MapGet("/api/entry/{id:long}", (HttpRequest req, long id) =>
        {
            if (!Authorized(req)) return Denied();
            lock (gate)
            {
                if (Entry(id)?.DeepClone() is not JsonObject e) return Results.NotFound();
                e.Remove("log");
                return Results.Json(e);
            }
        });

        app.MapGet("/api/entry/{id:long}/log", (HttpRequest req, long id) =>
        {
            if (!Authorized(req)) return Denied();
            lock (gate)
                return Entry(id)?["log"] is { } log ? Results.Json((string)log!) : Results.NotFound();
        });

        app.MapGet("/api/method/{id:long}", (HttpRequest req, long id) =>
        {
            if (!Authorized(req)) return Denied();
            var m = methods.FirstOrDefault(x => (long)x["methodID"]! == id);
            return m is null ? Results.NotFound() : Results.Json(m);
        });

        app.MapPut("/api/entry/{id:long}/{verb}", (HttpRequest req, long id, string verb) =>
        {
            if (!Authorized(req)) return Denied();
            lock (gate)
            {
                var e = Entry(id);
                if (e is null) return Results.NotFound();
                var state = (string?)e["currentState"];
                string? refusal = verb switch
                {
                    "restart" when state is "Executing" => $"Entry {id} is executing and cannot be restarted.",
                    "hold" when state is "Completed" or "Deleted" => $"Entry {id} is {state} and cannot be held.",
                    "release" when state is not ("Held" or "Halted") => $"Entry {id} is not held.",
                    "delete" when state is "Deleted" => $"Entry {id} is already deleted.",
                    "restart" or "hold" or "release" or "delete" => null,
                    _ => "unknown",
                };
                if (refusal == "unknown") return Results.NotFound();
                if (refusal is not null) return Results.Json(new JsonObject { ["message"] = refusal }, statusCode: 400);
                e["currentState"] = verb switch { "hold" => "Held", "delete" => "Deleted", _ => "Scheduled" };
                if (verb == "restart")
                    foreach (var k in new[] { "finalStatus", "finalSeverity", "finalStatusCode", "iconMessage" }) e.Remove(k);
                return Results.Json(new JsonObject { ["solsanexEntry"] = id, ["currentState"] = (string?)e["currentState"] });
            }
        });

        app.MapGet("/api/submit", (HttpRequest req, string? name) =>
        {
            if (!Authorized(req)) return Denied();
            var job = Job(name);
            return job is null
                ? Results.Json(new JsonObject { ["message"] = $"Job {name} not found." }, statusCode: 422)
                : Results.Json(new JsonObject { ["name"] = (string?)job["name"], ["parameters"] = job["parameters"]!.DeepClone() });
        });

        app.MapPost("/api/submit", async (HttpRequest req) =>
        {
            if (!Authorized(req)) return Denied();
            var template = await JsonNode.ParseAsync(req.Body) as JsonObject;
            var job = Job((string?)template?["name"]);
            if (job is null) return Results.Json(new JsonObject { ["message"] = $"Job {template?["name"]} not found." }, statusCode: 422);
            // A required parameter needs a value, or a default of its own.
            var missing = (template!["parameters"] as JsonArray ?? new JsonArray()).OfType<JsonObject>()
                .FirstOrDefault(p => p["required"]?.GetValue<bool>() == true && string.IsNullOrEmpty((string?)p["paramValue"]));
            if (missing is not null) return Results.Json(new JsonObject { ["message"] = $"Parameter {missing["paramName"]} is required." }, statusCode: 422);
            lock (gate)
            {
                var entry = entries.Max(e => (long)e["solsanexEntry"]!) + 1;
                var jobName = ((string)job["name"]!).Split('\\')[^1];
                entries.Add(new JsonObject
                {
                    ["solsanexEntry"] = entry,
                    ["jobName"] = jobName,
                    ["displayName"] = jobName,
                    ["currentState"] = "Scheduled",
                    ["methodId"] = (long)job["methodId"]!,
                    ["initiatorID"] = 0,
                });
                return Results.Json(new JsonObject { ["solsanexEntry"] = entry, ["ron"] = ++ron });
            }
        });

        return app;
    }

    private static IResult Grant(string error, string description) =>
        Results.Json(new JsonObject { ["error"] = error, ["error_description"] = description }, statusCode: 400);

    /// <summary>A job path in SOLSANEX's form: backslashes, rooted, no trailing separator.</summary>
    private static string Normalize(string? path) => "\\" + (path ?? "").Replace('/', '\\').Trim('\\');
}
