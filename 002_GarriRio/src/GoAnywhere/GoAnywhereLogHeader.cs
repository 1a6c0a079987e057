using System.Text.RegularExpressions;

namespace GarriRio.GoAnywhere;

/// <summary>
/// Parses a per-job log's preamble: the project, who submitted the job, and every variable
/// override actually applied — including defaulted ones the submission never named.
/// <para>
/// Only the preamble before <c>Executing project</c> is meaningful; the rest of the log is the
/// project deploying into its temporary folder and running.
/// </para>
/// </summary>
public static partial class GoAnywhereLogHeader
{
    /// <summary>
    /// The preamble is the entire log for the first second or so, and always ends at
    /// <c>Executing project</c>; in practice it is 7–15 lines. A cap turns an unexpectedly long
    /// preamble into a logged anomaly instead of an unbounded read (a log is live and can be large).
    /// </summary>
    public const int MaxHeaderBytes = 16 * 1024;

    [GeneratedRegex(@"Project Name:\s*(?<v>\S.*?)\s*$")]
    private static partial Regex ProjectNameRx();

    [GeneratedRegex(@"Submitted By:\s*(?<v>\S.*?)\s*$")]
    private static partial Regex SubmittedByRx();

    [GeneratedRegex(@"Submitted From:\s*(?<v>\S.*?)\s*$")]
    private static partial Regex SubmittedFromRx();

    /// <summary>
    /// The value group is greedy, so a value containing quotes runs to the last quote on the line.
    /// </summary>
    [GeneratedRegex(@"Overriding variable '(?<k>[^']+)' with value '(?<v>.*)'\s*$")]
    private static partial Regex OverrideRx();

    [GeneratedRegex(@"Executing project '")]
    private static partial Regex ExecutingRx();

    /// <summary>
    /// Parses a log preamble.
    /// </summary>
    /// <param name="text">The log, or at least its start.</param>
    public static Header Parse(string text)
    {
        string? project = null;
        string? by = null;
        string? from = null;
        var overrides = new Dictionary<string, string>(StringComparer.Ordinal);
        var complete = false;

        // A null text parses as empty: every field null, no overrides, Complete false.
        foreach (var raw in (text ?? "").Split('\n'))
        {
            var line = raw.TrimEnd('\r');
            // Stop at the first "Executing project '" line; anything after it is never scanned,
            // and Complete stays false if that line has not been written yet.
            if (ExecutingRx().IsMatch(line))
            {
                complete = true;
                break;
            }
            Match m;
            // First match wins for each header field; a later line with the same label is ignored,
            // so a repeated field keeps its earliest value.
            if (project is null && (m = ProjectNameRx().Match(line)).Success) { project = m.Groups["v"].Value; continue; }
            if (by is null && (m = SubmittedByRx().Match(line)).Success) { by = m.Groups["v"].Value; continue; }
            if (from is null && (m = SubmittedFromRx().Match(line)).Success) { from = m.Groups["v"].Value; continue; }
            // Overrides are not first-wins: a repeated variable name keeps the last value seen,
            // compared by exact ordinal case.
            if ((m = OverrideRx().Match(line)).Success) { overrides[m.Groups["k"].Value] = m.Groups["v"].Value; }
        }

        return new Header(project, by, from, overrides, complete);
    }

    /// <summary>
    /// What a snapshot refers to an agent as, derived from its project path — the end in
    /// <c>/Folder/Project_Name.prj</c>.
    /// </summary>
    /// <param name="path">A project path.</param>
    public static string NameOf(string path)
    {
        // Trailing slashes are dropped first, so "/Oracle/Export.prj/" yields "Export.prj"; a path
        // with no slash is returned unchanged.
        var slash = path.TrimEnd('/').LastIndexOf('/');
        return slash < 0 ? path : path.TrimEnd('/')[(slash + 1)..];
    }

    /// <summary>A parsed log preamble.</summary>
    public sealed record Header(
        string? ProjectPath,
        string? SubmittedBy,
        string? SubmittedFrom,
        IReadOnlyDictionary<string, string> Overrides,
        bool Complete);
}
