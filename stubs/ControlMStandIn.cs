// Stand-in for the Control-M Automation API, under /automation-api, with the calls
// GarriRio.ControlM.AutomationApiClient makes. Not the real server. Users, API tokens, servers and
// jobs come from data/controlm.json; sessions and job changes live in memory.
using System.Text.Json.Nodes;

namespace GarriRio.Stubs;

/// <summary>Control-M's job-flow API: session login, servers, job statuses, job actions and the Deploy catalogue.</summary>
public static class ControlMStandIn
{
    public static WebApplication Create(string url)
    {
        var app = StandIn.NewApp(url);
        var seed = StandIn.Seed("controlm");
        var users = seed["users"]!.AsArray().ToDictionary(u => (string)u!["username"]!, u => (string)u!["password"]!);
        var apiTokens = seed["apiTokens"]!.AsArray().Select(t => (string)t!).ToHashSet();
        var servers = seed["servers"]!.AsArray();
        var jobs = seed["jobs"]!.AsArray().Select(j => j!.AsObject()).ToList();
        var sessions = new HashSet<string>();
        var gate = new object();

        var api = app.MapGroup("/automation-api");

        // Every call but the health check and the login needs a session token or an API token.
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var req = ctx.HttpContext.Request;
            if (req.Path.Value!.EndsWith("/healthcheck") || req.Path.Value.EndsWith("/session/login")) return await next(ctx);
            var auth = req.Headers.Authorization.ToString();
            bool ok;
            lock (gate)
                ok = apiTokens.Contains(req.Headers["x-api-key"].ToString())
                     || (auth.StartsWith("Bearer ", StringComparison.Ordinal) && sessions.Contains(auth[7..]));
            return ok ? await next(ctx) : Error(401, "Session token is invalid or expired.");
        });

        api.MapGet("/healthcheck", () => Results.Json(new { status = "ok", servers = servers.Count }));

        api.MapPost("/session/login", (JsonObject creds) =>
        {
            if (!users.TryGetValue((string?)creds["username"] ?? "", out var password) || password != (string?)creds["password"])
                return Error(401, "Failed to login: wrong user name or password.");
            var token = Guid.NewGuid().ToString("N");
            lock (gate) sessions.Add(token);
            return Results.Json(new { username = (string?)creds["username"], token, version = (string?)seed["version"] });
        });

        api.MapGet("/config/servers", () => Results.Json(servers));

        api.MapGet("/run/jobs/status", (string? status, int? limit) =>
        {
            lock (gate)
            {
                var found = jobs.Where(j => status is null || (string?)j["status"] == status).ToList();
                var page = found.Take(limit ?? 1000).Select(j => j.DeepClone()).ToArray();
                return Results.Json(new JsonObject
                {
                    ["statuses"] = new JsonArray(page), ["returned"] = page.Length, ["total"] = found.Count,
                });
            }
        });

        api.MapGet("/run/job/{jobId}/status", (string jobId) =>
        {
            lock (gate)
                return jobs.FirstOrDefault(j => (string?)j["jobId"] == jobId) is { } job
                    ? Results.Json(job.DeepClone())
                    : Error(404, $"Job {jobId} not found.");
        });

        // A rerun starts the next run; set-to-OK ends it OK; hold and free flip the hold; kill ends a run Not OK.
        api.MapPost("/run/job/{jobId}/{verb}", (string jobId, string verb) =>
        {
            lock (gate)
            {
                if (jobs.FirstOrDefault(j => (string?)j["jobId"] == jobId) is not { } job) return Error(404, $"Job {jobId} not found.");
                switch (verb)
                {
                    case "rerun":
                        job["numberOfRuns"] = (int)job["numberOfRuns"]! + 1;
                        job["status"] = "Executing";
                        job["startTime"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                        job["endTime"] = "";
                        break;
                    case "setToOk": job["status"] = "Ended OK"; break;
                    case "hold": job["held"] = true; break;
                    case "free": job["held"] = false; break;
                    case "kill":
                        job["status"] = "Ended Not OK";
                        job["endTime"] = DateTime.UtcNow.ToString("yyyyMMddHHmmss");
                        break;
                    default: return Error(404, $"Unknown action {verb}.");
                }
                return Results.Json(new { message = $"Job {jobId} {verb} request accepted." });
            }
        });

        // The Deploy catalogue: each folder with its jobs, as the definitions behind today's runs.
        api.MapGet("/deploy/jobs", () =>
        {
            var catalogue = new JsonObject();
            lock (gate)
                foreach (var job in jobs)
                {
                    var folder = (string)job["folder"]!;
                    if (catalogue[folder] is not JsonObject f)
                        catalogue[folder] = f = new JsonObject
                        {
                            ["Type"] = "Folder", ["ControlmServer"] = ((string)job["jobId"]!).Split(':')[0],
                        };
                    f[(string)job["name"]!] = new JsonObject
                    {
                        ["Type"] = "Job:Command",
                        ["Application"] = job["application"]?.DeepClone(),
                        ["SubApplication"] = job["subApplication"]?.DeepClone(),
                    };
                }
            return Results.Json(catalogue);
        });

        return app;
    }

    /// <summary>The Automation API's error body: <c>{ "errors": [ { "message" } ] }</c>.</summary>
    private static IResult Error(int status, string message) =>
        Results.Json(new { errors = new[] { new { message } } }, statusCode: status);
}
