namespace GarriRio.ControlM;

/// <summary>
/// Usage probe outcome. <see cref="Unknown"/> is the explicit "could not read"
/// state.
/// </summary>
public enum ControlMUsageState
{
    Ok,
    Overloaded,
    LicenseExceeded,
    /// <summary>
    /// Unknown has no default meaning, because State is required and must always be set explicitly.
    /// </summary>
    Unknown,
}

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
