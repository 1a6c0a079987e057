/*
 * Routes the command line and otherwise runs the Agent as a long-lived host. A first argument of
 * setup or tidal-diagnose runs a one-shot tool and returns its exit code without building the
 * host. With any other arguments, the host registers the Connector configuration, one named HTTP
 * client per product, singleton clients and adapters, and hosted workers. The workers then run
 * until the host stops.
 */
using GarriRio;
using GarriRio.Cloud;
using GarriRio.Configuration;
using GarriRio.ControlM;
using GarriRio.GoAnywhere;
using GarriRio.Grafana;
using GarriRio.Health;
using GarriRio.Scheduler;
using GarriRio.Scripts;
using GarriRio.Skybot;
using GarriRio.Tidal;
using GarriRio.Worker;
using Microsoft.Extensions.Options;

// The command table: `setup …` and `tidal-diagnose` run once and exit with their own code;
// no arguments starts the service host.
if (args.Length > 0 && args[0] == "setup")
{
    // rest drops the word setup. For example, "setup tidal --x" gives ["tidal","--x"], which goes
    // to TidalCliSetup.Run with ["--x"], while "setup tidal" alone runs its interactive wizard. An
    // unrecognized first word goes whole to CliSetup.Run.
    var rest = args[1..];
    var io = new CliSetup.TerminalConsole();
    return rest.FirstOrDefault() switch
    {
        null => SetupRouter.RunInteractive(io),
        "goanywhere" => rest.Length == 1 ? GoAnywhereCliSetup.RunInteractive(io) : GoAnywhereCliSetup.Run(rest[1..], Console.In, Console.Out, Console.Error),
        "skybot" => rest.Length == 1 ? SkybotCliSetup.RunInteractive(io) : SkybotCliSetup.Run(rest[1..], Console.In, Console.Out, Console.Error),
        "tidal" => rest.Length == 1 ? TidalCliSetup.RunInteractive(io) : TidalCliSetup.Run(rest[1..], Console.In, Console.Out, Console.Error),
        "grafana" => rest.Length == 1 ? GrafanaCliSetup.RunInteractive(io) : GrafanaCliSetup.Run(rest[1..], Console.In, Console.Out, Console.Error),
        _ => CliSetup.Run(rest, Console.In, Console.Out, Console.Error),
    };
}
if (args.Length > 0 && args[0] == "tidal-diagnose")
    return TidalDiagnostics.Run(args[1..], Console.Out, Console.Error);

// The content root is the executable's folder, so configuration files are read from there and not
// from the current working directory.
var builder = Host.CreateApplicationBuilder(new HostApplicationBuilderSettings
{
    Args = args,
    ContentRootPath = AppContext.BaseDirectory,
});
builder.Services.AddWindowsService(o => o.ServiceName = "SolsanexIncidentConnector");
builder.Services.AddSystemd();
builder.Services.Configure<ConnectorConfig>(builder.Configuration.GetSection("Connector"));

// The cloud client gets no custom handler, so it keeps default certificate validation.
builder.Services.AddHttpClient<BelvitorCloudClient>();
// Each product's named client accepts a self-signed certificate only when its section says so.
void Named(string name, Func<ConnectorConfig, bool> allowSelfSigned) =>
    builder.Services.AddHttpClient(name).ConfigurePrimaryHttpMessageHandler(sp => new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = allowSelfSigned(sp.GetRequiredService<IOptions<ConnectorConfig>>().Value)
            ? HttpClientHandler.DangerousAcceptAnyServerCertificateValidator
            : null,
    });
// Each choice is read from options when the factory builds a handler, not once here at startup.
Named(AutomationApiClient.HttpClientName, c => c.ControlM.AllowSelfSignedCertificate);
Named(GoAnywhereClient.HttpClientName, c => c.GoAnywhere.AllowSelfSignedCertificate);
Named(TidalClient.HttpClientName, c => c.Tidal.AllowSelfSignedCertificate);
Named(SkybotClient.HttpClientName, c => c.Skybot.AllowSelfSignedCertificate);
Named(GrafanaClient.HttpClientName, c => c.Grafana.AllowSelfSignedCertificate);
// KeyedApiAdapter creates its HttpClient under this name.
Named("solsanex", c => c.Solsanex.AllowSelfSignedCertificate);

builder.Services.AddSingleton<IControlMClient, AutomationApiClient>();
builder.Services.AddSingleton<IGoAnywhereClient, GoAnywhereClient>();
builder.Services.AddSingleton<ITidalClient, TidalClient>();
builder.Services.AddSingleton<ISkybotClient, SkybotClient>();
builder.Services.AddSingleton<IGrafanaClient, GrafanaClient>();

builder.Services.AddSingleton<WorkflowBookmarkResumer>();
builder.Services.AddSingleton<LegacyApiAdapter>();
builder.Services.AddSingleton<KeyedApiAdapter>();
builder.Services.AddSingleton<NullSolsanexClient>();
builder.Services.AddSingleton<SolsanexPowerShellTreeReader>();
builder.Services.AddSingleton<SolsanexTreeScanner>();
// The provider takes the legacy, keyed and null adapters registered just above.
builder.Services.AddSingleton<ISolsanexClientProvider, SolsanexClientProvider>();
builder.Services.AddSingleton<IScriptRunner, ScriptRunner>();
builder.Services.AddSingleton<WatchConfigCache>();
// Non-Windows hosts get the unsupported health source, and no ServiceWatchWorker is added for them
// below.
if (OperatingSystem.IsWindows())
    builder.Services.AddSingleton<IServiceHealthSource, LocalScmSource>();
else
    builder.Services.AddSingleton<IServiceHealthSource, UnsupportedServiceHealthSource>();

builder.Services.AddHostedService<ConnectorWorker>();
builder.Services.AddHostedService<ControlMWorker>();
builder.Services.AddHostedService<GoAnywhereWorker>();
builder.Services.AddHostedService<TidalWorker>();
if (OperatingSystem.IsWindows())
    builder.Services.AddHostedService<ServiceWatchWorker>();

// This returns only when the host shuts down, and the process then exits with code 0.
await builder.Build().RunAsync();
return 0;
