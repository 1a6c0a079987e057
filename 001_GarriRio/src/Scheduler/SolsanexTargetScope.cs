namespace GarriRio.Scheduler;

/// <summary>
/// One job, a whole sequence, or a whole workflow.
/// </summary>
public enum SolsanexTargetScope
{
    /// <summary>
    /// Sequence and Workflow act on every job inside, not just one.
    /// </summary>
    Job,
    Sequence,
    Workflow
}
