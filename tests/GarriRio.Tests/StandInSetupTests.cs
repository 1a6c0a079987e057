using System.Text.Json.Nodes;
using GarriRio.Stubs;
using Microsoft.AspNetCore.Builder;

namespace GarriRio.Tests;

/// <summary>The setup commands that talk to a server, run as a user runs them against the stand-ins.</summary>
public class StandInSetupTests
{
    private const string AnyPort = "http://127.0.0.1:0";

    [Theory]
    [InlineData("controlm", "ctm-secret", 0, "Control-M check OK: 1 server(s) (ctm01)")]
    [InlineData("controlm", "wrong", 1, "Control-M session login failed (401)")]
    [InlineData("goanywhere", "ga-api-key", 0, "GoAnywhere check OK: GoAnywhere MFT 7.9.2, signed in")]
    [InlineData("goanywhere", "wrong", 1, "GoAnywhere rejected the Agent's credentials (HTTP 401)")]
    public async Task Setup_with_test_checks_the_login_and_saves_either_way(string product, string secret, int exitCode, string says)
    {
        var controlM = product == "controlm";
        await using var server = controlM ? ControlMStandIn.Create(AnyPort) : GoAnywhereStandIn.Create(AnyPort);
        var url = await server.ListenAsync() + (controlM ? "/automation-api" : "");
        var path = Path.Combine(Path.GetTempPath(), $"garririo-{Guid.NewGuid():N}.json");
        string[] args = controlM
            ? ["setup", "--token", "tok-controlm", "--controlm-url", url, "--controlm-user", "ctmagent", "--controlm-password-stdin"]
            : ["setup", "goanywhere", "--token", "tok-goanywhere", "--goanywhere-url", url, "--api-key-stdin"];
        try
        {
            var (exit, output, err) = AgentProcess.Run(secret + "\n", [.. args, "--config", path, "--test", "--no-restart"]);

            Assert.True(exit == exitCode, output + err);
            Assert.Contains(says, output + err);
            var section = JsonNode.Parse(File.ReadAllText(path))!["Connector"]![controlM ? "ControlM" : "GoAnywhere"]!;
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
            using var run = new AgentRun(Path.Combine(agent, "GarriRio.dll"),
                $"tok-controlm\n{ctmUrl}\n1\nctmagent\nctm-secret\nn\n", null, "setup");

            Assert.True(run.WaitForExit() == 0, run.Output);
            Assert.Contains("setup — Control-M", run.Output);
            Assert.Contains("Control-M check OK", run.Output);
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
            using var run = new AgentRun(Path.Combine(agent, "GarriRio.dll"), "tok-unknown\n4\n", null, "setup");

            Assert.True(run.WaitForExit() == 3, run.Output); // the Tidal questions find the input closed
            Assert.Contains("Couldn't ask SOLSANEX Incident Management: it rejected the token", run.Output);
            Assert.Contains("Which product is this Agent for?", run.Output);
            Assert.Contains("setup — Tidal Automation", run.Output);
        }
        finally { Directory.Delete(agent, true); }
    }

    /// <summary>A copy of the Agent's folder, as installed on a server whose settings file already names
    /// the cloud (interactive setup writes beside the Agent and reads the cloud address from there).</summary>
    private static async Task<string> InstalledAgentAsync(string cloudUrl)
    {
        var from = Path.GetDirectoryName(AgentProcess.AgentDll)!;
        var to = Path.Combine(Path.GetTempPath(), $"garririo-agent-{Guid.NewGuid():N}");
        foreach (var file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            var target = Path.Combine(to, Path.GetRelativePath(from, file));
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            File.Copy(file, target);
        }
        var settings = new JsonObject { ["Connector"] = new JsonObject { ["Cloud"] = new JsonObject { ["BaseUrl"] = cloudUrl } } };
        await File.WriteAllTextAsync(Path.Combine(to, "appsettings.Production.json"), settings.ToJsonString());
        return to;
    }
}
