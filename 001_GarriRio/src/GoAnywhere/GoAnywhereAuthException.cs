namespace GarriRio.GoAnywhere;

/// <summary>
/// Thrown with a message alone, so no inner exception is kept.
/// </summary>
public sealed class GoAnywhereAuthException : Exception
{
    public GoAnywhereAuthException(string message) : base(message)
    {
    }
}
