using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

/// <summary>
/// A Tidal job as exchanged with the cloud:
/// path (str), name (str), isGroup (bool), active (bool).
/// </summary>
public sealed record TidalJobDto
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("isGroup")]
    public bool IsGroup { get; init; }

    /// <summary>
    /// Defaults to true, so a job sent without an "active" field deserialises as active rather than
    /// inactive.
    /// </summary>
    [JsonPropertyName("active")]
    public bool Active { get; init; } = true;
}
