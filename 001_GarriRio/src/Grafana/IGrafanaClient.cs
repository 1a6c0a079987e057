using System.Text.Json;

namespace GarriRio.Grafana;

/// <summary>
/// The six Grafana operations the connector exposes. Each returns a result rather than
/// throwing, because a failed alerting action is a reportable outcome, not a crash.
/// </summary>
public interface IGrafanaClient
{
    /// <summary>
    /// When false, callers are expected not to attempt the six operations.
    /// </summary>
    bool IsConfigured { get; }

    /// <summary>GET /api/access-control/user/permissions. The least-privilege readiness probe.</summary>
    Task<GrafanaCallResult> GetPermissionsAsync(CancellationToken ct);

    /// <summary>
    /// POST /api/annotations. Tags is optional. DashboardUid/PanelId are both optional.
    /// </summary>
    Task<GrafanaCallResult> CreateAnnotationAsync(
        string? dashboardUid,
        int? panelId,
        string text,
        IReadOnlyList<string>? tags,
        CancellationToken ct);

    /// <summary>POST /api/alertmanager/grafana/api/v2/silences.</summary>
    Task<GrafanaCallResult> CreateSilenceAsync(
        JsonElement matchers,
        int minutes,
        string? createdBy,
        string? comment,
        CancellationToken ct);

    /// <summary>DELETE /api/alertmanager/grafana/api/v2/silence/{silenceID}.</summary>
    Task<GrafanaCallResult> ExpireSilenceAsync(string silenceId, CancellationToken ct);

    /// <summary>GET /api/prometheus/grafana/api/v1/rules?rule_uid=.</summary>
    Task<GrafanaCallResult> GetRuleStateAsync(string ruleUid, CancellationToken ct);

    /// <summary>
    /// Downloads a panel/dashboard rendering by absolute URL. Unlike the other five operations
    /// this returns raw bytes rather than a parsed JSON object, because the endpoint is a PNG.
    /// </summary>
    Task<GrafanaImageResult> GetImageAsync(string url, CancellationToken ct);
}
