using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.ControlM;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Worker;

/// <summary>
/// Control-M monitoring loop, running separately from the other connector loops:
/// Control-M polls on its own schedule; a slow or unreachable Control-M gateway never stalls alert sync, and
/// Control-M monitoring defaults off (IN-57) so the loop stays quiet on Agents that never enable it.
///
/// A failed query is stated, not dressed as zero failures (IN-57 AC7).
/// </summary>
public sealed class ControlMWorker : BackgroundService
{
    /// <summary>
    /// Floor on the cloud-supplied interval: an IntervalSeconds of 0, negative or 10 still waits
    /// 60s between cycles.
    /// </summary>
    private const int MinIntervalSeconds = 60;
    /// <summary>
    /// Wait used while disabled or after a failed cycle, so a loop that isn't reporting still
    /// rechecks config once a minute.
    /// </summary>
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(60);

    private readonly BelvitorCloudClient _cloud;
    private readonly IControlMClient _controlM;
    private readonly ConnectorConfig _cfg;
    private readonly ILogger<ControlMWorker> _log;

    public ControlMWorker(
        BelvitorCloudClient cloud, IControlMClient controlM, IOptions<ConnectorConfig> cfg, ILogger<ControlMWorker> log)
    {
        _cloud = cloud;
        _controlM = controlM;
        _cfg = cfg.Value;
        _log = log;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        try
        {
            await RunAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Normal shutdown.
        }
        catch (Exception ex)
        {
            _log.LogError(ex,
                "Control-M monitoring stopped unexpectedly. Other connector functions are unaffected; " +
                "restart the SOLSANEX Incident Connector service to resume Control-M monitoring.");
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        // Both guards exit the loop for the life of the process; a token or URL added later takes
        // effect only after a restart.
        if (string.IsNullOrWhiteSpace(_cfg.Cloud.PairingToken))
        {
            return; // Nothing to pair with; ConnectorWorker logs the actionable line.
        }

        if (string.IsNullOrWhiteSpace(_cfg.ControlM.BaseUrl))
        {
            return; // No Control-M installed (MFT or ad-hoc solsanex.* jobs only): nothing to monitor.
        }

        _log.LogInformation("Control-M monitoring available for {BaseUrl}; waiting for the cloud to enable it.",
            _cfg.ControlM.BaseUrl);

        // ProbeRefreshMinutes of 0 or less is clamped to one minute, so the probe can't run on
        // every cycle by misconfiguration.
        var probeEvery = TimeSpan.FromMinutes(Math.Max(1, _cfg.Poll.ProbeRefreshMinutes));
        // MinValue makes the first enabled cycle always probe.
        DateTimeOffset nextProbe = DateTimeOffset.MinValue;
        // Remembers the last logged state so each transition logs once instead of every cycle; a
        // later change of state logs again.
        string? lastState = null;

        while (!ct.IsCancellationRequested)
        {
            // Reset each pass: any path that doesn't reach the report falls back to the idle
            // delay, including auth and pairing failures.
            var delay = IdleDelay;
            try
            {
                var config = await _cloud.GetControlMConfigAsync(ct);
                if (config is null || !config.Enabled)
                {
                    LogOnce(ref lastState, "disabled", () =>
                        _log.LogInformation("Control-M monitoring is not enabled for this Agent."));
                }
                else
                {
                    LogOnce(ref lastState, "enabled", () =>
                        _log.LogInformation("Control-M monitoring enabled; polling every {Seconds}s.",
                            Math.Max(MinIntervalSeconds, config.IntervalSeconds)));

                    // Null on cycles between probes; the builder then sends no probe section
                    // rather than a stale one.
                    ControlMProbeResult? probe = null;
                    if (DateTimeOffset.UtcNow >= nextProbe)
                    {
                        probe = await _controlM.ProbeAsync(ct);
                        // Scheduled from after the probe finishes, so a slow probe pushes the next
                        // one later rather than queuing probes.
                        nextProbe = DateTimeOffset.UtcNow + probeEvery;
                    }

                    ControlMFailedJobs? failed = null;
                    Exception? queryError = null;
                    // Caught separately so a failed query still produces a report; cancellation is
                    // let through to end the loop.
                    try
                    {
                        failed = await _controlM.GetFailedJobsAsync(ct);
                    }
                    catch (Exception ex) when (ex is not OperationCanceledException)
                    {
                        queryError = ex; // A reported state, not a dressed-up zero: AC7.
                        _log.LogWarning("Control-M failed-jobs query failed: {Message}", ex.Message);
                    }

                    // A throw here, or from the probe, skips the report for this cycle and falls
                    // to the generic handler with the idle delay.
                    await _cloud.ReportControlMAsync(
                        ControlMReportBuilder.Build(failed, queryError, probe, DateTimeOffset.UtcNow), ct);
                    delay = TimeSpan.FromSeconds(Math.Max(MinIntervalSeconds, config.IntervalSeconds));
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (ConnectorAuthException)
            {
                // Already logged with the pairing-lost guidance, and the probe will keep failing: back off the
                // full idle delay so a revoked Agent doesn't hammer the cloud every cycle.
            }
            catch (ControlMNotPairedException ex)
            {
                LogOnce(ref lastState, "not-paired", () => _log.LogError("{Message}", ex.Message));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "Control-M poll cycle failed; will retry.");
            }

            try
            {
                // Cancellation during the wait ends the loop directly instead of being treated as
                // a failed cycle.
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Compares by string value; callers pass fixed state names, so only a change of state invokes
    /// the log action.
    /// </summary>
    private static void LogOnce(ref string? last, string state, Action log)
    {
        if (last == state)
            return;
        last = state;
        log();
    }
}

/// <summary>Assembles the typed report the cloud reads from: a failed query is stated as one, not as zero failures.</summary>
public static class ControlMReportBuilder
{
    private const int MaxErrorLength = 500;

    public static ControlMReport Build(
        ControlMFailedJobs? failed, Exception? queryError, ControlMProbeResult? probe, DateTimeOffset sampledAt)
    {
        // Both conditions are needed: a null result with no exception is still reported as a
        // failed query.
        var queryOk = failed is not null && queryError is null;
        return new ControlMReport
        {
            AgentVersion = ConnectorVersion.Current,
            SampledAtUtc = sampledAt,
            Query = new ControlMQueryResultDto
            {
                Ok = queryOk,
                Error = queryOk ? null : Truncate(queryError?.Message ?? "The Control-M query returned nothing."),
                Truncated = failed?.Truncated ?? false,
                Total = failed?.Total,
            },
            FailedJobs = queryOk
                ? failed!.Jobs.Select(ToDto).ToList()
                : new List<ControlMJobDto>(), // A failed query is never reported as zero failures.
            Probe = probe is null
                ? null
                : new ControlMProbeDto
                {
                    Reachable = probe.Reachable,
                    Authenticated = probe.Authenticated,
                    UsageServiceAvailable = probe.UsageServiceAvailable,
                    Detail = probe.Detail,
                    Servers = probe.Servers.Select(s => new ControlMServerDto
                    {
                        Name = s.Name, State = s.State, Version = s.Version,
                    }).ToList(),
                },
        };
    }

    private static ControlMJobDto ToDto(ControlMJobStatus j) => new()
    {
        CtmServer = j.Id.Server,
        OrderId = j.Id.OrderId,
        RunNumber = j.RunNumber,
        JobName = j.Name,
        Folder = j.Folder,
        Application = j.Application,
        SubApplication = j.SubApplication,
        Host = j.Host,
        Status = j.Status,
        EndTime = j.EndTime,
        OrderDate = j.OrderDate,
    };

    /// <summary>
    /// Cuts by UTF-16 code unit, so a surrogate pair at position 500 can be split.
    /// </summary>
    private static string Truncate(string s) => s.Length <= MaxErrorLength ? s : s[..MaxErrorLength];
}
