using System.Text.Json;
using GarriRio.Cloud;
using GarriRio.Scheduler;
using GarriRio.Scripts;

namespace GarriRio.Worker;

/// <summary>
/// Runs a pending <c>run-script</c> or <c>list-scripts</c> action on this host
/// and turns the outcome into an <see cref="ActionResultReport"/>.
/// </summary>
internal static class ScriptActionHandler
{
    /// <summary>
    /// Answer a <c>list-scripts</c> action without running anything, so the cloud
    /// can offer the host's exact, case-sensitive names instead of a guess
    /// <c>.bat</c> the machine refuses to run.
    /// </summary>
    public static ActionResultReport List(PendingAction action, IScriptRunner runner)
    {
        // Whether scripts may run, the folder and its contents come from the runner in one call,
        // so the report always names the folder even when nothing can run.
        var (folder, runnable, scripts) = runner.List();

        // Success mirrors whether the host can run scripts at all, not whether any were found; an
        // enabled but empty folder still reports success with "0 scripts".
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = runnable,
            Detail = runnable
                ? $"{scripts.Count} script{(scripts.Count == 1 ? "" : "s")} in {folder}."
                : $"Scripts are not enabled on this server. An administrator creates {folder} and puts the scripts there.",
            ScriptsFolder = folder,
            Scripts = scripts.Select(f => new ScriptFileDto
            {
                Name = f.Name,
                SizeBytes = f.SizeBytes,
                ModifiedUtc = f.ModifiedUtc,
            }).ToList(),
            CompletedAtUtc = DateTimeOffset.UtcNow,
        };
    }

    /// <summary>
    /// Runs the requested script and reports its exit code and output; every early refusal goes out
    /// as a failure report so the cloud always hears back about the action.
    /// </summary>
    public static async Task<ActionResultReport> RunAsync(
        PendingAction action, IScriptRunner runner, DateTimeOffset now, CancellationToken ct)
    {
        // A request that expired while queued here is declined rather than run;
        // by then the alert has gone to people instead.
        if (SolsanexSubmitRules.IsExpired(
                action.Params.GetValueOrDefault("expiresAtUtc"), now))
        {
            return Failure(action,
                "Not run: this request expired before the Agent picked it up, so the alert was sent to people instead.");
        }

        // A malformed argument list declines the whole action instead of running the script with
        // no arguments or a partial set.
        IReadOnlyList<string> args;
        try
        {
            args = ParseArgs(action.Params.GetValueOrDefault("args"));
        }
        catch (JsonException)
        {
            return Failure(action, "The script arguments sent by the cloud could not be read.");
        }

        // A missing script name is passed on as an empty name, so the runner decides how to refuse
        // it.
        var run = await runner.RunAsync(
            action.Params.GetValueOrDefault("script") ?? "", args, ct);

        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = run.Success,
            Detail = run.Message,
            NewStatus = run.ExitCode?.ToString(System.Globalization.CultureInfo.InvariantCulture),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            Script = run.ExitCode is not null || run.Output.Length > 0
                ? new ScriptRunDto { ExitCode = run.ExitCode, Output = run.Output }
                : null,
        };
    }

    /// <summary>
    /// The request's parameters as the argument list a script receives, in the
    /// order they were sent. String elements are taken as they are; any other
    /// element is passed as its JSON text.
    /// </summary>
    internal static List<string> ParseArgs(string? json)
    {
        // Null, empty or blank input means no arguments, not a parse error.
        if (string.IsNullOrWhiteSpace(json))
        {
            return [];
        }

        // A root that is not an array makes EnumerateArray throw InvalidOperationException, which
        // the caller's JsonException handler does not catch.
        using var document = JsonDocument.Parse(json);
        return document.RootElement.EnumerateArray()
            .Select(e => e.ValueKind == JsonValueKind.String ? e.GetString() ?? "" : e.ToString())
            .ToList();
    }

    /// <summary>
    /// Shared shape for declined actions: no exit code, status or script details, only the reason.
    /// </summary>
    public static ActionResultReport Failure(PendingAction action, string detail) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        CompletedAtUtc = DateTimeOffset.UtcNow,
    };
}
