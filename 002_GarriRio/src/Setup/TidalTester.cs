using System;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using GarriRio.Configuration;
using GarriRio.Tidal;

namespace GarriRio.Setup;

/// <summary>
/// The setup wizard's Test button for a Tidal Automation connection.
/// The wizard holds raw <see cref="ConnectorSettings"/> values, so this builds a throwaway
/// <see cref="TidalClient"/> straight from them.
///
/// A green result means the connector reached the Client Manager and signed in, and the
/// Manager did not report a lost link to the Tidal Master.
/// </summary>
public static class TidalTester
{
    /// <summary>
    /// Returns a failed result rather than throwing for every fault, including exceptions from the
    /// probe, so the wizard only has to show the message.
    /// </summary>
    public static async Task<TestResult> TestAsync(ConnectorSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.TidalBaseUrl))
            return new TestResult(false, "Enter the Tidal Client Manager address, e.g. http://tidal-cm:8080.");

        // Only absolute http or https addresses pass; a bare host name such as tidal-cm:8080
        // parses with "tidal-cm" as its scheme and is rejected here.
        if (!Uri.TryCreate(s.TidalBaseUrl, UriKind.Absolute, out var url)
            || (url.Scheme != Uri.UriSchemeHttps && url.Scheme != Uri.UriSchemeHttp))
        {
            return new TestResult(false, "The Tidal address must start with http:// or https:// — e.g. http://tidal-cm:8080");
        }

        // A token alone is enough; without one, both the user name and the password are needed.
        if (string.IsNullOrWhiteSpace(s.TidalToken)
            && (string.IsNullOrWhiteSpace(s.TidalUsername) || string.IsNullOrWhiteSpace(s.TidalPassword)))
        {
            return new TestResult(false, "Enter a Tidal user name and password, or an API token.");
        }

        // The Options value is built from the wizard's values alone.
        var client = new TidalClient(
            new SingleClientFactory(s.TidalAllowSelfSigned),
            Options.Create(new ConnectorConfig
            {
                Tidal = new TidalOptions
                {
                    BaseUrl = s.TidalBaseUrl,
                    Username = s.TidalUsername,
                    Password = s.TidalPassword,
                    Token = s.TidalToken,
                    AllowSelfSignedCertificate = s.TidalAllowSelfSigned,
                },
            }),
            NullLogger<TidalClient>.Instance);

        try
        {
            // The probe gets 60 seconds in all; a timeout surfaces as an exception and is reported
            // through the catch below.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            var probe = await client.ProbeAsync(cts.Token);

            // Reachability and sign-in are both required; the probe's own detail is preferred over
            // the generic text.
            if (!probe.Reachable || !probe.Authenticated)
                return new TestResult(false, probe.Detail ?? "Tidal could not be reached.");

            // An unreported link is not a failure; only an explicit "not connected" is.
            var link = probe.MasterConnected == false
                ? ", but the Client Manager reports NO connection to the Tidal Master."
                : ". ";

            // Passes only when reachable, signed in and the Master link is not reported lost; a
            // null MasterConnected still counts as a pass.
            return new TestResult(probe.MasterConnected != false,
                $"Signed in to Tidal through {probe.ApiPath}, {probe.StatusCount} job status names read" + link +
                "Rerun and Set to Completed Normally are not checked until they are first used.");
        }
        catch (Exception ex)
        {
            // Any exception, including cancellation by the timeout, becomes a failed result
            // carrying its message.
            return new TestResult(false, ex.Message);
        }
    }

    /// <summary>A one-client factory so a self-signed setting tested here applies to that client alone.</summary>
    private sealed class SingleClientFactory : IHttpClientFactory
    {
        private readonly bool _allowSelfSigned;
        public SingleClientFactory(bool allowSelfSigned) => _allowSelfSigned = allowSelfSigned;

        /// <summary>
        /// Ignores the name and returns a new client each call, so every client this factory makes
        /// shares the one certificate setting.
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
