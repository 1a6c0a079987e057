/*
 * Defines records that System.Text.Json converts to and from JSON: a per-host report listing
 * service states and optional queue depths, plus result and config wrappers. Each property is
 * bound to the camelCase key in its JsonPropertyName attribute. Renaming a C# property therefore
 * leaves the wire format unchanged, while editing an attribute string changes it.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

/// <summary>Выгрузка состояния служб по машинам в cloud.</summary>
public sealed record ServiceStateReport
{
    /// <summary>
    /// Members marked required must be set in every object initializer, so no report compiles
    /// without all six of them.
    /// </summary>
    [JsonPropertyName("agentVersion")]
    public required string AgentVersion { get; init; }

    [JsonPropertyName("hostName")]
    public required string HostName { get; init; }

    [JsonPropertyName("solsanexAdapter")]
    public required string SolsanexAdapter { get; init; }

    [JsonPropertyName("source")]
    public required string Source { get; init; }

    [JsonPropertyName("sampledAtUtc")]
    public required DateTimeOffset SampledAtUtc { get; init; }

    [JsonPropertyName("services")]
    public required List<ServiceStatusDto> Services { get; init; }

    /// <summary>
    /// Unlike Services, Queues may stay null, so a report with no queue data still builds.
    /// </summary>
    [JsonPropertyName("queues")]
    public List<QueueDepthDto>? Queues { get; init; }
}

public sealed record QueueDepthDto
{
    [JsonPropertyName("machineName")]
    public required string MachineName { get; init; }

    [JsonPropertyName("queueName")]
    public required string QueueName { get; init; }

    [JsonPropertyName("queuePath")]
    public required string QueuePath { get; init; }

    /// <summary>
    /// Nullable, so a queue entry can be built without a count.
    /// </summary>
    [JsonPropertyName("messageCount")]
    public long? MessageCount { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }
}

public sealed record ServiceStatusDto
{
    [JsonPropertyName("machineName")]
    public required string MachineName { get; init; }

    [JsonPropertyName("serviceName")]
    public required string ServiceName { get; init; }

    [JsonPropertyName("displayName")]
    public required string DisplayName { get; init; }

    [JsonPropertyName("state")]
    public required string State { get; init; }

    [JsonPropertyName("startMode")]
    public string? StartMode { get; init; }

    [JsonPropertyName("processId")]
    public uint? ProcessId { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [JsonPropertyName("source")]
    public string? Source { get; init; }
}

public sealed record GrafanaResultDto
{
    /// <summary>
    /// Permissions and RuleState are kept as raw JsonElement values, so any JSON shape under these
    /// keys is held without binding it to a typed model.
    /// </summary>
    [JsonPropertyName("permissions")]
    public JsonElement? Permissions { get; init; }

    [JsonPropertyName("silenceId")]
    public string? SilenceId { get; init; }

    [JsonPropertyName("ruleState")]
    public JsonElement? RuleState { get; init; }

    [JsonPropertyName("imageBase64")]
    public string? ImageBase64 { get; init; }

    [JsonPropertyName("imageContentType")]
    public string? ImageContentType { get; init; }

    [JsonPropertyName("status")]
    public int? Status { get; init; }
}

public sealed record ControlMConfigResponse
{
    [JsonPropertyName("controlM")]
    public ControlMMonitorConfig? ControlM { get; init; }
}
