namespace GarriRio.ControlM;

/// <summary>
/// Control-M task statuses used directly for matching.
/// </summary>
public static class ControlMStatuses
{
    /// <summary>
    /// Matched as exact strings, so case and spacing must stay as Control-M reports them.
    /// </summary>
    public const string EndedOk = "Ended OK";
    public const string EndedNotOk = "Ended Not OK";
    public const string Executing = "Executing";
}
