/*
 * Defines the JSON shape of the Tidal config the client reads, with wire names fixed by
 * JsonPropertyName.
 */
using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using GarriRio.Health;

namespace GarriRio.Cloud;

/// <summary>
/// The Tidal Automation monitoring config served to one Crew's agent.
/// </summary>
public sealed record TidalConfigResponse
{
    [JsonPropertyName("tidal")] public TidalMonitorConfig? Tidal { get; init; }
}

public sealed record TidalMonitorConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; init; }
    /// <summary>
    /// When the JSON omits a field, these defaults stay: interval 30, lists empty rather than null.
    /// </summary>
    [JsonPropertyName("intervalSeconds")] public int IntervalSeconds { get; init; } = 30;
    [JsonPropertyName("statuses")] public List<string> Statuses { get; init; } = new();
    [JsonPropertyName("watchRuns")] public List<string> WatchRuns { get; init; } = new();
}
