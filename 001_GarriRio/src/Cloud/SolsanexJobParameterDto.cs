/*
 * Describes one job parameter as JSON; Name defaults to an empty string, Required reads false when
 * omitted, and Length stays null unless the payload gives a number.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

public sealed record SolsanexJobParameterDto
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("dataType")]
    public string? DataType { get; init; }

    [JsonPropertyName("required")]
    public bool Required { get; init; }

    [JsonPropertyName("length")]
    public int? Length { get; init; }

    [JsonPropertyName("helpText")]
    public string? HelpText { get; init; }

    [JsonPropertyName("defaultValue")]
    public string? DefaultValue { get; init; }
}
