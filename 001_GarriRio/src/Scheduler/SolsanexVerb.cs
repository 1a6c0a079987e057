namespace GarriRio.Scheduler;

/// <summary>
/// The scheduler verbs this connector drives: the rerun actions, plus the status read
/// that backs verification.
/// </summary>
public enum SolsanexVerb
{
    /// <summary>
    /// Every verb but Status mutates the scheduler.
    /// </summary>
    Restart,

    Continue,

    Retry,
    Cancel,
    Hold,
    Release,

    /// <summary>
    /// A read. The one verb here that is not a management action and does not mutate.
    /// </summary>
    Status
}
