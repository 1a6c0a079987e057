namespace GarriRio.Skybot;

/// <summary>
/// SDK verbs exposed in v1.
/// </summary>
public enum SkybotVerb
{
    Restart,
    /// <summary>
    /// RunNow starts a job outside its schedule, whereas Restart reruns an existing one.
    /// </summary>
    RunNow,
    End,
    Hold,
    SkipMember
}
