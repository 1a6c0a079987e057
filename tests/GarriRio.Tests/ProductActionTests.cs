/*
 * Drives every product action through one shared Agent whose settings point at local HTTP apps,
 * one per product, started by ProductActionsFixture. Tests send action kinds in sequence and often
 * feed one result into the next action: a rerun's newStatus becomes a log target, and a silence id
 * becomes the target of its expiry. Succeeded asserts success and returns the node so calls can be
 * wrapped inline; Each pulls one field from every item of a JSON array. All tests in the class use
 * the same apps through IClassFixture.
 */
using System.Text.Json.Nodes;
using GarriRio.Stubs;

namespace GarriRio.Tests;

/// <summary>An Agent set up for every product, each pointed at its stand-in; SOLSANEX through the legacy API.</summary>
public sealed class ProductActionsFixture : ActionLoopFixture
{
    /// <summary>
    /// Kept so the image test can build a render URL on the same app; it is empty until
    /// SettingsAsync has run.
    /// </summary>
    public string GrafanaUrl { get; private set; } = "";

    /// <summary>
    /// Each StartAsync call starts one app on a free port and yields its address for the matching
    /// BaseUrl setting. ConfirmDelayMilliseconds is set to 100 for ControlM, GoAnywhere and Tidal.
    /// AdapterPreference Legacy is why the Solsanex test expects the adapter "legacy".
    /// </summary>
    protected override async Task<Dictionary<string, string>> SettingsAsync()
    {
        // Started first and stored, because this address is needed both as a setting and later
        // inside a test.
        GrafanaUrl = await StartAsync(GrafanaStandIn.Create("http://127.0.0.1:0"));
        return new()
        {
            ["Connector__ControlM__BaseUrl"] = await StartAsync(ControlMStandIn.Create("http://127.0.0.1:0")) + "/automation-api",
            ["Connector__ControlM__Username"] = "ctmagent",
            ["Connector__ControlM__Password"] = "ctm-secret",
            ["Connector__ControlM__ConfirmDelayMilliseconds"] = "100",
            ["Connector__GoAnywhere__BaseUrl"] = await StartAsync(GoAnywhereStandIn.Create("http://127.0.0.1:0")),
            ["Connector__GoAnywhere__Username"] = "gaadmin",
            ["Connector__GoAnywhere__Password"] = "ga-secret",
            ["Connector__GoAnywhere__ConfirmDelayMilliseconds"] = "100",
            ["Connector__Tidal__BaseUrl"] = await StartAsync(TidalStandIn.Create("http://127.0.0.1:0")),
            ["Connector__Tidal__Username"] = "garririo",
            ["Connector__Tidal__Password"] = "tidal-pass",
            ["Connector__Tidal__ConfirmDelayMilliseconds"] = "100",
            ["Connector__Skybot__BaseUrl"] = await StartAsync(SkybotStandIn.Create("http://127.0.0.1:0")) + "/automate-schedule",
            ["Connector__Skybot__ApiToken"] = "sbt_garririo_9f2c41",
            ["Connector__Grafana__BaseUrl"] = GrafanaUrl,
            ["Connector__Grafana__ApiToken"] = "glsa_garririo_editor_7Qx2",
            ["Connector__Solsanex__BaseUrl"] = await StartAsync(SolsanexStandIn.Create("http://127.0.0.1:0")),
            ["Connector__Solsanex__Username"] = "garririo",
            ["Connector__Solsanex__Password"] = "sol-pass",
            ["Connector__Solsanex__AdapterPreference"] = "Legacy",
        };
    }
}

public class ProductActionTests(ProductActionsFixture agent) : IClassFixture<ProductActionsFixture>
{
    /// <summary>
    /// Passes the whole JSON as the assertion message, so a failure shows the Agent's detail text.
    /// </summary>
    private static JsonNode Succeeded(JsonNode r)
    {
        Assert.True((bool)r["success"]!, r.ToJsonString());
        return r;
    }

    /// <summary>
    /// A missing list throws on the null-forgiving AsArray rather than yielding an empty sequence.
    /// </summary>
    private static IEnumerable<string?> Each(JsonNode? list, string field) => list!.AsArray().Select(x => (string?)x![field]);

    [Fact]
    public async Task ControlM_rerun_is_confirmed_and_discover_lists_the_jobs()
    {
        // The target is passed as written; the rerun's detail is expected to mention a second run.
        var rerun = Succeeded(await agent.RunAsync("ControlMExecute", "rerun", "ctm01:00a1b"));
        var discover = Succeeded(await agent.RunAsync("ControlMDiscover"));

        Assert.Equal("Executing", (string?)rerun["newStatus"]);
        Assert.Contains("(run 2)", (string?)rerun["detail"]);
        Assert.Contains("GL_CLOSE", Each(discover["controlMInventory"]!["jobs"], "jobName"));
    }

    [Fact]
    public async Task GoAnywhere_rerun_starts_a_job_whose_log_is_read_cancel_and_discover()
    {
        var rerun = Succeeded(await agent.RunAsync("GoAnywhereExecute", "rerun", "4195",
            parameters: [("projectPath", "/Default/PartnerOnboarding"), ("variables", "{\"partner\":\"ACME\"}")]));
        // The rerun's newStatus is used as the log target, so the log read belongs to the run just
        // started and must show the ACME override.
        var log = Succeeded(await agent.RunAsync("GoAnywhereLog", target: (string?)rerun["newStatus"]));
        // Cancel targets a different job from the rerun and expects newStatus "C".
        var cancel = Succeeded(await agent.RunAsync("GoAnywhereExecute", "cancel", "4196"));
        var discover = Succeeded(await agent.RunAsync("GoAnywhereDiscover"));

        Assert.Contains("Overriding variable 'partner' with value 'ACME'", (string?)log["log"]);
        Assert.Equal("C", (string?)cancel["newStatus"]);
        Assert.Contains("/Default/NightlyExport", Each(discover["goAnywhereInventory"]!["projects"], "path"));
    }

    [Fact]
    public async Task Tidal_rerun_log_and_discover()
    {
        var rerun = Succeeded(await agent.RunAsync("TidalExecute", "rerun", "5001"));
        var log = Succeeded(await agent.RunAsync("TidalLog", target: "5001"));
        var discover = Succeeded(await agent.RunAsync("TidalDiscover"));

        // newStatus comes back as one pipe-joined string and is compared whole.
        Assert.Equal("Active|1", (string?)rerun["newStatus"]);
        Assert.Contains("account 4410 is closed", (string?)log["log"]);
        Assert.Contains("Load ledger", Each(discover["tidalInventory"]!["jobs"], "name"));
    }

    [Fact]
    public async Task Skybot_restart_test_and_log()
    {
        var restart = Succeeded(await agent.RunAsync("SkybotExecute", "restart", "7001"));
        var test = Succeeded(await agent.RunAsync("SkybotTest"));
        var log = Succeeded(await agent.RunAsync("SkybotLog", target: "7001"));

        // Restart yields a newStatus that differs from the restarted target, and the test action's
        // newStatus carries a version string.
        Assert.Equal("7004", (string?)restart["newStatus"]);
        Assert.Contains("5.3.1", (string?)test["newStatus"]);
        Assert.Contains("/backup is full", (string?)log["log"]);
    }

    [Fact]
    public async Task Grafana_verbs_reach_Grafana()
    {
        var test = Succeeded(await agent.RunAsync("GrafanaTest"));
        // Only success is checked for the annotation; its result is not kept.
        Succeeded(await agent.RunAsync("GrafanaAnnotate",
            parameters: [("dashboardUID", "ops-overview"), ("panelId", "1"), ("text", "Payroll rerun")]));
        var silence = Succeeded(await agent.RunAsync("GrafanaSilence",
            parameters: ("matchers", "[{\"name\":\"host\",\"value\":\"db-host-01\",\"isEqual\":true,\"isRegex\":false}]")));
        // The id from GrafanaSilence is reused for expiry. Expiring the same silence a second time
        // must fail.
        var silenceId = (string?)silence["grafana"]!["silenceId"];
        Succeeded(await agent.RunAsync("GrafanaExpireSilence", target: silenceId));
        var expiredAgain = await agent.RunAsync("GrafanaExpireSilence", target: silenceId);
        var rule = Succeeded(await agent.RunAsync("GrafanaRuleState", target: "disk-full"));
        // The render URL is built on GrafanaUrl so the image request reaches the same app.
        var image = Succeeded(await agent.RunAsync("GrafanaImage",
            parameters: ("url", agent.GrafanaUrl + "/render/d-solo/ops-overview/ops?panelId=1")));

        Assert.NotNull(test["grafana"]!["permissions"]!["annotations:create"]);
        Assert.False((bool)expiredAgain["success"]!);
        Assert.Contains("firing", rule["grafana"]!["ruleState"]!.ToJsonString());
        // The base64 text must match the bytes of data/grafana-panel.png beside the test binaries
        // exactly.
        Assert.Equal(Convert.ToBase64String(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "data", "grafana-panel.png"))),
            (string?)image["grafana"]!["imageBase64"]);
    }

    [Fact]
    public async Task Solsanex_context_verb_entry_status_and_log()
    {
        // Context, status and log take the entry argument instead of target.
        var context = Succeeded(await agent.RunAsync("Context", entry: "4101"));
        var release = Succeeded(await agent.RunAsync("Execute", "release", "4103"));
        var status = Succeeded(await agent.RunAsync("SolsanexEntryStatus", entry: "4103"));
        var log = Succeeded(await agent.RunAsync("SolsanexEntryLog", entry: "4101"));

        Assert.Equal("Load ledger", (string?)context["context"]!["jobName"]);
        Assert.Equal("3", (string?)context["context"]!["exitCode"]);
        var container = Assert.Single(context["context"]!["containers"]!.AsArray())!;
        // Compares scope, id and name as one tuple, so a mismatch reports all three.
        Assert.Equal(("sequence", "4100", "Month end close"),
            ((string?)container["scope"], (string?)container["id"], (string?)container["name"]));
        Assert.Equal("legacy", (string?)release["adapter"]);
        Assert.Equal("Scheduled", (string?)status["entryState"]!["state"]);
        Assert.Contains("account 4410 is closed", (string?)log["log"]);
        Assert.True((bool)log["entryState"]!["completed"]!);
    }

    [Fact]
    public async Task Solsanex_resolve_and_submit_create_an_entry()
    {
        var resolve = Succeeded(await agent.RunAsync("SolsanexResolveJob", parameters: ("jobPath", "\\Finance\\LoadLedger")));
        var submit = Succeeded(await agent.RunAsync("SolsanexSubmit",
            parameters: [("jobPath", "\\Finance\\LoadLedger"), ("parameters", "[{\"name\":\"Period\",\"value\":\"2024-12\"}]")]));
        // The submit's newStatus is used as the entry to look up; the new entry must be found, in
        // state Scheduled.
        var created = Succeeded(await agent.RunAsync("SolsanexEntryStatus", entry: (string?)submit["newStatus"]));

        // Resolve lists the job's parameters in order, including Retries, which the submit did not
        // supply.
        Assert.Equal(["Period", "Retries"], Each(resolve["job"]!["parameters"], "name"));
        Assert.True((bool)created["entryState"]!["found"]!);
        Assert.Equal("Scheduled", (string?)created["entryState"]!["state"]);
    }
}
