// Starts every loopback stand-in for the servers the Agent talks to, each on its own port,
// and runs until Ctrl+C. Stand-ins, not the real servers: see each file's header.
using GarriRio.Stubs;

var standIns = new (string Name, WebApplication App)[]
{
    ("SOLSANEX Incident Management cloud", CloudStandIn.Create("http://127.0.0.1:5100")),
    ("Control-M Automation API", ControlMStandIn.Create("http://127.0.0.1:5101")),
    ("GoAnywhere REST API", GoAnywhereStandIn.Create("http://127.0.0.1:5102")),
    ("Tidal Client Manager", TidalStandIn.Create("http://127.0.0.1:5103")),
    ("Skybot Scheduler", SkybotStandIn.Create("http://127.0.0.1:5104")),
    ("Grafana", GrafanaStandIn.Create("http://127.0.0.1:5105")),
    ("SOLSANEX Scheduler (legacy API)", SolsanexStandIn.Create("http://127.0.0.1:5106")),
    ("SOLSANEX Scheduler (new keyed API)", SolsanexKeyedStandIn.Create("http://127.0.0.1:5107")),
};
foreach (var (name, app) in standIns)
{
    await app.StartAsync();
    Console.WriteLine($"{name,-36} {string.Join(" ", app.Urls)}");
}
var stop = new TaskCompletionSource();
Console.CancelKeyPress += (_, e) => { e.Cancel = true; stop.TrySetResult(); };
await stop.Task;
foreach (var (_, app) in standIns) await app.StopAsync();
