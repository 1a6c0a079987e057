using System.Globalization;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Scheduler;

/// <summary>
/// REST adapter for the new SOLSANEX API (SOLSANEX 7.9.2 and later). Stateless: every request carries
/// the API key as a Bearer token. The API lives at the site root, under <c>api/v1/</c> (7.9.3+) or
/// <c>api/</c> (7.9.2); the prefix is found once by the route that answers. Entries are read through
/// <c>monitor-entries</c> (by entry, job name and since), verbs are POSTs on the entry, the object
/// tree comes whole from <c>object-tree</c>, and jobs are resolved and submitted through <c>submit</c>.
/// </summary>
public sealed class KeyedApiAdapter : ISolsanexClient, ISolsanexJobSubmitter, ISolsanexEntryReader, ISolsanexTreeReader
{
    public KeyedApiAdapter(
        IHttpClientFactory httpFactory,
        IOptions<ConnectorConfig> cfg,
        ILogger<KeyedApiAdapter> log,
        WorkflowBookmarkResumer bookmarks)
    {
        _httpFactory = httpFactory;
        _cfg = cfg.Value;
        _log = log;
        _bookmarks = bookmarks;
    }

    private readonly IHttpClientFactory _httpFactory;
    private readonly ConnectorConfig _cfg;
    private readonly ILogger<KeyedApiAdapter> _log;
    private readonly WorkflowBookmarkResumer _bookmarks;
    private readonly SemaphoreSlim _prefixGate = new(1, 1);

    private string? _prefix;
    private const int MaxAncestorDepth = 25;

    public SolsanexApiFlavor Flavor => SolsanexApiFlavor.Keyed;

    /// <summary>
    /// The site root: BaseUrl without a trailing /SOLSANEX (the old API) or /home (the web UI), the way
    /// the setup wizard's test reads it. Any other path is kept, since it can be a real site path.
    /// </summary>
    internal static string SiteRoot(string raw)
    {
        var b = (raw ?? "").Trim().TrimEnd('/');
        foreach (var stray in new[] { "/SOLSANEX", "/home" })
        {
            if (!b.EndsWith(stray, StringComparison.OrdinalIgnoreCase)) continue;
            var cut = b[..^stray.Length];
            // Nothing is cut off a bare host or the end of the scheme, which would leave no address.
            if (cut.Length > 0 && !cut.EndsWith('/')) b = cut;
            break;
        }
        return b;
    }

    private HttpClient Http()
    {
        var http = _httpFactory.CreateClient("solsanex");
        http.BaseAddress = new Uri(SiteRoot(_cfg.Solsanex.BaseUrl) + "/");
        return http;
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? jsonBody)
    {
        var req = new HttpRequestMessage(method, path);
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.Solsanex.ApiKey.Trim());
        if (jsonBody is not null)
            req.Content = JsonContent.Create(jsonBody, options: Json);
        return req;
    }

    /// <summary>
    /// The route prefix, found on first use: <c>api/v1/</c> is tried before <c>api/</c>, and only a 404
    /// means "not this one" — any other answer is about the route, so its prefix is kept. Both missing
    /// throws, and the next call looks again.
    /// </summary>
    private async Task<string> PrefixAsync(CancellationToken ct)
    {
        if (_prefix is not null) return _prefix;
        await _prefixGate.WaitAsync(ct);
        try
        {
            // Another caller may have found it while this one waited on the gate.
            if (_prefix is not null) return _prefix;
            var http = Http();
            foreach (var candidate in new[] { "api/v1/", "api/" })
            {
                using var req = Request(HttpMethod.Get, candidate + "monitor-entries?page=1&size=1", null);
                using var resp = await http.SendAsync(req, ct);
                if (resp.StatusCode == HttpStatusCode.NotFound) continue;
                _log.LogInformation("New SOLSANEX API found under /{Prefix}.", candidate);
                return _prefix = candidate;
            }
            throw new InvalidOperationException(
                $"No monitor-entries endpoint found at '{SiteRoot(_cfg.Solsanex.BaseUrl)}' under /api/v1/ or /api/. " +
                "Connector:Solsanex:BaseUrl should be the SOLSANEX site root, not /SOLSANEX and not /home.");
        }
        finally
        {
            _prefixGate.Release();
        }
    }

    /// <summary>
    /// Sends one request under the route prefix with the API key. A 401/403 throws, naming the key,
    /// since no retry can change the answer.
    /// </summary>
    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string route, object? jsonBody, CancellationToken ct)
    {
        var prefix = await PrefixAsync(ct);
        using var req = Request(method, prefix + route, jsonBody);
        var resp = await Http().SendAsync(req, ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            var status = (int)resp.StatusCode;
            resp.Dispose();
            throw new InvalidOperationException(
                $"SOLSANEX rejected the API key ({status}) — check Connector:Solsanex:ApiKey.");
        }
        return resp;
    }

    private async Task<T?> GetJsonAsync<T>(string route, CancellationToken ct) where T : class
    {
        using var resp = await SendAsync(HttpMethod.Get, route, null, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    public async Task<bool> ProbeAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await SendAsync(HttpMethod.Get, "monitor-entries?page=1&size=1", null, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            _log.LogWarning(ex, "New SOLSANEX API probe failed.");
            return false;
        }
    }

    // ---------------------------------------------------------- entries (monitor)

    /// <summary>
    /// The monitor's entries matching the entry number, and, when given, the job name and the
    /// earliest time — the filters monitor-entries takes.
    /// </summary>
    private async Task<MonitorEntryDto?> FindEntryAsync(long entry, string? jobName, DateTimeOffset? sinceUtc, CancellationToken ct)
    {
        var query = "monitor-entries?entry=" + entry.ToString(CultureInfo.InvariantCulture);
        if (!string.IsNullOrWhiteSpace(jobName)) query += "&jobName=" + Uri.EscapeDataString(jobName.Trim());
        if (sinceUtc is { } since)
            query += "&since=" + Uri.EscapeDataString(since.ToUniversalTime().ToString("o", CultureInfo.InvariantCulture));
        var found = await GetJsonAsync<List<MonitorEntryDto>>(query, ct);
        // The filter is the server's; the entry number is matched again so a wider answer cannot
        // stand in for the entry asked about.
        return found?.FirstOrDefault(e => e.Entry == entry);
    }

    public async Task<SolsanexEntryState> GetEntryStateAsync(
        long entry, string jobName, DateTimeOffset? sinceUtc, CancellationToken ct)
    {
        var e = await FindEntryAsync(entry, jobName, sinceUtc, ct);
        if (e is null) return SolsanexEntryState.NotFound;
        return new SolsanexEntryState(true, IsCompleted(e), e.CurrentState ?? e.FinalStatus, e.FinalSeverity,
            e.FinalStatus, e.FinalStatusCode?.ToString(CultureInfo.InvariantCulture), "monitor-entries");
    }

    /// <summary>Completion is read off the current state text.</summary>
    private static bool IsCompleted(MonitorEntryDto e) =>
        (e.CurrentState ?? "").Contains("Complet", StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// The entry's log from <c>monitor-entries/{entry}/log</c>, tailed by <c>SolsanexEntryRules.Tail</c>,
    /// for an entry the monitor finds under the same job name and since.
    /// </summary>
    public async Task<SolsanexEntryLog> GetEntryLogAsync(
        long entry, string jobName, DateTimeOffset? sinceUtc, CancellationToken ct)
    {
        var state = await GetEntryStateAsync(entry, jobName, sinceUtc, ct);
        if (!state.Found)
            return new SolsanexEntryLog(false, null, false, $"SOLSANEX has no entry {entry} in its monitor.");

        using var resp = await SendAsync(HttpMethod.Get, $"monitor-entries/{entry}/log", null, ct);
        var text = resp.IsSuccessStatusCode ? await resp.Content.ReadAsStringAsync(ct) : "";
        return string.IsNullOrWhiteSpace(text)
            ? new SolsanexEntryLog(false, null, state.Completed, $"SOLSANEX returned no log for entry {entry}.")
            : new SolsanexEntryLog(true, SolsanexEntryRules.Tail(text), state.Completed, ErrorText: null);
    }

    // ---------------------------------------------------------- context and verbs

    public async Task<SolsanexJobContext?> GetContextAsync(string entryId, CancellationToken ct)
    {
        if (!long.TryParse(entryId, NumberStyles.None, CultureInfo.InvariantCulture, out var id)) return null;
        var entry = await FindEntryAsync(id, null, null, ct);
        if (entry is null) return null;

        var containers = await WalkContainersAsync(entry, ct);
        var name = entry.JobName ?? entryId;
        var state = entry.CurrentState ?? entry.FinalStatus ?? "Unknown";
        var severity = string.IsNullOrEmpty(entry.FinalSeverity) ? "" : ", severity " + entry.FinalSeverity;
        var exit = entry.FinalStatusCode is { } x ? $", exit code {x}" : "";
        // Only the nearest enclosing container is named.
        var @in = containers.Count > 0
            ? $" It is a step in {containers[0].Scope.ToString().ToLowerInvariant()} '{containers[0].Name}'."
            : "";
        return new SolsanexJobContext(entryId, name, state, entry.FinalStatusCode?.ToString(CultureInfo.InvariantCulture),
            $"{name} is {state}{severity}{exit}.{@in}", containers);
    }

    /// <summary>
    /// Walks initiatorEntry up the monitor, collecting each ancestor whose method is a sequence or a
    /// workflow, at most MaxAncestorDepth levels; stops at the first that is neither.
    /// </summary>
    private async Task<List<SolsanexContainer>> WalkContainersAsync(MonitorEntryDto entry, CancellationToken ct)
    {
        var containers = new List<SolsanexContainer>();
        var seen = new HashSet<long>(); // Guards against a cycle in the initiator chain.
        var cursor = entry.InitiatorEntry;
        for (var depth = 0; depth < MaxAncestorDepth && cursor > 0 && seen.Add(cursor); depth++)
        {
            var parent = await FindEntryAsync(cursor, null, null, ct);
            SolsanexTargetScope? scope = parent?.MethodName?.ToLowerInvariant() switch
            {
                "sequence" => SolsanexTargetScope.Sequence,
                "workflow" => SolsanexTargetScope.Workflow,
                _ => null,
            };
            if (parent is null || scope is null) break;
            containers.Add(new SolsanexContainer(scope.Value, cursor.ToString(CultureInfo.InvariantCulture),
                parent.JobName ?? $"entry {cursor}", parent.CurrentState ?? parent.FinalStatus ?? "Unknown"));
            cursor = parent.InitiatorEntry;
        }
        return containers;
    }

    public async Task<SolsanexActionResult> ExecuteAsync(SolsanexVerb verb, SolsanexTargetScope scope, string targetId,
        IReadOnlyDictionary<string, string> args, CancellationToken ct)
    {
        var comment = args.TryGetValue("comment", out var c) && !string.IsNullOrWhiteSpace(c)
            ? c
            : $"{verb} on {scope} via SOLSANEX Incident voice agent";

        // On a workflow, Continue and Retry go through bookmark resumption; elsewhere they are a
        // release with a wait-specific release type, as on the legacy API.
        (string action, string[]? releaseTypes) call;
        switch (verb)
        {
            case SolsanexVerb.Restart: call = ("restart", null); break;
            case SolsanexVerb.Hold: call = ("hold", null); break;
            case SolsanexVerb.Cancel: call = ("cancel", null); break;
            case SolsanexVerb.Release: call = ("release", ReleaseTypes(args, "ManualHold")); break;
            case SolsanexVerb.Continue when scope == SolsanexTargetScope.Workflow:
                return await _bookmarks.ResumeAsync(targetId, "Continue", comment, Flavor, ct);
            case SolsanexVerb.Continue: call = ("release", ReleaseTypes(args, "ExecutionWaitContinue")); break;
            case SolsanexVerb.Retry when scope == SolsanexTargetScope.Workflow:
                return await _bookmarks.ResumeAsync(targetId, "Retry", comment, Flavor, ct);
            case SolsanexVerb.Retry: call = ("release", ReleaseTypes(args, "ExecutionWaitRetry")); break;
            case SolsanexVerb.Status:
            {
                var ctx = await GetContextAsync(targetId, ct);
                return new SolsanexActionResult(ctx is not null, ctx?.Summary ?? "No status.", ctx?.Status, Flavor, 200);
            }
            default:
                return SolsanexActionResult.NotAvailable($"Unsupported verb {verb}.", Flavor);
        }

        using var resp = await SendAsync(HttpMethod.Post,
            $"monitor-entries/{Uri.EscapeDataString(targetId)}/{call.action}",
            new VerbDto { Comment = comment, ReleaseTypes = call.releaseTypes }, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            return new SolsanexActionResult(false, $"SOLSANEX rejected {verb}: {(int)resp.StatusCode} {text}",
                null, Flavor, (int)resp.StatusCode);

        // The answer is the entry as the verb left it; its state is the new status.
        string? newStatus = null;
        try { newStatus = JsonSerializer.Deserialize<MonitorEntryDto>(text, Json)?.CurrentState; }
        catch (JsonException) { }
        return new SolsanexActionResult(true, $"{verb} accepted by SOLSANEX.", newStatus, Flavor, (int)resp.StatusCode);
    }

    /// <summary>
    /// Release types from the comma-separated releaseTypes argument, or the given fallback type.
    /// </summary>
    private static string[] ReleaseTypes(IReadOnlyDictionary<string, string> args, string fallback) =>
        args.TryGetValue("releaseTypes", out var r) && !string.IsNullOrWhiteSpace(r)
            ? r.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [fallback];

    // ---------------------------------------------------------- tree

    public async Task<SolsanexTree> ReadTreeAsync(CancellationToken ct)
    {
        var root = await GetJsonAsync<ObjectTreeNode>("object-tree", ct)
            ?? throw new InvalidOperationException("The new SOLSANEX API has no object tree here.");
        var tree = SolsanexTreeRules.FromObjectTree(root, "api");
        _log.LogInformation("SOLSANEX tree via the new API: {Folders} folder(s), {Jobs} job(s){Truncated}.",
            tree.Folders.Count, tree.Jobs.Count, tree.Truncated ? " (truncated)" : "");
        return tree;
    }

    // ---------------------------------------------------------- submit

    /// <summary>
    /// The job at a path with the parameters it declares, from <c>submit?jobPath=</c>. A 404, or a
    /// path SolsanexSubmitRules cannot split, is no job.
    /// </summary>
    public async Task<SolsanexJobInfo?> ResolveJobAsync(string jobPath, CancellationToken ct)
    {
        var path = SolsanexSubmitRules.NormalizePath(jobPath);
        if (SolsanexSubmitRules.Split(path) is not { } split) return null;

        var job = await GetJsonAsync<JobDto>("submit?jobPath=" + Uri.EscapeDataString(path), ct);
        if (job is null) return null;
        var parameters = (job.Parameters ?? [])
            .Where(p => !string.IsNullOrEmpty(p.Name))
            .Select(p => new SolsanexJobParameterDef(p.Name!, p.DataType, p.Required,
                p.Length is > 0 ? p.Length : null, NullIfBlank(p.HelpText), NullIfBlank(p.DefaultValue), p.Hidden))
            .ToList();
        return new SolsanexJobInfo(NullIfBlank(job.Name) ?? split.JobName, path, parameters);
    }

    public async Task<SolsanexSubmitResult> SubmitJobAsync(
        string jobPath, IReadOnlyList<KeyValuePair<string, string>> parameters, string? note, CancellationToken ct)
    {
        SolsanexJobInfo? info;
        // A resolve fault becomes a failed result, so the submit path never throws for an
        // unloadable job.
        try { info = await ResolveJobAsync(jobPath, ct); }
        catch (Exception ex) when (ex is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            return SolsanexSubmitResult.Fail(ex.Message, Flavor);
        }
        if (info is null) return SolsanexSubmitResult.Fail($"There is no SOLSANEX job at {SolsanexSubmitRules.NormalizePath(jobPath)}.", Flavor);

        // Validation runs before the call, so a bad parameter value never reaches the server.
        if (SolsanexSubmitRules.Validate(info.Parameters, parameters, definitionsAreComplete: true) is { } fault)
            return SolsanexSubmitResult.Fail(fault, Flavor);

        using var resp = await SendAsync(HttpMethod.Post, "submit", new SubmitDto
        {
            JobPath = info.Path,
            Parameters = parameters.Select(p => new SubmitParameterDto { Name = p.Key, Value = p.Value }).ToList(),
            Note = NullIfBlank(note),
        }, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
            return SolsanexSubmitResult.Fail($"SOLSANEX refused to submit {info.Name}: {NullIfBlank(text) ?? $"HTTP {(int)resp.StatusCode}"}", Flavor);

        SubmittedDto? created = null;
        try { created = JsonSerializer.Deserialize<SubmittedDto>(text, Json); }
        catch (JsonException) { }
        // Without an entry number the submit is not confirmed.
        if (created is not { Entry: > 0 })
            return SolsanexSubmitResult.Fail($"SOLSANEX answered the submit of {info.Name} without an entry number, so it was not confirmed.", Flavor);

        _log.LogInformation("Submitted SOLSANEX job {Path} as entry {Entry} (new API).", info.Path, created.Entry);
        return new SolsanexSubmitResult(true, $"Submitted {info.Name} as entry {created.Entry}.", created.Entry,
            created.Ron > 0 ? created.Ron : null, Flavor);
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    // Web defaults (camelCase, case-insensitive reads); nulls are not written.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    private sealed record MonitorEntryDto
    {
        [JsonPropertyName("entry")] public long Entry { get; init; }
        [JsonPropertyName("jobName")] public string? JobName { get; init; }
        [JsonPropertyName("currentState")] public string? CurrentState { get; init; }
        [JsonPropertyName("finalSeverity")] public string? FinalSeverity { get; init; }
        [JsonPropertyName("finalStatus")] public string? FinalStatus { get; init; }
        [JsonPropertyName("finalStatusCode")] public int? FinalStatusCode { get; init; }
        [JsonPropertyName("methodName")] public string? MethodName { get; init; }
        [JsonPropertyName("initiatorEntry")] public long InitiatorEntry { get; init; }
    }

    private sealed record VerbDto
    {
        [JsonPropertyName("comment")] public string? Comment { get; init; }
        [JsonPropertyName("releaseTypes")] public string[]? ReleaseTypes { get; init; }
    }

    private sealed record JobDto
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("parameters")] public List<ParameterDto>? Parameters { get; init; }
    }

    private sealed record ParameterDto
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("dataType")] public string? DataType { get; init; }
        [JsonPropertyName("required")] public bool Required { get; init; }
        [JsonPropertyName("length")] public int? Length { get; init; }
        [JsonPropertyName("helpText")] public string? HelpText { get; init; }
        [JsonPropertyName("defaultValue")] public string? DefaultValue { get; init; }
        [JsonPropertyName("hidden")] public bool Hidden { get; init; }
    }

    private sealed record SubmitDto
    {
        [JsonPropertyName("jobPath")] public string? JobPath { get; init; }
        [JsonPropertyName("parameters")] public List<SubmitParameterDto>? Parameters { get; init; }
        [JsonPropertyName("note")] public string? Note { get; init; }
    }

    private sealed record SubmitParameterDto
    {
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("value")] public string? Value { get; init; }
    }

    private sealed record SubmittedDto
    {
        [JsonPropertyName("entry")] public long Entry { get; init; }
        [JsonPropertyName("ron")] public long Ron { get; init; }
    }
}
