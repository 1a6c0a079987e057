using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.ControlM;

/// <summary>
/// The one Control-M boundary. Everything Control-M touches goes through this
/// class — nothing outside <c>GarriRio.ControlM</c> ever sees an HTTP call.
/// </summary>
public sealed class AutomationApiClient : IControlMClient
{
    /// <summary>Named HttpClient used for every Control-M call.</summary>
    public const string HttpClientName = "controlm";

    /// <summary>How much of an unrecognised response we are willing to surface, so a
    /// failed call is reported without leaking Control-M's internals wholesale.</summary>
    private const int RawSnippetLength = 500;

    private readonly IHttpClientFactory _httpFactory;
    private readonly ControlMOptions _cfg;
    private readonly ILogger<AutomationApiClient> _log;
    private readonly SemaphoreSlim _authGate = new(1, 1);
    private string? _sessionToken;

    /// <summary>Safety ceiling for a whole-of-Control-M inventory page so a pathological
    /// response cannot grow the UI DataGrid without bound.</summary>
    public const int MaxInventoryJobs = 20000;

    public AutomationApiClient(IHttpClientFactory httpFactory, IOptions<ConnectorConfig> cfg, ILogger<AutomationApiClient> log)
    {
        _httpFactory = httpFactory;
        _cfg = cfg.Value.ControlM;
        _log = log;
    }

    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    // ---------------------------------------------------------------- transport

    private bool UsesApiToken => !string.IsNullOrWhiteSpace(_cfg.ApiToken);

    private HttpClient CreateClient()
    {
        var client = _httpFactory.CreateClient(HttpClientName);
        // Exactly one trailing slash is forced, so relative paths such as "run/jobs/status" append
        // to the base path instead of replacing its last segment.
        client.BaseAddress = new Uri(_cfg.BaseUrl.TrimEnd('/') + "/");
        return client;
    }

    /// <summary>
    /// Confirm we can talk to <em>and</em> be served by this Control-M server.
    /// <c>GET /healthcheck</c> is the reachability probe; the authenticated read
    /// of the server list behind it is what proves the credentials are good.
    /// </summary>
    public async Task<ControlMProbeResult> ProbeAsync(CancellationToken ct)
    {
        // Unauthenticated.
        var web = CreateClient();
        HttpResponseMessage health;
        try
        {
            // Sent without credentials, so an unreachable server is reported before any login is
            // attempted.
            health = await web.GetAsync("healthcheck", ct);
        }
        catch (HttpRequestException ex)
        {
            return new ControlMProbeResult(ControlMProbeOutcome.Unreachable, null, null,
                $"Could not reach Control-M at {_cfg.BaseUrl}. Check the address, and that this machine is on the network that can see it. ({ex.Message})");
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new ControlMProbeResult(ControlMProbeOutcome.Unreachable, null, null,
                $"Control-M at {_cfg.BaseUrl} did not answer in time.");
        }

        using (health)
        {
            if (!health.IsSuccessStatusCode)
            {
                return new ControlMProbeResult(ControlMProbeOutcome.Failed, null, null,
                    $"Control-M answered the health check with an error ({(int)health.StatusCode}). It may not be running, or this is not a ServerURL.");
            }
        }

        try
        {
            // Any authenticated 200 proves the credentials. A login failure surfaces as
            // ControlMAuthException from EnsureSessionAsync.
            using var resp = await SendAuthedAsync(HttpMethod.Get, "config/servers", ct);
            resp.EnsureSuccessStatusCode();
            var dto = await resp.Content.ReadFromJsonAsync<List<ServerDto>>(Json, ct) ?? new List<ServerDto>();
            // The version reported is the first listed server's. An empty list gives a null
            // version but still counts as Connected.
            var version = dto.FirstOrDefault()?.Version;
            var servers = dto
                .Select(s => new ControlMServerInfo(s.Name ?? "", s.State, s.Version))
                .ToList();
            return new ControlMProbeResult(ControlMProbeOutcome.Connected, version, servers, null);
        }
        catch (ControlMAuthException ex)
        {
            return new ControlMProbeResult(ControlMProbeOutcome.AuthFailed, null, null, ex.Message);
        }
        catch (HttpRequestException ex)
        {
            return new ControlMProbeResult(ControlMProbeOutcome.Failed, null, null,
                $"Control-M did not return its server list. ({ex.Message})");
        }
    }

    // ------------------------------------------------------------------ reads

    /// <summary>Jobs that ran and did not finish OK, capped by the configured limit.</summary>
    public async Task<ControlMFailedJobs> GetFailedJobsAsync(CancellationToken ct)
    {
        // The limit is clamped to at least 1, so a zero or negative setting still asks for one
        // job.
        var limit = Math.Max(1, _cfg.FailedJobsLimit);
        var path = $"run/jobs/status?status={Uri.EscapeDataString("Ended Not OK")}&limit={limit}";
        using var resp = await SendAuthedAsync(HttpMethod.Get, path, ct);
        resp.EnsureSuccessStatusCode();

        var body = await resp.Content.ReadFromJsonAsync<StatusesDto>(Json, ct) ?? new StatusesDto();
        var jobs = new List<ControlMJobStatus>();
        foreach (var s in body.Statuses ?? new List<JobStatusDto>())
        {
            var model = ToModel(s);
            if (model is null)
            {
                _log.LogWarning("Skipping Control-M job with unparseable jobId '{JobId}'.", s.JobId);
                continue;
            }
            // Rows the server returns with another status are dropped, so Jobs may hold fewer
            // entries than the limit even when nothing was truncated.
            if (model.EndedNotOk) jobs.Add(model);
        }
        // Returned falls back to the number of rows received. Truncated is true only when the
        // server reports a Total larger than that, so a missing Total never marks the list
        // truncated.
        var returned = body.Returned ?? body.Statuses?.Count ?? 0;
        return new ControlMFailedJobs
        {
            Jobs = jobs,
            Total = body.Total,
            Truncated = body.Total is { } t && t > returned,
        };
    }

    /// <summary>One job's real status, addressed by its composite id. <c>null</c> when Control-M does not know it.</summary>
    public async Task<ControlMJobStatus?> GetJobAsync(ControlMJobId id, CancellationToken ct)
    {
        using var resp = await SendAuthedAsync(HttpMethod.Get, $"run/job/{JobPath(id)}/status", ct);
        // 404 means Control-M does not know the job and maps to null. Every other failure status
        // throws.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var dto = await resp.Content.ReadFromJsonAsync<JobStatusDto>(Json, ct);
        // Also null when the body's jobId cannot be parsed into a ControlMJobId.
        return dto is null ? null : ToModel(dto);
    }

    // ------------------------------------------------------------ job-flow writes

    /// <summary>
    /// Send one job-flow instruction, then read the job back.
    ///
    /// <para><b>The post-action re-read is the whole point.</b> An accepted instruction
    /// does not by itself prove that Control-M acted on it, so success is decided from
    /// the job's state afterwards, never from the response status alone.</para>
    /// </summary>
    public async Task<ControlMActionResult> ExecuteAsync(ControlMVerb verb, ControlMJobId id, CancellationToken ct)
    {
        // Before-state, for the verbs that must observe a change.
        ControlMJobStatus? before = null;
        // A failed pre-read is tolerated (cancellation excepted). before stays null, and
        // confirmation then depends on the after-state alone.
        try { before = await GetJobAsync(id, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            _log.LogWarning(ex, "Pre-read of {JobId} before {Verb} failed; confirming on after-state only.", id, verb);
        }

        using (var resp = await SendAuthedAsync(HttpMethod.Post, $"run/job/{JobPath(id)}/{VerbPath(verb)}", ct))
        {
            if (!resp.IsSuccessStatusCode)
            {
                // A non-2xx is a rejection.
                var detail = await SafeReadAsync(resp, ct);
                // After carries the pre-read state, which may be null, because a rejected
                // instruction should have left the job unchanged.
                return new ControlMActionResult
                {
                    Verb = verb, Outcome = ControlMActionOutcome.Rejected,
                    Detail = $"Control-M refused {VerbPath(verb)} on {id} ({(int)resp.StatusCode}): {detail}",
                    After = before,
                };
            }
        }

        // It was accepted. Read it back — the only honest confirmation there is.
        ControlMJobStatus? after = null;
        // At least one read-back happens even when ConfirmAttempts is zero or negative. For
        // example, 3 attempts with a 2000 ms delay wait about 4 s in total, because no delay comes
        // before the first read.
        var attempts = Math.Max(1, _cfg.ConfirmAttempts);
        for (var i = 0; i < attempts; i++)
        {
            if (i > 0 && _cfg.ConfirmDelayMilliseconds > 0)
                await Task.Delay(_cfg.ConfirmDelayMilliseconds, ct);
            // A failed re-read (non-2xx other than 404) throws out of this method, even though the
            // instruction itself was already accepted.
            after = await GetJobAsync(id, ct);
            if (ActionConfirmation.IsConfirmed(verb, before, after))
            {
                return new ControlMActionResult
                {
                    Verb = verb, Outcome = ControlMActionOutcome.Confirmed, After = after,
                    Detail = $"{VerbPath(verb)} confirmed: {id} is now {after.Status} (run {after.RunNumber}).",
                };
            }
        }

        return new ControlMActionResult
        {
            Verb = verb, Outcome = ControlMActionOutcome.NotConfirmed, After = after,
            Detail = after is null
                ? $"Control-M accepted {VerbPath(verb)} on {id}, but the job could no longer be read to confirm it."
                : $"Control-M accepted {VerbPath(verb)} on {id}, but the job still shows {after.Status} (run {after.RunNumber}). Not treating this as done.",
        };
    }

    // ----------------------------------------------- whole-Control-M inventory

    /// <summary>
    /// Enumerates jobs across the Control-M servers this account can see, for the
    /// whole-Control-M job browser.
    ///
    /// <para>Tries the Deploy jobs catalogue first — a structured folder/job listing. Where
    /// that is unavailable or returns nothing, falls back to today's jobs from the job-flow
    /// status endpoint. Either way the result is bounded, so a very large server cannot
    /// melt the client.</para>
    /// </summary>
    public async Task<ControlMInventoryResult> GetJobInventoryAsync(CancellationToken ct)
    {
        // Preferred: Deploy jobs catalogue. Read-only and best-effort: any non-success
        // status simply falls through to today's jobs.
        try
        {
            // Wildcards for both server and folder ask for the entire catalogue in one response.
            using var resp = await SendAuthedAsync(HttpMethod.Get, "deploy/jobs?ctm=*&folder=*", ct);
            if (resp.IsSuccessStatusCode)
            {
                using var doc = JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct));
                var defined = ParseDefinitions(doc.RootElement);
                // An empty or unrecognised catalogue falls back as well, so a server with no
                // definitions still shows today's jobs.
                if (defined.Count > 0)
                {
                    return new ControlMInventoryResult
                    {
                        Source = "definitions",
                        Jobs = defined.Take(MaxInventoryJobs).ToList(),
                        Truncated = defined.Count > MaxInventoryJobs,
                    };
                }
                _log.LogInformation("Control-M job definitions came back empty or unrecognised; using today's jobs.");
            }
            else
            {
                _log.LogInformation("Control-M job definitions unavailable ({Status}); using today's jobs.", (int)resp.StatusCode);
            }
        }
        catch (Exception ex) when (ex is JsonException or HttpRequestException)
        {
            _log.LogInformation("Could not read Control-M job definitions ({Message}); using today's jobs.", ex.Message);
        }

        // Errors from the fallback are not caught here and reach the caller.
        return await TodaysJobsAsync(ct);
    }

    /// <summary>Fallback inventory: today's jobs from the job-flow status endpoint.</summary>
    private async Task<ControlMInventoryResult> TodaysJobsAsync(CancellationToken ct)
    {
        using var resp = await SendAuthedAsync(HttpMethod.Get, $"run/jobs/status?limit={MaxInventoryJobs}", ct);
        resp.EnsureSuccessStatusCode();

        var body = await resp.Content.ReadFromJsonAsync<StatusesDto>(Json, ct) ?? new StatusesDto();
        // Run-time statuses list one row per order or run. Keying on server, folder and name
        // collapses repeated runs into one inventory job, case-insensitively. The NUL separator
        // stops names containing the separator character from colliding.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var jobs = new List<ControlMInventoryJob>();
        foreach (var s in body.Statuses ?? new List<JobStatusDto>())
        {
            // Rows without a parseable id, folder or name are skipped, because an inventory entry
            // cannot be formed without all three.
            if (!ControlMJobId.TryParse(s.JobId, out var id)) continue;
            if (string.IsNullOrWhiteSpace(s.Folder) || string.IsNullOrWhiteSpace(s.Name)) continue;

            var key = $"{id.Server}\0{s.Folder}\0{s.Name}";
            if (!seen.Add(key)) continue;

            jobs.Add(new ControlMInventoryJob(id.Server, s.Folder, s.Name, s.Application, s.SubApplication));
        }

        var returned = body.Returned ?? body.Statuses?.Count ?? 0;
        return new ControlMInventoryResult
        {
            Source = "today",
            Jobs = jobs,
            Truncated = body.Total is { } t && t > returned,
        };
    }

    /// <summary>
    /// Parses a Deploy jobs catalogue response into inventory jobs.
    ///
    /// <para>Each top-level entry of <c>Type</c> <c>Folder</c> or <c>SimpleFolder</c> is a
    /// folder; inside it, <c>Job*</c>-typed entries are jobs and <c>SubFolder</c> entries
    /// are walked recursively.</para>
    /// </summary>
    internal static List<ControlMInventoryJob> ParseDefinitions(JsonElement root)
    {
        var jobs = new List<ControlMInventoryJob>();
        if (root.ValueKind != JsonValueKind.Object) return jobs;

        foreach (var server in root.EnumerateObject())
        {
            // Only top-level folder entries are walked. Any other top-level property is ignored.
            if (!IsType(server.Value, "Folder") && !IsType(server.Value, "SimpleFolder")) continue;
            // "*" stands in when a folder names no ControlmServer.
            var ctm = Str(server.Value, "ControlmServer") ?? "*";
            Walk(server.Value, server.Name, ctm, Str(server.Value, "Application"), Str(server.Value, "SubApplication"), jobs, 0);
        }
        return jobs;
    }

    private static void Walk(JsonElement node, string path, string server, string? app, string? subApp, List<ControlMInventoryJob> jobs, int depth)
    {
        // Depth is capped at 20 nested subfolders. The count check runs only on entry to each
        // folder, so a single folder can add jobs past the ceiling; the caller trims the result.
        if (depth > 20 || jobs.Count > MaxInventoryJobs) return; // guard against runaway definitions
        foreach (var entry in node.EnumerateObject())
        {
            if (entry.Value.ValueKind != JsonValueKind.Object) continue;

            if (IsType(entry.Value, "Job"))
            {
                jobs.Add(new ControlMInventoryJob(
                    server,
                    path,
                    entry.Name,
                    Str(entry.Value, "Application") ?? app,
                    Str(entry.Value, "SubApplication") ?? subApp));
            }
            else if (IsType(entry.Value, "SubFolder"))
            {
                // Subfolder paths are joined with "/", for example "Payroll/Nightly/Extract".
                Walk(entry.Value, path + "/" + entry.Name, server, Str(entry.Value, "Application") ?? app, Str(entry.Value, "SubApplication") ?? subApp, jobs, depth + 1);
            }
        }
    }

    private static bool IsType(JsonElement e, string type)
        => e.ValueKind == JsonValueKind.Object
           && e.TryGetProperty("Type", out var t) && t.ValueKind == JsonValueKind.String
           // Job* covers Job, JobCommand, JobFileTransfer, JobSAP, JobDatabase, ….
           && (type == "Job" ? t.GetString()!.StartsWith("Job", StringComparison.OrdinalIgnoreCase) : string.Equals(t.GetString(), type, StringComparison.OrdinalIgnoreCase));

    private static string? Str(JsonElement e, string name)
        => e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String && !string.IsNullOrWhiteSpace(v.GetString()) ? v.GetString() : null;

    // ----------------------------------------------------------------- usage

    /// <summary>
    /// Job counts per server, for the licence count and capacity tiles.
    /// An absent <c>usage/jobs</c> endpoint is not an error; it is reported as unavailable.
    /// </summary>
    public async Task<ControlMUsage> GetUsageAsync(CancellationToken ct)
    {
        var resp = await SendAuthedAsync(HttpMethod.Get, "usage/jobs", ct);
        using (resp)
        {
            // 404 and 501 both mean the server offers no usage endpoint. Other failure statuses
            // throw.
            if (resp.StatusCode == HttpStatusCode.NotFound || resp.StatusCode == HttpStatusCode.NotImplemented)
            {
                return new ControlMUsage { State = ControlMUsageState.Unavailable };
            }
            resp.EnsureSuccessStatusCode();

            var raw = await resp.Content.ReadAsStringAsync(ct);
            var parsed = TryParseUsage(raw);
            if (parsed is null)
            {
                // Never invent a number from an unknown shape.
                _log.LogWarning("Control-M usage/jobs returned a shape this Agent does not recognise; not guessing a count.");
                return new ControlMUsage
                {
                    State = ControlMUsageState.UnrecognisedResponse,
                    RawSnippet = raw.Length <= RawSnippetLength ? raw : raw[..RawSnippetLength],
                };
            }
            return new ControlMUsage { State = ControlMUsageState.Ok, Servers = parsed };
        }
    }

    /// <summary>
    /// Reads <c>{ "usage": [ { "ctm", "jobs" } ] }</c>. Returns null when the body is
    /// not that shape, or when any row lacks a server name or a non-negative job count.
    /// </summary>
    internal static IReadOnlyList<ControlMServerUsage>? TryParseUsage(string body)
    {
        try
        {
            var dto = JsonSerializer.Deserialize<UsageDto>(body, Json);
            if (dto?.Usage is null) return null;
            var rows = new List<ControlMServerUsage>();
            foreach (var r in dto.Usage)
            {
                // One bad row rejects the whole response, so a partial per-server count is never
                // shown.
                if (string.IsNullOrWhiteSpace(r.Ctm) || r.Jobs is null || r.Jobs < 0) return null;
                rows.Add(new ControlMServerUsage(r.Ctm, r.Jobs.Value));
            }
            return rows;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    // ------------------------------------------------------------- transport

    /// <summary>
    /// Sends one authenticated request, and — if a session token has gone
    /// stale — logs in again and retries exactly once.
    ///
    /// <para>Retry-on-<c>401</c> is sound precisely because of <see cref="ExecuteAsync"/>:
    /// the post-read confirms the instruction landed, so a request that was merely
    /// re-sent after a session turn-over does not double-act. Reads are idempotent by nature.</para>
    /// </summary>
    private async Task<HttpResponseMessage> SendAuthedAsync(HttpMethod method, string path, CancellationToken ct)
    {
        var client = CreateClient();
        // Holds the most recent response, so the caller always gets back a message it must
        // dispose. Only the first-attempt 401 on the session path is disposed here.
        HttpResponseMessage? last = null;
        // At most two sends: the first, plus one retry after a 401. A 401 on the second attempt,
        // or any 401 when using an API key, goes back to the caller as is.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // A fresh request message is built on each pass, because a request that has already
            // been sent cannot be sent again.
            var req = new HttpRequestMessage(method, path);
            if (UsesApiToken)
            {
                req.Headers.Add("x-api-key", _cfg.ApiToken);
            }
            else
            {
                var token = await EnsureSessionAsync(client, ct);
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            }

            last = await client.SendAsync(req, ct);

            if (attempt == 0 && !UsesApiToken && last.StatusCode == HttpStatusCode.Unauthorized)
            {
                _log.LogInformation("Control-M returned 401 on {Method} {Path}; logging in again and retrying once.", method, path);
                last.Dispose();
                // Clearing the cached token makes EnsureSessionAsync log in again on the retry.
                // Every caller sharing this instance will then pick up the new token.
                _sessionToken = null;
                continue;
            }
            return last;
        }
        return last!;
    }

    /// <summary>
    /// Logs in with the configured username and password once and caches the
    /// session token; later calls reuse it until it is cleared.
    /// </summary>
    private async Task<string> EnsureSessionAsync(HttpClient client, CancellationToken ct)
    {
        // Fast path without the gate. Once a token is cached, reads never wait on the semaphore.
        if (_sessionToken is not null) return _sessionToken;

        // One login at a time. Concurrent requests that all hit a missing token would otherwise
        // each post to session/login.
        await _authGate.WaitAsync(ct);
        try
        {
            // Checked again inside the gate, so callers that queued behind a login in progress
            // reuse its token instead of each logging in.
            if (_sessionToken is not null) return _sessionToken;

            var creds = new LoginDto { Username = _cfg.Username, Password = _cfg.Password };
            using var resp = await client.PostAsJsonAsync("session/login", creds, Json, ct);

            if (!resp.IsSuccessStatusCode)
            {
                throw new ControlMAuthException(
                    $"Control-M session login failed ({(int)resp.StatusCode}). Check the Control-M username and password.");
            }

            var result = await resp.Content.ReadFromJsonAsync<LoginResultDto>(Json, ct);
            if (string.IsNullOrEmpty(result?.Token))
            {
                // A successful status with no token is still not a login.
                throw new ControlMAuthException("Control-M session login returned no token.");
            }

            _sessionToken = result!.Token;
            return _sessionToken;
        }
        finally
        {
            // Released in finally, so a failed or cancelled login does not leave the gate held and
            // deadlock every later authenticated call.
            _authGate.Release();
        }
    }

    // ------------------------------------------------------------ Control-M calls

    private sealed class LoginDto
    {
        public string Username { get; init; } = "";
        public string Password { get; init; } = "";
    }

    private sealed class LoginResultDto
    {
        public string? Token { get; init; }
        public string? Version { get; init; }
    }

    private sealed class ServerDto
    {
        public string? Name { get; init; }
        public string? State { get; init; }
        public string? Version { get; init; }
    }

    private sealed class StatusesDto
    {
        public List<JobStatusDto>? Statuses { get; init; }
        public int? Total { get; init; }
        public int? Returned { get; init; }
    }

    private sealed class JobStatusDto
    {
        public string? JobId { get; init; }
        public string? Name { get; init; }
        public string? Folder { get; init; }
        public string? Application { get; init; }
        public string? SubApplication { get; init; }
        public string? Host { get; init; }
        public string? Description { get; init; }
        public string? Status { get; init; }
        public int? NumberOfRuns { get; init; }
        public bool? Held { get; init; }
        public bool? Deleted { get; init; }
        public string? StartTime { get; init; }
        public string? EndTime { get; init; }
        public string? OrderDate { get; init; }
    }

    private sealed class UsageDto
    {
        public List<UsageRowDto>? Usage { get; init; }
    }

    private sealed class UsageRowDto
    {
        public string? Ctm { get; init; }
        public long? Jobs { get; init; }
    }

    // ------------------------------------------------------------------ mapping

    private static string JobPath(ControlMJobId id)
        => Uri.EscapeDataString(id.Server) + ":" + Uri.EscapeDataString(id.OrderId);

    private static string VerbPath(ControlMVerb verb) => verb switch
    {
        ControlMVerb.Rerun => "rerun",
        ControlMVerb.SetToOk => "setToOk",
        ControlMVerb.Hold => "hold",
        ControlMVerb.Free => "free",
        ControlMVerb.Kill => "kill",
        _ => throw new ArgumentOutOfRangeException(nameof(verb)),
    };

    private static ControlMJobStatus? ToModel(JobStatusDto dto)
    {
        if (!ControlMJobId.TryParse(dto.JobId, out var id)) return null;
        return new ControlMJobStatus
        {
            Id = id,
            Name = dto.Name ?? "",
            Folder = dto.Folder ?? "",
            Application = dto.Application,
            SubApplication = dto.SubApplication,
            Host = dto.Host,
            Description = dto.Description,
            Status = dto.Status ?? "",
            RunNumber = dto.NumberOfRuns ?? 0,
            Held = dto.Held ?? false,
            Deleted = dto.Deleted ?? false,
            StartTime = dto.StartTime,
            EndTime = dto.EndTime,
            OrderDate = dto.OrderDate,
        };
    }

    private static async Task<string> SafeReadAsync(HttpResponseMessage resp, CancellationToken ct)
    {
        try
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            // Capped at RawSnippetLength so a long error body does not flood the result detail.
            return text.Length <= RawSnippetLength ? text : text[..RawSnippetLength];
        }
        catch
        {
            return "";
        }
    }
}
