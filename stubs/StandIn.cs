using System.Text.Json;
using System.Text.Json.Nodes;

namespace GarriRio.Stubs;

/// <summary>What every stand-in shares: a quiet loopback web app, and its seed data file.</summary>
public static class StandIn
{
    /// <summary>A web app listening on <paramref name="url"/> (port 0 picks a free one).</summary>
    public static WebApplication NewApp(string url)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseUrls(url);
        return builder.Build();
    }

    /// <summary>The seed data file <c>data/{name}.json</c> shipped beside the stand-ins.</summary>
    public static JsonNode Seed(string name) =>
        JsonNode.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "data", name + ".json")))!;
}
