/*
 * Defines JSON-mapped records describing the outcome of one action. The report always carries an
 * id, a success flag and a completion time, with optional detail, inventory, job, script, tree,
 * entry-state and Grafana payloads nested as further records. Each property's wire name comes from
 * its JsonPropertyName attribute, so renaming a C# property keeps the JSON stable, while editing
 * an attribute string changes the format.
 */
using System.Text.Json.Serialization;

namespace GarriRio.Cloud;

/// <summary>
/// ActionId, Success and CompletedAtUtc are required, so object initializers must set them, and
/// System.Text.Json rejects input that lacks them; every other member stays null when not given.
/// </summary>
public sealed record ActionResultReport
{
    [JsonPropertyName("actionId")]
    public required string ActionId { get; init; }

    [JsonPropertyName("success")]
    public required bool Success { get; init; }

    [JsonPropertyName("detail")]
    public string? Detail { get; init; }

    [JsonPropertyName("newStatus")]
    public string? NewStatus { get; init; }

    [JsonPropertyName("adapter")]
    public string? Adapter { get; init; }

    [JsonPropertyName("completedAtUtc")]
    public required DateTimeOffset CompletedAtUtc { get; init; }

    [JsonPropertyName("context")]
    public JobContextDto? Context { get; init; }

    [JsonPropertyName("inventory")]
    public List<ServiceStatusDto>? Inventory { get; init; }

    [JsonPropertyName("controlMInventory")]
    public ControlMInventoryDto? ControlMInventory { get; init; }

    [JsonPropertyName("goAnywhereInventory")]
    public GoAnywhereInventoryDto? GoAnywhereInventory { get; init; }

    [JsonPropertyName("tidalInventory")]
    public TidalInventoryDto? TidalInventory { get; init; }

    [JsonPropertyName("log")]
    public string? Log { get; init; }

    [JsonPropertyName("job")]
    public SolsanexJobDto? Job { get; init; }

    [JsonPropertyName("submit")]
    public SolsanexSubmitDto? Submit { get; init; }

    [JsonPropertyName("script")]
    public ScriptRunDto? Script { get; init; }

    [JsonPropertyName("solsanexTree")]
    public SolsanexTreeDto? SolsanexTree { get; init; }

    [JsonPropertyName("entryState")]
    public SolsanexEntryStateDto? EntryState { get; init; }

    [JsonPropertyName("grafana")]
    public GrafanaResultDto? Grafana { get; init; }

    [JsonPropertyName("scriptsFolder")]
    public string? ScriptsFolder { get; init; }

    [JsonPropertyName("scripts")]
    public List<ScriptFileDto>? Scripts { get; init; }
}

public sealed record SolsanexTreeDto
{
    [JsonPropertyName("source")]
    public required string Source { get; init; }

    /// <summary>
    /// Folders and Jobs start as empty lists, so a tree built without them serializes as [] rather
    /// than null.
    /// </summary>
    [JsonPropertyName("folders")]
    public List<string> Folders { get; init; } = new();

    [JsonPropertyName("jobs")]
    public List<string> Jobs { get; init; } = new();

    [JsonPropertyName("truncated")]
    public bool Truncated { get; init; }
}

public sealed record ScriptRunDto
{
    /// <summary>
    /// Nullable, so a missing exit code stays distinct from an exit code of 0.
    /// </summary>
    [JsonPropertyName("exitCode")]
    public int? ExitCode { get; init; }

    [JsonPropertyName("output")]
    public required string Output { get; init; }
}

public sealed record ScriptFileDto
{
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";

    [JsonPropertyName("sizeBytes")]
    public long SizeBytes { get; init; }

    /// <summary>
    /// Left unset, this is default(DateTimeOffset), not the current time.
    /// </summary>
    [JsonPropertyName("modifiedUtc")]
    public DateTimeOffset ModifiedUtc { get; init; }
}
