/*
 * Runs `tidal-diagnose --out` as a separate process against a `TidalStandIn`, with the connection
 * settings supplied only as environment variables, then checks the transcript file it writes. The
 * assertions cover each part of the conversation: the request lines, the status-name probe, the
 * failed-run query and its mode, a run's detail and output, the job list and groups. They also
 * require that the password never appears in the transcript.
 */
using GarriRio.Stubs;

namespace GarriRio.Tests;

/// <summary>`tidal-diagnose --out file` as a user runs it, settings from environment variables.</summary>
public class TidalDiagnoseTests
{
    [Fact]
    public async Task Tidal_diagnose_writes_the_whole_conversation_to_its_transcript()
    {
        await using var tidal = TidalStandIn.Create("http://127.0.0.1:0");
        // The address is read from `Urls` after `StartAsync`, so the test uses the port the server
        // actually bound.
        await tidal.StartAsync();
        var url = tidal.Urls.First();
        var path = Path.Combine(Path.GetTempPath(), $"garririo-diag-{Guid.NewGuid():N}.txt");
        try
        {
            // Double underscores in these variable names map to the nested `Connector:Tidal:*`
            // configuration keys. `Token` is set to an empty string.
            using var run = new AgentRun(AgentProcess.AgentDll, null, new Dictionary<string, string>
            {
                ["Connector__Tidal__BaseUrl"] = url,
                ["Connector__Tidal__Username"] = "garririo",
                ["Connector__Tidal__Password"] = "tidal-pass",
                ["Connector__Tidal__Token"] = "",
            }, "tidal-diagnose", "--out", path);

            Assert.True(run.WaitForExit() == 0, run.Output);
            var transcript = File.ReadAllText(path);
            Assert.Contains($"-> GET {url}/api/tes-6.5/JobRunStatus.getList", transcript);
            Assert.Contains("8 job status names read", transcript);
            Assert.Contains(">> OK: 2 run(s) in a failure status, via \"status-filter\".", transcript);
            Assert.Contains("run 5001 reruns=0 status=\"Completed Abnormally\" path=/Finance/Nightly/Load ledger exit=3", transcript);
            Assert.Contains("status \"Completed Abnormally\", reruns 0", transcript);
            Assert.Contains(">> OK: Complete output.", transcript);
            Assert.Contains(">> OK: 7 job(s).", transcript);
            Assert.Contains("[group] /Finance/Nightly", transcript);
            // The password is passed in, so it must never be echoed into the transcript.
            Assert.DoesNotContain("tidal-pass", transcript);
        }
        finally
        {
            File.Delete(path);
        }
    }
}
