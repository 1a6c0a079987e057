using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

/// <summary>
/// One action the cloud has queued for this Agent, as GET /api/connector/actions returns it.
/// Which fields carry meaning depends on <see cref="Kind"/>; the rest stay null.
/// </summary>
public sealed record PendingAction
{
    [JsonPropertyName("actionId")]
    public string ActionId { get; init; } = "";

    [JsonPropertyName("kind")]
    public PendingActionKind Kind { get; init; }

    [JsonPropertyName("verb")]
    public string? Verb { get; init; }

    [JsonPropertyName("targetId")]
    public string? TargetId { get; init; }

    [JsonPropertyName("entryId")]
    public string? EntryId { get; init; }

    /// <summary>Defaults to an empty map, so handlers read it without a null check.</summary>
    [JsonPropertyName("params")]
    public Dictionary<string, string> Params { get; init; } = new();
}
