namespace GarriRio.Health;

/// <summary>
/// How many messages are sitting in one queue.
///
/// MessageCount is null when it couldn't be read.
/// </summary>
public sealed record QueueDepth
{
    public string MachineName { get; init; } = "";

    public string QueueName { get; init; } = "";

    public string QueuePath { get; init; } = "";

    /// <summary>
    /// Null means the count could not be read; zero is a real reading of an empty queue, so the two
    /// must not be merged.
    /// </summary>
    public long? MessageCount { get; init; }

    public string? Detail { get; init; }
}
