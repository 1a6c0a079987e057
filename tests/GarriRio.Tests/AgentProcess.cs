using System.Diagnostics;

namespace GarriRio.Tests;

/// <summary>Runs the built Agent as a user runs it: `dotnet GarriRio.dll …`, with standard input.</summary>
internal static class AgentProcess
{
    /// <summary>The Agent in its own build output (tests/GarriRio.Tests/bin/CONFIG/net10.0 → 001_GarriRio/src/bin/CONFIG/net10.0),
    /// so it runs with its own dependencies rather than the test project's.</summary>
    public static readonly string AgentDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../001_GarriRio/src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/GarriRio.dll"));

    public static (int Exit, string Out, string Err) Run(string? stdin, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(AgentDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        using var p = Process.Start(psi)!;
        if (stdin is not null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException("GarriRio did not exit."); }
        return (p.ExitCode, output, err.Result);
    }

    /// <summary>Starts the Agent in the background with extra environment variables, its output drained into
    /// <see cref="RunningAgent.Output"/>; disposing it kills the Agent.</summary>
    public static RunningAgent Start(IReadOnlyDictionary<string, string> env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
        psi.ArgumentList.Add(AgentDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (name, value) in env) psi.Environment[name] = value;
        return new RunningAgent(Process.Start(psi)!);
    }
}

/// <summary>An Agent started by <see cref="AgentProcess.Start"/>.</summary>
internal sealed class RunningAgent : IDisposable
{
    private readonly Process _process;
    private readonly System.Text.StringBuilder _output = new();

    public RunningAgent(Process process)
    {
        _process = process;
        DataReceivedEventHandler append = (_, e) => { lock (_output) _output.AppendLine(e.Data); };
        process.OutputDataReceived += append;
        process.ErrorDataReceived += append;
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
    }

    public string Output { get { lock (_output) return _output.ToString(); } }

    public void Dispose()
    {
        try { _process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
        _process.WaitForExit(10_000);
        _process.Dispose();
    }
}
