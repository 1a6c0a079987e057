namespace GarriRio.Tidal;

/// <summary>
/// Proves a mutation committed, from observed rundetails state rather than an acknowledgement code.
/// Lives in the Host: it is a decision about connector-owned rules (what "confirmed" means per verb)
/// applied to data the J.A.M.S. core has already read.
/// </summary>
public static class TidalConfirmation
{
    /// <summary>
    /// Returns true only when the observed after-state proves the verb took effect; any verb not
    /// listed falls through to false.
    /// </summary>
    public static bool IsConfirmed(TidalVerb verb, TidalJobRun before, TidalJobRun? after)
    {
        // A missing after-read means nothing was observed, so the mutation stays unconfirmed.
        if (after is null)
        {
            return false;
        }

        return verb switch
        {
            // Re-running sends the catalogue job again: the reruns counter advances, or the job's run
            // state changes.
            TidalVerb.Rerun => after.Reruns > before.Reruns || !TidalStatuses.Same(after.StatusName, before.StatusName),

            // "Set to Completed" is confirmed once the run reports the completed-normally status.
            TidalVerb.SetCompleted => TidalStatuses.Same(after.StatusName, "Completed Normally"),

            _ => false,
        };
    }
}
