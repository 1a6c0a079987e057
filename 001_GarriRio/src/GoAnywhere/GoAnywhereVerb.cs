namespace GarriRio.GoAnywhere;

/// <summary>
/// The GoAnywhere actions the connector executes.
/// </summary>
public enum GoAnywhereVerb
{
    /// <summary>Re-run a completed job as a new one.</summary>
    Rerun,

    /// <summary>Cancel a QUEUED or RUNNING job.</summary>
    Cancel,

    /// <summary>Pause a QUEUED or RUNNING job.</summary>
    Pause,

    /// <summary>Resume a PAUSED job.</summary>
    Resume
}
