/*
 * Runs the Agent's service host as a separate process against local HTTP apps for the cloud and
 * for each product, and checks the first monitoring report the cloud receives. FirstReportAsync is
 * the shared path: it starts the cloud app, stores the product's monitoring config there, adds the
 * cloud address to the environment, starts the Agent and polls the cloud's report list. Each
 * theory pairs a right password with a wrong one, so both a successful and a failed query are
 * checked. The remaining test calls GoAnywhereCycle in-process with a client from
 * Answering.Create, so no process or HTTP is involved.
 */
using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GarriRio.Cloud;
using GarriRio.GoAnywhere;
using GarriRio.Stubs;
using GarriRio.Worker;
using Microsoft.AspNetCore.Builder;

namespace GarriRio.Tests;

/// <summary>One cycle of a monitoring loop: the Agent's service host, started with no arguments and pointed at
/// the stand-ins by environment variables, reads the monitoring config from the cloud and posts its first report.</summary>
public class MonitoringLoopTests
{
    /// <summary>
    /// Port 0 lets the system pick a free port; the address actually used is read back from
    /// ListenAsync.
    /// </summary>
    private const string AnyPort = "http://127.0.0.1:0";

    [Theory]
    [InlineData("ctm-secret")]
    [InlineData("wrong")]
    public async Task ControlM_cycle_reports_the_failed_jobs_or_that_the_query_failed(string password)
    {
        // await using disposes both apps when the test ends, after the Agent run inside
        // FirstReportAsync has already been released there.
        await using var cloud = CloudStandIn.Create(AnyPort);
        await using var controlM = ControlMStandIn.Create(AnyPort);
        // The API path is appended to the listening root because the ControlM BaseUrl setting is
        // expected to include it.
        var ctmUrl = await controlM.ListenAsync() + "/automation-api";

        // An empty ApiToken leaves the username and password as the only credentials given to the
        // Agent.
        var report = await FirstReportAsync(cloud, "controlm", new JsonObject { ["enabled"] = true, ["intervalSeconds"] = 60 },
            new()
            {
                ["Connector__Cloud__PairingToken"] = "tok-controlm",
                ["Connector__ControlM__BaseUrl"] = ctmUrl,
                ["Connector__ControlM__Username"] = "ctmagent",
                ["Connector__ControlM__Password"] = password,
                ["Connector__ControlM__ApiToken"] = "",
            });

        var query = report["query"]!;
        var failed = report["failedJobs"]!.AsArray();
        if (password == "ctm-secret")
        {
            Assert.True((bool)query["ok"]!);
            Assert.Equal(["PAYROLL_EXTRACT"], failed.Select(j => (string?)j!["jobName"]));
            Assert.Equal("ctm01", (string?)report["probe"]!["servers"]![0]!["name"]);
        }
        else
        {
            // A query that could not run is stated as such, never as zero failed jobs.
            Assert.False((bool)query["ok"]!);
            Assert.Contains("login failed", (string?)query["error"]);
            Assert.Null(query["total"]);
            Assert.Empty(failed);
            // With the login refused, the probe also reports that it is not authenticated.
            Assert.False((bool)report["probe"]!["authenticated"]!);
        }
    }

    [Theory]
    [InlineData("ga-secret")]
    [InlineData("wrong")]
    public async Task GoAnywhere_cycle_reports_the_unresolved_jobs_or_that_the_query_failed(string password)
    {
        await using var cloud = CloudStandIn.Create(AnyPort);
        await using var goAnywhere = GoAnywhereStandIn.Create(AnyPort);
        var gaUrl = await goAnywhere.ListenAsync();

        // watchJobs names one job to follow. The success branch reads its status under watched,
        // while the unresolved list is expected to hold a different job.
        var config = new JsonObject { ["enabled"] = true, ["intervalSeconds"] = 30, ["certificateDays"] = 30, ["watchJobs"] = new JsonArray("4196") };
        var report = await FirstReportAsync(cloud, "goanywhere", config, new()
        {
            ["Connector__Cloud__PairingToken"] = "tok-goanywhere",
            ["Connector__GoAnywhere__BaseUrl"] = gaUrl,
            ["Connector__GoAnywhere__Username"] = "gaadmin",
            ["Connector__GoAnywhere__Password"] = password,
            ["Connector__GoAnywhere__ApiKey"] = "",
        });

        var query = report["query"]!;
        var jobs = report["jobs"]!.AsArray();
        if (password == "ga-secret")
        {
            Assert.True((bool)query["ok"]!);
            var job = Assert.Single(jobs)!;
            Assert.Equal("4195", (string?)job["jobNumber"]);
            Assert.Equal("/Default/PartnerOnboarding", (string?)job["projectPath"]);
            Assert.Equal("ACME", (string?)job["overrides"]!["partner"]);
            // Services and certificates each carry their own ok flag; the failure branch shows
            // services failing alongside the query while the report is still posted.
            Assert.Equal(3, report["services"]!["items"]!.AsArray().Count);
            Assert.Equal("partner-acme", (string?)Assert.Single(report["certificates"]!["items"]!.AsArray())!["alias"]);
            Assert.Equal("A", (string?)report["watched"]![0]!["status"]);
        }
        else
        {
            Assert.False((bool)query["ok"]!);
            Assert.Contains("rejected the Agent's credentials", (string?)query["error"]);
            Assert.Null(query["total"]);
            Assert.Empty(jobs);
            Assert.False((bool)report["services"]!["ok"]!);
        }
    }

    [Fact]
    public async Task A_GoAnywhere_job_whose_detail_cannot_be_read_is_reported_unenriched_and_the_report_still_goes_out()
    {
        // The client's answers are chosen by the name of the method called. The last arm answers
        // every other method, here with a services list of one started service.
        var client = Answering.Create<IGoAnywhereClient>(method => method switch
        {
            "GetUnresolvedJobsAsync" => Task.FromResult(new GoAnywhereUnresolvedJobs { Jobs = [new GoAnywhereJob { JobNumber = 4195 }] }),
            "GetJobDetailAsync" => Task.FromException<GoAnywhereJobDetail>(new IOException("The connection was reset.")),
            _ => Task.FromResult<IReadOnlyList<GoAnywhereService>>([new GoAnywhereService("HTTPS", "Started", 0)]),
        });

        // Runs one cycle in-process. The asserts show that a failing detail lookup only leaves
        // that job unenriched and fails neither the query nor the services section.
        var report = await new GoAnywhereCycle(client, null).RunAsync(new GoAnywhereMonitorConfig(), false, false, DateTimeOffset.UtcNow, default);

        Assert.True(report.Query.Ok);
        Assert.False(Assert.Single(report.Jobs).Enriched);
        Assert.True(report.Services!.Ok);
    }

    /// <summary>Turns the product's monitoring on at the cloud stand-in, starts the Agent's service host with
    /// <paramref name="env"/>, and waits (at most 60 s) for the first report to reach the cloud.</summary>
    internal static async Task<JsonNode> FirstReportAsync(WebApplication cloud, string product, JsonObject config, Dictionary<string, string> env)
    {
        // The cloud app starts listening here, so callers pass it in unstarted.
        var cloudUrl = await cloud.ListenAsync();
        using var http = new HttpClient { BaseAddress = new Uri(cloudUrl) };
        (await http.PutAsJsonAsync($"/stub/{product}/config", config)).EnsureSuccessStatusCode();
        // Writes into the caller's dictionary, giving the Agent the cloud address picked at run
        // time.
        env["Connector__Cloud__BaseUrl"] = cloudUrl;

        // Released when the method returns or throws, whether a report arrived or the wait ran
        // out.
        using var agent = new AgentRun(AgentProcess.AgentDll, null, env);
        var deadline = DateTime.UtcNow.AddSeconds(60);
        // Polls every 200 ms for up to 60 s and returns the first report stored for the product.
        while (DateTime.UtcNow < deadline)
        {
            var reports = await http.GetFromJsonAsync<JsonArray>($"/stub/reports/{product}");
            if (reports!.Count > 0) return reports[0]!;
            await Task.Delay(200);
        }
        // On timeout the exception message carries the Agent's captured output.
        throw new TimeoutException($"No {product} report reached the cloud within 60 s. The Agent said:\n{agent.Output}");
    }
}
