using System.Diagnostics;
using System.Reflection;
using System.Text;
using Microsoft.AspNetCore.Builder;

namespace GarriRio.Tests;

/// <summary>The Agent started as a user starts it (`dotnet GarriRio.dll …`), left running with its
/// output collected, with extra environment variables; killed on Dispose if still running.</summary>
internal sealed class AgentRun : IDisposable
{
    private readonly Process _process;
    private readonly StringBuilder _output = new(), _stdout = new(), _stderr = new();

    public AgentRun(string agentDll, string? stdin, IReadOnlyDictionary<string, string>? env, params string[] args)
    {
        var psi = new ProcessStartInfo("dotnet")
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        psi.ArgumentList.Add(agentDll);
        foreach (var a in args) psi.ArgumentList.Add(a);
        foreach (var (k, v) in env ?? new Dictionary<string, string>()) psi.Environment[k] = v;
        _process = Process.Start(psi)!;
        _process.OutputDataReceived += (_, e) => { lock (_output) { _output.AppendLine(e.Data); _stdout.AppendLine(e.Data); } };
        _process.ErrorDataReceived += (_, e) => { lock (_output) { _output.AppendLine(e.Data); _stderr.AppendLine(e.Data); } };
        _process.BeginOutputReadLine();
        _process.BeginErrorReadLine();
        if (stdin is not null) _process.StandardInput.Write(stdin);
        _process.StandardInput.Close();
    }

    /// <summary>Standard output and standard error so far, interleaved.</summary>
    public string Output { get { lock (_output) return _output.ToString(); } }

    public string StandardOutput { get { lock (_output) return _stdout.ToString(); } }

    public string StandardError { get { lock (_output) return _stderr.ToString(); } }

    public int WaitForExit()
    {
        if (!_process.WaitForExit(60_000)) throw new TimeoutException("GarriRio did not exit:\n" + Output);
        _process.WaitForExit(); // drains the output
        return _process.ExitCode;
    }

    public void Dispose()
    {
        if (!_process.HasExited) _process.Kill(true);
        _process.Dispose();
    }
}

internal static class StandInStart
{
    /// <summary>Starts a stand-in on a free loopback port and returns its address.</summary>
    public static async Task<string> ListenAsync(this WebApplication app)
    {
        await app.StartAsync();
        return app.Urls.First();
    }
}

/// <summary>A product client for a cycle's error paths: each call answers what <c>answer</c> gives for its method name.</summary>
public class Answering : DispatchProxy
{
    private Func<string, object?> _answer = _ => null;

    public static T Create<T>(Func<string, object?> answer) where T : class
    {
        var client = DispatchProxy.Create<T, Answering>();
        ((Answering)(object)client)._answer = answer;
        return client;
    }

    protected override object? Invoke(MethodInfo? method, object?[]? args) => _answer(method!.Name);
}
