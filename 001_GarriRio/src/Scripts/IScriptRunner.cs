namespace GarriRio.Scripts;

/// <summary>
/// Runs one scripts folder's executables, named exactly.
/// </summary>
public interface IScriptRunner
{
    /// <summary>
    /// The configured folder and whether it exists, and the files directly in it.
    /// A missing folder is an answer, not a failure.
    /// </summary>
    (string Directory, bool Exists, IReadOnlyList<ScriptFile> Scripts) List();

    /// <summary>
    /// Starts one script and returns what it printed.
    /// </summary>
    Task<ScriptRunResult> RunAsync(string name, IReadOnlyList<string> args, CancellationToken ct);
}
