namespace GarriRio.Tidal;

/// <summary>
/// The two Tidal run actions this connector supports.
/// </summary>
public enum TidalVerb
{
    /// <summary>
    /// POST /jobExecution/rerun. A success response does not by itself prove a replacement
    /// execution was queued, which is why the outcome is verified rather than trusted.
    /// </summary>
    Rerun,

    /// <summary>
    /// Marks the run complete without re-running it, so the work it would have done does not
    /// happen.
    /// </summary>
    SetCompleted
}
