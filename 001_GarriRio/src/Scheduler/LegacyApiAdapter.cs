/*
 * Talks to an older scheduler REST API for three jobs: reading a job entry along with the sequence
 * or workflow entries that enclose it, running control verbs on an entry, and submitting a job
 * with parameters. Every API call other than login goes through SendAuthedAsync. That method gets
 * a bearer token from EnsureTokenAsync and, after a first 401 or 403, drops the access token and
 * sends once more. The access token, refresh token and expiry are instance state shared by all
 * calls, and logins are serialized by a one-slot semaphore. Entry reads feed WalkContainersAsync,
 * which climbs the initiator chain using a per-process method cache, and BuildSummary turns the
 * result into one sentence. Submit loads the job's template, validates the caller's values against
 * it, writes them into that same template and posts it back, and confirms only when an entry
 * number is returned.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Scheduler;

/// <summary>
/// REST adapter for the older SOLSANEX API. OAuth2 password-grant login with refresh, entries under /api/entry, verbs as PUT with a comment body, containers found by walking InitiatorID up the entry tree to a sequence/workflow.
/// </summary>
public sealed class LegacyApiAdapter : ISolsanexClient, ISolsanexJobSubmitter, ISolsanexEntryReader
{
    /// <summary>
    /// Only stores its dependencies; no request is made until a method is called.
    /// </summary>
    public LegacyApiAdapter(
        IHttpClientFactory httpFactory,
        IOptions<ConnectorConfig> cfg,
        ILogger<LegacyApiAdapter> log,
        WorkflowBookmarkResumer bookmarks)
    {
        _httpFactory = httpFactory;
        _cfg = cfg.Value;
        _log = log;
        _bookmarks = bookmarks;
    }

    private readonly IHttpClientFactory _httpFactory;
    private readonly ConnectorConfig _cfg;
    private readonly ILogger<LegacyApiAdapter> _log;
    private readonly WorkflowBookmarkResumer _bookmarks;
    /// <summary>
    /// Lets only one login or refresh run at a time. The token fields below are written inside it.
    /// </summary>
    private readonly SemaphoreSlim _authGate = new(1, 1);

    private string? _accessToken;
    private string? _refreshToken;
    /// <summary>
    /// MinValue marks the token as unusable; InvalidateToken sets it back to this.
    /// </summary>
    private DateTimeOffset _tokenExpiresAt = DateTimeOffset.MinValue;
    /// <summary>
    /// Caps how far WalkContainersAsync climbs, so one context read costs at most this many
    /// ancestor fetches plus their method lookups.
    /// </summary>
    private const int MaxAncestorDepth = 25;
    /// <summary>
    /// Subtracted from the server's token lifetime so the token is renewed early; for example,
    /// expires_in of 1800 gives a local expiry 1740 seconds after login.
    /// </summary>
    private const int TokenSafetyBufferSeconds = 60;

    public SolsanexApiFlavor Flavor => SolsanexApiFlavor.Legacy;

    /// <summary>
    /// Trailing slashes are trimmed and exactly one is added back, so a relative path keeps the
    /// base's last segment: a base ending in /sx becomes /sx/, and api/entry/5 resolves to
    /// /sx/api/entry/5 instead of replacing sx.
    /// </summary>
    private Uri BaseUri() => new(_cfg.Solsanex.BaseUrl.TrimEnd('/') + "/");

    private async Task<HttpResponseMessage> SendAuthedAsync(HttpMethod method, string path, object? jsonBody, CancellationToken ct)
    {
        var http = _httpFactory.CreateClient("solsanex");
        http.BaseAddress = BaseUri();

        HttpResponseMessage? resp = null;
        // At most two sends: the first, and one retry after a 401 or 403.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Called inside the loop so that the retry picks up the new token obtained after
            // InvalidateToken.
            await EnsureTokenAsync(ct);

            // The request is rebuilt on each attempt because HttpClient refuses to send the same
            // HttpRequestMessage twice.
            using var req = new HttpRequestMessage(method, path);
            if (!string.IsNullOrEmpty(_accessToken))
                req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _accessToken);
            // Bodies use the shared Json options, so anonymous members such as comment and
            // ReleaseTypes are sent as comment and releaseTypes.
            if (jsonBody is not null)
                req.Content = JsonContent.Create(jsonBody, options: Json);

            resp = await http.SendAsync(req, ct);

            // Only the first attempt retries; a second 401 or 403 is returned to the caller
            // unchanged.
            if (attempt == 0 && resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            {
                _log.LogInformation("SOLSANEX returned {Status} on {Method} {Path}; refreshing token and retrying once.",
                    (int)resp.StatusCode, method, path);
                // The rejected response is not returned, so it is disposed here.
                resp.Dispose();
                // Only the access token is cleared. The refresh token stays, so the next
                // EnsureTokenAsync tries a refresh grant before the password grant.
                InvalidateToken();
                continue;
            }
            return resp;
        }

        return resp!;
    }

    private void InvalidateToken()
    {
        _accessToken = null;
        _tokenExpiresAt = DateTimeOffset.MinValue;
    }

    /// <summary>
    /// A 404 becomes null, so callers can tell a missing record from a fault; any other non-success
    /// status throws from EnsureSuccessStatusCode.
    /// </summary>
    private async Task<T?> GetJsonAsync<T>(string path, CancellationToken ct) where T : class
    {
        using var resp = await SendAuthedAsync(HttpMethod.Get, path, null, ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        return await resp.Content.ReadFromJsonAsync<T>(Json, ct);
    }

    private async Task EnsureTokenAsync(CancellationToken ct)
    {
        // Fast path without the semaphore while the token is still inside its expiry.
        if (_accessToken is not null && DateTimeOffset.UtcNow < _tokenExpiresAt) return;

        await _authGate.WaitAsync(ct);
        try
        {
            // Checked again after the wait because another caller may have logged in meanwhile; of
            // several waiting callers, only the first reaches the login endpoint.
            if (_accessToken is not null && DateTimeOffset.UtcNow < _tokenExpiresAt) return;

            var login = _httpFactory.CreateClient("solsanex");
            login.BaseAddress = BaseUri();

            // The refresh grant is tried first. If it fails, the refresh token is dropped so later
            // calls do not retry it, and control falls through to the password grant.
            if (_refreshToken is not null)
            {
                var body = new LoginDataDto
                {
                    GrantType = "refresh_token",
                    RefreshToken = _refreshToken,
                };
                if (await TryLoginAsync(login, body, ct)) return;
                _refreshToken = null;
            }

            var pwBody = new LoginDataDto
            {
                Username = _cfg.Solsanex.Username,
                Password = _cfg.Solsanex.Password,
                GrantType = "password",
            };
            // If both grants fail, this throws out of SendAuthedAsync. ProbeAsync catches it; the
            // entry and submit readers let it propagate, except SubmitJobAsync, which turns it
            // into a failed result.
            if (!await TryLoginAsync(login, pwBody, ct))
                throw new InvalidOperationException("SOLSANEX login failed — check Connector:Solsanex:Username/Password.");
        }
        finally
        {
            // Released in finally, so an early return or a throw still leaves the gate open for
            // the next login.
            _authGate.Release();
        }
    }

    /// <summary>
    /// Returns false instead of throwing for a non-success status, an unreadable body, a missing
    /// access token, a network error, or cancellation, since the catch takes every exception.
    /// </summary>
    private async Task<bool> TryLoginAsync(HttpClient c, LoginDataDto body, CancellationToken ct)
    {
        try
        {
            using var resp = await c.PostAsJsonAsync("api/authentication/login", body, Json, ct);
            if (!resp.IsSuccessStatusCode) return false;
            var tok = await resp.Content.ReadFromJsonAsync<AccessTokenDto>(Json, ct);
            if (string.IsNullOrEmpty(tok?.AccessToken)) return false;
            _accessToken = tok.AccessToken;
            // The previous refresh token is kept when the answer carries none.
            _refreshToken = tok.RefreshToken ?? _refreshToken;
            // expires_in is read as text. A missing, non-numeric, zero or negative value falls
            // back to 3600 seconds, which gives an expiry 3540 seconds out.
            var expires = int.TryParse(tok.ExpiresIn, out var secs) && secs > 0 ? secs : 3600;
            _tokenExpiresAt = DateTimeOffset.UtcNow.AddSeconds(expires - TokenSafetyBufferSeconds);
            return true;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "SOLSANEX login/refresh request failed.");
            return false;
        }
    }

    /// <summary>
    /// Succeeds only when login works and GET api/authentication returns success; any exception,
    /// including a failed login, yields false.
    /// </summary>
    public async Task<bool> ProbeAsync(CancellationToken ct)
    {
        try
        {
            using var resp = await SendAuthedAsync(HttpMethod.Get, "api/authentication", null, ct);
            return resp.IsSuccessStatusCode;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Legacy SOLSANEX API probe/login failed.");
            return false;
        }
    }

    public async Task<SolsanexJobContext?> GetContextAsync(string entryId, CancellationToken ct)
    {
        // A missing entry gives a null context; other HTTP failures throw to the caller.
        var entry = await GetJsonAsync<EntryDto>($"api/entry/{entryId}", ct);
        if (entry is null) return null;

        // Containers come back nearest first; BuildSummary reads only the first one.
        var containers = await WalkContainersAsync(entry, ct);
        // The name falls back through display name, job name and name, and ends at the raw
        // entryId.
        var name = entry.DisplayName ?? entry.JobName ?? entry.Name ?? entryId;
        return new SolsanexJobContext(entryId, name, entry.CurrentState ?? entry.FinalStatus ?? "Unknown",
            entry.FinalStatusCode?.ToString(), BuildSummary(entry, containers), containers);
    }

    /// <summary>
    /// Walks InitiatorID up the entry tree, collecting each ancestor whose method is a sequence or a workflow, at most MaxAncestorDepth levels.
    /// </summary>
    private async Task<List<SolsanexContainer>> WalkContainersAsync(EntryDto entry, CancellationToken ct)
    {
        var containers = new List<SolsanexContainer>();
        var seen = new HashSet<long>(); // Guards against a cycle in the initiator chain.
        var cursor = entry.InitiatorID;
        // The walk ends at the depth cap, at an initiator of zero or less (no parent), or when an
        // id repeats.
        for (var depth = 0; depth < MaxAncestorDepth && cursor > 0 && seen.Add(cursor); depth++)
        {
            EntryDto? parent;
            // A failed ancestor fetch ends the walk with what was collected so far, so the context
            // read itself still succeeds.
            try { parent = await GetJsonAsync<EntryDto>($"api/entry/{cursor}", ct); }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Could not fetch ancestor entry {Id}.", cursor);
                break;
            }
            if (parent is null) break;

            var scope = await ResolveContainerScopeAsync(parent.MethodId, ct);
            if (scope is null) break; // Reached an ancestor that is not a container.

            // The container id is the ancestor's entry number as text, and its name falls back to
            // "entry N" when neither display name nor job name is set.
            containers.Add(new SolsanexContainer(scope.Value, cursor.ToString(),
                parent.DisplayName ?? parent.JobName ?? $"entry {cursor}",
                parent.CurrentState ?? parent.FinalStatus ?? "Unknown"));
            // Moves one level up; containers above the first non-container are never looked for.
            cursor = parent.InitiatorID;
        }
        return containers;
    }

    /// <summary>
    /// A method's type name says whether an entry is a sequence or a workflow. Each method is fetched once per process.
    /// </summary>
    private readonly System.Collections.Concurrent.ConcurrentDictionary<long, SolsanexTargetScope?> _methodScope = new();

    private async Task<SolsanexTargetScope?> ResolveContainerScopeAsync(long methodId, CancellationToken ct)
    {
        // A method id of zero or less counts as a non-container and makes no request.
        if (methodId <= 0) return null;
        // Cached null results count too: a method found to be neither kind, or one that returned
        // 404, is not asked again.
        if (_methodScope.TryGetValue(methodId, out var known)) return known;

        SolsanexTargetScope? scope = null;
        try
        {
            var m = await GetJsonAsync<MethodDto>($"api/method/{methodId}", ct);
            // The type name is tried first; the method name decides only when the type name is not
            // a container name.
            scope = ScopeFromMethodName(m?.MethodTypeName) ?? ScopeFromMethodName(m?.MethodName);
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Could not resolve method {MethodId}.", methodId);
            // A failed fetch is not cached, so a passing fault does not make that method count as a
            // non-container for the rest of the process: the next walk asks again.
            return null;
        }
        _methodScope[methodId] = scope;
        return scope;
    }

    /// <summary>
    /// The match is exact and case-insensitive: "Sequence" and "WORKFLOW" match, but "SubWorkflow"
    /// does not.
    /// </summary>
    private static SolsanexTargetScope? ScopeFromMethodName(string? name) => name?.ToLowerInvariant() switch
    {
        "sequence" => SolsanexTargetScope.Sequence,
        "workflow" => SolsanexTargetScope.Workflow,
        _ => null,
    };

    /// <summary>
    /// Release types from the comma-separated releaseTypes argument, or the given fallback type.
    /// </summary>
    private static string[] ReleaseTypes(IReadOnlyDictionary<string, string> args, string fallback) =>
        args.TryGetValue("releaseTypes", out var r) && !string.IsNullOrWhiteSpace(r)
            ? r.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
            : [fallback];

    /// <summary>
    /// Builds the one-sentence status text that GetContextAsync returns and the Status verb
    /// reports.
    /// </summary>
    private static string BuildSummary(EntryDto e, IReadOnlyList<SolsanexContainer> containers)
    {
        var name = e.DisplayName ?? e.JobName ?? e.Name ?? "job";
        var state = e.CurrentState ?? e.FinalStatus ?? "unknown state";
        var severity = string.IsNullOrEmpty(e.FinalSeverity) ? "" : ", severity " + e.FinalSeverity;
        var exit = e.FinalStatusCode is { } x ? $", exit code {x}" : "";
        // Only the nearest enclosing container is named, in lower case, for example "workflow".
        var @in = containers.Count > 0
            ? $" It is a step in {containers[0].Scope.ToString().ToLowerInvariant()} '{containers[0].Name}'."
            : "";
        var reason = string.IsNullOrWhiteSpace(e.IconMessage) ? "" : " " + e.IconMessage.Trim();
        // For example, DisplayName Nightly, CurrentState Failed, FinalSeverity Error, exit code 8
        // and a nearest workflow named Close give "Nightly is Failed, severity Error, exit code 8.
        // It is a step in workflow 'Close'." followed by any trimmed IconMessage.
        return $"{name} is {state}{severity}{exit}.{@in}{reason}".Trim();
    }

    public async Task<SolsanexActionResult> ExecuteAsync(SolsanexVerb verb, SolsanexTargetScope scope, string targetId,
        IReadOnlyDictionary<string, string> args, CancellationToken ct)
    {
        // A non-blank comment argument is used as is; otherwise the text names the verb and scope.
        var comment = args.TryGetValue("comment", out var c) && !string.IsNullOrWhiteSpace(c)
            ? c
            : $"{verb} on {scope} via SOLSANEX Incident voice agent";

        HttpResponseMessage resp;
        switch (verb)
        {
            case SolsanexVerb.Restart:
                resp = await SendAuthedAsync(HttpMethod.Put, $"api/entry/{targetId}/restart", new { comment }, ct);
                break;
            case SolsanexVerb.Hold:
                // Hold, restart, release and cancel are all PUTs on the entry, each carrying the
                // comment in the body.
                resp = await SendAuthedAsync(HttpMethod.Put, $"api/entry/{targetId}/hold", new { comment }, ct);
                break;
            case SolsanexVerb.Release:
                // An explicit releaseTypes argument replaces ManualHold. A value made only of
                // commas and spaces splits to an empty array, not to the fallback.
                resp = await SendAuthedAsync(HttpMethod.Put, $"api/entry/{targetId}/release", new
                {
                    comment,
                    ReleaseTypes = ReleaseTypes(args, "ManualHold"),
                }, ct);
                break;
            case SolsanexVerb.Cancel:
                // Cancel uses the entry's delete route.
                resp = await SendAuthedAsync(HttpMethod.Put, $"api/entry/{targetId}/delete", new { comment }, ct);
                break;
            case SolsanexVerb.Continue:
                // For a workflow, Continue goes to the bookmark resumer and returns its result
                // directly. Other scopes release the entry with ExecutionWaitContinue unless
                // releaseTypes is given.
                if (scope == SolsanexTargetScope.Workflow)
                    return await _bookmarks.ResumeAsync(targetId, "Continue", comment, Flavor, ct);
                resp = await SendAuthedAsync(HttpMethod.Put, $"api/entry/{targetId}/release", new
                {
                    comment,
                    ReleaseTypes = ReleaseTypes(args, "ExecutionWaitContinue"),
                }, ct);
                break;
            case SolsanexVerb.Retry:
                // Retry follows the same split as Continue, with ExecutionWaitRetry as the default
                // release type.
                if (scope == SolsanexTargetScope.Workflow)
                    return await _bookmarks.ResumeAsync(targetId, "Retry", comment, Flavor, ct);
                resp = await SendAuthedAsync(HttpMethod.Put, $"api/entry/{targetId}/release", new
                {
                    comment,
                    ReleaseTypes = ReleaseTypes(args, "ExecutionWaitRetry"),
                }, ct);
                break;
            case SolsanexVerb.Status:
            {
                var ctx = await GetContextAsync(targetId, ct);
                // Succeeds only when the entry exists. The code reported is 200 in both cases, and
                // "No status." stands in for a missing entry's summary.
                return new SolsanexActionResult(ctx is not null, ctx?.Summary ?? "No status.", ctx?.Status, Flavor, 200);
            }
            default:
                return SolsanexActionResult.NotAvailable($"Unsupported verb {verb}.", Flavor);
        }

        // The response is disposed once its body is read; on rejection, the raw body text follows
        // the numeric status in the message.
        using (resp)
        {
            var text = await resp.Content.ReadAsStringAsync(ct);
            return new SolsanexActionResult(resp.IsSuccessStatusCode,
                resp.IsSuccessStatusCode
                    ? $"{verb} accepted by SOLSANEX."
                    : $"SOLSANEX rejected {verb}: {(int)resp.StatusCode} {text}",
                null, Flavor, (int)resp.StatusCode);
        }
    }

    // ---------------------------------------------------------- entries (monitor)

    /// <summary>
    /// One entry by its entry number, through the same <c>/api/entry/{id}</c> route as details and log. <c>since</c> is not honoured on this flavour.
    /// </summary>
    public async Task<SolsanexEntryState> GetEntryStateAsync(
        long entry, string jobName, DateTimeOffset? sinceUtc, CancellationToken ct)
    {
        var e = await GetJsonAsync<EntryDto>($"api/entry/{entry}", ct);
        if (e is null) return SolsanexEntryState.NotFound;
        // Status text prefers the current state over the final status.
        var state = e.CurrentState ?? e.FinalStatus;
        // Completion is read off the current state text.
        var completed = (e.CurrentState ?? "").Contains("Complet", StringComparison.OrdinalIgnoreCase);
        // An entry counts as completed only when its current state text contains "Complet", as in
        // "Completed" or "Completing". A null current state is never completed, even when
        // FinalStatus is set.
        return new SolsanexEntryState(true, completed, state, e.FinalSeverity, e.FinalStatus,
            e.FinalStatusCode?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            "monitor");
    }

    /// <summary>
    /// The entry's whole log from <c>/api/entry/{id}/log</c>, tailed by <c>SolsanexEntryRules.Tail</c>.
    /// </summary>
    public async Task<SolsanexEntryLog> GetEntryLogAsync(
        long entry, string jobName, DateTimeOffset? sinceUtc, CancellationToken ct)
    {
        // The state is read first so that every log result carries its Completed flag; errors from
        // that read other than 404 propagate.
        var state = await GetEntryStateAsync(entry, jobName, sinceUtc, ct);
        using var resp = await SendAuthedAsync(HttpMethod.Get, $"api/entry/{entry}/log", null, ct);
        // Any non-success on the log route gives the fixed LegacyLogUnavailable text, whatever the
        // status code.
        if (!resp.IsSuccessStatusCode)
            return new SolsanexEntryLog(false, null, state.Completed, LegacyLogUnavailable);

        string text;
        text = await resp.Content.ReadAsStringAsync(ct);
        // A body that is a JSON string literal is decoded so that escapes such as \n become real
        // text. If it fails to parse, the raw text is kept.
        if (text.StartsWith('"'))
        {
            try { text = JsonSerializer.Deserialize<string>(text, Json) ?? text; }
            catch (JsonException) { }
        }
        // A blank log is reported as a failure; otherwise the text is cut down by
        // SolsanexEntryRules.Tail.
        return string.IsNullOrWhiteSpace(text)
            ? new SolsanexEntryLog(false, null, state.Completed, $"SOLSANEX returned no log for entry {entry}.")
            : new SolsanexEntryLog(true, SolsanexEntryRules.Tail(text), state.Completed, ErrorText: null);
    }

    /// <summary>Shown, and spoken, when this SOLSANEX version's API returns no log.</summary>
    private const string LegacyLogUnavailable =
        "This SOLSANEX version's API does not provide job logs. Viewing a log here needs the New SOLSANEX API (SOLSANEX 7.9.2 or later); the log is in the SOLSANEX Monitor meanwhile.";

    public async Task<SolsanexJobInfo?> ResolveJobAsync(string jobPath, CancellationToken ct)
    {
        var resolved = await ResolveSubmitInfoAsync(jobPath, ct);
        return resolved?.info;
    }

    /// <summary>
    /// The resolved job with its submit template from <c>/api/submit</c>. A 404 — no such route at this release, or no such job — returns null.
    /// </summary>
    private async Task<(JsonObject template, SolsanexJobInfo info)?> ResolveSubmitInfoAsync(string jobPath, CancellationToken ct)
    {
        // Normalized once; the same path is used for the query and for the info's Path.
        var path = SolsanexSubmitRules.NormalizePath(jobPath);
        // A path that SolsanexSubmitRules cannot split is treated as no job, and the server is not
        // called.
        if (SolsanexSubmitRules.Split(path) is null) return null;

        // The name is percent-escaped, so a backslash in the job path is sent as %5C.
        using var resp = await SendAuthedAsync(HttpMethod.Get,
            "api/submit?name=" + Uri.EscapeDataString(path), null, ct);
        // The body is read before the status checks so that the error paths can quote the server's
        // message.
        var body = await resp.Content.ReadAsStringAsync(ct);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null; // No route at this release, or no such job.
        if (!resp.IsSuccessStatusCode)
        {
            // 422 with a "not found"/"does not exist" message means there is no such job. Anything else is a real fault, reported as such rather than as a missing job.
            var msg = LegacyErrorMessage(body);
            if (resp.StatusCode == HttpStatusCode.UnprocessableEntity && msg is not null
                && (msg.Contains("not found", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("does not exist", StringComparison.OrdinalIgnoreCase)))
                return null;
            // A 403 gets a permission message with any detail appended. Other statuses report the
            // code and the server's message.
            throw new InvalidOperationException(resp.StatusCode == HttpStatusCode.Forbidden
                    ? $"The SOLSANEX user configured in the Agent is not allowed to submit {path}. {msg}".Trim()
                    : $"SOLSANEX could not load {path} for submit ({(int)resp.StatusCode}): {msg ?? "no detail"}");
        }

        // The template is kept whole so it can be posted back on submit.
        if (JsonNode.Parse(body) is not JsonObject template) return null;

        var parameters = new List<SolsanexJobParameterDef>();
        // The parameters array is found case-insensitively through Prop; a missing array yields no
        // parameters.
        foreach (var p in Prop(template, "parameters")?.AsArray() ?? [])
        {
            if (p is not JsonObject o) continue;
            var pname = Str(o, "paramName");
            if (string.IsNullOrEmpty(pname)) continue; // Entries without a name are not parameters.
            // A parameter counts as required when either required or mustFill is JSON true. Length
            // is kept only when it is a positive number, and blank help text and default values
            // become null.
            parameters.Add(new SolsanexJobParameterDef(
                pname,
                Str(o, "dataType"),
                Bool(o, "required") || Bool(o, "mustFill"),
                Prop(o, "length") is { } len && len.GetValueKind() == JsonValueKind.Number && len.GetValue<int>() > 0
                    ? len.GetValue<int>() : null,
                NullIfBlank(Str(o, "helpText")),
                NullIfBlank(Str(o, "paramValue")),
                Bool(o, "hide")));
        }

        // The job name comes from the template's name or, failing that, from the path. Split
        // cannot return null here because the path passed the check above.
        var name = NullIfBlank(Str(template, "name")) ?? SolsanexSubmitRules.Split(path)!.Value.JobName;
        // A folder-qualified name is reduced to its last part.
        var simple = name.Contains('\\') ? SolsanexSubmitRules.Split(name)?.JobName ?? name : name;
        // The template object itself is returned, so SubmitJobAsync edits and posts that same
        // object.
        return (template, new SolsanexJobInfo(simple, path, parameters));
    }

    public async Task<SolsanexSubmitResult> SubmitJobAsync(
        string jobPath, IReadOnlyList<KeyValuePair<string, string>> parameters, string? note, CancellationToken ct)
    {
        (JsonObject template, SolsanexJobInfo info)? resolved;
        // Any exception from loading the template becomes a failed result carrying its message.
        try { resolved = await ResolveSubmitInfoAsync(jobPath, ct); }
        catch (Exception ex) { return SolsanexSubmitResult.Fail(ex.Message, Flavor); }
        if (resolved is null) return SolsanexSubmitResult.Fail($"There is no SOLSANEX job at {SolsanexSubmitRules.NormalizePath(jobPath)}.", Flavor);

        var (template, info) = resolved.Value;
        // Validate returns fault text, or null when the values fit the definitions.
        if (SolsanexSubmitRules.Validate(info.Parameters, parameters, definitionsAreComplete: true) is { } fault)
            return SolsanexSubmitResult.Fail(fault, Flavor);

        // Values are set on the job's own template, so every property SOLSANEX sent goes back unchanged.
        var selected = Prop(template, "parameters")?.AsArray() ?? [];
        // Template parameters are indexed by name case-insensitively; when a name appears twice,
        // the first entry wins.
        var byName = selected.OfType<JsonObject>()
            .Where(o => !string.IsNullOrEmpty(Str(o, "paramName")))
            .GroupBy(o => Str(o, "paramName")!, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
        // Values whose name has no parameter in the template are skipped here.
        foreach (var (pname, value) in parameters)
            if (byName.TryGetValue(pname, out var entryParam)) Set(entryParam, "paramValue", value);
        // The template's name is overwritten with the normalized path.
        Set(template, "name", info.Path);
        if (!string.IsNullOrWhiteSpace(note)) Set(template, "note", note);

        // The edited template is posted to the same api/submit route it was loaded from.
        using var resp = await SendAuthedAsync(HttpMethod.Post, "api/submit", template, ct);
        var text = await resp.Content.ReadAsStringAsync(ct);
        if (!resp.IsSuccessStatusCode)
        {
            // The server's message is used when one can be extracted; otherwise the HTTP status is
            // shown.
            var why = LegacyErrorMessage(text) ?? $"HTTP {(int)resp.StatusCode}";
            return SolsanexSubmitResult.Fail($"SOLSANEX refused to submit {info.Name}: {why}", Flavor);
        }

        // The answer carries solsanexEntry and ron; without an entry number the submit is not confirmed.
        long entry = 0, ron = 0;
        // A body that is not JSON, or not an object, leaves both numbers at zero.
        try
        {
            if (JsonNode.Parse(text) is JsonObject created)
            {
                // Only JSON numbers are read; a value sent as text, such as "123", is ignored.
                if (Prop(created, "solsanexEntry") is { } e && e.GetValueKind() == JsonValueKind.Number) entry = e.GetValue<long>();
                if (Prop(created, "ron") is { } r && r.GetValueKind() == JsonValueKind.Number) ron = r.GetValue<long>();
            }
        }
        catch (JsonException) { }

        if (entry <= 0)
            return SolsanexSubmitResult.Fail($"SOLSANEX answered the submit of {info.Name} without an entry number, so it was not confirmed.", Flavor);

        _log.LogInformation("Submitted SOLSANEX job {Path} as entry {Entry} (legacy API).", info.Path, entry);
        // A ron of zero or less is reported as null.
        return new SolsanexSubmitResult(true, $"Submitted {info.Name} as entry {entry}.", entry,
            ron > 0 ? ron : null, Flavor);
    }

    /// <summary>
    /// Finds a property case-insensitively, taking the first match in order. A missing property,
    /// and one whose value is JSON null, both give null.
    /// </summary>
    private static JsonNode? Prop(JsonObject o, string name) =>
        o.FirstOrDefault(kv => string.Equals(kv.Key, name, StringComparison.OrdinalIgnoreCase)).Value;

    /// <summary>
    /// Only JSON strings are returned; numbers and booleans read as null.
    /// </summary>
    private static string? Str(JsonObject o, string name) => Prop(o, name) is { } n && n.GetValueKind() == JsonValueKind.String
        ? n.GetValue<string>() : null;

    /// <summary>
    /// Only a literal JSON true counts; the string "true" is false.
    /// </summary>
    private static bool Bool(JsonObject o, string name) => Prop(o, name) is { } n && n.GetValueKind() == JsonValueKind.True;

    /// <summary>
    /// Sets a property under its existing casing, or adds it under the given name.
    /// </summary>
    private static void Set(JsonObject o, string name, string value)
    {
        // Reusing the existing key keeps a property such as "Name" from being duplicated as
        // "name".
        var key = o.Select(kv => kv.Key).FirstOrDefault(k => string.Equals(k, name, StringComparison.OrdinalIgnoreCase)) ?? name;
        o[key] = value;
    }

    private static string? NullIfBlank(string? s) => string.IsNullOrWhiteSpace(s) ? null : s;

    /// <summary>
    /// The message out of a SOLSANEX error body, or else the first 300 characters of the body.
    /// </summary>
    private static string? LegacyErrorMessage(string body)
    {
        try
        {
            // The keys are tried in this order, and the first non-blank string wins.
            if (JsonNode.Parse(body) is JsonObject o)
                foreach (var key in new[] { "message", "exceptionMessage", "messageDetail" })
                    if (NullIfBlank(Str(o, key)) is { } msg) return msg;
        }
        catch (JsonException) { }
        // Bodies that are not JSON, and objects without any of those keys, fall back to the raw
        // text cut at 300 characters; an empty or blank body gives null.
        return NullIfBlank(body.Length > 300 ? body[..300] : body);
    }

    // Web defaults (camelCase, case-insensitive reads); nulls are not written.
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Property names are written exactly as given, including the casing of grant_Type. Because
    /// nulls are skipped, a refresh body carries only grant_Type and refresh_Token.
    /// </summary>
    private sealed record LoginDataDto
    {
        [JsonPropertyName("username")] public string? Username { get; init; }
        [JsonPropertyName("password")] public string? Password { get; init; }
        [JsonPropertyName("grant_Type")] public string? GrantType { get; init; }
        [JsonPropertyName("refresh_Token")] public string? RefreshToken { get; init; }
    }

    /// <summary>
    /// expires_in is declared as text; TryLoginAsync parses it.
    /// </summary>
    private sealed record AccessTokenDto
    {
        [JsonPropertyName("access_token")] public string? AccessToken { get; init; }
        [JsonPropertyName("expires_in")] public string? ExpiresIn { get; init; }
        [JsonPropertyName("refresh_token")] public string? RefreshToken { get; init; }
    }

    /// <summary>
    /// A missing methodId or initiatorID reads as 0, which ends the container walk at that entry.
    /// </summary>
    private sealed record EntryDto
    {
        [JsonPropertyName("solsanexEntry")] public long SolsanexEntry { get; init; }
        [JsonPropertyName("jobName")] public string? JobName { get; init; }
        [JsonPropertyName("displayName")] public string? DisplayName { get; init; }
        [JsonPropertyName("name")] public string? Name { get; init; }
        [JsonPropertyName("currentState")] public string? CurrentState { get; init; }
        [JsonPropertyName("finalStatus")] public string? FinalStatus { get; init; }
        [JsonPropertyName("finalSeverity")] public string? FinalSeverity { get; init; }
        [JsonPropertyName("finalStatusCode")] public int? FinalStatusCode { get; init; }
        [JsonPropertyName("methodId")] public long MethodId { get; init; }
        [JsonPropertyName("initiatorID")] public long InitiatorID { get; init; }
        [JsonPropertyName("iconMessage")] public string? IconMessage { get; init; }
    }

    /// <summary>
    /// Only the type name and the method name are used, by ResolveContainerScopeAsync.
    /// </summary>
    private sealed record MethodDto
    {
        [JsonPropertyName("methodID")] public long MethodID { get; init; }
        [JsonPropertyName("methodName")] public string? MethodName { get; init; }
        [JsonPropertyName("methodTypeName")] public string? MethodTypeName { get; init; }
    }
}
