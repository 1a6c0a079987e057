/*
 * Wraps one HttpClient that the constructor configures once with the cloud base address, the
 * pairing token as a bearer header and a version header, so every later request carries them. Each
 * method sends one request and maps the status code to an outcome. 401/403 become
 * ConnectorAuthException, 409 on the per-module endpoints becomes that module's not-paired
 * exception, and 404 means "no config" (null) or "module disabled" (false). The typed checks run
 * before EnsureSuccessStatusCode. Otherwise that call would turn these statuses into a generic
 * HttpRequestException, as it does for every other failure.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Cloud;

/// <summary>HTTP client the agent uses to talk to the cloud's /api/connector/*.</summary>
public sealed class BelvitorCloudClient
{
    /// <summary>
    /// Shared by every method; headers set in the constructor apply to all requests made through
    /// this instance.
    /// </summary>
    private readonly HttpClient _http;
    private readonly ILogger<BelvitorCloudClient> _log;

    public BelvitorCloudClient(HttpClient http, IOptions<ConnectorConfig> cfg, ILogger<BelvitorCloudClient> log)
    {
        var c = cfg.Value.Cloud;
        _http = http;
        if (!string.IsNullOrWhiteSpace(c.BaseUrl)) _http.BaseAddress = new Uri(c.BaseUrl);
        // The pairing token is sent on every call; a rejected token surfaces as 401/403, which the
        // methods below turn into ConnectorAuthException.
        _http.DefaultRequestHeaders.Authorization =
            new AuthenticationHeaderValue("Bearer", c.PairingToken);
        _http.DefaultRequestHeaders.TryAddWithoutValidation(
            "X-Connector-Version", ConnectorVersion.Current);
        _log = log;
    }

    public async Task<IReadOnlyList<PendingAction>> PollAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync("/api/connector/actions", ct);
        // Checked before EnsureSuccessStatusCode so a bad token is a typed exception rather than a
        // plain HTTP failure.
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ConnectorAuthException((int)resp.StatusCode);
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<List<PendingAction>>(cancellationToken: ct);
        // A JSON body of null yields an empty list, so callers can iterate without a null check.
        return body ?? new List<PendingAction>();
    }

    public async Task ReportAsync(ActionResultReport report, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync("/api/connector/actions/result", report, ct);
        // No typed mapping here: 401, 403, 404 and 409 all throw from EnsureSuccessStatusCode.
        resp.EnsureSuccessStatusCode();
    }

    /// <summary>The cloud's watch-mode backstop (opt-in). Null when absent/404.</summary>
    public async Task<ServiceWatchConfig?> GetServiceWatchConfigAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync("/api/connector/config", ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ConnectorAuthException((int)resp.StatusCode);
        // A missing body or a missing serviceWatch property also gives null, so callers cannot
        // tell that case from a 404.
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<ConnectorConfigResponse>(cancellationToken: ct);
        return body?.ServiceWatch;
    }

    /// <summary>This Crew's Control-M monitoring config. Null when absent/404.</summary>
    public async Task<ControlMMonitorConfig?> GetControlMConfigAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync("/api/connector/controlm/config", ct);
        // Runs before the 404 check; a 409 throws here, while 404 and success pass through to the
        // lines below.
        ThrowForControlMStatus(resp);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<ControlMConfigResponse>(cancellationToken: ct);
        return body?.ControlM;
    }

    /// <summary>
    /// True if the report was ingested; false on 404 (the Control-M module is
    /// disabled) so the caller suspends quietly instead of spinning.
    /// </summary>
    public async Task<bool> ReportControlMAsync(ControlMReport report, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync("/api/connector/controlm/report", report, ct);
        ThrowForControlMStatus(resp);
        // 404 returns false instead of throwing, so the caller can stop reporting rather than
        // retry.
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Returns normally for every status other than 401, 403 and 409, leaving 404 and other errors
    /// to the caller.
    /// </summary>
    private static void ThrowForControlMStatus(HttpResponseMessage resp)
    {
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ConnectorAuthException((int)resp.StatusCode);
        if (resp.StatusCode == HttpStatusCode.Conflict)
            throw new ControlMNotPairedException();
    }

    /// <summary>This Crew's GoAnywhere monitoring config. Null when absent/404.</summary>
    public async Task<GoAnywhereMonitorConfig?> GetGoAnywhereConfigAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync("/api/connector/goanywhere/config", ct);
        ThrowForGoAnywhereStatus(resp);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<GoAnywhereConfigResponse>(cancellationToken: ct);
        return body?.GoAnywhere;
    }

    /// <summary>
    /// True if the report was ingested; false on 404 (the GoAnywhere module is
    /// disabled) so the caller suspends quietly instead of spinning.
    /// </summary>
    public async Task<bool> ReportGoAnywhereAsync(GoAnywhereReport report, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync("/api/connector/goanywhere/report", report, ct);
        ThrowForGoAnywhereStatus(resp);
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Same status mapping as the helper above, but a 409 raises GoAnywhereNotPairedException.
    /// </summary>
    private static void ThrowForGoAnywhereStatus(HttpResponseMessage resp)
    {
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ConnectorAuthException((int)resp.StatusCode);
        if (resp.StatusCode == HttpStatusCode.Conflict)
            throw new GoAnywhereNotPairedException();
    }

    /// <summary>This Crew's Tidal monitoring config. Null when absent/404.</summary>
    public async Task<TidalMonitorConfig?> GetTidalConfigAsync(CancellationToken ct)
    {
        using var resp = await _http.GetAsync("/api/connector/tidal/config", ct);
        ThrowForTidalStatus(resp);
        if (resp.StatusCode == HttpStatusCode.NotFound) return null;
        resp.EnsureSuccessStatusCode();
        var body = await resp.Content.ReadFromJsonAsync<TidalConfigResponse>(cancellationToken: ct);
        return body?.Tidal;
    }

    /// <summary>
    /// True if the report was ingested; false on 404 (the Tidal module is
    /// disabled) so the caller suspends quietly instead of spinning.
    /// </summary>
    public async Task<bool> ReportTidalAsync(TidalReport report, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync("/api/connector/tidal/report", report, ct);
        ThrowForTidalStatus(resp);
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }

    /// <summary>
    /// Same status mapping again, with TidalNotPairedException for 409.
    /// </summary>
    private static void ThrowForTidalStatus(HttpResponseMessage resp)
    {
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ConnectorAuthException((int)resp.StatusCode);
        if (resp.StatusCode == HttpStatusCode.Conflict)
            throw new TidalNotPairedException();
    }

    /// <summary>
    /// Push service-health states. True if accepted; false on 404 (module
    /// disabled).
    /// </summary>
    public async Task<bool> ReportServicesAsync(ServiceStateReport report, CancellationToken ct)
    {
        using var resp = await _http.PostAsJsonAsync("/api/connector/service-report", report, ct);
        if (resp.StatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
            throw new ConnectorAuthException((int)resp.StatusCode);
        // This endpoint has no 409 mapping, so a 409 throws from EnsureSuccessStatusCode as
        // HttpRequestException.
        if (resp.StatusCode == HttpStatusCode.NotFound) return false;
        resp.EnsureSuccessStatusCode();
        return true;
    }
}
