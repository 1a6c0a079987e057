namespace GarriRio.ControlM;

/// <summary>
/// A Control-M job reference: the server the job runs on and its order id.
/// The cloud's <c>TargetId</c> is encoded as "{Server}:{OrderId}".
/// </summary>
public readonly record struct ControlMJobId(string Server, string OrderId)
{
    /// <summary>
    /// This gives back the "{Server}:{OrderId}" form TryParse reads, so a parsed id prints back as
    /// the same text whenever the order id has no colon.
    /// </summary>
    public override string ToString() => $"{Server}:{OrderId}";

    /// <summary>Splits a cloud target id on its last colon. False if either half is empty.</summary>
    public static bool TryParse(string? raw, out ControlMJobId id)
    {
        // The out value must be set on every path; callers must ignore default when the method
        // returns false.
        id = default;
        if (string.IsNullOrWhiteSpace(raw))
        {
            return false;
        }

        // Splitting on the last colon keeps any colons inside the server name, so "a:b:42" gives
        // server "a:b" and order id "42".
        var split = raw.LastIndexOf(':');
        // A colon at index 0 leaves an empty server, and one at the end leaves an empty order id;
        // either fails, and so does input with no colon, where the index is -1.
        if (split <= 0 || split == raw.Length - 1)
        {
            return false;
        }

        id = new ControlMJobId(raw[..split], raw[(split + 1)..]);
        return true;
    }
}

/// <summary>
/// A Control-M job's display fields.
/// </summary>
public sealed record ControlMJobStatus
{
    public required ControlMJobId Id { get; init; }
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public string? Application { get; init; }
    public string? SubApplication { get; init; }
    public string? Host { get; init; }
    public string? Description { get; init; }

    /// <summary>
    /// Control-M's status text, e.g. "Ended Not OK".
    /// </summary>
    public string Status { get; init; } = "";

    /// <summary>The run number. 0 if not reported.</summary>
    public int RunNumber { get; init; }

    public bool Held { get; init; }
    public bool Deleted { get; init; }

    /// <summary>The start time as Control-M reports it; null if not reported.</summary>
    public string? StartTime { get; init; }

    /// <summary>The end time as Control-M reports it; null if not reported.</summary>
    public string? EndTime { get; init; }

    public string? OrderDate { get; init; }

    /// <summary>
    /// This matches only the exact text "Ended Not OK" and ignores case, so any other wording or
    /// added spacing is not counted.
    /// </summary>
    public bool EndedNotOk => string.Equals(Status, "Ended Not OK", StringComparison.OrdinalIgnoreCase);
}

/// <summary>A list of failed Control-M jobs.</summary>
public sealed record ControlMFailedJobs
{
    /// <summary>The failed jobs returned by Control-M.</summary>
    public IReadOnlyList<ControlMJobStatus> Jobs { get; init; } = [];

    /// <summary>True if Control-M capped the list.</summary>
    public bool Truncated { get; init; }

    /// <summary>The total number of jobs Control-M matched, if it reported one.</summary>
    public int? Total { get; init; }
}

/// <summary>The outcome of a Control-M action plus, where known, the job's state after it.</summary>
public sealed record ControlMActionResult
{
    public required ControlMVerb Verb { get; init; }
    public required ControlMActionOutcome Outcome { get; init; }
    public string? Detail { get; init; }

    /// <summary>The job's display fields after the action, if known.</summary>
    public ControlMJobStatus? After { get; init; }

    /// <summary>
    /// Only a Confirmed outcome counts as success; every other outcome value reads as a failure.
    /// </summary>
    public bool Success => Outcome == ControlMActionOutcome.Confirmed;
}

/// <summary>The diagnostic endpoint's report. Reachable and Authenticated are reported separately.</summary>
public sealed record ControlMProbeResult
{
    /// <summary>Whether Control-M answered.</summary>
    public bool Reachable { get; init; }

    /// <summary>Whether a login succeeded.</summary>
    public bool Authenticated { get; init; }

    /// <summary>True if the usage service is available.</summary>
    public bool UsageServiceAvailable { get; init; }

    /// <summary>The Control-M servers the account can see.</summary>
    public IReadOnlyList<ControlMServerInfo> Servers { get; init; } = [];

    /// <summary>Why, in plain words.</summary>
    public string Detail { get; init; } = "";
}
