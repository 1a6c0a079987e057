namespace GarriRio.Tidal;

/// <summary>
/// Tidal Schedule Manager Remote API client. Every method returns rather than throws for
/// ordinary failures, so a transient blip reads as an honest gap instead of the probe
/// loop going dead.
/// </summary>
public interface ITidalClient
{
    /// <summary>True when the client has the settings it needs.</summary>
    bool IsConfigured { get; }

    /// <summary>A cheap reachability check.</summary>
    Task<TidalProbeResult> ProbeAsync(CancellationToken ct);

    /// <summary>
    /// All runs currently in one of the given problem states. <paramref name="verify"/>
    /// asks for the extra calls that check why a run ended up there.
    /// </summary>
    Task<TidalFailedRuns> GetFailedRunsAsync(IReadOnlyCollection<string> statusNames, bool verify, CancellationToken ct);

    /// <summary>One job execution by id.</summary>
    Task<TidalJobRun> GetRunAsync(long id, CancellationToken ct);

    /// <summary>
    /// The detail record for one run.
    /// </summary>
    Task<TidalRunDetail> GetRunDetailAsync(long id, CancellationToken ct);

    /// <summary>
    /// The job's captured output (plaintext).
    /// </summary>
    Task<TidalLogResult> GetOutputAsync(long id, CancellationToken ct);

    /// <summary>
    /// Execute a write verb against one run.
    /// </summary>
    Task<TidalActionResult> ExecuteAsync(TidalVerb verb, long id, CancellationToken ct);

    /// <summary>Installation snapshot, bounded by <paramref name="max"/>.</summary>
    Task<TidalInventory> GetInventoryAsync(int max, CancellationToken ct);
}
