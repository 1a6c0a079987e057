/*
 * Configures an Agent's Grafana connection from the command line, either from arguments (Run) or
 * by prompting (RunInteractive). Both paths check the Grafana address with UrlProblem and gather a
 * SetupValues. Save then merges those values into the JSON settings file. The connection check
 * goes through the replaceable TestGrafana delegate, which ToOptions feeds. Run saves first and
 * tests afterwards only with --test. RunInteractive always tests first and saves a failing setup
 * only if the user confirms.
 */
using System.Text.Json.Nodes;

using Microsoft.Extensions.Http;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.Skybot;

namespace GarriRio.Grafana;

/// <summary>
/// The Grafana half of <c>GarriRio setup</c>. It takes the Grafana address, the pairing token and a
/// Grafana service-account token. The cloud address comes from the pairing token where it can.
///
/// It writes the pairing token and this Connection's Grafana fields and leaves the rest of the
/// configuration alone.
/// </summary>
public static class GrafanaCliSetup
{
    /// <summary>
    /// Printed for --help and again after any argument-parsing error.
    /// </summary>
    public const string Usage = """
        Usage:
          sudo GarriRio setup grafana         (interactive: asks for everything, tests it, restarts the service)

          GarriRio setup grafana --token <pairing-token> --grafana-url <url> --grafana-api-token-stdin
                                      [--cloud-url <url>] [--allow-self-signed] [--config <path>] [--test] [--no-restart]

          --token                    Pairing token from Integrations -> Grafana -> Add an Agent.
          --grafana-url              The address users open Grafana with, e.g. https://grafana.corp.local:3000
                                     (include any sub-path, e.g. https://tools.corp.local/grafana).
          --grafana-api-token-stdin  Read the service-account token (glsa_...) from standard input.
          --cloud-url                Only when told to: overrides the built-in cloud address.
          --allow-self-signed        Accept an untrusted certificate from the Grafana host.
          --config                   Settings file to write (default: appsettings.Production.json beside the Agent).
          --test                     Call Grafana with the token before finishing.
          --no-restart               Don't restart the garririo service afterwards.
        """;

    /// <summary>
    /// Options that take no value; parsing stores them with a null value, so only their presence
    /// matters.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    {
        "--grafana-api-token-stdin", "--allow-self-signed", "--test", "--no-restart",
    };

    /// <summary>
    /// Options that take the next argument as their value, unless that argument itself starts with
    /// "--".
    /// </summary>
    private static readonly HashSet<string> Valued = new(StringComparer.Ordinal)
    {
        "--token", "--grafana-url", "--cloud-url", "--config",
    };

    /// <summary>Grafana call as a function, so tests don't go over the network.</summary>
    internal static Func<GrafanaOptions, TestResult> TestGrafana { get; set; } = RealTest;

    /// <summary>
    /// Returns 0 after help or success, 2 for an unknown option or a missing value, and 1 when the
    /// --test check fails; other validation failures return whatever CliSetup.Fail returns.
    /// </summary>
    public static int Run(string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        if (args.Contains("--help") || args.Contains("-h"))
        {
            stdout.WriteLine(Usage);
            return 0;
        }

        var opts = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // The service-account token is only ever read from standard input; this option is
            // refused as soon as it is seen.
            if (a == "--grafana-api-token")
            {
                return CliSetup.Fail(stderr, "--grafana-api-token is not accepted on the command line; " +
                    "use --grafana-api-token-stdin and pipe it in.");
            }
            // For example, "--token abc --test" gives opts["--token"]="abc" and
            // opts["--test"]=null, while "--token --test" reports "--token needs a value." and
            // returns 2. A repeated option keeps its last value.
            if (Flags.Contains(a)) opts[a] = null;
            else if (Valued.Contains(a) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
                opts[a] = args[++i];
            else
            {
                stderr.WriteLine(Valued.Contains(a) ? a + " needs a value." : "Unknown option '" + a + "'.");
                stderr.WriteLine(Usage); return 2;
            }
        }
        // O gives null both for an absent option and for a flag, so flags must be checked with F.
        string? O(string k) => opts.TryGetValue(k, out var v) ? v : null;
        bool F(string k) => opts.ContainsKey(k);

        var token = O("--token");
        var grafanaUrl = O("--grafana-url");
        if (string.IsNullOrWhiteSpace(token)) return CliSetup.Fail(stderr, "--token is required.");
        var urlProblem = UrlProblem(grafanaUrl);
        if (urlProblem != null) return CliSetup.Fail(stderr, "--grafana-url " + urlProblem);
        if (!F("--grafana-api-token-stdin"))
            return CliSetup.Fail(stderr, "--grafana-api-token-stdin is required.");
        // All of standard input is read and trimmed, so a piped token with a trailing newline
        // still works.
        var apiToken = (stdin.ReadToEnd() ?? "").Trim();
        if (apiToken.Length == 0)
            return CliSetup.Fail(stderr, "No service-account token was received on standard input.");

        var values = new SetupValues
        {
            Token = token!,
            CloudUrl = O("--cloud-url"),
            GrafanaUrl = grafanaUrl!.Trim(),
            ApiToken = apiToken,
            AllowSelfSigned = F("--allow-self-signed"),
        };
        var path = O("--config") ?? CliSetup.DefaultConfigPath();
        // Saving happens before the optional check, so a failed --test still leaves the new
        // settings on disk.
        try { Save(path, values); }
        catch (Exception ex) { return CliSetup.Fail(stderr, "Could not save " + path + ": " + ex.Message); }
        stdout.WriteLine("Saved " + path + ".");

        // With --test the check runs synchronously against the options built from the just-saved
        // values.
        if (F("--test"))
        {
            var result = TestGrafana(ToOptions(values));
            if (!result.Success)
            {
                stderr.WriteLine("Grafana check FAILED: " + result.Detail);
                stderr.WriteLine("Settings were saved; fix them and run setup again.");
                return 1;
            }
            stdout.WriteLine("Grafana check OK: " + result.Detail);
        }

        // The restart report is skipped only with --no-restart.
        if (!F("--no-restart")) CliSetup.ReportRestart(stdout);
        return 0;
    }

    /// <summary>
    /// Existing settings are shown as defaults; a presetToken skips the pairing-token prompt
    /// entirely.
    /// </summary>
    public static int RunInteractive(CliSetup.ISetupConsole io, string? configPath = null,
        string? presetToken = null)
    {
        var path = configPath ?? CliSetup.DefaultConfigPath();
        JsonObject existing;
        // If the file cannot be read, the prompts simply show no defaults. Save reads the file
        // again later and can still fail there.
        try { existing = CliSetup.LoadOrEmpty(path); } catch { existing = new JsonObject(); }
        var connector = CliSetup.FindSection(existing, "Connector");
        var cloud = connector == null ? null : CliSetup.FindSection(connector, "Cloud");
        var grafana = connector == null ? null : CliSetup.FindSection(connector, "Grafana");

        io.WriteLine("SOLSANEX Incident Connector setup — Grafana");
        io.WriteLine("Press Enter to keep a value shown in [brackets]. Ctrl+C to cancel without saving.");
        io.WriteLine("");

        var token = presetToken ?? CliSetup.AskRequired(io, "Pairing token (from Integrations -> Grafana)",
            (string?)cloud?["PairingToken"], mask: true);
        // A null answer from any prompt means the user cancelled, and nothing is written.
        if (token == null) return CliSetup.Cancelled(io);

        string? grafanaUrl;
        // Asks again until the address passes UrlProblem or the user cancels.
        while (true)
        {
            grafanaUrl = CliSetup.AskRequired(io, "Grafana address (e.g. https://grafana.corp.local:3000)",
                (string?)grafana?["BaseUrl"], mask: false);
            if (grafanaUrl == null) return CliSetup.Cancelled(io);
            var problem = UrlProblem(grafanaUrl);
            if (problem == null) break;
            io.WriteLine("  That address " + problem);
        }

        io.WriteLine("  The token comes from Grafana: Administration > Users and access > Service accounts. Add one named");
        io.WriteLine("  SOLSANEX Incident Management with the Editor role, then click Add service account token.");
        var apiToken = CliSetup.AskSecret(io, "Service account token", (string?)grafana?["ApiToken"]);
        if (apiToken == null) return CliSetup.Cancelled(io);
        // The default answer is "y" only when the existing AllowSelfSignedCertificate setting is
        // true.
        var allowSelf = CliSetup.AskChoice(io, "Accept a self-signed certificate from Grafana? (y/n)",
            (bool?)grafana?["AllowSelfSignedCertificate"] == true ? "y" : "n", "y", "n") == "y";

        var values = new SetupValues
        {
            Token = token, GrafanaUrl = grafanaUrl.Trim(), ApiToken = apiToken.Trim(),
            AllowSelfSigned = allowSelf,
        };

        io.WriteLine("");
        io.WriteLine("Checking Grafana with the token…");
        // Here the check runs before saving. If it fails, declining "Save anyway" returns through
        // Cancelled without writing anything.
        var check = TestGrafana(ToOptions(values));
        if (check.Success) io.WriteLine("  Grafana check OK: " + check.Detail);
        else
        {
            io.WriteLine("  Grafana check FAILED: " + check.Detail);
            if (CliSetup.AskChoice(io, "Save anyway? (y/n)", "n", "y", "n") != "y") return CliSetup.Cancelled(io);
        }

        try { Save(path, values); }
        catch (Exception ex)
        {
            io.WriteLine("Could not save " + path + ": " + ex.Message);
            io.WriteLine("Run setup with sudo (or as an administrator).");
            return 2;
        }
        io.WriteLine("Saved.");
        CliSetup.ReportRestart(new CliSetup.ConsoleWriter(io));
        io.WriteLine("Next: in SOLSANEX Incident Management, open your Grafana Connection's \"Update Grafana when acknowledged\",");
        io.WriteLine("choose Through an Agent, pick this Agent and click Save & test.");
        // A setup saved despite a failed check still returns 1.
        return check.Success ? 0 : 1;
    }

    /// <summary>Writes the pairing token and the Grafana fields, leaving the rest of the file as it is.</summary>
    public static void Save(string path, SetupValues v)
    {
        // The file is loaded again here rather than reusing RunInteractive's copy, so Save works
        // the same when called from either path.
        var root = CliSetup.LoadOrEmpty(path);
        var connector = CliSetup.Section(root, "Connector");
        var cloud = CliSetup.Section(connector, "Cloud");
        var solsanex = CliSetup.Section(connector, "Solsanex");
        var grafana = CliSetup.Section(connector, "Grafana");

        cloud["PairingToken"] = v.Token;
        // A cloud address carried in the pairing token takes priority over --cloud-url. If neither
        // exists, the existing Cloud BaseUrl is left as it was. The interactive path never sets
        // CloudUrl.
        var cloudUrl = PairingToken.CloudUrl(v.Token) ?? v.CloudUrl;
        if (!string.IsNullOrEmpty(cloudUrl)) cloud["BaseUrl"] = cloudUrl;

        grafana["BaseUrl"] = v.GrafanaUrl.TrimEnd('/');
        grafana["ApiToken"] = v.ApiToken;
        grafana["AllowSelfSignedCertificate"] = v.AllowSelfSigned;

        // With no SOLSANEX address configured, the SOLSANEX adapter is switched off; an existing SOLSANEX
        // address keeps its preference.
        if (string.IsNullOrWhiteSpace((string?)solsanex["BaseUrl"]))
            solsanex["AdapterPreference"] = "None";

        CliSetup.Write(path, root);
    }

    /// <summary>
    /// Builds only the Grafana options the check needs; the pairing token and cloud address play no
    /// part in it.
    /// </summary>
    internal static GrafanaOptions ToOptions(SetupValues v) => new()
    {
        BaseUrl = v.GrafanaUrl.TrimEnd('/'),
        ApiToken = v.ApiToken,
        AllowSelfSignedCertificate = v.AllowSelfSigned,
    };

    internal static string? UrlProblem(string? url)
    {
        if (string.IsNullOrWhiteSpace(url) || !Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
            || (u.Scheme != Uri.UriSchemeHttps && u.Scheme != Uri.UriSchemeHttp))
            return "must be an http(s) address, e.g. https://grafana.corp.local:3000";
        return null;
    }

    /// <summary>Checks the token against Grafana's permissions.</summary>
    private static TestResult RealTest(GrafanaOptions options)
    {
        // The HTTP client honours the self-signed setting, and the Grafana options are wrapped in
        // a fresh ConnectorConfig for this single check.
        var client = new GrafanaClient(
            new SkybotCliSetup.SingleClientFactory(options.AllowSelfSignedCertificate),
            Options.Create(new ConnectorConfig { Grafana = options }),
            NullLogger<GrafanaClient>.Instance);
        // The permissions call blocks synchronously and is cancelled after 45 seconds;
        // EvaluatePermissions turns its result into the pass/fail and message.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        var (ok, detail) = GrafanaClient.EvaluatePermissions(
            client.GetPermissionsAsync(cts.Token).GetAwaiter().GetResult());
        return new TestResult(ok, detail);
    }

    /// <summary>
    /// CloudUrl is optional because the pairing token can supply the cloud address.
    /// </summary>
    public sealed record SetupValues
    {
        public required string Token { get; init; }
        public string? CloudUrl { get; init; }
        public required string GrafanaUrl { get; init; }
        public required string ApiToken { get; init; }
        public bool AllowSelfSigned { get; init; }
    }

    /// <summary>
    /// Detail is the message printed after "Grafana check OK: " or "Grafana check FAILED: ".
    /// </summary>
    public sealed record TestResult(bool Success, string Detail);
}
