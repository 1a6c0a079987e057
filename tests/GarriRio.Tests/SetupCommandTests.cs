/*
 * Runs the setup command as a separate process with flags split on single spaces, the secret on
 * standard input, and --config pointing at a fresh temporary file. Setup optionally seeds that
 * file, runs the command and returns the exit code, the error output and the parsed file, or null
 * when none was written; the file is deleted afterwards. At walks a colon-separated key path
 * through the result. The tests cover the values written for each product, usage errors that exit
 * with 2 and write no file, and merging into an existing file.
 */
using System.Text.Json.Nodes;

namespace GarriRio.Tests;

/// <summary>`GarriRio setup …` with flags, run as a user runs it: the secret on stdin, --config to a temporary file, --no-restart.</summary>
public class SetupCommandTests
{
    /// <summary>A pairing token carrying https://eu.incident-cloud.example as its cloud address.</summary>
    private const string CloudToken = "jc1.aHR0cHM6Ly9ldS5pbmNpZGVudC1jbG91ZC5leGFtcGxl.sig";

    /// <summary>Runs setup against a temporary settings file (holding <paramref name="existing"/> when given)
    /// and returns what the file holds afterwards, or null when none was written.</summary>
    private static (int Exit, string Err, JsonNode? Json) Setup(string? existing, string stdin, string args)
    {
        // A GUID in the name gives each call its own file, so theory cases never share one.
        var path = Path.Combine(Path.GetTempPath(), $"garririo-{Guid.NewGuid():N}.json");
        try
        {
            if (existing is not null) File.WriteAllText(path, existing);
            // Because args is split on single spaces, no argument in these tests may contain a
            // space; secrets travel only on standard input.
            var (exit, _, err) = AgentProcess.Run(stdin, ["setup", .. args.Split(' '), "--config", path, "--no-restart"]);
            // File.Exists tells a written file from none; the refusal tests expect null.
            return (exit, err, File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) : null);
        }
        finally { File.Delete(path); }
    }

    /// <summary>The value at a colon-separated path, as text ("true" for a JSON true); null when absent.</summary>
    private static string? At(JsonNode? root, string path) =>
        path.Split(':').Aggregate(root, (node, key) => node?[key])?.ToString();

    /// <summary>
    /// Each expected entry is Path=Value under Connector. An empty Value needs the key present with
    /// empty text, since At returns null for an absent key. The first case keeps the secret's
    /// leading and inner spaces and drops only the line end. The skybot case has the token's own
    /// address win over --cloud-url, and the grafana case drops the trailing slash.
    /// </summary>
    [Theory]
    [InlineData("--token T --controlm-url https://ctm:8443/automation-api --controlm-user u --controlm-password-stdin", " p w\r\n",
        "Cloud:PairingToken=T", "ControlM:BaseUrl=https://ctm:8443/automation-api", "ControlM:Username=u",
        "ControlM:Password= p w", "ControlM:AllowSelfSignedCertificate=false", "Solsanex:AdapterPreference=None")]
    [InlineData("goanywhere --token T --goanywhere-url https://mft:8001 --username admin --password-stdin --domain Ops --allow-self-signed", "pw\n",
        "Cloud:PairingToken=T", "GoAnywhere:BaseUrl=https://mft:8001", "GoAnywhere:Username=admin", "GoAnywhere:Password=pw",
        "GoAnywhere:ApiKey=", "GoAnywhere:Domain=Ops", "GoAnywhere:AllowSelfSignedCertificate=true", "Solsanex:AdapterPreference=None")]
    [InlineData("skybot --token " + CloudToken + " --cloud-url https://other.example --skybot-url https://skybot:8008/automate-schedule --skybot-api-token-stdin", "sbt_x\n",
        "Cloud:PairingToken=" + CloudToken, "Cloud:BaseUrl=https://eu.incident-cloud.example",
        "Skybot:BaseUrl=https://skybot:8008/automate-schedule", "Skybot:ApiToken=sbt_x", "Solsanex:AdapterPreference=None")]
    [InlineData("tidal --token T --cloud-url https://cloud.test --tidal-url http://tidal-cm:8080 --api-token-stdin", "tok\n",
        "Cloud:PairingToken=T", "Cloud:BaseUrl=https://cloud.test", "Tidal:BaseUrl=http://tidal-cm:8080", "Tidal:Token=tok",
        "Tidal:Username=", "Tidal:Password=", "Solsanex:AdapterPreference=None")]
    [InlineData("grafana --token T --grafana-url http://127.0.0.1:3000/ --grafana-api-token-stdin", "glsa_secret\n",
        "Cloud:PairingToken=T", "Grafana:BaseUrl=http://127.0.0.1:3000", "Grafana:ApiToken=glsa_secret", "Solsanex:AdapterPreference=None")]
    public void Setup_with_flags_writes_the_settings_file(string args, string stdin, params string[] expected)
    {
        var (exit, err, json) = Setup(null, stdin, args);

        Assert.True(exit == 0, err);
        foreach (var pair in expected)
        {
            // Splits at the first '=' only, so a value containing '=' stays whole.
            var (path, value) = (pair[..pair.IndexOf('=')], pair[(pair.IndexOf('=') + 1)..]);
            // Uses == instead of Assert.Equal so the message can name the path along with both
            // values.
            Assert.True(value == At(json, "Connector:" + path), $"{path}: expected '{value}', file has '{At(json, "Connector:" + path)}'");
        }
    }

    /// <summary>
    /// Passing a secret as a flag value is refused outright, and an empty line on standard input
    /// counts as no token.
    /// </summary>
    [Theory]
    [InlineData("--controlm-url https://ctm/automation-api --controlm-user u --controlm-password-stdin", "pw\n", "--token is required.")]
    [InlineData("goanywhere --token T --goanywhere-url ftp://mft:21 --api-key-stdin", "key\n", "--goanywhere-url must be an http(s) address")]
    [InlineData("tidal --token T --tidal-url http://cm --username u --password-stdin --api-token-stdin", "pw\n",
        "Give exactly one of --username with --password-stdin, or --api-token-stdin.")]
    [InlineData("--token T --controlm-url https://ctm/automation-api", "pw\n",
        "Give exactly one of --controlm-password-stdin or --controlm-api-token-stdin.")]
    [InlineData("goanywhere --token T --goanywhere-url https://mft --password-stdin", "pw\n", "--password-stdin needs --username.")]
    [InlineData("skybot --token T --skybot-url https://skybot", "sbt_x\n", "--skybot-api-token-stdin is required.")]
    [InlineData("grafana --token T --grafana-url http://g --grafana-api-token-stdin", "\n", "No service-account token was received on standard input.")]
    [InlineData("--token T --controlm-url https://ctm/automation-api --controlm-password pw", "",
        "--controlm-password is not accepted on the command line; use --controlm-password-stdin and pipe it in.")]
    [InlineData("grafana --token T --grafana-url http://g --grafana-api-token glsa", "",
        "--grafana-api-token is not accepted on the command line; use --grafana-api-token-stdin and pipe it in.")]
    public void Setup_refuses_bad_usage_with_exit_2_and_writes_nothing(string args, string stdin, string message)
    {
        // Every usage error must exit with 2 and leave no file behind.
        var (exit, err, json) = Setup(null, stdin, args);

        Assert.Equal(2, exit);
        Assert.Contains(message, err);
        Assert.Null(json);
    }

    [Fact]
    public void Setup_merges_into_the_existing_file_and_keeps_its_other_settings()
    {
        // The existing file uses lower-case "connector" and "cloud". Setup must write into those
        // sections rather than add capitalised ones beside them.
        const string existing = """
            { "Logging": { "LogLevel": { "Default": "Warning" } },
              "connector": { "cloud": { "BaseUrl": "https://kept.example" }, "Poll": { "IntervalSeconds": 9 },
                             "Solsanex": { "BaseUrl": "https://sx", "AdapterPreference": "Legacy" },
                             "ControlM": { "Username": "old", "Password": "old", "FailedJobsLimit": 50 } } }
            """;

        // Switching ControlM to an API token must remove the old username and password, while
        // other ControlM keys such as FailedJobsLimit remain.
        var (exit, err, json) = Setup(existing, "tok\n", "--token T --controlm-url https://ctm/automation-api --controlm-api-token-stdin");

        Assert.True(exit == 0, err);
        Assert.Equal("Warning", At(json, "Logging:LogLevel:Default"));
        Assert.Null(At(json, "Connector"));                                  // the section is matched without regard to case
        Assert.Equal("T", At(json, "connector:cloud:PairingToken"));
        Assert.Equal("https://kept.example", At(json, "connector:cloud:BaseUrl")); // neither the token nor --cloud-url gives one
        // The number comes back as text because At calls ToString on the node.
        Assert.Equal("9", At(json, "connector:Poll:IntervalSeconds"));
        Assert.Equal("Legacy", At(json, "connector:Solsanex:AdapterPreference")); // a SOLSANEX address keeps its preference
        Assert.Equal("https://ctm/automation-api", At(json, "connector:ControlM:BaseUrl"));
        Assert.Equal("tok", At(json, "connector:ControlM:ApiToken"));
        Assert.Null(At(json, "connector:ControlM:Username"));                // one sign-in method: the old login goes
        Assert.Null(At(json, "connector:ControlM:Password"));
        Assert.Equal("50", At(json, "connector:ControlM:FailedJobsLimit"));
    }
}
