/*
 * Wraps the optional serviceWatch section of the connector config JSON.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record ConnectorConfigResponse
{
    [JsonPropertyName("serviceWatch")]
    public ServiceWatchConfig? ServiceWatch { get; init; }
}
