using System.Text.Json;

namespace GarriRio.Grafana;

/// <summary>
/// Grafana's HTTP surface, behind an interface so the logic can be exercised without a live instance.
/// </summary>
public interface IGrafanaClient
{
    /// <summary>False when the Grafana target is not configured.</summary>
    bool IsConfigured { get; }

    /// <summary>What the service account may do.</summary>
    Task<GrafanaCallResult> GetPermissionsAsync(CancellationToken ct);

    /// <summary>
    /// Creates an annotation on a dashboard. <paramref name="panelId"/> is optional:
    /// <c>null</c> annotates the dashboard as a whole instead of one panel.
    /// </summary>
    Task<GrafanaCallResult> CreateAnnotationAsync(string dashboardUid, int? panelId, string text, IReadOnlyList<string> tags, CancellationToken ct);

    /// <summary>Creates a silence.</summary>
    Task<GrafanaCallResult> CreateSilenceAsync(JsonElement matchers, int minutes, string createdBy, string comment, CancellationToken ct);

    /// <summary>Expires a silence.</summary>
    Task<GrafanaCallResult> ExpireSilenceAsync(string silenceId, CancellationToken ct);

    /// <summary>Reads the state of an alert rule.</summary>
    Task<GrafanaCallResult> GetRuleStateAsync(string ruleUid, CancellationToken ct);

    /// <summary>
    /// Fetches a rendered image.
    /// </summary>
    Task<GrafanaImageResult> GetImageAsync(string url, CancellationToken ct);
}
