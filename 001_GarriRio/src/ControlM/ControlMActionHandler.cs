/*
 * Turns a pending cloud action into a call on the Control-M client and a result report tagged with
 * adapter "controlm" and a UTC completion time. HandleAsync runs three checks in order: the
 * configured flag, then the verb, then the target id. The first check that fails returns a failure
 * report, and the client is never called. DiscoverAsync skips the verb and id checks and maps the
 * client's job inventory into transfer objects.
 */
using GarriRio.Cloud;

namespace GarriRio.ControlM;

/// <summary>
/// Control-M action dispatch: turns a cloud <see cref="PendingAction"/> into a
/// call on the Control-M client and an <see cref="ActionResultReport"/>.
/// </summary>
public static class ControlMActionHandler
{
    /// <summary>Executes a rerun/set-to-OK action against the Control-M Automation API and reports back.</summary>
    public static async Task<ActionResultReport> HandleAsync(
        PendingAction action, IControlMClient client, bool configured, CancellationToken ct)
    {
        // This runs first, so an unconfigured agent reports that cause even when the verb or id is
        // also invalid.
        if (!configured)
        {
            return Failure(action, "This Agent is not configured for Control-M (no Connector:ControlM:BaseUrl).");
        }

        if (!TryParseVerb(action.Verb, out var verb))
        {
            return Failure(action, $"Unsupported Control-M action '{action.Verb}'.");
        }

        // The verb is checked before the id, so an action with both wrong reports only the verb
        // error.
        if (!ControlMJobId.TryParse(action.TargetId, out var id))
        {
            return Failure(action, $"'{action.TargetId}' is not a Control-M job id.");
        }

        // The client's own success flag and detail are passed through, and NewStatus stays null
        // when the result has no After state.
        var result = await client.ExecuteAsync(verb, id, ct);

        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            NewStatus = result.After?.Status,
            Adapter = "controlm",
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>Executes a Control-M inventory discovery and reports the job list.</summary>
    public static async Task<ActionResultReport> DiscoverAsync(
        PendingAction action, IControlMClient client, bool configured, CancellationToken ct)
    {
        if (!configured)
        {
            return Failure(action, "This Agent is not configured for Control-M (no Connector:ControlM:BaseUrl).");
        }

        // An empty inventory still counts as success. It only adds an advisory Detail, and a
        // failure here surfaces only as an exception from the client.
        var inventory = await client.GetJobInventoryAsync(ct);

        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            Detail = inventory.Jobs.Count == 0
                ? "Control-M returned no jobs. Check that the Agent's Control-M account can see the folders you want."
                : null,
            Adapter = "controlm",
            CompletedAtUtc = DateTimeOffset.UtcNow,
            ControlMInventory = new ControlMInventoryDto
            {
                Source = inventory.Source,
                Truncated = inventory.Truncated,
                Jobs = inventory.Jobs.Select(j => new ControlMInventoryJobDto
                {
                    CtmServer = j.Server,
                    Folder = j.Folder,
                    JobName = j.JobName,
                    Application = j.Application,
                    SubApplication = j.SubApplication,
                }).ToList(),
            },
        };
    }

    /// <summary>A failure report addressed to <paramref name="action"/>.</summary>
    public static ActionResultReport Failure(PendingAction action, string detail) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        Adapter = "controlm",
        CompletedAtUtc = DateTimeOffset.UtcNow,
    };

    /// <summary>Parses the verb names the cloud puts in <c>PendingAction.Verb</c>.</summary>
    public static bool TryParseVerb(string? raw, out ControlMVerb verb)
    {
        // Trimming and lower-casing make the match ignore case and surrounding spaces, so "
        // SetToOK " matches "settook". A null verb falls through to default.
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "rerun":
                verb = ControlMVerb.Rerun;
                return true;
            case "settook":
                verb = ControlMVerb.SetToOk;
                return true;
            default:
                // The out parameter must be assigned on every path, and this value means nothing
                // when false is returned.
                verb = ControlMVerb.Rerun;
                return false;
        }
    }
}
