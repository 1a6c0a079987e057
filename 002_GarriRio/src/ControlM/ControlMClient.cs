/*
 * Records carry Control-M server task counts and job inventory results, and ActionConfirmation
 * compares a job's status before and after an action to decide whether a verb took effect.
 */
namespace GarriRio.ControlM;
 
public sealed record ControlMServerUsage(string Server, long Tasks);
 
public sealed record ControlMInventoryJob(
    string Server,
    string Folder,
    string JobName,
    string Application,
    string SubApplication);
 
public sealed record ControlMInventoryResult
{
    /// <summary>
    /// Source defaults to "definitions", though an initializer can override it.
    /// </summary>
    public ControlMInventoryResult() => Source = "definitions";
 
    public string Source { get; init; }
    public bool Truncated { get; init; }
    /// <summary>
    /// Jobs starts as an empty array rather than null.
    /// </summary>
    public IReadOnlyList<ControlMInventoryJob> Jobs { get; init; } = Array.Empty<ControlMInventoryJob>();
}
 
public static class ActionConfirmation
{
    /// <summary>
    /// Has the requested verb actually taken effect? Judged from the job status
    /// observed before and after the action.
    /// </summary>
    public static bool IsConfirmed(ControlMVerb verb, ControlMJobStatus? before, ControlMJobStatus? after)
    {
        // With no status observed after the action, no verb can be confirmed.
        if (after is null)
        {
            return false;
        }
 
        // A rerun is confirmed when the run number grew (3 to 4), or whenever the job is not
        // ended-not-OK, even with no prior status; unknown verbs give false.
        return verb switch
        {
            ControlMVerb.Rerun => (before is not null && after.RunNumber > before.RunNumber)
                || !after.EndedNotOk,
            ControlMVerb.SetToOk => string.Equals(after.Status, "Ended OK", StringComparison.OrdinalIgnoreCase),
            ControlMVerb.Hold => after.Held,
            ControlMVerb.Free => !after.Held,
            ControlMVerb.Kill => !string.Equals(after.Status, "Executing", StringComparison.OrdinalIgnoreCase),
            _ => false
        };
    }
}
