// Stand-in for the SOLSANEX Scheduler's new keyed API (SOLSANEX 7.9.2+), not the real server: only the
// routes KeyedApiAdapter and the setup wizard's ConnectionTester call, answered from in-memory state seeded
// from data/solsanex-keyed.json. Every route under the prefix wants "Authorization: Bearer <apiKey>".
using System.Text.Json.Nodes;

namespace GarriRio.Stubs;

/// <summary>
/// The new SOLSANEX API at a site root: <c>api/system/health</c>, and under the seed's route prefix
/// (<c>api/v1/</c> or <c>api/</c>) <c>monitor-entries</c> (filtered by entry, jobName and since, paged),
/// an entry's log, the entry verbs, <c>submit</c> (resolve and run) and <c>object-tree</c>.
/// </summary>
public static class SolsanexKeyedStandIn
{
    public static WebApplication Create(string url)
    {
        var app = StandIn.NewApp(url);
        var seed = StandIn.Seed("solsanex-keyed");
        var apiKey = (string)seed["apiKey"]!;
        var folders = seed["folders"]!.AsArray().Select(f => (string)f!).ToList();
        var jobs = seed["jobs"]!.AsArray().Select(j => j!.AsObject()).ToList();
        var entries = seed["entries"]!.AsArray().Select(e => e!.DeepClone().AsObject()).ToList();
        var gate = new object();

        JsonObject? Entry(long id) => entries.FirstOrDefault(e => (long)e["entry"]! == id);
        JsonObject? Job(string? path) => jobs.FirstOrDefault(j => string.Equals((string?)j["path"], path, StringComparison.OrdinalIgnoreCase));
        // An entry as the monitor lists it: everything but its log.
        JsonObject Listed(JsonObject e) { var c = e.DeepClone().AsObject(); c.Remove("log"); return c; }
        void AppendLog(JsonObject e, string line) => e["log"] = (string?)e["log"] + line + "\n";

        // Open, as the wizard calls it before any key is tried.
        app.MapGet("/api/system/health", () => Results.Json(new { status = "Healthy" }));

        var api = app.MapGroup("/" + ((string)seed["routePrefix"]!).Trim('/'));
        api.AddEndpointFilter(async (ctx, next) =>
            ctx.HttpContext.Request.Headers.Authorization.ToString() == "Bearer " + apiKey
                ? await next(ctx)
                : Results.Json(new { message = "The API token is not valid." }, statusCode: 401));

        api.MapGet("/monitor-entries", (long? entry, string? jobName, DateTimeOffset? since, int? page, int? size) =>
        {
            lock (gate)
                return Results.Json(entries
                    .Where(e => entry is null || (long)e["entry"]! == entry)
                    .Where(e => jobName is null || string.Equals((string?)e["jobName"], jobName, StringComparison.OrdinalIgnoreCase))
                    .Where(e => since is null || DateTimeOffset.Parse((string)e["submitted"]!, System.Globalization.CultureInfo.InvariantCulture) >= since)
                    .Skip((Math.Max(page ?? 1, 1) - 1) * (size ?? 100)).Take(size ?? 100)
                    .Select(Listed).ToList());
        });

        api.MapGet("/monitor-entries/{entry:long}/log", (long entry) =>
        {
            lock (gate)
                return Entry(entry) is { } e ? Results.Text((string?)e["log"] ?? "") : Results.NotFound();
        });

        api.MapPost("/monitor-entries/{entry:long}/{action}", (long entry, string action, JsonObject? body) =>
        {
            lock (gate)
            {
                if (Entry(entry) is not { } e) return Results.NotFound();
                var comment = (string?)body?["comment"];
                switch (action)
                {
                    case "restart":
                        e["currentState"] = "Executing";
                        e["finalSeverity"] = e["finalStatus"] = e["finalStatusCode"] = null;
                        break;
                    case "hold": e["currentState"] = "Held"; break;
                    case "release": e["currentState"] = "Scheduled"; break;
                    case "cancel":
                        e["currentState"] = "Completed";
                        e["finalSeverity"] = "Error";
                        e["finalStatus"] = "Cancelled";
                        break;
                    default: return Results.NotFound();
                }
                var types = string.Join(",", body?["releaseTypes"]?.AsArray().Select(t => (string?)t) ?? []);
                AppendLog(e, $"{action}{(types.Length > 0 ? " " + types : "")}: {comment}");
                return Results.Json(Listed(e));
            }
        });

        api.MapGet("/submit", (string? jobPath) =>
            Job(jobPath) is { } j ? Results.Json(j) : Results.NotFound());

        api.MapPost("/submit", (JsonObject body) =>
        {
            lock (gate)
            {
                if (Job((string?)body["jobPath"]) is not { } job) return Results.NotFound();
                var id = entries.Max(e => (long)e["entry"]!) + 1;
                var ron = entries.Max(e => (long?)e["ron"] ?? 0) + 1;
                var values = body["parameters"]?.AsArray().Select(p => $"{p!["name"]}={p["value"]}") ?? [];
                var e = new JsonObject
                {
                    ["entry"] = id, ["ron"] = ron, ["jobName"] = job["name"]?.DeepClone(),
                    ["currentState"] = "Scheduled", ["methodName"] = job["methodName"]?.DeepClone(),
                    ["submitted"] = DateTimeOffset.UtcNow.ToString("o"),
                };
                AppendLog(e, $"Submitted {job["path"]} ({string.Join(", ", values)}). {(string?)body["note"]}");
                entries.Add(e);
                return Results.Json(new { entry = id, ron });
            }
        });

        // The folders and the jobs' paths, nested by path under the root folder.
        api.MapGet("/object-tree", () =>
        {
            var root = new JsonObject { ["objectType"] = "Folder", ["objectFullPath"] = "\\", ["objectName"] = "", ["children"] = new JsonArray() };
            var byPath = new Dictionary<string, JsonObject>(StringComparer.OrdinalIgnoreCase) { ["\\"] = root };
            JsonObject Parent(string path)
            {
                var cut = path.LastIndexOf('\\');
                return byPath.GetValueOrDefault(cut <= 0 ? "\\" : path[..cut]) ?? root;
            }
            foreach (var (type, path) in folders.Order().Select(f => ("Folder", f))
                         .Concat(jobs.Select(j => ("Job", (string)j["path"]!))))
            {
                var node = new JsonObject { ["objectType"] = type, ["objectFullPath"] = path, ["objectName"] = path[(path.LastIndexOf('\\') + 1)..] };
                if (type == "Folder") { node["children"] = new JsonArray(); byPath[path] = node; }
                Parent(path)["children"]!.AsArray().Add(node);
            }
            return Results.Json(root);
        });

        return app;
    }
}
