using System.Text.Json.Nodes;

namespace GarriRio.Tests;

public class SetupCommandTests
{
    private static string TempConfig() => Path.Combine(Path.GetTempPath(), $"garririo-{Guid.NewGuid():N}.json");

    [Fact]
    public void Setup_grafana_with_flags_writes_the_settings_file()
    {
        var path = TempConfig();
        var (exit, _, err) = AgentProcess.Run("glsa_secret\n", "setup", "grafana", "--token", "T",
            "--grafana-url", "http://127.0.0.1:3000", "--grafana-api-token-stdin", "--config", path, "--no-restart");

        Assert.True(exit == 0, err);
        var connector = JsonNode.Parse(File.ReadAllText(path))!["Connector"]!;
        Assert.Equal("T", (string?)connector["Cloud"]!["PairingToken"]);
        Assert.Equal("http://127.0.0.1:3000", (string?)connector["Grafana"]!["BaseUrl"]);
        Assert.Equal("glsa_secret", (string?)connector["Grafana"]!["ApiToken"]);
    }
}
