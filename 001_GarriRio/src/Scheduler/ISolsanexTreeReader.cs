namespace GarriRio.Scheduler;

/// <summary>
/// Reads the scheduler's workflow/job inventory. A single read, never a write. Lets the
/// cloud show what the scheduler holds without a human having to know precisely which
/// names to ask for.
/// </summary>
public interface ISolsanexTreeReader
{
    /// <summary>The whole visible directory ("root" included).</summary>
    Task<SolsanexTree> ReadTreeAsync(CancellationToken ct);
}
