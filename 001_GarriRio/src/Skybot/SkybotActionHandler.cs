/*
 * Turns a pending action into an ActionResultReport tagged with the "skybot" adapter name.
 * HandleAsync parses the verb and passes it, the target and the parameters to the client's
 * ExecuteAsync. TestAsync and LogAsync call the client's test and job-log calls instead. An
 * unrecognised verb gets a failure report without any client call. Every report is stamped with
 * the UTC time it was built.
 */
using GarriRio.Cloud;

namespace GarriRio.Skybot;

/// <summary>Maps web actions onto Skybot client calls, so it can be unit-tested.</summary>
public static class SkybotActionHandler
{
    public const string Adapter = "skybot";

    public static async Task<ActionResultReport> HandleAsync(PendingAction action, ISkybotClient client, CancellationToken ct)
    {
        // The verb is checked first, so an unknown verb never reaches the client.
        if (!TryParseVerb(action.Verb, out var verb))
            return Failure(action, $"Unsupported Skybot action '{action.Verb}'.");
        var parms = action.Params.ToDictionary(kv => kv.Key, kv => kv.Value);
        // A null TargetId is sent as an empty string rather than null.
        var result = await client.ExecuteAsync(verb, action.TargetId ?? "", parms, ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            NewStatus = result.NewRun,
            Adapter = Adapter,
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    public static async Task<ActionResultReport> TestAsync(PendingAction action, ISkybotClient client, CancellationToken ct)
    {
        var result = await client.TestAsync(ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            NewStatus = result.Version,
            Adapter = Adapter,
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    public static async Task<ActionResultReport> LogAsync(PendingAction action, ISkybotClient client, CancellationToken ct)
    {
        var result = await client.GetJobLogAsync(action.TargetId ?? "", ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = result.Success,
            Detail = result.Detail,
            Log = result.Success ? result.Text : null,
            Adapter = Adapter,
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    public static ActionResultReport Failure(PendingAction action, string detail) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        Adapter = Adapter,
        CompletedAtUtc = DateTimeOffset.UtcNow,
    };

    public static bool TryParseVerb(string? raw, out SkybotVerb verb)
    {
        // Input is trimmed and lower-cased first, so " RunNow " matches "runnow". A null input
        // falls through to default.
        switch (raw?.Trim().ToLowerInvariant())
        {
            case "restart":
                verb = SkybotVerb.Restart;
                return true;
            case "runnow":
                verb = SkybotVerb.RunNow;
                return true;
            case "end":
                verb = SkybotVerb.End;
                return true;
            case "hold":
                verb = SkybotVerb.Hold;
                return true;
            case "skipmember":
                verb = SkybotVerb.SkipMember;
                return true;
            default:
                // Restart here only fills the out value; callers must check the false return and
                // ignore verb.
                verb = SkybotVerb.Restart;
                return false;
        }
    }
}
