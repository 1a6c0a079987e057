using System.Text.Json.Nodes;
using GarriRio.Stubs;

namespace GarriRio.Tests;

/// <summary>An Agent set up for every product, each pointed at its stand-in.</summary>
public sealed class ProductActionsFixture : ActionLoopFixture
{
    protected override async Task<Dictionary<string, string>> SettingsAsync() => new()
    {
        ["Connector__ControlM__BaseUrl"] = await StartAsync(ControlMStandIn.Create("http://127.0.0.1:0")) + "/automation-api",
        ["Connector__ControlM__Username"] = "ctmagent",
        ["Connector__ControlM__Password"] = "ctm-secret",
        ["Connector__ControlM__ConfirmDelayMilliseconds"] = "100",
        ["Connector__GoAnywhere__BaseUrl"] = await StartAsync(GoAnywhereStandIn.Create("http://127.0.0.1:0")),
        ["Connector__GoAnywhere__Username"] = "gaadmin",
        ["Connector__GoAnywhere__Password"] = "ga-secret",
        ["Connector__GoAnywhere__ConfirmDelayMilliseconds"] = "100",
    };
}

public class ProductActionTests(ProductActionsFixture agent) : IClassFixture<ProductActionsFixture>
{
    private static void Succeeded(JsonNode r) => Assert.True((bool)r["success"]!, r.ToJsonString());

    [Fact]
    public async Task ControlM_rerun_is_confirmed_and_discover_lists_the_jobs()
    {
        var rerun = await agent.RunAsync("ControlMExecute", "rerun", "ctm01:00a1b");
        var discover = await agent.RunAsync("ControlMDiscover");

        Succeeded(rerun);
        Assert.Equal("Executing", (string?)rerun["newStatus"]);
        Assert.Contains("(run 2)", (string?)rerun["detail"]);
        Succeeded(discover);
        Assert.Contains("GL_CLOSE", discover["controlMInventory"]!["jobs"]!.AsArray().Select(j => (string?)j!["jobName"]));
    }

    [Fact]
    public async Task GoAnywhere_rerun_starts_a_job_whose_log_is_read_and_discover_lists_projects()
    {
        var rerun = await agent.RunAsync("GoAnywhereExecute", "rerun", "4195",
            parameters: [("projectPath", "/Default/PartnerOnboarding"), ("variables", "{\"partner\":\"ACME\"}")]);
        Succeeded(rerun);
        var log = await agent.RunAsync("GoAnywhereLog", target: (string?)rerun["newStatus"]);
        var cancel = await agent.RunAsync("GoAnywhereExecute", "cancel", "4196");
        var discover = await agent.RunAsync("GoAnywhereDiscover");

        Succeeded(log);
        Assert.Contains("Overriding variable 'partner' with value 'ACME'", (string?)log["log"]);
        Succeeded(cancel);
        Assert.Equal("C", (string?)cancel["newStatus"]);
        Succeeded(discover);
        Assert.Contains("/Default/NightlyExport", discover["goAnywhereInventory"]!["projects"]!.AsArray().Select(p => (string?)p!["path"]));
    }
}
