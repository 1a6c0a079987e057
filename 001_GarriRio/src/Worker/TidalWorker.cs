using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.Tidal;
using Microsoft.Extensions.Options;

namespace GarriRio.Worker;

/// <summary>
/// Reads the local Tidal Application Server's job-run state and reports the
/// signals that drive Tidal monitoring to the cloud.
///
/// <para>
/// Independent of the SOLSANEX job poll, the service watch, and remediation: Tidal is
/// its own service on its own port, so one being down must not stop the others. A
/// host that is not a Tidal server has no Tidal address configured, and this
/// worker does nothing there.
/// </para>
/// </summary>
public sealed class TidalWorker(
    BelvitorCloudClient cloud,
    ITidalClient client,
    IOptions<ConnectorConfig> cfg,
    ILogger<TidalWorker> log) : BackgroundService
{
    /// <summary>
    /// Lowest poll interval accepted from the cloud; smaller values are raised to 30 seconds.
    /// </summary>
    private const int MinIntervalSeconds = 30;

    // Idle between the cloud being asked and answering "yes". Short, because an
    // operator who enables Tidal sitewide is waiting on the first run to appear.
    private static readonly TimeSpan IdleDelay = TimeSpan.FromSeconds(60);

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
            log.LogError(ex,
                "Tidal monitoring stopped unexpectedly. Other connector functions are unaffected; restart the SOLSANEX Incident Connector service to resume Tidal monitoring.");
        }
    }

    private async Task RunAsync(CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(cfg.Value.Cloud.PairingToken))
        {
            return; // unpaired: no cloud, so nothing to monitor against
        }

        // A connector on a host where Tidal was never set up cannot do anything
        // useful here, so it returns at once rather than asking the cloud every
        // minute.
        if (string.IsNullOrWhiteSpace(cfg.Value.Tidal.BaseUrl))
        {
            return;
        }

        log.LogInformation("Tidal monitoring available for {BaseUrl}; waiting for the cloud to enable it.", cfg.Value.Tidal.BaseUrl);

        // The cycle is created once and reused across iterations, so any state it keeps lasts for
        // the life of the worker.
        var cycle = new TidalCycle(client);
        // Probe period is at least one minute even if configured as zero or negative. Starting
        // nextProbe at MinValue makes the first enabled cycle include a probe.
        var probeEvery = TimeSpan.FromMinutes(Math.Max(1, cfg.Value.Poll.ProbeRefreshMinutes));
        var nextProbe = DateTimeOffset.MinValue;
        string? lastState = null;

        while (!ct.IsCancellationRequested)
        {
            // Every path that does not finish a report sleeps the idle delay: disabled, auth
            // failure, not paired, or any error. Only a delivered report waits the cloud's
            // interval.
            var delay = IdleDelay;
            try
            {
                var config = await cloud.GetTidalConfigAsync(ct);

                if (config is null || !config.Enabled)
                {
                    // Expected, and the common case: most hosts are not Tidal
                    // servers. Logged once rather than every minute.
                    LogOnce(ref lastState, "disabled", () =>
                        log.LogInformation("Tidal monitoring is not enabled for this Agent."));
                }
                else
                {
                    var interval = Math.Max(MinIntervalSeconds, config.IntervalSeconds);
                    LogOnce(ref lastState, "enabled", () =>
                        log.LogInformation("Tidal monitoring enabled; polling every {Seconds}s.", interval));

                    var now = DateTimeOffset.UtcNow;
                    // The probe runs only once per probeEvery; with a 5-minute period and
                    // 30-second polls, one cycle in ten carries it.
                    var withProbe = now >= nextProbe;
                    var report = await cycle.RunAsync(config, withProbe, now, ct);
                    if (withProbe)
                    {
                        // The next probe is scheduled only after the cycle returns, so a cycle
                        // that throws retries the probe on the next pass.
                        nextProbe = now + probeEvery;
                    }

                    // A failed job-run read is still reported, so the cloud learns the read failed
                    // instead of seeing silence.
                    if (!report.Query.Ok)
                    {
                        log.LogWarning("Tidal job-run read failed: {Error}", report.Query.Error);
                    }

                    await cloud.ReportTidalAsync(report, ct);
                    delay = TimeSpan.FromSeconds(interval);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                break;
            }
            catch (ConnectorAuthException)
            {
                // The next cycle re-reads a pairing an admin has since fixed.
            }
            catch (TidalNotPairedException ex)
            {
                // Logged once per entry into this state, so a pairing left unfixed does not repeat
                // the error every minute.
                LogOnce(ref lastState, "not-paired", () => log.LogError("{Message}", ex.Message));
            }
            catch (Exception ex)
            {
                log.LogWarning(ex, "Tidal poll cycle failed; will retry.");
            }

            try
            {
                await Task.Delay(delay, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
        }
    }

    /// <summary>
    /// Log a state transition once. Without this, a site with one host where Tidal
    /// is off would write the same line every minute for the life of the estate;
    /// with it, each state still logs when the connector starts and when it changes.
    /// </summary>
    private static void LogOnce(ref string? last, string state, Action log)
    {
        // Comparing with the last state means only changes are logged; a repeat of the same state
        // writes nothing.
        if (last == state)
        {
            return;
        }
        last = state;
        log();
    }
}
