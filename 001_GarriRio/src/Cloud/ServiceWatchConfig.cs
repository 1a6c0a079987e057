/*
 * Watch settings read from JSON; absent pattern lists default to empty and the interval to 300.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record ServiceWatchConfig
{
    [JsonPropertyName("enabled")]
    public bool Enabled { get; init; }

    [JsonPropertyName("patterns")]
    public List<string> Patterns { get; init; } = new();

    [JsonPropertyName("windowsPatterns")]
    public List<string> WindowsPatterns { get; init; } = new();

    /// <summary>
    /// Joins both lists and drops case-insensitive duplicates, keeping the first spelling, so
    /// "Spooler" and "spooler" give one entry; it is rebuilt on each read and leaves QueuePatterns
    /// out.
    /// </summary>
    public IReadOnlyList<string> AllPatterns =>
        Patterns.Concat(WindowsPatterns).Distinct(StringComparer.OrdinalIgnoreCase).ToList();

    [JsonPropertyName("intervalSeconds")]
    public int IntervalSeconds { get; init; } = 300;

    [JsonPropertyName("queuePatterns")]
    public List<string> QueuePatterns { get; init; } = new();
}
