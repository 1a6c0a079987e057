/*
 * Collects pairing and connection settings in one of two ways and merges them into the settings
 * JSON through Save. Run takes them from command-line options, with the secret piped on standard
 * input, and RunInteractive takes them from prompts. Both paths check the address with UrlProblem,
 * fill a SetupValues record, turn it into TidalOptions with ToOptions and call the replaceable
 * TestTidal delegate, which by default probes through a real TidalClient with a 60-second limit.
 * Run saves before the optional test, so a failed test still leaves the settings written.
 * RunInteractive tests first, and after a failed test it saves only when the user confirms.
 */
using System.Text.Json.Nodes;
using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.Skybot;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

#pragma warning disable CA1031

namespace GarriRio.Tidal;

/// <summary>
/// `GarriRio setup tidal`: writes the Connector and Tidal sections of
/// appsettings.Production.json, tests Tidal with them, and restarts the
/// service.
///
/// The two doors are different shapes: the pairing token comes from SOLSANEX
/// (Connector:Cloud:PairingToken, BaseUrl read from the token), the
/// Tidal address and its credentials are this machine's business.
/// </summary>
public static class TidalCliSetup
{
    /// <summary>
    /// Printed for --help or -h, and after an unknown option or a missing value. The parser accepts
    /// only the names in the Flags and Valued sets, so keep those sets in step with this text.
    /// </summary>
    public const string Usage = """
        Usage:
          sudo GarriRio setup tidal        (interactive: asks for everything, tests it, restarts the service)

          GarriRio setup tidal --token <pairing-token> --tidal-url <url>
                                    (--username <user> --password-stdin | --api-token-stdin)
                                    [--cloud-url <url>] [--allow-self-signed]
                                    [--config <path>] [--test] [--no-restart]

          --token              Pairing token from Integrations -> Tidal Automation -> Add an Agent.
          --tidal-url          The Tidal Client Manager, e.g. http://tidal-cm:8080
                               (or the full API address, e.g. http://tidal-cm:8080/api/tes-6.5)
          --username           A Tidal user, with --password-stdin.
          --password-stdin     Read that user's password from standard input.
          --api-token-stdin    Read a Tidal API token (from Tidal's Token API) from standard input instead.
          --cloud-url          Only when told to: overrides the built-in cloud address.
          --allow-self-signed  Accept an untrusted certificate from the Client Manager.
          --config             Settings file to write (default: appsettings.Production.json beside the Agent).
          --test               Call Tidal with the credentials before finishing.
          --no-restart         Don't restart the garririo service afterwards.

        If the test fails, or alerts don't arrive, run:  GarriRio tidal-diagnose
        It saves what Tidal answered to a file you can send to support.
        """;

    /// <summary>
    /// Shown after every passing check in both setup paths, because the check exercises only
    /// reading.
    /// </summary>
    public const string ActRightNote =
        "Reading job runs works. Rerunning is not checked until someone chooses Rerun on an alert: " +
        "the Tidal user needs a security policy that allows job control (rerun, set status) on the " +
        "jobs you alert on.";

    /// <summary>
    /// Returns 0 on success or help, 2 on an unknown option or a missing value, and 1 when --test
    /// fails after the settings were saved. Validation, save and standard-input errors return the
    /// CliSetup.Fail result. Standard input is read to its end once, so only the secret should be
    /// piped in.
    /// </summary>
    public static int Run(
        string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        // Help is checked before any parsing, so it wins even when other arguments are invalid.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            stdout.WriteLine(Usage);
            return 0;
        }

        // Options are keyed by their exact text. Flags are stored as null, so test for them with
        // Has, not by their value. A repeated option overwrites the earlier one.
        var opts = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Secrets passed as arguments are refused with their own message instead of 'Unknown
            // option'. These names are in neither set.
            if (arg is "--password" or "--api-token")
            {
                return CliSetup.Fail(stderr, arg + " is not accepted on the command line; use " + arg + "-stdin and pipe it in.");
            }

            // Each argument must be a known flag, or a valued option followed by a value that does
            // not start with '--'. For example, '--token --test' fails with '--token needs a
            // value.' and does not take '--test' as the token. Bare positional arguments are
            // rejected.
            if (Flags.Contains(arg))
            {
                opts[arg] = null;
            }
            else if (Valued.Contains(arg) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal))
            {
                opts[arg] = args[++i];
            }
            else
            {
                stderr.WriteLine(Valued.Contains(arg) ? arg + " needs a value." : "Unknown option '" + arg + "'.");
                stderr.WriteLine(Usage);
                return 2;
            }
        }

        // Opt returns null both for an absent option and for a flag.
        string? Opt(string k) => opts.TryGetValue(k, out var v) ? v : null;
        bool Has(string k) => opts.ContainsKey(k);

        var token = Opt("--token");
        var tidalUrl = Opt("--tidal-url");
        if (string.IsNullOrWhiteSpace(token))
        {
            return CliSetup.Fail(stderr, "--token is required.");
        }

        var urlProblem = UrlProblem(tidalUrl);
        if (urlProblem is not null)
        {
            return CliSetup.Fail(stderr, "--tidal-url " + urlProblem);
        }

        // Equal booleans mean both modes or neither were given. A --username passed alongside
        // --api-token-stdin is accepted and then dropped.
        var usesToken = Has("--api-token-stdin");
        var usesPassword = Has("--password-stdin");
        if (usesToken == usesPassword)
        {
            return CliSetup.Fail(stderr, "Give exactly one of --username with --password-stdin, or --api-token-stdin.");
        }

        if (usesPassword && string.IsNullOrWhiteSpace(Opt("--username")))
        {
            return CliSetup.Fail(stderr, "--password-stdin needs --username.");
        }

        // The whole of standard input becomes the secret, trimmed so that a trailing newline from
        // echo or a file is not kept. ReadToEnd blocks until the input closes.
        var secret = (stdin.ReadToEnd() ?? "").Trim();
        if (secret.Length == 0)
        {
            return CliSetup.Fail(stderr, "No " + (usesToken ? "API token" : "password") + " was received on standard input.");
        }

        // tidalUrl is non-null here because UrlProblem has already rejected null and blank values.
        // Fields for the unused sign-in mode stay empty.
        var values = new SetupValues
        {
            Token = token,
            CloudUrl = Opt("--cloud-url"),
            Url = tidalUrl!.Trim(),
            Username = usesPassword ? Opt("--username")!.Trim() : "",
            Password = usesPassword ? secret : "",
            ApiToken = usesToken ? secret : "",
            AllowSelfSigned = Has("--allow-self-signed"),
        };

        var configPath = Opt("--config") ?? CliSetup.DefaultConfigPath();

        try
        {
            // Saving comes before the optional test, so a failing test still leaves the new
            // settings on disk and returns 1.
            Save(configPath, values);
        }
        catch (Exception ex)
        {
            return CliSetup.Fail(stderr, "Could not save " + configPath + ": " + ex.Message);
        }

        stdout.WriteLine("Saved " + configPath + ".");

        if (Has("--test"))
        {
            var probe = TestTidal(ToOptions(values));
            if (!probe.Reachable || !probe.Authenticated)
            {
                stderr.WriteLine("Tidal check FAILED: " + probe.Detail);
                stderr.WriteLine("Settings were saved; fix them and run setup again, or run 'GarriRio tidal-diagnose'.");
                return 1;
            }

            stdout.WriteLine("Tidal check OK: " + Describe(probe));
            stdout.WriteLine(ActRightNote);
        }

        // The restart is only reported. It is also never reached after a failed test, because that
        // branch returns early.
        if (!Has("--no-restart"))
        {
            CliSetup.ReportRestart(stdout);
        }

        return 0;
    }

    /// <summary>
    /// The interactive `GarriRio setup tidal`. Asks, tests, saves,
    /// restarts. Returns 0 on a verified connection, 1 if the test failed
    /// but settings were saved, 2 on input/IO failure.
    /// </summary>
    public static int RunInteractive(CliSetup.ISetupConsole io, string? configPath = null, string? presetToken = null)
    {
        // An unreadable or malformed existing file is treated as empty, which only removes the
        // defaults shown in brackets. Save reads the file again itself.
        var path = configPath ?? CliSetup.DefaultConfigPath();

        JsonObject existing;
        try
        {
            existing = CliSetup.LoadOrEmpty(path);
        }
        catch
        {
            existing = new JsonObject();
        }

        // The existing sections only supply the bracketed defaults. Any of them can be null, hence
        // the null-conditional reads.
        var connector = CliSetup.FindSection(existing, "Connector");
        var cloud = connector is null ? null : CliSetup.FindSection(connector, "Cloud");
        var tidal = connector is null ? null : CliSetup.FindSection(connector, "Tidal");

        io.WriteLine("SOLSANEX Incident Connector setup — Tidal Automation");
        io.WriteLine("Press Enter to keep a value shown in [brackets]. Ctrl+C to cancel without saving.");
        io.WriteLine("");

        // A preset token skips this prompt. A null answer from any Ask helper means the user
        // cancelled, and the method returns without saving.
        var token = presetToken ?? CliSetup.AskRequired(io,
            "Pairing token (from Integrations -> Tidal Automation)", (string?)cloud?["PairingToken"], mask: true);
        if (token is null)
        {
            return CliSetup.Cancelled(io);
        }

        string? tidalUrl;
        // Keeps asking until UrlProblem accepts the address, offering the saved BaseUrl as the
        // default each time.
        while (true)
        {
            tidalUrl = CliSetup.AskRequired(io,
                "Tidal Client Manager address (e.g. http://tidal-cm:8080)", (string?)tidal?["BaseUrl"]);
            if (tidalUrl is null)
            {
                return CliSetup.Cancelled(io);
            }
            var problem = UrlProblem(tidalUrl);
            if (problem is null)
            {
                break;
            }
            io.WriteLine("  That address " + problem);
        }

        // The default mode follows the saved settings: 'token' when a non-blank Token is stored,
        // otherwise 'password'.
        var existingUsesToken = !string.IsNullOrWhiteSpace((string?)tidal?["Token"]);
        var how = CliSetup.AskChoice(io, "Sign in with a Tidal user and password, or an API token? (password/token)",
            existingUsesToken ? "token" : "password", "password", "token");

        var username = "";
        var password = "";
        var apiToken = "";
        if (how == "password")
        {
            io.WriteLine("  Use a Tidal user made for this. The Agent sees exactly the jobs that user can see.");
            var u = CliSetup.AskRequired(io, "Tidal user", (string?)tidal?["Username"]);
            if (u is null)
            {
                return CliSetup.Cancelled(io);
            }
            var p = CliSetup.AskSecret(io, "Password", (string?)tidal?["Password"]);
            if (p is null)
            {
                return CliSetup.Cancelled(io);
            }
            username = u.Trim();
            password = p;
        }
        else
        {
            var t = CliSetup.AskSecret(io, "API token", (string?)tidal?["Token"]);
            if (t is null)
            {
                return CliSetup.Cancelled(io);
            }
            apiToken = t.Trim();
        }

        // The default answer is 'y' only when the stored value is true. A missing value gives 'n'.
        var selfSigned = CliSetup.AskChoice(io, "Accept a self-signed certificate from the Client Manager? (y/n)",
            ((bool?)tidal?["AllowSelfSignedCertificate"]) == true ? "y" : "n", "y", "n") == "y";

        // CloudUrl is left null here, so Save takes the cloud address from the pairing token only.
        var values = new SetupValues
        {
            Token = token,
            Url = tidalUrl.Trim(),
            Username = username,
            Password = password,
            ApiToken = apiToken,
            AllowSelfSigned = selfSigned,
        };

        io.WriteLine("");
        io.WriteLine("Checking Tidal with those details…");
        // Unlike Run, this path tests before saving. After a failed check it saves only on an
        // explicit 'y', and then returns 1 instead of 0.
        var probe = TestTidal(ToOptions(values));
        var ok = probe.Reachable && probe.Authenticated;
        if (ok)
        {
            io.WriteLine("  Tidal check OK: " + Describe(probe));
            io.WriteLine("  " + ActRightNote);
        }
        else
        {
            io.WriteLine("  Tidal check FAILED: " + probe.Detail);
            io.WriteLine("  'GarriRio tidal-diagnose' saves what Tidal answered, for support.");
            if (CliSetup.AskChoice(io, "Save anyway? (y/n)", "n", "y", "n") != "y")
            {
                return CliSetup.Cancelled(io);
            }
        }

        try
        {
            Save(path, values);
        }
        catch (Exception ex)
        {
            // Returns 2 for a write failure. The message points to missing rights as the usual
            // cause.
            io.WriteLine("Could not save " + path + ": " + ex.Message);
            io.WriteLine("Run setup with sudo (or as an administrator).");
            return 2;
        }

        io.WriteLine("Saved.");
        CliSetup.ReportRestart(new CliSetup.ConsoleWriter(io));
        io.WriteLine("Next: in SOLSANEX Incident Management, open Integrations -> Tidal Automation, pick this Agent and switch monitoring on.");
        return ok ? 0 : 1;
    }

    /// <summary>
    /// Writes only what setup owns: Connector:Cloud:PairingToken (and
    /// BaseUrl, from the token or else the given cloud address), Connector:Tidal,
    /// and Connector:Solsanex:AdapterPreference when no SOLSANEX address is set. Not
    /// PollIntervalSeconds, which is SOLSANEX's monitor setting.
    /// </summary>
    public static void Save(string path, SetupValues v)
    {
        // Reloads the file at write time and changes only the keys set below, so the rest of the
        // loaded JSON is written back as it was.
        var json = CliSetup.LoadOrEmpty(path);
        var connector = CliSetup.Section(json, "Connector");
        var cloud = CliSetup.Section(connector, "Cloud");
        var solsanex = CliSetup.Section(connector, "Solsanex");
        var tidal = CliSetup.Section(connector, "Tidal");

        cloud["PairingToken"] = v.Token;
        // A cloud address read from the pairing token wins over --cloud-url. When neither gives a
        // non-empty value, BaseUrl is not touched, so any earlier value survives.
        var cloudUrl = PairingToken.CloudUrl(v.Token) ?? v.CloudUrl;
        if (cloudUrl is { Length: > 0 })
        {
            cloud["BaseUrl"] = cloudUrl;
        }

        tidal["BaseUrl"] = v.Url;
        // With an API token, Username and Password are blanked; with a password, Token is written
        // empty. Either way the file holds only one sign-in mode.
        tidal["Token"] = v.ApiToken;
        tidal["Username"] = v.ApiToken.Length > 0 ? "" : v.Username;
        tidal["Password"] = v.ApiToken.Length > 0 ? "" : v.Password;
        tidal["AllowSelfSignedCertificate"] = v.AllowSelfSigned;

        // AdapterPreference is set only when no SOLSANEX address exists, so an Agent also set up for
        // SOLSANEX keeps its adapter setting.
        if (string.IsNullOrWhiteSpace((string?)solsanex["BaseUrl"]))
        {
            solsanex["AdapterPreference"] = "None";
        }

        CliSetup.Write(path, json);
    }

    /// <summary>
    /// Maps the collected values onto TidalOptions for the check only. The pairing token and cloud
    /// address play no part in it.
    /// </summary>
    internal static TidalOptions ToOptions(SetupValues v) =>
        new()
        {
            BaseUrl = v.Url,
            Username = v.Username,
            Password = v.Password,
            Token = v.ApiToken,
            AllowSelfSignedCertificate = v.AllowSelfSigned,
        };

    internal static string? UrlProblem(string? url) =>
        !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u) &&
        (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            ? null
            : "must be an http(s) address, e.g. http://tidal-cm:8080";

    /// <summary>
    /// A null ApiPath reads as 'the REST API'. A MasterConnected of true appends 'Master
    /// connected', false appends a warning, and null only ends the sentence. For example,
    /// '/api/tes-6.5', 12 statuses and true give 'signed in through /api/tes-6.5, 12 job status
    /// names read, Master connected.'
    /// </summary>
    public static string Describe(TidalProbeResult p) =>
        $"signed in through {p.ApiPath ?? "the REST API"}, {p.StatusCount} job status names read" +
        (p.MasterConnected == true
            ? ", Master connected."
            : p.MasterConnected == false ? ", but the Client Manager reports NO Master connection." : ".");

    /// <summary>
    /// Default TestTidal. Builds a TidalClient from a single-client factory that honours the
    /// self-signed setting and from a config holding only these options, then blocks on ProbeAsync
    /// for up to 60 seconds.
    /// </summary>
    private static TidalProbeResult RealTest(TidalOptions options)
    {
        var client = new TidalClient(
            new SkybotCliSetup.SingleClientFactory(options.AllowSelfSignedCertificate),
            Options.Create(new ConnectorConfig { Tidal = options }),
            NullLogger<TidalClient>.Instance);

        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        return client.ProbeAsync(cts.Token).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Options that take no value.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    {
        "--password-stdin", "--api-token-stdin", "--allow-self-signed", "--test", "--no-restart",
    };

    /// <summary>
    /// Options that consume the following argument as their value.
    /// </summary>
    private static readonly HashSet<string> Valued = new(StringComparer.Ordinal)
    {
        "--token", "--tidal-url", "--username", "--cloud-url", "--config",
    };

    /// <summary>
    /// Settable static state shared by both setup paths, so assigning it changes the check that
    /// each of them runs.
    /// </summary>
    internal static Func<TidalOptions, TidalProbeResult> TestTidal { get; set; } = RealTest;

    /// <summary>
    /// What "GarriRio setup tidal" collected. Either Username+Password
    /// or ApiToken, not both in a finished config.
    /// </summary>
    public sealed record SetupValues
    {
        /// <summary>
        /// The pairing token, saved as Connector:Cloud:PairingToken and also used to derive the
        /// cloud BaseUrl.
        /// </summary>
        public required string Token { get; init; }
        public string? CloudUrl { get; init; }
        public required string Url { get; init; }
        public string Username { get; init; } = "";
        public string Password { get; init; } = "";
        public string ApiToken { get; init; } = "";
        public bool AllowSelfSigned { get; init; }
    }
}
