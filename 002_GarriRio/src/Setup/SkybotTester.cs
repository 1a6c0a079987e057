using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using GarriRio.Configuration;
using GarriRio.Skybot;

namespace GarriRio.Setup;

/// <summary>
/// The setup wizard's Test button for a Skybot Scheduler connection.
/// Builds a throwaway <see cref="SkybotClient"/> from the raw wizard values and runs its test call.
/// </summary>
public static class SkybotTester
{
    /// <summary>
    /// Returns a failed result rather than throwing, so the wizard can show the message as it
    /// stands.
    /// </summary>
    public static async Task<TestResult> TestAsync(ConnectorSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.SkybotBaseUrl))
            return new TestResult(false, "Enter the Skybot address, e.g. https://skybot:8008/automate-schedule.");

        // Only absolute http or https addresses are accepted; any other scheme is rejected before
        // a client is built.
        if (!Uri.TryCreate(s.SkybotBaseUrl, UriKind.Absolute, out var url)
            || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            return new TestResult(false, "The Skybot address must start with http:// or https:// — e.g. https://skybot:8008/automate-schedule");
        }

        // An API token is the only credential Skybot accepts here; there is no user name and
        // password path.
        if (string.IsNullOrWhiteSpace(s.SkybotApiToken))
            return new TestResult(false, "Enter a Skybot API token (Skybot: the integration user's page > API Tokens > Create).");

        // The Options value is built from the wizard's values alone.
        var client = new SkybotClient(
            new SingleClientFactory(s.SkybotAllowSelfSigned),
            Options.Create(new ConnectorConfig
            {
                Skybot = new SkybotOptions
                {
                    BaseUrl = s.SkybotBaseUrl,
                    ApiToken = s.SkybotApiToken,
                    AllowSelfSignedCertificate = s.SkybotAllowSelfSigned,
                }
            }),
            NullLogger<SkybotClient>.Instance);

        try
        {
            // The whole test call gets 45 seconds; running past it raises an exception that the
            // catch turns into a failure.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var r = await client.TestAsync(cts.Token);
            // The client's own success flag and detail text are passed through unchanged.
            return new TestResult(r.Success, r.Detail);
        }
        catch (Exception ex)
        {
            return new TestResult(false, ex.Message);
        }
    }

    /// <summary>A one-client factory so a self-signed setting tested here applies to that client alone.</summary>
    private sealed class SingleClientFactory : IHttpClientFactory
    {
        private readonly bool _allowSelfSigned;
        public SingleClientFactory(bool allowSelfSigned) => _allowSelfSigned = allowSelfSigned;

        /// <summary>
        /// Ignores the name and builds a fresh handler each call, so the self-signed choice applies
        /// only to clients from this factory.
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
