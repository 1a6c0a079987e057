/*
 * Tests the Agent's local actions: listing and running scripts, service actions off Windows, and
 * action kinds that are unknown or that throw. It also tests the message an unpaired Agent prints,
 * and ScriptRunner's limit on concurrent runs. LocalActionsFixture fills a temporary folder with
 * shell scripts and plain files, then hands the folder and a 3-second timeout to the Agent as
 * settings. The folder is deleted after base disposal, and LocalActionTests shares that one
 * fixture across its tests through IClassFixture. UnpairedAgentTests and ScriptRunnerTests each
 * build their own Agent or ScriptRunner and clean up after themselves.
 */
using System.Text.Json.Nodes;
using GarriRio.Configuration;
using GarriRio.Scripts;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarriRio.Tests;

/// <summary>An Agent with a scripts folder of shell scripts named .exe (started directly, as a .exe is) and no products.</summary>
public sealed class LocalActionsFixture : ActionLoopFixture
{
    /// <summary>
    /// Created once per fixture instance, so every test in the class sees the same files; the
    /// prefix plus the random suffix from CreateTempSubdirectory keeps separate runs apart.
    /// </summary>
    public string Folder { get; } = Directory.CreateTempSubdirectory("garririo-scripts-").FullName;

    /// <summary>
    /// Writes the files while producing the settings. The list test then has two .exe scripts and
    /// one .ps1 to show, plus a .txt that must be left out.
    /// </summary>
    protected override Task<Dictionary<string, string>> SettingsAsync()
    {
        // report.exe echoes its first two arguments, writes one line to standard error and exits
        // with code 3. The run test expects that as a failure with newStatus "3".
        Script(Folder, "report.exe", "echo \"args: $1|$2\"\necho problem >&2\nexit 3");
        // Sleeps 60 s, well beyond the TimeoutSeconds of 3 set below, so this script drives the
        // timeout test.
        Script(Folder, "forever.exe", "sleep 60");
        File.WriteAllText(Path.Combine(Folder, "notes.txt"), "not a script");
        File.WriteAllText(Path.Combine(Folder, "tool.ps1"), "Write-Output hi");
        // Keys use the double-underscore form that .NET configuration maps to the
        // Connector:Scripts section path.
        return Task.FromResult(new Dictionary<string, string>
        {
            ["Connector__Scripts__Folder"] = Folder,
            ["Connector__Scripts__TimeoutSeconds"] = "3",
        });
    }

    /// <summary>
    /// The /bin/sh shebang lets the file run through the shell when it is started directly off
    /// Windows; the trailing newline ends the last command line.
    /// </summary>
    public static void Script(string folder, string name, string body)
    {
        var path = Path.Combine(folder, name);
        File.WriteAllText(path, "#!/bin/sh\n" + body + "\n");
        // Off Windows the file needs the user execute bit to start. The call is skipped on Windows
        // because SetUnixFileMode is not supported there.
        if (!OperatingSystem.IsWindows()) File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
    }

    /// <summary>
    /// Deletes the folder only after base disposal has completed; recursive deletion also removes
    /// files the scripts left inside it.
    /// </summary>
    public override async Task DisposeAsync()
    {
        await base.DisposeAsync();
        Directory.Delete(Folder, recursive: true);
    }
}

public class LocalActionTests(LocalActionsFixture agent) : IClassFixture<LocalActionsFixture>
{
    [Fact]
    public async Task Script_list_names_the_runnable_files_of_the_folder()
    {
        var r = await agent.RunAsync("ScriptList");

        Assert.True((bool)r["success"]!, r.ToJsonString());
        Assert.Equal(agent.Folder, (string?)r["scriptsFolder"]);
        // Expected names are in alphabetical order and leave out notes.txt; tool.ps1 is listed
        // even though it cannot start off Windows.
        Assert.Equal(["forever.exe", "report.exe", "tool.ps1"], r["scripts"]!.AsArray().Select(s => (string)s!["name"]!));
    }

    [Fact]
    public async Task Script_run_reports_its_exit_code_and_both_outputs()
    {
        // args is a JSON array sent as text. "one two" must reach the script as a single $1, which
        // the expected line "args: one two|x" checks.
        var r = await agent.RunAsync("ScriptRun", parameters: [("script", "report.exe"), ("args", "[\"one two\", \"x\"]")]);

        Assert.False((bool)r["success"]!, r.ToJsonString());
        // Exit code 3 comes back twice: as newStatus text and as a number under script.exitCode. A
        // nonzero code makes success false.
        Assert.Equal("3", (string?)r["newStatus"]);
        Assert.Equal(3, (int)r["script"]!["exitCode"]!);
        // Standard output and error arrive on two pipes, so their order is the system's.
        Assert.Equal(["args: one two|x", "problem"], ((string)r["script"]!["output"]!).Split('\n', StringSplitOptions.RemoveEmptyEntries).Order());
    }

    [Fact]
    public async Task Script_that_outlives_its_timeout_is_stopped_and_reported()
    {
        var r = await agent.RunAsync("ScriptRun", parameters: ("script", "forever.exe"));

        Assert.False((bool)r["success"]!);
        // The message quotes the configured TimeoutSeconds of 3, not the script's own 60-second
        // sleep.
        Assert.Contains("did not finish within 3 seconds", (string?)r["detail"]);
    }

    [Theory]
    [InlineData("../report.exe", "[]", "is not a plain file name")]
    [InlineData("notes.txt", "[]", "is not a .ps1, .cmd, .bat, .exe file")]
    [InlineData("report.exe", "[\"a\\nb\"]", "Argument 1 contains a line break")]
    [InlineData("Report.exe", "[]", "There is no script \"Report.exe\"")]
    [InlineData("tool.ps1", "[]", "Could not start tool.ps1")] // powershell.exe does not exist off Windows
    public async Task Script_run_refuses_what_the_rules_refuse(string script, string args, string expected)
    {
        // No case gets as far as a run, which the null script node checks. The cases are: a path
        // outside the folder, an extension not on the list, a line break inside an argument, a
        // name that matches report.exe only without regard to case, and a .ps1 whose interpreter
        // cannot be launched.
        var r = await agent.RunAsync("ScriptRun", parameters: [("script", script), ("args", args)]);

        Assert.False((bool)r["success"]!);
        Assert.Contains(expected, (string?)r["detail"]);
        Assert.Null(r["script"]);
    }

    [Fact]
    public async Task Service_start_and_discover_give_the_answer_off_Windows()
    {
        // Off Windows the service action reports a failure with newStatus "unknown".
        var start = await agent.RunAsync("ServiceStart", target: "Spooler");
        var discover = await agent.RunAsync("ServiceDiscover");

        Assert.False((bool)start["success"]!);
        Assert.Contains("not available on this operating system", (string?)start["detail"]);
        Assert.Equal("unknown", (string?)start["newStatus"]);
        Assert.True((bool)discover["success"]!);
        // Discover still succeeds. It reports a single inventory row marked unreachable that
        // carries the same reason.
        var row = Assert.Single(discover["inventory"]!.AsArray())!;
        Assert.Equal("unreachable", (string?)row["state"]);
        Assert.Contains("not available on this operating system", (string?)row["detail"]);
    }

    [Theory]
    [InlineData("RebootTheMainframe")]
    [InlineData("99")]
    public async Task An_unknown_kind_gets_a_failure_naming_it(string kind)
    {
        // An unrecognised name and a number alike are reported as the kind 'Unknown', not as the
        // text that was sent.
        var r = await agent.RunAsync(kind);

        Assert.False((bool)r["success"]!);
        Assert.Contains("does not know the action kind 'Unknown'", (string?)r["detail"]);
    }

    [Fact]
    public async Task An_action_that_throws_becomes_its_own_failure_report()
    {
        // Off Windows the tree scanner's PowerShell cannot start, and it throws.
        var r = await agent.RunAsync("SolsanexTreeScan");

        // The failure detail names the action kind and carries the start error, which mentions
        // powershell.exe.
        Assert.False((bool)r["success"]!);
        Assert.Contains("could not run this SolsanexTreeScan action", (string?)r["detail"]);
        Assert.Contains("powershell.exe", (string?)r["detail"]);
    }
}

public class UnpairedAgentTests
{
    [Fact]
    public async Task Without_a_pairing_token_the_Agent_says_how_to_pair()
    {
        // Runs a separate Agent process whose PairingToken is empty, the case the Agent reports as
        // not paired.
        using var agent = new AgentRun(AgentProcess.AgentDll, null, new Dictionary<string, string>
        {
            ["Connector__Cloud__BaseUrl"] = "http://127.0.0.1:9", ["Connector__Cloud__PairingToken"] = "",
        });
        // Polls the output up to 300 times at 200 ms intervals, about 60 s, and stops as soon as
        // the setup hint appears; if it never appears, the asserts below fail with the full
        // output.
        for (var i = 0; i < 300 && !agent.Output.Contains("Run `GarriRio setup`"); i++) await Task.Delay(200);

        Assert.Contains("is not paired with SOLSANEX Incident Management (Connector:Cloud:PairingToken is empty)", agent.Output);
        Assert.Contains("Run `GarriRio setup` with a pairing token", agent.Output);
    }
}

public class ScriptRunnerTests
{
    [Fact]
    public async Task A_run_beyond_MaxConcurrent_is_refused_while_the_other_runs()
    {
        var folder = Directory.CreateTempSubdirectory("garririo-scripts-").FullName;
        try
        {
            // hold.exe loops until a relative file named release exists; the test creates that
            // file in the folder once the second run has been refused.
            LocalActionsFixture.Script(folder, "hold.exe", "while [ ! -f release ]; do sleep 0.1; done");
            var runner = new ScriptRunner(Options.Create(new ConnectorConfig
            {
                Scripts = new ScriptsOptions { Folder = folder, MaxConcurrent = 1, TimeoutSeconds = 60 },
            }), NullLogger<ScriptRunner>.Instance);

            // Not awaited, so the first run keeps the single slot allowed by MaxConcurrent = 1
            // while the second is requested.
            var first = runner.RunAsync("hold.exe", [], CancellationToken.None);
            // Awaited at once, before release exists. If the file were written first, the first
            // run could finish and free the slot.
            var second = await runner.RunAsync("hold.exe", [], CancellationToken.None);
            File.WriteAllText(Path.Combine(folder, "release"), "");

            Assert.False(second.Success);
            Assert.Contains("1 script(s) are already running", second.Message);
            // Awaiting the first run after the release shows the held script still finishes with
            // exit code 0, within its 60 s timeout.
            Assert.Equal(0, (await first).ExitCode);
        }
        finally
        {
            Directory.Delete(folder, recursive: true);
        }
    }
}
