using GarriRio.Cloud;

namespace GarriRio.Tidal;

/// <summary>
/// The single Tidal action envelope: Rerun, Set Completed, the log reader
/// and the job discovery the portal uses.
/// </summary>
public static class TidalActionHandler
{
    /// <summary>
    /// Most job definitions one discovery asks for.
    /// </summary>
    public const int MaxInventoryJobs = 20000;

    public static async Task<ActionResultReport> HandleAsync(
        PendingAction action,
        ITidalClient client,
        CancellationToken ct)
    {
        // Checked before the verb and id, so an unconfigured agent gives the setup message for any
        // action.
        if (!client.IsConfigured)
        {
            return Failure(action, "This Agent is not set up for Tidal (no address or credentials). Run the Agent setup again.");
        }

        if (!TryParseVerb(action.Verb, out var verb))
        {
            return Failure(action, $"Unsupported Tidal action '{action.Verb}'.");
        }

        if (!long.TryParse(action.TargetId, out var runId))
        {
            return Failure(action, $"'{action.TargetId}' is not a Tidal job run id.");
        }

        // Only a known verb and a numeric run id ever reach the client.
        var result = await client.ExecuteAsync(verb, runId, ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            NewStatus = result.StatusAfter is null ? null : $"{result.StatusAfter}|{result.RerunsAfter ?? 0}",
            Adapter = "tidal",
            CompletedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// The log leg: the run's output log. A log that cannot be read is
    /// reported as a failed result with its detail.
    /// </summary>
    public static async Task<ActionResultReport> LogAsync(
        PendingAction action,
        ITidalClient client,
        CancellationToken ct)
    {
        // This leg does not check IsConfigured; a run id that is not a number fails before any
        // call.
        if (!long.TryParse(action.TargetId, out var runId))
        {
            return Failure(action, $"'{action.TargetId}' is not a Tidal job run id.");
        }

        var log = await client.GetOutputAsync(runId, ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = log.Success,
            Detail = log.Detail,
            Log = log.Success ? log.Text : null,
            Adapter = "tidal",
            CompletedAtUtc = DateTimeOffset.UtcNow
        };
    }

    /// <summary>
    /// The Browse leg: Tidal's own job definitions, enough to autocomplete a
    /// monitor pick. A success with zero jobs is still a success: the portal
    /// says the agent's Tidal user may not be allowed to see any rather than
    /// dressing it as a failure.
    /// </summary>
    public static async Task<ActionResultReport> DiscoverAsync(
        PendingAction action,
        ITidalClient client,
        CancellationToken ct)
    {
        if (!client.IsConfigured)
        {
            return Failure(action, "This Agent is not set up for Tidal (no address or credentials). Run the Agent setup again.");
        }

        // The cap bounds one discovery; Truncated tells the portal that more jobs exist than were
        // sent.
        var inventory = await client.GetInventoryAsync(MaxInventoryJobs, ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            Detail = inventory.Jobs.Count == 0
                ? "Tidal returned no job definitions. The Agent's Tidal user may not be allowed to see any; type a group or job path instead."
                : null,
            Adapter = "tidal",
            CompletedAtUtc = DateTimeOffset.UtcNow,
            TidalInventory = new TidalInventoryDto
            {
                Truncated = inventory.Truncated,
                Jobs = inventory.Jobs.Select(j => new TidalJobDto
                {
                    Path = j.Path,
                    Name = j.Name,
                    IsGroup = j.IsGroup,
                    Active = j.Active
                }).ToList()
            }
        };
    }

    public static ActionResultReport Failure(PendingAction action, string detail) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        Adapter = "tidal",
        CompletedAtUtc = DateTimeOffset.UtcNow
    };

    public static bool TryParseVerb(string? raw, out TidalVerb verb)
    {
        // Matching ignores case and surrounding spaces, so " ReRun " is accepted; null falls to
        // the default case.
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "rerun":
                verb = TidalVerb.Rerun;
                return true;
            case "setcompleted":
                verb = TidalVerb.SetCompleted;
                return true;
            default:
                // The out value is set on failure only because C# requires it; callers must check
                // the return value.
                verb = TidalVerb.Rerun;
                return false;
        }
    }
}
