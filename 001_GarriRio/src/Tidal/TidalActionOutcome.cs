namespace GarriRio.Tidal;

/// <summary>
/// The three ways a Tidal write action can go, in the connector's own terms.
/// </summary>
public enum TidalActionOutcome
{
    /// <summary>Tidal answered and accepted the action.</summary>
    Confirmed,

    /// <summary>
    /// The endpoint was reached but the response never returned: a timeout, a connection
    /// dropped mid-answer, or a failure there was no evidence of at all. Tidal may or may
    /// not have received the request, and the connector says that plainly rather than
    /// guessing either way.
    /// </summary>
    NotConfirmed,

    /// <summary>Tidal answered and explicitly refused.</summary>
    Rejected
}
