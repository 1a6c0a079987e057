/*
 * Resolves a job path to its info, and submits a job with an optional note and ordered parameters,
 * a list that allows a name to repeat.
 */
namespace GarriRio.Scheduler;

/// <summary>
/// Submits ad-hoc SOLSANEX jobs/workflows.
/// </summary>
public interface ISolsanexJobSubmitter
{
    Task<SolsanexJobInfo> ResolveJobAsync(string jobPath, CancellationToken ct);
    Task<SolsanexSubmitResult> SubmitJobAsync(
        string jobPath,
        IReadOnlyList<KeyValuePair<string, string>> parameters,
        string? note,
        CancellationToken ct);
}
