/*
 * Runs a read-only sequence of calls against the configured Client Manager and writes a transcript
 * of them to a text file. Run loads settings from the JSON files and environment variables, then
 * drives one TidalClient whose HTTP clients come from RecordingFactory. Each Recorder appends
 * every request and response to the shared StringBuilder, while Step adds section headings to it
 * and progress lines to standard output, so the transcript follows call order. After the settings
 * check, exits go through Finish, which writes the file. A cancellation from the five-minute limit
 * is the exception: it propagates without writing.
 */
using GarriRio.Configuration;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging.Abstractions;

#pragma warning disable CA1031

namespace GarriRio.Tidal;

/// <summary>
/// `GarriRio tidal-diagnose`: walks the whole Tidal conversation once
/// and saves both what the Client Manager answered AND what the Agent sent
/// to tidal-diagnostics.txt. Read it before sending it on - it contains
/// Tidal's responses (job names, paths, output of jobs).
/// </summary>
public static class TidalDiagnostics
{
    /// <summary>
    /// The longest body kept per request or response. For example, a 10,000-character body keeps
    /// its first 8,000 characters plus a note of 2,000 more.
    /// </summary>
    private const int MaxBodyChars = 8000;

    /// <summary>
    /// Returns 0 when the steps ran to the end, even if the failed-run or inventory step logged a
    /// failure. Returns 1 when the probe failed or an uncaught error stopped the run. Unknown
    /// arguments are ignored, and '--out' with no value after it keeps the default file in the
    /// current directory.
    /// </summary>
    public static int Run(string[] args, TextWriter stdout, TextWriter stderr)
    {
        var outPath = "tidal-diagnostics.txt";
        for (var i = 0; i < args.Length; i++)
        {
            if (args[i] == "--out" && i + 1 < args.Length)
            {
                outPath = args[++i];
            }
            else if (args[i] is "--help" or "-h")
            {
                stdout.WriteLine("Usage: GarriRio tidal-diagnose [--out <file>]   (read-only; saves Tidal's answers for support)");
                return 0;
            }
        }

        // Only a blank BaseUrl stops the run here; missing credentials are left for the probe to
        // report.
        var config = LoadConfig();
        if (string.IsNullOrWhiteSpace(config.Tidal.BaseUrl))
        {
            return CliSetup.Fail(stderr, "This Agent is not set up for Tidal. Run 'GarriRio setup tidal' first.");
        }

        var log = new System.Text.StringBuilder();
        // Writes a heading to the transcript and a progress line to the console.
        void Step(string title)
        {
            log.AppendLine();
            log.AppendLine($"### {title}");
            stdout.WriteLine(title + "…");
        }

        log.AppendLine("SOLSANEX Incident Connector — Tidal diagnostics");
        log.AppendLine($"Agent version: {ConnectorVersion.Current}");
        log.AppendLine($"Run at (UTC):  {DateTimeOffset.UtcNow:u}");
        log.AppendLine($"Tidal address: {config.Tidal.BaseUrl}");
        // Records only which sign-in mode is used and the user name; the secret values are never
        // appended.
        log.AppendLine($"Signs in with: {(string.IsNullOrWhiteSpace(config.Tidal.Token) ? "user '" + config.Tidal.Username + "'" : "an API token")}");
        log.AppendLine("Passwords and tokens are NOT in this file. Response bodies ARE: read it before sending it on.");
        log.AppendLine(new string('=', 78));

        // The recorder writes into the same log, so request and response lines fall under the
        // current Step heading.
        var factory = new RecordingFactory(config.Tidal.AllowSelfSignedCertificate, log);
        var client = new TidalClient(factory, Microsoft.Extensions.Options.Options.Create(config), NullLogger<TidalClient>.Instance);
        // A five-minute limit for the whole run. Every catch below excludes
        // OperationCanceledException, so a timeout escapes Run without saving the transcript.
        using var cts = new CancellationTokenSource(TimeSpan.FromMinutes(5));

        try
        {
            var ct = cts.Token;

            Step("Probe (find the API, sign in, read status names)");
            var probe = client.ProbeAsync(ct).GetAwaiter().GetResult();
            log.AppendLine($">> {(probe.Reachable && probe.Authenticated ? "OK" : "FAILED")}: {TidalCliSetup.Describe(probe)} {probe.Detail}");
            // Without a working sign-in, the remaining calls are skipped and the partial
            // transcript is still saved.
            if (!probe.Reachable || !probe.Authenticated)
            {
                return Finish(outPath, log, stdout, ok: false);
            }

            Step("Failed job runs (every documented query form, until one works)");
            // Fixed status names passed to the failed-run query.
            var statuses = new[] { "Completed Abnormally", "Error Occurred", "Aborted", "Orphaned", "Unrecoverable", "Timed Out", "Agent Unavailable" };
            TidalFailedRuns? failed = null;
            // A failure here is logged and the run continues. failed stays null, so the single-run
            // steps are skipped.
            try
            {
                failed = client.GetFailedRunsAsync(statuses, verify: true, ct).GetAwaiter().GetResult();
                log.AppendLine($">> OK: {failed.Runs.Count} run(s) in a failure status, via \"{failed.QueryMode}\".");
                foreach (var r in failed.Runs.Take(10))
                {
                    log.AppendLine($"   run {r.Id} reruns={r.Reruns} status=\"{r.StatusName}\" path={TidalPaths.Of(r.FullPath, r.ParentName, r.Name)} exit={r.ExitCode}");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.AppendLine($">> FAILED: {ex.Message}");
            }

            // Only the first failed run is read back and has its output fetched. Errors from these
            // two calls have no local handler, so they fall to the outer catch and stop the run.
            var first = failed?.Runs.FirstOrDefault();

            if (first is not null)
            {
                Step($"One run, read back (run {first.Id})");
                var again = client.GetRunAsync(first.Id, ct).GetAwaiter().GetResult();
                log.AppendLine($">> {(again is null ? "NOT FOUND" : $"status \"{again.StatusName}\", reruns {again.Reruns}")}");

                Step($"Its output (run {first.Id})");
                var output = client.GetOutputAsync(first.Id, ct).GetAwaiter().GetResult();
                log.AppendLine($">> {(output.Success ? "OK" : "FAILED")}: {output.Detail}");
            }

            Step("Job definitions (the picker), first 50");
            try
            {
                // Asks for at most 50 definitions and lists the first 10 of them.
                var jobs = client.GetInventoryAsync(50, ct).GetAwaiter().GetResult();
                log.AppendLine($">> OK: {jobs.Jobs.Count} job(s).");
                foreach (var j in jobs.Jobs.Take(10))
                {
                    log.AppendLine($"   {(j.IsGroup ? "[group] " : "")}{j.Path}");
                }
            }
            catch (Exception ex) when (ex is not OperationCanceledException)
            {
                log.AppendLine($">> FAILED: {ex.Message}");
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            log.AppendLine($">> STOPPED: {ex.GetType().Name}: {ex.Message}");
            return Finish(outPath, log, stdout, ok: false);
        }

        return Finish(outPath, log, stdout, ok: true);
    }

    /// <summary>
    /// Writes the transcript, replacing any existing file, and prints its full path. A write
    /// failure throws out of Run.
    /// </summary>
    private static int Finish(string path, System.Text.StringBuilder log, TextWriter stdout, bool ok)
    {
        File.WriteAllText(path, log.ToString());
        stdout.WriteLine();
        stdout.WriteLine("Saved " + Path.GetFullPath(path) + ".");
        stdout.WriteLine("Read it before sending it on: it contains what Tidal answered (job names, paths and output).");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Later sources override earlier ones: the Production file over the base file, and environment
    /// variables over both. Both files are optional and are read from the executable's directory. A
    /// missing Connector section yields a default ConnectorConfig.
    /// </summary>
    private static ConnectorConfig LoadConfig()
    {
        var configuration = new Microsoft.Extensions.Configuration.ConfigurationBuilder()
            .SetBasePath(AppContext.BaseDirectory)
            .AddJsonFile("appsettings.json", optional: true)
            .AddJsonFile("appsettings.Production.json", optional: true)
            .AddEnvironmentVariables()
            .Build();
        return configuration.GetSection("Connector").Get<ConnectorConfig>() ?? new ConnectorConfig();
    }

    /// <summary>
    /// Hands TidalClient HTTP clients that write every request and response
    /// (method, address, status, body clipped to MaxBodyChars) to the
    /// transcript, including requests that fail.
    /// </summary>
    private sealed class RecordingFactory : IHttpClientFactory
    {
        private readonly bool allowSelfSigned;
        private readonly System.Text.StringBuilder log;

        public RecordingFactory(bool allowSelfSigned, System.Text.StringBuilder log)
        {
            this.allowSelfSigned = allowSelfSigned;
            this.log = log;
        }

        /// <summary>
        /// Creates a fresh handler and client on every call. Certificate validation is switched off
        /// only when the setting asks for it.
        /// </summary>
        public HttpClient CreateClient(string name)
        {
            var handler = new HttpClientHandler();
            if (allowSelfSigned)
            {
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }

            return new HttpClient(new Recorder(log) { InnerHandler = handler });
        }
    }

    private sealed class Recorder(System.Text.StringBuilder log) : DelegatingHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            // The request is logged before it is sent, so a request that then throws still
            // appears, followed by its error line.
            log.AppendLine($"-> {request.Method} {request.RequestUri}");
            if (request.Content != null)
            {
                log.AppendLine("   " + Clip(await request.Content.ReadAsStringAsync(ct)));
            }

            try
            {
                var response = await base.SendAsync(request, ct);
                // The whole response body is read for the log before the response is handed back
                // to TidalClient.
                var body = await response.Content.ReadAsStringAsync(ct);
                log.AppendLine($"<- HTTP {(int)response.StatusCode} {response.Content.Headers.ContentType}");
                log.AppendLine("   " + Clip(body));
                return response;
            }
            catch (Exception ex)
            {
                // The exception type and message are logged, and the exception is rethrown
                // unchanged, so TidalClient still sees the failure.
                log.AppendLine($"<- {ex.GetType().Name}: {ex.Message}");
                throw;
            }
        }

        /// <summary>
        /// Keeps the first MaxBodyChars characters and appends a count of the characters dropped.
        /// </summary>
        private static string Clip(string s) =>
            s.Length <= MaxBodyChars ? s : s[..MaxBodyChars] + $"… [{s.Length - MaxBodyChars:N0} more characters]";
    }
}
