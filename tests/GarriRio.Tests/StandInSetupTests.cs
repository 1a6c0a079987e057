using System.Text.Json.Nodes;
using GarriRio.Stubs;
using Microsoft.AspNetCore.Builder;

namespace GarriRio.Tests;

/// <summary>The setup commands that talk to a server, run as a user runs them against the stand-ins.</summary>
public class StandInSetupTests
{
    /// <summary>
    /// Port 0 asks the operating system for any free port, so tests running in parallel never
    /// collide; `ListenAsync` returns the address actually bound.
    /// </summary>
    private const string AnyPort = "http://127.0.0.1:0";

    /// <summary>
    /// A correct and a wrong secret for each of two products: the expected exit is 0 on success and
    /// 1 on a rejected login, and both outcomes must still leave the settings file written.
    /// </summary>
    [Theory]
    [InlineData("controlm", "ctm-secret", 0, "Control-M check OK: 1 server(s) (ctm01)")]
    [InlineData("controlm", "wrong", 1, "Control-M session login failed (401)")]
    [InlineData("goanywhere", "ga-api-key", 0, "GoAnywhere check OK: GoAnywhere MFT 7.9.2, signed in")]
    [InlineData("goanywhere", "wrong", 1, "GoAnywhere rejected the Agent's credentials (HTTP 401)")]
    public async Task Setup_with_test_checks_the_login_and_saves_either_way(string product, string secret, int exitCode, string says)
    {
        var controlM = product == "controlm";
        await using var server = controlM ? ControlMStandIn.Create(AnyPort) : GoAnywhereStandIn.Create(AnyPort);
        // The `/automation-api` suffix is appended for `ControlMStandIn` only, and the test
        // expects that full address to be saved verbatim as `BaseUrl`.
        var url = await server.ListenAsync() + (controlM ? "/automation-api" : "");
        // The GUID in "N" format (32 hex digits, no dashes) gives every run its own settings file.
        var path = Path.Combine(Path.GetTempPath(), $"garririo-{Guid.NewGuid():N}.json");
        string[] args = controlM
            ? ["setup", "--token", "tok-controlm", "--controlm-url", url, "--controlm-user", "ctmagent", "--controlm-password-stdin"]
            : ["setup", "goanywhere", "--token", "tok-goanywhere", "--goanywhere-url", url, "--api-key-stdin"];
        try
        {
            // The secret plus a newline is the only input, read by the `…-stdin` flag; the spread
            // appends the config path and the remaining flags after the product-specific
            // arguments.
            var (exit, output, err) = AgentProcess.Run(secret + "\n", [.. args, "--config", path, "--test", "--no-restart"]);

            // Standard output and standard error are combined into the failure message, so an
            // unexpected exit code shows what the process printed.
            Assert.True(exit == exitCode, output + err);
            Assert.Contains(says, output + err);
            var section = JsonNode.Parse(File.ReadAllText(path))!["Connector"]![controlM ? "ControlM" : "GoAnywhere"]!;
            // This assertion also runs in the exit-1 cases, which proves the address is saved even
            // when the login check fails.
            Assert.Equal(url, (string?)section["BaseUrl"]);
        }
        finally { File.Delete(path); }
    }

    [Fact]
    public async Task Interactive_setup_asks_the_questions_of_the_kind_the_cloud_gives_the_token()
    {
        await using var cloud = CloudStandIn.Create(AnyPort);
        await using var controlM = ControlMStandIn.Create(AnyPort);
        var ctmUrl = await controlM.ListenAsync() + "/automation-api";
        var agent = await InstalledAgentAsync(await cloud.ListenAsync());
        try
        {
            // The answers are fed in the order the prompts appear: token, product address, then
            // the remaining choices and credentials. No environment overrides are passed.
            using var run = new AgentRun(Path.Combine(agent, "GarriRio.dll"),
                $"tok-controlm\n{ctmUrl}\n1\nctmagent\nctm-secret\nn\n", null, "setup");

            Assert.True(run.WaitForExit() == 0, run.Output);
            Assert.Contains("setup — Control-M", run.Output);
            Assert.Contains("Control-M check OK", run.Output);
            // Interactive setup writes `appsettings.Production.json` in the Agent's own folder
            // rather than to a `--config` path.
            var connector = JsonNode.Parse(File.ReadAllText(Path.Combine(agent, "appsettings.Production.json")))!["Connector"]!;
            Assert.Equal("tok-controlm", (string?)connector["Cloud"]!["PairingToken"]);
            Assert.Equal(ctmUrl, (string?)connector["ControlM"]!["BaseUrl"]);
            Assert.Equal("ctmagent", (string?)connector["ControlM"]!["Username"]);
        }
        finally { Directory.Delete(agent, true); }
    }

    [Fact]
    public async Task Interactive_setup_offers_the_menu_when_the_cloud_refuses_the_token()
    {
        await using var cloud = CloudStandIn.Create(AnyPort);
        var agent = await InstalledAgentAsync(await cloud.ListenAsync());
        try
        {
            // After the unknown token, the single answer "4" is the menu choice; the input then
            // ends.
            using var run = new AgentRun(Path.Combine(agent, "GarriRio.dll"), "tok-unknown\n4\n", null, "setup");

            Assert.True(run.WaitForExit() == 3, run.Output); // the Tidal questions find the input closed
            Assert.Contains("Couldn't ask SOLSANEX Incident Management: it rejected the token", run.Output);
            // The product menu must appear, and "4" must lead to the Tidal Automation heading.
            Assert.Contains("Which product is this Agent for?", run.Output);
            Assert.Contains("setup — Tidal Automation", run.Output);
        }
        finally { Directory.Delete(agent, true); }
    }

    [Theory]
    [InlineData("goanywhere", "tok-goanywhere\n{url}\npassword\ngaadmin\nga-secret\nn\n", "GoAnywhere", "GoAnywhere check OK: GoAnywhere MFT 7.9.2, signed in and able to read jobs.")]
    [InlineData("skybot", "tok-skybot\n{url}/automate-schedule\nsbt_garririo_9f2c41\nn\n", "Skybot", "Skybot check OK: Connected to Skybot Scheduler 5.3.1; the API token works.")]
    [InlineData("tidal", "tok-tidal\n{url}\ntoken\ntidal-token-garririo\nn\n", "Tidal", "Tidal check OK: signed in through {url}/api/tes-6.5/, 8 job status names read.")]
    [InlineData("grafana", "tok-grafana\n{url}\nglsa_garririo_editor_7Qx2\nn\n", "Grafana", "Grafana check OK: Connected. This token can add annotations")]
    public async Task Interactive_product_setup_checks_the_answers_and_saves_them_beside_the_Agent(string product, string answers, string section, string says)
    {
        // The default arm handles the "grafana" case.
        await using var server = product switch
        {
            "goanywhere" => GoAnywhereStandIn.Create(AnyPort),
            "skybot" => SkybotStandIn.Create(AnyPort),
            "tidal" => TidalStandIn.Create(AnyPort),
            _ => GrafanaStandIn.Create(AnyPort),
        };
        var url = await server.ListenAsync();
        // Because each script ends in a newline, `Split` leaves a trailing empty element;
        // `string.Join` at the run puts that final newline back. For example, the tidal script
        // yields the token, the address, "token", a token value, "n", and "".
        var lines = answers.Replace("{url}", url).Split('\n'); // token, product address, …
        var agent = await InstalledAgentAsync("http://127.0.0.1:5100");
        try
        {
            using var run = new AgentRun(Path.Combine(agent, "GarriRio.dll"), string.Join('\n', lines), null, "setup", product);

            Assert.True(run.WaitForExit() == 0, run.Output);
            // Some expected messages contain the address; the Tidal one, for instance, names
            // `{url}/api/tes-6.5/`.
            Assert.Contains(says.Replace("{url}", url), run.Output);
            var connector = JsonNode.Parse(File.ReadAllText(Path.Combine(agent, "appsettings.Production.json")))!["Connector"]!;
            Assert.Equal(lines[0], (string?)connector["Cloud"]!["PairingToken"]);
            Assert.Equal("http://127.0.0.1:5100", (string?)connector["Cloud"]!["BaseUrl"]); // kept
            // `lines[1]` is the product address answer, which is expected to be stored unchanged.
            Assert.Equal(lines[1], (string?)connector[section]!["BaseUrl"]);
        }
        finally { Directory.Delete(agent, true); }
    }

    /// <summary>A copy of the Agent's folder, as installed on a server whose settings file already names
    /// the cloud (interactive setup writes beside the Agent and reads the cloud address from there).</summary>
    private static async Task<string> InstalledAgentAsync(string cloudUrl)
    {
        // The folder holding the built Agent DLL is copied recursively, keeping each file's
        // relative path.
        var from = Path.GetDirectoryName(AgentProcess.AgentDll)!;
        var to = Path.Combine(Path.GetTempPath(), $"garririo-agent-{Guid.NewGuid():N}");
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        // Only `Connector.Cloud.BaseUrl` is seeded; everything else in the file comes from setup.
        var settings = new JsonObject { ["Connector"] = new JsonObject { ["Cloud"] = new JsonObject { ["BaseUrl"] = cloudUrl } } };
        // This write replaces any copy of this settings file brought over from the build folder.
        await File.WriteAllTextAsync(Path.Combine(to, "appsettings.Production.json"), settings.ToJsonString());
        return to;
    }
}
