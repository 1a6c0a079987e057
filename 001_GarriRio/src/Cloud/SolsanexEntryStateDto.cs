/*
 * Entry state record read from JSON; the two flags default to false and the text fields to null
 * when absent, so a missing "found" key reads the same as found being false.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record SolsanexEntryStateDto
{
    [JsonPropertyName("found")]
    public bool Found { get; init; }

    [JsonPropertyName("completed")]
    public bool Completed { get; init; }

    [JsonPropertyName("state")]
    public string? State { get; init; }

    [JsonPropertyName("finalSeverity")]
    public string? FinalSeverity { get; init; }

    [JsonPropertyName("finalStatusText")]
    public string? FinalStatusText { get; init; }

    [JsonPropertyName("finalStatusCode")]
    public string? FinalStatusCode { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }
}
