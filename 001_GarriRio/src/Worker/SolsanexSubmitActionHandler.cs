using System.Globalization;
using System.Text.Json;
using GarriRio.Cloud;
using GarriRio.Scheduler;

namespace GarriRio.Worker;

/// <summary>
/// Runs the SOLSANEX job actions an Agent accepts from the cloud: read a job's
/// parameter list, and submit it.
///
/// The request's fields are checked before anything reaches SOLSANEX; an invalid
/// or expired request, or an Agent without a SOLSANEX connection, gets a failure
/// result rather than an exception.
/// </summary>
internal static class SolsanexSubmitActionHandler
{
    private const string NoSolsanex = "This Agent has no SOLSANEX connection (it is set up for Windows service monitoring only), so it cannot submit SOLSANEX jobs. Choose the SOLSANEX Agent on the email flow.";

    /// <summary>The connector has both interfaces; the other half isn't SOLSANEX.</summary>
    internal static ISolsanexJobSubmitter? SubmitterFor(ISolsanexClient solsanex) =>
        solsanex.Flavor == SolsanexApiFlavor.None ? null : solsanex as ISolsanexJobSubmitter;

    /// <summary>
    /// Reads a job's parameter list and reports the ones that aren't hidden.
    /// Read, never written.
    /// </summary>
    public static async Task<ActionResultReport> ResolveAsync(
        PendingAction action, ISolsanexJobSubmitter? submitter, SolsanexApiFlavor flavor, CancellationToken ct)
    {
        if (submitter is null)
            return Failure(action, NoSolsanex, flavor);

        var jobPath = action.Params.GetValueOrDefault("jobPath");
        // The path is checked here so a malformed one never reaches SOLSANEX; the message quotes it as
        // sent.
        if (SolsanexSubmitRules.Split(jobPath) is null)
            return Failure(action, $"\"{jobPath}\" is not a full SOLSANEX job path.", flavor);

        var job = await submitter.ResolveJobAsync(jobPath!, ct);
        if (job is null)
            return Failure(action, $"There is no SOLSANEX job at {SolsanexSubmitRules.NormalizePath(jobPath!)}, or the connector's SOLSANEX identity cannot see it.", flavor);

        // The Detail counts the parameters the list below holds: the hidden ones are left out of both.
        var shown = job.Parameters.Count(p => !p.Hidden);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            Detail = $"Found {job.Name} with {shown} parameter{(shown == 1 ? "" : "s")}.",
            Adapter = Adapter(flavor),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            Job = new SolsanexJobDto
            {
                Name = job.Name,
                Path = job.Path,
                Parameters = job.Parameters
                    .Where(p => !p.Hidden)
                    .Select(p => new SolsanexJobParameterDto
                    {
                        Name = p.Name,
                        DataType = p.DataType,
                        Required = p.Required,
                        Length = p.Length,
                        HelpText = p.HelpText,
                        DefaultValue = p.DefaultValue
                    })
                    .ToList()
            }
        };
    }

    public static async Task<ActionResultReport> SubmitAsync(
        PendingAction action, ISolsanexJobSubmitter? submitter, SolsanexApiFlavor flavor, DateTimeOffset now, CancellationToken ct)
    {
        // Expiry is checked first, so an expired request fails with this message even on an Agent
        // without SOLSANEX or with a bad path.
        if (SolsanexSubmitRules.IsExpired(action.Params.GetValueOrDefault("expiresAtUtc"), now))
            return Failure(action, "Not submitted: this request expired before the Agent picked it up, so the alert was sent to people instead.", flavor);

        if (submitter is null)
            return Failure(action, NoSolsanex, flavor);

        var jobPath = action.Params.GetValueOrDefault("jobPath");
        if (SolsanexSubmitRules.Split(jobPath) is null)
            return Failure(action, $"\"{jobPath}\" is not a full SOLSANEX job path.", flavor);

        IReadOnlyList<KeyValuePair<string, string>> parameters;
        try
        {
            // Only JsonException is caught; malformed JSON or a root other than an array becomes a
            // failure report.
            parameters = ParseParameters(action.Params.GetValueOrDefault("parameters"));
        }
        catch (JsonException)
        {
            return Failure(action, "The job parameters sent by the cloud could not be read.", flavor);
        }

        var result = await submitter.SubmitJobAsync(
            jobPath!, parameters, action.Params.GetValueOrDefault("note"), ct);

        // A result claiming success without a positive entry number is reported as a failure with
        // the submitter's message.
        if (!result.Success || result.SolsanexEntry is null or <= 0)
            return Failure(action, result.Message, result.Flavor);

        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            Detail = result.Message,
            NewStatus = result.SolsanexEntry.Value.ToString(CultureInfo.InvariantCulture),
            Adapter = Adapter(result.Flavor),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            Submit = new SolsanexSubmitDto { SolsanexEntry = result.SolsanexEntry.Value, Ron = result.Ron }
        };
    }

    /// <summary>
    /// The parameters' JSON array → ordered name/value pairs. Pure: does no I/O and
    /// throws <see cref="JsonException"/> on a shape it can't read.
    /// </summary>
    internal static List<KeyValuePair<string, string>> ParseParameters(string? json)
    {
        var result = new List<KeyValuePair<string, string>>();
        // Missing or blank JSON means no parameters, not an error.
        if (string.IsNullOrWhiteSpace(json)) return result;

        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Array)
            throw new JsonException("The job parameters are not a JSON array.");
        foreach (var el in doc.RootElement.EnumerateArray())
        {
            // Non-object items are skipped rather than rejected, so [1, {"name":"A","value":"x"}]
            // yields one pair.
            if (el.ValueKind != JsonValueKind.Object) continue;
            var name = el.TryGetProperty("name", out var n) && n.ValueKind == JsonValueKind.String ? n.GetString()?.Trim() : null;
            // Only string values are taken; numbers and booleans are skipped.
            var value = el.TryGetProperty("value", out var v) && v.ValueKind == JsonValueKind.String
                ? v.GetString()
                : null;
            // Pairs with an empty name or value are dropped, and order and duplicate names are
            // kept as sent.
            if (!string.IsNullOrEmpty(name) && !string.IsNullOrEmpty(value))
                result.Add(new KeyValuePair<string, string>(name, value));
        }
        return result;
    }

    /// <summary>
    /// Shared by both handlers; CompletedAtUtc is the time the failure is built.
    /// </summary>
    public static ActionResultReport Failure(PendingAction action, string? detail, SolsanexApiFlavor flavor) => new()
    {
        ActionId = action.ActionId,
        Success = false,
        Detail = detail,
        Adapter = Adapter(flavor),
        CompletedAtUtc = DateTimeOffset.UtcNow
    };

    private static string Adapter(SolsanexApiFlavor f) => f.ToString().ToLowerInvariant();
}
