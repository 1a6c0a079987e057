namespace GarriRio.ControlM;

/// <summary>
/// Control-M Enterprise Manager automation API client.
///
/// Implementations wrap the JSON REST surface and surface login failures as a
/// distinct user-facing 401 signal rather than blind retries.
/// </summary>
public interface IControlMClient
{
    /// <summary>Login plus a BROWSE probe. Carries the 401 user-facing signal.</summary>
    Task<ControlMProbeResult> ProbeAsync(CancellationToken ct);

    /// <summary>BROWSE scoped to Ended Not OK.</summary>
    Task<ControlMFailedJobs> GetFailedJobsAsync(CancellationToken ct);

    /// <summary>A single job by Control-M order id. Read only.</summary>
    Task<ControlMJobStatus> GetJobAsync(ControlMJobId id, CancellationToken ct);

    /// <summary>
    /// Execute a write verb against a job. Mutations gated at the service layer.
    /// </summary>
    Task<ControlMActionResult> ExecuteAsync(ControlMVerb verb, ControlMJobId id, CancellationToken ct);

    /// <summary>Job inventory. Read only; degrades to Unavailable.</summary>
    Task<ControlMInventoryResult> GetJobInventoryAsync(CancellationToken ct);

    /// <summary>
    /// The usage counter for the configured control module. Read-only: recognise the
    /// reply shape, degrade to unavailable on anything else. Never mutates.
    /// </summary>
    Task<ControlMUsage> GetUsageAsync(CancellationToken ct);
}
