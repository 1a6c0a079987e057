/*
 * Talks to a Tidal Client Manager REST API over HTTP. It finds which data-source plugin path
 * answers, posts XML requests in whichever of two body shapes the server accepts, and hands
 * replies to TidalXml for parsing. Failed job runs are read through a ladder of queries that falls
 * from a status-id filter to a production-date window to the whole cache. Job output and the job
 * inventory are read the same way, and rerun or assign-status requests are confirmed by reading
 * the run back. The discovered API base, post shape, last working query step, the distrust flag
 * and the status-name table live on the instance, so probing is paid once and later calls start
 * from what worked. ApiBaseAsync, PostAsync and GetAsync throw TidalAuthException on HTTP 401/403,
 * and ProbeAsync, GetOutputAsync and ExecuteAsync turn that and most other failures into result
 * objects.
 */
using System.Globalization;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Tidal;

public sealed class TidalClient : ITidalClient
{
    /// <summary>
    /// Name of the IHttpClientFactory client; CreateClient sets its timeout and Authorization
    /// header on each new instance.
    /// </summary>
    public const string HttpClientName = "tidal";

    /// <summary>
    /// Fallback plugin names, tried in this order after any the /api/ listing names; ApiBaseAsync
    /// drops repeats case-insensitively.
    /// </summary>
    public static readonly string[] CandidatePlugins = ["tes-6.5", "production", "tes"];

    /// <summary>
    /// Columns sent by the ladder steps whose Columns flag is true; the other steps ask for every
    /// field, and ToRun also reads a jobname fallback not in this list.
    /// </summary>
    internal static readonly string[] RunColumns =
    [
        "id",
        "jobid",
        "name",
        "fullpath",
        "parentname",
        "status",
        "statusname",
        "reruns",
        "exitcode",
        "agentname",
        "ownername",
        "critical",
        "statuschangetime",
        "productiondate",
    ];

    /// <summary>
    /// Asked for by GetInventoryAsync's first try; ToInventory also reads childrencount, which this
    /// list does not request, so it only counts when the all-columns retry runs.
    /// </summary>
    internal static readonly string[] JobColumns = ["id", "name", "fullpath", "parentname", "type", "active"];

    /// <summary>
    /// Cap on runs one ladder step returns, applied after the client-side status filter.
    /// </summary>
    private const int MaxRuns = 20_000;
    /// <summary>
    /// GetOutputAsync shows at most this many trailing lines, then at most LogMaxChars characters
    /// of them.
    /// </summary>
    private const int LogTailLines = 500;
    private const int LogMaxChars = 262_144;

    private readonly IHttpClientFactory _httpFactory;
    private readonly TidalOptions _cfg;
    private readonly ILogger<TidalClient> _log;

    /// <summary>
    /// Plugin base URL ending in a slash, set by ApiBaseAsync and never cleared afterwards.
    /// </summary>
    private string? _apiBase;

    // The two POST field shapes differ between Tidal versions, so probe for the one that works.
    private string? _postPath;
    /// <summary>
    /// Mode label of the ladder step that last answered; GetFailedRunsAsync starts there next time,
    /// and null means start at the cheapest step.
    /// </summary>
    private string? _runQueryMode;
    /// <summary>
    /// Once set, no status ids reach RunQuerySteps, so the ladder has no status-filter steps for
    /// the rest of this instance's life.
    /// </summary>
    private bool _statusFilterDistrusted;

    // JobRunStatus.getList is cached for an hour.
    private Dictionary<int, string> _statusNames = new();
    /// <summary>
    /// MinValue makes the cache look stale until the first read sets it.
    /// </summary>
    private DateTimeOffset _statusesReadAt = DateTimeOffset.MinValue;

    public TidalClient(
        IHttpClientFactory httpFactory,
        IOptions<ConnectorConfig> cfg,
        ILogger<TidalClient> log
    )
    {
        _httpFactory = httpFactory;
        // Only the Tidal section is kept, read once here; later changes to the options do not
        // reach this instance.
        _cfg = cfg.Value.Tidal;
        _log = log;
    }

    /// <summary>
    /// Needs a base URL plus a token or both user name and password; when a token and a password
    /// are both set, CreateClient uses the token.
    /// </summary>
    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_cfg.BaseUrl)
        && (
            !string.IsNullOrWhiteSpace(_cfg.Token)
            || (!string.IsNullOrWhiteSpace(_cfg.Username) && !string.IsNullOrWhiteSpace(_cfg.Password))
        );

    // A pasted URL can point at the plugin, not the server: .../api/tes-6.5. Split that off.
    public static (string Root, string? Plugin) SplitBaseUrl(string baseUrl)
    {
        string text = baseUrl.Trim().TrimEnd('/');
        Match m = Regex.Match(text, @"^(?<root>.*?)/api/(?<plugin>[^/?#]+)", RegexOptions.IgnoreCase);
        if (!m.Success)
            return (text, null);
        return (m.Groups["root"].Value, m.Groups["plugin"].Value);
    }

    /// <summary>The timeout every request gets, and that the timeout messages quote: the setting held between 5 and 120 seconds.</summary>
    private int TimeoutSeconds => Math.Clamp(_cfg.TimeoutSeconds, 5, 120);

    /// <summary>
    /// Each request gets a new client; because the header goes on DefaultRequestHeaders, every
    /// request it sends carries the credentials.
    /// </summary>
    private HttpClient CreateClient()
    {
        HttpClient http = _httpFactory.CreateClient(HttpClientName);
        http.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
        // A token becomes a Bearer header, otherwise user:password is UTF-8 encoded and sent as
        // Basic.
        http.DefaultRequestHeaders.Authorization = !string.IsNullOrWhiteSpace(_cfg.Token)
            ? new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", _cfg.Token.Trim())
            : new System.Net.Http.Headers.AuthenticationHeaderValue(
                "Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(_cfg.Username + ":" + _cfg.Password))
            );
        return http;
    }

    // Which plugin answers: keep trying the known ones, and do not mistake "no plugin" for "wrong password".
    private async Task<string> ApiBaseAsync(CancellationToken ct)
    {
        // After the first success the address is reused without probing.
        if (_apiBase is not null)
            return _apiBase;

        (string root, string? plugin) = SplitBaseUrl(_cfg.BaseUrl);
        // A plugin written in the configured URL is used without probing it.
        if (plugin is not null)
            return _apiBase = $"{root}/api/{plugin}/";

        var candidates = new List<string>();
        using (HttpClient http = CreateClient())
        {
            try
            {
                using HttpResponseMessage root0 = await http.GetAsync($"{root}/api/", ct);
                // Credentials are judged here first, so a 401 at the listing reads as a login
                // failure rather than "no plugin found".
                if (root0.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                    throw new TidalAuthException(AuthFailure(root0.StatusCode));
                // The API listing names the data source plugins, so the address can be derived from it.
                if (root0.IsSuccessStatusCode)
                    candidates.AddRange(PluginsListed(await root0.Content.ReadAsStringAsync(ct)));
            }
            catch (HttpRequestException)
            {
                // Not fatal; the direct probes below may still find it.
            }
        }
        // Plugins from the listing come first, then the built-in names.
        candidates.AddRange(CandidatePlugins);

        string? lastDetail = null;
        // Each candidate is probed with a GET of JobRunStatus.getList; a 401/403 ends the search
        // at once, and any other non-Tidal answer moves on to the next name.
        foreach (string? name in candidates.Distinct(StringComparer.OrdinalIgnoreCase))
        {
            string basePath = $"{root}/api/{name}/";
            using HttpClient http = CreateClient();
            using HttpResponseMessage resp = await http.GetAsync($"{basePath}JobRunStatus.getList", ct);
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new TidalAuthException(AuthFailure(resp.StatusCode));
            string body = await resp.Content.ReadAsStringAsync(ct);
            // A 200 alone is not enough: the body must also look like Tidal, so an unrelated page
            // at that path is not taken for the API.
            if (resp.IsSuccessStatusCode && LooksLikeTidal(body))
                return _apiBase = basePath;
            // Only the last failure is kept for the final message.
            lastDetail = $"/api/{name}/ answered HTTP {(int)resp.StatusCode}";
        }

        // Reached when every candidate failed; the message quotes the last candidate tried.
        throw new HttpRequestException(
            $"No Tidal REST API was found at {root} ({lastDetail ?? "nothing answered"}). "
                + "Enter the full API address instead, e.g. http://tidal-cm:8080/api/tes-6.5 "
                + "(the name after /api/ is your Client Manager's data source plugin)."
        );
    }

    // Plugin names listed by the Client Manager, in the order they appear.
    internal static IEnumerable<string> PluginsListed(string html) =>
        Regex.Matches(html, @"/api/([A-Za-z0-9._-]+)/", RegexOptions.IgnoreCase)
            .Select(m => m.Groups[1].Value)
            .Where(n => !n.Equals("post", StringComparison.OrdinalIgnoreCase)
                && !n.Equals("postbody", StringComparison.OrdinalIgnoreCase))
            .Distinct(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Loose marker check: an Atom namespace, a vendor marker or any &lt;feed tag counts. PostAsync
    /// and GetAsync use it to tell Tidal's own error replies from unrelated servers.
    /// </summary>
    internal static bool LooksLikeTidal(string body) =>
        body.Contains("http://purl.org/atom/ns#", StringComparison.Ordinal)
        || body.Contains("tidalsoft", StringComparison.OrdinalIgnoreCase)
        || body.Contains("<feed", StringComparison.OrdinalIgnoreCase);

    // POST a request, trying the two field shapes until one is accepted.
    private async Task<string> PostAsync(string xml, CancellationToken ct)
    {
        // Resolving the base first means the first post may also run plugin discovery.
        string baseUrl = await ApiBaseAsync(ct);
        // Until a shape has worked, both are tried: raw XML to postbody first, then a form field
        // named data to post. After that only the remembered one is sent.
        string[] paths = _postPath is null ? ["postbody", "post"] : [_postPath];
        HttpStatusCode lastUnsupported = 0;

        foreach (string path in paths)
        {
            using HttpClient http = CreateClient();
            using HttpContent content = path == "postbody"
                ? new StringContent(xml, Encoding.UTF8, "application/xml")
                : new FormUrlEncodedContent([new KeyValuePair<string, string>("data", xml)]);

            using HttpResponseMessage resp = await http.PostAsync(baseUrl + path, content, ct);
            if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
                throw new TidalAuthException(AuthFailure(resp.StatusCode));
            // These three codes mean this endpoint or content type is not served here, so the next
            // shape is tried instead of failing.
            if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.MethodNotAllowed or HttpStatusCode.UnsupportedMediaType)
            {
                lastUnsupported = resp.StatusCode;
                continue;
            }

            string body = await resp.Content.ReadAsStringAsync(ct);
            // A non-2xx reply that still looks like Tidal is returned as the body, so Tidal's own
            // error in the XML reaches the caller's parsing instead of being thrown here.
            if (!resp.IsSuccessStatusCode && !LooksLikeTidal(body))
                throw new HttpRequestException($"Tidal answered HTTP {(int)resp.StatusCode}: {TidalXml.Snip(body)}");

            // The shape is remembered even when the accepted reply was a Tidal error, since the
            // server did read the request.
            _postPath = path;
            return body;
        }

        // Clearing it lets the next call try both shapes again.
        _postPath = null;
        throw new HttpRequestException($"Tidal's API accepted no request form (HTTP {(int)lastUnsupported} for /postbody and /post).");
    }

    /// <summary>
    /// GET counterpart of PostAsync with the same auth and error rules; LoadStatusNamesAsync uses
    /// it for the status list.
    /// </summary>
    private async Task<string> GetAsync(string relative, CancellationToken ct)
    {
        string baseUrl = await ApiBaseAsync(ct);
        using HttpClient http = CreateClient();
        using HttpResponseMessage resp = await http.GetAsync(baseUrl + relative, ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new TidalAuthException(AuthFailure(resp.StatusCode));
        string body = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode && !LooksLikeTidal(body))
            throw new HttpRequestException($"Tidal answered HTTP {(int)resp.StatusCode}: {TidalXml.Snip(body)}");
        return body;
    }

    // ------------------------------------------------------------------ catalogue

    public async Task<TidalProbeResult> ProbeAsync(CancellationToken ct)
    {
        // Unconfigured settings give a failed result without any network call.
        if (!IsConfigured)
            return new TidalProbeResult(false, null, "Enter the Tidal API address and credentials first.");

        string baseUrl;
        Dictionary<int, string> names;
        try
        {
            baseUrl = await ApiBaseAsync(ct);
            // force re-reads the status list even if it is cached, so a probe shows the server as
            // it is now.
            names = await LoadStatusNamesAsync(force: true, ct);
        }
        catch (TidalAuthException ex)
        {
            return new TidalProbeResult(false, null, ex.Message);
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            return new TidalProbeResult(false, null, $"Tidal did not answer within {TimeoutSeconds} seconds.");
        }
        catch (HttpRequestException ex)
        {
            return new TidalProbeResult(false, null, $"Could not reach Tidal at {_cfg.BaseUrl}: {Describe(ex)}");
        }
        catch (Exception ex) when (ex is XmlException or TidalApiException)
        {
            return new TidalProbeResult(false, null, $"The address is Tidal CM, but it refused the request: {ex.Message}");
        }

        string summary = $"Tidal CM reachable at {baseUrl} — {names.Count} job-run statuses";
        // Reachable with no names still counts as success, but ApiPath is left unset on this path.
        if (names.Count == 0)
            return new TidalProbeResult(true, null, summary + " (names missing, so statuses will show as numbers)");

        // Counts the status ids that Fallback treats as success, so the user can see whether a
        // failures-only filter can leave them out.
        int ok = Fallback.SucceededStatusIds(names).Count;
        summary += $"; {ok} recognised as a success (so a Failed Job Only filter can exclude them)";
        if (ok == 0)
            summary += " — none recognised, so that filter will show failures too";
        return new TidalProbeResult(true, names, summary) { ApiPath = baseUrl };
    }

    private async Task<Dictionary<int, string>> LoadStatusNamesAsync(bool force, CancellationToken ct)
    {
        // The cache is reused only when not forced, non-empty and under an hour old, so an empty
        // status list is fetched again on every call.
        if (!force && _statusNames.Count > 0 && DateTimeOffset.UtcNow - _statusesReadAt < TimeSpan.FromHours(1))
            return _statusNames;

        string body = await GetAsync("JobRunStatus.getList", ct);
        IReadOnlyList<Dictionary<string, string>> rows = TidalXml.ReadObjects(body, "jobrunstatus");
        // The table is replaced whole, not merged, so statuses removed on the server disappear
        // here too.
        _statusNames = ParseStatusNames(rows);
        _statusesReadAt = DateTimeOffset.UtcNow;
        return _statusNames;
    }

    // Field names differ between Tidal versions, so accept the variants.
    internal static Dictionary<int, string> ParseStatusNames(IEnumerable<IReadOnlyDictionary<string, string>> rows)
    {
        var result = new Dictionary<int, string>();
        foreach (IReadOnlyDictionary<string, string> r in rows)
        {
            // statusname beats name, and statusid beats id. Example: {id:"3", name:" Completed
            // Normally "} maps 3 to "Completed Normally".
            string? name = Get(r, "statusname") ?? Get(r, "name");
            int? id = Int(Get(r, "statusid")) ?? Int(Get(r, "id"));
            // Rows without a numeric id or a name are skipped, and a repeated id keeps the last
            // name seen.
            if (id is int i && !string.IsNullOrWhiteSpace(name))
                result[i] = name.Trim();
        }
        return result;
    }

    // --------------------------------------------------------- job runs (read)

    public async Task<TidalFailedRuns> GetFailedRunsAsync(
        IReadOnlyCollection<string> statusNames,
        bool verify,
        CancellationToken ct
    )
    {
        // Empty when Tidal or the XML failed; runs can then be named only by their own statusname
        // field.
        Dictionary<int, string> names = await SafeStatusNamesAsync(ct);
        // Both the requested names and Tidal's names go through the same Normalize, so they
        // compare on equal terms.
        HashSet<string> wanted = statusNames.Select(TidalStatuses.Normalize).Where(s => s.Length > 0).ToHashSet();

        // Sorted so the IN list is stable. It is empty when no names match, the names are unknown,
        // or the filter is distrusted, and that leaves only the date and whole-cache steps.
        List<int> selectedIds = _statusFilterDistrusted
            ? []
            : names.Where(kv => wanted.Contains(TidalStatuses.Normalize(kv.Value))).Select(kv => kv.Key).OrderBy(i => i).ToList();

        // The lookback is held between 1 and 14 days whatever the setting says.
        int lookback = Math.Clamp(_cfg.LookbackDays, 1, 14);
        List<QueryStep> steps = RunQuerySteps(selectedIds, DateTime.UtcNow, lookback);

        // Start where this Client Manager last answered; otherwise climb from the cheapest query.
        int climb = Math.Max(0, steps.FindIndex(x => x.Mode == _runQueryMode));
        (TidalFailedRuns result, int mode) = await RunLadderAsync(steps, climb, names, wanted, ct);

        // The cross-check runs only when the caller asks for it and the answer came from a
        // status-filter step.
        if (verify && steps[mode].Mode.StartsWith("status-filter", StringComparison.Ordinal))
        {
            // Check the filtered answer against the production-date window.
            // If it has runs the filter dropped, the filter is wrong: drop it, and say so once.
            int prudent = steps.FindIndex(x => x.Mode.StartsWith("production-date", StringComparison.Ordinal));
            // RunLadderAsync records the cross-check's step in _runQueryMode, which is why the
            // next line sets it back.
            TidalFailedRuns prudentRuns = (await RunLadderAsync(steps, prudent, names, wanted, ct)).Result;
            // The cross-check's own step is not where the next call starts: the filter stays first.
            _runQueryMode = steps[mode].Mode;

            // Only runs missing from the filtered answer count against the filter; extra runs in
            // the filtered answer do not.
            HashSet<long> seen = result.Runs.Select(r => r.Id).ToHashSet();
            if (prudentRuns.Runs.Any(r => !seen.Contains(r.Id)))
            {
                _log.LogWarning(
                    "Tidal's status filter missed failed job runs that the production-date window found; no longer using it."
                );
                // From here on, later calls build ladders without status-filter steps, and the
                // next climb starts from the first step.
                _statusFilterDistrusted = true;
                _runQueryMode = null;
                return prudentRuns with { QueryMode = prudentRuns.QueryMode + " (status filter distrusted)" };
            }
        }

        return result;
    }

    // Try queries from cheapest to clumsiest, keeping the first Tidal accepts.
    private async Task<(TidalFailedRuns Result, int Mode)> RunLadderAsync(
        List<QueryStep> steps,
        int start,
        IReadOnlyDictionary<int, string> names,
        HashSet<string> wanted,
        CancellationToken ct
    )
    {
        // Each failed or unreadable step stores its reason here, and only the last one is thrown.
        Exception? last = null;

        // A start past the first step tries from start to the end, then the whole ladder from 0.
        // Example: start 3 on a six-step ladder tries 3, 4, 5, then 0 to 5, so 3 to 5 can run
        // twice.
        foreach (int pass in start > 0 ? new[] { start, 0 } : new[] { 0 })
        {
            for (int i = pass; i < steps.Count; i++)
            {
                QueryStep step = steps[i];
                List<Dictionary<string, string>> rows;
                try
                {
                    // Columns true sends RunColumns, false asks for all fields; a null Query lists
                    // the whole cache.
                    string xml = TidalXml.GetList("JobRun", step.Columns ? RunColumns : null, step.Query);
                    rows = TidalXml.ReadObjects(await PostAsync(xml, ct), "jobrun");
                }
                catch (Exception ex) when (ex is TidalApiException or XmlException or HttpRequestException)
                {
                    last = ex;
                    continue; // This recipe could not be served; try the next one.
                }

                // Rows whose status cannot be named prove nothing: "0 failed jobs" from them would look
                // like a clean bill of health. Climb to the next recipe instead.
                if (rows.Count > 0)
                {
                    // An empty answer skips this check and is accepted as zero runs.
                    var verdict = rows.Select(r => ToRun(r, names)).Where(r => r is not null).ToList();
                    // All is also true when no row has a numeric id, so such an answer climbs to
                    // the next step as well.
                    if (verdict.All(r => r!.StatusName.Length == 0))
                    {
                        last = new TidalApiException("Tidal returned job runs without a readable status (no statusname, and the status ids could not be named).");
                        continue;
                    }
                }

                // This step becomes where the next call starts.
                _runQueryMode = step.Mode;
                // The status filter is applied again on the client, because the date and
                // whole-cache steps return every status; the MaxRuns cap comes after it.
                List<TidalJobRun> runs = rows
                    .Select(r => ToRun(r, names))
                    .Where(r => r is not null)
                    .Select(r => r!)
                    .Where(r => wanted.Contains(TidalStatuses.Normalize(r.StatusName)))
                    .Take(MaxRuns)
                    .ToList();

                // The step index goes back to GetFailedRunsAsync, which uses it to see whether a
                // status-filter step answered.
                return (new TidalFailedRuns { Runs = runs, QueryMode = step.Mode }, i);
            }
        }

        // When every step failed, the remembered mode is cleared so the next call climbs from the
        // start.
        _runQueryMode = null;
        throw last ?? new TidalApiException("Tidal returned no job runs.");
    }

    // The query ladder, most efficient first.
    internal static List<QueryStep> RunQuerySteps(IReadOnlyList<int> statusIds, DateTime utcNow, int lookbackDays)
    {
        // The result has six steps when ids are given and three otherwise, in cost order.
        var steps = new List<QueryStep>();

        if (statusIds.Count > 0)
        {
            // Ids [2, 4] give "JobRun.status IN (2,4)"; the invariant culture keeps the digits
            // plain.
            string list = string.Join(",", statusIds.Select(i => i.ToString(CultureInfo.InvariantCulture)));
            steps.Add(new QueryStep("status-filter", $"JobRun.status IN ({list})", true));
            steps.Add(new QueryStep("status-filter, all columns", $"JobRun.status IN ({list})", false));
            steps.Add(new QueryStep("status-filter (bare field)", $"status IN ({list})", false));
        }

        // With a lookback of 7, the window runs from seven days before now to tomorrow in UTC, as
        // yyyyMMdd strings, so runs dated today are inside it.
        string from = utcNow.AddDays(-lookbackDays).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        string to = utcNow.AddDays(1).ToString("yyyyMMdd", CultureInfo.InvariantCulture);
        steps.Add(new QueryStep("production-date window", $"BETWEEN(productiondate, '{from}', '{to}')", true));
        steps.Add(new QueryStep("production-date window, all columns", $"BETWEEN(productiondate, '{from}', '{to}')", false));
        // Last resort: no query and all fields, so every run in the cache comes back.
        steps.Add(new QueryStep("whole cache", null, false));

        return steps;
    }

    /// <summary>
    /// Mode is the label stored in _runQueryMode and reported in QueryMode; Columns chooses between
    /// RunColumns and all fields.
    /// </summary>
    internal sealed record QueryStep(string Mode, string? Query, bool Columns);

    internal static TidalJobRun? ToRun(
        IReadOnlyDictionary<string, string> r,
        IReadOnlyDictionary<int, string> statusNames
    )
    {
        // Rows without a numeric id give null, and every caller drops those.
        if (Long(Get(r, "id")) is not long id)
            return null;

        int? status = Int(Get(r, "status"));
        string? statusName = Get(r, "statusname");
        // The row's own status name wins, and the status id is looked up only when the name is
        // missing. With neither, StatusName ends up empty, which RunLadderAsync treats as
        // unreadable.
        if (string.IsNullOrWhiteSpace(statusName) && status is int sid && statusNames.TryGetValue(sid, out string? mapped))
            statusName = mapped;

        return new TidalJobRun
        {
            Id = id,
            JobId = Long(Get(r, "jobid")),
            Name = Get(r, "name") ?? Get(r, "jobname") ?? "",
            FullPath = Get(r, "fullpath"),
            ParentName = Get(r, "parentname"),
            StatusId = status,
            StatusName = statusName?.Trim() ?? "",
            Reruns = Int(Get(r, "reruns")) ?? 0,
            ExitCode = Int(Get(r, "exitcode")),
            AgentName = Get(r, "agentname"),
            OwnerName = Get(r, "ownername"),
            Critical = string.Equals(Get(r, "critical"), "Y", StringComparison.OrdinalIgnoreCase),
            StatusChangeTime = Get(r, "statuschangetime"),
            ProductionDate = Get(r, "productiondate"),
        };
    }

    public async Task<TidalJobRun?> GetRunAsync(long id, CancellationToken ct)
    {
        Dictionary<int, string> names = await SafeStatusNamesAsync(ct);

        try
        {
            // JobRun.get is tried first because it targets a single run.
            string xml = TidalXml.Call("JobRun.get", ("id", id.ToString(CultureInfo.InvariantCulture)));
            List<Dictionary<string, string>> rows = TidalXml.ReadObjects(await PostAsync(xml, ct), "jobrun");
            // Matching on id ignores a reply about another run; if nothing matches, the list query
            // below runs.
            TidalJobRun? run = rows.Select(r => ToRun(r, names)).FirstOrDefault(r => r?.Id == id);
            if (run is not null)
                return run;
        }
        catch (TidalApiException)
        {
            // Method not offered by this version; fall back to the query below.
        }

        // Fallback: a list query on the id, with all fields; null if Tidal has no such run.
        string q = await PostAsync(TidalXml.GetList("JobRun", null, $"JobRun.id = {id}"), ct);
        return TidalXml.ReadObjects(q, "jobrun")
            .Select(r => ToRun(r, names))
            .FirstOrDefault(r => r?.Id == id);
    }

    /// <summary>
    /// Status names are optional here: Tidal or XML errors give an empty table, which is not
    /// cached, while HTTP and auth errors still propagate.
    /// </summary>
    private async Task<Dictionary<int, string>> SafeStatusNamesAsync(CancellationToken ct)
    {
        try
        {
            return await LoadStatusNamesAsync(false, ct);
        }
        catch (Exception ex) when (ex is TidalApiException or XmlException)
        {
            return new Dictionary<int, string>();
        }
    }

    // ------------------------------------------------------------ job output / log

    public async Task<TidalRunDetail> GetRunDetailAsync(long id, CancellationToken ct)
    {
        // Output is extra detail, so these failures and timeouts give an empty TidalRunDetail and
        // a debug log instead of an exception.
        try
        {
            string? output = await ReadOutputAsync(id, ct);
            // The message is the output's last meaningful line, or null when there is no text.
            return new TidalRunDetail { HasOutput = !string.IsNullOrWhiteSpace(output), Message = LastMeaningfulLine(output) };
        }
        catch (Exception ex) when (
            ex is HttpRequestException or TidalApiException or TidalAuthException or XmlException
            || (ex is TaskCanceledException && !ct.IsCancellationRequested) // timeout, not a user cancel
        )
        {
            _log.LogDebug("Tidal output for run {Run} unavailable: {Message}", id, ex.Message);
            return new TidalRunDetail();
        }
    }

    // Two spellings of the exact-match query: the qualified field and the bare one.
    private async Task<string?> ReadOutputAsync(long id, CancellationToken ct)
    {
        // The qualified field is tried first, and the bare spelling is used only if Tidal refuses
        // the first.
        string[] queries = [$"JobOutput.jobrunid = {id}", $"jobrunid = {id}"];
        foreach (string query in queries)
        {
            List<Dictionary<string, string>> rows;
            try
            {
                string q = TidalXml.GetList("JobOutput", null, query);
                rows = TidalXml.ReadObjects(await PostAsync(q, ct), "joboutput");
            }
            catch (TidalApiException)
            {
                // Only a Tidal refusal moves on to the next spelling; HTTP and XML errors
                // propagate.
                continue;
            }

            // Rows without a parseable jobrunid are kept as well; only rows naming another run are
            // dropped.
            var mine = rows.Where(r => Long(Get(r, "jobrunid")) is null || Long(Get(r, "jobrunid")) == id).ToList();
            // No rows means no output, and null tells that apart from rows that carry no text.
            if (mine.Count == 0)
                return null;
            // Texts are joined with newlines and empty chunks are skipped, so rows without
            // outputtext give an empty string.
            return string.Join("\n", mine.Select(r => Get(r, "outputtext") ?? "").Where(t => t.Length > 0));
        }

        throw new TidalApiException("Tidal refused both documented forms of the job output query.");
    }

    // The last line holding a letter or digit, cut to 300 characters.
    internal static string? LastMeaningfulLine(string? text)
    {
        // Null, empty or whitespace-only text gives null.
        if (string.IsNullOrWhiteSpace(text))
            return null;

        // Example: "done\n-----\n" gives "done", because the dashes hold no letter or digit.
        string? line = text.Replace("\r", "")
            .Split('\n')
            .Select(l => l.Trim())
            .LastOrDefault(l => l.Length > 0 && l.Any(char.IsLetterOrDigit));
        if (line is null)
            return null;
        // A 400-character line becomes its first 300 characters plus "...".
        return line.Length <= 300 ? line : line[..300] + "...";
    }

    // --------------------------------------------------------------- the log (read)

    public async Task<TidalLogResult> GetOutputAsync(long id, CancellationToken ct)
    {
        if (!IsConfigured)
            return new TidalLogResult(false, null, "This Agent is not set up for Tidal (no address or credentials).", 0, false);

        try
        {
            string? text = await ReadOutputAsync(id, ct);
            // Both null (no rows) and empty (rows without text) get the same "no output" answer.
            if (string.IsNullOrEmpty(text))
                return new TidalLogResult(
                    false,
                    null,
                    $"Tidal has no output for job run {id}. The job may not be set to save its output.",
                    0,
                    false
                );

            (string shown, bool truncated) = Tail(text, LogTailLines, LogMaxChars);
            // The message counts the lines actually shown, which can be fewer than LogTailLines
            // when the character cap cut further; the size is the full text length.
            return new TidalLogResult(
                true,
                shown,
                truncated ? $"Last {shown.Split('\n').Length} lines of {text.Length:N0} characters of output." : "Complete output.",
                text.Length,
                truncated
            );
        }
        catch (TidalAuthException ex)
        {
            return new TidalLogResult(false, null, ex.Message, 0, false);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new TidalLogResult(false, null, $"Tidal did not return the output within {TimeoutSeconds} seconds.", 0, false);
        }
        catch (Exception ex) when (ex is HttpRequestException or TidalApiException or XmlException)
        {
            return new TidalLogResult(false, null, "Tidal did not return the output: " + ex.Message, 0, false);
        }
    }

    internal static (string Shown, bool Truncated) Tail(string text, int lines, int maxChars)
    {
        // CRLF is turned into LF first, so line counts and the joined text use single newlines.
        string[] all = text.Replace("\r\n", "\n").Split('\n');
        // Exactly lines lines is not truncated; 1,200 lines with lines set to 500 keep the last
        // 500.
        bool truncated = all.Length > lines;
        string shown = string.Join("\n", truncated ? all[^lines..] : all);
        // The character cap keeps the last maxChars characters, so the text shown can start in the
        // middle of a line.
        if (shown.Length > maxChars)
        {
            shown = shown[^maxChars..];
            truncated = true;
        }
        return (shown, truncated);
    }

    // --------------------------------------------------------- the one write

    public async Task<TidalActionResult> ExecuteAsync(TidalVerb verb, long id, CancellationToken ct)
    {
        if (!IsConfigured)
            return Rejected(verb, "This Agent is not set up for Tidal (no address or credentials). Run the Agent setup again.");

        try
        {
            // The current state is read first; it guards the write and is the baseline for
            // confirmation.
            TidalJobRun? before = await GetRunAsync(id, ct);
            if (before is null)
                return Rejected(verb, $"Tidal has no job run {id} (it may have left the Client Manager's cache).");
            // Only finished runs are changed, so a run still going is never rerun or re-statused.
            if (!TidalStatuses.IsFinished(before.StatusName))
                return Rejected(verb, $"{Label(before)} is {Lower(before.StatusName)}, not finished, so it was left alone.");

            string xml;
            // Rerun needs only the id; assign-status also needs the id of the Completed Normally
            // status.
            if (verb == TidalVerb.Rerun)
            {
                xml = TidalXml.Call("JobRun.rerun", ("id", Id(id)));
            }
            else
            {
                Dictionary<int, string> names = await SafeStatusNamesAsync(ct);
                // When no name matches, FirstOrDefault on a dictionary gives a default pair with a
                // null Value, and the next check catches that.
                var success = names.FirstOrDefault(kv => TidalStatuses.Same(kv.Value, "Completed Normally"));
                if (success.Value is null)
                    return Rejected(verb, "Tidal did not say which status id means Completed Normally, so the status was not changed. Set it in Tidal.");
                xml = TidalXml.Call("JobRun.assignStatus", ("id", Id(id)), ("status", success.Key.ToString(CultureInfo.InvariantCulture)));
            }

            string reply = await PostAsync(xml, ct);
            TidalOperationResult op = TidalXml.ReadResult(reply);
            // Tidal's own result is read from the reply XML, because an HTTP success alone does
            // not mean the request was accepted.
            if (!op.Ok)
                return Rejected(verb, $"Tidal refused to {VerbText(verb)} {Label(before)}: {op.Message}");

            // Read it back, because Tidal confirming the request is not the same as it having happened.
            TidalJobRun? after = null;
            // At least one attempt runs even if ConfirmAttempts is zero or negative, and each
            // waits first. Example: 3 attempts at 2000 ms wait about 6 seconds plus three reads.
            for (int attempt = 0; attempt < Math.Max(1, _cfg.ConfirmAttempts); attempt++)
            {
                await Task.Delay(_cfg.ConfirmDelayMilliseconds, ct);
                after = await GetRunAsync(id, ct);
                // TidalConfirmation compares the before and after reads, and the first attempt
                // that passes ends the wait.
                if (TidalConfirmation.IsConfirmed(verb, before, after))
                    return new TidalActionResult
                    {
                        Verb = verb,
                        Outcome = TidalActionOutcome.Confirmed,
                        StatusAfter = after.StatusName,
                        RerunsAfter = after.Reruns,
                        Detail = verb == TidalVerb.Rerun
                            ? $"Tidal is running {Label(before)} again ({Lower(after.StatusName)})."
                            : $"{Label(before)} is now Completed Normally.",
                    };
            }

            // Accepted but never seen: after holds the last read, which is null if the run could
            // not be found.
            return new TidalActionResult
            {
                Verb = verb,
                Outcome = TidalActionOutcome.NotConfirmed,
                StatusAfter = after?.StatusName,
                RerunsAfter = after?.Reruns,
                Detail = $"Tidal accepted the request to {VerbText(verb)} {Label(before)}, but it still reads {(after is null ? "nothing" : Lower(after.StatusName))}.",
            };
        }
        catch (TidalAuthException ex)
        {
            return Rejected(verb, ex.Message);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return Rejected(verb, $"Tidal did not answer within {TimeoutSeconds} seconds.");
        }
        catch (HttpRequestException ex)
        {
            return Rejected(verb, $"Could not reach Tidal at {_cfg.BaseUrl}: {Describe(ex)}");
        }
        catch (Exception ex) when (ex is TidalApiException or XmlException)
        {
            return Rejected(verb, $"Tidal refused the request: {ex.Message}");
        }
    }

    private static TidalActionResult Rejected(TidalVerb verb, string detail) =>
        new() { Verb = verb, Outcome = TidalActionOutcome.Rejected, Detail = detail };

    /// <summary>
    /// One message for both 401 and 403.
    /// </summary>
    private static string AuthFailure(HttpStatusCode code) =>
        $"Tidal rejected the Agent's credentials (HTTP {(int)code}). Check the Tidal user name and password, or that the token has not expired.";

    /// <summary>
    /// Wording for the detail messages: "rerun" or "set Completed Normally on".
    /// </summary>
    private static string VerbText(TidalVerb v) => v == TidalVerb.Rerun ? "rerun" : "set Completed Normally on";
    /// <summary>
    /// Example: a run named Load with id 42 reads "Load (run 42)", and an unnamed one reads "job
    /// run (run 42)".
    /// </summary>
    private static string Label(TidalJobRun r) => $"{(r.Name.Length > 0 ? r.Name : "job run")} (run {r.Id})";
    /// <summary>
    /// An empty status reads "an unknown status"; others are lower-cased for use inside sentences.
    /// </summary>
    private static string Lower(string s) => s.Length == 0 ? "an unknown status" : s.ToLowerInvariant();
    private static string Id(long id) => id.ToString(CultureInfo.InvariantCulture);

    // ---------------------------------------------------------- inventory (read)

    public async Task<TidalInventory> GetInventoryAsync(int max, CancellationToken ct)
    {
        List<Dictionary<string, string>> rows;
        try
        {
            // First with JobColumns; if Tidal refuses the column list, the retry asks for all
            // columns, and other errors propagate.
            rows = TidalXml.ReadObjects(await PostAsync(TidalXml.GetList("Job", JobColumns, null), ct), "job");
        }
        catch (TidalApiException)
        {
            rows = TidalXml.ReadObjects(await PostAsync(TidalXml.GetList("Job", null, null), ct), "job");
        }

        return ToInventory(rows, max);
    }

    internal static TidalInventory ToInventory(IReadOnlyList<IReadOnlyDictionary<string, string>> rows, int max)
    {
        var jobs = new List<TidalJob>();
        // Paths are compared case-insensitively, and the first row for a path wins.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        foreach (IReadOnlyDictionary<string, string> r in rows)
        {
            string name = Get(r, "name") ?? "";
            // Rows whose path TidalPaths cannot build are skipped.
            string? path = TidalPaths.Of(Get(r, "fullpath"), Get(r, "parentname"), name);
            if (path is null || !seen.Add(path))
                continue;

            // With no name the last path segment is used, so "/a/b/Load" gives "Load". A type of
            // "1" or any children marks a group, and a job is inactive only when active is "N".
            jobs.Add(
                new TidalJob
                {
                    Path = path,
                    Name = name.Length > 0 ? name : path[(path.LastIndexOf('/') + 1)..],
                    IsGroup = Get(r, "type") == "1" || (Int(Get(r, "childrencount")) ?? 0) > 0,
                    Active = !string.Equals(Get(r, "active"), "N", StringComparison.OrdinalIgnoreCase),
                }
            );

            // The check runs after adding, so a max of 0 or less still returns one job.
            if (jobs.Count >= max)
                break;
        }

        // Truncated only when the cap was reached and the reply had more rows than were kept. Rows
        // skipped as duplicates count too, so hitting the cap with only duplicates left still
        // reads as truncated.
        return new TidalInventory { Jobs = jobs, Truncated = rows.Count > jobs.Count && jobs.Count >= max };
    }

    // ---------------------------------------------------------------- helpers

    private static string? Get(IReadOnlyDictionary<string, string> r, string key) =>
        r.TryGetValue(key, out string? v) && !string.IsNullOrWhiteSpace(v) ? v.Trim() : null;

    /// <summary>
    /// Invariant integer parse: "7" gives 7, while "7.0", "" and null give null.
    /// </summary>
    private static int? Int(string? s) => int.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out int v) ? v : null;

    /// <summary>
    /// Same rules as Int, for ids that can exceed the int range.
    /// </summary>
    private static long? Long(string? s) => long.TryParse(s, NumberStyles.Integer, CultureInfo.InvariantCulture, out long v) ? v : null;

    /// <summary>
    /// The inner exception usually carries the concrete socket or name-lookup cause, so its message
    /// is preferred.
    /// </summary>
    private static string Describe(HttpRequestException ex) => ex.InnerException?.Message ?? ex.Message;
}
