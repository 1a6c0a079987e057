namespace GarriRio.GoAnywhere;

/// <summary>
/// Parameters for an <c>actAction=runProject</c> request.
/// </summary>
public sealed record GoAnywhereRunRequest
{
    /// <summary>The agent (e.g. <c>/Oracle/Sales_Data_Export.prj</c>).</summary>
    public required string ProjectPath { get; init; }

    /// <summary>The site domain the agent runs under. This edition only ever offers <c>Default</c>.</summary>
    public string Domain { get; init; } = "Default";

    /// <summary>
    /// An operator-facing job name. Recorded against the run and logged; GoAnywhere exposes no
    /// rename of the submitted job, so it is a label, not something the submission renames.
    /// </summary>
    public string? JobName { get; init; }

    /// <summary>
    /// GoAnywhere variable overrides, applied as
    /// <c>parameters=override(4)NAME&lt;delim&gt;value</c> pairs with delimiter <c>|^|</c>.
    /// </summary>
    public IReadOnlyDictionary<string, string> Variables { get; init; } = new Dictionary<string, string>();
}
