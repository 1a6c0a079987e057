using System.Text.Json;

namespace GarriRio.ControlM;

/// <summary>
/// The ways a rerun can fail without it ever reaching Control-M. These are kept distinct
/// from an API rejection (a refusal the API made) because the operator's answer is
/// different: a timeout wants another look, a refused connection does not.
/// </summary>
public enum ControlMActionOutcome
{
    /// <summary>The request reached Control-M and it reported the job as queued.</summary>
    Confirmed,

    /// <summary>
    /// The request went through but is not confirmed: a transport failure (timeout, DNS,
    /// TLS, refused connection) or an unparseable response. Control-M may or may not have
    /// actioned it, so the connector says that directly rather than reporting a failure.
    /// </summary>
    NotConfirmed,

    /// <summary>
    /// Control-M answered with a refusal (HTTP error, success:false, malformed OrderId).
    /// The action did not happen, and the reason is shown to the operator verbatim.
    /// </summary>
    Rejected
}
