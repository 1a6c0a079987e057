namespace GarriRio.Tidal;

/// <summary>
/// TIDAL job run statuses, by name.
///
/// <para>Every comparison is by the normalized name.</para>
/// </summary>
public static class TidalStatuses
{
    // Failure, for alerting.
    public const string CompletedAbnormally = "Completed Abnormally";
    public const string ErrorOccurred = "Error Occurred";
    public const string Aborted = "Aborted";
    public const string Orphaned = "Orphaned";
    public const string Unrecoverable = "Unrecoverable";
    public const string TimedOut = "Timed Out";
    public const string AgentUnavailable = "Agent Unavailable";

    public const string CompletedNormally = "Completed Normally";

    // Some statuses come with "(output pending)" appended,
    // which would otherwise defeat every equality check against the name.
    private const string PendingSuffix = "(output pending)";

    /// <summary>
    /// The statuses that mean a run has finished. A run in a state not on this
    /// list is still running as far as the Agent is concerned.
    /// </summary>
    public static readonly string[] Finished =
    [
        CompletedNormally, CompletedAbnormally, ErrorOccurred, Aborted, Orphaned,
        Unrecoverable, TimedOut, "Cancelled", "Cancelled Normally", "Skipped",
        "Terminated", "Externally Defined",
    ];

    public static string Normalize(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "";
        }

        var n = name.Trim();
        if (n.EndsWith(PendingSuffix, StringComparison.OrdinalIgnoreCase))
        {
            // The space before the suffix is left behind here and removed by the whitespace split
            // below; "Aborted (output pending)" becomes "aborted".
            n = n[..^PendingSuffix.Length];
        }

        // Collapse the padding so equality works, and compare across case.
        return string.Join(' ',
            n.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries)).ToLowerInvariant();
    }

    /// <summary>
    /// True when <paramref name="a"/> and <paramref name="b"/> name the same, non-empty status.
    /// </summary>
    public static bool Same(string? a, string? b) =>
        Normalize(a) == Normalize(b) && Normalize(a).Length > 0;

    public static bool IsFinished(string? name) =>
        Finished.Any(f => Same(f, name));
}

/// <summary>
/// One TIDAL job run, shaped the way a Mission Console caller wants to read it.
/// </summary>
public sealed record TidalJobRun
{
    public required long Id { get; init; }
    public long? JobId { get; init; }
    public string Name { get; init; } = "";
    public string? FullPath { get; init; }
    public string? ParentName { get; init; }
    public string StatusName { get; init; } = "";
    public int? StatusId { get; init; }
    public int Reruns { get; init; }
    public int? ExitCode { get; init; }
    public string? AgentName { get; init; }
    public string? OwnerName { get; init; }
    public bool Critical { get; init; }
    public string? StatusChangeTime { get; init; }

    /// <summary>
    /// The run's production date.
    /// </summary>
    public string? ProductionDate { get; init; }
}

/// <summary>
/// Builds a run's full path, from its own full path when it has one, else from
/// its parent and its short name.
/// </summary>
public static class TidalPaths
{
    /// <summary>A path with one leading slash, or <c>null</c> when it has no segments.</summary>
    public static string? Normalize(string? path)
    {
        if (string.IsNullOrWhiteSpace(path))
        {
            return null;
        }

        // Backslashes count as separators, and empty or blank segments are dropped, so "\\A\\ B
        // //C" becomes "/A/B/C".
        var segments = path.Replace('\\', '/')
            .Split('/', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

        return segments.Length == 0 ? null : "/" + string.Join('/', segments);
    }

    /// <summary>
    /// The path for <paramref name="fullPath"/> when one is given, else one built from the parent and the name.
    ///
    /// <para>A full path wins. A name plus a parent is a reconstruction.</para>
    /// </summary>
    public static string? Of(string? fullPath, string? parentName, string? name)
    {
        // A full path that normalizes to nothing falls through to the parent and name.
        var full = Normalize(fullPath);
        if (full is not null)
        {
            return full;
        }

        if (string.IsNullOrWhiteSpace(name))
        {
            return null;
        }

        var parent = Normalize(parentName);
        // The name is only trimmed, not normalized, so any slash inside it stays in the result;
        // with no parent the name hangs from the root.
        return parent is not null ? parent + "/" + name.Trim() : "/" + name.Trim();
    }
}

/// <summary>
/// The full detail of one run.
/// </summary>
public sealed record TidalRunDetail
{
    public string Message { get; init; } = "";

    /// <summary>
    /// Whether TIDAL still has the output file.
    /// </summary>
    public bool HasOutput { get; init; }
}

/// <summary>
/// What a failure query found, and how.
/// </summary>
public sealed record TidalFailedRuns
{
    public IReadOnlyList<TidalJobRun> Runs { get; init; } = Array.Empty<TidalJobRun>();

    /// <summary>
    /// Which path answered the query.
    /// </summary>
    public string QueryMode { get; init; } = "";
}

/// <summary>What the Agent falls back on when Tidal does not mark its statuses itself.</summary>
internal static class Fallback
{
    /// <summary>The ids of the statuses that mean a run succeeded (Completed Normally).</summary>
    public static IReadOnlyList<int> SucceededStatusIds(IReadOnlyDictionary<int, string> names) =>
        names.Where(kv => TidalStatuses.Same(kv.Value, TidalStatuses.CompletedNormally)).Select(kv => kv.Key).ToList();
}
