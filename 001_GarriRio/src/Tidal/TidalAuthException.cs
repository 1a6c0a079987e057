namespace GarriRio.Tidal;

/// <summary>
/// Signals a Tidal authentication failure, separate from other errors so callers can tell them
/// apart.
/// </summary>
public sealed class TidalAuthException : Exception
{
    public TidalAuthException(string message) : base(message)
    {
    }
}
