namespace GarriRio.Scheduler;

/// <summary>
/// Resolves which scheduler API surface to drive on this node. The caller never sees
/// which surface answered.
/// </summary>
public interface ISolsanexClientProvider
{
    /// <summary>
    /// The client to use right now.
    /// </summary>
    Task<ISolsanexClient> GetCurrentAsync(CancellationToken ct);
}
