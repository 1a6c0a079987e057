/*
 * Top-level JSON record nesting a query result, two lists of runs and an optional probe, plus an
 * agent version string and a sample timestamp.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;
using System;

namespace GarriRio.Cloud;

public sealed record TidalReport
{
    [JsonPropertyName("agentVersion")]
    public string AgentVersion { get; init; } = "";

    [JsonPropertyName("sampledAtUtc")]
    public DateTimeOffset SampledAtUtc { get; init; }

    /// <summary>
    /// Starts as a fresh empty result, so Query stays non-null when the key is absent.
    /// </summary>
    [JsonPropertyName("query")]
    public TidalQueryResultDto Query { get; init; } = new();

    [JsonPropertyName("runs")]
    public List<TidalRunDto> Runs { get; init; } = [];

    [JsonPropertyName("watched")]
    public List<TidalRunDto> Watched { get; init; } = [];

    /// <summary>
    /// Stays null when no "probe" key is sent.
    /// </summary>
    [JsonPropertyName("probe")]
    public TidalProbeDto? Probe { get; init; }
}
