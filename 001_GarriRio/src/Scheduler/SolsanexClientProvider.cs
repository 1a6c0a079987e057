using GarriRio.Configuration;
using Microsoft.Extensions.Options;

namespace GarriRio.Scheduler;

/// <summary>
/// Picks the SOLSANEX client by <c>Connector:Solsanex:AdapterPreference</c>: None gives
/// <see cref="NullSolsanexClient"/>, Legacy gives <see cref="LegacyApiAdapter"/>, Keyed gives
/// <see cref="KeyedApiAdapter"/>, and Auto gives what the install has (no SOLSANEX address:
/// <see cref="NullSolsanexClient"/>; an API key the new API accepts: the keyed adapter; otherwise the legacy API).
/// </summary>
public sealed class SolsanexClientProvider(
    IOptions<ConnectorConfig> cfg, LegacyApiAdapter legacy, KeyedApiAdapter keyed, NullSolsanexClient none) : ISolsanexClientProvider
{
    private readonly SolsanexOptions _solsanex = cfg.Value.Solsanex;

    public async Task<ISolsanexClient> GetCurrentAsync(CancellationToken ct) => _solsanex.AdapterPreference switch
    {
        AdapterPreference.None => none,
        AdapterPreference.Legacy => legacy,
        AdapterPreference.Keyed => keyed,
        // Auto: an install without a SOLSANEX address monitors Windows services only.
        _ when string.IsNullOrWhiteSpace(_solsanex.BaseUrl) => none,
        // Auto with an API key: the new API, when it answers its probe.
        _ when !string.IsNullOrWhiteSpace(_solsanex.ApiKey) && await keyed.ProbeAsync(ct) => keyed,
        _ => legacy,
    };
}
