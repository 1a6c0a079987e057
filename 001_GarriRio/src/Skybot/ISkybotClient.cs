namespace GarriRio.Skybot;

/// <summary>
/// Skybot/Scheduler HTTP API client (execute, test, log).
/// </summary>
public interface ISkybotClient
{
    Task<SkybotActionResult> ExecuteAsync(
        SkybotVerb verb,
        string target,
        IReadOnlyDictionary<string, string> args,
        CancellationToken ct);
    Task<SkybotTestResult> TestAsync(CancellationToken ct);
    /// <summary>
    /// The run identifies one execution, so a job's earlier runs are not mixed in.
    /// </summary>
    Task<SkybotLogResult> GetJobLogAsync(string run, CancellationToken ct);
}
