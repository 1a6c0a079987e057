namespace GarriRio.ControlM;

/// <summary>
/// Control-M usage probe result.
/// </summary>
public sealed record ControlMUsage
{
    public required ControlMUsageState State { get; init; }
    /// <summary>
    /// Defaults to an empty list, which is possible alongside any State, including Unknown.
    /// </summary>
    public IReadOnlyList<ControlMServerUsage> Servers { get; init; } = Array.Empty<ControlMServerUsage>();

    /// <summary>
    /// The raw response snippet returned alongside the state.
    /// </summary>
    public string? RawSnippet { get; init; }
}
