/*
 * Shapes one monitoring sample as JSON. The top-level report nests a query outcome, the list of
 * failed jobs and a connectivity probe, and each type maps its properties to explicit camel-case
 * JSON names. Every type is a sealed record with init-only properties, so values are set through
 * object initializers or by deserialization and are not changed afterwards.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record ControlMReport
{
    [JsonPropertyName("agentVersion")] public string AgentVersion { get; init; } = "";
    [JsonPropertyName("sampledAtUtc")] public DateTimeOffset SampledAtUtc { get; init; }
    /// <summary>
    /// Starts as an empty result, so Query is not null when the JSON leaves it out.
    /// </summary>
    [JsonPropertyName("query")] public ControlMQueryResultDto Query { get; init; } = new();
    [JsonPropertyName("failedJobs")] public List<ControlMJobDto> FailedJobs { get; init; } = new();
    /// <summary>
    /// Unlike the other nested members, Probe gets no default object; the null-forgiving
    /// initializer only quiets the nullable warning, so it stays null unless it is set.
    /// </summary>
    [JsonPropertyName("probe")] public ControlMProbeDto Probe { get; init; } = null!;
}

public sealed record ControlMQueryResultDto
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("truncated")] public bool Truncated { get; init; }
    /// <summary>
    /// Nullable, so a missing count stays separate from a reported zero.
    /// </summary>
    [JsonPropertyName("total")] public int? Total { get; init; }
}

public sealed record ControlMJobDto
{
    [JsonPropertyName("ctmServer")] public string CtmServer { get; init; } = "";
    [JsonPropertyName("orderId")] public string OrderId { get; init; } = "";
    [JsonPropertyName("runNumber")] public int RunNumber { get; init; }
    [JsonPropertyName("jobName")] public string JobName { get; init; } = "";
    [JsonPropertyName("folder")] public string Folder { get; init; } = "";
    [JsonPropertyName("application")] public string? Application { get; init; }
    [JsonPropertyName("subApplication")] public string? SubApplication { get; init; }
    [JsonPropertyName("host")] public string? Host { get; init; }
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    /// <summary>
    /// EndTime and OrderDate are kept as strings, so no date parsing happens during
    /// deserialization.
    /// </summary>
    [JsonPropertyName("endTime")] public string? EndTime { get; init; }
    [JsonPropertyName("orderDate")] public string? OrderDate { get; init; }
}

public sealed record ControlMProbeDto
{
    [JsonPropertyName("reachable")] public bool Reachable { get; init; }
    [JsonPropertyName("authenticated")] public bool Authenticated { get; init; }
    [JsonPropertyName("usageServiceAvailable")] public bool UsageServiceAvailable { get; init; }
    [JsonPropertyName("servers")] public List<ControlMServerDto> Servers { get; init; } = new();
    [JsonPropertyName("detail")] public string? Detail { get; init; }
}

public sealed record ControlMServerDto
{
    [JsonPropertyName("name")] public string Name { get; init; } = "";
    [JsonPropertyName("state")] public string? State { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
}
