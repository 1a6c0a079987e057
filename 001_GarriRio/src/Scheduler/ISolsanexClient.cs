namespace GarriRio.Scheduler;

/// <summary>
/// A scheduler API surface. Legacy and keyed implement the same verbs against
/// different URLs and argument shapes; the caller never sees the difference.
/// </summary>
public interface ISolsanexClient
{
    /// <summary>
    /// Which surface this instance drives; None means neither API accepted the configured
    /// credentials.
    /// </summary>
    SolsanexApiFlavor Flavor { get; }

    /// <summary>Log the API in (if needed) and confirm a request is accepted.</summary>
    Task<bool> ProbeAsync(CancellationToken ct);

    /// <summary>Everything needed to drive one job, in context.</summary>
    Task<SolsanexJobContext> GetContextAsync(string entryId, CancellationToken ct);

    /// <summary>
    /// Run one verb against a job, sequence or workflow.
    /// </summary>
    Task<SolsanexActionResult> ExecuteAsync(
        SolsanexVerb verb,
        SolsanexTargetScope scope,
        string targetId,
        IReadOnlyDictionary<string, string> args,
        CancellationToken ct);
}
