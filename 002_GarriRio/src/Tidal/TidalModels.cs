namespace GarriRio.Tidal;

/// <summary>Reachability and authentication view of the Tidal master interface.</summary>
public sealed record TidalProbeResult
{
    /// <summary>Any HTTP response arrived from the probed interface.</summary>
    public bool Reachable { get; init; }

    /// <summary>True when the request was accepted as authenticated.</summary>
    public bool Authenticated { get; init; }

    /// <summary>The API path that was probed.</summary>
    public string ApiPath { get; init; }

    /// <summary>The master connection's StatusCount when reported; zero when unreported.</summary>
    public int StatusCount { get; init; }

    /// <summary>The master's own MasterConnected value, null when it was not reported.</summary>
    public bool? MasterConnected { get; init; }

    /// <summary>Short human-readable explanation of the reading.</summary>
    public string Detail { get; init; }

    /// <summary>A probe that signed in (<paramref name="ok"/>) and read the job-run status names, or did not.</summary>
    public TidalProbeResult(bool ok, IReadOnlyDictionary<int, string>? statusNames, string detail)
    {
        Reachable = ok;
        Authenticated = ok;
        StatusCount = statusNames?.Count ?? 0;
        Detail = detail;
    }
}

/// <summary>Outcome of an action exercised against the master.</summary>
public sealed record TidalActionResult
{
    /// <summary>Which TIDAL slot the action exercised.</summary>
    public required TidalVerb Verb { get; init; }

    /// <summary>How the write resolved.</summary>
    public required TidalActionOutcome Outcome { get; init; }
    /// <summary>Short human-readable explanation (the transport failure when the write did not land).</summary>
    public string? Detail { get; init; }
    /// <summary>The job status read back after the write, when the read-back ran.</summary>
    public string? StatusAfter { get; init; }
    /// <summary>The master's rerun count read back after the write, when the read-back ran.</summary>
    public int? RerunsAfter { get; init; }

    /// <summary>True when the write landed and the read-back proved it.</summary>
    public bool Success => Outcome == TidalActionOutcome.Confirmed;
}

/// <summary>A job or group entry of the job tree, as the master reports it.</summary>
public sealed record TidalJob
{
    /// <summary>Path of the entry in the job tree.</summary>
    public required string Path { get; init; }

    /// <summary>The master's display name for the entry.</summary>
    public string Name { get; init; } = "";

    /// <summary>True for a group, false for a job.</summary>
    public bool IsGroup { get; init; }

    /// <summary>False when the entry is paused.</summary>
    public bool Active { get; init; } = true;
}

/// <summary>The job tree as the master reports it, parsed in arrival order.</summary>
public sealed record TidalInventory
{
    /// <summary>Jobs and groups in the order the master sent them.</summary>
    public IReadOnlyList<TidalJob> Jobs { get; init; } = [];

    /// <summary>True when the master reported the tree was too big for one envelope and the list is a prefix.</summary>
    public bool Truncated { get; init; }
}

/// <summary>Outcome of a run-log retrieval against the master.</summary>
/// <param name="Success">True when the master returned the job's history.</param>
/// <param name="Text">The log body (may be empty when there is no history).</param>
/// <param name="Detail">Short human-readable explanation of the outcome.</param>
/// <param name="Length">Characters of the full log; zero unless <see cref="Truncated"/>.</param>
/// <param name="Truncated">True when the body hit the read cap and <paramref name="Length"/> holds the real size.</param>
public sealed record TidalLogResult(bool Success, string Text, string Detail, int Length = 0, bool Truncated = false);
