using System.Globalization;
using GarriRio.Cloud;
using GarriRio.Scheduler;

namespace GarriRio.Worker;

/// <summary>
/// Runs the SOLSANEX entry actions an Agent accepts from the cloud: the state of
/// an entry and its log.
///
/// Input that can't name an entry, or an Agent without a SOLSANEX connection,
/// gets a failure result rather than an exception.
/// </summary>
internal static class SolsanexEntryActionHandler
{
    private const string NoSolsanex = "This Agent has no SOLSANEX connection (it is set up for Windows service monitoring only), so it cannot read SOLSANEX entries.";

    /// <summary>The connector has both interfaces; the other half isn't SOLSANEX.</summary>
    internal static ISolsanexEntryReader? ReaderFor(ISolsanexClient solsanex) =>
        solsanex.Flavor == SolsanexApiFlavor.None ? null : solsanex as ISolsanexEntryReader;

    /// <summary>
    /// The common case: is this entry finished, and with what.
    /// </summary>
    public static async Task<ActionResultReport> StatusAsync(
        PendingAction action, ISolsanexEntryReader? reader, SolsanexApiFlavor flavor, CancellationToken ct)
    {
        if (reader is null)
            return SolsanexSubmitActionHandler.Failure(action, NoSolsanex, flavor);
        // Only plain digits parse: NumberStyles.None refuses signs, spaces and separators, and
        // zero is refused too, so "0", "-5" and " 12" all fail.
        if (!TryEntry(action, out var entry))
            return SolsanexSubmitActionHandler.Failure(action, $"\"{action.EntryId}\" is not a SOLSANEX entry number.", flavor);

        // A successful report covers an entry SOLSANEX doesn't know; the Detail and EntryState.Found
        // say so, not Success.
        var state = await reader.GetEntryStateAsync(entry, JobName(action), Since(action), ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = true,
            Detail = !state.Found ? $"SOLSANEX has no entry {entry}."
                   : !state.Completed ? $"Entry {entry} is {state.State ?? "not finished"}."
                   : $"Entry {entry} finished: {state.FinalSeverity ?? "unknown"}.",
            Adapter = Adapter(flavor),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            EntryState = ToDto(state)
        };
    }

    /// <summary>The job's output.</summary>
    public static async Task<ActionResultReport> LogAsync(
        PendingAction action, ISolsanexEntryReader? reader, SolsanexApiFlavor flavor, CancellationToken ct)
    {
        if (reader is null)
            return SolsanexSubmitActionHandler.Failure(action, NoSolsanex, flavor);
        if (!TryEntry(action, out var entry))
            return SolsanexSubmitActionHandler.Failure(action, $"\"{action.EntryId}\" is not a SOLSANEX entry number.", flavor);

        // An unavailable log becomes a failed report whose Detail is the reader's message.
        var log = await reader.GetEntryLogAsync(entry, JobName(action), Since(action), ct);
        return new ActionResultReport
        {
            ActionId = action.ActionId,
            Success = log.Available,
            Detail = log.Available ? null : log.Message,
            Adapter = Adapter(flavor),
            CompletedAtUtc = DateTimeOffset.UtcNow,
            Log = log.Available ? log.Text : null,
            EntryState = new SolsanexEntryStateDto { Found = true, Completed = log.Completed }
        };
    }

    internal static SolsanexEntryStateDto ToDto(SolsanexEntryState s) => new()
    {
        Found = s.Found,
        Completed = s.Completed,
        State = s.State,
        FinalSeverity = s.FinalSeverity,
        FinalStatusText = s.FinalStatusText,
        FinalStatusCode = s.FinalStatusCode,
        Source = s.Source
    };

    private static bool TryEntry(PendingAction action, out long entry) =>
        long.TryParse(action.EntryId, NumberStyles.None, CultureInfo.InvariantCulture, out entry) && entry > 0;

    private static string? JobName(PendingAction action)
    {
        // Blank or whitespace-only names count as absent, so the reader gets null instead of an
        // empty string.
        var name = action.Params.GetValueOrDefault("jobName");
        return string.IsNullOrWhiteSpace(name) ? null : name.Trim();
    }

    /// <summary>
    /// A timestamp with no offset is read as UTC, so "2024-01-01T08:00" means 08:00Z. An unparsable
    /// or missing value gives null.
    /// </summary>
    private static DateTimeOffset? Since(PendingAction action) =>
        DateTimeOffset.TryParse(action.Params.GetValueOrDefault("sinceUtc"),
            CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal, out var sinceUtc) ? sinceUtc : null;

    /// <summary>
    /// Lower-cased enum name, so every report carries the same spelling.
    /// </summary>
    private static string Adapter(SolsanexApiFlavor f) => f.ToString().ToLowerInvariant();
}
