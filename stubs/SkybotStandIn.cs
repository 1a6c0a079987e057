// Stand-in for the Skybot Scheduler (Fortra Automate Schedule) web APIs, not the real server.
// Serves only what SkybotClient calls, from in-memory state seeded from data/skybot.json.
using System.Text.Json.Nodes;
using System.Xml.Linq;

namespace GarriRio.Stubs;

/// <summary>
/// Skybot under <c>/automate-schedule</c>, as the Agent calls it: Web Services (<c>/ws</c>, XML)
/// for the version and for holding a job or suite and skipping a suite member; iWorkstation REST
/// (<c>/iws</c>, JSON) for job history, restart (a new history id), bypass, end job and the agent
/// job log. Every request carries an API token as a Bearer header.
/// </summary>
public static class SkybotStandIn
{
    public static WebApplication Create(string url)
    {
        var seed = StandIn.Seed("skybot");
        var tokens = seed["apiTokens"]!.AsArray().Select(t => (string)t!).ToHashSet();
        var jobs = seed["jobs"]!.AsArray().ToDictionary(j => (string)j!, _ => false);
        var suites = seed["suites"]!.AsArray().ToDictionary(s => (string)s!["name"]!, s => s!["members"]!.AsArray().Select(m => (string)m!).ToList());
        var heldSuites = new HashSet<string>();
        var skipped = new HashSet<(string Suite, string Job)>();
        var histories = seed["histories"]!.AsArray().Select(h => h!.AsObject()).ToList();
        var gate = new object();

        var app = StandIn.NewApp(url);
        var root = app.MapGroup("/automate-schedule");

        bool Authorized(HttpRequest req) =>
            req.Headers.Authorization.ToString() is var h && h.StartsWith("Bearer ", StringComparison.Ordinal) && tokens.Contains(h[7..].Trim());

        JsonObject? History(long id) => histories.FirstOrDefault(h => (long)h["id"]! == id);

        root.MapGet("/ws/server_properties/info", (HttpRequest req) => !Authorized(req)
            ? WsAnswer(false, "API token is not valid.", 401)
            : Results.Json(new JsonObject { ["Version"] = (string?)seed["version"], ["Release"] = (string?)seed["release"] }));

        root.MapGet("/iws/job_histories", (HttpRequest req, int? limit) =>
        {
            if (!Authorized(req)) return IwsAnswer(false, "API token is not valid.", null, 401);
            lock (gate)
                return Results.Json(new JsonObject
                {
                    ["response"] = new JsonObject
                    {
                        ["result"] = "succeed",
                        ["job_histories"] = new JsonArray(histories.Take(limit ?? 25).Select(h => (JsonNode)new JsonObject
                        {
                            ["id"] = (long)h["id"]!, ["job_name"] = (string?)h["job_name"], ["status"] = (string?)h["status"], ["agent"] = (string?)h["agent"],
                        }).ToArray()),
                    },
                });
        });

        // restart_job: a failed or ended run starts again as a new history record.
        root.MapPut("/iws/job_histories/{id:long}/restart_job", (HttpRequest req, long id) =>
        {
            if (!Authorized(req)) return IwsAnswer(false, "API token is not valid.", null, 401);
            lock (gate)
            {
                var h = History(id);
                if (h is null) return IwsAnswer(false, $"Job history {id} was not found.", null, 404);
                if ((string?)h["status"] is not ("Failed" or "Ended"))
                    return IwsAnswer(false, $"Job history {id} is {h["status"]}; only a failed or ended job can be restarted.", null, 422);
                var newId = histories.Max(x => (long)x["id"]!) + 1;
                histories.Add(new JsonObject { ["id"] = newId, ["job_name"] = (string?)h["job_name"], ["status"] = "Running", ["agent"] = (string?)h["agent"] });
                return IwsAnswer(true, $"Job {h["job_name"]} restarted.", newId);
            }
        });

        // bypass: a run waiting on its conditions runs now.
        root.MapPost("/iws/job_histories/{id:long}/bypass", (HttpRequest req, long id) =>
            Transition(req, id, "Waiting", "Running", "is not waiting on its conditions"));

        // end_job: a running job is ended.
        root.MapPut("/iws/job_histories/{id:long}/end_job", (HttpRequest req, long id) =>
            Transition(req, id, "Running", "Ended", "is not running"));

        IResult Transition(HttpRequest req, long id, string from, string to, string refusal)
        {
            if (!Authorized(req)) return IwsAnswer(false, "API token is not valid.", null, 401);
            lock (gate)
            {
                var h = History(id);
                if (h is null) return IwsAnswer(false, $"Job history {id} was not found.", null, 404);
                if ((string?)h["status"] != from) return IwsAnswer(false, $"Job history {id} {refusal}.", null, 422);
                h["status"] = to;
                return IwsAnswer(true, $"Job history {id} is {to}.", null);
            }
        }

        root.MapGet("/iws/job_histories/{id:long}/show_agent_joblog", (HttpRequest req, long id) =>
        {
            if (!Authorized(req)) return IwsAnswer(false, "API token is not valid.", null, 401);
            lock (gate)
            {
                var log = (string?)History(id)?["log"];
                return log is null
                    ? IwsAnswer(false, $"No agent job log for job history {id}.", null, 404)
                    : Results.Text(log, "text/plain");
            }
        });

        root.MapGet("/ws/jobs/{name}/hold", (HttpRequest req, string name) =>
        {
            if (!Authorized(req)) return WsAnswer(false, "API token is not valid.", 401);
            lock (gate)
            {
                if (!jobs.TryGetValue(name, out var held)) return WsAnswer(false, $"Job {name} was not found.", 404);
                if (held) return WsAnswer(false, $"Job {name} is already on hold.", 422);
                jobs[name] = true;
                return WsAnswer(true, $"Job {name} held.");
            }
        });

        root.MapGet("/ws/job_suites/{name}/hold", (HttpRequest req, string name) =>
        {
            if (!Authorized(req)) return WsAnswer(false, "API token is not valid.", 401);
            lock (gate)
            {
                if (!suites.ContainsKey(name)) return WsAnswer(false, $"Job suite {name} was not found.", 404);
                if (!heldSuites.Add(name)) return WsAnswer(false, $"Job suite {name} is already on hold.", 422);
                return WsAnswer(true, $"Job suite {name} held.");
            }
        });

        root.MapGet("/ws/job_suites/{suite}/member_jobs/{job}/skip", (HttpRequest req, string suite, string job) =>
        {
            if (!Authorized(req)) return WsAnswer(false, "API token is not valid.", 401);
            lock (gate)
            {
                if (!suites.TryGetValue(suite, out var members) || !members.Contains(job))
                    return WsAnswer(false, $"Job {job} is not a member of job suite {suite}.", 404);
                if (!skipped.Add((suite, job))) return WsAnswer(false, $"Job {job} is already skipped in {suite}.", 422);
                return WsAnswer(true, $"Job {job} will be skipped in {suite}.");
            }
        });

        return app;
    }

    /// <summary>The iWorkstation envelope: result, messages and, for a restart, the new history id.</summary>
    private static IResult IwsAnswer(bool ok, string message, long? newHistoryId, int status = 200)
    {
        var response = new JsonObject
        {
            ["result"] = ok ? "succeed" : "fail",
            ["messages"] = new JsonArray(new JsonObject { ["content"] = message }),
        };
        if (newHistoryId is not null) response["new_history_id"] = newHistoryId;
        return Results.Json(new JsonObject { ["response"] = response }, statusCode: status);
    }

    /// <summary>The Web Services envelope, in XML.</summary>
    private static IResult WsAnswer(bool ok, string message, int status = 200) =>
        Results.Content(new XElement("response",
                new XElement("result", ok ? "succeed" : "fail"),
                new XElement("messages", new XElement("message", new XElement("content", message)))).ToString(),
            "application/xml", null, status);
}
