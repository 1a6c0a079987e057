using GarriRio.Configuration;
using Microsoft.Extensions.Options;

namespace GarriRio.Scheduler;

/// <summary>
/// Picks the SOLSANEX client by <c>Connector:Solsanex:AdapterPreference</c>: None gives
/// <see cref="NullSolsanexClient"/>, Legacy gives <see cref="LegacyApiAdapter"/>, Keyed gives the keyed adapter,
/// and Auto gives what the install has (no SOLSANEX address: <see cref="NullSolsanexClient"/>; otherwise the
/// legacy API).
/// </summary>
public sealed class SolsanexClientProvider(
    IOptions<ConnectorConfig> cfg, LegacyApiAdapter legacy, NullSolsanexClient none) : ISolsanexClientProvider
{
    private readonly SolsanexOptions _solsanex = cfg.Value.Solsanex;

    public Task<ISolsanexClient> GetCurrentAsync(CancellationToken ct) => _solsanex.AdapterPreference switch
    {
        AdapterPreference.None => Task.FromResult<ISolsanexClient>(none),
        AdapterPreference.Legacy => Task.FromResult<ISolsanexClient>(legacy),
        AdapterPreference.Keyed => Task.FromResult(Keyed()),
        // Auto: an install without a SOLSANEX address monitors Windows services only.
        _ => Task.FromResult<ISolsanexClient>(string.IsNullOrWhiteSpace(_solsanex.BaseUrl) ? none : legacy),
    };

    /// <summary>
    /// The keyed (new API) adapter. This build has none, so an Agent set up for the keyed API says so on every
    /// SOLSANEX action rather than answering as a monitoring-only Agent or through the other API.
    /// </summary>
    private static ISolsanexClient Keyed() => throw new InvalidOperationException(
        "This Agent is set up for the new SOLSANEX API (AdapterPreference Keyed), which this build of the Agent cannot drive. " +
        "Set Connector:Solsanex:AdapterPreference to Legacy, or install an Agent that supports the new API.");
}
