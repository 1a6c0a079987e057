namespace GarriRio.GoAnywhere;

/// <summary>
/// Confirmation checks for GoAnywhere actions.
/// </summary>
public static class GoAnywhereConfirmation
{
    /// <returns>true when <paramref name="after"/> confirms the action.</returns>
    public static bool IsConfirmed(GoAnywhereVerb verb, string? after) => verb switch
    {
        GoAnywhereVerb.Cancel => after == "C",
        GoAnywhereVerb.Pause => after == "P",
        GoAnywhereVerb.Resume => after != null && after != "P",
        _ => false,
    };
}
