/*
 * Maps a JSON object holding a truncated flag and a list of jobs.
 */
using System.Text.Json.Serialization;
using System.Collections.Generic;

namespace GarriRio.Cloud;

public sealed record TidalInventoryDto
{
    [JsonPropertyName("truncated")]
    public bool Truncated { get; init; }

    /// <summary>
    /// A missing "jobs" key leaves this empty list in place rather than null.
    /// </summary>
    [JsonPropertyName("jobs")]
    public List<TidalJobDto> Jobs { get; init; } = [];
}
