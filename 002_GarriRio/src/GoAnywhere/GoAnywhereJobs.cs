namespace GarriRio.GoAnywhere;

using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;

/// <summary>
/// A job as GoAnywhere reports it. <c>jobNumber</c> is the per-execution identity the connector
/// stamps as the J.A.M.S. <c>%jid</c>.
/// </summary>
public sealed record GoAnywhereJob
{
    /// <summary>
    /// Required, so every job carries the number used as its identity; the other fields default to
    /// empty rather than null.
    /// </summary>
    public required long JobNumber { get; init; }
    public string Status { get; init; } = "";
    public string Project { get; init; } = "";
    public string UserName { get; init; } = "";
    /// <summary>
    /// Kept as the server's text, with no parsing into a date here.
    /// </summary>
    public string EndTime { get; init; } = "";
}

/// <summary>
/// One job's detail: its project, submission message, and submission overrides.
/// </summary>
public sealed record GoAnywhereJobDetail
{
    public string ProjectPath { get; init; } = "";
    public string Message { get; init; } = "";
    public string SubmittedBy { get; init; } = "";
    public string SubmittedFrom { get; init; } = "";
    /// <summary>
    /// Defaults to an empty map, so readers can enumerate without a null check.
    /// </summary>
    public IReadOnlyDictionary<string, string> Overrides { get; init; } = new Dictionary<string, string>();
}

/// <summary>
/// The jobs a submission left short of its wait condition.
/// </summary>
public sealed record GoAnywhereUnresolvedJobs
{
    /// <summary>
    /// Empty when no job was left short of the wait condition.
    /// </summary>
    public IReadOnlyList<GoAnywhereJob> Jobs { get; init; } = [];
}

/// <summary>
/// A job's status code and message.
/// </summary>
public sealed record GoAnywhereJobStatus(string Code, string Message);

/// <summary>A service's status.</summary>
public sealed record GoAnywhereService(string Service, string Status, int ActiveSessions);

/// <summary>
/// A certificate GoAnywhere reports as due to expire, with the server's own fields for it.
/// </summary>
public sealed record GoAnywhereExpiringCertificate(IReadOnlyDictionary<string, string> Fields);

/// <summary>
/// The outcome of probing a GoAnywhere server.
/// </summary>
public sealed record GoAnywhereProbeResult
{
    /// <summary>
    /// Reachable and Authenticated default to false, so an unset probe reads as failed; the text
    /// fields stay null when not reported.
    /// </summary>
    public bool Reachable { get; init; }
    public bool Authenticated { get; init; }
    public string? Version { get; init; }
    public string? Product { get; init; }
    public string? ServerUtcOffset { get; init; }
    public string? Detail { get; init; }
}
