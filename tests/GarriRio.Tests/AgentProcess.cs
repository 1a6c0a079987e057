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
        using var run = new AgentRun(AgentDll, stdin, null, args);
        var exit = run.WaitForExit();
        return (exit, run.StandardOutput, run.StandardError);
    }
}
