/*
 * Records bound to JSON through System.Text.Json using the names in their attributes. A job entry
 * holds a list of container records, and init-only properties fix each instance once it is
 * deserialized.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record JobContextDto
{
    [JsonPropertyName("entryId")]
    public string EntryId { get; init; } = "";

    [JsonPropertyName("jobName")]
    public string JobName { get; init; } = "";

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    [JsonPropertyName("exitCode")]
    public string? ExitCode { get; init; }

    [JsonPropertyName("summary")]
    public string? Summary { get; init; }

    /// <summary>
    /// Defaults to an empty list, so a payload lacking this key gives no containers instead of
    /// null.
    /// </summary>
    [JsonPropertyName("containers")]
    public List<ContainerDto> Containers { get; init; } = new();
}

public sealed record ContainerDto
{
    [JsonPropertyName("scope")]
    public string Scope { get; init; } = "";

    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("status")]
    public string? Status { get; init; }
}
