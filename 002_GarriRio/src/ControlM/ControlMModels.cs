
namespace GarriRio.ControlM;

/// <summary>
/// A Control-M job as seen through the Automation API, restricted to the fields
/// the connector actually maps into SOLSANEX status codes.
/// </summary>
public sealed record ControlMJobStatus
{
    /// <summary>
    /// Id is the only required field. The string fields default to empty, so readers never see
    /// null, and a missing value cannot be told apart from an empty one.
    /// </summary>
    public required ControlMJobId Id { get; init; }
    public string Name { get; init; } = "";
    public string Folder { get; init; } = "";
    public string Application { get; init; } = "";
    public string SubApplication { get; init; } = "";
    public string Host { get; init; } = "";
    public string Description { get; init; } = "";
    /// <summary>
    /// Raw Automation API status string, e.g. "Wait Condition", "Executing",
    /// "Ended OK", "Ended Not OK".
    /// </summary>
    public string Status { get; init; } = "";
    /// <summary>
    /// Defaults to zero when the server sends no run number.
    /// </summary>
    public int RunNumber { get; init; }
    public bool Held { get; init; }
    public bool Deleted { get; init; }
    /// <summary>
    /// Times and order date stay as the raw strings from the server and are not parsed here.
    /// </summary>
    public string StartTime { get; init; } = "";
    public string EndTime { get; init; } = "";
    public string OrderDate { get; init; } = "";

    /// <summary>
    /// Exact match on the full status text, ignoring case only. Any other status, including "Ended
    /// OK" or an empty string, gives false.
    /// </summary>
    public bool EndedNotOk
        => string.Equals(Status, "Ended Not OK", StringComparison.OrdinalIgnoreCase);
}

/// <summary>
/// Result of a scan for jobs that ended not OK. Carries a <c>Truncated</c> flag
/// so the caller can distinguish "no failures" from "the scan did not finish".
/// </summary>
public sealed record ControlMFailedJobs
{
    /// <summary>
    /// Defaults to an empty list. An empty list with Truncated false means no failures were found.
    /// </summary>
    public IReadOnlyList<ControlMJobStatus> Jobs { get; init; } = Array.Empty<ControlMJobStatus>();

    /// <summary>
    /// True when the scan did not enumerate every matching record.
    /// </summary>
    public bool Truncated { get; init; }

    /// <summary>
    /// Server-reported total record count for the scanned query, when available.
    /// </summary>
    public int? Total { get; init; }
}
