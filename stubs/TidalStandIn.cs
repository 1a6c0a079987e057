// Stand-in for the Tidal Client Manager's REST API (Tidal Automation), not the real server.
// Serves only what TidalClient and TidalXml call, from in-memory state seeded from data/tidal.json.
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace GarriRio.Stubs;

/// <summary>
/// The Tidal Client Manager as the Agent calls it: the API listing at <c>/api/</c>, the data
/// source plugin's <c>JobRunStatus.getList</c>, and the Atom-wrapped requests posted to
/// <c>/api/{plugin}/postbody</c> (XML body) or <c>/api/{plugin}/post</c> (form field <c>data</c>):
/// <c>JobRun.getList</c>, <c>JobRun.get</c>, <c>JobRun.rerun</c>, <c>JobRun.assignStatus</c>,
/// <c>JobOutput.getList</c> and <c>Job.getList</c>. Every request signs in with Basic
/// user/password or a Bearer token; a user whose security policy lacks job runs is refused them.
/// </summary>
public static class TidalStandIn
{
    private static readonly XNamespace Atom = "http://purl.org/atom/ns#";

    public static WebApplication Create(string url)
    {
        var seed = StandIn.Seed("tidal");
        var plugin = (string)seed["plugin"]!;
        var users = seed["users"]!.AsArray().Select(u => u!.AsObject()).ToList();
        var statuses = seed["statuses"]!.AsArray().Select(Row).ToList();
        var outputs = seed["outputs"]!.AsArray().Select(Row).ToList();
        var jobs = seed["jobs"]!.AsArray().Select(Row).ToList();
        var runs = seed["runs"]!.AsArray().Select(r =>
        {
            var row = Row(r);
            // Production dates are kept relative to today, so the date-window query always finds them.
            var day = DateTime.UtcNow.AddDays(-int.Parse(row["daysAgo"], CultureInfo.InvariantCulture));
            row.Remove("daysAgo");
            row["productiondate"] = day.ToString("yyyyMMdd", CultureInfo.InvariantCulture);
            row["statuschangetime"] = day.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
            return row;
        }).ToList();
        var gate = new object();

        var app = StandIn.NewApp(url);

        // The signed-in user: Basic user:password, or Bearer with the user's token.
        JsonObject? SignedIn(HttpRequest req)
        {
            var header = req.Headers.Authorization.ToString();
            if (header.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
            {
                var token = header[7..].Trim();
                return users.FirstOrDefault(u => token.Length > 0 && (string?)u["token"] == token);
            }
            if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return null;
            string pair;
            try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
            catch (FormatException) { return null; }
            var colon = pair.IndexOf(':');
            return colon < 0 ? null : users.FirstOrDefault(u =>
                (string?)u["username"] == pair[..colon] && (string?)u["password"] == pair[(colon + 1)..]);
        }

        IResult Unauthorized(HttpContext ctx)
        {
            ctx.Response.Headers.WWWAuthenticate = "Basic realm=\"Tidal Client Manager\"";
            return Results.StatusCode(401);
        }

        app.MapGet("/api/", (HttpContext ctx) => SignedIn(ctx.Request) is null
            ? Unauthorized(ctx)
            : Results.Content($"<html><body><h1>Client Manager API</h1><ul><li><a href=\"/api/{plugin}/\">{plugin}</a></li></ul></body></html>", "text/html"));

        app.MapGet("/api/{name}/JobRunStatus.getList", (string name, HttpContext ctx) =>
        {
            if (SignedIn(ctx.Request) is null) return Unauthorized(ctx);
            if (name != plugin) return Results.NotFound();
            lock (gate) return Xml(Feed("JobRunStatus.getList", "JobRunStatus", statuses, null));
        });

        // The two request forms: the XML as the body, or as the form field "data".
        app.MapPost("/api/{name}/postbody", async (string name, HttpContext ctx) =>
        {
            var user = SignedIn(ctx.Request);
            if (user is null) return Unauthorized(ctx);
            if (name != plugin) return Results.NotFound();
            using var reader = new StreamReader(ctx.Request.Body);
            return Handle(await reader.ReadToEndAsync(), user);
        });
        app.MapPost("/api/{name}/post", async (string name, HttpContext ctx) =>
        {
            var user = SignedIn(ctx.Request);
            if (user is null) return Unauthorized(ctx);
            if (name != plugin) return Results.NotFound();
            if (!ctx.Request.HasFormContentType) return Results.StatusCode(415);
            return Handle((await ctx.Request.ReadFormAsync())["data"].ToString(), user);
        });

        IResult Handle(string body, JsonObject user)
        {
            XElement call;
            try
            {
                // The request is an Atom entry around one element named Object.method.
                call = XDocument.Parse(body).Root!.Elements().First(e => e.Name.LocalName.Contains('.'));
            }
            catch (Exception ex) when (ex is System.Xml.XmlException or InvalidOperationException)
            {
                return Failure("Malformed request entry.");
            }
            var method = call.Name.LocalName;
            string? Arg(string n) => call.Elements().FirstOrDefault(e => e.Name.LocalName == n)?.Value.Trim();
            var objectName = method[..method.IndexOf('.')];

            lock (gate)
            {
                if (objectName == "JobRun" && user["readsJobRuns"]?.GetValue<bool>() != true)
                    return Failure($"Access denied: user {user["username"]} has no security policy that allows job runs.");

                switch (method)
                {
                    case "JobRun.getList" or "JobOutput.getList" or "Job.getList":
                        var table = objectName switch { "JobRun" => runs, "JobOutput" => outputs, _ => jobs };
                        Func<Dictionary<string, string>, bool> match;
                        try { match = Condition(Arg("queryCondition")); }
                        catch (FormatException ex) { return Failure(ex.Message); }
                        var columns = Arg("selectColumns")?.Split(',', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
                        return Xml(Feed(method, objectName, table.Where(match), columns));

                    case "JobRun.get":
                        return Xml(Feed(method, "JobRun", runs.Where(r => r["id"] == Arg("id")), null));

                    case "JobRun.rerun":
                    {
                        var run = runs.FirstOrDefault(r => r["id"] == Arg("id"));
                        if (run is null) return Result(false, $"Job run {Arg("id")} is not in the Client Manager's cache.");
                        // A rerun runs the same job run again: the counter rises and it is active.
                        run["reruns"] = (int.Parse(run["reruns"], CultureInfo.InvariantCulture) + 1).ToString(CultureInfo.InvariantCulture);
                        run["status"] = statuses.First(s => s["name"] == "Active")["id"];
                        run["statuschangetime"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        return Result(true, $"Job run {run["id"]} was submitted for rerun.");
                    }

                    case "JobRun.assignStatus":
                    {
                        var run = runs.FirstOrDefault(r => r["id"] == Arg("id"));
                        if (run is null) return Result(false, $"Job run {Arg("id")} is not in the Client Manager's cache.");
                        var status = statuses.FirstOrDefault(s => s["id"] == Arg("status"));
                        if (status is null) return Result(false, $"{Arg("status")} is not a job run status.");
                        run["status"] = status["id"];
                        run["statuschangetime"] = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                        return Result(true, $"Job run {run["id"]} is now {status["name"]}.");
                    }

                    default:
                        return Failure($"Unknown method {method}.");
                }
            }
        }

        return app;
    }

    /// <summary>A seed object as a row of field texts, named case-insensitively.</summary>
    private static Dictionary<string, string> Row(JsonNode? node) =>
        node!.AsObject().ToDictionary(kv => kv.Key, kv => kv.Value!.ToString(), StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The query conditions the Agent sends: <c>[Object.]field IN (a,b)</c>,
    /// <c>[Object.]field = value</c> and <c>BETWEEN(field, 'from', 'to')</c>; none means every row.
    /// </summary>
    private static Func<Dictionary<string, string>, bool> Condition(string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return _ => true;
        string Field(Dictionary<string, string> r, string f) => r.TryGetValue(f, out var v) ? v : "";

        var m = Regex.Match(query, @"^\s*(?:\w+\.)?(\w+)\s+IN\s*\(([^)]*)\)\s*$", RegexOptions.IgnoreCase);
        if (m.Success)
        {
            var set = m.Groups[2].Value.Split(',', StringSplitOptions.TrimEntries).ToHashSet();
            return r => set.Contains(Field(r, m.Groups[1].Value));
        }
        m = Regex.Match(query, @"^\s*BETWEEN\(\s*(?:\w+\.)?(\w+)\s*,\s*'([^']*)'\s*,\s*'([^']*)'\s*\)\s*$", RegexOptions.IgnoreCase);
        if (m.Success)
            return r => string.CompareOrdinal(Field(r, m.Groups[1].Value), m.Groups[2].Value) >= 0
                        && string.CompareOrdinal(Field(r, m.Groups[1].Value), m.Groups[3].Value) <= 0;
        m = Regex.Match(query, @"^\s*(?:\w+\.)?(\w+)\s*=\s*'?([^']*?)'?\s*$");
        if (m.Success)
            return r => Field(r, m.Groups[1].Value) == m.Groups[2].Value;
        throw new FormatException($"Invalid query condition: {query}");
    }

    /// <summary>An Atom feed with one entry per row, the row as a flat element of its fields.</summary>
    private static XDocument Feed(string method, string objectName, IEnumerable<Dictionary<string, string>> rows, string[]? columns) =>
        new(new XElement(Atom + "feed",
            new XElement(Atom + "id", method),
            new XElement(Atom + "title", method),
            rows.Select(r => new XElement(Atom + "entry",
                new XElement(Atom + "id", r["id"]),
                new XElement(Atom + "title", objectName),
                new XElement(Atom + "content", new XAttribute("type", "xml"),
                    new XElement(objectName, r
                        .Where(kv => kv.Key == "id" || columns is null || columns.Contains(kv.Key, StringComparer.OrdinalIgnoreCase))
                        .Select(kv => new XElement(kv.Key, kv.Value))))))));

    /// <summary>The answer to a write: one <c>result</c> with ok and message.</summary>
    private static IResult Result(bool ok, string message) =>
        Xml(new XDocument(new XElement(Atom + "entry",
            new XElement(Atom + "title", "result"),
            new XElement(Atom + "content", new XAttribute("type", "xml"),
                new XElement("result", new XElement("ok", ok ? "true" : "false"), new XElement("message", message))))));

    /// <summary>Tidal's refusal: an entry whose title is the exception text.</summary>
    private static IResult Failure(string reason) =>
        Xml(new XDocument(new XElement(Atom + "entry", new XElement(Atom + "title", "exception: " + reason))), 500);

    private static IResult Xml(XDocument doc, int status = 200) =>
        Results.Content(doc.Declaration + doc.ToString(SaveOptions.DisableFormatting), "application/xml", Encoding.UTF8, status);
}
