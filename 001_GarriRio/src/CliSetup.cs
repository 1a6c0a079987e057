/*
 * Configures the connector's settings file from the command line or through an interactive
 * dialogue, then can test the Control-M login and restart the systemd service. Run parses flags
 * and reads the one secret from standard input, while RunInteractive asks each question and falls
 * back to values already in the file. Both paths build a SetupValues and call Save, which merges
 * it into the existing JSON and writes it with owner-only permissions. The static TestControlM and
 * RestartService hooks are shared by both paths, so replacing them changes what each entry point
 * does for every later call.
 */
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.ControlM;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarriRio;

/// <summary>
/// Setup, straight from the command line:
/// <code>
///   GarriRio setup --token &lt;token&gt; --controlm-url &lt;url&gt; \
///       --controlm-user &lt;user&gt; --controlm-password-stdin
/// </code>
/// Or <see cref="RunInteractive"/>, which asks question by question and prints its
/// questions over a supplied console.
/// </summary>
public static class CliSetup
{
    /// <summary>
    /// Printed both for help and after a parse error; the interactive form shown first is the one
    /// reached when the program calls RunInteractive rather than Run.
    /// </summary>
    public const string Usage = """
        Usage:
          sudo GarriRio setup                (interactive: asks for everything, tests it, restarts the service)

          GarriRio setup --token <pairing-token> --controlm-url <url>
                              (--controlm-user <name> --controlm-password-stdin | --controlm-api-token-stdin)
                              [--cloud-url <url>] [--allow-self-signed] [--config <path>] [--test] [--no-restart]

          --token                     Pairing token from Integrations -> Control-M.
          --controlm-url              Automation API base, e.g. https://ctm-em:8443/automation-api
          --controlm-user             Control-M user for session login (password read from stdin).
          --controlm-password-stdin   Read the Control-M password from standard input.
          --controlm-api-token-stdin  Read a Control-M API token from standard input instead of a password.
          --cloud-url                 Only when told to: overrides the built-in cloud address.
          --allow-self-signed         Accept an untrusted certificate from the Control-M/EM host.
          --config                    Settings file to write (default: appsettings.Production.json beside the Agent).
          --test                      Log in to Control-M and list its servers before finishing.
          --no-restart                Don't restart the garririo service afterwards.
        """;

    /// <summary>
    /// Test hooks. By default they talk to Control-M and run systemctl.
    /// </summary>
    internal static Func<ControlMOptions, ControlMProbeResult> TestControlM { get; set; } = RealProbe;

    /// <summary>
    /// Returns whether the restart worked plus a message; ReportRestart prefixes "Note: " only to
    /// failures.
    /// </summary>
    internal static Func<(bool ok, string message)> RestartService { get; set; } = RealRestart;

    /// <summary>
    /// Options that take no value; Parse records them with a null value, so callers test presence
    /// with ContainsKey, never the value. Matching is ordinal, so "--TEST" is an unknown option.
    /// </summary>
    private static readonly HashSet<string> Flags = new(StringComparer.Ordinal)
    {
        "--controlm-password-stdin", "--controlm-api-token-stdin",
        "--allow-self-signed", "--test", "--no-restart",
    };

    /// <summary>
    /// Options that consume the next argument as their value.
    /// </summary>
    private static readonly HashSet<string> Valued = new(StringComparer.Ordinal)
    {
        "--token", "--controlm-url", "--controlm-user", "--cloud-url", "--config",
    };

    /// <summary>
    /// Returns the process exit code: 0 saved, 2 bad usage or unwritable config,
    /// 1 saved but the Control-M login test failed.
    /// </summary>
    public static int Run(string[] args, TextReader stdin, TextWriter stdout, TextWriter stderr)
    {
        // An empty argument list counts as bad usage, while an explicit --help or -h is a
        // successful request, hence the different exit codes below.
        if (args.Length == 0 || args.Contains("--help") || args.Contains("-h"))
        {
            stdout.WriteLine(Usage);
            return args.Length == 0 ? 2 : 0;
        }

        Dictionary<string, string?> opts;
        try
        {
            opts = Parse(args);
        }
        catch (ArgumentException ex)
        {
            stderr.WriteLine(ex.Message);
            stderr.WriteLine(Usage);
            return 2;
        }

        // Local helpers over the parsed dictionary: Opt gives null for both an absent option and a
        // flag, so Has is needed for flags.
        string? Opt(string k) => opts.GetValueOrDefault(k);
        bool Has(string k) => opts.ContainsKey(k);

        var token = Opt("--token");
        var controlMUrl = Opt("--controlm-url");
        var username = Opt("--controlm-user");

        if (string.IsNullOrWhiteSpace(token)) return Fail(stderr, "--token is required.");
        var urlError = UrlProblem(controlMUrl);
        if (urlError is not null) return Fail(stderr, "--controlm-url " + urlError);

        // The two stdin flags are compared as booleans: both present or both absent are equal and
        // rejected, leaving exactly one source for the secret.
        if (Has("--controlm-password-stdin") == Has("--controlm-api-token-stdin"))
        {
            return Fail(stderr, "Give exactly one of --controlm-password-stdin or --controlm-api-token-stdin.");
        }
        if (Has("--controlm-password-stdin") && string.IsNullOrWhiteSpace(username))
        {
            return Fail(stderr, "--controlm-password-stdin needs --controlm-user.");
        }

        // Standard input is read to the end and only trailing CR and LF are removed, so a piped
        // "secret\n" becomes "secret" while spaces inside or at the end stay part of the secret.
        var secret = (stdin.ReadToEnd() ?? "").TrimEnd('\r', '\n');
        if (secret.Length == 0) return Fail(stderr, "No secret was received on standard input.");

        // The one secret is placed either as the password (with the user name) or as the API
        // token, depending on which stdin flag was given; the other fields stay null.
        var values = new SetupValues
        {
            Token = token!,
            CloudUrl = Opt("--cloud-url"),
            ControlMUrl = controlMUrl!,
            Username = Has("--controlm-password-stdin") ? username : null,
            Password = Has("--controlm-password-stdin") ? secret : null,
            ApiToken = Has("--controlm-api-token-stdin") ? secret : null,
            AllowSelfSigned = Has("--allow-self-signed"),
        };

        // Settings are saved before any test, so a failed login check still leaves the new values
        // on disk and returns 1.
        var configPath = Opt("--config") ?? DefaultConfigPath();
        try
        {
            Save(configPath, values);
        }
        catch (Exception ex)
        {
            return Fail(stderr, $"Could not save {configPath}: {ex.Message}");
        }
        stdout.WriteLine($"Saved {configPath}.");

        if (Has("--test"))
        {
            // ToOptions turns null credentials into empty strings before the probe sees them.
            var probe = TestControlM(ToOptions(values));
            if (!probe.Authenticated)
            {
                stderr.WriteLine("Control-M check FAILED: " + (probe.Detail ?? "not authenticated."));
                stderr.WriteLine("Settings were saved; fix them and run setup again.");
                return 1;
            }
            stdout.WriteLine(Describe(probe));
        }

        // The restart outcome is only reported; a failed restart does not change the exit code of
        // 0.
        if (!Has("--no-restart")) ReportRestart(stdout);
        return 0;
    }

    /// <summary>
    /// Interactive setup. <paramref name="io"/> supplies the questions and the answers.
    /// Returns the exit code: 0 saved and authenticated, 1 saved but the login test failed,
    /// 3 cancelled (nothing saved), 2 could not write the settings file.
    /// </summary>
    public static int RunInteractive(ISetupConsole io, string? configPath = null, string? presetToken = null)
    {
        // A missing, unreadable or malformed file gives an empty object, so every question then
        // starts without a shown default.
        var path = configPath ?? DefaultConfigPath();
        JsonObject root;
        try { root = LoadOrEmpty(path); }
        catch { root = new JsonObject(); }

        var current = Current(root);

        io.WriteLine("SOLSANEX Incident Connector setup — Control-M");
        io.WriteLine("Press Enter to keep a value shown in [brackets]. Ctrl+C to cancel without saving.");
        io.WriteLine("");

        // A preset token skips the question entirely and is used as given.
        var token = presetToken
                    ?? AskRequired(io, "Pairing token (from Integrations -> Control-M)", current.Token, mask: true);
        if (token is null) return Cancelled(io);

        string controlMUrl;
        while (true)
        {
            // The question repeats until the URL passes UrlProblem; a closed input cancels
            // instead.
            var candidate = AskRequired(io,
                "Control-M Automation API URL (e.g. https://ctm-server:8443/automation-api)",
                current.ControlMUrl);
            if (candidate is null) return Cancelled(io);
            if (UrlProblem(candidate) is not { } problem)
            {
                controlMUrl = candidate;
                break;
            }
            io.WriteLine("  That URL " + problem);
        }

        // The default choice follows the file: "2" when an API token is already stored, otherwise
        // "1".
        var useApiToken = AskChoice(io, "Sign in to Control-M with  1) username and password  2) API token",
                                    string.IsNullOrEmpty(current.ApiToken) ? "1" : "2",
                                    ["1", "2"]) == "2";

        string? username = null, password = null, apiToken = null;
        if (useApiToken)
        {
            apiToken = AskSecret(io, "Control-M API token", current.ApiToken);
            if (apiToken is null) return Cancelled(io);
        }
        else
        {
            username = AskRequired(io, "Control-M username", current.Username);
            if (username is null) return Cancelled(io);
            // The stored password is offered as the default only when the user name is unchanged,
            // so a new user must type a password.
            password = AskSecret(io, "Control-M password", current.Username == username ? current.Password : null);
            if (password is null) return Cancelled(io);
        }

        // A closed input here returns the default, because AskChoice treats end of input like an
        // empty answer.
        var allowSelfSigned = AskChoice(io,
            "Accept a self-signed certificate from Control-M? (y/n)",
            current.AllowSelfSigned ? "y" : "n", ["y", "n"]) == "y";

        var values = new SetupValues
        {
            Token = token, ControlMUrl = controlMUrl,
            Username = username, Password = password, ApiToken = apiToken,
            AllowSelfSigned = allowSelfSigned,
        };

        io.WriteLine("");
        io.WriteLine("Checking the Control-M login…");
        // The login is tested before saving; on failure the user must explicitly answer y, and the
        // default n or a closed input cancels with nothing written.
        var probe = TestControlM(ToOptions(values));
        if (probe.Authenticated)
        {
            io.WriteLine("  " + Describe(probe));
        }
        else
        {
            io.WriteLine("  Control-M check FAILED: " + Explain(probe.Detail ?? "not authenticated."));
            var save = AskChoice(io, "Save anyway? (y/n)", "n", ["y", "n"]);
            if (save != "y") return Cancelled(io);
        }

        try { Save(path, values); }
        catch (Exception ex)
        {
            io.WriteLine($"Could not save {path}: {ex.Message}");
            io.WriteLine("Run setup with sudo.");
            return 2;
        }

        io.WriteLine("Saved.");
        // ConsoleWriter lets ReportRestart, which takes a TextWriter, print through the same
        // console as the questions.
        ReportRestart(new ConsoleWriter(io));
        io.WriteLine("Next: turn monitoring on in SOLSANEX Incident Management under Integrations -> Control-M.");

        // Reaching here after a failed check means the user chose to save anyway, which is
        // reported as 1.
        return probe.Authenticated ? 0 : 1;
    }

    /// <summary>
    /// Exit code 3 marks a cancel; every caller returns before Save, so the file is untouched.
    /// </summary>
    internal static int Cancelled(ISetupConsole io)
    {
        io.WriteLine("Cancelled. Nothing was saved.");
        return 3;
    }

    // ---- prompts ------------------------------------------------------------

    internal static void Prompt(ISetupConsole io, string question)
    {
        // The question goes on its own line and the "> " marker is written without a newline so
        // the answer follows it.
        io.WriteLine(question);
        io.Write("> ");
    }

    internal static string? AskRequired(ISetupConsole io, string label, string? current, bool mask = false)
    {
        while (true)
        {
            // With mask set, an existing value is shown as "[keep current]" rather than printed.
            var shown = string.IsNullOrEmpty(current) ? "" : mask ? " [keep current]" : " [" + current + "]";
            Prompt(io, label + shown + ":");
            var answer = io.ReadLine();
            if (answer is null) return null; // closed
            answer = answer.Trim();
            if (answer.Length > 0) return answer;
            if (!string.IsNullOrEmpty(current)) return current;
            io.WriteLine("  This is required.");
        }
    }

    /// <summary>
    /// Works like AskRequired but reads through ReadSecret, never prints the current value and does
    /// not trim, so leading or trailing spaces in a password are kept.
    /// </summary>
    internal static string? AskSecret(ISetupConsole io, string label, string? current)
    {
        while (true)
        {
            Prompt(io, label + (string.IsNullOrEmpty(current) ? "" : " [keep current]") + ":");
            var answer = io.ReadSecret();
            if (answer is null) return null;
            if (answer.Length > 0) return answer;
            if (!string.IsNullOrEmpty(current)) return current;
            io.WriteLine("  This is required.");
        }
    }

    /// <summary>
    /// Answers are trimmed and lower-cased before matching, so " Y " counts as "y"; anything
    /// outside the allowed list repeats the question.
    /// </summary>
    internal static string AskChoice(ISetupConsole io, string label, string @default, params string[] allowed)
    {
        while (true)
        {
            Prompt(io, label + " [" + @default + "]:");
            // A null from a closed input becomes a null answer and so returns the default rather
            // than cancelling.
            var answer = io.ReadLine()?.Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(answer)) return @default;
            if (allowed.Contains(answer)) return answer;
            io.WriteLine("  Please answer " + string.Join(" or ", allowed) + ".");
        }
    }

    // ---- Console -------------------------------------------------------------

    public interface ISetupConsole
    {
        void WriteLine(string text = "");
        void Write(string text);
        string? ReadLine();

        /// <summary>Reads a secret without echoing it; null when input is closed.</summary>
        string? ReadSecret();
    }

    public sealed class TerminalConsole : ISetupConsole
    {
        public void WriteLine(string text = "") => Console.WriteLine(text);
        public void Write(string text) { Console.Write(text); Console.Out.Flush(); }
        public string? ReadLine() => Console.ReadLine();

        /// <summary>
        /// With redirected input there is no key-by-key reading, so a whole line is read instead.
        /// </summary>
        public string? ReadSecret()
        {
            if (Console.IsInputRedirected) return Console.ReadLine();
            var sb = new System.Text.StringBuilder();
            while (true)
            {
                // intercept: true keeps the typed key off the screen; Enter ends the secret,
                // Backspace drops the last character, and other control keys are ignored.
                var key = Console.ReadKey(intercept: true);
                if (key.Key == ConsoleKey.Enter) { Console.WriteLine(); return sb.ToString(); }
                if (key.Key == ConsoleKey.Backspace) { if (sb.Length > 0) sb.Length--; continue; }
                if (!char.IsControl(key.KeyChar)) sb.Append(key.KeyChar);
            }
        }
    }

    /// <summary>
    /// Adapts ISetupConsole to TextWriter; only WriteLine(string) and Write(char) are overridden,
    /// so other Write overloads reach the console one character at a time.
    /// </summary>
    internal sealed class ConsoleWriter : TextWriter
    {
        private readonly ISetupConsole io;
        public ConsoleWriter(ISetupConsole io) => this.io = io;
        public override Encoding Encoding => Encoding.UTF8;
        public override void WriteLine(string? value) => io.WriteLine(value ?? "");
        public override void Write(char value) => io.Write(value.ToString());
    }

    /// <summary>
    /// Hands Control-M's SSL setting to the probe's own HTTP client.
    /// </summary>
    private sealed class SingleClientFactory : System.Net.Http.IHttpClientFactory
    {
        private readonly bool allowSelfSigned;

        public SingleClientFactory(bool allowSelfSigned) => this.allowSelfSigned = allowSelfSigned;

        /// <summary>
        /// The name is ignored and every call returns a new client; certificate checks are switched
        /// off only when the Control-M setting allows self-signed certificates.
        /// </summary>
        public System.Net.Http.HttpClient CreateClient(string name)
        {
            var handler = new System.Net.Http.HttpClientHandler();
            if (allowSelfSigned)
                handler.ServerCertificateCustomValidationCallback =
                    System.Net.Http.HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            return new System.Net.Http.HttpClient(handler);
        }
    }

    // ---- current values ------------------------------------------------------

    private sealed record CurrentValues(string? Token, string? ControlMUrl, string? Username,
                                        string? Password, string? ApiToken, bool AllowSelfSigned);

    /// <summary>
    /// The settings file sits beside the running program, in AppContext.BaseDirectory.
    /// </summary>
    internal static string DefaultConfigPath()
        => Path.Combine(AppContext.BaseDirectory, "appsettings.Production.json");

    /// <summary>
    /// Token and ControlMUrl are required; the other credential fields are filled according to the
    /// chosen sign-in method.
    /// </summary>
    public sealed record SetupValues
    {
        public required string Token { get; init; }
        public string? CloudUrl { get; init; }
        public required string ControlMUrl { get; init; }
        public string? Username { get; init; }
        public string? Password { get; init; }
        public string? ApiToken { get; init; }
        public bool AllowSelfSigned { get; init; }
    }

    // ---- settings file --------------------------------------------------------

    /// <summary>Writes the Control-M connection into the settings file; every other key is kept.</summary>
    public static void Save(string path, SetupValues v)
    {
        // Loading the existing file first is what keeps unrelated keys; a malformed file throws
        // here, which Run reports as exit 2 and RunInteractive also turns into 2.
        var root = LoadOrEmpty(path);
        var connector = Section(root, "Connector");
        var cloud = Section(connector, "Cloud");
        var solsanex = Section(connector, "Solsanex");
        var cm = Section(connector, "ControlM");

        cloud["PairingToken"] = v.Token;
        // A cloud address obtained from the pairing token takes precedence over --cloud-url; when
        // neither gives one, any BaseUrl already in the file stays.
        var url = PairingToken.CloudUrl(v.Token) ?? v.CloudUrl;
        if (!string.IsNullOrEmpty(url)) cloud["BaseUrl"] = url;
        cm["BaseUrl"] = v.ControlMUrl;
        // Only one sign-in method is kept: storing an API token removes user name and password,
        // and the reverse removes the API token.
        if (!string.IsNullOrEmpty(v.ApiToken))
        {
            cm["ApiToken"] = v.ApiToken;
            cm.Remove("Username");
            cm.Remove("Password");
        }
        else
        {
            cm["Username"] = v.Username;
            cm["Password"] = v.Password;
            cm.Remove("ApiToken");
        }
        cm["AllowSelfSignedCertificate"] = v.AllowSelfSigned;
        // Without a SOLSANEX address the adapter preference is set to None; an existing BaseUrl leaves
        // AdapterPreference as it was.
        if (string.IsNullOrWhiteSpace((string?)solsanex["BaseUrl"])) solsanex["AdapterPreference"] = "None";

        Write(path, root);
    }

    /// <summary>
    /// A file whose JSON root is not an object, such as an array, is treated as empty and later
    /// overwritten with an object.
    /// </summary>
    internal static JsonObject LoadOrEmpty(string path)
    {
        if (!File.Exists(path)) return new JsonObject();
        return JsonNode.Parse(File.ReadAllText(path)) as JsonObject ?? new JsonObject();
    }

    private static ControlMOptions ToOptions(SetupValues v) => new()
    {
        BaseUrl = v.ControlMUrl,
        Username = v.Username ?? "",
        Password = v.Password ?? "",
        ApiToken = v.ApiToken ?? "",
        AllowSelfSignedCertificate = v.AllowSelfSigned,
    };

    /// <summary>
    /// Section lookup is case-insensitive through FindSection, so a file using "connector" or
    /// "controlm" is still read. A missing flag reads as false.
    /// </summary>
    private static CurrentValues Current(JsonObject root)
    {
        var connector = FindSection(root, "Connector");
        var cloud = connector is null ? null : FindSection(connector, "Cloud");
        var cm = connector is null ? null : FindSection(connector, "ControlM");
        return new CurrentValues(
            Token: (string?)cloud?["PairingToken"],
            ControlMUrl: (string?)cm?["BaseUrl"],
            Username: (string?)cm?["Username"],
            Password: (string?)cm?["Password"],
            ApiToken: (string?)cm?["ApiToken"],
            AllowSelfSigned: (bool?)cm?["AllowSelfSignedCertificate"] ?? false);
    }

    /// <summary>
    /// Lists the server count and names, e.g. two servers "A" and "B" give "2 server(s) (A, B)."
    /// </summary>
    private static string Describe(ControlMProbeResult probe) =>
        $"Control-M check OK: {probe.Servers.Count} server(s) " +
        $"({string.Join(", ", probe.Servers.Select(s => s.Name))}). " +
        (probe.UsageServiceAvailable ? "License usage data is available." : "License usage data is not available on this version.");

    /// <summary>
    /// Adds a hint about the certificate question when the message mentions SSL or certificates in
    /// any letter case.
    /// </summary>
    private static string Explain(string message)
    {
        if (message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
            message.Contains("certificate", StringComparison.OrdinalIgnoreCase))
        {
            return message + " If Control-M uses its own (self-signed) certificate, answer y to the certificate question.";
        }
        return message;
    }

    private static string? UrlProblem(string? url) =>
        !string.IsNullOrWhiteSpace(url) && Uri.TryCreate(url, UriKind.Absolute, out var uri) &&
        (uri.Scheme is "http" or "https")
            ? null
            : "must be an http(s) URL, e.g. https://ctm-em:8443/automation-api";

    /// <summary>
    /// Runs the restart hook and reports its outcome.
    /// </summary>
    internal static void ReportRestart(TextWriter output)
    {
        var (ok, message) = RestartService();
        output.WriteLine(ok ? message : "Note: " + message);
    }

    private static (bool ok, string message) RealRestart()
    {
        // Without Linux and the garririo unit file there is nothing to restart, so the
        // result is reported as not ok and the message tells the user to restart it themselves.
        if (!OperatingSystem.IsLinux() || !File.Exists("/etc/systemd/system/garririo.service"))
        {
            return (false, "Restart the SOLSANEX Incident Connector service for these settings to take effect.");
        }
        try
        {
            // Output is not redirected, only stderr, which is captured to explain a failure.
            var psi = new ProcessStartInfo("systemctl", "restart garririo")
            {
                RedirectStandardError = true,
                UseShellExecute = false,
            };
            using var p = Process.Start(psi)!;
            // stderr is read while waiting, so a chatty systemctl cannot block on a full pipe and
            // the wait still ends after 30 s. If systemctl is still running then, reading ExitCode
            // throws and the catch below reports it.
            var err = p.StandardError.ReadToEndAsync();
            p.WaitForExit(30000);
            // err.Result waits for systemctl's stderr to close before the message is built.
            return p.ExitCode == 0
                ? (true, "Restarted the garririo service. Logs: journalctl -u garririo -f")
                : (false, "Could not restart the service (" + err.Result.Trim() + "). Run: sudo systemctl restart garririo");
        }
        catch (Exception ex)
        {
            return (false, "Could not restart the service (" + ex.Message + "). Run: sudo systemctl restart garririo");
        }
    }

    private static ControlMProbeResult RealProbe(ControlMOptions options)
    {
        // The probe uses a client built only from these options, with no logging, outside the
        // normal dependency setup.
        var client = new AutomationApiClient(
            new SingleClientFactory(options.AllowSelfSignedCertificate),
            Options.Create(new ConnectorConfig { ControlM = options }),
            NullLogger<AutomationApiClient>.Instance);
        // The probe is given 30 seconds and awaited synchronously, blocking setup until it
        // finishes or is cancelled.
        using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        return client.ProbeAsync(cts.Token).GetAwaiter().GetResult();
    }

    // ---- arguments -------------------------------------------------------------

    internal static Dictionary<string, string?> Parse(string[] args)
    {
        // A later repeat of an option overwrites its earlier value.
        var result = new Dictionary<string, string?>(StringComparer.Ordinal);
        for (var i = 0; i < args.Length; i++)
        {
            var arg = args[i];
            // Secrets on the command line are rejected outright so they are only ever read from
            // standard input.
            if (arg is "--controlm-password" or "--controlm-api-token")
            {
                throw new ArgumentException($"{arg} is not accepted on the command line; use {arg}-stdin and pipe it in.");
            }
            if (Flags.Contains(arg)) { result[arg] = null; continue; }
            if (Valued.Contains(arg))
            {
                // A following argument that starts with "--" is taken as the next option, not a
                // value, so "--token --test" fails as a missing value.
                if (i + 1 >= args.Length || args[i + 1].StartsWith("--", StringComparison.Ordinal))
                    throw new ArgumentException($"{arg} needs a value.");
                result[arg] = args[++i];
                continue;
            }
            throw new ArgumentException($"Unknown option '{arg}'.");
        }
        return result;
    }

    /// <summary>
    /// Returns the first key matching the name in any letter case whose value is an object; a
    /// matching key holding a string or number is skipped.
    /// </summary>
    internal static JsonObject? FindSection(JsonObject parent, string name)
    {
        foreach (var (key, node) in parent)
        {
            if (string.Equals(key, name, StringComparison.OrdinalIgnoreCase) && node is JsonObject o) return o;
        }
        return null;
    }

    /// <summary>
    /// Reuses an existing section under its existing spelling; otherwise adds a new object under
    /// the exact name given.
    /// </summary>
    internal static JsonObject Section(JsonObject parent, string name)
    {
        if (FindSection(parent, name) is { } existing) return existing;
        var obj = new JsonObject();
        parent[name] = obj;
        return obj;
    }

    internal static void Write(string path, JsonObject root)
    {
        // Parent directories are created as needed; a bare file name yields an empty directory
        // name and nothing to create.
        var dir = Path.GetDirectoryName(Path.GetFullPath(path));
        if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
        // Restrict the file to its owner before secrets go into it.
        if (!OperatingSystem.IsWindows() && !File.Exists(path))
        {
            // Creating an empty file first gives SetUnixFileMode a file to change before any
            // content is written.
            File.Create(path, 0, FileOptions.None).Dispose();
        }
        if (!OperatingSystem.IsWindows())
            File.SetUnixFileMode(path, UnixFileMode.UserRead | UnixFileMode.UserWrite);
        File.WriteAllText(path, root.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// Writes the message to stderr and returns 2, the bad-usage exit code used by Run.
    /// </summary>
    internal static int Fail(TextWriter stderr, string message)
    {
        stderr.WriteLine(message);
        return 2;
    }
}
