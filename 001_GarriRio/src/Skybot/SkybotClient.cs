using System.Net.Http.Headers;
using System.Text;
using System.Xml.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Skybot;

/// <summary>
/// The Skybot Scheduler's bearer HTTP API. Two surfaces:
///   /iws/...  — the REST API: restart, run now, end, job log. Completion status is in the JSON body.
///   /ws/...   — the legacy Web Services XML API: version check, job hold, suite skip.
/// Failures never throw back into the dispatcher: they are returned with a detail the CLI turns into
/// a human sentence.
/// </summary>
public sealed class SkybotClient : ISkybotClient
{
    public const string HttpClientName = "skybot";
    private const int RawSnippetLength = 300;
    public const int LogTailLines = 500;
    public const int LogMaxChars = 262144;
    private readonly IHttpClientFactory _httpFactory;
    private readonly SkybotOptions _cfg;
    private readonly ILogger<SkybotClient> _log;

    public SkybotClient(IHttpClientFactory httpFactory, IOptions<ConnectorConfig> cfg, ILogger<SkybotClient> log)
    {
        _httpFactory = httpFactory;
        _cfg = cfg.Value.Skybot;
        _log = log;
    }

    public bool IsConfigured
        => !string.IsNullOrWhiteSpace(_cfg.BaseUrl) && !string.IsNullOrWhiteSpace(_cfg.ApiToken);

    /// <summary>A fresh HttpClient per call, configured from the Skybot options.</summary>
    private HttpClient CreateClient()
    {
        var http = _httpFactory.CreateClient(HttpClientName);
        // BaseUrl is the Skybot app base (e.g. https://skybot.example/automate-schedule); relative paths hang off it.
        http.BaseAddress = new Uri(_cfg.BaseUrl.Trim().TrimEnd('/') + "/");
        http.Timeout = TimeSpan.FromSeconds(Math.Clamp(_cfg.TimeoutSeconds, 5, 120));
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiToken.Trim());
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    // ---- command surface ----------------------------------------------------------------------

    public async Task<SkybotActionResult> ExecuteAsync(SkybotVerb verb, string target,
        IReadOnlyDictionary<string, string> args, CancellationToken ct)
    {
        if (!IsConfigured)
            return new SkybotActionResult(false,
                "This Agent is not set up for Skybot (no Skybot address or API token). Run the Agent setup again.");
        if (string.IsNullOrWhiteSpace(target))
            return new SkybotActionResult(false, "No run number or job name was given.");

        try
        {
            switch (verb)
            {
                case SkybotVerb.Restart:
                    if (!IsRunNumber(target))
                        return new SkybotActionResult(false, $"'{target}' is not a Skybot run number.");
                    return await IwsAsync(HttpMethod.Put,
                        $"iws/job_histories/{target}/restart_job?skip_reactive=false&ignore_monitors=false&ignore_conditions=false",
                        newRun => newRun == null
                            ? $"Skybot accepted the restart of run {target}; it is queued."
                            : $"Skybot restarted run {target} as run {newRun}.",
                        ct);

                case SkybotVerb.RunNow:
                    if (!IsRunNumber(target))
                        return new SkybotActionResult(false, $"'{target}' is not a Skybot run number.");
                    return await IwsAsync(HttpMethod.Post, $"iws/job_histories/{target}/bypass",
                        _ => $"Skybot is running run {target} now, ignoring its conditions.", ct);

                case SkybotVerb.End:
                    if (!IsRunNumber(target))
                        return new SkybotActionResult(false, $"'{target}' is not a Skybot run number.");
                    return await IwsAsync(HttpMethod.Put, $"iws/job_histories/{target}/end_job?end_opt=0",
                        _ => $"Skybot ended run {target}.", ct);

                case SkybotVerb.Hold:
                    var holdKind = args.TryGetValue("definition", out var k) && k == "suite" ? "job_suites" : "jobs";
                    return await WsAsync($"ws/{holdKind}/{Seg(target)}/hold", $"Skybot put {target} on hold.", ct);

                case SkybotVerb.SkipMember:
                    if (!args.TryGetValue("suiteName", out var suite) || string.IsNullOrWhiteSpace(suite))
                        return new SkybotActionResult(false, "Skip needs the job suite's name, and none was given.");
                    return await WsAsync($"ws/job_suites/{Seg(suite)}/member_jobs/{Seg(target)}/skip",
                        $"Skybot will skip {target} in suite {suite} until it is included again.", ct);

                default:
                    return new SkybotActionResult(false, $"Unsupported Skybot action '{verb}'.");
            }
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SkybotActionResult(false, $"Skybot did not answer within {_cfg.TimeoutSeconds} seconds.");
        }
        catch (HttpRequestException ex)
        {
            return new SkybotActionResult(false, $"Could not reach Skybot at {_cfg.BaseUrl}: {Describe(ex)}");
        }
    }

    /// <summary>
    /// An /iws action: success is result "succeed" AND an HTTP status in the 200 series. The new run id
    /// of a successful Restart / Run Now comes back in new_history_id.
    /// </summary>
    private async Task<SkybotActionResult> IwsAsync(HttpMethod method, string path,
        Func<string, string> okDetail, CancellationToken ct)
    {
        using var http = CreateClient();
        using var req = new HttpRequestMessage(method, path);
        using var resp = await http.SendAsync(req, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return new SkybotActionResult(false, AuthFailure(body));

        var parsed = ParseIws(body);
        if (resp.IsSuccessStatusCode && parsed.Result == "succeed")
            return new SkybotActionResult(true, okDetail(parsed.NewHistoryId), parsed.NewHistoryId);

        _log.LogInformation("Skybot {Method} {Path} -> {Status}: {Body}", method, path, (int)resp.StatusCode, Snip(body));

        var detail = parsed.Message ?? $"Skybot answered HTTP {(int)resp.StatusCode}{(string.IsNullOrWhiteSpace(body) ? "" : ": " + Snip(body))}";
        if (resp.StatusCode == System.Net.HttpStatusCode.Forbidden)
            detail += " Check the role of the Skybot user the API token belongs to.";
        return new SkybotActionResult(false, detail);
    }

    /// <summary>
    /// A legacy /ws action. Skybot returns HTTP 200 with result "failed" plus a message carrying the
    /// real reason (run status blocks hold / skip), so the body decides everything.
    /// </summary>
    private async Task<SkybotActionResult> WsAsync(string path, string okDetail, CancellationToken ct)
    {
        using var http = CreateClient();
        using var resp = await http.GetAsync(path, ct);
        var body = await resp.Content.ReadAsStringAsync(ct);

        if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            return new SkybotActionResult(false, AuthFailure(body));

        var parsed = ParseWsXml(body);
        if (resp.IsSuccessStatusCode && parsed.Result == "succeed")
            return new SkybotActionResult(true, okDetail);

        _log.LogInformation("Skybot GET {Path} -> {Status}: {Body}", path, (int)resp.StatusCode, Snip(body));
        return new SkybotActionResult(false, parsed.Message ?? $"Skybot answered HTTP {(int)resp.StatusCode} without a result.");
    }

    // ---- log retrieval (the completion callback's log_text / log_url field) --------------------

    /// <summary>
    /// The log of a run: GET iws/job_histories/{id}/show_agent_joblog. A log's tail is where errors are, so
    /// only the last <see cref="LogTailLines"/> lines (or <see cref="LogMaxChars"/> characters) come back.
    /// </summary>
    public async Task<SkybotLogResult> GetJobLogAsync(string run, CancellationToken ct)
    {
        if (!IsConfigured)
            return new SkybotLogResult(false, null, "This Agent is not set up for Skybot (no Skybot address or API token).", 0, false);
        if (!IsRunNumber(run))
            return new SkybotLogResult(false, null, $"'{run}' is not a Skybot run number.", 0, false);
        try
        {
            using var http = CreateClient();
            using var resp = await http.GetAsync($"iws/job_histories/{run}/show_agent_joblog",
                HttpCompletionOption.ResponseHeadersRead, ct);
            if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
            {
                var authBody = await resp.Content.ReadAsStringAsync(ct);
                return new SkybotLogResult(false, null, AuthFailure(authBody), 0, false);
            }
            if (!resp.IsSuccessStatusCode)
            {
                var errBody = await resp.Content.ReadAsStringAsync(ct);
                var parsed = ParseIws(errBody);
                return new SkybotLogResult(false, null,
                    parsed.Message ?? $"Skybot answered HTTP {(int)resp.StatusCode} for the job log.", 0, false);
            }
            var bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            var text = DecodeLog(bytes);
            var (tail, truncated) = Tail(text, LogTailLines, LogMaxChars);
            return new SkybotLogResult(true, tail,
                truncated ? $"Last {LogTailLines} lines of a {bytes.Length:N0}-byte log." : "Complete log.",
                bytes.Length, truncated);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SkybotLogResult(false, null, $"Skybot did not return the log within {_cfg.TimeoutSeconds} seconds.", 0, false);
        }
        catch (HttpRequestException ex)
        {
            return new SkybotLogResult(false, null, $"Could not reach Skybot at {_cfg.BaseUrl}: {Describe(ex)}", 0, false);
        }
    }

    /// <summary>UTF-8 when valid (a leading byte order mark is dropped), else Latin-1.</summary>
    internal static string DecodeLog(byte[] bytes)
    {
        try { return new UTF8Encoding(false, throwOnInvalidBytes: true).GetString(bytes).TrimStart('\uFEFF'); }
        catch (DecoderFallbackException) { return Encoding.Latin1.GetString(bytes); }
    }

    internal static (string Text, bool Truncated) Tail(string text, int lines, int maxChars)
    {
        var normalised = text.Replace("\r\n", "\n");
        var parts = normalised.Split('\n');
        var kept = parts.Length > lines ? parts[^lines..] : parts;
        var tail = string.Join("\n", kept);
        var truncated = parts.Length > lines;
        if (tail.Length > maxChars) { tail = tail[^maxChars..]; truncated = true; }
        return (tail, truncated);
    }

    /// <summary>
    /// Reads the version from /ws/server_properties/info, fills in the full release from the Release field
    /// or the login page, then proves the bearer token with a job-history read. Never throws: failure comes
    /// back as text.
    /// </summary>
    public async Task<SkybotTestResult> TestAsync(CancellationToken ct)
    {
        if (!IsConfigured)
            return new SkybotTestResult(false,
                "This Agent is not set up for Skybot (no Skybot address or API token).");

        try
        {
            using var http = CreateClient();
            var resp = await http.GetAsync("ws/server_properties/info", ct);
            string version;
            try
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return new SkybotTestResult(false, AuthFailure(body));
                if (resp.StatusCode == System.Net.HttpStatusCode.NotFound)
                    return new SkybotTestResult(false,
                        "Skybot answered 404 at " + _cfg.BaseUrl + "/ws/server_properties/info. The address should be " +
                        "the one users open Skybot with, ending in /automate-schedule.");
                version = ParseVersion(body);
                if (!resp.IsSuccessStatusCode || version == null)
                {
                    var parsed = ParseWsXml(body);
                    return new SkybotTestResult(false,
                        parsed.Message ?? $"Skybot answered HTTP {(int)resp.StatusCode} to the version check: {Snip(body)}");
                }
                // Version may carry only the major/minor series, so a missing Release is filled in from the login page.
                version = ParseRelease(body) ?? await LoginPageReleaseAsync(ct) ?? version;
            }
            finally
            {
                resp.Dispose();
            }

            // Version reachable; now prove a real HTTP API call behaves. Reading job histories needs no
            // specific object, and a token that belonged to a disabled or logged-out user returns 401.
            resp = await http.GetAsync("iws/job_histories?limit=1", ct);
            try
            {
                var body = await resp.Content.ReadAsStringAsync(ct);
                if (resp.StatusCode == System.Net.HttpStatusCode.Unauthorized)
                    return new SkybotTestResult(false, AuthFailure(body), version);
                if (!resp.IsSuccessStatusCode)
                {
                    var parsed = ParseIws(body);
                    return new SkybotTestResult(false,
                        parsed.Message ?? $"Skybot answered HTTP {(int)resp.StatusCode} reading job history: {Snip(body)}", version);
                }
            }
            finally
            {
                resp.Dispose();
            }

            return new SkybotTestResult(true, "Connected to Skybot Scheduler " + version + "; the API token works.", version);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SkybotTestResult(false, $"Skybot did not answer within {_cfg.TimeoutSeconds} seconds at {_cfg.BaseUrl}.");
        }
        catch (HttpRequestException ex)
        {
            return new SkybotTestResult(false, $"Could not reach Skybot at {_cfg.BaseUrl}: {Describe(ex)}");
        }
    }

    // ---- body parsing (record so a test can pin the exact reading of each surface) --------------

    internal sealed record IwsBody(string? Result, string? Message, string? NewHistoryId);

    /// <summary>
    /// IWSResult / IWSJobResult: { result: "succeed"|"failed", messages: [{message_code, content}],
    /// new_history_id }, optionally wrapped in "response". The new run's id is carried as text, not coerced.
    /// </summary>
    internal static IwsBody ParseIws(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return new IwsBody(null, null, null);
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("response", out var resp) && resp.ValueKind == JsonValueKind.Object)
                root = resp;
            if (root.ValueKind != JsonValueKind.Object) return new IwsBody(null, null, null);

            string? result = root.TryGetProperty("result", out var rEl) && rEl.ValueKind == JsonValueKind.String
                ? rEl.GetString() : null;

            string? newId = null;
            if (root.TryGetProperty("new_history_id", out var idEl))
                newId = idEl.ValueKind switch
                {
                    JsonValueKind.String => idEl.GetString(),
                    JsonValueKind.Number => idEl.GetRawText(),
                    _ => null
                };

            var messages = new List<string>();
            if (root.TryGetProperty("messages", out var msgs) && msgs.ValueKind == JsonValueKind.Array)
                foreach (var m in msgs.EnumerateArray())
                    if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("content", out var c) && c.ValueKind == JsonValueKind.String)
                        messages.Add(c.GetString()!.Trim());
            return new IwsBody(result, messages.Count > 0 ? string.Join(" ", messages) : null, newId);
        }
        catch (JsonException) { return new IwsBody(null, null, null); }
    }

    /// <summary>
    /// Server-properties payload: { Version, Release, Status, ... }. Release counts only when it holds a
    /// build number.
    /// </summary>
    internal static string? ParseRelease(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("Release", out var r)
                && r.ValueKind == JsonValueKind.String
                && Regex.IsMatch(r.GetString() ?? "", @"\d+\.\d+\.\d+")) // a build number, not a status
                return r.GetString()!.Trim();
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// The full build (Major.Minor.Release[.Build]) from /user_sessions/new; the first match after the
    /// version-info marker is taken:
    /// <c>&lt;h2 class="version-info" id="h2_version_info"&gt;Skybot 25.4.0.16 (2025.07.01-1344)&lt;/h2&gt;</c>
    /// </summary>
    private async Task<string?> LoginPageReleaseAsync(CancellationToken ct)
    {
        try
        {
            var http = _httpFactory.CreateClient(HttpClientName);
            http.BaseAddress = new Uri(_cfg.BaseUrl.Trim().TrimEnd('/') + "/");
            http.Timeout = TimeSpan.FromSeconds(15);
            using var resp = await http.GetAsync("user_sessions/new", ct);
            if (!resp.IsSuccessStatusCode) return null;
            var html = await resp.Content.ReadAsStringAsync(ct);
            return ParseLoginRelease(html);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null; // decorative: the reachability check already proved the web service is up
        }
    }

    internal static string? ParseLoginRelease(string html)
    {
        var m = Regex.Match(html, @"version-info[\s\S]{0,400}?(\d+\.\d+\.\d+(?:\s*\([^)<]*\))?)");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    /// <summary>ServerPropertiesVersionOutput: { "Version": "<Major.Minor>", "Release"?, "Status"? }.</summary>
    internal static string? ParseVersion(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("Version", out var v)
                && v.ValueKind == JsonValueKind.String
                && !string.IsNullOrWhiteSpace(v.GetString()))
                return v.GetString()!.Trim();
            return null;
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// A legacy Web Services XML reply: <c>&lt;result&gt;succeed&lt;/result&gt;</c> plus any
    /// <c>&lt;content&gt;</c> messages.
    /// </summary>
    internal static IwsBody ParseWsXml(string body)
    {
        if (string.IsNullOrWhiteSpace(body)) return new IwsBody(null, null, null);
        try
        {
            var doc = System.Xml.Linq.XDocument.Parse(body);
            var result = doc.Descendants("result").FirstOrDefault()?.Value?.Trim();
            var messages = doc.Descendants("content")
                .Select(e => e.Value.Trim())
                .Where(s => s.Length > 0)
                .ToList();
            return new IwsBody(result, messages.Count > 0 ? string.Join(" ", messages) : null, null);
        }
        catch (System.Xml.XmlException) { return new IwsBody(null, null, null); }
    }

    // ---- small helpers --------------------------------------------------------------------------

    private static bool IsRunNumber(string s) => Regex.IsMatch(s, @"^\d{1,12}$");

    // Names with spaces or slashes are escaped so each stays one path segment.
    private static string Seg(string name) => Uri.EscapeDataString(name.Trim());

    private static string AuthFailure(string body)
    {
        var m = ParseIws(body).Message ?? ParseWsXml(body).Message;
        return
            $"Skybot rejected the API token (401). It may have been revoked, its user disabled, or" +
            $" 'Allow web service requests' is off in Skybot (Admin > System Settings > Configure Features)." +
            (m == null ? "" : " Skybot said: " + m);
    }

    private static string Describe(HttpRequestException ex)
    {
        var inner = ex.InnerException?.Message;
        var whole = inner == null ? ex.Message : $"{ex.Message} ({inner})";
        if (whole.Contains("SSL", StringComparison.OrdinalIgnoreCase)
            || whole.Contains("certificate", StringComparison.OrdinalIgnoreCase))
            whole += " If Skybot uses a certificate this server does not trust, turn on 'Allow self-signed certificate'" +
                     " in the Agent setup.";
        return whole;
    }

    private static string Snip(string s) => s.Length > RawSnippetLength ? s[..RawSnippetLength] + "…" : s;
}
