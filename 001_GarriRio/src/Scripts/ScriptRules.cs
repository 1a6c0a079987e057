using System.Diagnostics;
using System.Text;
using GarriRio.Configuration;

namespace GarriRio.Scripts;

/// <summary>Where the folder is and how a file name and its arguments are allowed to look.</summary>
/// <remarks>
/// <para>A run starts a program the Agent's service account owns, with values a remote job supplied — so every rule here exists to
/// stop one shape of that: a name that reaches outside the folder, or an argument that turns into more than one argument.</para>
/// </remarks>
public static class ScriptRules
{
    /// <summary>
    /// The order here is also the order listed in the NameError message.
    /// </summary>
    public static readonly string[] Extensions = [".ps1", ".cmd", ".bat", ".exe"];

    /// <summary>Characters that are significant to cmd.exe and can't be repaired by quoting. Used only for .cmd/.bat arguments.</summary>
    private static readonly char[] CmdMetacharacters = ['&', '|', '<', '>', '^', '%', '"', '!', '(', ')'];

    /// <summary>
    /// The absolute folder a file name must resolve inside, whether the folder was configured or defaulted beside the executable.
    /// </summary>
    public static string FolderPath(ScriptsOptions o) =>
        Path.GetFullPath(string.IsNullOrWhiteSpace(o.Folder)
            ? Path.Combine(AppContext.BaseDirectory, "Scripts")
            : o.Folder);

    /// <summary>
    /// Why a name is rejected, or null for a plain file name the worker will go and look up. A name is a <i>name</i>: no separators,
    /// no <c>..</c>, and one of the allowed extensions.
    /// </summary>
    public static string? NameError(string? name)
    {
        // ResolveInFolder trims the same way, so both checks judge the same string.
        var n = (name ?? "").Trim();
        if (n.Length == 0) return "No script was named.";
        // The 255 limit matches a single path component. Rejecting ':' also excludes
        // drive-qualified names and NTFS alternate-stream names.
        if (n.Length > 255 || n.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0
            || n.Contains('/') || n.Contains('\\') || n.Contains("..", StringComparison.Ordinal) || n.Contains(':'))
            return $"\"{n}\" is not a plain file name.";
        if (!Extensions.Any(e => n.EndsWith(e, StringComparison.OrdinalIgnoreCase)))
            return $"\"{n}\" is not a {string.Join(", ", Extensions)} file.";
        return null;
    }

    /// <summary>
    /// Resolve a name against the folder and refuse anything that escaped it — the second check, after <see cref="NameError"/>,
    /// because normalisation catches what a reviewer of the string couldn't enumerate.
    /// </summary>
    public static string? ResolveInFolder(string folder, string name)
    {
        // The trailing separator keeps a sibling such as "Scripts2" from passing the prefix test
        // against "Scripts".
        var dir = Path.GetFullPath(folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var full = Path.GetFullPath(Path.Combine(dir, name.Trim()));
        // The parent-directory comparison admits only direct children of the folder, never files
        // in subfolders.
        return full.StartsWith(dir, StringComparison.OrdinalIgnoreCase)
            && string.Equals(Path.GetDirectoryName(full)?.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, dir, StringComparison.OrdinalIgnoreCase)
                ? full
                : null;
    }

    public static bool IsCmd(string name) => name.EndsWith(".cmd", StringComparison.OrdinalIgnoreCase) || name.EndsWith(".bat", StringComparison.OrdinalIgnoreCase);

    /// <summary>Why an argument is refused for this script, or null. Line breaks are never legitimate; rejecting them is what stops an externally supplied value turning into a second command.</summary>
    public static string? ArgumentError(string script, string value)
    {
        // '\0' is refused along with CR and LF because a NUL would truncate the argument at the
        // native boundary.
        if (value.IndexOfAny(['\r', '\n', '\0']) >= 0) return "contains a line break";
        if (IsCmd(script) && value.IndexOfAny(CmdMetacharacters) >= 0)
            return "contains a character a .cmd/.bat file cannot receive safely (& | < > ^ % \" ! ( ))";
        return null;
    }

    /// <summary>
    /// How the process is started. A .ps1 always runs under powershell.exe with -File, never through file association.
    /// </summary>
    public static ProcessStartInfo StartInfo(string fullPath, IReadOnlyList<string> args, string folder)
    {
        ProcessStartInfo psi;
        if (fullPath.EndsWith(".ps1", StringComparison.OrdinalIgnoreCase))
        {
            // ArgumentList quotes each entry separately, so an argument with spaces stays one
            // argument. Script arguments come after -File so PowerShell passes them to the script.
            psi = new ProcessStartInfo("powershell.exe");
            foreach (var a in new[] { "-NoProfile", "-NonInteractive", "-ExecutionPolicy", "Bypass", "-File", fullPath })
            {
                psi.ArgumentList.Add(a);
            }

            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }
        }
        else if (IsCmd(fullPath))
        {
            // /s so cmd strips only the OUTERMOST quote pair, leaving every one added around each token intact. Without /s (the
            // "/c "script" args"" form) a quoted script path loses the wrong quotes and any argument with a space falls apart.
            var line = new StringBuilder("/d /s /c \"\"").Append(fullPath).Append('"');
            // Each argument is only wrapped in quotes, not escaped. This relies on ArgumentError
            // having refused quotes and other cmd metacharacters, so a value cannot close its own
            // quote.
            foreach (var a in args)
            {
                line.Append(" \"").Append(a).Append('"');
            }

            // This closes the outer quote pair that /s strips.
            line.Append('"');
            psi = new ProcessStartInfo("cmd.exe", line.ToString());
        }
        else
        {
            // Any other allowed extension (.exe) is started directly, with no shell in between.
            psi = new ProcessStartInfo(fullPath);
            foreach (var a in args)
            {
                psi.ArgumentList.Add(a);
            }
        }

        // Scripts that use relative paths therefore resolve them inside the script folder.
        psi.WorkingDirectory = folder;
        psi.UseShellExecute = false;
        psi.CreateNoWindow = true;
        // With both streams redirected, the caller must drain them while the process runs, or a
        // chatty script can block on a full pipe.
        psi.RedirectStandardOutput = true;
        psi.RedirectStandardError = true;
        psi.StandardOutputEncoding = Encoding.UTF8;
        psi.StandardErrorEncoding = Encoding.UTF8;
        return psi;
    }

    /// <summary>The last part of captured output, marked when it was cut.</summary>
    public static string Tail(string s, int max = 2000) => s.Length <= max ? s : "…" + s[^max..];
}

/// <summary>One file in the script folder.</summary>
public sealed record ScriptFile(string Name, long SizeBytes, DateTimeOffset ModifiedUtc);

/// <summary>Outcome of one run. ExitCode is the script's own, so an administrator can tell a job failure from an Agent one.</summary>
public sealed record ScriptRunResult(bool Success, int? ExitCode, string Output, string Message);
