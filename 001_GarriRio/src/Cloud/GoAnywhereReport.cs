namespace GarriRio.Cloud;

using System.Text.Json.Serialization;

/// <summary>
/// GoAnywhere scheduler + platform health report from a Windows connector
/// agent, forwarded to POST /v1/goanywhere/results. Sibling of
/// ControlMMonitorDto.
/// </summary>
public sealed record GoAnywhereReport
{
    [JsonPropertyName("agentVersion")] public string AgentVersion { get; init; } = "";
    [JsonPropertyName("sampledAtUtc")] public DateTimeOffset SampledAtUtc { get; init; }
    [JsonPropertyName("query")] public GoAnywhereQueryResultDto Query { get; init; } = new();
    [JsonPropertyName("jobs")] public List<GoAnywhereJobDto> Jobs { get; init; } = new();
    /// <summary>
    /// Unlike Query and Jobs, this has no default instance, so a report missing "services"
    /// deserializes with null here.
    /// </summary>
    [JsonPropertyName("services")] public GoAnywhereServicesDto Services { get; init; } = null!;
    /// <summary>
    /// Like Services, defaults to null when absent from the JSON, not to an empty object.
    /// </summary>
    [JsonPropertyName("certificates")] public GoAnywhereCertificatesDto Certificates { get; init; } = null!;
    /// <summary>Health assertions for configured watched jobs (set-difference
    /// alerting); empty under the default "every file definition" list.</summary>
    [JsonPropertyName("watched")] public List<GoAnywhereWatchedJobDto> Watched { get; init; } = new();
    /// <summary>One timed GoAnywhere search + an HTTPS probe of the web client
    /// — the agent's own end-to-end availability/latency measurement. Null when
    /// the probe didn't run, letting the server tell
    /// "not measured" apart from "measured, down".</summary>
    [JsonPropertyName("probe")] public GoAnywhereProbeDto? Probe { get; init; }
}

public sealed record GoAnywhereQueryResultDto
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    /// <summary>
    /// Presumably set when Ok is false; nothing in this record enforces that pairing.
    /// </summary>
    [JsonPropertyName("error")] public string? Error { get; init; }
    /// <summary>
    /// Nullable so a failed query can report no total, distinct from a successful query that found
    /// zero.
    /// </summary>
    [JsonPropertyName("total")] public int? Total { get; init; }
}

public sealed record GoAnywhereJobDto
{
    [JsonPropertyName("jobNumber")] public string JobNumber { get; init; } = "";
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("project")] public string Project { get; init; } = "";
    [JsonPropertyName("userName")] public string? UserName { get; init; }
    [JsonPropertyName("endTime")] public string? EndTime { get; init; }
    /// <summary>True once the job's detail (project path, message, overrides) has been read.</summary>
    [JsonPropertyName("enriched")] public bool Enriched { get; init; }
    [JsonPropertyName("projectPath")] public string? ProjectPath { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
    [JsonPropertyName("submittedBy")] public string? SubmittedBy { get; init; }
    [JsonPropertyName("submittedFrom")] public string? SubmittedFrom { get; init; }
    [JsonPropertyName("overrides")] public Dictionary<string, string>? Overrides { get; init; }
}

public sealed record GoAnywhereServicesDto
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    [JsonPropertyName("items")] public List<GoAnywhereServiceDto> Items { get; init; } = new();
}

public sealed record GoAnywhereServiceDto
{
    [JsonPropertyName("service")] public string Service { get; init; } = "";
    [JsonPropertyName("status")] public string Status { get; init; } = "";
    [JsonPropertyName("activeSessions")] public int ActiveSessions { get; init; }
}

public sealed record GoAnywhereCertificatesDto
{
    [JsonPropertyName("ok")] public bool Ok { get; init; }
    [JsonPropertyName("days")] public int Days { get; init; }
    [JsonPropertyName("error")] public string? Error { get; init; }
    /// <summary>Each certificate as the server's own columns.</summary>
    [JsonPropertyName("items")] public List<Dictionary<string, string>> Items { get; init; } = new();
}

public sealed record GoAnywhereWatchedJobDto
{
    [JsonPropertyName("jobNumber")] public string JobNumber { get; init; } = "";
    /// <summary>Null when GoAnywhere did not return the job.</summary>
    [JsonPropertyName("status")] public string? Status { get; init; }
    [JsonPropertyName("message")] public string? Message { get; init; }
}

public sealed record GoAnywhereProbeDto
{
    [JsonPropertyName("reachable")] public bool Reachable { get; init; }
    [JsonPropertyName("authenticated")] public bool Authenticated { get; init; }
    [JsonPropertyName("version")] public string? Version { get; init; }
    [JsonPropertyName("product")] public string? Product { get; init; }
    [JsonPropertyName("serverUtcOffset")] public string? ServerUtcOffset { get; init; }
    [JsonPropertyName("detail")] public string? Detail { get; init; }
    [JsonPropertyName("projectsFolderFound")] public bool ProjectsFolderFound { get; init; }
}
