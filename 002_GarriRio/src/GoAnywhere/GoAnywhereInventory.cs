namespace GarriRio.GoAnywhere;

/// <summary>
/// A deployed GoAnywhere agent (project). GoAnywhere has no project-listing API on this version;
/// the authoritative inventory is the History &gt; Projects page, falling back to an on-disk scan
/// where that page is paywalled.
/// </summary>
public sealed record GoAnywhereProject
{
    /// <summary>Relative project path, e.g. <c>/Oracle/Sales_Data_Export.prj</c>.</summary>
    public string Path { get; init; } = null!;

    /// <summary>Just the file name, e.g. <c>Sales_Data_Export.prj</c>.</summary>
    public string Name { get; init; } = "";

    /// <summary>
    /// Where this record came from: <c>history</c> (the Projects page), or
    /// <c>on-disk-only</c> for an agent found on the filesystem but not returned by the UI.
    /// </summary>
    public string Source { get; init; } = "history";

    /// <summary>Last known status, when the history page is available.</summary>
    public string? LastStatus { get; init; }

    /// <summary>Last known end time, when the history page is available.</summary>
    public string? LastEndTime { get; init; }
}

/// <summary>Result of an inventory call.</summary>
public sealed record GoAnywhereInventory
{
    /// <summary>The deployed agents found.</summary>
    public IReadOnlyList<GoAnywhereProject> Projects { get; init; } = Array.Empty<GoAnywhereProject>();

    /// <summary>
    /// True when the Projects page was not fully consumed (paywalled, reported as truncated) —
    /// the result should then be taken as partial.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>True when an on-disk scan was consumed to cover the paywalled gap.</summary>
    public bool DiskScanned { get; init; }
}
