namespace GarriRio.Scheduler;

/// <summary>
/// The two SOLSANEX scheduler API surfaces this connector can drive. They are not
/// interchangeable: different URL shapes and different argument names.
/// </summary>
public enum SolsanexApiFlavor
{
    /// <summary>Neither API is reachable with the credentials configured.</summary>
    None,

    /// <summary>
    /// The session-backed API.
    /// </summary>
    Legacy,

    /// <summary>
    /// The stateless API where every request carries its key.
    /// </summary>
    Keyed
}
