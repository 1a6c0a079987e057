/*
 * JSON record where SolsanexEntry reads 0 when its key is absent and Ron reads null.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record SolsanexSubmitDto
{
    [JsonPropertyName("solsanexEntry")]
    public long SolsanexEntry { get; init; }

    [JsonPropertyName("ron")]
    public long? Ron { get; init; }
}
