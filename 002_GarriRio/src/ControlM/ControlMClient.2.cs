using System.Net.Http.Headers;

namespace GarriRio.ControlM;

/// <summary>
/// Control-M verification results. A transient failure is never confirmation.
/// </summary>
public enum ControlMActionOutcome
{
    /// <summary>The action was confirmed.</summary>
    Confirmed,

    /// <summary>The action was not confirmed; it is never reported as success.</summary>
    NotConfirmed,

    /// <summary>The action was refused.</summary>
    Rejected
}

/// <summary>
/// The actions the connector may apply to a Control-M job.
/// </summary>
public enum ControlMVerb
{
    /// <summary>
    /// Each verb is a separate action; callers choose by name, so reordering the members only
    /// shifts their numeric values.
    /// </summary>
    Rerun,
    SetToOk,
    Hold,
    Free,
    Kill
}

/// <summary>
/// Control-M execution-status vocabulary — the <c>status</c> a job reports.
/// </summary>
public static class ControlMStatuses
{
    /// <summary>
    /// Resolved-OK. <b>Exactly</b> this value — not "ends with OK" (would swallow <c>Ended Not OK</c>).
    /// </summary>
    public const string EndedOk = "Ended OK";

    /// <summary>
    /// Compared as the exact value, like EndedOk, so an "Ended OK" check never matches this one.
    /// </summary>
    public const string EndedNotOk = "Ended Not OK";
    public const string Executing = "Executing";
}
