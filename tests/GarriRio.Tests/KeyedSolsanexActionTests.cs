using System.Text.Json.Nodes;
using GarriRio.Stubs;

namespace GarriRio.Tests;

/// <summary>An Agent set for the new SOLSANEX API, given the address with the old API's /SOLSANEX suffix.</summary>
public class KeyedSolsanexFixture : ActionLoopFixture
{
    /// <summary>
    /// Virtual so the subclasses can change just the preference or the key while reusing the
    /// settings below.
    /// </summary>
    protected virtual string Preference => "Keyed";
    protected virtual string ApiKey => "keyed-api-key-7f3a";

    protected override async Task<Dictionary<string, string>> SettingsAsync() => new()
    {
        ["Connector__Solsanex__BaseUrl"] = await StartAsync(SolsanexKeyedStandIn.Create("http://127.0.0.1:0")) + "/SOLSANEX",
        ["Connector__Solsanex__ApiKey"] = ApiKey,
        ["Connector__Solsanex__AdapterPreference"] = Preference,
    };
}

/// <summary>AdapterPreference Auto with an API key the new API accepts.</summary>
public sealed class AutoKeyedSolsanexFixture : KeyedSolsanexFixture
{
    protected override string Preference => "Auto";
}

/// <summary>AdapterPreference Keyed with a key the new API refuses.</summary>
public sealed class WrongKeySolsanexFixture : KeyedSolsanexFixture
{
    protected override string ApiKey => "revoked-key";
}

public class KeyedSolsanexActionTests(KeyedSolsanexFixture agent) : IClassFixture<KeyedSolsanexFixture>
{
    /// <summary>
    /// Every success in this class must also report the "keyed" adapter; the message argument puts
    /// the whole report in a failed assertion.
    /// </summary>
    private static void Succeeded(JsonNode r)
    {
        Assert.True((bool)r["success"]!, r.ToJsonString());
        Assert.Equal("keyed", (string?)r["adapter"]);
    }

    [Fact]
    public async Task Context_names_the_entry_and_its_workflow_and_a_verb_changes_the_entry()
    {
        var context = await agent.RunAsync("Context", entry: "7002");
        // RunAsync waits for each report before returning, so the Context read happens before the
        // Release verb.
        var release = await agent.RunAsync("Execute", "Release", "7003");

        Succeeded(context);
        Assert.Equal("LoadLedger", (string?)context["context"]!["jobName"]);
        Assert.Equal("3", (string?)context["context"]!["exitCode"]);
        var container = context["context"]!["containers"]![0]!;
        Assert.Equal(("workflow", "7001", "CloseBooks"),
            ((string?)container["scope"], (string?)container["id"], (string?)container["name"]));
        Succeeded(release);
        Assert.Equal("Scheduled", (string?)release["newStatus"]);
    }

    [Fact]
    public async Task Resolve_and_submit_create_an_entry_whose_status_and_log_are_read_by_job_name_and_since()
    {
        // Five minutes before now, written as a round-trip ISO 8601 string and passed as sinceUtc
        // to the reads below.
        var since = DateTimeOffset.UtcNow.AddMinutes(-5).ToString("o");
        var resolve = await agent.RunAsync("SolsanexResolveJob", parameters: ("jobPath", "/Finance/MonthEnd/LoadLedger"));
        // Retries is given a non-number, so this submit must come back refused with a message
        // naming Retries.
        var refused = await agent.RunAsync("SolsanexSubmit", parameters:
            [("jobPath", "\\Finance\\MonthEnd\\LoadLedger"), ("parameters", "[{\"name\":\"Retries\",\"value\":\"two\"}]")]);
        var submit = await agent.RunAsync("SolsanexSubmit", parameters:
            [("jobPath", "\\Finance\\MonthEnd\\LoadLedger"), ("parameters", "[{\"name\":\"RunDate\",\"value\":\"2025-06-30\"}]"), ("note", "rerun for June")]);
        // The value of newStatus from the accepted submit is then passed as the entry for the
        // status and log reads.
        var entry = (string?)submit["newStatus"];
        var status = await agent.RunAsync("SolsanexEntryStatus", entry: entry, parameters: [("jobName", "LoadLedger"), ("sinceUtc", since)]);
        var log = await agent.RunAsync("SolsanexEntryLog", entry: entry, parameters: [("jobName", "LoadLedger"), ("sinceUtc", since)]);
        // The seeded entry ran before "since", and the new one under another job name: neither is found.
        var before = await agent.RunAsync("SolsanexEntryStatus", entry: "7002", parameters: ("sinceUtc", since));
        var otherJob = await agent.RunAsync("SolsanexEntryStatus", entry: entry, parameters: ("jobName", "SendReports"));

        Succeeded(resolve);
        // The resolved job must list exactly these two parameter names, in this order.
        Assert.Equal(["RunDate", "Retries"], resolve["job"]!["parameters"]!.AsArray().Select(p => (string?)p!["name"]));
        Assert.False((bool)refused["success"]!);
        Assert.Contains("Retries must be a whole number", (string?)refused["detail"]);
        Succeeded(submit);
        Assert.Equal(7004, (long)submit["submit"]!["solsanexEntry"]!);
        Succeeded(status);
        Assert.Equal((true, "Scheduled"), ((bool)status["entryState"]!["found"]!, (string?)status["entryState"]!["state"]));
        Succeeded(log);
        // The log must echo both the submitted parameter and the note.
        Assert.Contains("RunDate=2025-06-30", (string?)log["log"]);
        Assert.Contains("rerun for June", (string?)log["log"]);
        Assert.False((bool)before["entryState"]!["found"]!);
        Assert.False((bool)otherJob["entryState"]!["found"]!);
    }

    [Fact]
    public async Task Tree_scan_reads_the_folders_and_jobs_over_the_new_api()
    {
        var scan = await agent.RunAsync("SolsanexTreeScan");

        Succeeded(scan);
        var tree = scan["solsanexTree"]!;
        Assert.Equal("api", (string?)tree["source"]);
        // Folder paths end with a backslash and job paths do not, so the expected folders are
        // listed with their trailing separator.
        Assert.Equal(["\\Finance\\", "\\Finance\\MonthEnd\\", "\\Ops\\"], tree["folders"]!.AsArray().Select(f => (string?)f));
        Assert.Contains("\\Finance\\MonthEnd\\LoadLedger", tree["jobs"]!.AsArray().Select(j => (string?)j));
    }
}

public class AutoKeyedSolsanexActionTests(AutoKeyedSolsanexFixture agent) : IClassFixture<AutoKeyedSolsanexFixture>
{
    [Fact]
    public async Task Auto_takes_the_new_api_when_it_accepts_the_key()
    {
        var context = await agent.RunAsync("Context", entry: "7002");

        // Auto must still report the keyed adapter when the key is accepted.
        Assert.True((bool)context["success"]!, context.ToJsonString());
        Assert.Equal("keyed", (string?)context["adapter"]);
    }
}

public class WrongKeySolsanexActionTests(WrongKeySolsanexFixture agent) : IClassFixture<WrongKeySolsanexFixture>
{
    [Fact]
    public async Task A_refused_key_fails_the_action_naming_the_key()
    {
        var context = await agent.RunAsync("Context", entry: "7002");

        Assert.False((bool)context["success"]!);
        // A refused key must fail the action, and its detail must carry the 401 rejection text.
        Assert.Contains("SOLSANEX rejected the API key (401)", (string?)context["detail"]);
    }
}
