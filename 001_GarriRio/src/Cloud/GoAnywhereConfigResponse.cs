namespace GarriRio.Cloud;

using System.Text.Json.Serialization;

/// <summary>
/// Service-delivered GoAnywhere monitoring settings, delivered to the agent
/// alongside the rest of the server's configuration.
/// </summary>
public sealed record GoAnywhereConfigResponse
{
    /// <summary>
    /// The null! initializer only quiets the compiler; a payload without "goAnywhere" leaves this
    /// null, so readers must check.
    /// </summary>
    [JsonPropertyName("goAnywhere")] public GoAnywhereMonitorConfig GoAnywhere { get; init; } = null!;
}

public sealed record GoAnywhereMonitorConfig
{
    /// <summary>Default off: opt-in, so an installed-but-unconfigured
    /// GoAnywhere server doesn't start producing alerts.</summary>
    [JsonPropertyName("enabled")] public bool Enabled { get; init; }

    /// <summary>0 = the agent's built-in default.</summary>
    [JsonPropertyName("intervalSeconds")] public int IntervalSeconds { get; init; }

    /// <summary>0 = the agent's built-in default.</summary>
    [JsonPropertyName("certificateDays")] public int CertificateDays { get; init; }

    /// <summary>Jobs to watch. Empty = "every active file definition".</summary>
    [JsonPropertyName("watchJobs")] public List<string> WatchJobs { get; init; } = new();
}
