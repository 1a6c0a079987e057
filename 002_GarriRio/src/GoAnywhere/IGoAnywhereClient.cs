namespace GarriRio.GoAnywhere;

/// <summary>
/// GoAnywhere access: probes, the unresolved-jobs listing, per-job detail, actions and inventory.
/// Check <see cref="IsConfigured"/> before calling.
/// </summary>
public interface IGoAnywhereClient
{
    /// <summary>False until a GoAnywhere connection is configured.</summary>
    bool IsConfigured { get; }

    /// <summary>
    /// Call only after IsConfigured is true.
    /// </summary>
    Task<GoAnywhereProbeResult> ProbeAsync(CancellationToken ct);

    /// <summary>Every job that has not concluded successfully.</summary>
    Task<GoAnywhereUnresolvedJobs> GetUnresolvedJobsAsync(CancellationToken ct);

    /// <summary>
    /// Status, detail and log are separate reads of the same job number.
    /// </summary>
    Task<GoAnywhereJobStatus> GetJobStatusAsync(long jobNumber, CancellationToken ct);
    Task<GoAnywhereJobDetail> GetJobDetailAsync(long jobNumber, CancellationToken ct);
    /// <summary>
    /// The log result reuses the Skybot log type, so both engines return logs in one shape.
    /// </summary>
    Task<Skybot.SkybotLogResult> GetJobLogAsync(long jobNumber, CancellationToken ct);

    /// <summary>
    /// Apply a <see cref="GoAnywhereVerb"/> to a job. <paramref name="rerun"/> is the request for
    /// <see cref="GoAnywhereVerb.Rerun"/>.
    /// </summary>
    Task<GoAnywhereActionResult> ExecuteAsync(
        GoAnywhereVerb verb, long jobNumber, GoAnywhereRunRequest? rerun, CancellationToken ct);

    /// <summary>
    /// <b>Read-only</b> — the services.
    /// </summary>
    Task<IReadOnlyList<GoAnywhereService>> GetServicesAsync(CancellationToken ct);

    /// <summary>
    /// <b>Read-only</b> — certificates that expire within <paramref name="days"/>.
    /// </summary>
    Task<IReadOnlyList<GoAnywhereExpiringCertificate>> GetExpiringCertificatesAsync(int days, CancellationToken ct);

    /// <summary>
    /// <b>Read-only</b> — an inventory bounded by <paramref name="maxPaths"/>.
    /// </summary>
    Task<GoAnywhereInventory> GetInventoryAsync(int maxPaths, CancellationToken ct);
}
