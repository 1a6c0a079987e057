/*
 * Runs as a hosted background service that polls the cloud client for pending actions, starts each
 * one as its own task, and posts one result report per action. RunAsync owns the poll loop and a
 * task list shared with ExecuteAsync, which awaits whatever is still running when the loop ends.
 * RunActionAsync picks a handler by action kind. The handler is either a product handler or one of
 * the local SOLSANEX, Windows service or tree-scan methods below, and each returns an
 * ActionResultReport. Poll errors are logged and retried, a refused pairing token waits a minute
 * before the next poll, and an action that throws is reported as a failure of that action.
 */
using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.ControlM;
using GarriRio.GoAnywhere;
using GarriRio.Grafana;
using GarriRio.Health;
using GarriRio.Scheduler;
using GarriRio.Scripts;
using GarriRio.Skybot;
using GarriRio.Tidal;
using Microsoft.Extensions.Options;

namespace GarriRio.Worker;

/// <summary>
/// The action loop: polls the cloud for the actions queued for this Agent every
/// <c>Connector:Poll:IntervalSeconds</c>, runs each one against the local product, and posts one
/// <see cref="ActionResultReport"/> per action.
///
/// <para>
/// Each action runs on its own, so a long script or a slow product never holds up the next poll or the
/// other actions, and an action that throws is reported as a failure of that action alone.
/// </para>
/// </summary>
public sealed class ConnectorWorker(
    BelvitorCloudClient cloud,
    IControlMClient controlM,
    IGoAnywhereClient goAnywhere,
    ITidalClient tidal,
    ISkybotClient skybot,
    IGrafanaClient grafana,
    ISolsanexClientProvider solsanex,
    IServiceHealthSource health,
    SolsanexTreeScanner treeScanner,
    IScriptRunner scripts,
    IOptions<ConnectorConfig> cfg,
    ILogger<ConnectorWorker> log) : BackgroundService
{
    /// <summary>
    /// Wait after the cloud refused the pairing token, so a revoked Agent doesn't ask every few seconds.
    /// </summary>
    private static readonly TimeSpan AuthBackoff = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The options value is read once, when the worker is constructed, so a changed setting takes
    /// effect only after the service restarts.
    /// </summary>
    private readonly ConnectorConfig _cfg = cfg.Value;

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // Only the poll loop adds to and prunes this list. The action tasks never touch it, so it
        // is used from one flow at a time and needs no lock.
        var running = new List<Task>();
        try
        {
            await RunAsync(running, stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (Exception ex)
        {
            // An unexpected exception ends the loop for good. It is logged rather than rethrown,
            // so ExecuteAsync still completes and the finally block still runs.
            log.LogError(ex,
                "The action loop stopped unexpectedly, so actions from SOLSANEX Incident Management are no longer run; " +
                "restart the SOLSANEX Incident Connector service to resume them.");
        }
        finally
        {
            // Actions still running see the same cancellation; their ends are awaited so none is cut off mid-report.
            await Task.WhenAll(running);
        }
    }

    /// <summary>
    /// Returns at once when no pairing token is set. Otherwise it loops until cancellation, with
    /// one poll and one delay on each pass.
    /// </summary>
    private async Task RunAsync(List<Task> running, CancellationToken ct)
    {
        // The one line every loop relies on: the monitoring workers stay silent without a token.
        if (string.IsNullOrWhiteSpace(_cfg.Cloud.PairingToken))
        {
            log.LogWarning(
                "This Agent is not paired with SOLSANEX Incident Management (Connector:Cloud:PairingToken is empty), so it runs no actions and no monitoring. " +
                "Run `GarriRio setup` with a pairing token from SOLSANEX Incident Management, then restart the SOLSANEX Incident Connector service.");
            // ExecuteAsync then finishes with an empty task list, and nothing polls until the
            // service is restarted with a token.
            return;
        }

        // The interval is clamped to at least one second. An IntervalSeconds of 0 or -5 becomes
        // 1s, so a bad setting cannot make the loop poll without pause.
        var interval = TimeSpan.FromSeconds(Math.Max(1, _cfg.Poll.IntervalSeconds));
        log.LogInformation("Polling SOLSANEX Incident Management for actions every {Seconds}s.", interval.TotalSeconds);
        // Holds the last logged connection state ("polling" or "auth"), so each of those messages
        // is logged once per change rather than on every pass. A plain poll failure leaves it
        // unchanged, so recovering from one logs no new "Connected" line.
        string? lastState = null;

        while (!ct.IsCancellationRequested)
        {
            // The delay is reset on every pass, so the 60-second auth backoff applies only to the
            // pass that got the auth error.
            var delay = interval;
            try
            {
                var actions = await cloud.PollAsync(ct);
                LogOnce(ref lastState, "polling", () => log.LogInformation("Connected to SOLSANEX Incident Management."));
                // Finished tasks are pruned once per successful poll, so the list does not grow
                // with every action over the service's lifetime. Running tasks stay in it for the
                // shutdown await.
                running.RemoveAll(t => t.IsCompleted);
                foreach (var action in actions)
                {
                    log.LogInformation("Action {ActionId}: {Kind} received.", action.ActionId, action.Kind);
                    // The task is not awaited here, so each action runs alongside later polls. It
                    // gets the same stopping token, so shutdown reaches it too.
                    running.Add(RunAndReportAsync(action, ct));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                // Cancellation during a poll ends the loop without logging an error.
                return;
            }
            catch (ConnectorAuthException ex)
            {
                // The pairing-lost guidance the monitoring workers leave to this loop.
                LogOnce(ref lastState, "auth", () => log.LogError("{Message}", ex.Message));
                // The wait is lengthened only after the cloud refuses the token. Other failures
                // keep the normal interval.
                delay = AuthBackoff;
            }
            catch (Exception ex)
            {
                // Network and server errors are logged on every failed pass and retried after the
                // normal interval.
                log.LogWarning(ex, "Polling SOLSANEX Incident Management for actions failed; will retry.");
            }

            try
            {
                // Cancellation during the wait throws, and the catch below turns that into a
                // normal return.
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Runs one action and posts its report; a throw becomes the failure report for that action.
    /// </summary>
    private async Task RunAndReportAsync(PendingAction action, CancellationToken ct)
    {
        // Yields first, so the poll loop hands every action out before any of them runs.
        await Task.Yield();
        // Assigned either from the action's own result or from a failure report, so a report is
        // always posted unless the service is shutting down.
        ActionResultReport report;
        try
        {
            report = await RunActionAsync(action, ct);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // An action cut off by shutdown is not reported at all, rather than being reported as
            // a failure.
            return; // Shutting down: the action was not finished, so nothing is reported.
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Action {ActionId} ({Kind}) failed.", action.ActionId, action.Kind);
            // The exception's message is passed on in the report detail, so the cloud sees why the
            // action failed.
            report = Failure(action, $"The Agent could not run this {action.Kind} action: {ex.Message}");
        }

        try
        {
            // A report that fails to post is logged and not retried, so the cloud gets no result
            // for that action.
            await cloud.ReportAsync(report, ct);
            log.LogInformation("Action {ActionId}: {Kind} {Outcome}. {Detail}",
                action.ActionId, action.Kind, report.Success ? "succeeded" : "failed", report.Detail);
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
        }
        catch (Exception ex)
        {
            log.LogWarning(ex, "Could not report the result of action {ActionId} ({Kind}).", action.ActionId, action.Kind);
        }
    }

    /// <summary>Runs one action through what its kind names.</summary>
    private async Task<ActionResultReport> RunActionAsync(PendingAction action, CancellationToken ct)
    {
        // Each kind that needs SOLSANEX asks the provider for its current client per action, so
        // every action uses whatever client the provider returns at that moment.
        switch (action.Kind)
        {
            case PendingActionKind.Context:
                return await ContextAsync(action, await solsanex.GetCurrentAsync(ct), ct);
            case PendingActionKind.Execute:
                return await ExecuteAsync(action, await solsanex.GetCurrentAsync(ct), ct);
            case PendingActionKind.ServiceStart:
                return await StartServiceAsync(action, ct);
            case PendingActionKind.ServiceDiscover:
                return await DiscoverServicesAsync(action, ct);
            case PendingActionKind.ControlMExecute:
                // ControlMConfigured is passed in so the handler can tell whether Control-M has a
                // base URL before it makes any call.
                return await ControlMActionHandler.HandleAsync(action, controlM, ControlMConfigured, ct);
            case PendingActionKind.ControlMDiscover:
                return await ControlMActionHandler.DiscoverAsync(action, controlM, ControlMConfigured, ct);
            case PendingActionKind.SkybotExecute:
                return await SkybotActionHandler.HandleAsync(action, skybot, ct);
            case PendingActionKind.SkybotTest:
                return await SkybotActionHandler.TestAsync(action, skybot, ct);
            case PendingActionKind.SkybotLog:
                return await SkybotActionHandler.LogAsync(action, skybot, ct);
            case PendingActionKind.SolsanexSubmit:
            {
                // The client is fetched once and used for both the submitter and the flavor, so
                // both come from the same connection.
                var client = await solsanex.GetCurrentAsync(ct);
                return await SolsanexSubmitActionHandler.SubmitAsync(action,
                    SolsanexSubmitActionHandler.SubmitterFor(client), client.Flavor, DateTimeOffset.UtcNow, ct);
            }
            case PendingActionKind.SolsanexResolveJob:
            {
                var client = await solsanex.GetCurrentAsync(ct);
                return await SolsanexSubmitActionHandler.ResolveAsync(action,
                    SolsanexSubmitActionHandler.SubmitterFor(client), client.Flavor, ct);
            }
            case PendingActionKind.ScriptRun:
                // The current UTC time is handed in rather than read inside the handler.
                return await ScriptActionHandler.RunAsync(action, scripts, DateTimeOffset.UtcNow, ct);
            case PendingActionKind.ScriptList:
                // Listing scripts is synchronous, so its report is returned without an await.
                return ScriptActionHandler.List(action, scripts);
            case PendingActionKind.SolsanexTreeScan:
                return await TreeScanAsync(action, await solsanex.GetCurrentAsync(ct), ct);
            case PendingActionKind.SolsanexEntryStatus:
            {
                var client = await solsanex.GetCurrentAsync(ct);
                return await SolsanexEntryActionHandler.StatusAsync(action,
                    SolsanexEntryActionHandler.ReaderFor(client), client.Flavor, ct);
            }
            case PendingActionKind.SolsanexEntryLog:
            {
                var client = await solsanex.GetCurrentAsync(ct);
                return await SolsanexEntryActionHandler.LogAsync(action,
                    SolsanexEntryActionHandler.ReaderFor(client), client.Flavor, ct);
            }
            case PendingActionKind.GoAnywhereExecute:
                // Only the GoAnywhere run action gets the configured domain. The log and discover
                // actions do not take it.
                return await GoAnywhereActionHandler.HandleAsync(action, goAnywhere, _cfg.GoAnywhere.Domain, ct);
            case PendingActionKind.GoAnywhereLog:
                return await GoAnywhereActionHandler.LogAsync(action, goAnywhere, ct);
            case PendingActionKind.GoAnywhereDiscover:
                return await GoAnywhereActionHandler.DiscoverAsync(action, goAnywhere, ct);
            case PendingActionKind.TidalExecute:
                return await TidalActionHandler.HandleAsync(action, tidal, ct);
            case PendingActionKind.TidalLog:
                return await TidalActionHandler.LogAsync(action, tidal, ct);
            case PendingActionKind.TidalDiscover:
                return await TidalActionHandler.DiscoverAsync(action, tidal, ct);
            // Grafana kinds are matched by a predicate after every named case, so only a kind not
            // named above can reach this handler.
            case var kind when GrafanaActionHandler.Handles(kind):
                return await GrafanaActionHandler.HandleAsync(action, grafana, ct);
            default:
                // An unknown kind becomes an ordinary failure report instead of an exception, and
                // it is posted like any other result.
                return Failure(action,
                    $"This Agent does not know the action kind '{action.Kind}'. Update the SOLSANEX Incident Connector to a version that supports it.");
        }
    }

    /// <summary>
    /// Control-M counts as configured only when its base URL is not blank.
    /// </summary>
    private bool ControlMConfigured => !string.IsNullOrWhiteSpace(_cfg.ControlM.BaseUrl);

    /// <summary>The job context of one entry, for the incident page.</summary>
    private static async Task<ActionResultReport> ContextAsync(PendingAction action, ISolsanexClient client, CancellationToken ct)
    {
        // The entry id falls back from EntryId to TargetId to an empty string, and the client is
        // still called with the empty string.
        var entryId = action.EntryId ?? action.TargetId ?? "";
        var context = await client.GetContextAsync(entryId, ct);
        if (context is null)
        {
            // A null context has two causes, and the flavor picks the message: None means this
            // Agent has no SOLSANEX connection at all, and any other flavor means the entry is
            // missing or cannot be seen.
            return SolsanexSubmitActionHandler.Failure(action, client.Flavor == SolsanexApiFlavor.None
                ? "This Agent has no SOLSANEX connection (it is set up for Windows service monitoring only), so it cannot read SOLSANEX entries."
                : $"SOLSANEX has no entry {entryId}, or the connector's SOLSANEX identity cannot see it.", client.Flavor);
        }

        // The summary and status read from the context fill both the report's own Detail and
        // NewStatus fields and the nested context.
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            Detail = context.Summary,
            NewStatus = context.Status,
            Adapter = Adapter(client.Flavor),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            Context = new JobContextDto
            {
                EntryId = context.EntryId,
                JobName = context.JobName,
                Status = context.Status,
                ExitCode = context.ExitCode,
                Summary = context.Summary,
                Containers = context.Containers.Select(c => new ContainerDto
                {
                    Scope = c.Scope.ToString().ToLowerInvariant(),
                    Id = c.Id,
                    Name = c.Name,
                    Status = c.Status,
                }).ToList(),
            },
        };
    }

    /// <summary>One verb on a job, sequence or workflow; the scope comes in <c>Params["scope"]</c> and defaults to the job.</summary>
    private static async Task<ActionResultReport> ExecuteAsync(PendingAction action, ISolsanexClient client, CancellationToken ct)
    {
        // The verb must name a SolsanexVerb member, ignoring case. Otherwise a failure report is
        // returned and the client is never called.
        if (!TryParse<SolsanexVerb>(action.Verb, out var verb))
            return SolsanexSubmitActionHandler.Failure(action, $"Unsupported SOLSANEX action '{action.Verb}'.", client.Flavor);

        // A missing or blank scope leaves Job in place. A scope that is given but unknown fails,
        // so " JOB " is accepted but "5" is not.
        var rawScope = action.Params.GetValueOrDefault("scope");
        var scope = SolsanexTargetScope.Job;
        if (!string.IsNullOrWhiteSpace(rawScope) && !TryParse(rawScope, out scope))
            return SolsanexSubmitActionHandler.Failure(action, $"'{rawScope}' is not a SOLSANEX scope (job, sequence or workflow).", client.Flavor);

        // The adapter name below comes from the result's flavor, not from the client's.
        var result = await client.ExecuteAsync(verb, scope, action.TargetId ?? "", action.Params, ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.UserMessage,
            NewStatus = result.NewStatus,
            Adapter = Adapter(result.Flavor),
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>Starts the Windows service named by the target; <c>Params["machineName"]</c> names another host.</summary>
    private async Task<ActionResultReport> StartServiceAsync(PendingAction action, CancellationToken ct)
    {
        // machineName is null when the parameter is absent.
        var result = await health.StartServiceAsync(action.TargetId ?? "", action.Params.GetValueOrDefault("machineName"), ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            NewStatus = result.State.ToString().ToLowerInvariant(),
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>Every service this host has, for the cloud's service picker.</summary>
    private async Task<ActionResultReport> DiscoverServicesAsync(PendingAction action, CancellationToken ct)
    {
        // Success is set unconditionally and no Detail is given. The list of services travels in
        // Inventory.
        var services = await health.DiscoverAsync(ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            CompletedAtUtc = DateTimeOffset.UtcNow,
            Inventory = services.Select(s => s.ToDto()).ToList(),
        };
    }

    /// <summary>The SOLSANEX folders and jobs, for the cloud's job picker.</summary>
    private async Task<ActionResultReport> TreeScanAsync(PendingAction action, ISolsanexClient client, CancellationToken ct)
    {
        // The detail counts what was found; 3 folders and 12 jobs from a cut-short scan read "3
        // folder(s) and 12 job(s) (truncated)."
        var tree = await treeScanner.ScanAsync(client, ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            Detail = $"{tree.Folders.Count} folder(s) and {tree.Jobs.Count} job(s){(tree.Truncated ? " (truncated)" : "")}.",
            Adapter = Adapter(client.Flavor),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            SolsanexTree = new SolsanexTreeDto
            {
                Source = tree.Source,
                Folders = tree.Folders.ToList(),
                Jobs = tree.Jobs.ToList(),
                Truncated = tree.Truncated,
            },
        };
    }

    /// <summary>Matches an enum member by name, ignoring case and padding; numbers are not names.</summary>
    private static bool TryParse<T>(string? raw, out T value) where T : struct, Enum
    {
        // Only names are compared, so "1" is rejected even though Enum.Parse would accept it. A
        // null raw value trims to null, equals no name, and the method returns false.
        var name = Enum.GetNames<T>().FirstOrDefault(n => string.Equals(n, raw?.Trim(), StringComparison.OrdinalIgnoreCase));
        // On a miss the out value is the enum's default, which callers must ignore when the method
        // returns false.
        value = name is null ? default : Enum.Parse<T>(name);
        return name is not null;
    }

    /// <summary>
    /// The adapter is the flavor's enum name in lower case, as the cloud receives it.
    /// </summary>
    private static string Adapter(SolsanexApiFlavor f) => f.ToString().ToLowerInvariant();

    /// <summary>
    /// This failure carries no adapter or status. SOLSANEX failures use
    /// SolsanexSubmitActionHandler.Failure, which also takes the flavor.
    /// </summary>
    private static ActionResultReport Failure(PendingAction action, string detail) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        CompletedAtUtc = DateTimeOffset.UtcNow,
    };

    private static void LogOnce(ref string? last, string state, Action log)
    {
        // A repeated state logs nothing. Only a change to a different state runs the log callback
        // and records the new state.
        if (last == state)
            return;
        last = state;
        log();
    }
}
