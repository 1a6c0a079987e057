using System.Text.Json;

using GarriRio.Cloud;

namespace GarriRio.GoAnywhere;

/// <summary>
/// Agent side of the GoAnywhere actions: runs the operation against this Agent's GoAnywhere and reports
/// the outcome (and, for logs and discovery, what was gathered) back to the cloud.
/// </summary>
public static class GoAnywhereActionHandler
{
    /// <summary>Most project paths reported in one discovery.</summary>
    public const int MaxInventoryPaths = 200;

    public static async Task<ActionResultReport> HandleAsync(
        PendingAction action, IGoAnywhereClient client, string defaultDomain, CancellationToken ct)
    {
        // Checked before the verb and target, so an unconfigured Agent reports this rather than a
        // parsing error.
        if (!client.IsConfigured)
            return Failure(action, "This Agent is not set up for GoAnywhere (no address or credentials). Run the Agent setup again.");

        if (!TryParseVerb(action.Verb, out var verb))
            return Failure(action, $"Unsupported GoAnywhere action '{action.Verb}'.");

        // The target must be a whole job number; anything else fails softly instead of throwing.
        if (!long.TryParse(action.TargetId, out var jobNumber))
            return Failure(action, $"'{action.TargetId}' is not a GoAnywhere job number.");

        GoAnywhereRunRequest? request = null;
        // Only a rerun carries a run request; other verbs pass null.
        if (verb == GoAnywhereVerb.Rerun)
        {
            action.Params.TryGetValue("projectPath", out var projectPath);
            action.Params.TryGetValue("domain", out var domain);
            action.Params.TryGetValue("jobName", out var jobName);
            action.Params.TryGetValue("variables", out var variablesJson);
            request = new GoAnywhereRunRequest
            {
                ProjectPath = projectPath ?? "",
                Domain = string.IsNullOrWhiteSpace(domain) ? defaultDomain : domain,
                JobName = jobName,
                Variables = ParseVariables(variablesJson),
            };
        }

        var result = await client.ExecuteAsync(verb, jobNumber, request, ct);

        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            NewStatus = result.NewJobNumber?.ToString() ?? result.StatusAfter,
            Adapter = "goanywhere",
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>Fetches a job's log so the cloud can attach it to the incident.</summary>
    public static async Task<ActionResultReport> LogAsync(PendingAction action, IGoAnywhereClient client,
                                                          CancellationToken ct)
    {
        // Unlike HandleAsync and DiscoverAsync, there is no configuration check here; that is left
        // to the client.
        if (!long.TryParse(action.TargetId, out var jobNumber))
            return Failure(action, $"'{action.TargetId}' is not a GoAnywhere job number.");

        var result = await client.GetJobLogAsync(jobNumber, ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            Log = result.Success ? result.Text : null,
            Adapter = "goanywhere",
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>Scans this Agent's GoAnywhere for projects, feeding the incident page's project pickers.</summary>
    public static async Task<ActionResultReport> DiscoverAsync(PendingAction action,
                                                               IGoAnywhereClient client, CancellationToken ct)
    {
        if (!client.IsConfigured)
            return Failure(action, "This Agent is not set up for GoAnywhere (no address or credentials). Run the Agent setup again.");

        // The cap limits how many project paths come back; Truncated tells the cloud the list was
        // cut.
        var inventory = await client.GetInventoryAsync(MaxInventoryPaths, ct);

        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            // An empty job history is not a failure, but it is the exact thing an operator needs to know, so say it.
            Detail = inventory.Projects.Count == 0
                ? "GoAnywhere's job history is empty, so there are no projects to offer yet. Type a folder or project path instead, or try again after projects have run."
                : null,
            Adapter = "goanywhere",
            CompletedAtUtc = DateTimeOffset.UtcNow,
            GoAnywhereInventory = new GoAnywhereInventoryDto
            {
                Truncated = inventory.Truncated,
                DiskScanned = inventory.DiskScanned,
                Projects = inventory.Projects.Select(p => new GoAnywhereProjectDto
                {
                    Path = p.Path,
                    Name = p.Name,
                    Source = p.Source,
                    LastStatus = p.LastStatus,
                    LastEndTime = p.LastEndTime,
                }).ToList(),
            },
        };
    }

    public static ActionResultReport Failure(PendingAction action, string detail) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        Adapter = "goanywhere",
        CompletedAtUtc = DateTimeOffset.UtcNow,
    };

    /// <summary>Maps the wire verb onto the enum. Unknown verbs are a soft failure, not a crash.</summary>
    public static bool TryParseVerb(string? raw, out GoAnywhereVerb verb)
    {
        // Matching ignores case and surrounding whitespace, e.g. " Rerun " is accepted.
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "rerun": verb = GoAnywhereVerb.Rerun; return true;
            case "cancel": verb = GoAnywhereVerb.Cancel; return true;
            case "pause": verb = GoAnywhereVerb.Pause; return true;
            case "resume": verb = GoAnywhereVerb.Resume; return true;
            default:
                // The out value must be set even on failure; it means nothing when false is
                // returned.
                verb = GoAnywhereVerb.Rerun;
                return false;
        }
    }

    /// <summary>Variables arrive as a JSON object of name-to-value; tolerate an empty or odd payload.</summary>
    internal static IReadOnlyDictionary<string, string> ParseVariables(string? json)
    {
        if (string.IsNullOrWhiteSpace(json)) return new Dictionary<string, string>();
        try
        {
            // A JSON null literal deserializes to null, so that also falls back to an empty map.
            return JsonSerializer.Deserialize<Dictionary<string, string>>(json)
                   ?? new Dictionary<string, string>();
        }
        catch (JsonException)
        {
            return new Dictionary<string, string>();
        }
    }
}
