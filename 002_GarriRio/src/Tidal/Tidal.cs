using System.Text.Json;
using GarriRio.Skybot;

namespace GarriRio.Tidal;

/// <summary>
/// Tidal's observed outcome — the same three-value ladder Skybot, GoAnywhere and Control-M use.
/// </summary>
public enum TidalActionOutcome
{
    /// <summary>
    /// Only Confirmed counts as success; NotConfirmed means the effect was not observed, and
    /// Rejected means the server refused.
    /// </summary>
    Confirmed,
    NotConfirmed,
    Rejected
}

/// <summary>
/// Tidal's mutations.
/// </summary>
public enum TidalVerb
{
    /// <summary>Restart the run.</summary>
    Rerun,

    /// <summary>Mark the run complete.</summary>
    SetCompleted
}

/// <summary>
/// The read the integration makes of a Tidal server, and its actions.
/// </summary>
public interface ITidalClient
{
    /// <summary>True when a Tidal connection is configured.</summary>
    bool IsConfigured { get; }

    /// <summary>Read: a probe of the connection.</summary>
    Task<TidalProbeResult> ProbeAsync(CancellationToken ct);

    /// <summary>
    /// Read: the failed runs with the given status names; <paramref name="verify"/> asks for them to be verified.
    /// </summary>
    Task<TidalFailedRuns> GetFailedRunsAsync(IReadOnlyCollection<string> statusNames, bool verify, CancellationToken ct);

    /// <summary>Read: one run by its server-side id.</summary>
    Task<TidalJobRun?> GetRunAsync(long id, CancellationToken ct);

    /// <summary>Read: the run's details.</summary>
    Task<TidalRunDetail?> GetRunDetailAsync(long id, CancellationToken ct);

    /// <summary>
    /// Read: the run's output.
    /// </summary>
    Task<TidalLogResult> GetOutputAsync(long id, CancellationToken ct);

    /// <summary>Mutate: rerun or set completed.</summary>
    Task<TidalActionResult> ExecuteAsync(TidalVerb verb, long id, CancellationToken ct);

    /// <summary>Read: the inventory, bounded by <paramref name="max"/>.</summary>
    Task<TidalInventory> GetInventoryAsync(int max, CancellationToken ct);
}
