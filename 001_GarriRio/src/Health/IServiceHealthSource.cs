/*
 * Declares a named source that queries services by pattern, discovers them, starts one and reads
 * queue depths, with states reported in one shared enum.
 */
namespace GarriRio.Health;

public interface IServiceHealthSource
{
    string Name { get; }

    Task<IReadOnlyList<ServiceStatus>> QueryAsync(IReadOnlyList<string> patterns, CancellationToken ct);
    Task<IReadOnlyList<ServiceStatus>> DiscoverAsync(CancellationToken ct);
    Task<ServiceActionResult> StartServiceAsync(string serviceName, string? machineName, CancellationToken ct);
    Task<IReadOnlyList<QueueDepth>> QueryQueuesAsync(IReadOnlyList<string> patterns, CancellationToken ct);
}

/// <summary>
/// Normalized service state vocabulary shared across service/queue sources.
/// </summary>
public enum ServiceHealthState
{
    /// <summary>
    /// Unknown is the first member, so it is the value a ServiceHealthState field holds by default.
    /// </summary>
    Unknown,
    Running,
    Stopped,
    Starting,
    Stopping,
    Paused,
    Unreachable
}
