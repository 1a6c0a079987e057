using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace GarriRio.GoAnywhere;

/// <summary>
/// GoAnywhere MFT REST API client.
///
/// Every method surfaces a usable error path (auth failure, TLS failure, refusal) so the
/// connector reports honestly rather than masking a fault.
/// </summary>
public interface IGoAnywhereClient
{
    /// <summary>True when the required settings are present (otherwise probes degrade to unconfigured).</summary>
    bool IsConfigured { get; }

    /// <summary>Token fetch plus the lightest authenticated call.</summary>
    Task<GoAnywhereProbeResult> ProbeAsync(CancellationToken ct);

    /// <summary>
    /// Every unresolved job: Running, On Hold, Completed with Warnings, Failed.
    /// </summary>
    Task<GoAnywhereUnresolvedJobs> GetUnresolvedJobsAsync(CancellationToken ct);

    /// <summary>A single job by jobNumber. Read only, never mutates.</summary>
    Task<GoAnywhereJobStatus> GetJobStatusAsync(long jobNumber, CancellationToken ct);

    /// <summary>
    /// The full record for one job, diagnostic context included.
    /// </summary>
    Task<GoAnywhereJobDetail> GetJobDetailAsync(long jobNumber, CancellationToken ct);

    /// <summary>
    /// The operator-facing log for one job.
    /// </summary>
    Task<Skybot.SkybotLogResult> GetJobLogAsync(long jobNumber, CancellationToken ct);

    /// <summary>
    /// Execute a write verb against one job.
    /// <para>Rerun sends the constructed payload in <paramref name="rerun"/>. Cancel, Pause
    /// and Resume take only the jobNumber.</para>
    /// </summary>
    Task<GoAnywhereActionResult> ExecuteAsync(GoAnywhereVerb verb, long jobNumber, GoAnywhereRunRequest? rerun, CancellationToken ct);

    /// <summary>
    /// The service list, read only.
    /// </summary>
    Task<IReadOnlyList<GoAnywhereService>> GetServicesAsync(CancellationToken ct);

    /// <summary>
    /// Certificates expiring inside the given number of days.
    /// </summary>
    Task<IReadOnlyList<GoAnywhereExpiringCertificate>> GetExpiringCertificatesAsync(int days, CancellationToken ct);

    /// <summary>
    /// Licence/inventory. <paramref name="maxPaths"/> bounds the number of paths read.
    /// </summary>
    Task<GoAnywhereInventory> GetInventoryAsync(int maxPaths, CancellationToken ct);
}
