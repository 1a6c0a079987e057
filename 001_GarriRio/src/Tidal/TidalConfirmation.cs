using GarriRio.Tidal;

namespace GarriRio.Tidal;

/// <summary>
/// How a Tidal answer is judged, kept apart from the HTTP call so it can be
/// tested without a Client Manager.
/// </summary>
public static class TidalConfirmation
{
    /// <summary>
    /// A null after means the run could not be read back, which never counts as confirmed, whatever
    /// the verb.
    /// </summary>
    public static bool IsConfirmed(TidalVerb verb, TidalJobRun before, TidalJobRun? after)
    {
        if (after is null)
        {
            return false;
        }

        // Any verb not listed here is never confirmed, so a new verb stays unconfirmed until it
        // gets its own rule.
        return verb switch
        {
            // Tidal now shows either a higher rerun count or a different status.
            TidalVerb.Rerun =>
                after.Reruns > before.Reruns ||
                !TidalStatuses.Same(after.StatusName, before.StatusName),

            // Confirmed only once Tidal reports the run as Completed Normally.
            TidalVerb.SetCompleted => TidalStatuses.Same(after.StatusName, "Completed Normally"),

            _ => false,
        };
    }
}
