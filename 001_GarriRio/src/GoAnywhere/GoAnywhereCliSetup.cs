/*
 * Turns command-line options or interactive answers into connection settings and merges them into
 * a JSON settings file. Run parses options and reads the secret from standard input, while
 * RunInteractive prompts and offers saved values as defaults. Both build a SetupValues record and
 * write it through Save. Both can check the connection through the replaceable TestGoAnywhere
 * delegate and then call CliSetup.ReportRestart. Save is the only writer, and it sets just the
 * keys it owns, leaving the rest of the file as loaded.
 */
using System.Text.Json.Nodes;
using GarriRio.Cloud;
using GarriRio.Configuration;
using Microsoft.Extensions.Options;

namespace GarriRio.GoAnywhere;

/// <summary>
/// The GoAnywhere MFT half of the one-command installer:
///
///   sudo GarriRio setup goanywhere
///
///   sudo GarriRio setup goanywhere --token &lt;pairing-token&gt; --goanywhere-url https://mft.example.com:8001 \
///        (--api-key-stdin | --username u --password-stdin) [--domain Default] [--allow-self-signed]
///
/// Writes Connector:Cloud:PairingToken (and the cloud URL when one is known) and the GoAnywhere
/// settings into appsettings.Production.json. When no SOLSANEX address is set, the SOLSANEX adapter
/// preference is set to None. Afterwards it reports on restarting the service.
/// </summary>
public static class GoAnywhereCliSetup
{
    /// <summary>
    /// Printed for --help and after every parse error, so it must match the Flags and Valued sets
    /// below.
    /// </summary>
    public const string Usage =
        "Usage:\r\n" +
        "  sudo GarriRio setup goanywhere        (interactive: asks for everything, tests it, restarts the service)\r\n" +
        "\r\n" +
        "  GarriRio setup goanywhere --token <pairing-token> --goanywhere-url <url>\r\n" +
        "                                 (--api-key-stdin | --username <user> --password-stdin)\r\n" +
        "                                 [--domain <name>] [--cloud-url <url>] [--allow-self-signed]\r\n" +
        "                                 [--config <path>] [--test] [--no-restart]\r\n" +
        "\r\n" +
        "  --token              Pairing token from Integrations -> GoAnywhere -> Add an Agent.\r\n" +
        "  --goanywhere-url     The GoAnywhere admin console address, e.g. https://mft.example.com:8001\r\n" +
        "  --api-key-stdin      Read the admin user's API key from standard input (recommended).\r\n" +
        "  --username           A GoAnywhere admin user, with --password-stdin.\r\n" +
        "  --password-stdin     Read that user's password from standard input.\r\n" +
        "  --domain             The domain projects run in for Run again (default: Default).\r\n" +
        "  --cloud-url          Only when told to: overrides the built-in cloud address.\r\n" +
        "  --allow-self-signed  Accept an untrusted certificate from the GoAnywhere server.\r\n" +
        "  --config             Settings file to write (default: appsettings.Production.json beside the Agent).\r\n" +
        "  --test               Call GoAnywhere with the credentials before finishing.\r\n" +
        "  --no-restart         Don't restart the garririo service afterwards.";

    /// <summary>
    /// Options that take no value; the parser stores them with a null value, so their presence is
    /// tested with Has, not Get.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    { "--api-key-stdin", "--password-stdin", "--allow-self-signed", "--test", "--no-restart" };

    /// <summary>
    /// Options that consume the next argument, which must exist and must not start with "--"; a
    /// value that itself begins with "--" cannot be passed.
    /// </summary>
    private static readonly HashSet<string> Valued = new(StringComparer.Ordinal)
    { "--token", "--goanywhere-url", "--username", "--domain", "--cloud-url", "--config" };

    /// <summary>The real connectivity check; replaced by tests.</summary>
    internal static Func<GoAnywhereOptions, GoAnywhereProbeResult> TestGoAnywhere { get; set; } = RealTest;

    /// <summary>
    /// Exit codes: 0 on success, 2 for an unknown option or missing value, 1 when the connection
    /// check fails after saving; other failures use whatever CliSetup.Fail returns.
    /// </summary>
    public static int Run(string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        // Help is checked before parsing, so --help wins even when other arguments are invalid.
        if (args.Contains("--help") || args.Contains("-h"))
        {
            stdout.WriteLine(Usage);
            return 0;
        }

        var opts = new Dictionary<string, string?>(StringComparer.Ordinal);
        // Example: ["--token", "abc", "--test"] gives {--token: "abc", --test: null}, while
        // ["--token", "--test"] stops with "--token needs a value." A repeated option keeps its
        // last value.
        for (var i = 0; i < args.Length; i++)
        {
            var key = args[i];
            // Deliberately forbidden: argv shows up in `ps` and in audit logs.
            if (key is "--api-key" or "--password")
                return CliSetup.Fail(stderr, $"{key} is not accepted on the command line; use {key}-stdin and pipe it in.");

            if (Flags.Contains(key)) opts[key] = null;
            else if (Valued.Contains(key) && i + 1 < args.Length && !args[i + 1].StartsWith("--", StringComparison.Ordinal)) opts[key] = args[++i];
            else { stderr.WriteLine(Valued.Contains(key) ? $"{key} needs a value." : $"Unknown option '{key}'."); stderr.WriteLine(Usage); return 2; }
        }

        // Get returns null both for an absent option and for a flag, so only Has tells whether a
        // flag was given.
        string? Get(string k) => opts.GetValueOrDefault(k);
        bool Has(string k) => opts.ContainsKey(k);

        var token = Get("--token");
        var url = Get("--goanywhere-url");
        if (string.IsNullOrWhiteSpace(token)) return CliSetup.Fail(stderr, "--token is required.");

        // UrlProblem also rejects a null or blank address, so a missing --goanywhere-url is
        // reported here.
        var problem = UrlProblem(url);
        if (problem is not null) return CliSetup.Fail(stderr, "--goanywhere-url " + problem);

        var apiKeyStdin = Has("--api-key-stdin");
        var passwordStdin = Has("--password-stdin");
        // True when both stdin options are given or neither is, so exactly one sign-in method gets
        // through.
        if (apiKeyStdin == passwordStdin)
            return CliSetup.Fail(stderr, "Give exactly one of --api-key-stdin, or --username with --password-stdin.");

        if (passwordStdin && string.IsNullOrWhiteSpace(Get("--username")))
            return CliSetup.Fail(stderr, "--password-stdin needs --username.");

        // The whole of standard input becomes the secret after trimming, which drops the trailing
        // newline from echo or a here-string. Multi-line input is kept as one value.
        var secret = (stdin.ReadToEnd() ?? "").Trim();
        if (secret.Length == 0) return CliSetup.Fail(stderr, "No " + (apiKeyStdin ? "API key" : "password") + " was received on standard input.");

        // Only the chosen method's fields are filled; the other credentials stay empty, and Save
        // uses an empty ApiKey to pick password mode. The token is stored untrimmed, but the
        // address is trimmed.
        var v = new SetupValues
        {
            Token = token!,
            CloudUrl = Get("--cloud-url"),
            Url = url!.Trim(),
            ApiKey = apiKeyStdin ? secret : "",
            Username = passwordStdin ? Get("--username")!.Trim() : "",
            Password = passwordStdin ? secret : "",
            Domain = string.IsNullOrWhiteSpace(Get("--domain")) ? "Default" : Get("--domain")!.Trim(),
            AllowSelfSigned = Has("--allow-self-signed"),
        };

        var configPath = Get("--config") ?? CliSetup.DefaultConfigPath();

        // Settings are saved before the optional check, so a failed check still leaves the file
        // written and only changes the exit code to 1.
        try { Save(configPath, v); }
        catch (Exception ex) { return CliSetup.Fail(stderr, $"Could not save {configPath}: {ex.Message}"); }

        stdout.WriteLine($"Saved {configPath}.");

        if (Has("--test"))
        {
            var probe = TestGoAnywhere(ToOptions(v));
            if (!probe.Reachable || !probe.Authenticated)
            {
                stderr.WriteLine($"GoAnywhere check FAILED: {probe.Detail}");
                stderr.WriteLine("Settings were saved; fix them and run setup again.");
                return 1;
            }
            stdout.WriteLine($"GoAnywhere check OK: {Describe(probe)}");
            stdout.WriteLine(RunRightNote);
        }

        // Restart reporting is skipped only by --no-restart and runs whether or not --test was
        // given.
        if (!Has("--no-restart")) CliSetup.ReportRestart(stdout);
        return 0;
    }

    /// <summary>
    /// Shown after every successful check in both modes, because the probe only proves that jobs
    /// can be read.
    /// </summary>
    public const string RunRightNote =
        "Reading jobs works. Running projects is not checked until someone chooses Run again on an alert: the GoAnywhere admin user needs a role that may execute projects (the built-in 'admin' account usually does not).";

    /// <summary>
    /// Prompted version for humans. Values already saved are offered as defaults. When a token is
    /// already given, it is not asked for.
    /// </summary>
    public static int RunInteractive(CliSetup.ISetupConsole io, string? configPath = null, string? presetToken = null)
    {
        // An unreadable or invalid file is treated as empty, so the prompts then show no defaults
        // and Save later tries the file again.
        var path = configPath ?? CliSetup.DefaultConfigPath();
        JsonObject existing;
        try { existing = CliSetup.LoadOrEmpty(path); }
        catch { existing = new JsonObject(); }

        // Each lookup tolerates a missing section, and the ?. chains below then yield null
        // defaults.
        var connector = CliSetup.FindSection(existing, "Connector");
        var cloud = connector is null ? null : CliSetup.FindSection(connector, "Cloud");
        var gw = connector is null ? null : CliSetup.FindSection(connector, "GoAnywhere");

        io.WriteLine("SOLSANEX Incident Connector setup — GoAnywhere MFT");
        io.WriteLine("Press Enter to keep a value shown in [brackets]. Ctrl+C to cancel without saving.");
        io.WriteLine("");

        // A preset token skips the prompt entirely, even when a different token is already saved.
        // A null answer from any prompt means the user cancelled.
        var token = presetToken ?? CliSetup.AskRequired(io, "Pairing token (from Integrations -> GoAnywhere)",
            (string?)cloud?["PairingToken"], mask: true);
        if (token is null) return CliSetup.Cancelled(io);

        string url;
        // Re-prompts until the address passes UrlProblem; the rejection text completes the
        // sentence "That address …".
        while (true)
        {
            var answer = CliSetup.AskRequired(io, "GoAnywhere admin console address (e.g. https://mft.example.com:8001)",
                (string?)gw?["BaseUrl"], false);
            if (answer is null) return CliSetup.Cancelled(io);
            var problem = UrlProblem(answer);
            if (problem is null) { url = answer; break; }
            io.WriteLine($"  That address {problem}");
        }

        // Defaults to the sign-in method already saved, otherwise an API key.
        var keyHeld = !string.IsNullOrWhiteSpace((string?)gw?["ApiKey"]);
        // Defaults to "key" when a non-blank key is saved. Otherwise it defaults to "password"
        // when any Username entry exists, even an empty one, and to "key" when neither is saved.
        var method = CliSetup.AskChoice(io, "Sign in with an API key (recommended) or a password? (key/password)",
            keyHeld ? "key" : gw?["Username"] is not null ? "password" : "key", "key", "password");

        string apiKey = "", username = "", password = "";
        if (method == "key")
        {
            io.WriteLine("  Create the key in GoAnywhere on the admin user's page (API Keys). The Agent acts as that user.");
            var k = CliSetup.AskSecret(io, "API key", (string?)gw?["ApiKey"]);
            if (k is null) return CliSetup.Cancelled(io);
            // The key is trimmed, but the password below is kept exactly as typed, unlike Run,
            // which trims whatever arrives on standard input.
            apiKey = k.Trim();
        }
        else
        {
            var u = CliSetup.AskRequired(io, "GoAnywhere admin user", (string?)gw?["Username"], false);
            if (u is null) return CliSetup.Cancelled(io);
            var p = CliSetup.AskSecret(io, "Password", (string?)gw?["Password"]);
            if (p is null) return CliSetup.Cancelled(io);
            username = u.Trim();
            password = p;
        }

        // The default is "y" only when the saved value is the JSON boolean true.
        var selfSigned = CliSetup.AskChoice(io, "Accept a self-signed certificate from GoAnywhere? (y/n)",
            gw?["AllowSelfSignedCertificate"]?.GetValue<bool>() == true ? "y" : "n", "y", "n") == "y";

        // Domain is not asked for here; it keeps the saved non-empty value or falls back to
        // "Default". CloudUrl stays null, so Save can only take the cloud address from the token.
        var v = new SetupValues
        {
            Token = token, Url = url.Trim(), ApiKey = apiKey, Username = username, Password = password,
            Domain = (string?)gw?["Domain"] is { Length: > 0 } d ? d : "Default",
            AllowSelfSigned = selfSigned,
        };

        io.WriteLine("");
        io.WriteLine("Checking GoAnywhere with those details…");
        // Interactive setup always checks before saving; on failure, saving needs an explicit "y",
        // since the default "n" cancels.
        var probe = TestGoAnywhere(ToOptions(v));
        var credentialsOk = probe.Reachable && probe.Authenticated;
        if (credentialsOk)
        {
            io.WriteLine($"  GoAnywhere check OK: {Describe(probe)}");
            io.WriteLine($"  {RunRightNote}");
        }
        else
        {
            io.WriteLine($"  GoAnywhere check FAILED: {probe.Detail}");
            if (CliSetup.AskChoice(io, "Save anyway? (y/n)", "n", "y", "n") != "y")
                return CliSetup.Cancelled(io);
        }

        // A failed write returns 2, usually from missing permission on the default path, hence the
        // sudo hint.
        try { Save(path, v); }
        catch (Exception ex) { io.WriteLine($"Could not save {path}: {ex.Message}"); io.WriteLine("Run setup with sudo (or as an administrator)."); return 2; }
        io.WriteLine("Saved.");

        CliSetup.ReportRestart(new CliSetup.ConsoleWriter(io));
        io.WriteLine("Next: in SOLSANEX Incident Management, open Integrations -> GoAnywhere, pick this Agent and switch monitoring on.");
        // Returns 1 when the settings were saved despite a failed check, so scripts can tell that
        // apart from a clean setup.
        return credentialsOk ? 0 : 1;
    }

    /// <summary>Merges the settings into the file, creating it if needed.</summary>
    public static void Save(string path, SetupValues v)
    {
        // Loads the existing file so unrelated keys survive. Only the Cloud, Solsanex and
        // GoAnywhere entries touched below change.
        var root = CliSetup.LoadOrEmpty(path);
        var connector = CliSetup.Section(root, "Connector");
        var cloud = CliSetup.Section(connector, "Cloud");
        var solsanex = CliSetup.Section(connector, "Solsanex");
        var gw = CliSetup.Section(connector, "GoAnywhere");

        cloud["PairingToken"] = v.Token;
        // The address carried by the token wins over --cloud-url. When neither yields one, any
        // saved Cloud BaseUrl is left as it was.
        var cloudUrl = PairingToken.CloudUrl(v.Token) ?? v.CloudUrl;
        if (!string.IsNullOrEmpty(cloudUrl)) cloud["BaseUrl"] = cloudUrl;
        gw["BaseUrl"] = v.Url;
        gw["ApiKey"] = v.ApiKey;
        // Only one credential kind is kept: when an API key is present, the username and password
        // are blanked, so a saved password cannot linger beside a new key.
        gw["Username"] = v.ApiKey.Length > 0 ? "" : v.Username;
        gw["Password"] = v.ApiKey.Length > 0 ? "" : v.Password;
        gw["Domain"] = v.Domain;
        gw["AllowSelfSignedCertificate"] = v.AllowSelfSigned;

        // Only when no SOLSANEX address is saved is the adapter switched off; an existing SOLSANEX setup
        // keeps its preference.
        if (string.IsNullOrWhiteSpace((string?)solsanex["BaseUrl"])) solsanex["AdapterPreference"] = "None";

        CliSetup.Write(path, root);
    }

    /// <summary>
    /// Token and CloudUrl are left out because the connectivity check needs only the server
    /// settings.
    /// </summary>
    internal static GoAnywhereOptions ToOptions(SetupValues v) => new()
    {
        BaseUrl = v.Url, ApiKey = v.ApiKey, Username = v.Username, Password = v.Password,
        Domain = v.Domain, AllowSelfSignedCertificate = v.AllowSelfSigned,
    };

    /// <summary>Runs the client's probe against GoAnywhere, giving up after 45 seconds.</summary>
    static GoAnywhereProbeResult RealTest(GoAnywhereOptions options)
    {
        // Builds a standalone client outside dependency injection. The factory is given the
        // self-signed choice, so the check uses the same certificate handling as the saved
        // settings, and the null logger keeps the probe silent on the console.
        var client = new GoAnywhereClient(
            new Skybot.SkybotCliSetup.SingleClientFactory(options.AllowSelfSignedCertificate),
            Microsoft.Extensions.Options.Options.Create(new ConnectorConfig { GoAnywhere = options }),
            Microsoft.Extensions.Logging.Abstractions.NullLogger<GoAnywhereClient>.Instance);
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        // Blocks on the async probe because both setup paths are synchronous; when the timer
        // fires, cancellation ends the probe.
        return client.ProbeAsync(cts.Token).GetAwaiter().GetResult();
    }

    internal static string? UrlProblem(string? url) =>
        !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url.Trim(), UriKind.Absolute, out var u)
        && (u.Scheme == Uri.UriSchemeHttps || u.Scheme == Uri.UriSchemeHttp)
            ? null
            : "must be an http(s) address, e.g. https://mft.example.com:8001";

    /// <summary>
    /// A missing product name or version is replaced with a fallback, so the line always reads
    /// completely.
    /// </summary>
    public static string Describe(GoAnywhereProbeResult p) =>
        $"{p.Product ?? "GoAnywhere"} {p.Version ?? "(version unknown)"}, signed in and able to read jobs.";

    /// <summary>
    /// Carries one setup run's answers into Save and ToOptions; an empty ApiKey marks password
    /// sign-in.
    /// </summary>
    public sealed record SetupValues
    {
        public required string Token { get; init; }
        public string? CloudUrl { get; init; }
        public required string Url { get; init; }
        public string ApiKey { get; init; } = "";
        public string Username { get; init; } = "";
        public string Password { get; init; } = "";
        public string Domain { get; init; } = "Default";
        public bool AllowSelfSigned { get; init; }
    }
}
