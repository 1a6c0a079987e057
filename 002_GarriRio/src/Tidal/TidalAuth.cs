namespace GarriRio.Tidal;

/// <param name="Ok">Whether the operation succeeded.</param>
/// <param name="Message">The server's message on success; the cleaned
/// exception/failure text otherwise.</param>
public sealed record TidalOperationResult(bool Ok, string? Message);

/// <summary>
/// A TIDAL auth/verification rejection (account lockout, TES_303 …).
/// </summary>
public sealed class TidalAuthException(string message) : Exception(message);
