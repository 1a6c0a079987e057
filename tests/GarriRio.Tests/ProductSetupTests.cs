/*
 * Runs the Agent's setup command as a separate process for three products against a local HTTP app
 * for that product, with the secret piped on standard input, then reads back the settings file.
 * SetupAsync chooses the app and the flags by product name, writes to a fresh temporary path and
 * deletes the file afterwards; Secret reads the saved secret from the matching section. A passing
 * and a refused --test both save the secret; they differ only in exit code and message.
 */
using System.Text.Json.Nodes;
using GarriRio.Stubs;

namespace GarriRio.Tests;

/// <summary>`setup tidal|skybot|grafana … --test` as a user runs it, against the product's stand-in.</summary>
public class ProductSetupTests
{
    [Theory]
    [InlineData("tidal", "tidal-pass")]
    [InlineData("tidal-token", "tidal-token-garririo")]
    [InlineData("skybot", "sbt_garririo_9f2c41")]
    [InlineData("grafana", "glsa_garririo_editor_7Qx2")]
    public async Task Setup_with_test_signs_in_and_saves(string product, string secret)
    {
        var (exit, output, err, settings) = await SetupAsync(product, secret);

        // Standard output and error together form the assertion message, so a wrong exit code
        // shows why.
        Assert.True(exit == 0, output + err);
        Assert.Contains("check OK", output);
        Assert.Equal(secret, Secret(product, settings));
    }

    [Theory]
    [InlineData("tidal", "wrong-pass", "Tidal rejected the Agent's credentials (HTTP 401)")]
    [InlineData("skybot", "sbt_revoked", "Skybot rejected the API token (401)")]
    [InlineData("grafana", "glsa_unknown", "Grafana rejected the token (401)")]
    [InlineData("grafana", "glsa_wallboard_viewer_3Lk9", "this token cannot add annotations, create silences")]
    public async Task Setup_with_a_refused_test_still_saves_and_exits_1(string product, string secret, string reason)
    {
        var (exit, output, err, settings) = await SetupAsync(product, secret);

        Assert.True(exit == 1, output + err);
        Assert.Contains("check FAILED", err);
        Assert.Contains(reason, err);
        Assert.Equal(secret, Secret(product, settings));
    }

    private static async Task<(int Exit, string Out, string Err, JsonNode Settings)> SetupAsync(string product, string secret)
    {
        // tidal and tidal-token both take the default arm and use the same app.
        await using var app = product switch
        {
            "skybot" => SkybotStandIn.Create("http://127.0.0.1:0"),
            "grafana" => GrafanaStandIn.Create("http://127.0.0.1:0"),
            _ => TidalStandIn.Create("http://127.0.0.1:0"),
        };
        await app.StartAsync();
        // The app was created on port 0, so the bound address is read from Urls after start.
        var url = app.Urls.First();
        string[] flags = product switch
        {
            "tidal" => ["tidal", "--tidal-url", url, "--username", "garririo", "--password-stdin"],
            "tidal-token" => ["tidal", "--tidal-url", url, "--api-token-stdin"],
            "skybot" => ["skybot", "--skybot-url", url + "/automate-schedule", "--skybot-api-token-stdin"],
            _ => ["grafana", "--grafana-url", url, "--grafana-api-token-stdin"],
        };
        var path = Path.Combine(Path.GetTempPath(), $"garririo-{Guid.NewGuid():N}.json");
        try
        {
            // The trailing newline ends the secret as one line of standard input, and --config
            // sends the result to the temporary path.
            var (exit, output, err) = AgentProcess.Run(secret + "\n",
                ["setup", .. flags, "--token", "T", "--config", path, "--test", "--no-restart"]);
            // Parses only the Connector section; if no file was written this throws, and the
            // finally still runs.
            return (exit, output, err, JsonNode.Parse(File.ReadAllText(path))!["Connector"]!);
        }
        finally
        {
            File.Delete(path);
        }
    }

    /// <summary>
    /// tidal-token is saved under Tidal:Token; the other cases are saved under their password or
    /// ApiToken key.
    /// </summary>
    private static string? Secret(string product, JsonNode connector) => product switch
    {
        "tidal" => (string?)connector["Tidal"]!["Password"],
        "tidal-token" => (string?)connector["Tidal"]!["Token"],
        "skybot" => (string?)connector["Skybot"]!["ApiToken"],
        _ => (string?)connector["Grafana"]!["ApiToken"],
    };
}
