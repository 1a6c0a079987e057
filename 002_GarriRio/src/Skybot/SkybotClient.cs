using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Skybot;

/// <summary>REST client for a Skybot Scheduler instance.
///
/// Traffic goes to two APIs:
///
/// - iWorkstation REST lives under /iws and speaks JSON. It holds the job
///   histories: restart, run now, end job and the agent job log.
/// - Web Services lives under /ws and speaks XML. It holds the
///   definitions: hold and skipping a suite member.
///
/// Both answer with a result of "succeed" or "fail", with messages
/// alongside. The HTTP status and the result are both checked: a 200 can
/// carry a fail, and a 4xx with result "fail" is how Skybot says no.</summary>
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

    public bool IsConfigured => !string.IsNullOrWhiteSpace(_cfg.BaseUrl) && !string.IsNullOrWhiteSpace(_cfg.ApiToken);

    /// <summary>The timeout every request gets, and that the timeout messages quote: the setting held between 5 and 120 seconds.</summary>
    private int TimeoutSeconds => Math.Clamp(_cfg.TimeoutSeconds, 5, 120);

    private HttpClient CreateClient()
    {
        HttpClient http = _httpFactory.CreateClient(HttpClientName);
        // The trailing slash matters: without it a relative path like "iws/..." would replace the
        // last segment of the base address instead of being appended to it, dropping the path
        // Skybot is served under.
        http.BaseAddress = new Uri(_cfg.BaseUrl.Trim().TrimEnd('/') + "/");
        // The configured timeout is held between 5 and 120 seconds, so 0 becomes 5 and 600 becomes
        // 120; the timeout messages quote the same held value.
        http.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
        // The token rides on every request as a bearer header rather than a session cookie.
        http.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiToken.Trim());
        // Accept asks for JSON even on the Web Services calls, whose answers are parsed as XML
        // regardless.
        http.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        return http;
    }

    /// <summary>Runs one <see cref="SkybotVerb"/>. iWorkstation operates on a RUN number, so for
    /// those the target is checked to be digits before any request is built: it comes from a step's
    /// arguments, and the connector never pastes arguments into a URL raw. Web Services takes the
    /// job NAME and path encodes it.</summary>
    public async Task<SkybotActionResult> ExecuteAsync(SkybotVerb verb, string target, IReadOnlyDictionary<string, string> args, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return new SkybotActionResult(false, "This Agent is not set up for Skybot (no Skybot address or API token). Run the Agent setup again.", null);
        }
        if (string.IsNullOrWhiteSpace(target))
        {
            return new SkybotActionResult(false, "No run number or job name was given.", null);
        }

        try
        {
            switch (verb)
            {
                // PUT /iws/job_histories/:id/restart_job.
                case SkybotVerb.Restart:
                    return IsRunNumber(target)
                        ? await IwsAsync(HttpMethod.Put,
                            $"iws/job_histories/{target}/restart_job?skip_reactive=false&ignore_monitors=false&ignore_conditions=false",
                            newRun => newRun != null ? $"Skybot restarted run {target} as run {newRun}." : $"Skybot accepted the restart of run {target}; it is queued.", ct)
                        : new SkybotActionResult(false, $"'{target}' is not a Skybot run number.", null);

                case SkybotVerb.RunNow:
                    // POST /iws/job_histories/:id/bypass runs the job ignoring its conditions.
                    return IsRunNumber(target)
                        ? await IwsAsync(HttpMethod.Post, $"iws/job_histories/{target}/bypass", _ => $"Skybot is running run {target} now, ignoring its conditions.", ct)
                        : new SkybotActionResult(false, $"'{target}' is not a Skybot run number.", null);

                case SkybotVerb.End:
                    // PUT /iws/job_histories/:id/end_job with end_opt 0.
                    return IsRunNumber(target)
                        ? await IwsAsync(HttpMethod.Put, $"iws/job_histories/{target}/end_job?end_opt=0", _ => $"Skybot ended run {target}.", ct)
                        : new SkybotActionResult(false, $"'{target}' is not a Skybot run number.", null);

                // /ws/jobs/:job_name/hold, or /ws/job_suites/:job_suite_name/hold when the definition is a suite.
                case SkybotVerb.Hold:
                    string defKind = args.TryGetValue("definition", out string? d) && d == "suite" ? "job_suites" : "jobs";
                    return await WsAsync($"ws/{defKind}/{Seg(target)}/hold", $"Skybot put {target} on hold.", ct);

                // /ws/job_suites/:suite/member_jobs/:job/skip. The member to skip is identified by its own
                // name within the suite named in the step's arguments.
                case SkybotVerb.SkipMember:
                    if (!args.TryGetValue("suiteName", out string? suite) || string.IsNullOrWhiteSpace(suite))
                    {
                        return new SkybotActionResult(false, "Skip needs the job suite's name, and none was given.", null);
                    }
                    return await WsAsync($"ws/job_suites/{Seg(suite)}/member_jobs/{Seg(target)}/skip",
                        $"Skybot will skip {target} in suite {suite} until it is included again.", ct);

                default:
                    return new SkybotActionResult(false, $"Unsupported Skybot action '{verb}'.", null);
            }
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SkybotActionResult(false, $"Skybot did not answer within {TimeoutSeconds} seconds.", null);
        }
        catch (HttpRequestException ex)
        {
            return new SkybotActionResult(false, $"Could not reach Skybot at {_cfg.BaseUrl}: {Describe(ex)}", null);
        }
    }

    /// <summary>An iWorkstation REST call, which sends no body and answers JSON.
    /// <paramref name="okDetail"/> receives the new run number, present for restart and null
    /// where the response carries none.</summary>
    private async Task<SkybotActionResult> IwsAsync(HttpMethod method, string path, Func<string?, string> okDetail, CancellationToken ct)
    {
        using HttpClient http = CreateClient();
        using var req = new HttpRequestMessage(method, path);

        using HttpResponseMessage resp = await http.SendAsync(req, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);

        // A 401 is answered before the body is parsed, so the token message wins over whatever
        // result the body carries.
        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new SkybotActionResult(false, AuthFailure(body), null);
        }

        IwsBody parsed = ParseIws(body);
        // Both checks are needed: a 200 can carry result "fail", and a 4xx is read for its
        // messages rather than treated as a bare status.
        if (resp.IsSuccessStatusCode && parsed.Result == "succeed")
        {
            return new SkybotActionResult(true, okDetail(parsed.NewHistoryId), parsed.NewHistoryId);
        }

        _log.LogInformation("Skybot {Method} {Path} -> {Status}: {Body}", method, path, (int)resp.StatusCode, Snip(body));
        // The body is quoted only when the JSON held no message, trimmed to 300 characters by
        // Snip.
        string? reason = parsed.Message
                         ?? $"Skybot answered HTTP {(int)resp.StatusCode}{(string.IsNullOrWhiteSpace(body) ? "" : $": {Snip(body)}")}";
        // A 403 is a role the API token's user does not have.
        if (resp.StatusCode == HttpStatusCode.Forbidden)
        {
            reason += " Check the role of the Skybot user the API token belongs to.";
        }
        return new SkybotActionResult(false, reason, null);
    }

    /// <summary>A Web Services call by GET, which answers XML. Success is read off the result
    /// element of the answer rather than assumed from the HTTP status.</summary>
    private async Task<SkybotActionResult> WsAsync(string path, string okDetail, CancellationToken ct)
    {
        using HttpClient http = CreateClient();
        using HttpResponseMessage resp = await http.GetAsync(path, ct);
        string body = await resp.Content.ReadAsStringAsync(ct);

        if (resp.StatusCode == HttpStatusCode.Unauthorized)
        {
            return new SkybotActionResult(false, AuthFailure(body), null);
        }

        // An unauthorized answer may be JSON or XML, but here the body is parsed as XML, so a
        // non-XML body yields no result and reads as failure.
        IwsBody parsed = ParseWsXml(body);
        if (resp.IsSuccessStatusCode && parsed.Result == "succeed")
        {
            return new SkybotActionResult(true, okDetail, null);
        }

        _log.LogInformation("Skybot GET {Path} -> {Status}: {Body}", path, (int)resp.StatusCode, Snip(body));
        // Unlike IwsAsync, a missing message does not quote the raw body; it is only logged.
        return new SkybotActionResult(false, parsed.Message ?? $"Skybot answered HTTP {(int)resp.StatusCode} without a result.", null);
    }

    /// <summary>The captured agent output for a run, read on demand. Only the tail is returned,
    /// bounded by <see cref="LogTailLines"/> lines and <see cref="LogMaxChars"/> characters.</summary>
    public async Task<SkybotLogResult> GetJobLogAsync(string run, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return new SkybotLogResult(false, null, "This Agent is not set up for Skybot (no Skybot address or API token).", 0, false);
        }
        if (!IsRunNumber(run))
        {
            return new SkybotLogResult(false, null, $"'{run}' is not a Skybot run number.", 0, false);
        }

        try
        {
            using HttpClient http = CreateClient();
            using HttpResponseMessage resp = await http.GetAsync(
                $"iws/job_histories/{run}/show_agent_joblog", HttpCompletionOption.ResponseHeadersRead, ct);

            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                string unauthorized = await resp.Content.ReadAsStringAsync(ct);
                return new SkybotLogResult(false, null, AuthFailure(unauthorized), 0, false);
            }
            if (!resp.IsSuccessStatusCode)
            {
                // The fail message, where Skybot gives one, says what happened.
                string failed = await resp.Content.ReadAsStringAsync(ct);
                return new SkybotLogResult(false, null,
                    ParseIws(failed).Message ?? $"Skybot answered HTTP {(int)resp.StatusCode} for the job log.", 0, false);
            }

            // The log is read as bytes so DecodeLog can choose the encoding; the byte count is
            // reported as the log size.
            byte[] bytes = await resp.Content.ReadAsByteArrayAsync(ct);
            string text = DecodeLog(bytes);
            (string tail, bool cut) = Tail(text, LogTailLines, LogMaxChars);
            return new SkybotLogResult(true, tail,
                cut ? $"Last {tail.Split('\n').Length} lines of a {bytes.Length:N0}-byte log." : "Complete log.",
                bytes.Length, cut);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SkybotLogResult(false, null, $"Skybot did not return the log within {TimeoutSeconds} seconds.", 0, false);
        }
        catch (HttpRequestException ex)
        {
            return new SkybotLogResult(false, null, $"Could not reach Skybot at {_cfg.BaseUrl}: {Describe(ex)}", 0, false);
        }
    }

    /// <summary>Strict UTF-8 with a leading BOM removed; anything that will not decode as UTF-8 is
    /// read as Latin-1, which decodes every byte and so cannot fail.</summary>
    internal static string DecodeLog(byte[] bytes)
    {
        try
        {
            var strict = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false, throwOnInvalidBytes: true);
            // Only a leading BOM is removed; the UTF-8 decoder keeps it as U+FEFF rather than
            // dropping it.
            return strict.GetString(bytes).TrimStart('\uFEFF');
        }
        catch (DecoderFallbackException)
        {
            // Latin-1 maps each byte to one character, so this fallback cannot throw, though
            // non-Latin text will come out garbled.
            return Encoding.Latin1.GetString(bytes);
        }
    }

    /// <summary>The last lines, then a character cap on what those lines amount to, since long lines
    /// can make a few lines large. The cap keeps the end of the text, which is the end of the log.</summary>
    internal static (string text, bool cut) Tail(string text, int lines, int maxChars)
    {
        // CRLF is folded to LF first so a Windows log does not keep stray '\r' at each line end
        // and splits the same as a Unix one.
        string[] all = text.Replace("\r\n", "\n").Split('\n');
        // With 600 lines and a limit of 500 this keeps lines 101 to 600; a trailing newline yields
        // an empty last element, which counts as a line.
        string[] tail = all.Length > lines ? all[^lines..] : all;
        var sb = new StringBuilder(string.Join("\n", tail));
        bool cut = all.Length > lines;
        if (sb.Length > maxChars)
        {
            // Removing from the front keeps the last maxChars characters, so the first kept line
            // may start mid-line.
            sb.Remove(0, sb.Length - maxChars);
            cut = true;
        }
        return (sb.ToString(), cut);
    }

    /// <summary>Tries GET /ws/server_properties/info to prove the address and the token and to read
    /// the version, then reads one job history record to prove the token can read job history.</summary>
    public async Task<SkybotTestResult> TestAsync(CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return new SkybotTestResult(false, "This Agent is not set up for Skybot (no Skybot address or API token).", null);
        }

        try
        {
            using HttpClient http = CreateClient();
            // resp is declared outside the using so the same variable can be reassigned for the
            // second request below.
            HttpResponseMessage resp = await http.GetAsync("ws/server_properties/info", ct);
            string? version;
            using (resp)
            {
                string body = await resp.Content.ReadAsStringAsync(ct);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new SkybotTestResult(false, AuthFailure(body), null);
                }
                // A 404 here usually means the address lacks the Skybot application path, so the
                // message says what it should end in.
                if (resp.StatusCode == HttpStatusCode.NotFound)
                {
                    return new SkybotTestResult(false,
                        $"Skybot answered 404 at {_cfg.BaseUrl}/ws/server_properties/info. The address should be the one users open Skybot with, ending in /automate-schedule.", null);
                }

                version = ParseVersion(body);
                // A success status without a readable "Version" still fails, since something other
                // than Skybot may answer 200.
                if (!resp.IsSuccessStatusCode || version == null)
                {
                    IwsBody iwsFault = ParseWsXml(body);
                    return new SkybotTestResult(false, iwsFault.Message
                        ?? $"Skybot answered HTTP {(int)resp.StatusCode} to the version check: {Snip(body)}", null);
                }

                // The release, where the server or the login page names one, is preferred to the version.
                version = ParseRelease(body) ?? await LoginPageReleaseAsync(ct) ?? version;
            }

            // And the token can read job history, which is what a run needs.
            using (resp = await http.GetAsync("iws/job_histories?limit=1", ct))
            {
                string body = await resp.Content.ReadAsStringAsync(ct);
                if (resp.StatusCode == HttpStatusCode.Unauthorized)
                {
                    return new SkybotTestResult(false, AuthFailure(body), version);
                }
                if (!resp.IsSuccessStatusCode)
                {
                    IwsBody fault = ParseIws(body);
                    return new SkybotTestResult(false,
                        fault.Message ?? $"Skybot answered HTTP {(int)resp.StatusCode} reading job history: {Snip(body)}", version);
                }
            }

            return new SkybotTestResult(true, $"Connected to Skybot Scheduler {version}; the API token works.", version);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new SkybotTestResult(false, $"Skybot did not answer within {TimeoutSeconds} seconds at {_cfg.BaseUrl}.", null);
        }
        catch (HttpRequestException ex)
        {
            return new SkybotTestResult(false, $"Could not reach Skybot at {_cfg.BaseUrl}: {Describe(ex)}", null);
        }
    }

    /// <summary>The iWorkstation envelope: {"response":{"result":"succeed"|"fail","messages":[{"content":...}],
    /// "new_history_id":...}}, with or without the outer "response". A fail can arrive on a 200, and
    /// the message contents are joined as opaque text for the report.</summary>
    internal static IwsBody ParseIws(string body)
    {
        // An empty or unparsable body gives all nulls, which callers read as "no result" and so as
        // failure.
        if (string.IsNullOrWhiteSpace(body))
        {
            return new IwsBody(null, null, null);
        }

        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            JsonElement root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.Object && root.TryGetProperty("response", out JsonElement resp) && resp.ValueKind == JsonValueKind.Object)
            {
                // Unwrapping "response" lets both envelope shapes be read by the same code below.
                root = resp;
            }
            if (root.ValueKind != JsonValueKind.Object)
            {
                return new IwsBody(null, null, null);
            }

            string? result = root.TryGetProperty("result", out JsonElement r) && r.ValueKind == JsonValueKind.String ? r.GetString() : null;
            string? newHistoryId = null;
            if (root.TryGetProperty("new_history_id", out JsonElement nh))
            {
                newHistoryId = nh.ValueKind switch
                {
                    JsonValueKind.Number => nh.GetRawText(),
                    JsonValueKind.String => nh.GetString(),
                    _ => null,
                };
            }

            var messages = new List<string>();
            if (root.TryGetProperty("messages", out JsonElement msgs) && msgs.ValueKind == JsonValueKind.Array)
            {
                foreach (JsonElement m in msgs.EnumerateArray())
                {
                    if (m.ValueKind == JsonValueKind.Object && m.TryGetProperty("content", out JsonElement c) && c.ValueKind == JsonValueKind.String)
                    {
                        messages.Add(c.GetString()!.Trim());
                    }
                }
            }
            return new IwsBody(result, messages.Count > 0 ? string.Join(" ", messages) : null, newHistoryId);
        }
        catch (JsonException)
        {
            return new IwsBody(null, null, null);
        }
    }

    /// <summary>A Web Services envelope: the first &lt;result&gt; element gives the outcome, and the
    /// non-empty &lt;content&gt; elements are joined as the message.</summary>
    internal static IwsBody ParseWsXml(string body)
    {
        if (string.IsNullOrWhiteSpace(body))
        {
            return new IwsBody(null, null, null);
        }

        try
        {
            XDocument doc = XDocument.Parse(body);
            // Only the first result element counts, wherever it sits in the document.
            string? result = doc.Descendants("result").FirstOrDefault()?.Value?.Trim();
            // Empty content elements are dropped so the joined message has no doubled spaces.
            List<string> messages = doc.Descendants("content").Select(e => e.Value.Trim()).Where(s => s.Length > 0).ToList();
            return new IwsBody(result, messages.Count > 0 ? string.Join(" ", messages) : null, null);
        }
        catch (System.Xml.XmlException)
        {
            return new IwsBody(null, null, null);
        }
    }

    /// <summary>The "Release" of server_properties when it carries a dotted version, otherwise null.</summary>
    internal static string? ParseRelease(string body)
    {
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            if (doc.RootElement.ValueKind != JsonValueKind.Object
                || !doc.RootElement.TryGetProperty("Release", out JsonElement r)
                || r.ValueKind != JsonValueKind.String
                || !Regex.IsMatch(r.GetString() ?? "", @"\d+\.\d+\.\d+"))
            {
                return null;
            }
            return r.GetString()!.Trim();
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>GET /user_sessions/new shows the release near its version-info, and it needs no
    /// session. Any failure is left for the token check to report.</summary>
    private async Task<string?> LoginPageReleaseAsync(CancellationToken ct)
    {
        try
        {
            // This client is not disposed and carries no token header: the login page needs no
            // session, and the short fixed timeout keeps a slow page from delaying the test much.
            HttpClient http = _httpFactory.CreateClient(HttpClientName);
            http.BaseAddress = new Uri(_cfg.BaseUrl.Trim().TrimEnd('/') + "/");
            http.Timeout = TimeSpan.FromSeconds(15);
            using HttpResponseMessage resp = await http.GetAsync("user_sessions/new", ct);
            return resp.IsSuccessStatusCode ? ParseLoginRelease(await resp.Content.ReadAsStringAsync(ct)) : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            return null;
        }
    }

    internal static string? ParseLoginRelease(string html)
    {
        // The lazy window of up to 400 characters takes the first dotted version after
        // "version-info", with an optional parenthesised suffix that stops at ')' or '<'.
        Match m = Regex.Match(html, @"version-info[\s\S]{0,400}?(\d+\.\d+\.\d+(?:\s*\([^)<]*\))?)");
        return m.Success ? m.Groups[1].Value.Trim() : null;
    }

    internal static string? ParseVersion(string body)
    {
        // server_properties answers an object whose "Version" is the api version.
        try
        {
            using JsonDocument doc = JsonDocument.Parse(body);
            return doc.RootElement.ValueKind == JsonValueKind.Object
                   && doc.RootElement.TryGetProperty("Version", out JsonElement v)
                   && v.ValueKind == JsonValueKind.String
                   && !string.IsNullOrWhiteSpace(v.GetString())
                ? v.GetString()!.Trim()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    /// <summary>Run numbers are digit strings. The guard keeps anything else from being handed to a
    /// URL as a number.</summary>
    private static bool IsRunNumber(string s) => Regex.IsMatch(s, @"^\d{1,12}$");

    /// <summary>Job names are free text and may carry spaces and parentheses, so the name always
    /// travels percent-encoded.</summary>
    private static string Seg(string name) => Uri.EscapeDataString(name.Trim());

    private static string AuthFailure(string body)
    {
        // The 401 body may be either API's envelope, so JSON is tried first and XML second.
        string? reason = ParseIws(body).Message ?? ParseWsXml(body).Message;
        return "Skybot rejected the API token (401). It may have been revoked, its user disabled, or 'Allow web service requests' is off in Skybot (Admin > System Settings > Configure Features)."
               + (reason == null ? "" : $" Skybot said: {reason}");
    }

    /// <summary>.NET reports a certificate failure as the HttpRequestException message alone; naming it
    /// turns a confusing connection error into the fix.</summary>
    private static string Describe(HttpRequestException ex)
    {
        string? inner = ex.InnerException?.Message;
        string text = inner == null ? ex.Message : $"{ex.Message} ({inner})";
        // The hint is added on a text match for "SSL" or "certificate" in the message or its inner
        // message.
        if (text.Contains("SSL", StringComparison.OrdinalIgnoreCase) || text.Contains("certificate", StringComparison.OrdinalIgnoreCase))
        {
            text += " If Skybot uses a certificate this server does not trust, turn on 'Allow self-signed certificate' in the Agent setup.";
        }
        return text;
    }

    /// <summary>
    /// A body of exactly 300 characters is returned whole; longer ones are cut to 300 with an
    /// ellipsis.
    /// </summary>
    private static string Snip(string s) => s.Length <= RawSnippetLength ? s : s[..RawSnippetLength] + "…";

    internal sealed record IwsBody(string? Result, string? Message, string? NewHistoryId);
}
