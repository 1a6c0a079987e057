namespace GarriRio.Cloud;

using System.Text.Json.Serialization;

/// <summary>
/// Control-M job-definition inventory the service forwards, from a SERVICE
/// account's read-only export (the same .xml/.json shapes as the agent's
/// Control-M ingestion). Jobs may span sub-folders beneath the configured one.
/// </summary>
public sealed record ControlMInventoryDto
{
    /// <summary>"automation-api" (Control-M/EM REST) or "definitions" (file
    /// export). Defaults to "definitions".</summary>
    [JsonPropertyName("source")] public string Source { get; init; } = "definitions";
    /// <summary>
    /// Only whatever sets this flag can say what it means; the list itself carries no count or
    /// marker of omitted jobs.
    /// </summary>
    [JsonPropertyName("truncated")] public bool Truncated { get; init; }
    [JsonPropertyName("jobs")] public List<ControlMInventoryJobDto> Jobs { get; init; } = new();
}

public sealed record ControlMInventoryJobDto
{
    /// <summary>
    /// Empty string by default, so a job that arrives without this field deserializes to "" rather
    /// than null.
    /// </summary>
    [JsonPropertyName("ctmServer")] public string CtmServer { get; init; } = "";
    [JsonPropertyName("folder")] public string Folder { get; init; } = "";
    [JsonPropertyName("jobName")] public string JobName { get; init; } = "";
    /// <summary>Control-M Application group; optional.</summary>
    [JsonPropertyName("application")] public string? Application { get; init; }
    /// <summary>
    /// Optional like Application; omitted from the payload, it stays null, not "".
    /// </summary>
    [JsonPropertyName("subApplication")] public string? SubApplication { get; init; }
}
