using GarriRio.ControlM;
using GarriRio.GoAnywhere;
using GarriRio.Tidal;

namespace GarriRio.Configuration;

/// <summary>
/// How an engine's adapter is chosen.
/// </summary>
public enum AdapterPreference
{
    /// <summary>The adapter is chosen automatically.</summary>
    Auto = 0,

    /// <summary>Legacy adapter.</summary>
    Legacy = 1,

    /// <summary>Keyed adapter.</summary>
    Keyed = 2,

    /// <summary>No adapter.</summary>
    None = 3
}
