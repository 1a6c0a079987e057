using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

/// <summary>Flat snapshot of a SOLSANEX Job's name, path and parameters.</summary>
public sealed record SolsanexJobDto
{
    /// <summary>Job name, e.g. "NightlyLoad".</summary>
    [JsonPropertyName("name")]
    public required string Name { get; init; }

    /// <summary>
    /// Path, Name and Parameters are all required, so a snapshot cannot be created without each of
    /// them set.
    /// </summary>
    [JsonPropertyName("path")]
    public required string Path { get; init; }

    /// <summary>
    /// Parameters is required, so a job with no parameters is sent as an empty list.
    /// </summary>
    [JsonPropertyName("parameters")]
    public required List<SolsanexJobParameterDto> Parameters { get; init; }
}
