/*
 * Tests Tidal monitoring at two levels. `FirstReportAsync` runs the Agent's full service host
 * against `CloudStandIn` and `TidalStandIn`, handing the monitoring config and environment
 * settings to `MonitoringLoopTests.FirstReportAsync`, and returns the first JSON report the cloud
 * receives. Two tests then check that report's query result, failed runs, watched run and probe.
 * The other two drive `TidalClient` and `TidalCycle` directly. One checks the query mode across
 * two passes of the same client; the other uses an `Answering` fake so that one run's detail
 * lookup throws.
 */
using System.Text.Json.Nodes;
using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.Stubs;
using GarriRio.Tidal;
using GarriRio.Worker;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarriRio.Tests;

/// <summary>The Agent's service host running one cycle of Tidal monitoring, reporting to the cloud stand-in.</summary>
public class TidalMonitoringTests
{
    [Fact]
    public async Task Tidal_monitoring_reports_the_failed_runs_and_the_watched_run()
    {
        var report = await FirstReportAsync("garririo", "tidal-pass");

        Assert.True((bool)report["query"]!["ok"]!, report.ToJsonString());
        Assert.Equal(2, (int)report["query"]!["total"]!);
        Assert.Equal("status-filter", (string?)report["query"]!["mode"]);
        // Keying by `runId` makes the checks independent of the order runs appear in the report;
        // `Order()` sorts the keys before comparing.
        var runs = report["runs"]!.AsArray().ToDictionary(r => (string)r!["runId"]!);
        Assert.Equal(["5001", "5003"], runs.Keys.Order());
        Assert.Equal("Completed Abnormally", (string?)runs["5001"]!["status"]);
        Assert.Equal("/Finance/Nightly/Load ledger", (string?)runs["5001"]!["path"]);
        Assert.Equal("ERROR: account 4410 is closed; posting rejected", (string?)runs["5001"]!["message"]);
        Assert.True((bool)runs["5001"]!["hasOutput"]! && (bool)runs["5001"]!["critical"]!);
        Assert.Equal("Error Occurred", (string?)runs["5003"]!["status"]);
        Assert.Equal("/Sales/Ship orders", (string?)runs["5003"]!["path"]);
        Assert.Equal(1, (int)runs["5003"]!["reruns"]!);
        Assert.False((bool)runs["5003"]!["hasOutput"]!);
        var watched = Assert.Single(report["watched"]!.AsArray())!;
        Assert.Equal("5004", (string?)watched["runId"]);
        Assert.Equal("Active", (string?)watched["status"]);
        Assert.Equal(8, (int)report["probe"]!["statusCount"]!);
    }

    [Fact]
    public async Task A_refused_job_run_query_is_reported_as_a_failure_not_as_zero_runs()
    {
        // The viewer signs in and reads the status names, but its security policy has no job runs.
        var report = await FirstReportAsync("viewer", "viewer-pass");

        Assert.True((bool)report["probe"]!["authenticated"]!, report.ToJsonString());
        Assert.False((bool)report["query"]!["ok"]!);
        Assert.Contains("no security policy that allows job runs", (string?)report["query"]!["error"]);
        // `total` must be absent rather than 0, so a refused query can't be read as "no failed
        // runs".
        Assert.Null(report["query"]!["total"]);
        Assert.Empty(report["runs"]!.AsArray());
    }

    [Fact]
    public async Task A_verified_query_leaves_the_status_filter_first_for_the_next_pass()
    {
        await using var tidal = TidalStandIn.Create("http://127.0.0.1:0");
        // Only username and password are set; no `Token` is given.
        var config = new ConnectorConfig { Tidal = new() { BaseUrl = await tidal.ListenAsync(), Username = "garririo", Password = "tidal-pass" } };
        var client = new TidalClient(new Skybot.SkybotCliSetup.SingleClientFactory(false), Options.Create(config),
            NullLogger<TidalClient>.Instance);
        string[] statuses = ["Completed Abnormally", "Error Occurred"];

        // A pass with a probe verifies the filter against the production-date window; the next pass does not.
        Assert.Equal("status-filter", (await client.GetFailedRunsAsync(statuses, true, default)).QueryMode);
        // The same client instance serves both passes, so any state it keeps from the probing pass
        // carries into the second.
        Assert.Equal("status-filter", (await client.GetFailedRunsAsync(statuses, false, default)).QueryMode);
    }

    [Fact]
    public async Task A_run_whose_diagnosis_throws_is_reported_undiagnosed_and_the_report_still_goes_out()
    {
        // The fake answers by method name: the query returns one failed run, 7001; the detail
        // lookup fails with an `IOException`; any other method returns run 7002 as Active.
        var client = Answering.Create<ITidalClient>(method => method switch
        {
            "GetFailedRunsAsync" => Task.FromResult(new TidalFailedRuns { Runs = [new TidalJobRun { Id = 7001, StatusName = "Error Occurred" }] }),
            "GetRunDetailAsync" => Task.FromException<TidalRunDetail?>(new IOException("The connection was reset.")),
            _ => Task.FromResult<TidalJobRun?>(new TidalJobRun { Id = 7002, StatusName = "Active" }),
        });

        var report = await new TidalCycle(client).RunAsync(
            new TidalMonitorConfig { Statuses = ["Error Occurred"], WatchRuns = ["7002"] }, false, DateTimeOffset.UtcNow, default);

        Assert.True(report.Query.Ok);
        // The failing detail lookup must not abort the cycle. The run is still listed, with
        // `Enriched` false, and the watched run is still reported.
        Assert.False(Assert.Single(report.Runs).Enriched);
        Assert.Equal("7002", Assert.Single(report.Watched).RunId);
    }

    /// <summary>Enables Tidal monitoring in the cloud, starts the Agent's service host against both
    /// stand-ins, and returns the first Tidal report the cloud receives.</summary>
    private static async Task<JsonNode> FirstReportAsync(string user, string password)
    {
        await using var cloud = CloudStandIn.Create("http://127.0.0.1:0");
        await using var tidal = TidalStandIn.Create("http://127.0.0.1:0");
        var config = new JsonObject
        {
            ["enabled"] = true,
            ["intervalSeconds"] = 30,
            ["statuses"] = new JsonArray("Completed Abnormally", "Error Occurred"),
            ["watchRuns"] = new JsonArray("5004"),
        };
        // The pairing token and the Tidal connection reach the Agent only through these
        // environment variables.
        return await MonitoringLoopTests.FirstReportAsync(cloud, "tidal", config, new()
        {
            ["Connector__Cloud__PairingToken"] = "tok-tidal",
            ["Connector__Tidal__BaseUrl"] = await tidal.ListenAsync(),
            ["Connector__Tidal__Username"] = user,
            ["Connector__Tidal__Password"] = password,
            ["Connector__Tidal__Token"] = "",
        });
    }
}
