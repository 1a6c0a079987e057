namespace GarriRio.Scheduler;

/// <summary>
/// Quoting for values embedded in generated PowerShell scripts.
/// </summary>
internal static class PowerShellText
{
    /// <summary>
    /// Builds a SINGLE-quoted PowerShell literal. NUL and line-break characters are dropped, and every
    /// single-quote character is doubled, including the typographic variants PowerShell also treats as
    /// a quote. Everything else stays literal, which is why <c>%</c> and <c>$</c> are safe. A null
    /// value yields an empty literal.
    /// </summary>
    public static string Quote(string value)
    {
        var sb = new System.Text.StringBuilder("'");
        foreach (var c in value ?? "")
        {
            // Dropping line breaks keeps a value from ending the literal's line and starting a new
            // statement in the generated script.
            if (c is '\0' or '\n' or '\r') continue;
            sb.Append(c);
            // Doubling is how a single-quoted PowerShell literal escapes a quote, so O'Brien
            // becomes 'O''Brien'.
            if (System.Array.IndexOf(SingleQuotes, c) >= 0) sb.Append(c);
        }
        return sb.Append('\'').ToString();
    }

    /// <summary>ASCII plus the Unicode single-quote variants (U+2018 to U+201B).</summary>
    private static readonly char[] SingleQuotes =
    [
        '\'', '‘', '’', '‚', '‛'
    ];
}
