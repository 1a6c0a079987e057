// Stand-in for the GoAnywhere MFT REST API, under /goanywhere/rest/gacmd/v1, with the calls
// GarriRio.GoAnywhere.GoAnywhereClient makes. Not the real server. Admin users, API keys, jobs with
// their logs, services and certificates come from data/goanywhere.json; job changes live in memory.
using System.Text;
using System.Text.Json.Nodes;

namespace GarriRio.Stubs;

/// <summary>GoAnywhere's status, job activity, job actions, project runs, services and certificates.</summary>
public static class GoAnywhereStandIn
{
    private static readonly Dictionary<string, string> StatusWords = new()
    {
        ["A"] = "Active", ["C"] = "Job Canceled", ["F"] = "Job Failed", ["P"] = "Paused", ["Q"] = "Queued", ["S"] = "Job Successful",
    };

    public static WebApplication Create(string url)
    {
        var app = StandIn.NewApp(url);
        var seed = StandIn.Seed("goanywhere");
        var users = seed["users"]!.AsArray().ToDictionary(u => (string)u!["username"]!, u => (string)u!["password"]!);
        var apiKeys = seed["apiKeys"]!.AsArray().ToDictionary(k => (string)k!["key"]!, k => (string)k!["username"]!);
        var jobs = seed["jobs"]!.AsArray().Select(j => j!.AsObject()).ToList();
        var services = seed["services"]!;
        // Each certificate's expiry date is set from its days-to-expiry when the stand-in starts.
        var certificates = seed["certificates"]!.AsArray().Select(c => new JsonObject
        {
            ["alias"] = (string?)c!["alias"], ["keyStore"] = (string?)c["keyStore"],
            ["expirationDate"] = DateTime.UtcNow.Date.AddDays((int)c["expiresInDays"]!).ToString("yyyy-MM-dd"),
        }).ToList();
        var gate = new object();

        var api = app.MapGroup("/goanywhere/rest/gacmd/v1");

        // Every call signs in as an admin user (Basic) or with one of its API keys (Bearer).
        api.AddEndpointFilter(async (ctx, next) =>
        {
            var user = SignedIn(ctx.HttpContext.Request.Headers.Authorization.ToString(), users, apiKeys);
            if (user is null) return Results.Json(Envelope(null, "Authentication failed."), statusCode: 401);
            ctx.HttpContext.Items["user"] = user;
            return await next(ctx);
        });

        api.MapGet("/system", () => Results.Json(Envelope(new JsonObject
        {
            ["product"] = (string?)seed["product"], ["version"] = (string?)seed["version"],
            ["serverUTCOffset"] = (string?)seed["serverUTCOffset"],
        })));

        // The job history, and the failed jobs nobody has resolved yet.
        api.MapGet("/activity/jobs", () => { lock (gate) return Results.Json(Envelope(Rows(jobs))); });
        api.MapGet("/activity/jobs/unresolved", () =>
        {
            lock (gate) return Results.Json(Envelope(Rows(jobs.Where(j => (string?)j["status"] == "F" && !(bool)j["resolved"]!))));
        });

        api.MapGet("/jobs/{jobNumber:long}/status", (long jobNumber) =>
        {
            lock (gate)
            {
                if (Find(jobs, jobNumber) is not { } job) return Results.Json(Envelope(null, $"Job {jobNumber} not found."), statusCode: 404);
                var code = (string)job["status"]!;
                return Results.Json(new { jobStatusCode = code, jobStatusMessage = $"{code} - {StatusWords[code]}" });
            }
        });

        // The job's printed log, whole.
        api.MapGet("/jobs/{jobNumber:long}", (long jobNumber) =>
        {
            lock (gate)
                return Find(jobs, jobNumber) is { } job
                    ? Results.Text(string.Join("\n", job["log"]!.AsArray().Select(l => (string?)l)) + "\n")
                    : Results.Json(Envelope(null, $"Job {jobNumber} not found."), statusCode: 404);
        });

        // Cancel, pause and resume change the job's status letter; the answer is 204, as GoAnywhere's.
        api.MapPost("/jobs/{jobNumber:long}/{action}", (long jobNumber, string action) =>
        {
            var to = action switch { "cancel" => "C", "pause" => "P", "resume" => "A", _ => null };
            lock (gate)
            {
                if (to is null || Find(jobs, jobNumber) is not { } job) return Results.Json(Envelope(null, $"No {action} for job {jobNumber}."), statusCode: 404);
                job["status"] = to;
                return Results.NoContent();
            }
        });

        // Runs a project the history knows as a new job; the answer is the new job number as text.
        api.MapPost("/projects", (HttpContext http, JsonObject body) =>
        {
            var run = body["runProjectParameters"]!;
            var path = (string?)run["projectPath"];
            lock (gate)
            {
                if (!jobs.Any(j => (string?)j["project"] == path))
                    return Results.Json(Envelope(null, $"Project {path} does not exist in domain {(string?)run["domain"]}."), statusCode: 400);
                var number = jobs.Max(j => (long)j["jobNumber"]!) + 1;
                var user = (string)http.Items["user"]!;
                var log = new JsonArray($"{(string?)seed["product"]} {(string?)seed["version"]}", $"Project Name: {path}",
                    $"Submitted By: {user}", "Submitted From: REST API");
                foreach (var arg in run["testArgs"]?.AsArray() ?? [])
                    log.Add($"Overriding variable '{(string?)arg!["key"]}' with value '{(string?)arg["value"]}'");
                log.Add($"Executing project '{path![(path.LastIndexOf('/') + 1)..]}'");
                jobs.Add(new JsonObject
                {
                    ["jobNumber"] = number, ["status"] = "A", ["project"] = path, ["userName"] = user,
                    ["endTime"] = null, ["resolved"] = false, ["log"] = log,
                });
                return Results.Text(number.ToString(), statusCode: 202);
            }
        });

        api.MapGet("/services/status", () => Results.Json(Envelope(services.DeepClone())));

        api.MapGet("/system/certificates/expiring", (int days) =>
        {
            var until = DateTime.UtcNow.Date.AddDays(days).ToString("yyyy-MM-dd");
            return Results.Json(Envelope(new JsonArray(certificates
                .Where(c => string.CompareOrdinal((string)c["expirationDate"]!, until) <= 0)
                .Select(c => (JsonNode)c.DeepClone()).ToArray())));
        });

        return app;
    }

    /// <summary>The admin user a request signs in as, or null when its credentials are not known.</summary>
    private static string? SignedIn(string auth, Dictionary<string, string> users, Dictionary<string, string> apiKeys)
    {
        if (auth.StartsWith("Bearer ", StringComparison.Ordinal))
            return apiKeys.GetValueOrDefault(auth[7..].Trim());
        if (!auth.StartsWith("Basic ", StringComparison.Ordinal)) return null;
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(auth[6..].Trim())); }
        catch (FormatException) { return null; }
        var colon = pair.IndexOf(':');
        return colon > 0 && users.TryGetValue(pair[..colon], out var password) && password == pair[(colon + 1)..] ? pair[..colon] : null;
    }

    private static JsonObject? Find(List<JsonObject> jobs, long jobNumber) =>
        jobs.FirstOrDefault(j => (long)j["jobNumber"]! == jobNumber);

    /// <summary>Jobs as the activity lists show them.</summary>
    private static JsonArray Rows(IEnumerable<JsonObject> jobs) => new(jobs.Select(j => (JsonNode)new JsonObject
    {
        ["jobNumber"] = (long)j["jobNumber"]!, ["status"] = (string?)j["status"], ["project"] = (string?)j["project"],
        ["userName"] = (string?)j["userName"], ["endTime"] = (string?)j["endTime"],
    }).ToArray());

    /// <summary>GoAnywhere's wrapper around every answer: <c>{ remoteCode, returnCode, message, data }</c>.</summary>
    private static JsonObject Envelope(JsonNode? data, string message = "Success") => new()
    {
        ["remoteCode"] = data is null ? 1 : 0, ["returnCode"] = data is null ? "FAILURE" : "SUCCESS", ["message"] = message, ["data"] = data,
    };
}
