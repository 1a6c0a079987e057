namespace GarriRio.GoAnywhere;

/// <summary>
/// GoAnywhere's single-letter job statuses. These are the letters a job's status attribute carries.
/// </summary>
public static class GoAnywhereStatuses
{
    /// <summary>
    /// Active, Paused and Queued are not terminal, so IsFinished returns false for them.
    /// </summary>
    public const string Active = "A";

    /// <summary>Canceled. Terminal.</summary>
    public const string Canceled = "C";

    /// <summary>
    /// Failed counts as terminal alongside Canceled and Successful.
    /// </summary>
    public const string Failed = "F";
    public const string Paused = "P";
    public const string Queued = "Q";

    /// <summary>Completed successfully. Terminal.</summary>
    public const string Successful = "S";

    /// <summary>
    /// Whether a job has reached a terminal state.
    /// </summary>
    public static bool IsFinished(string s)
        => s is Canceled or Failed or Successful;
}
