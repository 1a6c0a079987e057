using GarriRio.Health;

namespace GarriRio.Scheduler;

/// <summary>
/// The client used when no SOLSANEX endpoint is configured, so the Agent only monitors Windows services.
/// Probing fails, no job context is returned, and every action answers <c>NotAvailable</c> with an
/// explanation. This keeps <see cref="ISolsanexClient"/> non-nullable for its consumers.
/// </summary>
public sealed class NullSolsanexClient : ISolsanexClient
{
    /// <summary>
    /// Reported so consumers can tell a monitoring-only Agent from one with a live SOLSANEX connection.
    /// </summary>
    public SolsanexApiFlavor Flavor => SolsanexApiFlavor.None;

    private const string Why =
        "This Agent is configured for Windows service monitoring only and has no SOLSANEX connection. Re-run GarriRio Setup and choose a SOLSANEX API option if this server runs SOLSANEX.";

    /// <summary>
    /// Always false, so probing never reports a SOLSANEX connection this client cannot back.
    /// </summary>
    public Task<bool> ProbeAsync(CancellationToken ct) => Task.FromResult(false);

    public Task<SolsanexJobContext?> GetContextAsync(string entryId, CancellationToken ct) =>
        Task.FromResult<SolsanexJobContext?>(null);

    public Task<SolsanexActionResult> ExecuteAsync(SolsanexVerb verb, SolsanexTargetScope scope, string targetId,
        IReadOnlyDictionary<string, string> args, CancellationToken ct)
    {
        // Every verb, scope and target gets the same refusal; nothing is attempted and no argument
        // is read.
        return Task.FromResult(SolsanexActionResult.NotAvailable(Why, SolsanexApiFlavor.None));
    }
}
