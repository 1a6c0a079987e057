namespace GarriRio.Scheduler;

/// <summary>The outcome of one "run this now", with the entry identifiers the scheduler
/// returned and the API flavor that handled it.</summary>
public sealed record SolsanexSubmitResult(bool Success, string Message, long? SolsanexEntry, long? Ron,
    SolsanexApiFlavor Flavor)
{
    /// <summary>
    /// Carries no entry identifiers, so callers must check Success before reading SolsanexEntry or Ron.
    /// </summary>
    public static SolsanexSubmitResult Fail(string why, SolsanexApiFlavor flavor) =>
        new(false, why, null, null, flavor);
}
