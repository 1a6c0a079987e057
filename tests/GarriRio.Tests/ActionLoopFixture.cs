using System.Net.Http.Json;
using System.Text.Json.Nodes;
using GarriRio.Stubs;
using Microsoft.AspNetCore.Builder;

namespace GarriRio.Tests;

/// <summary>
/// One Agent process running its action loop (no arguments, as the service runs) against the cloud stand-in
/// and the product stand-ins a test class starts; a test queues an action through /stub/actions and reads
/// back the one result the Agent posts for it.
/// </summary>
public abstract class ActionLoopFixture : IAsyncLifetime
{
    private readonly List<WebApplication> _standIns = [];
    private HttpClient _cloud = null!;
    private RunningAgent? _agent;

    /// <summary>The Connector__… settings that point the Agent at this class's stand-ins.</summary>
    protected abstract Task<Dictionary<string, string>> SettingsAsync();

    /// <summary>Starts a stand-in on a free loopback port and returns its address.</summary>
    protected async Task<string> StartAsync(WebApplication app)
    {
        _standIns.Add(app);
        await app.StartAsync();
        return app.Urls.First();
    }

    public async Task InitializeAsync()
    {
        var cloudUrl = await StartAsync(CloudStandIn.Create("http://127.0.0.1:0"));
        _cloud = new HttpClient { BaseAddress = new Uri(cloudUrl) };
        var env = await SettingsAsync();
        env["Connector__Cloud__BaseUrl"] = cloudUrl;
        env["Connector__Cloud__PairingToken"] = "tok-solsanex";
        env["Connector__Poll__IntervalSeconds"] = "1";
        env["Logging__LogLevel__System.Net.Http"] = "Warning";
        _agent = AgentProcess.Start(env);
    }

    /// <summary>Queues one action and waits for the Agent's report on it.</summary>
    public async Task<JsonNode> RunAsync(string kind, string? verb = null, string? target = null, string? entry = null,
        params (string Key, string Value)[] parameters)
    {
        var action = new JsonObject
        {
            ["kind"] = kind, ["verb"] = verb, ["targetId"] = target, ["entryId"] = entry,
            ["params"] = new JsonObject(parameters.Select(p => KeyValuePair.Create(p.Key, (JsonNode?)p.Value))),
        };
        using var queued = await _cloud.PostAsJsonAsync("/stub/actions", action);
        var id = (string)(await queued.Content.ReadFromJsonAsync<JsonObject>())!["actionId"]!;

        // The Agent polls every second; the ceiling only bounds a broken run.
        for (var wait = TimeSpan.Zero; wait < TimeSpan.FromSeconds(90); wait += TimeSpan.FromMilliseconds(200))
        {
            var results = await _cloud.GetFromJsonAsync<JsonArray>("/stub/results");
            if (results!.FirstOrDefault(r => (string?)r!["actionId"] == id) is { } result)
                return result;
            await Task.Delay(200);
        }
        throw new TimeoutException($"The Agent posted no result for {kind}. Its output:\n{_agent!.Output}");
    }

    public virtual async Task DisposeAsync()
    {
        _agent?.Dispose();
        _cloud.Dispose();
        foreach (var app in _standIns)
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }
}
