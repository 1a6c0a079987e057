using System.Diagnostics;

namespace GarriRio.Tests;

/// <summary>Runs the built Agent as a user runs it: `dotnet GarriRio.dll …`, with standard input.</summary>
internal static class AgentProcess
{
    /// <summary>The Agent in its own build output (tests/GarriRio.Tests/bin/CONFIG/net10.0 → 001_GarriRio/src/bin/CONFIG/net10.0),
    /// so it runs with its own dependencies rather than the test project's.</summary>
    public static readonly string AgentDll = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory,
        "../../../../../001_GarriRio/src/bin", new DirectoryInfo(AppContext.BaseDirectory).Parent!.Name, "net10.0/GarriRio.dll"));

    public static (int Exit, string Out, string Err) Run(string? stdin, params string[] args) => RunWith(null, stdin, args);

    /// <summary>As <see cref="Run"/>, with extra environment variables (e.g. <c>Connector__Tidal__BaseUrl</c>).</summary>
    public static (int Exit, string Out, string Err) RunWith(IReadOnlyDictionary<string, string>? env, string? stdin, params string[] args)
    {
        using var p = Process.Start(StartInfo(env, args))!;
        if (stdin is not null) p.StandardInput.Write(stdin);
        p.StandardInput.Close();
        var err = p.StandardError.ReadToEndAsync();
        var output = p.StandardOutput.ReadToEnd();
        if (!p.WaitForExit(60_000)) { p.Kill(true); throw new TimeoutException("GarriRio did not exit."); }
        return (p.ExitCode, output, err.Result);
    }

    /// <summary>Starts the Agent without waiting for it (e.g. the service host, with no arguments).
    /// Disposing it kills the Agent.</summary>
    public static Running Start(IReadOnlyDictionary<string, string>? env, params string[] args) => new(Process.Start(StartInfo(env, args))!);

    /// <summary>A started Agent: its output is collected (so it never blocks) and it is killed on dispose.</summary>
    public sealed class Running : IDisposable
    {
        private readonly Process _p;
        private readonly System.Collections.Concurrent.ConcurrentQueue<string> _lines = new();

        public Running(Process p)
        {
            _p = p;
            p.StandardInput.Close();
            p.OutputDataReceived += (_, e) => { if (e.Data is not null) _lines.Enqueue(e.Data); };
            p.ErrorDataReceived += (_, e) => { if (e.Data is not null) _lines.Enqueue(e.Data); };
            p.BeginOutputReadLine();
            p.BeginErrorReadLine();
        }

        /// <summary>What the Agent has written so far.</summary>
        public string Output => string.Join("\n", _lines);

        public void Dispose()
        {
            if (!_p.HasExited) _p.Kill(true);
            _p.WaitForExit(10_000);
            _p.Dispose();
        }
    }

    private static ProcessStartInfo StartInfo(IReadOnlyDictionary<string, string>? env, string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(AgentDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        return psi;
    }
}
