using System.Text.Json;

namespace GarriRio.Grafana;

/// <summary>
/// Status and Body are optional, so a call that never got a response can still report a failure
/// detail.
/// </summary>
public sealed record GrafanaCallResult(bool Success, string Detail, int? Status = null, JsonElement? Body = null);
