/*
 * Maps one JSON run entry: identifiers and rerun count, name and path, status text with an
 * optional exit code, agent and owner, status time and production date kept as raw strings, and
 * critical, enriched and has-output flags.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record TidalRunDto
{
    /// <summary>
    /// Non-nullable strings start empty, so a missing key yields "" instead of null.
    /// </summary>
    [JsonPropertyName("runId")]
    public string RunId { get; init; } = "";

    [JsonPropertyName("reruns")]
    public int Reruns { get; init; }

    [JsonPropertyName("jobId")]
    public string? JobId { get; init; }

    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("path")]
    public string? Path { get; init; }

    [JsonPropertyName("status")]
    public string Status { get; init; } = "";

    /// <summary>
    /// Null keeps "no exit code" apart from an exit code of zero.
    /// </summary>
    [JsonPropertyName("exitCode")]
    public int? ExitCode { get; init; }

    [JsonPropertyName("agentName")]
    public string? AgentName { get; init; }

    [JsonPropertyName("owner")]
    public string? Owner { get; init; }

    [JsonPropertyName("critical")]
    public bool Critical { get; init; }

    /// <summary>
    /// Kept as strings; this record does no date parsing.
    /// </summary>
    [JsonPropertyName("statusTime")]
    public string? StatusTime { get; init; }

    [JsonPropertyName("productionDate")]
    public string? ProductionDate { get; init; }

    [JsonPropertyName("enriched")]
    public bool Enriched { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }

    [JsonPropertyName("hasOutput")]
    public bool HasOutput { get; init; }
}
