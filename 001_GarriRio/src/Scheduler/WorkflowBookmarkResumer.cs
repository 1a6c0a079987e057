using System.Diagnostics;
using System.Text;
using Microsoft.Extensions.Options;
using GarriRio.Configuration;

namespace GarriRio.Scheduler;

/// <summary>
/// Sends the reply a held SOLSANEX workflow step is waiting on. The entry's bookmark is read with
/// Get-SOLSANEXBookmark, its BookmarkData is set to the reply, and it is sent back with Send-SOLSANEXEntry,
/// all through the SOLSANEX PowerShell module in a child powershell.exe.
/// </summary>
public sealed class WorkflowBookmarkResumer(IOptions<ConnectorConfig> cfg, ILogger<WorkflowBookmarkResumer> log)
{
    private readonly ConnectorConfig _cfg = cfg.Value;
    private readonly ILogger<WorkflowBookmarkResumer> _log = log;

    public async Task<SolsanexActionResult> ResumeAsync(string workflowEntryId, string bookmarkData, string comment,
        SolsanexApiFlavor flavor, CancellationToken ct)
    {
        // Only an all-digit id is let through, because it is written into the script unquoted.
        if (!long.TryParse(workflowEntryId, out _))
            return SolsanexActionResult.NotAvailable($"Invalid workflow entry id '{workflowEntryId}'.", flavor);

        // The host is quoted like every other value, since it comes from configuration.
        var server = PowerShellText.Quote(ServerHost());
        // The reply is the entry's own bookmark echoed back with BookmarkData set; the operator's note
        // travels as the send's comment.
        var script =
            "$ErrorActionPreference='Stop';Import-Module SOLSANEX;" +
            $"$d = Get-SOLSANEXBookmark -Server {server} {workflowEntryId};" +
            "if (-not $d) { throw 'No resume bookmark on this entry (workflow may not be held on a failure).' };$d['BookmarkData']=" +
            PowerShellText.Quote(bookmarkData) + ";" +
            $"Send-SOLSANEXEntry -Server {server} {workflowEntryId} -Data $d -Message 'Reply to Bookmark' -Comment {PowerShellText.Quote(comment)}";
        // EncodedCommand expects Base64 of UTF-16LE text, which is what Encoding.Unicode produces;
        // this avoids command-line quoting of the script.
        var encoded = Convert.ToBase64String(Encoding.Unicode.GetBytes(script));

        var psi = new ProcessStartInfo("powershell.exe",
            "-NoProfile -NonInteractive -ExecutionPolicy Bypass -EncodedCommand " + encoded)
        {
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            UseShellExecute = false,
            CreateNoWindow = true
        };
        try
        {
            using var p = Process.Start(psi)!;
            // A cancelled resume stops the child too, so it cannot send the reply after the failure
            // is reported.
            using var kill = ct.Register(() => { try { p.Kill(entireProcessTree: true); } catch { } });
            // Both streams are read before waiting so that a full pipe buffer cannot block the
            // child and leave WaitForExitAsync hanging.
            var stdoutTask = p.StandardOutput.ReadToEndAsync(ct);
            var stderrTask = p.StandardError.ReadToEndAsync(ct);
            await p.WaitForExitAsync(ct);
            var stdout = await stdoutTask;
            var stderr = await stderrTask;
            // With ErrorActionPreference Stop, any failing cmdlet or the thrown no-bookmark
            // message gives a non-zero exit code.
            if (p.ExitCode == 0)
            {
                _log.LogInformation("Workflow {Data} sent to entry {Entry}.", bookmarkData, workflowEntryId);
                return new SolsanexActionResult(true, SuccessMessage(bookmarkData), null, flavor, 200);
            }

            // Error text is preferred; stdout is used only when stderr is blank.
            var detail = (string.IsNullOrWhiteSpace(stderr) ? stdout : stderr).Trim();
            _log.LogWarning("Workflow {Data} on entry {Entry} failed: {Detail}", bookmarkData, workflowEntryId, detail);
            return new SolsanexActionResult(false, $"Workflow {bookmarkData} did not go through: {detail}", null, flavor, null);
        }
        catch (Exception ex)
        {
            _log.LogError(ex, "Failed to run the SOLSANEX PowerShell resume for entry {Entry}.", workflowEntryId);
            // Reached when powershell.exe cannot be started or the token is cancelled;
            // cancellation is reported as a failure rather than rethrown.
            return new SolsanexActionResult(false, $"Could not run the workflow {bookmarkData}: {ex.Message}", null, flavor, null);
        }
    }

    /// <summary>Operator-facing text for a reply SOLSANEX accepted.</summary>
    private static string SuccessMessage(string bookmarkData) => bookmarkData switch
    {
        "Retry" =>
            "Retry accepted. SOLSANEX is running that step again as a new job, so you'll get a fresh alert if it fails again.",
        "Continue" =>
            "Continue accepted. The workflow is moving on to the next step.",
        _ => $"{bookmarkData} accepted by SOLSANEX."
    };

    /// <summary>
    /// Get-SOLSANEXBookmark and Send-SOLSANEXEntry take a host name, so only the host part of BaseUrl is
    /// used; a missing or unparsable URL falls back to localhost.
    /// </summary>
    private string ServerHost()
    {
        try
        {
            return Uri.TryCreate(_cfg.Solsanex.BaseUrl, UriKind.Absolute, out var uri)
                && !string.IsNullOrWhiteSpace(uri.Host)
                ? uri.Host
                : "localhost";
        }
        catch
        {
            return "localhost";
        }
    }
}
