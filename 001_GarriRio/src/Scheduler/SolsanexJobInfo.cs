namespace GarriRio.Scheduler;

/// <summary>
/// One job as SOLSANEX knows it — what the Jobs picker lists. Path and Name arrive together,
/// along with the parameters the job declares.
/// </summary>
public sealed record SolsanexJobInfo(string Name, string Path,
    IReadOnlyList<SolsanexJobParameterDef> Parameters);

/// <summary>One parameter a job declares, as its submit template lists it.</summary>
public sealed record SolsanexJobParameterDef(string Name, string? DataType, bool Required, int? Length,
    string? HelpText, string? DefaultValue, bool Hidden);
