/*
 * Executes one pending Grafana action and reports its outcome. HandleAsync switches on the
 * action's kind, reads its string parameters through Param, checks them, and makes one
 * IGrafanaClient call. Report copies the client's success and detail into an ActionResultReport,
 * while Failure reports problems that are caught before any client call. Handles names the same
 * six kinds that HandleAsync has cases for. Any other kind falls to a failure report.
 */
using System.Text.Json;

using GarriRio.Cloud;

namespace GarriRio.Grafana;

/// <summary>
/// Runs one Grafana action and turns the outcome into the connector's result model.
/// </summary>
public static class GrafanaActionHandler
{
    /// <summary>
    /// Every report built here is stamped with this adapter name, whether it comes from Report,
    /// Failure or the image case.
    /// </summary>
    public const string Adapter = "grafana";

    /// <summary>
    /// Keep this in step with the cases in HandleAsync. A kind listed here but with no case falls
    /// to the default failure.
    /// </summary>
    public static bool Handles(PendingActionKind kind) =>
        kind is PendingActionKind.GrafanaAnnotate
            or PendingActionKind.GrafanaSilence
            or PendingActionKind.GrafanaExpireSilence
            or PendingActionKind.GrafanaRuleState
            or PendingActionKind.GrafanaImage
            or PendingActionKind.GrafanaTest;

    public static async Task<ActionResultReport> HandleAsync(PendingAction action, IGrafanaClient client, CancellationToken ct)
    {
        switch (action.Kind)
        {
            case PendingActionKind.GrafanaTest:
            {
                GrafanaCallResult r = await client.GetPermissionsAsync(ct);
                return Report(action, r, new GrafanaResultDto { Permissions = r.Body, Status = r.Status });
            }

            case PendingActionKind.GrafanaAnnotate:
            {
                string? dashboard = Param(action, "dashboardUID");
                if (string.IsNullOrWhiteSpace(dashboard))
                    return Failure(action, "No dashboard to annotate.");

                // A missing or non-numeric panelId becomes null, so "12" gives 12 while "abc" or
                // no value passes null to the client.
                int? panel = int.TryParse(Param(action, "panelId"), out int id) ? id : null;
                // With no tags parameter the single tag "solsanex" is used; an empty or all-comma
                // value gives no tags at all.
                string[] tags = (Param(action, "tags") ?? "solsanex")
                    .Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);

                GrafanaCallResult r = await client.CreateAnnotationAsync(dashboard, panel,
                    Param(action, "text") ?? "", tags, ct);
                return Report(action, r, new GrafanaResultDto { Status = r.Status });
            }

            case PendingActionKind.GrafanaSilence:
            {
                string? matchers = Param(action, "matchers");

                JsonElement parsed;
                // A missing matchers value parses "" and throws, so it is reported as invalid JSON
                // rather than as having no matchers. Clone makes the root element independent of
                // its JsonDocument.
                try { parsed = JsonDocument.Parse(matchers ?? "").RootElement.Clone(); }
                catch (JsonException) { return Failure(action, "The silence matchers were not valid JSON."); }

                // Only a non-empty JSON array gets through, so "{}" and "[]" are both rejected
                // before Grafana is called.
                if (parsed.ValueKind != JsonValueKind.Array || parsed.GetArrayLength() == 0)
                    return Failure(action, "A silence needs at least one matcher.");

                // The duration is kept only when it is from 1 to 1440 minutes. For example, "90"
                // stays 90, while "0", "2000" or a missing value all become 60.
                int minutes = int.TryParse(Param(action, "minutes"), out int m) && m is > 0 and <= 1440 ? m : 60;

                GrafanaCallResult r = await client.CreateSilenceAsync(parsed, minutes,
                    Param(action, "createdBy") ?? "SOLSANEX Incident Management", Param(action, "comment") ?? "", ct);

                // The silence id goes back with the result so that exact silence can be expired later.
                string? id = null;
                // The id is read only from a successful call whose body is a JSON object with a
                // silenceID property.
                if (r.Success && r.Body is { ValueKind: JsonValueKind.Object } body
                    && body.TryGetProperty("silenceID", out JsonElement idEl))
                    id = idEl.GetString();

                // A failed call is not caught here. It goes through Report with a null id and the
                // client's own detail.
                if (r.Success && string.IsNullOrEmpty(id))
                    return Failure(action, "Grafana accepted the silence but returned no id.");

                return Report(action, r, new GrafanaResultDto { SilenceId = id, Status = r.Status });
            }

            case PendingActionKind.GrafanaExpireSilence:
            {
                // For expiry, the silence id comes from the action's TargetId and not from Params.
                if (string.IsNullOrWhiteSpace(action.TargetId))
                    return Failure(action, "No silence id.");

                GrafanaCallResult r = await client.ExpireSilenceAsync(action.TargetId, ct);
                return Report(action, r, new GrafanaResultDto { Status = r.Status });
            }

            case PendingActionKind.GrafanaRuleState:
            {
                // TargetId carries the rule UID here.
                if (string.IsNullOrWhiteSpace(action.TargetId))
                    return Failure(action, "No rule UID.");

                GrafanaCallResult r = await client.GetRuleStateAsync(action.TargetId, ct);
                return Report(action, r, new GrafanaResultDto { RuleState = r.Body, Status = r.Status });
            }

            case PendingActionKind.GrafanaImage:
            {
                // The image is fetched here and sent back as part of the result.
                string? url = Param(action, "url");
                if (string.IsNullOrWhiteSpace(url))
                    return Failure(action, "No image URL.");

                GrafanaImageResult image = await client.GetImageAsync(url, ct);
                // The image call returns a GrafanaImageResult rather than a GrafanaCallResult, so
                // Report can't be used and the report is built here. The Grafana payload is set
                // only on success, with the bytes base64-encoded.
                return new ActionResultReport
                {
                    ActionId = action.ActionId,
                    Success = image.Success,
                    Detail = image.Detail,
                    Adapter = Adapter,
                    CompletedAtUtc = DateTimeOffset.UtcNow,
                    Grafana = image.Success ? new GrafanaResultDto
                    {
                        ImageBase64 = Convert.ToBase64String(image.Bytes!),
                        ImageContentType = image.ContentType,
                    } : null,
                };
            }

            default:
                // Unrecognised kinds fail without touching the client.
                return Failure(action, $"Not a Grafana action: {action.Kind}.");
        }
    }

    /// <summary>
    /// The report's Success and Detail are exactly the client's, so a Grafana-side failure still
    /// carries the dto with its Status.
    /// </summary>
    private static ActionResultReport Report(PendingAction action, GrafanaCallResult r, GrafanaResultDto dto) => new()
    {
        ActionId = action.ActionId,
        Success = r.Success,
        Detail = r.Detail,
        Adapter = Adapter,
        CompletedAtUtc = DateTimeOffset.UtcNow,
        Grafana = dto,
    };

    /// <summary>
    /// No Grafana payload is attached, so callers see only the detail text.
    /// </summary>
    public static ActionResultReport Failure(PendingAction action, string detail) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        Adapter = Adapter,
        CompletedAtUtc = DateTimeOffset.UtcNow,
    };

    /// <summary>
    /// A missing key gives null, which lets callers apply defaults with ??. An empty value is
    /// returned as it is.
    /// </summary>
    private static string? Param(PendingAction a, string key) =>
        a.Params.TryGetValue(key, out string? value) ? value : null;
}
