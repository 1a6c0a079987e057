namespace GarriRio.ControlM;

/// <summary>
/// How the usage counter resolved. One flat shape would leave an
/// unrecognised response looking identical to silence.
/// </summary>
public enum ControlMUsageState
{
    /// <summary>The endpoint answered and its reply was recognised.</summary>
    Ok,

    /// <summary>
    /// The request could not be made or the response arrived in a shape that could
    /// not be parsed. Distinct from a healthy zero.
    /// </summary>
    Unavailable,

    /// <summary>
    /// The endpoint answered, but not with a reply the connector could read the count
    /// from. Surfaced rather than confused with a successful zero, because fake data in
    /// a licensing number is worse than an honest "unknown".
    /// </summary>
    UnrecognisedResponse
}
