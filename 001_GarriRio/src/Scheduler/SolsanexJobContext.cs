namespace GarriRio.Scheduler;

/// <summary>One SOLSANEX job entry: the entry to inspect, the job's name, its status, exit code
/// and summary, and the containers it runs in.</summary>
public sealed record SolsanexJobContext(string EntryId, string JobName,
    string Status, string ExitCode, string Summary,
    IReadOnlyList<SolsanexContainer> Containers);

/// <summary>
/// Status is the container's own status, separate from the entry's Status.
/// </summary>
public sealed record SolsanexContainer(SolsanexTargetScope Scope, string Id, string Name, string Status);
