using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GarriRio.Stubs;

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
        Assert.Null(report["query"]!["total"]);
        Assert.Empty(report["runs"]!.AsArray());
    }

    /// <summary>Enables Tidal monitoring in the cloud, starts the Agent's service host against both
    /// stand-ins, and returns the first Tidal report the cloud receives.</summary>
    private static async Task<JsonNode> FirstReportAsync(string user, string password)
    {
        await using var cloud = CloudStandIn.Create("http://127.0.0.1:0");
        await using var tidal = TidalStandIn.Create("http://127.0.0.1:0");
        await cloud.StartAsync();
        await tidal.StartAsync();
        using var http = new HttpClient { BaseAddress = new Uri(cloud.Urls.First()) };
        (await http.PutAsJsonAsync("/stub/tidal/config", new
        {
            enabled = true,
            intervalSeconds = 30,
            statuses = new[] { "Completed Abnormally", "Error Occurred" },
            watchRuns = new[] { "5004" },
        })).EnsureSuccessStatusCode();

        using var agent = new AgentRun(AgentProcess.AgentDll, null, new Dictionary<string, string>
        {
            ["Connector__Cloud__BaseUrl"] = cloud.Urls.First(),
            ["Connector__Cloud__PairingToken"] = "tok-tidal",
            ["Connector__Tidal__BaseUrl"] = tidal.Urls.First(),
            ["Connector__Tidal__Username"] = user,
            ["Connector__Tidal__Password"] = password,
            ["Connector__Tidal__Token"] = "",
        });
        for (var waited = 0; waited < 60_000; waited += 250)
        {
            var reports = await http.GetFromJsonAsync<JsonArray>("/stub/reports/tidal");
            if (reports is [{ } first, ..]) return first;
            await Task.Delay(250);
        }
        throw new TimeoutException("No Tidal report reached the cloud within 60 s. The Agent wrote:\n" + agent.Output);
    }
}
