namespace GarriRio.ControlM;

/// <summary>
/// Raised when the Automation API refuses the credentials.
/// </summary>
public sealed class ControlMAuthException(string message) : Exception(message);
