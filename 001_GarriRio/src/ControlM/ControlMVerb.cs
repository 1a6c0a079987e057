namespace GarriRio.ControlM;

/// <summary>
/// The Control-M actions the connector executes. Hold/Free only exist behind
/// ControlM:AllowMutations; that default-off discipline lives in the service layer.
/// </summary>
public enum ControlMVerb
{
    /// <summary>ADD TO QUEUE.</summary>
    Rerun,
    SetToOk,
    /// <summary>
    /// Hold and Free sit behind ControlM:AllowMutations, enforced by the service layer and not by
    /// this enum.
    /// </summary>
    Hold,
    Free,
    Kill
}
