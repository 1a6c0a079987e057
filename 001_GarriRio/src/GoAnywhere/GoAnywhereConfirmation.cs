namespace GarriRio.GoAnywhere;

/// <summary>
/// Decides from the status GoAnywhere reports afterwards whether a verb took effect. Cancel is
/// confirmed by "C" and pause by "P". Resume is confirmed by any known status other than "P".
/// </summary>
public static class GoAnywhereConfirmation
{
    /// <summary>
    /// A null status means it could not be read, so nothing is confirmed; unknown verbs are never
    /// confirmed.
    /// </summary>
    public static bool IsConfirmed(GoAnywhereVerb verb, string? after) => verb switch
    {
        GoAnywhereVerb.Cancel => after == "C",
        GoAnywhereVerb.Pause => after == "P",
        GoAnywhereVerb.Resume => after is not null && after != "P",
        _ => false,
    };
}
