using System.ComponentModel;
using System.Diagnostics;
using System.Text;
using GarriRio.Configuration;
using Microsoft.Extensions.Options;

namespace GarriRio.Scripts;

/// <summary>
/// Runs the scripts in <see cref="ScriptsOptions.Folder"/> by their exact names, as <see cref="ScriptRules"/> allows
/// and starts them: at most <see cref="ScriptsOptions.MaxConcurrent"/> at a time, each stopped after
/// <see cref="ScriptsOptions.TimeoutSeconds"/>.
/// </summary>
public sealed class ScriptRunner : IScriptRunner
{
    private readonly ScriptsOptions _options;
    private readonly ILogger<ScriptRunner> _log;
    private readonly SemaphoreSlim _slots;

    public ScriptRunner(IOptions<ConnectorConfig> cfg, ILogger<ScriptRunner> log)
    {
        _options = cfg.Value.Scripts;
        _log = log;
        _slots = new SemaphoreSlim(_options.MaxConcurrent);
    }

    public (string Directory, bool Exists, IReadOnlyList<ScriptFile> Scripts) List()
    {
        var folder = ScriptRules.FolderPath(_options);
        if (!Directory.Exists(folder))
            return (folder, false, []);

        // Only the files a run would accept, so the cloud offers nothing the Agent then refuses.
        var scripts = new DirectoryInfo(folder).EnumerateFiles()
            .Where(f => ScriptRules.NameError(f.Name) is null)
            .OrderBy(f => f.Name, StringComparer.Ordinal)
            .Select(f => new ScriptFile(f.Name, f.Length, new DateTimeOffset(f.LastWriteTimeUtc, TimeSpan.Zero)))
            .ToList();
        return (folder, true, scripts);
    }

    public async Task<ScriptRunResult> RunAsync(string name, IReadOnlyList<string> args, CancellationToken ct)
    {
        if (ScriptRules.NameError(name) is { } nameError)
            return Refused(nameError);
        var script = name.Trim();
        for (var i = 0; i < args.Count; i++)
        {
            if (ScriptRules.ArgumentError(script, args[i]) is { } why)
                return Refused($"Argument {i + 1} {why}.");
        }

        var folder = ScriptRules.FolderPath(_options);
        if (!Directory.Exists(folder))
            return Refused($"Scripts are not enabled on this server. An administrator creates {folder} and puts the scripts there.");
        var fullPath = ScriptRules.ResolveInFolder(folder, script);
        if (fullPath is null)
            return Refused($"\"{script}\" is not a plain file name.");
        if (!File.Exists(fullPath))
            return Refused($"There is no script \"{script}\" in {folder}. Script names are matched exactly.");

        // A run over the limit is refused at once rather than queued behind the others.
        if (!_slots.Wait(0))
            return Refused($"{_options.MaxConcurrent} script(s) are already running on this server; try again when one has finished.");
        try
        {
            return await RunProcessAsync(script, ScriptRules.StartInfo(fullPath, args, folder), ct);
        }
        finally
        {
            _slots.Release();
        }
    }

    private async Task<ScriptRunResult> RunProcessAsync(string script, ProcessStartInfo psi, CancellationToken ct)
    {
        // Standard output and error go into one buffer in the order they arrive.
        var output = new StringBuilder();
        void Append(object _, DataReceivedEventArgs e)
        {
            if (e.Data is null) return;
            lock (output) output.Append(e.Data).Append('\n');
        }
        string Captured()
        {
            lock (output) return ScriptRules.Tail(output.ToString());
        }

        using var p = new Process { StartInfo = psi };
        p.OutputDataReceived += Append;
        p.ErrorDataReceived += Append;
        try
        {
            p.Start();
        }
        catch (Win32Exception ex)
        {
            return Refused($"Could not start {script}: {ex.Message}");
        }
        p.BeginOutputReadLine();
        p.BeginErrorReadLine();
        _log.LogInformation("Started script {Script} (process {Pid}).", script, p.Id);

        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(TimeSpan.FromSeconds(_options.TimeoutSeconds));
        try
        {
            await p.WaitForExitAsync(timeout.Token);
        }
        catch (OperationCanceledException)
        {
            // Kills the whole tree so nothing the script started outlives it; a failed kill is
            // ignored so the timeout still gets reported.
            try { p.Kill(entireProcessTree: true); } catch { }
            ct.ThrowIfCancellationRequested();
            _log.LogWarning("Script {Script} ran longer than {Seconds}s and was stopped.", script, _options.TimeoutSeconds);
            return new ScriptRunResult(false, null, Captured(),
                $"{script} did not finish within {_options.TimeoutSeconds} seconds and was stopped.");
        }

        var exit = p.ExitCode;
        _log.LogInformation("Script {Script} exited with code {ExitCode}.", script, exit);
        return new ScriptRunResult(exit == 0, exit, Captured(),
            exit == 0 ? $"{script} finished (exit code 0)." : $"{script} failed with exit code {exit}.");
    }

    private static ScriptRunResult Refused(string message) => new(false, null, "", message);
}
