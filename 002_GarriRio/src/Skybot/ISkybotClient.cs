namespace GarriRio.Skybot;

/// <summary>
/// The closed set of mutations the connector may apply to Skybot.
/// </summary>
public enum SkybotVerb
{
    /// <summary>
    /// Closed set: ExecuteAsync accepts nothing beyond these verbs.
    /// </summary>
    Restart,
    RunNow,
    End,
    Hold,
    SkipMember
}

/// <summary>
/// Skybot access: actions, a connection test and job logs.
/// </summary>
public interface ISkybotClient
{
    /// <summary>Act on a Skybot object.</summary>
    Task<SkybotActionResult> ExecuteAsync(SkybotVerb verb, string target,
        IReadOnlyDictionary<string, string> args, CancellationToken ct);

    /// <summary>
    /// Checks the connection without applying any verb.
    /// </summary>
    Task<SkybotTestResult> TestAsync(CancellationToken ct);

    /// <summary>
    /// Logs are looked up by run, not by the target used in ExecuteAsync.
    /// </summary>
    Task<SkybotLogResult> GetJobLogAsync(string run, CancellationToken ct);
}
