/*
 * Takes Skybot connection settings either from command-line options with the API token piped on
 * standard input (Run) or from prompts (RunInteractive), and merges them into the Connector
 * section of a JSON settings file through Save. Both paths check the address with UrlProblem, turn
 * the values into SkybotOptions with ToOptions, and check them through the TestSkybot hook, which
 * by default calls RealTest. Run saves first and only then tests, so a failed check still leaves
 * the file written. RunInteractive tests first and saves only on success or when the user
 * confirms.
 */
using System.Text.Json.Nodes;
using GarriRio.Cloud;
using GarriRio.Configuration;

namespace GarriRio.Skybot;

/// <summary>
/// <c>GarriRio setup skybot</c>: points the Agent at a Skybot server. The cloud part is the ordinary Agent pairing, the
/// Skybot part is the server address plus an API token the administrator generates in Skybot for the service account the Agent will
/// act as. The token is read from standard input so it never appears in a process listing.
/// </summary>
public static class SkybotCliSetup
{
    /// <summary>
    /// Options without a value; they are stored with a null value, so their presence must be read
    /// with Has, not Get.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    {
        "--skybot-api-token-stdin", "--allow-self-signed", "--test", "--no-restart",
    };

    /// <summary>
    /// Options that consume the next argument. A next argument starting with "--" is not taken as
    /// the value, so "--token --test" fails with "--token needs a value." instead of storing
    /// "--test" as the token.
    /// </summary>
    private static readonly HashSet<string> Valued = new(StringComparer.Ordinal)
    {
        "--token", "--skybot-url", "--cloud-url", "--config",
    };

    public const string Usage =
        """
        Usage:
          sudo GarriRio setup skybot          (interactive: asks for everything, tests it, restarts the service)

          GarriRio setup skybot --token <pairing-token> --skybot-url <url> --skybot-api-token-stdin
                                     [--cloud-url <url>] [--allow-self-signed] [--config <path>] [--test] [--no-restart]

          --token                   Pairing token from Integrations -> Skybot Scheduler -> Add an Agent.
          --skybot-url              The address users open Skybot with, e.g. https://skybot:8008/automate-schedule
          --skybot-api-token-stdin  Read the Skybot API token (sbt_...) from standard input.
          --cloud-url               Only when told to: overrides the built-in cloud address.
          --allow-self-signed       Accept an untrusted certificate from the Skybot host.
          --config                  Settings file to write (default: appsettings.Production.json beside the Agent).
          --test                    Call Skybot with the token before finishing.
          --no-restart              Don't restart the garririo service afterwards.
        """;

    /// <summary>Hook for tests: the real call does a network request the test run can't make.</summary>
    internal static Func<SkybotOptions, SkybotTestResult> TestSkybot { get; set; } = RealTest;

    public static int Run(string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        // Help is looked for across all arguments before any parsing, so "--bogus --help" prints
        // usage and returns 0 rather than an unknown-option error.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            stdout.WriteLine(Usage);
            return 0;
        }

        // A repeated option overwrites the earlier entry, so the last occurrence wins.
        var opts = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            var a = args[i];
            // Named explicitly so the user gets told why, instead of the generic unknown-option
            // message.
            if (a == "--skybot-api-token")
            {
                return CliSetup.Fail(stderr,
                    "--skybot-api-token is not accepted on the command line; use --skybot-api-token-stdin and pipe it in.");
            }

            if (Flags.Contains(a))
            {
                opts[a] = null;
                continue;
            }

            // Trace: ["--token", "abc", "--test"] stores "--token"="abc" with i advanced to 1,
            // then "--test" as a flag.
            if (Valued.Contains(a) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                opts[a] = args[++i];
                continue;
            }

            stderr.WriteLine(Valued.Contains(a) ? $"{a} needs a value." : $"Unknown option '{a}'.");
            stderr.WriteLine(Usage);
            // Exit code 2 marks a usage error.
            return 2;
        }

        // Get returns null both for an absent option and for a flag, which is why Has exists.
        string? Get(string k) => opts.TryGetValue(k, out var v) ? v : null;
        bool Has(string k) => opts.ContainsKey(k);

        var token = Get("--token");
        var skybotUrl = Get("--skybot-url");
        if (string.IsNullOrWhiteSpace(token))
        {
            return CliSetup.Fail(stderr, "--token is required.");
        }

        // UrlProblem treats null as a problem, so a missing --skybot-url is also refused here.
        var urlProblem = UrlProblem(skybotUrl);
        if (urlProblem is not null)
        {
            return CliSetup.Fail(stderr, $"--skybot-url {urlProblem}");
        }

        if (!Has("--skybot-api-token-stdin"))
        {
            return CliSetup.Fail(stderr, "--skybot-api-token-stdin is required.");
        }

        // Standard input is read only after every argument check has passed, and ReadToEnd waits
        // for the stream to close; surrounding whitespace such as a trailing newline from echo is
        // trimmed.
        var apiToken = (stdin.ReadToEnd() ?? "").Trim();
        if (apiToken.Length == 0)
        {
            return CliSetup.Fail(stderr, "No API token was received on standard input.");
        }

        // The null-forgiving operators rest on the checks above. SkybotUrl is trimmed here,
        // CloudUrl is passed as given.
        var values = new SetupValues
        {
            Token = token!,
            CloudUrl = Get("--cloud-url"),
            SkybotUrl = skybotUrl!.Trim(),
            ApiToken = apiToken,
            AllowSelfSigned = Has("--allow-self-signed"),
        };
        var config = Get("--config") ?? CliSetup.DefaultConfigPath();
        try
        {
            Save(config, values);
        }
        catch (Exception ex)
        {
            return CliSetup.Fail(stderr, $"Could not save {config}: {ex.Message}");
        }

        stdout.WriteLine($"Saved {config}.");

        // Saving already happened, so a failed check returns 1 with the settings left on disk, as
        // the message says.
        if (Has("--test"))
        {
            var result = TestSkybot(ToOptions(values));
            if (!result.Success)
            {
                stderr.WriteLine($"Skybot check FAILED: {result.Detail}");
                stderr.WriteLine("Settings were saved; fix them and run setup again.");
                return 1;
            }

            stdout.WriteLine($"Skybot check OK: {result.Detail}");
        }

        if (!Has("--no-restart"))
        {
            CliSetup.ReportRestart(stdout);
        }

        return 0;
    }

    /// <summary>Ask for everything, test it, then save and restart. The API token is asked for with hidden input.</summary>
    public static int RunInteractive(CliSetup.ISetupConsole io, string? configPath = null, string? presetToken = null)
    {
        var config = configPath ?? CliSetup.DefaultConfigPath();
        JsonObject root;
        // An unreadable file only costs the prompts their defaults here; Save loads the file again
        // without this catch, so a file that still fails to load is reported there as "Could not
        // save".
        try
        {
            root = CliSetup.LoadOrEmpty(config);
        }
        catch
        {
            root = new JsonObject();
        }

        // Existing values are read only to offer them as defaults; the pattern match yields null
        // when there is no Connector section.
        var cloud = CliSetup.FindSection(root, "Connector") is { } c ? CliSetup.FindSection(c, "Cloud") : null;
        var skybot = CliSetup.FindSection(root, "Connector") is { } c2 ? CliSetup.FindSection(c2, "Skybot") : null;

        io.WriteLine("SOLSANEX Incident Connector setup — Skybot Scheduler");
        io.WriteLine("Press Enter to keep a value shown in [brackets]. Ctrl+C to cancel without saving.");
        io.WriteLine("");

        // A preset token skips the prompt entirely.
        var token = presetToken ?? CliSetup.AskRequired(io, "Pairing token (from Integrations -> Skybot Scheduler)",
            (string?)cloud?["PairingToken"], mask: true);
        if (token is null) return CliSetup.Cancelled(io);

        string? skybotUrl;
        // Asks again until the address passes UrlProblem or the user cancels.
        while (true)
        {
            skybotUrl = CliSetup.AskRequired(io, "Skybot address (e.g. https://skybot:8008/automate-schedule)",
                (string?)skybot?["BaseUrl"]);
            if (skybotUrl is null) return CliSetup.Cancelled(io);
            var problem = UrlProblem(skybotUrl);
            if (problem is null) break;
            io.WriteLine("  That address " + problem);
        }

        io.WriteLine("  The API token comes from Skybot: open the user SOLSANEX Incident Management acts as, then API Tokens > Create.");
        var apiToken = CliSetup.AskSecret(io, "Skybot API token", (string?)skybot?["ApiToken"]);
        if (apiToken is null) return CliSetup.Cancelled(io);

        // The default is "y" only when the stored setting is exactly true.
        var self = CliSetup.AskChoice(io, "Accept a self-signed certificate from Skybot? (y/n)",
            (bool?)skybot?["AllowSelfSignedCertificate"] == true ? "y" : "n", "y", "n") == "y";

        // No CloudUrl is set, so Save takes the cloud address from the pairing token or leaves the
        // stored one.
        var values = new SetupValues { Token = token, SkybotUrl = skybotUrl.Trim(), ApiToken = apiToken.Trim(), AllowSelfSigned = self };

        io.WriteLine("");
        io.WriteLine("Checking Skybot with the API token…");
        // Tested before saving, so a bad token can be caught without touching the file.
        var result = TestSkybot(ToOptions(values));
        if (result.Success)
        {
            io.WriteLine($"  Skybot check OK: {result.Detail}");
        }
        else
        {
            io.WriteLine($"  Skybot check FAILED: {result.Detail}");
            if (CliSetup.AskChoice(io, "Save anyway? (y/n)", "n", "y", "n") != "y") return CliSetup.Cancelled(io);
        }

        try
        {
            Save(config, values);
        }
        catch (Exception ex)
        {
            io.WriteLine($"Could not save {config}: {ex.Message}");
            io.WriteLine("Run setup with sudo (or as an administrator).");
            return 2;
        }

        io.WriteLine("Saved.");
        CliSetup.ReportRestart(new CliSetup.ConsoleWriter(io));
        io.WriteLine("Next: in SOLSANEX Incident Management, pick this Agent on your Skybot Connection and click Test actions.");
        // Returns 1 when the user chose to save despite a failed check.
        return result.Success ? 0 : 1;
    }

    /// <summary>
    /// Merges into the existing file: Section reuses or creates each object, so keys not written
    /// below keep their current values.
    /// </summary>
    public static void Save(string path, SetupValues v)
    {
        var root = CliSetup.LoadOrEmpty(path);
        var connector = CliSetup.Section(root, "Connector");
        var cloud = CliSetup.Section(connector, "Cloud");
        var solsanex = CliSetup.Section(connector, "Solsanex");
        var skybot = CliSetup.Section(connector, "Skybot");

        cloud["PairingToken"] = v.Token;

        // The cloud address comes from the pairing token; an explicit --cloud-url is used only when the token carries none.
        var tokenUrl = PairingToken.CloudUrl(v.Token) ?? v.CloudUrl;
        // When neither source gives an address, the stored Cloud BaseUrl is left untouched.
        if (tokenUrl is { Length: > 0 })
        {
            cloud["BaseUrl"] = tokenUrl;
        }

        skybot["BaseUrl"] = v.SkybotUrl;
        skybot["ApiToken"] = v.ApiToken;
        skybot["AllowSelfSignedCertificate"] = v.AllowSelfSigned;

        // Without a configured SOLSANEX server address, the Agent must not try to find one.
        if (string.IsNullOrWhiteSpace((string?)solsanex["BaseUrl"]))
        {
            // Only applied while Solsanex BaseUrl is blank; with an address present, an existing
            // AdapterPreference is kept.
            solsanex["AdapterPreference"] = "None";
        }

        CliSetup.Write(path, root);
    }

    internal static SkybotOptions ToOptions(SetupValues v) => new()
    {
        BaseUrl = v.SkybotUrl,
        ApiToken = v.ApiToken,
        AllowSelfSignedCertificate = v.AllowSelfSigned,
    };

    internal static string? UrlProblem(string? url) =>
        !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
        ? null
        : "must be an http(s) address, e.g. https://skybot:8008/automate-schedule";

    private static SkybotTestResult RealTest(SkybotOptions options)
    {
        // The client is given a ConnectorConfig holding only these Skybot options and a logger
        // that discards output.
        var client = new SkybotClient(new SingleClientFactory(options.AllowSelfSignedCertificate),
            Microsoft.Extensions.Options.Options.Create(new ConnectorConfig { Skybot = options }), Microsoft.Extensions.Logging.Abstractions.NullLogger<SkybotClient>.Instance);
        // The check is cut off after 45 seconds; the CLI waits for it synchronously.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        return client.TestAsync(cts.Token).GetAwaiter().GetResult();
    }

    /// <summary>Settings collected by setup.</summary>
    public sealed record SetupValues
    {
        public required string Token { get; init; }
        public string? CloudUrl { get; init; }
        public required string SkybotUrl { get; init; }
        public required string ApiToken { get; init; }
        public bool AllowSelfSigned { get; init; }
    }

    /// <summary>Single-use client factory carrying the self-signed-cert choice, for the test call before config is saved.</summary>
    internal sealed class SingleClientFactory(bool allowSelfSigned) : System.Net.Http.IHttpClientFactory
    {
        /// <summary>
        /// The name is ignored, and each call builds a new handler and client.
        /// </summary>
        public System.Net.Http.HttpClient CreateClient(string name)
        {
            var handler = new System.Net.Http.HttpClientHandler();
            // Certificate validation is switched off only when the self-signed choice was made.
            if (allowSelfSigned) handler.ServerCertificateCustomValidationCallback = System.Net.Http.HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            return new System.Net.Http.HttpClient(handler);
        }
    }
}
