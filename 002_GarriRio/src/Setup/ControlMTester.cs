/*
 * Runs the setup screen's Control-M check. It validates the entered URL and credentials, builds a
 * one-off AutomationApiClient from them, probes it under a 30-second limit, and turns the probe
 * result or any exception into a TestResult. SingleClientFactory stands in for the service's HTTP
 * client factory, so the self-signed tick box takes effect here too. Explain adds a certificate
 * hint to failure text.
 */
using GarriRio.ControlM;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarriRio.Setup;

public static class ControlMTester
{
    /// <summary>
    /// Every CreateClient call builds a fresh handler and client, whatever name is asked for; the
    /// tick box decides whether certificate validation is skipped.
    /// </summary>
    private sealed class SingleClientFactory : System.Net.Http.IHttpClientFactory
    {
        private readonly bool _allowSelfSigned;

        public SingleClientFactory(bool allowSelfSigned)
        {
            _allowSelfSigned = allowSelfSigned;
        }

        public System.Net.Http.HttpClient CreateClient(string name)
        {
            System.Net.Http.HttpClientHandler handler = new();
            if (_allowSelfSigned)
            {
                handler.ServerCertificateCustomValidationCallback =
                    System.Net.Http.HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            }

            // Each HTTP request gets 20 seconds, separate from the 30-second limit on the whole
            // probe in TestAsync.
            return new System.Net.Http.HttpClient(handler) { Timeout = TimeSpan.FromSeconds(20) };
        }
    }

    public static async Task<TestResult> TestAsync(ConnectorSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.ControlMBaseUrl))
        {
            return new TestResult(false, "Enter the Control-M Automation API URL.");
        }

        if (!Uri.TryCreate(s.ControlMBaseUrl, UriKind.Absolute, out Uri? url) ||
            (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            return new TestResult(false,
                "The Control-M URL must start with https:// — e.g. https://ctm-server:8443/automation-api");
        }

        // An API token alone is enough; without one, a non-blank username and a non-empty password
        // are both required.
        if (string.IsNullOrWhiteSpace(s.ControlMApiToken) &&
            (string.IsNullOrWhiteSpace(s.ControlMUsername) || string.IsNullOrEmpty(s.ControlMPassword)))
        {
            return new TestResult(false, "Enter a Control-M username and password, or an API token.");
        }

        // Only the ControlM section is filled in: every other ConnectorConfig section, plus
        // FailedJobsLimit and the confirm settings, keeps its defaults. NullLogger discards the
        // client's logging.
        AutomationApiClient client = new(
            new SingleClientFactory(s.ControlMAllowSelfSigned),
            Options.Create(new ConnectorConfig
            {
                ControlM = new ControlMOptions
                {
                    BaseUrl = s.ControlMBaseUrl,
                    Username = s.ControlMUsername,
                    Password = s.ControlMPassword,
                    ApiToken = s.ControlMApiToken,
                    AllowSelfSignedCertificate = s.ControlMAllowSelfSigned,
                },
            }),
            NullLogger<AutomationApiClient>.Instance);

        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(30));
            ControlMProbeResult probe = await client.ProbeAsync(cts.Token);

            if (!probe.Authenticated)
            {
                return new TestResult(false, Explain(probe.Detail ?? "Control-M did not accept the login."));
            }

            // Two servers named ctm1 and ctm2, for example, give "Connected — 2 server(s): ctm1,
            // ctm2."
            string visible = probe.Servers.Count == 0
                ? "no Control-M servers visible to this account"
                : $"{probe.Servers.Count} server(s): {string.Join(", ", probe.Servers.Select(x => x.Name))}";

            return new TestResult(true, $"Connected — {visible}.");
        }
        catch (Exception ex)
        {
            return new TestResult(false, Explain(ex.Message));
        }
    }

    // "Could not verify the SSL certificate" mostly means: Control-M's own
    // certificate is not trusted by this machine AND no tick box was given to
    // excuse that. Naming the fix here saves looking it up.
    private static string Explain(string message)
    {
        // The match ignores case, so "The SSL connection could not be established" gets the
        // tick-box hint appended; other text passes through unchanged.
        bool tlsTrouble = message.Contains("SSL", StringComparison.OrdinalIgnoreCase) ||
                          message.Contains("certificate", StringComparison.OrdinalIgnoreCase);

        return tlsTrouble
            ? message + " If Control-M uses its own (self-signed) certificate, tick " +
              "\"Accept a self-signed certificate\"."
            : message;
    }
}
