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
