using System.Collections.Concurrent;
using System.Net.Http.Headers;
using System.Net.Http.Json;

namespace GarriRio.ControlM;

/// <summary>
/// Whether a usage read produced a usable answer.
/// </summary>
public enum ControlMUsageState
{
    /// <summary>
    /// Only Ok carries a usable answer.
    /// </summary>
    Ok,
    /// <summary>
    /// Unavailable means no answer was obtained.
    /// </summary>
    Unavailable,
    /// <summary>
    /// UnrecognisedResponse means an answer came back but could not be interpreted, which is kept
    /// apart from having no answer.
    /// </summary>
    UnrecognisedResponse
}

/// <summary>
/// Control-M access: probes, failed jobs, per-job status, actions, inventory and usage.
/// </summary>
public interface IControlMClient
{
    // ---- probe / lookup / list (GET-style) ------------------------------------------------------

    /// <summary>Probe connectivity.</summary>
    Task<ControlMProbeResult> ProbeAsync(CancellationToken ct);

    /// <summary>Failed jobs.</summary>
    Task<ControlMFailedJobs> GetFailedJobsAsync(CancellationToken ct);

    /// <summary>Status and details of one job.</summary>
    Task<ControlMJobStatus> GetJobAsync(ControlMJobId id, CancellationToken ct);

    // ---- mutate ---------------------------------------------------------------------------------

    /// <summary>
    /// Apply a <see cref="ControlMVerb"/> to a job.
    /// </summary>
    Task<ControlMActionResult> ExecuteAsync(ControlMVerb verb, ControlMJobId id, CancellationToken ct);

    /// <summary>
    /// <b>Read-only</b> — the job inventory.
    /// </summary>
    Task<ControlMInventoryResult> GetJobInventoryAsync(CancellationToken ct);

    /// <summary>
    /// <b>Read-only</b> — usage and capacity.
    /// </summary>
    Task<ControlMUsage> GetUsageAsync(CancellationToken ct);
}
