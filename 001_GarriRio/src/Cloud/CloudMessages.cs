using System.Diagnostics.CodeAnalysis;
using System.Text.Json.Serialization;
using GarriRio.Health;

namespace GarriRio.Cloud;

/// <summary>
/// GoAnywhere inventory contract — JSON camelCase.
/// </summary>
public sealed record GoAnywhereInventoryDto
{
    /// <summary>
    /// True when the project list was cut short, so the list may not be everything that exists.
    /// </summary>
    [JsonPropertyName("truncated")]
    public bool Truncated { get; init; }
    [JsonPropertyName("diskScanned")]
    public bool DiskScanned { get; init; }
    /// <summary>
    /// Defaults to an empty list, so a payload without "projects" deserializes to no projects
    /// rather than null.
    /// </summary>
    [JsonPropertyName("projects")]
    public List<GoAnywhereProjectDto> Projects { get; init; } = new();
}

public sealed record GoAnywhereProjectDto
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";
    [JsonPropertyName("name")]
    public string Name { get; init; } = "";
    /// <summary>
    /// Defaults to "history" when the field is absent from the JSON.
    /// </summary>
    [JsonPropertyName("source")]
    public string Source { get; init; } = "history";
    [JsonPropertyName("lastStatus")]
    public string? LastStatus { get; init; }
    [JsonPropertyName("lastEndTime")]
    public string? LastEndTime { get; init; }
}

/// <summary>The cloud rejected the pairing token (401/403) — distinct from an
/// ordinary transport failure so the connectors can back off rather than spin.</summary>
public sealed class ConnectorAuthException : Exception
{
    /// <summary>
    /// Holds the HTTP status the cloud rejected with, 401 or 403, so callers can log which one.
    /// </summary>
    public int StatusCode { get; }

    public ConnectorAuthException(int statusCode)
        : base($"The cloud refused this Agent's pairing token (HTTP {statusCode}). Generate a new token and run setup again.")
        => StatusCode = statusCode;
}

/// <summary>The agent's pairing token was created for a different Crew — it has
/// not been paired for Control-M (the cloud returned 409).</summary>
public sealed class ControlMNotPairedException : Exception
{
    /// <summary>
    /// A 409 on the Control-M endpoints maps here; the message tells the operator to generate a
    /// Control-M token and rerun setup.
    /// </summary>
    public ControlMNotPairedException()
        : base("This Agent's pairing token was not created for Control-M monitoring. Generate one on Integrations → Control-M and re-run setup.") { }
}

/// <summary>The agent's pairing token was created for a different Crew — it has
/// not been paired for GoAnywhere monitoring (the cloud returned 409).</summary>
public sealed class GoAnywhereNotPairedException : Exception
{
    /// <summary>
    /// Raised on a 409 from the GoAnywhere endpoints, never on 401/403, which are auth failures
    /// instead.
    /// </summary>
    public GoAnywhereNotPairedException()
        : base("This Agent's pairing token was not created for GoAnywhere monitoring. Generate one on Integrations → GoAnywhere and re-run setup.") { }
}

/// <summary>The agent's pairing token was created for a different Crew — it has
/// not been paired for Tidal monitoring (the cloud returned 409).</summary>
public sealed class TidalNotPairedException : Exception
{
    /// <summary>
    /// Raised on a 409 from the Tidal endpoints; retrying with the same token cannot succeed.
    /// </summary>
    public TidalNotPairedException()
        : base("This Agent's pairing token was not created for Tidal monitoring. Generate one on Integrations → Tidal Automation and re-run setup.") { }
}
