namespace GarriRio.Configuration;

/// <summary>
/// How the connector picks between the legacy and the keyed SOLSANEX Adapter. Auto
/// uses whatever the install actually has; the others force one, which is what an
/// install mid-upgrade wants.
/// </summary>
public enum AdapterPreference
{
    Auto,
    Legacy,
    /// <summary>
    /// Mid-upgrade an install may expose both Adapters; forcing one stops Auto from picking the
    /// other.
    /// </summary>
    Keyed,

    /// <summary>
    /// Neither SOLSANEX Adapter is configured. Lets the operator opt a node out of the
    /// SOLSANEX half while leaving the other integrations working.
    /// </summary>
    None
}
