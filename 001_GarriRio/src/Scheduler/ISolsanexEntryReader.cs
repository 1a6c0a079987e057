namespace GarriRio.Scheduler;

/// <summary>
/// Reads one scheduler entry's standing and its output. An entry the scheduler has
/// already purged cannot be found by these calls.
/// </summary>
public interface ISolsanexEntryReader
{
    /// <summary>
    /// The standing of one entry.
    /// </summary>
    Task<SolsanexEntryState> GetEntryStateAsync(long entry, string jobName, DateTimeOffset? sinceUtc, CancellationToken ct);

    /// <summary>
    /// One job's output since the supplied bound.
    /// </summary>
    Task<SolsanexEntryLog> GetEntryLogAsync(long entry, string jobName, DateTimeOffset? sinceUtc, CancellationToken ct);
}
