using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GarriRio.Configuration;
using GarriRio.Skybot;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.GoAnywhere;

/// <summary>
/// Talks to a GoAnywhere server's REST API. It reads the server's status, jobs, services
/// and certificates, and acts on jobs.
///
/// <para>The shape of the API is the important part, because the natural guesses are all
/// wrong:</para>
/// <list type="bullet">
///   <item>Every resource lives under /goanywhere/rest/gacmd/v1, including the status
///   endpoint, which is not /rest/system. A probe of the wrong path returns the admin
///   console instead — HTTP 200 with HTML — which is why a 200 is not believable here.</item>
///   <item>Every response is wrapped as { remoteCode, returnCode, message, data }.</item>
///   <item>A job's state is a single letter in jobStatusCode — A, C, F, P, Q, S — plus a
///   jobStatusMessage that repeats it: "F - Job Failed", "Q - Queued".</item>
/// </list>
/// </summary>
public sealed class GoAnywhereClient : IGoAnywhereClient
{
    public const string HttpClientName = "goanywhere";
    public const string ApiPath = "/goanywhere/rest/gacmd/v1";

    private readonly IHttpClientFactory _httpFactory;
    private readonly GoAnywhereOptions _cfg;
    private readonly ILogger<GoAnywhereClient> _log;

    public GoAnywhereClient(
        IHttpClientFactory httpFactory,
        IOptions<ConnectorConfig> cfg,
        ILogger<GoAnywhereClient> log)
    {
        _httpFactory = httpFactory;
        _cfg = cfg.Value.GoAnywhere;
        _log = log;
    }

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_cfg.BaseUrl)
        && (!string.IsNullOrWhiteSpace(_cfg.ApiKey)
            || (!string.IsNullOrWhiteSpace(_cfg.Username) && !string.IsNullOrWhiteSpace(_cfg.Password)));

    /// <summary>Accepts the address GoAnywhere is usually known by and returns the REST
    /// base. <c>https://mft.example.com:8001</c> becomes
    /// <c>https://mft.example.com:8001/goanywhere/rest/gacmd/v1/</c>; an address already
    /// pointing at the API is left alone.</summary>
    public static string ApiBase(string baseUrl)
    {
        var trimmed = baseUrl.Trim().TrimEnd('/');
        return trimmed.Contains("/goanywhere/rest/", StringComparison.OrdinalIgnoreCase)
            ? trimmed + "/"
            : trimmed + ApiPath + "/";
    }

    /// <summary>The timeout every request gets, and that the timeout messages quote: the setting held between 5 and 120 seconds.</summary>
    private int TimeoutSeconds => Math.Clamp(_cfg.TimeoutSeconds, 5, 120);

    private HttpClient CreateClient()
    {
        var http = _httpFactory.CreateClient(HttpClientName);
        http.BaseAddress = new Uri(ApiBase(_cfg.BaseUrl));
        // The timeout is held between 5 and 120 seconds whatever is configured: 0 becomes 5 and
        // 600 becomes 120. The timeout messages quote this clamped value too.
        http.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
        // An API key wins whenever one is set, and the user name and password are then ignored.
        // Without one, the user name and password are sent as Basic "user:password" in UTF-8 and
        // Base64.
        http.DefaultRequestHeaders.Authorization = string.IsNullOrWhiteSpace(_cfg.ApiKey)
            ? new AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(
                    Encoding.UTF8.GetBytes($"{_cfg.Username}:{_cfg.Password}")))
            : new AuthenticationHeaderValue("Bearer", _cfg.ApiKey.Trim());
        return http;
    }

    public async Task<GoAnywhereProbeResult> ProbeAsync(CancellationToken ct)
    {
        if (!IsConfigured)
            return new GoAnywhereProbeResult
            {
                Detail = "This Agent is not set up for GoAnywhere (no address or credentials).",
            };

        // These stay null when /system does not return a usable envelope, so a login can still be
        // reported even when the version is unknown.
        string? version = null;
        string? product = null;
        string? offset = null;

        try
        {
            using var http = CreateClient();

            // What makes a status response trustworthy is the wrapper, so that is what is
            // asked for.
            using (var resp = await http.GetAsync("system", ct))
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                // A 404 or 410 for /system means some web server answered at that address, but not
                // this API, so the host counts as reachable while the login stays unchecked.
                if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                    return new GoAnywhereProbeResult
                    {
                        Reachable = true,
                        Detail =
                            $"Something answered at {_cfg.BaseUrl}, but not GoAnywhere's REST API " +
                            $"(HTTP {(int)resp.StatusCode} for /system). Use the address of the " +
                            "GoAnywhere admin console, e.g. https://mft.example.com:8001.",
                    };

                // A 200 whose body does not parse as an envelope is ignored rather than trusted,
                // because a wrong path returns the console's HTML with a 200.
                if (resp.IsSuccessStatusCode && TryParseSystem(body, out var p, out var v, out var offsetText))
                {
                    product = p;
                    version = v;
                    offset = offsetText;
                }
            }

            // The REST API is authenticated and does not have its own health or ping
            // endpoint. Unresolved jobs are therefore the read-only credential check.
            using (var resp = await http.GetAsync("activity/jobs/unresolved", ct))
            {
                // A 401 or 403 here means the server is reachable but the credentials failed. The
                // version read above is still returned with the result.
                if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    return new GoAnywhereProbeResult
                    {
                        Reachable = true,
                        Authenticated = false,
                        Version = version,
                        Product = product,
                        ServerUtcOffset = offset,
                        Detail = AuthFailure(resp.StatusCode),
                    };

                if (!resp.IsSuccessStatusCode)
                    return new GoAnywhereProbeResult
                    {
                        Reachable = true,
                        Authenticated = false,
                        Version = version,
                        Product = product,
                        ServerUtcOffset = offset,
                        Detail =
                            $"GoAnywhere answered HTTP {(int)resp.StatusCode} when the Agent listed unresolved jobs.",
                    };
            }

            // Reaching this point requires a 2xx from the unresolved-jobs list; a usable /system
            // answer is not needed.
            return new GoAnywhereProbeResult
            {
                Reachable = true,
                Authenticated = true,
                Version = version,
                Product = product,
                ServerUtcOffset = offset,
            };
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new GoAnywhereProbeResult
            {
                Detail = $"GoAnywhere did not answer within {TimeoutSeconds} seconds at {_cfg.BaseUrl}.",
            };
        }
        catch (HttpRequestException ex)
        {
            return new GoAnywhereProbeResult
            {
                Detail = "Could not reach GoAnywhere at " + _cfg.BaseUrl + ": " + Describe(ex),
            };
        }
    }

    /// <summary>Reads one of GoAnywhere's envelopes: { remoteCode, returnCode, message, data }.
    /// A body that does not decode this way is treated as not speaking this API, whatever its
    /// HTTP status, because that is exactly what a console redirect looks like.</summary>
    internal static bool TryParseSystem(string body, out string? product, out string? version, out string? offset)
    {
        // All three outs are reset first so that every false return leaves them null.
        product = version = offset = null;
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Object)
                return false;

            product = Str(data, "product");
            version = Str(data, "version");
            offset = Str(data, "serverUTCOffset");
            // A version is the proof of a real status response; a data object without one counts
            // as not this API.
            return version is not null;
        }
        catch (JsonException)
        {
            return false;
        }
    }

    /// <summary>The jobs GoAnywhere has not resolved.</summary>
    public async Task<GoAnywhereUnresolvedJobs> GetUnresolvedJobsAsync(CancellationToken ct)
    {
        using var http = CreateClient();
        using var resp = await http.GetAsync("activity/jobs/unresolved", ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new GoAnywhereAuthException(AuthFailure(resp.StatusCode));
        // The body is read before the status is checked, so that an error can quote the first 300
        // characters of it.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            throw new HttpRequestException(
                $"GoAnywhere answered HTTP {(int)resp.StatusCode} listing unresolved jobs: {Snip(body)}");
        return new GoAnywhereUnresolvedJobs { Jobs = ParseJobs(body) };
    }

    /// <summary>{ "data": [ { "jobNumber": 4195, "status": "F", "project": "/...", "userName": null, ... } ] }</summary>
    internal static IReadOnlyList<GoAnywhereJob> ParseJobs(string body)
    {
        // A body that is not JSON throws JsonException out to the caller, and so does one without
        // a data array, unlike the probe, which tolerates both.
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw new JsonException("GoAnywhere's job list had no data array.");
        var jobs = new List<GoAnywhereJob>();
        foreach (var e in data.EnumerateArray())
        {
            // Rows with no jobNumber are skipped rather than failing the whole list.
            if (e.ValueKind != JsonValueKind.Object || !e.TryGetProperty("jobNumber", out var num))
                continue;
            long jobNumber;
            // jobNumber is accepted as a JSON number or as a numeric string, so both 4195 and
            // "4195" parse. Anything else, including a fraction, drops the row.
            if (num.ValueKind == JsonValueKind.Number && num.TryGetInt64(out jobNumber)) { }
            else if (num.ValueKind != JsonValueKind.String || !long.TryParse(num.GetString(), out jobNumber)) continue;
            jobs.Add(new GoAnywhereJob
            {
                JobNumber = jobNumber,
                Status = Str(e, "status") ?? "",
                Project = Str(e, "project") ?? "",
                UserName = Str(e, "userName"),
                EndTime = Str(e, "endTime"),
            });
        }
        return jobs;
    }

    /// <summary>The state of one job, or null when GoAnywhere does not return it.</summary>
    public async Task<GoAnywhereJobStatus?> GetJobStatusAsync(long jobNumber, CancellationToken ct)
    {
        using var http = CreateClient();
        using var resp = await http.GetAsync($"jobs/{jobNumber}/status", ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new GoAnywhereAuthException(AuthFailure(resp.StatusCode));
        if (!resp.IsSuccessStatusCode)
            return null;
        return ParseStatus(await resp.Content.ReadAsStringAsync(ct));
    }

    internal static GoAnywhereJobStatus? ParseStatus(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            // jobStatusCode is read at the root, not under data, unlike the other responses. A
            // missing or null code yields null, which callers treat as "no such job".
            var code = Str(doc.RootElement, "jobStatusCode");
            return code is null ? null : new GoAnywhereJobStatus(code, Str(doc.RootElement, "jobStatusMessage"));
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// The parameters a job was actually run with, so a failure can be reported as what it
    /// was rather than as a job number that has to be looked up.
    ///
    /// <para>Built from the status (message names the project and who ran it) and the head
    /// of the job's log, which GoAnywhere lays out as:
    /// </para>
    /// <code>
    /// GoAnywhere Studio 7.9.2 (Build: 566) ...
    /// Project: "/Default/PartnerOnboarding"
    /// SetDefaultVariable(User="..."):
    /// SetDefaultVariable(SubmitFrom="SubmitProjectHandler" SubmitPriority="5"):
    /// </code>
    ///
    /// <para>Every part is optional — a job GoAnywhere has expired yields none of them and
    /// the item joins with what it knows, as it always has.</para>
    /// </summary>
    public async Task<GoAnywhereJobDetail> GetJobDetailAsync(long jobNumber, CancellationToken ct)
    {
        string? message = null;
        try
        {
            // A failure to read the status is logged and left as a null message, so that the log
            // header can still be tried.
            message = (await GetJobStatusAsync(jobNumber, ct))?.Message;
        }
        catch (Exception ex) when (
            (ex is HttpRequestException or GoAnywhereAuthException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _log.LogDebug("GoAnywhere status for job {Job} unavailable: {Message}", jobNumber, ex.Message);
        }

        // Only the head of the log is read, and the connection is dropped as soon as it
        // has been read.
        GoAnywhereLogHeader.Header? header = null;
        try
        {
            // An error from the log request yields "" here, which leaves every header field empty.
            header = GoAnywhereLogHeader.Parse(await ReadLogHeadAsync(jobNumber, ct));
        }
        catch (Exception ex) when (
            (ex is HttpRequestException or GoAnywhereAuthException or TaskCanceledException) && !ct.IsCancellationRequested)
        {
            _log.LogDebug("GoAnywhere log header for job {Job} unavailable: {Message}", jobNumber, ex.Message);
        }

        return new GoAnywhereJobDetail
        {
            Message = message,
            ProjectPath = header?.ProjectPath,
            SubmittedBy = header?.SubmittedBy,
            SubmittedFrom = header?.SubmittedFrom,
            Overrides = header?.Overrides ?? new Dictionary<string, string>(),
        };
    }

    /// <summary>The first 16 KB of a job's log — ample for its header, of which GoAnywhere
    /// writes a dozen lines — and the connection is closed rather than left streaming.</summary>
    private async Task<string> ReadLogHeadAsync(long jobNumber, CancellationToken ct)
    {
        using var http = CreateClient();
        // ResponseHeadersRead keeps the body unbuffered, so that only 16 KB is pulled before
        // disposal closes the connection.
        using var resp = await http.GetAsync($"jobs/{jobNumber}", HttpCompletionOption.ResponseHeadersRead, ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new GoAnywhereAuthException(AuthFailure(resp.StatusCode));
        if (!resp.IsSuccessStatusCode)
            return "";
        await using var stream = await resp.Content.ReadAsStreamAsync(ct);
        var buffer = new byte[16 * 1024];
        var read = 0;
        // A single ReadAsync may return fewer bytes than asked for, so reading loops until the
        // buffer is full or the stream ends.
        while (read < buffer.Length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(read), ct);
            if (n == 0)
                break;
            read += n;
        }
        // Only the bytes actually read are decoded. A multi-byte character cut at 16384 bytes
        // falls on the last line, away from the header.
        return SkybotClient.DecodeLog(buffer[..read]);
    }

    /// <summary>
    /// A job's printed log, bounded: GoAnywhere has no offset and offers no tail, so the
    /// whole log arrives and only the most recent lines go onward. A log can be megabytes,
    /// so the line and byte ceilings bound what the Agent and the channel handle.
    /// </summary>
    public async Task<SkybotLogResult> GetJobLogAsync(long jobNumber, CancellationToken ct)
    {
        if (!IsConfigured)
            return new SkybotLogResult(false, null,
                "This Agent is not set up for GoAnywhere (no address or credentials).");

        try
        {
            using var http = CreateClient();
            using var resp = await http.GetAsync($"jobs/{jobNumber}", HttpCompletionOption.ResponseHeadersRead, ct);
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                return new SkybotLogResult(false, null, AuthFailure(resp.StatusCode));
            if (!resp.IsSuccessStatusCode)
                return new SkybotLogResult(false, null,
                    $"GoAnywhere answered HTTP {(int)resp.StatusCode} for the log of job {jobNumber}.");

            // The whole body is buffered, since there is no tail endpoint. bytes.Length is the
            // full size before truncation.
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            // At most the last 500 lines and 256 KB are kept. The message counts the lines kept,
            // fewer than 500 when the byte limit was the one that cut.
            var (text, truncated) = SkybotClient.Tail(SkybotClient.DecodeLog(bytes), 500, 256 * 1024);
            return new SkybotLogResult(true, text,
                truncated
                    ? $"Last {text.Split('\n').Length} lines of a {bytes.Length:N0}-byte log."
                    : "Complete log.",
                bytes.Length,
                truncated);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SkybotLogResult(false, null,
                $"GoAnywhere did not return the log within {TimeoutSeconds} seconds.");
        }
        catch (HttpRequestException ex)
        {
            return new SkybotLogResult(false, null,
                "Could not reach GoAnywhere at " + _cfg.BaseUrl + ": " + Describe(ex));
        }
    }

    // ----- Action -----

    public async Task<GoAnywhereActionResult> ExecuteAsync(
        GoAnywhereVerb verb,
        long jobNumber,
        GoAnywhereRunRequest? rerun,
        CancellationToken ct)
    {
        if (!IsConfigured)
            return Rejected(verb, "This Agent is not set up for GoAnywhere (no address or credentials). Run the Agent setup again.");

        try
        {
            // Only Rerun takes the run request; the other verbs act on the job number alone and
            // ignore it.
            return verb == GoAnywhereVerb.Rerun
                ? await RerunAsync(jobNumber, rerun, ct)
                : await JobVerbAsync(verb, jobNumber, ct);
        }
        catch (GoAnywhereAuthException ex)
        {
            return Rejected(verb, ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return Rejected(verb, $"GoAnywhere did not answer within {TimeoutSeconds} seconds.");
        }
        catch (HttpRequestException ex)
        {
            return Rejected(verb, "Could not reach GoAnywhere at " + _cfg.BaseUrl + ": " + Describe(ex));
        }
    }

    /// <summary>
    /// Runs the project again, the way GoAnywhere's own re-run does.
    ///
    /// <para>POST /projects takes the project path and an array of { key, value } test
    /// parameters, and returns the new job's number. The parameters are the original job's
    /// — its user and its SubmitFrom/SubmitPriority — since several of them decide what the
    /// project can do.</para>
    ///
    /// <para>The confirmation is GetJobStatus on the new job, not the 202: a 202 only means
    /// the request was received.</para>
    /// </summary>
    private async Task<GoAnywhereActionResult> RerunAsync(
        long failedJob, GoAnywhereRunRequest? req, CancellationToken ct)
    {
        // A project path must be absolute, for example "/Default/PartnerOnboarding". Without one,
        // nothing is posted.
        if (req is null || string.IsNullOrWhiteSpace(req.ProjectPath) || !req.ProjectPath.StartsWith('/'))
            return Rejected(GoAnywhereVerb.Rerun,
                $"Job {failedJob}'s project folder is not known, so it cannot be run again from here. Run it from GoAnywhere.");

        // The domain falls back to "Default" when none is given. The priority is sent as 5
        // whatever the original job used; any SubmitPriority among the variables only travels as a
        // test argument.
        var body = new { runProjectParameters = new { projectPath = req.ProjectPath, testEnv = "batch", domain = string.IsNullOrWhiteSpace(req.Domain) ? "Default" : req.Domain, jobName = req.JobName, priority = 5,
                         testArgs = req.Variables.Select(kv => new { key = kv.Key, value = kv.Value }).ToArray() } };

        using var http = CreateClient();
        using var content = new StringContent(JsonSerializer.Serialize(body), Encoding.UTF8, "application/json");
        using var resp = await http.PostAsync("projects", content, ct);
        // The successful reply body is expected to be just the new job number as text, for example
        // "4196", so it is trimmed before parsing.
        var text = (await resp.Content.ReadAsStringAsync(ct)).Trim();

        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return Rejected(GoAnywhereVerb.Rerun, RunRefused(resp.StatusCode));
        if (!resp.IsSuccessStatusCode)
            return Rejected(GoAnywhereVerb.Rerun,
                $"GoAnywhere refused to run {req.ProjectPath} (HTTP {(int)resp.StatusCode}){(text.Length > 0 ? ": " + Snip(text) : ".")}");

        // Anything other than a bare integer is reported as NotConfirmed, not Rejected, because
        // the server did accept the run.
        if (!long.TryParse(text, out var newJob))
            return new GoAnywhereActionResult
            {
                Verb = GoAnywhereVerb.Rerun,
                Outcome = GoAnywhereActionOutcome.NotConfirmed,
                Detail = $"GoAnywhere accepted the run of {req.ProjectPath} but did not return a job number ({Snip(text)}).",
            };

        // At least one read-back happens even when ConfirmAttempts is 0 or negative. The first
        // check has no delay; the delay comes after each miss.
        for (var attempt = 0; attempt < Math.Max(1, _cfg.ConfirmAttempts); attempt++)
        {
            // Any status at all confirms the rerun, since it proves the new job exists. The check
            // does not wait for a particular state.
            var status = await GetJobStatusAsync(newJob, ct);
            if (status is not null)
                return new GoAnywhereActionResult
                {
                    Verb = GoAnywhereVerb.Rerun,
                    Outcome = GoAnywhereActionOutcome.Confirmed,
                    NewJobNumber = newJob,
                    StatusAfter = status.Code,
                    Detail = $"GoAnywhere is running {req.ProjectPath} again as job {newJob}.",
                };

            await Task.Delay(_cfg.ConfirmDelayMilliseconds, ct);
        }

        return new GoAnywhereActionResult
        {
            Verb = GoAnywhereVerb.Rerun,
            Outcome = GoAnywhereActionOutcome.NotConfirmed,
            NewJobNumber = newJob,
            Detail = $"GoAnywhere returned job {newJob} for {req.ProjectPath}, but the job could not be read back.",
        };
    }

    private async Task<GoAnywhereActionResult> JobVerbAsync(GoAnywhereVerb verb, long jobNumber, CancellationToken ct)
    {
        var segment = verb switch
        {
            GoAnywhereVerb.Cancel => "cancel",
            GoAnywhereVerb.Pause => "pause",
            GoAnywhereVerb.Resume => "resume",
            _ => null,
        };
        if (segment is null)
            return Rejected(verb, $"Unsupported GoAnywhere action '{verb}'.");

        // The job's state is the real answer — 204 on the endpoint only says it was asked.
        var before = await GetJobStatusAsync(jobNumber, ct);
        // A job that cannot be read, whatever the reason, is reported as missing before any action
        // is posted.
        if (before is null)
            return Rejected(verb, $"GoAnywhere has no job {jobNumber}.");
        // An action on a finished job is refused locally, without calling the server.
        if (GoAnywhereStatuses.IsFinished(before.Code))
            return Rejected(verb, $"Job {jobNumber} has already finished ({Describe(before)}).");

        using var http = CreateClient();
        using var resp = await http.PostAsync($"jobs/{jobNumber}/{segment}", null, ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            return Rejected(verb, AuthFailure(resp.StatusCode));
        if (!resp.IsSuccessStatusCode)
            return Rejected(verb, $"GoAnywhere refused to {segment} job {jobNumber} (HTTP {(int)resp.StatusCode}).");

        GoAnywhereJobStatus? after = null;
        for (var attempt = 0; attempt < Math.Max(1, _cfg.ConfirmAttempts); attempt++)
        {
            // Here the delay comes before each read, unlike in the rerun path, so that the action
            // has time to show. With 3 attempts and 1000 ms, the code waits about 3 seconds in all
            // before giving up.
            await Task.Delay(_cfg.ConfirmDelayMilliseconds, ct);
            after = await GetJobStatusAsync(jobNumber, ct);
            // What counts as confirmed depends on the verb and the code. A null status is passed
            // through for that check to judge.
            if (GoAnywhereConfirmation.IsConfirmed(verb, after?.Code))
                return new GoAnywhereActionResult
                {
                    Verb = verb,
                    Outcome = GoAnywhereActionOutcome.Confirmed,
                    StatusAfter = after!.Code,
                    Detail = $"Job {jobNumber} is now {Describe(after)}.",
                };
        }

        // The one honest caveat in the API: cancelling a queued job only marks it, and
        // "cancelled" appears once the scheduler tries to start it. That is not a refusal.
        return new GoAnywhereActionResult
        {
            Verb = verb,
            Outcome = GoAnywhereActionOutcome.NotConfirmed,
            StatusAfter = after?.Code,
            Detail = verb == GoAnywhereVerb.Cancel && before.Code == "Q"
                ? $"Job {jobNumber} is queued; GoAnywhere cancels it when it starts."
                : $"GoAnywhere accepted the {segment} of job {jobNumber}, but it still reads {(after is null ? "nothing" : Describe(after))}.",
        };
    }

    // ----- Monitoring -----

    /// <summary>GET /services/status — { data: [ { service, status: "R"|"S"|"F"|"L"|"U", activeSessions } ] }.</summary>
    public async Task<IReadOnlyList<GoAnywhereService>> GetServicesAsync(CancellationToken ct)
    {
        using var http = CreateClient();
        using var resp = await http.GetAsync("services/status", ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new GoAnywhereAuthException(AuthFailure(resp.StatusCode));
        resp.EnsureSuccessStatusCode();

        // A malformed body or a missing data array throws JsonException to the caller.
        return ParseServices(await resp.Content.ReadAsStringAsync(ct));
    }

    internal static IReadOnlyList<GoAnywhereService> ParseServices(string body)
    {
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            throw new JsonException("GoAnywhere's service list had no data array.");

        var services = new List<GoAnywhereService>();
        foreach (var e in data.EnumerateArray())
        {
            // Rows without a service name are dropped. A non-object row is skipped before any
            // property is read.
            var name = e.ValueKind == JsonValueKind.Object ? Str(e, "service") : null;
            if (string.IsNullOrWhiteSpace(name))
                continue;
            services.Add(new GoAnywhereService(
                name,
                Str(e, "status") ?? "",
                e.TryGetProperty("activeSessions", out var sessions) && sessions.TryGetInt32(out var n) ? n : 0));
        }
        return services;
    }

    /// <summary>
    /// GET /system/certificates/expiring?days= — certificates due within the period.
    ///
    /// <para>Rows are returned as the server sent them, since the difference between a
    /// message certificate and a transport one lives in the columns and would be lost in
    /// a typed shape.</para>
    /// </summary>
    public async Task<IReadOnlyList<GoAnywhereExpiringCertificate>> GetExpiringCertificatesAsync(
        int days,
        CancellationToken ct)
    {
        using var http = CreateClient();
        using var resp = await http.GetAsync(
            $"system/certificates/expiring?days={Math.Clamp(days, 1, 365)}", ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new GoAnywhereAuthException(AuthFailure(resp.StatusCode));
        resp.EnsureSuccessStatusCode();

        return ParseCertificates(await resp.Content.ReadAsStringAsync(ct));
    }

    internal static IReadOnlyList<GoAnywhereExpiringCertificate> ParseCertificates(string body)
    {
        using var doc = JsonDocument.Parse(body);
        if (!doc.RootElement.TryGetProperty("data", out var data) || data.ValueKind != JsonValueKind.Array)
            return Array.Empty<GoAnywhereExpiringCertificate>();

        var certificates = new List<GoAnywhereExpiringCertificate>();
        foreach (var row in data.EnumerateArray())
        {
            if (row.ValueKind != JsonValueKind.Object)
                continue;
            var columns = new Dictionary<string, string>(StringComparer.Ordinal);
            foreach (var column in row.EnumerateObject())
            {
                // Only scalar columns are kept, in their text form. Nested objects, arrays and
                // nulls are dropped, and a row left with no columns is omitted.
                switch (column.Value.ValueKind)
                {
                    case JsonValueKind.String:
                    case JsonValueKind.Number:
                    case JsonValueKind.True:
                    case JsonValueKind.False:
                        columns[column.Name] = column.Value.ToString();
                        break;
                }
            }
            if (columns.Count > 0)
                certificates.Add(new GoAnywhereExpiringCertificate(columns));
        }
        return certificates;
    }

    /// <summary>
    /// The deployed projects: the ones the job history (activity/jobs) names, newest run first,
    /// then those only the on-disk scan finds, marked on-disk-only; at most <paramref name="maxPaths"/>.
    /// A history GoAnywhere will not hand over (paywalled) leaves the list Truncated.
    /// </summary>
    public async Task<GoAnywhereInventory> GetInventoryAsync(int maxPaths, CancellationToken ct)
    {
        using var http = CreateClient();
        using var resp = await http.GetAsync("activity/jobs", ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized)
            throw new GoAnywhereAuthException(AuthFailure(resp.StatusCode));
        var history = resp.IsSuccessStatusCode
            ? ParseJobs(await resp.Content.ReadAsStringAsync(ct))
            : Array.Empty<GoAnywhereJob>();
        var projects = history
            .Where(j => !string.IsNullOrWhiteSpace(j.Project))
            .OrderByDescending(j => j.JobNumber)
            .DistinctBy(j => j.Project, StringComparer.OrdinalIgnoreCase)
            .Select(j => new GoAnywhereProject
            {
                Path = j.Project, Name = j.Project[(j.Project.LastIndexOf('/') + 1)..],
                LastStatus = j.Status, LastEndTime = j.EndTime,
            })
            .ToList();
        var (paths, scanned) = ScanProjectsFolder(_cfg.ProjectsFolder);
        var known = projects.Select(p => p.Path).ToHashSet(StringComparer.OrdinalIgnoreCase);
        projects.AddRange(paths.Where(known.Add).Select(p => new GoAnywhereProject
        {
            Path = p, Name = p[(p.LastIndexOf('/') + 1)..], Source = "on-disk-only",
        }));
        return new GoAnywhereInventory
        {
            Projects = projects.Take(Math.Max(0, maxPaths)).ToList(),
            Truncated = !resp.IsSuccessStatusCode || projects.Count > maxPaths,
            DiskScanned = scanned,
        };
    }

    // ----- Project scanning -----

    /// <summary>
    /// Lists the projects stored under the projects folder, as GoAnywhere paths without the
    /// .xml extension, at most 5000 of them. The flag is false when no folder exists or it
    /// cannot be read.
    /// </summary>
    internal static (IReadOnlyList<string> Paths, bool Found) ScanProjectsFolder(string? configured)
    {
        var (folder, exists) = ScanProjectsFolderExists(configured);
        if (!exists)
            return (Array.Empty<string>(), false);

        try
        {
            // Paths are made relative to the full path so that a relative configured folder still
            // yields "/Sub/Name". For example "Sub\Name.xml" becomes "/Sub/Name".
            var root = Path.GetFullPath(folder!);
            // Take(5000) is applied before sorting, so with more than 5000 files the subset is
            // whichever comes first in enumeration order, then sorted.
            return (Directory.EnumerateFiles(root, "*.xml", SearchOption.AllDirectories)
                .Take(5000)
                .Select(f => "/" + Path.GetRelativePath(root, f).Replace('\\', '/'))
                .Select(p => p[..^4])
                .OrderBy(p => p, StringComparer.OrdinalIgnoreCase)
                .ToList(), true);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            return (Array.Empty<string>(), false);
        }
    }

    /// <summary>The configured projects folder, or else the first default one that exists,
    /// and whether it exists.</summary>
    public static (string? Folder, bool Exists) ScanProjectsFolderExists(string? configured)
    {
        // A configured folder is never replaced by a default one, even when it does not exist.
        var folder = !string.IsNullOrWhiteSpace(configured)
            ? configured
            : DefaultProjectsFolders.FirstOrDefault(Directory.Exists);
        // A configured folder that does not exist is still returned, so it can be shown along with
        // the false flag.
        return (folder, folder is not null && Directory.Exists(folder));
    }

    /// <summary>
    /// GoAnywhere's own default project folders, in the order the platforms are shipped:
    /// Fortra's installer lays the product under Fortra, HelpSystems preceded the rebrand,
    /// and POSIX is /opt on every UNIX GoAnywhere supports. The first candidate that exists
    /// is used — none is ever created.
    /// </summary>
    public static readonly string[] DefaultProjectsFolders =
    [
        @"C:\Program Files\Fortra\GoAnywhere\userdata\projects",
        @"C:\Program Files\HelpSystems\GoAnywhere\userdata\projects",
        "/opt/Fortra/GoAnywhere/userdata/projects",
        "/opt/HelpSystems/GoAnywhere/userdata/projects",
    ];

    private static GoAnywhereActionResult Rejected(GoAnywhereVerb verb, string detail) => new()
    {
        Verb = verb,
        Outcome = GoAnywhereActionOutcome.Rejected,
        Detail = detail,
    };

    private static string AuthFailure(HttpStatusCode code) =>
        $"GoAnywhere rejected the Agent's credentials (HTTP {(int)code}). Check the admin user name and password, " +
        $"or that the API key has not expired.";

    private static string RunRefused(HttpStatusCode code) =>
        $"GoAnywhere refused to run the project (HTTP {(int)code}). The Agent's GoAnywhere admin user needs a role " +
        $"that may execute projects; the built-in 'admin' account usually does not.";

    /// <summary>Worded as GoAnywhere's own statuses, so an alert reads as GoAnywhere's.</summary>
    private static string Describe(GoAnywhereJobStatus s) => s.Code switch
    {
        "A" => "running",
        "F" => "failed",
        "S" => "successful",
        "Q" => "queued",
        "P" => "paused",
        "C" => "cancelled",
        _ => s.Code,
    };

    private static string? Str(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : null;

    private const int SnippetLength = 300;

    /// <summary>
    /// For example, a 1000-character body becomes its first 300 characters followed by "...".
    /// </summary>
    private static string Snip(string s) => s.Length > SnippetLength ? s[..SnippetLength] + "..." : s;

    private static string Describe(HttpRequestException ex) =>
        ex.InnerException?.Message ?? ex.Message;
}
