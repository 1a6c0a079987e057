namespace GarriRio.GoAnywhere;

/// <summary>
/// Outcome of an operator action (<c>runProject</c>, <c>pauseJob</c>, <c>restartJob</c>,
/// <c>deleteProject</c>): issued, then reconciled against the UI by re-snapshotting
/// <c>jobHistory.xml</c> within a timeout.
/// <para>
/// Two outcomes are first-class and deliberately not failures: the agent exists on disk but
/// is not visible in the UI, and the agent ran but the submitted job was not confirmed within
/// the timeout — in both cases the caller knows exactly what is known, and what is not.
/// </para>
/// </summary>
public sealed record GoAnywhereActionResult
{
    /// <summary>The verb that was attempted.</summary>
    public required GoAnywhereVerb Verb { get; init; }

    /// <summary>How the action ended.</summary>
    public required GoAnywhereActionOutcome Outcome { get; init; }

    /// <summary>Human-readable explanation of the outcome.</summary>
    public string? Detail { get; init; }

    /// <summary>
    /// The confirmed submitted job number, when one was correlated (runProject only, and only
    /// when <see cref="Outcome"/> is <see cref="GoAnywhereActionOutcome.Confirmed"/>).
    /// </summary>
    public long? NewJobNumber { get; init; }

    /// <summary>
    /// The project's status after the action was confirmed (pauseJob / restartJob), when the re-snapshot observed it.
    /// </summary>
    public string? StatusAfter { get; init; }

    /// <summary>True only for a confirmed action.</summary>
    public bool Success => Outcome == GoAnywhereActionOutcome.Confirmed;
}
