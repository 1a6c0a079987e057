using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.GoAnywhere;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Worker;

/// <summary>
/// GoAnywhere monitoring loop (IN-59), a sibling of <see cref="ControlMWorker"/>: monitoring defaults off (IN-57),
/// so the loop stays quiet until the customer enables GoAnywhere. Each cycle reads the cloud config, runs one
/// monitoring cycle, and POSTs one report. A failed read is stated as a status, never a dressed-up count.
/// </summary>
public sealed class GoAnywhereWorker : BackgroundService
{
    /// <summary>
    /// Lower floor than Control-M: 30s, so an IntervalSeconds of 10 polls every 30s.
    /// </summary>
    private const int MinIntervalSeconds = 30;
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Certificate reads are fixed at once an hour, independent of the poll interval and the probe
    /// refresh.
    /// </summary>
    private static readonly TimeSpan CertificateEvery = TimeSpan.FromHours(1);

    private readonly BelvitorCloudClient _cloud;
    private readonly IGoAnywhereClient _client;
    private readonly ConnectorConfig _cfg;
    private readonly ILogger<GoAnywhereWorker> _log;

    public GoAnywhereWorker(
        BelvitorCloudClient cloud, IGoAnywhereClient client, IOptions<ConnectorConfig> cfg, ILogger<GoAnywhereWorker> log)
    {
        _cloud = cloud;
        _client = client;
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
                "GoAnywhere monitoring stopped unexpectedly. Other connector functions are unaffected; " +
                "restart the SOLSANEX Incident Connector service to resume GoAnywhere monitoring.");
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(_cfg.Cloud.PairingToken))
        {
            return; // Nothing to pair with; ConnectorWorker logs the actionable line.
        }

        if (string.IsNullOrWhiteSpace(_cfg.GoAnywhere.BaseUrl))
        {
            return; // No GoAnywhere installed: nothing to monitor.
        }

        _log.LogInformation("GoAnywhere monitoring available for {BaseUrl}; waiting for the cloud to enable it.",
            _cfg.GoAnywhere.BaseUrl);

        // Built once per run, so any state the cycle keeps carries across polls.
        var cycle = new GoAnywhereCycle(_client, _cfg.GoAnywhere.ProjectsFolder);
        var probeEvery = TimeSpan.FromMinutes(Math.Max(1, _cfg.Poll.ProbeRefreshMinutes));
        DateTimeOffset nextProbe = DateTimeOffset.MinValue;
        // MinValue makes the first enabled cycle also read certificates when CertificateDays is
        // positive.
        DateTimeOffset nextCertificates = DateTimeOffset.MinValue;
        string? lastState = null;

        while (!ct.IsCancellationRequested)
        {
            var delay = IdleDelay;
            try
            {
                var config = await _cloud.GetGoAnywhereConfigAsync(ct);
                if (config is null || !config.Enabled)
                {
                    LogOnce(ref lastState, "disabled", () =>
                        _log.LogInformation("GoAnywhere monitoring is not enabled for this Agent."));
                }
                else
                {
                    // Computed once so the logged interval and the delay actually used always
                    // match.
                    var interval = Math.Max(MinIntervalSeconds, config.IntervalSeconds);
                    LogOnce(ref lastState, "enabled", () =>
                        _log.LogInformation("GoAnywhere monitoring enabled; polling every {Seconds}s.", interval));

                    // One timestamp serves the due checks, the report and the next-due times, so
                    // the schedule is measured from cycle start.
                    var now = DateTimeOffset.UtcNow;
                    var withProbe = now >= nextProbe;
                    // CertificateDays of 0 or less switches certificate reads off entirely.
                    var withCertificates = config.CertificateDays > 0 && now >= nextCertificates;
                    var report = await cycle.RunAsync(config, withProbe, withCertificates, now, ct);

                    // Advanced only after the cycle returns; if RunAsync throws, the probe and
                    // certificates are retried on the next pass.
                    if (withProbe)
                        nextProbe = now + probeEvery;
                    // Set whether or not the read succeeded, so certificates are read at most once per CertificateEvery.
                    if (withCertificates)
                        nextCertificates = now + CertificateEvery;
                    // The report is still sent when the query failed; the warning only adds a
                    // local log line.
                    if (!report.Query.Ok)
                        _log.LogWarning("GoAnywhere unresolved-jobs read failed: {Error}", report.Query.Error);

                    await _cloud.ReportGoAnywhereAsync(report, ct);
                    delay = TimeSpan.FromSeconds(interval);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (ConnectorAuthException)
            {
                // Already logged with the pairing-lost guidance, and the probe keeps failing: back off the full
                // idle delay so a revoked Agent doesn't hammer the cloud every cycle.
            }
            catch (GoAnywhereNotPairedException ex)
            {
                LogOnce(ref lastState, "not-paired", () => _log.LogError("{Message}", ex.Message));
            }
            catch (Exception ex)
            {
                _log.LogWarning(ex, "GoAnywhere poll cycle failed; will retry.");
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

    private static void LogOnce(ref string? last, string state, Action log)
    {
        if (last == state)
            return;
        last = state;
        log();
    }
}
