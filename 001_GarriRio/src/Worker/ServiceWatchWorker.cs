using System.Runtime.Versioning;
using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.Health;
using GarriRio.Scheduler;
using Microsoft.Extensions.Options;

namespace GarriRio.Worker;

/// <summary>
/// Scans this host's Windows services and, through the adapter, SOLSANEX agents, and
/// reports their state to the cloud, which raises and closes <c>cymeto_*</c>
/// alerts on it.
///
/// <para>
/// Independent of the job poll loop and of remediation: a service check needs
/// neither jobruns nor a submitted job, so a slow service scan can never delay a
/// SOLSANEX job and a SOLSANEX outage does not stop service monitoring.
/// </para>
///
/// <para>
/// The watch list comes from the cloud and is the source of truth; the local cache
/// only serves a poll the cloud is unreachable for.
/// </para>
/// </summary>
[SupportedOSPlatform("windows")]
public sealed class ServiceWatchWorker : BackgroundService
{
    // The connector's own service must never be reported back as a problem: on a
    // self-update it is briefly stopped, and alerting on that would open a
    // cymeto_service incident every time the service fleet is updated.
    private const string OwnServiceName = "SolsanexIncidentConnector";
    /// <summary>
    /// Floor on the cloud-supplied interval, so a zero or tiny value cannot spin the scan loop.
    /// </summary>
    private const int MinIntervalSeconds = 60;

    private readonly BelvitorCloudClient _cloud;
    private readonly IServiceHealthSource _local;
    private readonly WatchConfigCache _cache;
    private readonly ISolsanexClientProvider _solsanexProvider;
    private readonly ConnectorConfig _cfg;
    private readonly ILogger<ServiceWatchWorker> _log;

    public ServiceWatchWorker(
        BelvitorCloudClient cloud, IServiceHealthSource local, WatchConfigCache cache,
        ISolsanexClientProvider solsanexProvider, IOptions<ConnectorConfig> cfg,
        ILogger<ServiceWatchWorker> log)
    {
        _cloud = cloud;
        _local = local;
        _cache = cache;
        _solsanexProvider = solsanexProvider;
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
        }
        catch (Exception ex)
        {
            // Contained: the remediation path keeps running.
            _log.LogError(ex,
                "Service monitoring stopped unexpectedly. SOLSANEX remediation is unaffected and continues to run; restart the SOLSANEX Incident Connector service to resume monitoring.");
        }
    }

    /// <summary>
    /// Fetches the watch list, scans, reports, then sleeps, until shutdown. When the cloud cannot
    /// be reached, the cached list keeps monitoring going.
    /// </summary>
    private async Task RunAsync(CancellationToken ct)
    {
        // ExecuteAsync is entered even when this connector was never linked to a
        // cloud environment, so honour the same "no pairing, no cloud" rule the
        // poll loop uses or this would hit the API with an unpaired connector.
        if (string.IsNullOrWhiteSpace(_cfg.Cloud.PairingToken))
        {
            return;
        }

        // Loaded once before the loop, so even the first cycle has a list to fall back on if the
        // first fetch fails.
        var watch = _cache.Load();
        var loggedDisabled = false;

        while (!ct.IsCancellationRequested)
        {
            try
            {
                // A null result leaves the current list and the cache unchanged, so a null answer
                // never clears a working watch list.
                var fetched = await _cloud.GetServiceWatchConfigAsync(ct);
                if (fetched is not null)
                {
                    watch = fetched;
                    _cache.Save(fetched);
                }
            }
            catch (ConnectorAuthException)
            {
                // Run unpaired: no cloud, no service alerts.
            }
            catch (Exception ex)
            {
                _log.LogDebug(ex, "Could not refresh service-watch config; using last known.");
            }

            // Enabled with no patterns is handled as disabled, so no empty scan is sent.
            if (watch is not null && watch.Enabled && watch.AllPatterns.Count > 0)
            {
                // Resetting the flag means the "not enabled" line logs again at every transition
                // back to disabled, not just the first time.
                loggedDisabled = false;
                await SampleAndReportAsync(watch, ct);
            }
            else if (!loggedDisabled)
            {
                _log.LogInformation("Service monitoring is not enabled for this connector.");
                loggedDisabled = true;
            }

            // With no config at all the loop still wakes every 300 seconds to ask the cloud again.
            // A configured interval below 60 is raised to 60.
            var interval = Math.Max(MinIntervalSeconds, watch?.IntervalSeconds ?? 300);
            try
            {
                await Task.Delay(TimeSpan.FromSeconds(interval), ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Tags each service with the pattern list that selected it. A service matched by neither list
    /// falls back to "solsanex".
    /// </summary>
    private static string SourceOf(ServiceWatchConfig watch, ServiceStatus s)
    {
        var inSolsanex = ServicePattern.MatchesAny(watch.Patterns, s.ServiceName, s.DisplayName);
        var inWindows = ServicePattern.MatchesAny(watch.WindowsPatterns, s.ServiceName, s.DisplayName);
        if (inSolsanex && inWindows)
        {
            return "solsanex,windows";
        }

        return inWindows ? "windows" : "solsanex";
    }

    private async Task SampleAndReportAsync(ServiceWatchConfig watch, CancellationToken ct)
    {
        try
        {
            var sampled = await _local.QueryAsync(watch.AllPatterns, ct);

            // The connector's own service is removed by name, ignoring case, before anything is
            // reported.
            var services = sampled
                .Where(s => !string.Equals(s.ServiceName, OwnServiceName,
                    StringComparison.OrdinalIgnoreCase))
                .Select(s => ServiceStatusMapping.ToDto(s) with { Source = SourceOf(watch, s) })
                .ToList();

            // Queue depths are only queried when queue patterns exist; otherwise the report
            // carries an empty list.
            var queues = watch.QueuePatterns.Count > 0
                ? (await _local.QueryQueuesAsync(watch.QueuePatterns, ct))
                    .Select(q => new QueueDepthDto
                    {
                        MachineName = q.MachineName,
                        QueueName = q.QueueName,
                        QueuePath = q.QueuePath,
                        MessageCount = q.MessageCount,
                        Detail = q.Detail,
                    })
                    .ToList()
                : [];

            var report = new ServiceStateReport
            {
                AgentVersion = ConnectorVersion.Current,
                HostName = Environment.MachineName,
                SolsanexAdapter = await ResolveAdapterAsync(ct),
                Source = _local.Name,
                SampledAtUtc = DateTimeOffset.UtcNow,
                Services = services,
                Queues = queues,
            };

            // A cloud without this endpoint declines the report; the sample is
            // dropped rather than queued, and the next cycle tries again.
            var delivered = await _cloud.ReportServicesAsync(report, ct);
            if (!delivered)
            {
                _log.LogDebug("Cloud has no service-report endpoint yet; sample discarded.");
            }
        }
        catch (ConnectorAuthException)
        {
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            // Shutdown cancellation is rethrown so the loop ends; any other cancellation counts as
            // a failed sample.
            throw;
        }
        catch (Exception ex)
        {
            _log.LogWarning(ex, "Service sample failed; will retry next cycle.");
        }
    }

    /// <summary>
    /// The adapter flavour is optional in the report. If it cannot be resolved, the report is sent
    /// without it rather than dropped.
    /// </summary>
    private async Task<string?> ResolveAdapterAsync(CancellationToken ct)
    {
        try
        {
            var solsanex = await _solsanexProvider.GetCurrentAsync(ct);
            return solsanex.Flavor.ToString().ToLowerInvariant();
        }
        catch (Exception ex)
        {
            _log.LogDebug(ex, "Could not resolve SOLSANEX adapter flavour for the service report.");
            return null;
        }
    }
}
