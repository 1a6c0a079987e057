using GarriRio.Scripts;

namespace GarriRio.Scheduler;

/// <summary>
/// The run state of one scheduler entry. <see cref="NotFound"/> stands for an entry SOLSANEX
/// does not know; the other fields are then null.
/// </summary>
public sealed record SolsanexEntryState(bool Found, bool Completed, string? State, string? FinalSeverity,
    string? FinalStatusText, string? FinalStatusCode, string? Source)
{
    public static SolsanexEntryState NotFound { get; } = new(false, false, null, null, null, null, null);
}

/// <summary>An entry's log, or why there is none (<see cref="ErrorText"/>).</summary>
public sealed record SolsanexEntryLog(bool Available, string? Text, bool Completed, string? ErrorText)
{
    /// <summary>What the report shows when the log is not available.</summary>
    public string? Message => ErrorText;
}

/// <summary>Pure rules for entry results.</summary>
public static class SolsanexEntryRules
{
    /// <summary>How much of a log goes to the cloud: its last characters.</summary>
    public const int MaxLogChars = 256 * 1024;

    /// <summary>The end of a log, marked with "…" when the start was cut.</summary>
    public static string Tail(string text) => ScriptRules.Tail(text, MaxLogChars);
}
