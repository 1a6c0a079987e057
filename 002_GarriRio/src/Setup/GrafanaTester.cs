using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using GarriRio.Configuration;
using GarriRio.Grafana;

namespace GarriRio.Setup;

/// <summary>
/// The setup wizard's Test button for a Grafana connection.
/// Builds a throwaway <see cref="GrafanaClient"/> from the raw wizard values and fetches the
/// token's own permission set.
/// </summary>
public static class GrafanaTester
{
    /// <summary>
    /// Returns a failed result rather than throwing, so the wizard can show the message as it
    /// stands.
    /// </summary>
    public static async Task<TestResult> TestAsync(ConnectorSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.GrafanaBaseUrl))
            return new TestResult(false, "Enter the Grafana address, e.g. https://grafana.corp.local:3000.");

        // Only absolute http or https addresses are accepted; other schemes fail before any
        // request.
        if (!Uri.TryCreate(s.GrafanaBaseUrl, UriKind.Absolute, out var url)
            || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            return new TestResult(false, "The Grafana address must start with http:// or https:// — e.g. https://grafana.corp.local:3000");
        }

        // Only a service-account token is accepted; there is no user name and password path.
        if (string.IsNullOrWhiteSpace(s.GrafanaApiToken))
            return new TestResult(false, "Enter a Grafana service-account token (Grafana: Administration > Service accounts, Editor role).");

        // The Options value is built from the wizard's values alone, without a trailing slash.
        var client = new GrafanaClient(
            new SingleClientFactory(s.GrafanaAllowSelfSigned),
            Options.Create(new ConnectorConfig
            {
                Grafana = new GrafanaOptions
                {
                    BaseUrl = s.GrafanaBaseUrl.TrimEnd('/'),
                    ApiToken = s.GrafanaApiToken,
                    AllowSelfSignedCertificate = s.GrafanaAllowSelfSigned,
                }
            }),
            NullLogger<GrafanaClient>.Instance);

        try
        {
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            // Success depends on the token's permission set, not just on reaching the server, so a
            // valid token with too few rights still fails.
            var perms = await client.GetPermissionsAsync(cts.Token);
            // The same evaluation the client class exposes decides pass or fail, so the test and
            // the service judge permissions alike.
            var (ok, detail) = GrafanaClient.EvaluatePermissions(perms);
            return new TestResult(ok, detail);
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation after 45 seconds, becomes a failed result with
            // its message.
            return new TestResult(false, ex.Message);
        }
    }

    /// <summary>A one-client factory so a self-signed setting tested here applies to that client alone.</summary>
    private sealed class SingleClientFactory : IHttpClientFactory
    {
        private readonly bool _allowSelfSigned;
        public SingleClientFactory(bool allowSelfSigned) => _allowSelfSigned = allowSelfSigned;

        /// <summary>
        /// Ignores the name and builds a fresh handler each call; the certificate choice stays with
        /// this factory's clients.
        /// </summary>
        public HttpClient CreateClient(string name)
        {
            var handler = new HttpClientHandler();
            if (_allowSelfSigned)
                handler.ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator;
            return new HttpClient(handler);
        }
    }
}
