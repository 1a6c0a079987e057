namespace GarriRio.GoAnywhere;

/// <summary>
/// A GoAnywhere authentication or access failure — the session cannot be established, the
/// account is not admin, an SSO login page is served, session expiry, or an access denial.
/// </summary>
public sealed class GoAnywhereAuthException : Exception
{
    /// <summary>Creates the exception with a description of the failure.</summary>
    /// <param name="message">The failure description.</param>
    public GoAnywhereAuthException(string message) : base(message) { }
}
