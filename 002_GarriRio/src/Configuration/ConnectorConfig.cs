using System.ComponentModel.DataAnnotations;

namespace GarriRio.Configuration;

/// <summary>
/// Every section defaults to a new instance, so a section missing from configuration reads as empty
/// strings and defaults, never null.
/// </summary>
public sealed class ConnectorConfig
{
    public CloudOptions Cloud { get; init; } = new();
    public SolsanexOptions Solsanex { get; init; } = new();
    public ControlMOptions ControlM { get; init; } = new();
    public SkybotOptions Skybot { get; init; } = new();
    public GoAnywhereOptions GoAnywhere { get; init; } = new();
    public TidalOptions Tidal { get; init; } = new();
    public GrafanaOptions Grafana { get; init; } = new();
    public PollOptions Poll { get; init; } = new();
    public ScriptsOptions Scripts { get; init; } = new();
}

// Control-M. Authenticates with a username + password OR with an API token.
public sealed class ControlMOptions
{
    // Base URL, INCLUDING the trailing "/automation-api":
    // https://ctm-server:8443/automation-api
    public string BaseUrl { get; init; } = "";

    public string Username { get; init; } = "";
    public string Password { get; init; } = "";

    // API token; the alternative to username/password.
    public string ApiToken { get; init; } = "";

    // On-premise Control-M usually presents its OWN certificate, so an
    // operator has to be able to say "yes, ours".
    public bool AllowSelfSignedCertificate { get; init; }

    /// <summary>
    /// Upper bound on failed jobs requested in one read.
    /// </summary>
    public int FailedJobsLimit { get; init; } = 1000;
    /// <summary>
    /// With the defaults, 6 attempts at 5000 ms apart add up to 30 s of waiting.
    /// </summary>
    public int ConfirmAttempts { get; init; } = 6;
    public int ConfirmDelayMilliseconds { get; init; } = 5000;
}

public sealed class SkybotOptions
{
    public string BaseUrl { get; init; } = "";
    public string ApiToken { get; init; } = "";
    public bool AllowSelfSignedCertificate { get; init; }
    public int TimeoutSeconds { get; init; } = 30;
}

// GoAnywhere (Fortra). Sign-in is an admin user, or that user's API key.
public sealed class GoAnywhereOptions
{
    // The GoAnywhere address PLUS the path, e.g.
    //   https://mft-server:9902/goanywhere/api
    public string BaseUrl { get; init; } = "";

    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string ApiKey { get; init; } = "";
    /// <summary>
    /// The only string option here with a non-empty default.
    /// </summary>
    public string Domain { get; init; } = "Default";

    // Where projects live on the GoAnywhere server, e.g. /goanywhere/projects .
    public string ProjectsFolder { get; init; } = "";
    public bool AllowSelfSignedCertificate { get; init; }
    public int TimeoutSeconds { get; init; } = 30;
    public int ConfirmAttempts { get; init; } = 6;
    public int ConfirmDelayMilliseconds { get; init; } = 2000;
}

// BMC TIDAL.
public sealed class TidalOptions
{
    // The start of every Tidal URL, e.g. https://tidal-host:8443
    public string BaseUrl { get; init; } = "";

    public string Username { get; init; } = "";
    public string Password { get; init; } = "";

    public string Token { get; init; } = "";

    // How far back a poll looks for incidents.
    public int LookbackDays { get; init; } = 2;

    public bool AllowSelfSignedCertificate { get; init; }
    public int TimeoutSeconds { get; init; } = 30;
    public int ConfirmAttempts { get; init; } = 6;
    public int ConfirmDelayMilliseconds { get; init; } = 2000;
}

public sealed class CloudOptions
{
    /// <summary>
    /// Empty means no fixed address. PairingToken.CloudUrl can derive one, and only for our own
    /// hosts.
    /// </summary>
    public string BaseUrl { get; init; } = "";
    public string PairingToken { get; init; } = "";
}

public sealed class SolsanexOptions
{
    public string BaseUrl { get; init; } = "";
    public string Username { get; init; } = "";
    public string Password { get; init; } = "";
    public string ApiKey { get; init; } = "";

    // SOLSANEX in a lab frequently presents a self-signed or hostname-mismatched
    // certificate. This flag is off by default.
    public bool AllowSelfSignedCertificate { get; init; }

    // Which SOLSANEX adapter to use.
    public AdapterPreference AdapterPreference { get; init; }
}

public sealed class ScriptsOptions
{
    public string Folder { get; init; } = "";
    /// <summary>
    /// A script running longer than this many seconds counts as timed out.
    /// </summary>
    public int TimeoutSeconds { get; init; } = 90;
    /// <summary>
    /// At most this many scripts run at the same time.
    /// </summary>
    public int MaxConcurrent { get; init; } = 2;
}

public sealed class PollOptions
{
    /// <summary>
    /// Seconds between polls. Probes are refreshed far less often (minutes).
    /// </summary>
    public int IntervalSeconds { get; init; } = 5;

    public int ProbeRefreshMinutes { get; init; } = 15;
}

public sealed class GrafanaOptions
{
    public string BaseUrl { get; init; } = "";
    public string ApiToken { get; init; } = "";
    public bool AllowSelfSignedCertificate { get; init; }
    public int TimeoutSeconds { get; init; } = 15;
}
