/*
 * Maps a JSON query outcome with an ok flag, optional error text, an optional total and a mode
 * string.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record TidalQueryResultDto
{
    [JsonPropertyName("ok")]
    public bool Ok { get; init; }

    [JsonPropertyName("error")]
    public string? Error { get; init; }

    /// <summary>
    /// Null when the key is absent or null, unlike a total of zero.
    /// </summary>
    [JsonPropertyName("total")]
    public int? Total { get; init; }

    [JsonPropertyName("mode")]
    public string? Mode { get; init; }
}
