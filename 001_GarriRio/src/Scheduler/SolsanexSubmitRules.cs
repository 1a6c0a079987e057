using System.Globalization;

namespace GarriRio.Scheduler;

/// <summary>Pure decisions behind "Run now" and the path picker — kept out of the services that
/// touch the network so the rules themselves are pinnable by unit test.</summary>
public static class SolsanexSubmitRules
{
    /// <summary>Normalizes a picker choice to SOLSANEX's own path form: backslash-separated,
    /// no trailing separator, rooted. "\\Folder\\X\\" → "\Folder\X".</summary>
    public static string NormalizePath(string path)
    {
        // Null becomes empty, and an empty or all-blank input stays empty rather than becoming a
        // lone root.
        var p = (path ?? "").Trim().Replace('/', '\\');
        while (p.Contains(@"\\")) p = p.Replace(@"\\", @"\");
        // Roots the path after collapsing doubled separators, so "\\X" ends as "\X" and not "\\X".
        if (p.Length > 0 && p[0] != '\\') p = @"\" + p;
        // A lone "\" is kept as the root; anything longer loses trailing separators, e.g. "\A\" →
        // "\A".
        if (p.Length > 1) p = p.TrimEnd('\\');
        return p;
    }

    /// <summary>
    /// Splits "\folder\Name" into the containers the job lives in and the job's leaf name.
    /// The leading empty segment from the rooting backslash is dropped; a path with an empty,
    /// "." or ".." segment is rejected, since a job path names a location and nothing navigates.
    /// </summary>
    public static (string[] Containers, string JobName)? Split(string path)
    {
        // Skip(1) drops the empty segment left by the rooting backslash; "\A\B" gives ["A","B"].
        var parts = NormalizePath(path).Split('\\').Skip(1).ToArray();
        // The bare root "\" splits into two empty segments and is rejected here, as is an empty
        // input.
        if (parts.Length == 0 || parts.Any(p => p.Trim().Length == 0 || p == "." || p == ".."))
            return null;
        // A job at the root gets an empty container array.
        return (parts[..^1], parts[^1]);
    }

    /// <summary>
    /// Checks param/value pairs against the job's declared parameters before the call leaves.
    /// Names outside the declared set are reported as unknown. Empty values are not flagged —
    /// they mean "use the parameter's own default", which is legitimate. Matched case-insensitively.
    /// </summary>
    /// <returns>The first problem as a sentence, or null when every supplied pair is acceptable.</returns>
    /// <param name="definitionsAreComplete">
    /// Whether <paramref name="defs"/> is the job's full declared set. When it is not, the
    /// unknown-name check has nothing to test against and stays silent.
    /// </param>
    public static string? Validate(IReadOnlyList<SolsanexJobParameterDef> defs,
        IReadOnlyList<KeyValuePair<string, string>> values,
        bool definitionsAreComplete)
    {
        // Two declared parameters whose names differ only by case make ToDictionary throw.
        var byName = defs.ToDictionary(d => d.Name, StringComparer.OrdinalIgnoreCase);
        var problems = new List<string>();

        foreach (var (name, value) in values)
        {
            // An unknown name can't be type-checked, so it is skipped whether or not it is
            // reported.
            if (!byName.TryGetValue(name, out var def))
            {
                if (definitionsAreComplete)
                    problems.Add($"the job has no parameter named \"{name}\"");
                continue;
            }
            // An empty value defers to the default, so it skips the type check.
            if (value.Length == 0) continue;
            var why = TypeError(def.DataType, value);
            // A value of over 60 characters is cut to 59 plus an ellipsis, keeping the sentence
            // readable.
            if (why != null) problems.Add($"{def.Name} {why} (got \"{Truncate(value, 60)}\")");
        }

        // Required is for the parameter that can't run without a value — one with neither a
        // supplied value nor a job default.
        var supplied = values.Where(v => v.Value.Length > 0)
                             .Select(v => v.Key).ToHashSet(StringComparer.OrdinalIgnoreCase);
        // A blank default counts as no default, the same as a null one.
        foreach (var d in defs.Where(d => d.Required && string.IsNullOrEmpty(d.DefaultValue)
                                          && !supplied.Contains(d.Name)))
            problems.Add($"{d.Name} is required and has no value");

        // All problems are joined into one sentence, in the order found.
        return problems.Count == 0 ? null
            : "The job was not submitted: " + string.Join("; ", problems) + ".";
    }

    /// <summary>Why a SOLSANEX data type won't accept this text, or null when it will. Unknown
    /// types accept anything.</summary>
    internal static string? TypeError(string dataType, string value)
    {
        // A null type is read as Text, which falls through to the accept-anything arm.
        return (dataType ?? "Text").Trim().ToLowerInvariant() switch
        {
            "integer" => int.TryParse(value, NumberStyles.Integer, CultureInfo.InvariantCulture, out _)
                ? null : "must be a whole number",
            "float"   => float.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _)
                ? null : "must be a number",
            "boolean" => bool.TryParse(value, out _) ? null : "must be true or false",
            "time"    => TimeSpan.TryParse(value, CultureInfo.InvariantCulture, out _)
                ? null : "must be a time like 14:30:00",
            _ => null,
        };
    }

    /// <summary>
    /// Assumes n is at least 1.
    /// </summary>
    private static string Truncate(string s, int n) => s.Length > n ? s[..(n - 1)] + "…" : s;

    /// <summary>True once a UTC expiry instant has passed. A text without an offset is read
    /// as UTC; an unreadable text counts as never expiring.</summary>
    public static bool IsExpired(string expiresAtUtc, DateTimeOffset now)
        => DateTimeOffset.TryParse(expiresAtUtc, CultureInfo.InvariantCulture,
               DateTimeStyles.AssumeUniversal, out var atUtc) && now > atUtc;
}
