using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.Json.Nodes;
using GarriRio.Cloud;

namespace GarriRio;

/// <summary>
/// The door for interactive sign-up.
///
/// The Agent reads the pairing token first, asks SOLSANEX Incident Management what it's for
/// (a token created on the Tidal page is a Tidal token), then hands off to that product's
/// setup routine.
///
/// When SOLSANEX Incident Management can't be asked (offline, old version without the lookup) it falls
/// back to the menu.
/// </summary>
public static class SetupRouter
{
    /// <summary>
    /// Replaceable so the lookup can be answered without the network.
    /// </summary>
    internal static Func<string, string, (string? Kind, string? Error)> LookupKind { get; set; } = RealLookup;

    /// <summary>
    /// Runs the whole interactive flow, dispatching to a product's routine.
    /// Returns the process exit code.
    /// </summary>
    public static int RunInteractive(CliSetup.ISetupConsole io, string? configPath = null)
    {
        string path = configPath ?? CliSetup.DefaultConfigPath();

        // What's already here, so a re-run defaults to the existing token.
        JsonObject root;
        // A config that can't be read or parsed is treated as empty, so setup still runs and
        // offers no defaults.
        try { root = CliSetup.LoadOrEmpty(path); }
        catch { root = new JsonObject(); }
        JsonObject? connector = CliSetup.FindSection(root, "Connector");
        JsonObject? existingCloud = connector is null ? null : CliSetup.FindSection(connector, "Cloud");

        io.WriteLine("SOLSANEX Incident Connector setup");
        io.WriteLine("Press Enter to keep a value shown in [brackets]. Ctrl+C to cancel without saving.");
        io.WriteLine("");

        string? token = CliSetup.AskRequired(io,
            "Pairing token (from the Integrations page in SOLSANEX Incident Management)",
            (string?)existingCloud?["PairingToken"],
            mask: true);
        if (token is null) return CliSetup.Cancelled(io);
        // Trimmed after the prompt so pasted whitespace doesn't break the address lookup or the
        // later save.
        token = token.Trim();

        // The token's own address, so asking SOLSANEX Incident Management about it works even on a new box
        // with nothing filled in yet.
        string? cloudUrl = PairingToken.CloudUrl(token);
        if (cloudUrl is null)
        {
            string? existingUrl = (string?)existingCloud?["BaseUrl"];
            // An empty BaseUrl in the existing config counts as absent, so the build's address is
            // tried next.
            cloudUrl = existingUrl is { Length: > 0 } ? existingUrl : BakedCloudUrl();
        }

        io.WriteLine("Checking which integration this token is for…");
        (string? kind, string? error) = string.IsNullOrWhiteSpace(cloudUrl)
            ? (null, "No SOLSANEX Incident Management address is set in this build.")
            : LookupKind(cloudUrl, token);

        // Kind is null whenever the lookup failed or the service didn't report it; error then
        // holds the reason shown.
        if (kind is null)
        {
            // Couldn't ask, so let the user pick.
            io.WriteLine("  Couldn't ask SOLSANEX Incident Management: " + error);
            string choice = CliSetup.AskChoice(io,
                "Which product is this Agent for?  1) GoAnywhere MFT  2) Control-M  3) Skybot Scheduler  4) Tidal Automation  5) Grafana",
                "1", "1", "2", "3", "4", "5");
            // Any answer other than 2 to 5 maps to GoAnywhere, matching the default of "1".
            kind = choice switch { "2" => "controlm", "3" => "skybot", "4" => "tidal", "5" => "grafana", _ => "goanywhere" };
        }

        io.WriteLine("");

        switch (kind)
        {
            case "goanywhere":
                return GoAnywhere.GoAnywhereCliSetup.RunInteractive(io, path, token);

            case "controlm":
                return CliSetup.RunInteractive(io, path, token);

            case "skybot":
                return Skybot.SkybotCliSetup.RunInteractive(io, path, token);

            case "tidal":
                return Tidal.TidalCliSetup.RunInteractive(io, path, token);

            case "grafana":
                return Grafana.GrafanaCliSetup.RunInteractive(io, path, token);

            case "windows" or "solsanex":
                // Nothing to set up here: these products run only on Windows, so the
                // token is refused rather than accepted.
                io.WriteLine("This token was created for " +
                    (kind == "solsanex" ? "SOLSANEX Scheduler" : "Windows service monitoring") +
                    ", which runs only on Windows. Install the Windows Agent (.msi) on the " +
                    "Windows server instead, or create a token on the page for the product " +
                    "this Linux server runs.");
                // Exit code 2 marks a token this Agent refuses, distinct from the codes returned
                // by a product's routine.
                return 2;

            // A kind the service reports but this switch doesn't list lands here rather than in
            // the menu.
            default:
                io.WriteLine("This token is for \"" + kind + "\", which this version of the " +
                    "Agent doesn't know. Install the latest Agent.");
                return 2;
        }
    }

    /// <summary>
    /// The cloud address baked into appsettings.json at build time, if there is one.
    /// Used when neither the token nor the existing config carries an address.
    /// </summary>
    internal static string? BakedCloudUrl()
    {
        try
        {
            string path = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            // Returns null, not an error, so a build without appsettings.json falls through to "no
            // address".
            if (!File.Exists(path)) return null;
            JsonNode? root = JsonNode.Parse(File.ReadAllText(path));
            string? baked = (string?)root?["Connector"]?["Cloud"]?["BaseUrl"];
            return baked is { Length: > 0 } ? baked : null;
        }
        catch
        {
            // A malformed file is treated the same as a missing address.
            return null;
        }
    }

    private static (string? Kind, string? Error) RealLookup(string cloudUrl, string token)
    {
        try
        {
            using HttpClient http = new() { Timeout = TimeSpan.FromSeconds(15) };
            using HttpRequestMessage req = new(HttpMethod.Get,
                cloudUrl.TrimEnd('/') + "/api/connector/ping");
            // The pairing token itself is the bearer credential for the ping call.
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            using HttpResponseMessage resp = http.Send(req);
            // 401 and 403 get a specific message because a wrong or truncated token is the likely
            // cause.
            if (resp.StatusCode is System.Net.HttpStatusCode.Unauthorized or System.Net.HttpStatusCode.Forbidden)
                return (null, "it rejected the token. Check it was created in the right environment and copied whole.");
            if (!resp.IsSuccessStatusCode)
                return (null, $"it answered HTTP {(int)resp.StatusCode}.");

            // An older build doesn't report "kind".
            using JsonDocument doc = JsonDocument.Parse(resp.Content.ReadAsStream());
            // A missing "kind" or a non-string value sends the user to the menu rather than
            // failing setup.
            if (doc.RootElement.TryGetProperty("kind", out JsonElement kind) && kind.ValueKind == JsonValueKind.String)
                return (kind.GetString(), null);
            return (null, "it didn't say (an older version).");
        }
        catch (Exception ex)
        {
            // Timeouts, DNS failures and invalid JSON all end up here and are shown as the reason
            // for the menu.
            return (null, ex.Message);
        }
    }
}
