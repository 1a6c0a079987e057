using System.Text.Json.Serialization;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Scheduler;

/// <summary>
/// Lists one SOLSANEX tree: over the New API when the active client speaks it,
/// otherwise (or when that fails) through the SOLSANEX PowerShell module.
/// </summary>
public sealed class SolsanexTreeScanner(
    SolsanexPowerShellTreeReader powerShell, ILogger<SolsanexTreeScanner> log)
{
    /// <summary>
    /// Lists the SOLSANEX tree with the surface the client is logged in through. The
    /// New API is preferred only when it answers - where it fails, the PowerShell
    /// module is the path that is tried next.
    /// </summary>
    public async Task<SolsanexTree> ScanAsync(ISolsanexClient active, CancellationToken ct)
    {
        string? apiError = null;
        if (active.Flavor is SolsanexApiFlavor.Keyed && active is ISolsanexTreeReader reader)
        {
            try { return await reader.ReadTreeAsync(ct); }
            catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
            {
                // Kept so a later PowerShell failure can report both causes in one message.
                apiError = e.Message;
                log.LogWarning("Reading the SOLSANEX tree over the New API failed ({Reason}); trying PowerShell.", e.Message);
            }
        }

        try { return await powerShell.ReadTreeAsync(ct); }
        catch (Exception e) when (e is not OperationCanceledException || !ct.IsCancellationRequested)
        {
            throw new InvalidOperationException(
                apiError is null ? e.Message : $"New SOLSANEX API: {apiError} PowerShell: {e.Message}");
        }
    }
}

/// <summary>
/// Runs the SOLSANEX PowerShell module to list the folders and jobs of the server in
/// the connector config.
/// </summary>
public sealed class SolsanexPowerShellTreeReader(
    Microsoft.Extensions.Options.IOptions<ConnectorConfig> cfg, ILogger<SolsanexPowerShellTreeReader> log) : ISolsanexTreeReader
{
    private static readonly TimeSpan Timeout = TimeSpan.FromMinutes(5);

    private readonly ConnectorConfig _cfg = cfg.Value;

    public async Task<SolsanexTree> ReadTreeAsync(CancellationToken ct)
    {
        // The drive root and plain Get-ChildItem expose folders and jobs - the two
        // object types the repository holds; everything else is skipped. Each
        // top-level folder is walked recursively.
        string b64;
        {
            var host = ServerHost();
            var hq = PowerShellText.Quote(host);
            // The quoted literal minus its outer quotes, so the host can be spliced inside the
            // single-quoted drive path in the script.
            var hostLit = hq[1..^1];  // inside single quotes
            var cmd =
                "$ErrorActionPreference='Stop';[Console]::OutputEncoding=[Text.Encoding]::UTF8;Import-Module SOLSANEX;" +
                "function Emit($i){ if($i -is [MVPSI.SOLSANEX.Folder]){ \"F`t\"+$i.QualifiedName } elseif($i -is [MVPSI.SOLSANEX.Job]){ \"J`t\"+$i.QualifiedName } };" +
                $"foreach($i in @(Get-ChildItem -Path 'SOLSANEX::{hostLit}\\')){{ " +
                " if($i -is [MVPSI.SOLSANEX.Folder]){ Emit $i; foreach($c in @(Get-ChildItem -LiteralPath $i.PSPath -Recurse)){ Emit $c } } " +
                " elseif($i -is [MVPSI.SOLSANEX.Job]){ Emit $i }}";
            // -EncodedCommand takes UTF-16LE base64, so the command survives quoting.
            b64 = Convert.ToBase64String(System.Text.Encoding.Unicode.GetBytes(cmd));
        }

        var psi = new System.Diagnostics.ProcessStartInfo("powershell.exe",
            $"-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand {b64}")
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
        };
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeout.CancelAfter(Timeout);
        using var p = System.Diagnostics.Process.Start(psi)
            ?? throw new InvalidOperationException("Could not start PowerShell.");

        try
        {
            // Both streams are drained while waiting for exit; waiting first could block the child
            // once a pipe buffer fills.
            var stdoutTask = p.StandardOutput.ReadToEndAsync(timeout.Token);
            var stderrTask = p.StandardError.ReadToEndAsync(timeout.Token);
            await p.WaitForExitAsync(timeout.Token);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            if (p.ExitCode != 0)
            {
                // Falls back to the exit code when stderr has no non-blank line.
                var reason = FirstLine(stderr) ?? $"exit code {p.ExitCode}";
                throw new InvalidOperationException(
                    $"The SOLSANEX PowerShell module could not list folders and jobs on {ServerHost()}: {reason}");
            }
            var tree = SolsanexTreeRules.FromPowerShellLines(stdout, "powershell");
            log.LogInformation("SOLSANEX tree via PowerShell: {Folders} folder(s), {Jobs} job(s){Truncated}.",
                tree.Folders.Count, tree.Jobs.Count, tree.Truncated ? " (truncated)" : "");
            return tree;
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested)
        {
            // Kills the whole tree so no PowerShell child outlives the timeout; a failed kill is
            // ignored so the timeout message still wins.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw new InvalidOperationException(
                $"Listing SOLSANEX folders and jobs through PowerShell took longer than {Timeout.TotalMinutes:0} minutes.");
        }
        catch (OperationCanceledException)
        {
            // The caller cancelled: the PowerShell tree is stopped as well, then the cancellation goes on.
            try { p.Kill(entireProcessTree: true); } catch { }
            throw;
        }
    }

    private static string? FirstLine(string? s)
        => (s ?? "").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.Length > 0);

    private string ServerHost()
    {
        try
        {
            // A missing or malformed BaseUrl throws here and falls back to localhost, as does an
            // empty host.
            var host = new Uri(_cfg.Solsanex.BaseUrl).Host;
            return string.IsNullOrWhiteSpace(host) ? "localhost" : host;
        }
        catch { return "localhost"; }
    }
}

/// <summary>A listing of the SOLSANEX tree: qualified paths in the drive's notation.</summary>
public sealed record SolsanexTree(IReadOnlyList<string> Folders, IReadOnlyList<string> Jobs, bool Truncated, string Source);

public sealed class ObjectTreeNode
{
    [JsonPropertyName("objectType")] public string? ObjectType { get; set; }
    [JsonPropertyName("objectFullPath")] public string? ObjectFullPath { get; set; }
    [JsonPropertyName("objectName")] public string? ObjectName { get; set; }
    [JsonPropertyName("children")] public List<ObjectTreeNode>? Children { get; set; }
}

/// <summary>
/// A tree listing in qualified PowerShell paths, folders with a trailing
/// backslash, jobs without.
/// </summary>
public static class SolsanexTreeRules
{
    /// <summary>Nodes taken per listing, folders and jobs together.</summary>
    public const int MaxNodes = 50000;

    private static string[]? Segments(string? path)
    {
        if (string.IsNullOrWhiteSpace(path)) return null;
        // Forward slashes count as separators and blank segments are dropped, so " /A//B/ " gives
        // ["A", "B"].
        return path.Trim().Replace('/', '\\')
            .Split('\\', StringSplitOptions.RemoveEmptyEntries)
            .Select(s => s.Trim()).Where(s => s.Length > 0).ToArray();
    }

    /// <summary>A folder in the PowerShell drive's own notation: backslash-qualified
    /// with a trailing backslash. Null for an unusable path.</summary>
    public static string? NormalizeFolder(string? path)
    {
        var segs = Segments(path);
        // An all-separator path such as "/" yields the root "\"; a null or blank path yields null.
        return segs is null ? null : segs.Length == 0 ? "\\" : "\\" + string.Join('\\', segs) + "\\";
    }

    /// <summary>A job in the same notation, without a trailing backslash.</summary>
    public static string? NormalizeJob(string? path)
    {
        var segs = Segments(path);
        // A job needs at least one segment, so the bare root is rejected.
        return segs is null || segs.Length == 0 ? null : "\\" + string.Join('\\', segs);
    }

    public static SolsanexTree Build(IEnumerable<(bool Folder, string Path)> nodes, string source)
    {
        var folders = new List<string>();
        var jobs = new List<string>();
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var truncated = false;
        foreach (var (folder, raw) in nodes)
        {
            var norm = folder ? NormalizeFolder(raw) : NormalizeJob(raw);
            // The drive root itself is not a node to count.
            if (norm is null || norm == "\\") continue;
            // Folder and job keys are kept apart by prefix, so a folder and a job with the same
            // path both survive; the comparison ignores case.
            if (!seen.Add((folder ? "F:" : "J:") + norm)) continue;
            // Checked after de-duplication, so repeats never count toward the cap; the first
            // distinct node past MaxNodes sets Truncated and stops, e.g. 50000 taken, 50001st ends
            // the listing.
            if (folders.Count + jobs.Count >= MaxNodes) { truncated = true; break; }
            (folder ? folders : jobs).Add(norm);
        }
        return new SolsanexTree(folders, jobs, truncated, source);
    }

    public static SolsanexTree FromObjectTree(ObjectTreeNode? root, string source)
    {
        var nodes = new List<(bool, string)>();
        if (root is not null)
        {
            var stack = new Stack<ObjectTreeNode>();
            stack.Push(root);
            // Stops collecting once one more than MaxNodes is gathered, enough for Build to see
            // the overflow and mark the tree truncated without walking a huge tree.
            while (stack.Count > 0 && nodes.Count <= MaxNodes)
            {
                var node = stack.Pop();
                // Nodes of other types are skipped but their children are still walked.
                if (string.Equals(node.ObjectType, "Folder", StringComparison.OrdinalIgnoreCase))
                    nodes.Add((true, node.ObjectFullPath!));
                else if (string.Equals(node.ObjectType, "Job", StringComparison.OrdinalIgnoreCase))
                    nodes.Add((false, node.ObjectFullPath!));
                if (node.Children is not null)
                    // push in reverse so children come off in their server order
                    for (var i = node.Children.Count - 1; i >= 0; i--) stack.Push(node.Children[i]);
            }
        }
        return Build(nodes, source);
    }

    /// <summary>Parses the probe's "F\tpath" / "J\tpath" lines.</summary>
    public static SolsanexTree FromPowerShellLines(string stdout, string source)
    {
        var nodes = new List<(bool, string)>();
        foreach (var raw in (stdout ?? "").Split('\n'))
        {
            // Removes the carriage return left by CRLF line endings.
            var line = raw.TrimEnd('\r');
            // A line needs a one-letter tag, a tab and at least one path character; banners and
            // stray output are dropped.
            if (line.Length < 3 || line[1] != '\t') continue;
            if (line[0] == 'F') nodes.Add((true, line[2..]));
            else if (line[0] == 'J') nodes.Add((false, line[2..]));
        }
        return Build(nodes, source);
    }
}
