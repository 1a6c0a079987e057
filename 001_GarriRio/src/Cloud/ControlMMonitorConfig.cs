/*
 * Holds the on/off switch and sampling interval for the monitor, bound from camel-case JSON keys.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record ControlMMonitorConfig
{
    [JsonPropertyName("enabled")] public bool Enabled { get; init; }
    [JsonPropertyName("intervalSeconds")] public int IntervalSeconds { get; init; }
}
