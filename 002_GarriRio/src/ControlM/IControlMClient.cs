
namespace GarriRio.ControlM;

/// <summary>
/// Result of a job action. <see cref="Detail"/> is informational text from the
/// server; callers should never treat it as a success signal (see
/// <see cref="ControlMActionOutcome"/>).
/// </summary>
public sealed record ControlMActionResult
{
    public required ControlMVerb Verb { get; init; }
    public required ControlMActionOutcome Outcome { get; init; }
    public string? Detail { get; init; }

    /// <summary>Status of the same job after the action.</summary>
    public ControlMJobStatus? After { get; init; }

    /// <summary>
    /// Only a Confirmed outcome counts as success. A non-null Detail or After has no effect on
    /// this.
    /// </summary>
    public bool Success => Outcome == ControlMActionOutcome.Confirmed;
}

/// <summary>Result of a connectivity probe.</summary>
public sealed record ControlMProbeResult
{
    /// <summary>
    /// Each flag defaults to false, so a probe that sets nothing reads as unreachable.
    /// </summary>
    public bool Reachable { get; init; }
    public bool Authenticated { get; init; }
    public bool UsageServiceAvailable { get; init; }
    public IReadOnlyList<ControlMServerInfo> Servers { get; init; } = Array.Empty<ControlMServerInfo>();
    public string? Detail { get; init; }

    /// <summary>The first listed server's version, when the probe got that far.</summary>
    public string? Version { get; init; }

    public ControlMProbeResult() { }

    /// <summary>Reads the flags off the probe's outcome: Connected is reachable and signed in,
    /// AuthFailed and Failed reached the server, Unreachable did not.</summary>
    public ControlMProbeResult(ControlMProbeOutcome outcome, string? version,
        IReadOnlyList<ControlMServerInfo>? servers, string? detail)
    {
        Reachable = outcome != ControlMProbeOutcome.Unreachable;
        Authenticated = outcome == ControlMProbeOutcome.Connected;
        Version = version;
        Servers = servers ?? Array.Empty<ControlMServerInfo>();
        Detail = detail;
    }
}

/// <summary>How far a connectivity probe got.</summary>
public enum ControlMProbeOutcome
{
    Connected,
    AuthFailed,
    Unreachable,
    Failed,
}

/// <summary>
/// Positional record, so two entries with equal Name, State and Version compare equal.
/// </summary>
public sealed record ControlMServerInfo(string Name, string State, string Version);
