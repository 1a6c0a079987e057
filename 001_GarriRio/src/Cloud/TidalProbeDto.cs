/*
 * Maps a JSON probe result: reachable and authenticated flags, an optional API path, a status
 * count, an optional master-connected flag and optional detail text.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record TidalProbeDto
{
    [JsonPropertyName("reachable")]
    public bool Reachable { get; init; }

    [JsonPropertyName("authenticated")]
    public bool Authenticated { get; init; }

    [JsonPropertyName("apiPath")]
    public string? ApiPath { get; init; }

    [JsonPropertyName("statusCount")]
    public int StatusCount { get; init; }

    /// <summary>
    /// Nullable, so an absent or null value stays distinct from false.
    /// </summary>
    [JsonPropertyName("masterConnected")]
    public bool? MasterConnected { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }
}
