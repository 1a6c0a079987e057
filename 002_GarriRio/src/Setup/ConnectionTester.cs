using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json.Nodes;

namespace GarriRio.Setup;

/// <summary>
/// Ok with Blocking false means a retry may still help. Kind stays null unless the cloud ping named
/// one.
/// </summary>
public readonly record struct TestResult(bool Ok, string Message)
{
    // The contract kind the cloud's ping reported, when it named one.
    public string? Kind { get; init; }

    // Set when retrying will not help, e.g. a rejected token.
    public bool Blocking { get; init; }
}

// Live connection tests run from the setup UI, before the service is installed.
public static class ConnectionTester
{
    // Cloud trust failures fail loudly, same as a misconfigured SOLSANEX login.
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(15) };

    /// <summary>
    /// Accepts any server certificate. SolsanexClient hands it out only when the SOLSANEX tick box
    /// is set, and the cloud ping never uses it.
    /// </summary>
    private static readonly HttpClient SolsanexHttpInsecure = new(new HttpClientHandler
    {
        ServerCertificateCustomValidationCallback = HttpClientHandler.DangerousAcceptAnyServerCertificateValidator,
    })
    {
        Timeout = TimeSpan.FromSeconds(15),
    };

    private static HttpClient SolsanexClient(ConnectorSettings s)
        => s.AllowSelfSignedCertificate ? SolsanexHttpInsecure : Http;

    /// <summary>
    /// TLS trust failures arrive wrapped, with the AuthenticationException inside an
    /// HttpRequestException, so the whole inner chain is searched.
    /// </summary>
    private static bool IsTlsTrustFailure(Exception ex)
    {
        for (Exception? e = ex; e is not null; e = e.InnerException)
        {
            if (e is System.Security.Authentication.AuthenticationException)
            {
                return true;
            }
        }

        return false;
    }

    public static async Task<TestResult> PingCloudAsync(string cloudBaseUrl, string token)
    {
        if (string.IsNullOrWhiteSpace(cloudBaseUrl))
        {
            return new TestResult(false, "Cloud URL is empty.");
        }

        if (string.IsNullOrWhiteSpace(token))
        {
            return new TestResult(false, "Connector token is empty.");
        }

        try
        {
            using HttpRequestMessage req = new(HttpMethod.Get, cloudBaseUrl.TrimEnd('/') + "/api/connector/ping");
            // Pasted tokens often carry spaces or a newline, so the token is trimmed before it
            // goes into the header.
            req.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token.Trim());
            using HttpResponseMessage resp = await Http.SendAsync(req);
            if (resp.IsSuccessStatusCode)
            {
                // The ping answer says which contract answered.
                string? kind = null;
                try
                {
                    string pj = await resp.Content.ReadAsStringAsync();
                    // A missing or non-string "kind" leaves it null. Bad JSON throws and is caught
                    // below.
                    kind = JsonNode.Parse(pj)?["kind"]?.GetValue<string>();
                }
                catch
                {
                    // Ignore — the test result itself is still a pass.
                }

                return new TestResult(true, "Connector token accepted by SOLSANEX Incident Management.") { Kind = kind };
            }

            // Blocking, because the same token will be rejected again until a new one is pasted.
            if (resp.StatusCode == HttpStatusCode.Unauthorized)
            {
                return new TestResult(false, "Token rejected (401). Re-generate it in the web UI and paste again.") { Blocking = true };
            }

            // Not blocking: a 404 says nothing about the token itself.
            if (resp.StatusCode == HttpStatusCode.NotFound)
            {
                return new TestResult(false,
                    "Cloud returned 404 (the /ping check may not be deployed yet). The token itself is not verified here.");
            }

            return new TestResult(false, $"Cloud returned {(int)resp.StatusCode}.");
        }
        catch (Exception ex)
        {
            return new TestResult(false, "Could not reach the cloud: " + ex.Message);
        }
    }

    public static async Task<TestResult> TestSolsanexAsync(ConnectorSettings s)
    {
        // "None" means no SOLSANEX at all, so it passes without any network call.
        if (s.AdapterPreference == "None")
        {
            return new TestResult(true, "Windows Services only — no SOLSANEX connection needed on this server.");
        }

        if (string.IsNullOrWhiteSpace(s.SolsanexBaseUrl))
        {
            return new TestResult(false, "SOLSANEX URL is empty.");
        }

        // "Keyed" selects the API-token path. Every other value falls through to the
        // username/password login.
        if (s.AdapterPreference == "Keyed")
        {
            return await TestNewSolsanexApiAsync(s);
        }

        if (string.IsNullOrWhiteSpace(s.SolsanexUsername) || string.IsNullOrWhiteSpace(s.SolsanexPassword))
        {
            return new TestResult(false, "SOLSANEX username/password is empty.");
        }

        try
        {
            var body = new { username = s.SolsanexUsername, password = s.SolsanexPassword, grant_type = "password" };
            using HttpResponseMessage resp = await Http.PostAsJsonAsync(
                s.SolsanexBaseUrl.TrimEnd('/') + "/api/authentication/login", body);
            if (!resp.IsSuccessStatusCode)
            {
                return new TestResult(false, $"SOLSANEX login failed ({(int)resp.StatusCode}). Check the URL and credentials.");
            }

            string json = await resp.Content.ReadAsStringAsync();
            string? token = JsonNode.Parse(json)?["access_token"]?.GetValue<string>();
            // A 2xx answer alone is not enough; the login only counts if it returns a non-empty
            // access_token.
            return string.IsNullOrEmpty(token)
                ? new TestResult(false, "SOLSANEX responded but returned no access token.")
                : new TestResult(true, "SOLSANEX login succeeded.");
        }
        catch (Exception ex)
        {
            return new TestResult(false, "Could not reach SOLSANEX: " + ex.Message);
        }
    }

    private static async Task<TestResult> TestNewSolsanexApiAsync(ConnectorSettings s)
    {
        if (string.IsNullOrWhiteSpace(s.SolsanexApiKey))
        {
            return new TestResult(false, "SOLSANEX API token is empty.");
        }

        string root = NormalizeNewApiBase(s.SolsanexBaseUrl);
        string note = root.Equals(s.SolsanexBaseUrl.TrimEnd('/'), StringComparison.OrdinalIgnoreCase)
            ? ""
            : $" (using '{root}' — the new API is at the site root)";

        HttpClient http = SolsanexClient(s);
        try
        {
            // A SOLSANEX without the new API is told apart here, before any token
            // is tried, so "could not sign in" is not the wrong diagnosis.
            using HttpResponseMessage alive = await http.GetAsync(root + "/api/system/health");
            if (!alive.IsSuccessStatusCode)
            {
                return new TestResult(false,
                    $"No SOLSANEX API answered at '{root}' ({(int)alive.StatusCode}). Enter the SOLSANEX Web " +
                    "address WITHOUT a path — not /SOLSANEX (that is the old API) and not /home (that is the " +
                    "web UI, which returns a page for any address and so always looks reachable).");
            }

            // 7.9.2 and 7.9.3 disagree about the route (v1/ or not). A route
            // that does not exist answers 404 — that 404 is what picks the spelling.
            HttpResponseMessage? resp = null;
            string prefix = "";
            // v1 is tried first. Where that route is missing it answers 404, and the plain api/
            // form is tried next.
            foreach (string candidate in new[] { "api/v1/", "api/" })
            {
                using HttpRequestMessage probe = new(HttpMethod.Get,
                    $"{root}/{candidate}monitor-entries?page=1&size=1");
                probe.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", s.SolsanexApiKey.Trim());
                HttpResponseMessage r = await http.SendAsync(probe);
                if (r.StatusCode == HttpStatusCode.NotFound)
                {
                    // Discarded 404 responses are disposed here. The one that is kept is disposed
                    // by the using block below.
                    r.Dispose();
                    continue;
                }

                // Anything but a 404 is an answer about THIS route — only a
                // missing route means "wrong prefix, try the other one".

                resp = r;
                prefix = candidate;
                break;
            }

            // Both prefixes answered 404.
            if (resp is null)
            {
                return new TestResult(false,
                    $"No monitor-entries endpoint found at '{root}' under /api/v1/ or /api/{note}. " +
                    "The SOLSANEX URL should be the site ROOT (e.g. https://jamshost) — not /SOLSANEX and not /home.");
            }

            // The prefix is what tells the two releases apart.
            string release = prefix == "api/v1/" ? "SOLSANEX 7.9.3+" : "SOLSANEX 7.9.2";

            using (resp)
            {
                if (resp.IsSuccessStatusCode)
                {
                    return new TestResult(true,
                        $"New SOLSANEX API token accepted{note} — {release} route shape (/{prefix}). " +
                        "Reads verified; remediation actions were not — they need the API service to " +
                        "reach the SOLSANEX Scheduler (see the note above).");
                }

                // 401 and 403 are blocking: the token itself is refused, so retrying will not
                // help.
                if (resp.StatusCode == HttpStatusCode.Unauthorized || resp.StatusCode == HttpStatusCode.Forbidden)
                {
                    return new TestResult(false,
                        $"SOLSANEX rejected the API token ({(int)resp.StatusCode}). It may be expired, revoked, bound " +
                        "to a user without permission, restricted to a different IP, or issued on another " +
                        "SOLSANEX host. Generate a new System API Token in the SOLSANEX Scheduler.") { Blocking = true };
                }

                return new TestResult(false, $"New SOLSANEX API returned {(int)resp.StatusCode} on /{prefix}monitor-entries{note}.");
            }
        }
        catch (Exception ex) when (IsTlsTrustFailure(ex))
        {
            return new TestResult(false,
                "SOLSANEX at '" + root + "' presented a certificate this machine does not trust. Tick " +
                "\"Accept a self-signed certificate from this SOLSANEX host\" above, or install the SOLSANEX " +
                "certificate into the machine's Trusted Root store.");
        }
        catch (Exception ex)
        {
            return new TestResult(false, "Could not reach the new SOLSANEX API at '" + root + "': " + ex.Message);
        }
    }

    // A pasted SOLSANEX web address often carries the old API's route or the web
    // UI's. Strip those two specific suffixes rather than every path —
    // https://jamshost/prod is a real site path, not a mistake.
    private static string NormalizeNewApiBase(string raw)
    {
        // A null address is treated as empty.
        string b = (raw ?? "").Trim().TrimEnd('/');
        foreach (string stray in new[] { "/SOLSANEX", "/home" })
        {
            if (b.EndsWith(stray, StringComparison.OrdinalIgnoreCase))
            {
                string cut = b[..^stray.Length];

                // Refuse to strip it off a bare host (https://solsanex) or off the
                // end of the scheme (https:// + ""), which would leave nothing: both
                // leave the cut ending in a slash.
                if (cut.Length > 0 && !cut.EndsWith('/'))
                {
                    b = cut;
                }

                break;
            }
        }

        return b;
    }
}
