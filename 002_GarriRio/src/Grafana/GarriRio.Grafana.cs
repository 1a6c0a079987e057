using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;
using GarriRio.Configuration;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;

namespace GarriRio.Grafana;

/// <summary>
/// Talks to Grafana's HTTP API.
///
/// <para>Every call goes to the Agent's own Grafana, and only to that
/// Grafana.</para>
///
/// <para>Returns the HTTP status together with the reason on a refusal,
/// because a <c>403</c> from Grafana is the most useful thing an operator can
/// see when a token is missing a permission.</para>
/// </summary>
public sealed class GrafanaClient : IGrafanaClient
{
    public const string HttpClientName = "grafana";

    /// <summary>
    /// How much of a rendered image to relay before giving up.
    /// </summary>
    public const int MaxImageBytes = 5 * 1024 * 1024;

    private readonly IHttpClientFactory _httpFactory;
    private readonly GrafanaOptions _cfg;
    private readonly ILogger<GrafanaClient> _log;

    public GrafanaClient(
        IHttpClientFactory httpFactory,
        IOptions<ConnectorConfig> cfg,
        ILogger<GrafanaClient> log)
    {
        _httpFactory = httpFactory;
        _cfg = cfg.Value.Grafana;
        _log = log;
    }

    public bool IsConfigured =>
        !string.IsNullOrWhiteSpace(_cfg.BaseUrl) &&
        !string.IsNullOrWhiteSpace(_cfg.ApiToken);

    /// <summary>
    /// Trimming the trailing slash here and the leading slash on each path in Request keeps exactly
    /// one slash between them, so a base with a sub-path such as /grafana/ keeps that sub-path.
    /// </summary>
    private string Base => _cfg.BaseUrl.TrimEnd('/');

    /// <summary>The timeout every request gets, and that the timeout message quotes.</summary>
    private int TimeoutSeconds => Math.Max(5, _cfg.TimeoutSeconds);

    private HttpClient Client()
    {
        var c = _httpFactory.CreateClient(HttpClientName);
        // The floor of 5 seconds means a zero or negative TimeoutSeconds in the setup still yields
        // a usable timeout.
        c.Timeout = TimeSpan.FromSeconds(TimeoutSeconds);
        return c;
    }

    private HttpRequestMessage Request(HttpMethod method, string path, object? body = null)
    {
        var req = new HttpRequestMessage(method, $"{Base}/{path.TrimStart('/')}");
        req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiToken);
        req.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));

        if (body is not null)
        {
            req.Content = new StringContent(
                JsonSerializer.Serialize(body),
                Encoding.UTF8,
                "application/json");
        }

        return req;
    }

    private async Task<GrafanaCallResult> SendAsync(HttpRequestMessage req, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return new GrafanaCallResult(false,
                "Grafana is not set up on this Agent. Run the Agent's setup and choose Grafana.",
                null, null);
        }

        try
        {
            // Every call builds a new client from the factory so the current timeout is applied;
            // the factory owns the handler, so only the response is disposed.
            using var res = await Client().SendAsync(req, ct);
            var text = await res.Content.ReadAsStringAsync(ct);

            if (!res.IsSuccessStatusCode)
            {
                // A refusal keeps the numeric status alongside the explanation, and the response
                // body is dropped.
                return new GrafanaCallResult(false, Explain(res.StatusCode, req.RequestUri?.AbsolutePath),
                    (int)res.StatusCode, null);
            }

            JsonElement? body = null;
            if (!string.IsNullOrWhiteSpace(text))
            {
                // Clone detaches the element from the JsonDocument, so the body stays readable in
                // the result after the document is gone.
                try { body = JsonDocument.Parse(text).RootElement.Clone(); }
                catch (JsonException) { /* some endpoints return a plain string */ }
            }

            return new GrafanaCallResult(true, "OK", (int)res.StatusCode, body);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new GrafanaCallResult(false, $"Grafana at {Base} did not answer within {TimeoutSeconds}s.",
                null, null);
        }
        catch (HttpRequestException ex)
        {
            _log.LogWarning(ex, "Grafana request failed");
            return new GrafanaCallResult(false, $"Could not reach Grafana at {Base}: {ex.Message}", null, null);
        }
    }

    /// <summary>
    /// Turns a refusal into something the operator can act on. A bare status
    /// code is rarely what they need.
    /// </summary>
    internal static string Explain(System.Net.HttpStatusCode code, string? path) => code switch
    {
        System.Net.HttpStatusCode.Unauthorized =>
            "Grafana rejected the token (401). Check the service-account token in the Agent's setup.",
        System.Net.HttpStatusCode.Forbidden =>
            "The token is not allowed to do this (403). Give the service account the Editor role.",
        System.Net.HttpStatusCode.NotFound =>
            $"Grafana answered 404 for {path}. Check the Grafana address in the Agent's setup (include any sub-path, e.g. /grafana).",
        _ => $"Grafana answered {(int)code}.",
    };

    /// <summary>
    /// Works out, from one call to the permission endpoint, which of the
    /// things the Mission Console does the token can do.
    ///
    /// <para>It is a pure function of the call's result.</para>
    /// </summary>
    public static (bool Ok, string Detail) EvaluatePermissions(GrafanaCallResult r)
    {
        if (!r.Success)
        {
            return (false, r.Detail);
        }

        // A missing, non-object or unparsed body leaves perms as default, so every Has check fails
        // and all three abilities are reported as needed.
        var perms = r.Body is { ValueKind: JsonValueKind.Object } b ? b : default;
        bool Has(string a) => perms.ValueKind is JsonValueKind.Object && perms.TryGetProperty(a, out _);

        var need = new List<string>();
        if (!Has("annotations:create"))
        {
            need.Add("add annotations");
        }
        // Creating a silence needs both the create and the write permission, so either one missing
        // adds this entry.
        if (!Has("alert.silences:create") || !Has("alert.silences:write"))
        {
            need.Add("create silences");
        }
        if (!Has("alert.rules:read"))
        {
            need.Add("read alert rules");
        }

        if (need.Count > 0)
        {
            // With all three missing the text reads "cannot add annotations, create silences, read
            // alert rules".
            return (false, $"Connected, but this token cannot {string.Join(", ", need)}. " +
                "Give the service account the Editor role.");
        }

        return (true, "Connected. This token can add annotations, create silences and read alert state.");
    }

    public Task<GrafanaCallResult> GetPermissionsAsync(CancellationToken ct)
    {
        return SendAsync(
            Request(HttpMethod.Get, "api/access-control/user/permissions"),
            ct);
    }

    public Task<GrafanaCallResult> CreateAnnotationAsync(
        string dashboardUid, int? panelId, string text, IReadOnlyList<string> tags,
        CancellationToken ct)
    {
        var body = new Dictionary<string, object?>
        {
            ["dashboardUID"] = dashboardUid,
            ["time"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            ["tags"] = tags,
            ["text"] = text,
        };

        // panelId is left out of the body entirely when null, so the annotation is placed on the
        // dashboard rather than on a panel.
        if (panelId is not null)
        {
            body["panelId"] = panelId;
        }

        return SendAsync(Request(HttpMethod.Post, "api/annotations", body), ct);
    }

    public Task<GrafanaCallResult> CreateSilenceAsync(
        JsonElement matchers, int minutes, string createdBy, string comment, CancellationToken ct)
    {
        var now = DateTimeOffset.UtcNow;

        var body = new Dictionary<string, object?>
        {
            ["matchers"] = matchers,
            ["startsAt"] = now.ToString("o"),
            ["endsAt"] = now.AddMinutes(minutes).ToString("o"),
            ["createdBy"] = createdBy,
            ["comment"] = comment,
        };

        return SendAsync(
            Request(HttpMethod.Post, "api/alertmanager/grafana/api/v2/silences", body), ct);
    }

    public Task<GrafanaCallResult> ExpireSilenceAsync(string silenceId, CancellationToken ct)
    {
        return SendAsync(
            Request(HttpMethod.Delete, $"api/alertmanager/grafana/api/v2/silence/{Uri.EscapeDataString(silenceId)}"),
            ct);
    }

    /// <summary>
    /// Asks Grafana for the current state of one alert rule.
    /// </summary>
    public Task<GrafanaCallResult> GetRuleStateAsync(string ruleUid, CancellationToken ct)
    {
        return SendAsync(
            Request(HttpMethod.Get,
                $"api/prometheus/grafana/api/v1/rules?rule_uid={Uri.EscapeDataString(ruleUid)}"),
            ct);
    }

    /// <summary>
    /// True when <paramref name="url"/> belongs to the Agent's own Grafana instance:
    /// same scheme, host and port as <paramref name="baseUrl"/>.
    ///
    /// <para>The bearer token is attached to whatever passes this check, so it
    /// stops the Agent from being pointed at any other host it can reach.</para>
    /// </summary>
    internal static bool IsOnGrafana(string url, string baseUrl)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var u) ||
            !Uri.TryCreate(baseUrl, UriKind.Absolute, out var g))
        {
            return false;
        }

        return string.Equals(u.Scheme, g.Scheme, StringComparison.OrdinalIgnoreCase)
            && string.Equals(u.Host, g.Host, StringComparison.OrdinalIgnoreCase)
            && u.Port == g.Port;
    }

    /// <summary>
    /// Fetches a rendered panel image. Used to show the operator what a
    /// firing alert is currently reading, without opening a browser.
    /// </summary>
    public async Task<GrafanaImageResult> GetImageAsync(string url, CancellationToken ct)
    {
        if (!IsConfigured)
        {
            return new GrafanaImageResult(false, "Grafana is not set up on this Agent.", null, null);
        }

        // This check must come before the token is attached, because url comes from the caller
        // rather than from BaseUrl.
        if (!IsOnGrafana(url, _cfg.BaseUrl))
        {
            return new GrafanaImageResult(false,
                "The image is not on this Agent's Grafana address, so the Agent will not fetch it.",
                null, null);
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", _cfg.ApiToken);

            // HttpCompletionOption.ResponseHeadersRead is the whole point: it lets
            // us check the size before buffering the body.
            using var res = await Client().SendAsync(req, HttpCompletionOption.ResponseHeadersRead, ct);

            if (!res.IsSuccessStatusCode)
            {
                return new GrafanaImageResult(false,
                    Explain(res.StatusCode, req.RequestUri?.AbsolutePath), null, null);
            }

            var type = res.Content.Headers.ContentType?.MediaType ?? "";
            if (!type.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            {
                return new GrafanaImageResult(false,
                    $"Grafana returned {type}, not an image.", null, null);
            }

            // ContentLength is null when the server sends no length; the comparison is then false
            // and only the read loop below enforces the limit.
            if (res.Content.Headers.ContentLength > MaxImageBytes)
            {
                return new GrafanaImageResult(false, "The image is larger than 5 MB.", null, null);
            }

            await using var stream = await res.Content.ReadAsStreamAsync(ct);
            using var buffer = new MemoryStream();

            var chunk = new byte[81920];
            int n;
            while ((n = await stream.ReadAsync(chunk, ct)) > 0)
            {
                buffer.Write(chunk, 0, n);

                // Checking after each chunk bounds the buffer at the limit plus at most one 80 KB
                // chunk, whatever the server claims for its length.
                if (buffer.Length > MaxImageBytes)
                {
                    return new GrafanaImageResult(false, "The image is larger than 5 MB.", null, null);
                }
            }

            // ToArray copies the buffered bytes out, so the returned array outlives the disposed
            // stream.
            return new GrafanaImageResult(true, "OK", buffer.ToArray(), type);
        }
        catch (TaskCanceledException) when (!ct.IsCancellationRequested)
        {
            return new GrafanaImageResult(false, "Grafana did not return the image in time.", null, null);
        }
        catch (HttpRequestException ex)
        {
            return new GrafanaImageResult(false, $"Could not fetch the image: {ex.Message}", null, null);
        }
    }
}
