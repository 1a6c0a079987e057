/*
 * Runs the setup screen's GoAnywhere check. It validates the address and credentials, builds a
 * one-off GoAnywhereClient from them, probes it under a 45-second limit, and reports the product,
 * version and sign-in result as a TestResult. Any exception from the probe becomes a failed result
 * carrying its message.
 */
using GarriRio.Configuration;
using GarriRio.GoAnywhere;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace GarriRio.Setup;

public static class GoAnywhereTester
{
    /// <summary>
    /// Hands out a new client with its own handler on each call, ignoring the name. No Timeout is
    /// set, so HttpClient's default of 100 seconds per request applies.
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

            return new System.Net.Http.HttpClient(handler);
        }
    }

    public static async Task<TestResult> TestAsync(ConnectorSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.GoAnywhereBaseUrl))
        {
            return new TestResult(false,
                "Enter the GoAnywhere address, e.g. https://mft-server:8001.");
        }

        if (!Uri.TryCreate(s.GoAnywhereBaseUrl, UriKind.Absolute, out Uri? url) ||
            (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            return new TestResult(false,
                "The GoAnywhere address must start with http:// or https:// — e.g. https://mft-server:8001");
        }

        // Unlike the Control-M check, a password made only of spaces counts as missing here; an
        // API key alone is enough.
        if (string.IsNullOrWhiteSpace(s.GoAnywhereApiKey) &&
            (string.IsNullOrWhiteSpace(s.GoAnywhereUsername) ||
             string.IsNullOrWhiteSpace(s.GoAnywherePassword)))
        {
            return new TestResult(false,
                "Enter the admin user's API key, or a GoAnywhere admin user name and password.");
        }

        // Domain, ProjectsFolder, the timeout and the confirm settings stay at their
        // GoAnywhereOptions defaults, e.g. Domain "Default".
        GoAnywhereClient client = new(
            new SingleClientFactory(s.GoAnywhereAllowSelfSigned),
            Options.Create(new ConnectorConfig
            {
                GoAnywhere = new GoAnywhereOptions
                {
                    BaseUrl = s.GoAnywhereBaseUrl,
                    ApiKey = s.GoAnywhereApiKey,
                    Username = s.GoAnywhereUsername,
                    Password = s.GoAnywherePassword,
                    AllowSelfSignedCertificate = s.GoAnywhereAllowSelfSigned,
                },
            }),
            NullLogger<GoAnywhereClient>.Instance);

        try
        {
            using CancellationTokenSource cts = new(TimeSpan.FromSeconds(45));
            GoAnywhereProbeResult probe = await client.ProbeAsync(cts.Token);

            // An unreachable server and a refused sign-in share one failure path; the probe's
            // Detail is shown when set, otherwise a generic message.
            if (!probe.Reachable || !probe.Authenticated)
            {
                return new TestResult(false, probe.Detail ?? "GoAnywhere could not be reached.");
            }

            // A null Version interpolates as empty text, leaving only the product name before the
            // dash.
            string product = probe.Product ?? "GoAnywhere";
            return new TestResult(true,
                $"{product} {probe.Version} — signed in and able to read jobs. " +
                "Running projects (for Run again) is not checked until it is first used.");
        }
        catch (Exception ex)
        {
            return new TestResult(false, ex.Message);
        }
    }
}
