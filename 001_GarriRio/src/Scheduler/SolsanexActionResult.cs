namespace GarriRio.Scheduler;

/// <summary>The outcome of a lifecycle action. UserMessage is the connector's own wording;
/// HttpStatus is kept for diagnostics.</summary>
public sealed record SolsanexActionResult(bool Success, string UserMessage,
    string? NewStatus, SolsanexApiFlavor Flavor, int? HttpStatus)
{
    /// <summary>
    /// HttpStatus stays null because no HTTP request was made.
    /// </summary>
    public static SolsanexActionResult NotAvailable(string why, SolsanexApiFlavor flavor)
        => new(false, why, null, flavor, null);
}
