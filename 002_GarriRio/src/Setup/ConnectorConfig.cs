using System;
using System.Collections.Generic;
using System.IO;
using System.Diagnostics;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.Win32;

namespace GarriRio.Setup;

/// <summary>The editable settings the wizard works with.</summary>
public sealed class ConnectorSettings
{
    /// <summary>
    /// The defaults below apply only where neither configuration file supplies a non-blank value.
    /// </summary>
    public string CloudBaseUrl { get; set; } = "https://incident-api.example";
    public string PairingToken { get; set; } = "";
    public string SolsanexBaseUrl { get; set; } = "http://localhost/SOLSANEX";
    public string SolsanexUsername { get; set; } = "";
    public string SolsanexPassword { get; set; } = "";
    public string SolsanexApiKey { get; set; } = "";
    public bool AllowSelfSignedCertificate { get; set; }
    public string AdapterPreference { get; set; } = "Keyed";

    /// <summary>The Control-M scheduler connection. A BaseUrl makes it optional.</summary>
    public string ControlMBaseUrl { get; set; } = "";
    public string ControlMUsername { get; set; } = "";
    public string ControlMPassword { get; set; } = "";
    public string ControlMApiToken { get; set; } = "";
    public bool ControlMAllowSelfSigned { get; set; }

    /// <summary>The Skybot Scheduler connection. A BaseUrl makes it optional.</summary>
    public string SkybotBaseUrl { get; set; } = "";
    public string SkybotApiToken { get; set; } = "";
    public bool SkybotAllowSelfSigned { get; set; }

    /// <summary>The Grafana connection. A BaseUrl makes it optional.</summary>
    public string GrafanaBaseUrl { get; set; } = "";
    public string GrafanaApiToken { get; set; } = "";
    public bool GrafanaAllowSelfSigned { get; set; }

    /// <summary>The GoAnywhere MFT connection. A BaseUrl makes it optional.</summary>
    public string GoAnywhereBaseUrl { get; set; } = "";
    public string GoAnywhereUsername { get; set; } = "";
    public string GoAnywherePassword { get; set; } = "";
    public string GoAnywhereApiKey { get; set; } = "";
    /// <summary>
    /// Save writes "Default" back whenever this is blank, so a blank domain never reaches the file.
    /// </summary>
    public string GoAnywhereDomain { get; set; } = "Default";
    public bool GoAnywhereAllowSelfSigned { get; set; }

    /// <summary>The Tidal Automation connection. A BaseUrl makes it optional.</summary>
    public string TidalBaseUrl { get; set; } = "";
    public string TidalUsername { get; set; } = "";
    public string TidalPassword { get; set; } = "";
    public string TidalToken { get; set; } = "";
    public bool TidalAllowSelfSigned { get; set; }
}

/// <summary>
/// Reads/writes appsettings.Production.json next to the connector binaries.
/// The file holds secrets — passwords, API tokens and the cloud pairing token — so it is
/// locked to SYSTEM and Administrators.
/// </summary>
public static class ConnectorConfigStore
{
    private const string RegKey = @"SOFTWARE\SOLSANEX Incident Connector";

    public static string InstallDir()
    {
        // Override for running the wizard outside an installed tree.
        var env = Environment.GetEnvironmentVariable("GARRIRIO_CONFIG_DIR");
        // The variable wins only when it names an existing folder; otherwise the registry and then
        // the layout fallback are tried.
        if (!string.IsNullOrWhiteSpace(env) && Directory.Exists(env)) return env;

        try
        {
            using var key = Registry.LocalMachine.OpenSubKey(RegKey);
            // The registry value is used only when it is a non-blank string naming an existing
            // folder.
            if (key?.GetValue("InstallDir") is string dir && !string.IsNullOrWhiteSpace(dir) && Directory.Exists(dir))
                return dir;
        }
        catch { /* fall through to the layout-based fallback */ }
        // Falls back to the parent of the executable's folder; for example a wizard in
        // C:\Connector\Setup resolves to C:\Connector.
        return Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, ".."));
    }

    public static string ConfigPath() => Path.Combine(InstallDir(), "appsettings.Production.json");

    /// <summary>The build's appsettings.json, which may carry a baked-in cloud URL; read first, then production overrides.</summary>
    private static string BaseConfigPath() => Path.Combine(InstallDir(), "appsettings.json");

    public static ConnectorSettings Load()
    {
        var s = new ConnectorSettings();
        // Order matters: the production file is applied second so its values override those of
        // appsettings.json.
        ApplyFrom(BaseConfigPath(), s);    // the build's baked-in cloud URL / SOLSANEX defaults
        ApplyFrom(ConfigPath(), s);        // an existing configuration overrides it on a reconfigure
        return s;
    }

    /// <summary>Copy the connection values a file holds into <paramref name="s"/>.</summary>
    private static void ApplyFrom(string path, ConnectorSettings s)
    {
        try
        {
            if (!File.Exists(path)) return;
            // Any parse or cast failure leaves whatever earlier lines had already copied, not a
            // full reset.
            var connector = JsonNode.Parse(File.ReadAllText(path))?["Connector"];
            if (connector == null) return;
            var cloud = connector["Cloud"];
            var solsanex = connector["Solsanex"];
            var url = (string?)cloud?["BaseUrl"];
            // Blank or missing values never overwrite, so an empty key in the production file
            // cannot clear a value from the base file.
            if (!string.IsNullOrWhiteSpace(url)) s.CloudBaseUrl = url;
            var token = (string?)cloud?["PairingToken"];
            if (!string.IsNullOrWhiteSpace(token)) s.PairingToken = token;
            var solsanexUrl = (string?)solsanex?["BaseUrl"];
            if (!string.IsNullOrWhiteSpace(solsanexUrl)) s.SolsanexBaseUrl = solsanexUrl;
            var solsanexUser = (string?)solsanex?["Username"];
            if (!string.IsNullOrWhiteSpace(solsanexUser)) s.SolsanexUsername = solsanexUser;
            var solsanexPass = (string?)solsanex?["Password"];
            if (!string.IsNullOrWhiteSpace(solsanexPass)) s.SolsanexPassword = solsanexPass;
            var solsanexKey = (string?)solsanex?["ApiKey"];
            if (!string.IsNullOrWhiteSpace(solsanexKey)) s.SolsanexApiKey = solsanexKey;
            var preference = (string?)solsanex?["AdapterPreference"];
            if (!string.IsNullOrWhiteSpace(preference)) s.AdapterPreference = preference;
            // A non-boolean value here makes the cast throw, which stops the remaining sections
            // from loading.
            if (solsanex?["AllowSelfSignedCertificate"] is { } aiss) s.AllowSelfSignedCertificate = (bool)aiss;

            // The Control-M connection — round-tripped like the SOLSANEX one.
            var controlm = connector["ControlM"];
            var cmUrl = (string?)controlm?["BaseUrl"];
            if (!string.IsNullOrWhiteSpace(cmUrl)) s.ControlMBaseUrl = cmUrl;
            var cmUser = (string?)controlm?["Username"];
            if (!string.IsNullOrWhiteSpace(cmUser)) s.ControlMUsername = cmUser;
            var cmPass = (string?)controlm?["Password"];
            if (!string.IsNullOrWhiteSpace(cmPass)) s.ControlMPassword = cmPass;
            var cmToken = (string?)controlm?["ApiToken"];
            if (!string.IsNullOrWhiteSpace(cmToken)) s.ControlMApiToken = cmToken;
            if (controlm?["AllowSelfSignedCertificate"] is { } cmss) s.ControlMAllowSelfSigned = (bool)cmss;

            // The Skybot connection — round-tripped likewise.
            var skybot = connector["Skybot"];
            var sbUrl = (string?)skybot?["BaseUrl"];
            if (!string.IsNullOrWhiteSpace(sbUrl)) s.SkybotBaseUrl = sbUrl;
            var sbToken = (string?)skybot?["ApiToken"];
            if (!string.IsNullOrWhiteSpace(sbToken)) s.SkybotApiToken = sbToken;
            if (skybot?["AllowSelfSignedCertificate"] is { } sbss) s.SkybotAllowSelfSigned = (bool)sbss;

            // The Grafana connection — round-tripped likewise.
            var grafana = connector["Grafana"];
            var grUrl = (string?)grafana?["BaseUrl"];
            if (!string.IsNullOrWhiteSpace(grUrl)) s.GrafanaBaseUrl = grUrl;
            var grToken = (string?)grafana?["ApiToken"];
            if (!string.IsNullOrWhiteSpace(grToken)) s.GrafanaApiToken = grToken;
            if (grafana?["AllowSelfSignedCertificate"] is { } grss) s.GrafanaAllowSelfSigned = (bool)grss;

            // The GoAnywhere connection — round-tripped likewise.
            var goanywhere = connector["GoAnywhere"];
            var gacUrl = (string?)goanywhere?["BaseUrl"];
            if (!string.IsNullOrWhiteSpace(gacUrl)) s.GoAnywhereBaseUrl = gacUrl;
            var gacUser = (string?)goanywhere?["Username"];
            if (!string.IsNullOrWhiteSpace(gacUser)) s.GoAnywhereUsername = gacUser;
            var gacPass = (string?)goanywhere?["Password"];
            if (!string.IsNullOrWhiteSpace(gacPass)) s.GoAnywherePassword = gacPass;
            var gacKey = (string?)goanywhere?["ApiKey"];
            if (!string.IsNullOrWhiteSpace(gacKey)) s.GoAnywhereApiKey = gacKey;
            var gacDomain = (string?)goanywhere?["Domain"];
            if (!string.IsNullOrWhiteSpace(gacDomain)) s.GoAnywhereDomain = gacDomain;
            if (goanywhere?["AllowSelfSignedCertificate"] is { } gacss) s.GoAnywhereAllowSelfSigned = (bool)gacss;

            // The Tidal connection — round-tripped likewise.
            var tidal = connector["Tidal"];
            var tidUrl = (string?)tidal?["BaseUrl"];
            if (!string.IsNullOrWhiteSpace(tidUrl)) s.TidalBaseUrl = tidUrl;
            var tidUser = (string?)tidal?["Username"];
            if (!string.IsNullOrWhiteSpace(tidUser)) s.TidalUsername = tidUser;
            var tidPass = (string?)tidal?["Password"];
            if (!string.IsNullOrWhiteSpace(tidPass)) s.TidalPassword = tidPass;
            var tidToken = (string?)tidal?["Token"];
            if (!string.IsNullOrWhiteSpace(tidToken)) s.TidalToken = tidToken;
            if (tidal?["AllowSelfSignedCertificate"] is { } tidss) s.TidalAllowSelfSigned = (bool)tidss;
        }
        catch { /* a missing/malformed file just yields the defaults */ }
    }

    /// <summary>Merge the wizard's values into the production overlay, keeping any other keys it carries.</summary>
    public static void Save(ConnectorSettings s)
    {
        // Only Cloud and Solsanex are always written; the scheduler sections are added below when
        // their address is set.
        var updated = new
        {
            Connector = new
            {
                Cloud = new { BaseUrl = s.CloudBaseUrl, s.PairingToken },
                Solsanex = new
                {
                    BaseUrl = s.SolsanexBaseUrl,
                    Username = s.SolsanexUsername,
                    Password = s.SolsanexPassword,
                    ApiKey = s.SolsanexApiKey,
                    s.AdapterPreference,
                    s.AllowSelfSignedCertificate,
                },
            },
        };
        // Sections whose address is blank are not written and are dropped from the file, because
        // only unowned sections are carried over.
        var path = ConfigPath();
        // Creates the install folder if needed, so the first save works before any file exists
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var node = JsonSerializer.SerializeToNode(updated)!;

        // Each scheduler section is written only when its address is filled in.
        if (!string.IsNullOrWhiteSpace(s.ControlMBaseUrl))
        {
            var controlm = new JsonObject
            {
                ["BaseUrl"] = s.ControlMBaseUrl,
                ["AllowSelfSignedCertificate"] = s.ControlMAllowSelfSigned,
            };
            // A token takes precedence; when one is set, the user name and password are written
            // empty, and otherwise the token, so a stale value is cleared.
            if (!string.IsNullOrWhiteSpace(s.ControlMApiToken))
            {
                controlm["ApiToken"] = s.ControlMApiToken;
                controlm["Username"] = "";
                controlm["Password"] = "";
            }
            else
            {
                controlm["ApiToken"] = "";
                controlm["Username"] = s.ControlMUsername;
                controlm["Password"] = s.ControlMPassword;
            }
            node["Connector"]!["ControlM"] = controlm;
        }

        if (!string.IsNullOrWhiteSpace(s.SkybotBaseUrl))
        {
            node["Connector"]!["Skybot"] = new JsonObject
            {
                ["BaseUrl"] = s.SkybotBaseUrl,
                ["ApiToken"] = s.SkybotApiToken,
                ["AllowSelfSignedCertificate"] = s.SkybotAllowSelfSigned,
            };
        }

        if (!string.IsNullOrWhiteSpace(s.GrafanaBaseUrl))
        {
            node["Connector"]!["Grafana"] = new JsonObject
            {
                ["BaseUrl"] = s.GrafanaBaseUrl.TrimEnd('/'),
                ["ApiToken"] = s.GrafanaApiToken,
                ["AllowSelfSignedCertificate"] = s.GrafanaAllowSelfSigned,
            };
        }

        if (!string.IsNullOrWhiteSpace(s.GoAnywhereBaseUrl))
        {
            // Exactly one credential kind is kept; the other fields are written as empty strings
            // so a stale value is cleared.
            var useKey = !string.IsNullOrWhiteSpace(s.GoAnywhereApiKey);
            node["Connector"]!["GoAnywhere"] = new JsonObject
            {
                ["BaseUrl"] = s.GoAnywhereBaseUrl,
                ["ApiKey"] = useKey ? s.GoAnywhereApiKey : "",
                ["Username"] = useKey ? "" : s.GoAnywhereUsername,
                ["Password"] = useKey ? "" : s.GoAnywherePassword,
                ["Domain"] = string.IsNullOrWhiteSpace(s.GoAnywhereDomain) ? "Default" : s.GoAnywhereDomain,
                ["AllowSelfSignedCertificate"] = s.GoAnywhereAllowSelfSigned,
            };
        }

        if (!string.IsNullOrWhiteSpace(s.TidalBaseUrl))
        {
            // With a token set, user name and password are blanked, matching the tester's rule
            // that a token alone suffices.
            var useToken = !string.IsNullOrWhiteSpace(s.TidalToken);
            node["Connector"]!["Tidal"] = new JsonObject
            {
                ["BaseUrl"] = s.TidalBaseUrl,
                ["Token"] = useToken ? s.TidalToken : "",
                ["Username"] = useToken ? "" : s.TidalUsername,
                ["Password"] = useToken ? "" : s.TidalPassword,
                ["AllowSelfSignedCertificate"] = s.TidalAllowSelfSigned,
            };
        }

        // Keep every section the wizard does not own, and every key it does not write.
        foreach (var (name, value) in PreservedSections(path))
            node["Connector"]![name] = value;
        KeepUnwrittenKeys(node.AsObject(), path);

        // The file is restricted before the secrets go into it, so a newly created one is never
        // readable with inherited permissions; a restriction that fails stops the save.
        if (!File.Exists(path)) File.WriteAllText(path, "{}");
        TightenAcl(path);
        // Overwrites the file in place, which keeps the permissions just set.
        File.WriteAllText(path, node.ToJsonString(new JsonSerializerOptions { WriteIndented = true }));
    }

    /// <summary>
    /// The file's top-level keys besides Connector, and the keys of the written sections that the
    /// wizard does not write, carried into <paramref name="root"/>. Names match ignoring case.
    /// </summary>
    private static void KeepUnwrittenKeys(JsonObject root, string path)
    {
        JsonObject? old = null;
        try
        {
            if (File.Exists(path))
                old = JsonNode.Parse(File.ReadAllText(path)) as JsonObject;
        }
        catch { }
        if (old == null) return;
        var connector = root["Connector"]!.AsObject();
        foreach (var (name, value) in old)
        {
            if (!name.Equals("Connector", StringComparison.OrdinalIgnoreCase))
                root[name] = value?.DeepClone();
            else if (value is JsonObject oldConnector)
                foreach (var (section, keys) in oldConnector)
                    if (connector.FirstOrDefault(p => p.Key.Equals(section, StringComparison.OrdinalIgnoreCase)).Value
                            is JsonObject written && keys is JsonObject oldKeys)
                        foreach (var (key, keyValue) in oldKeys)
                            if (!written.Any(p => p.Key.Equals(key, StringComparison.OrdinalIgnoreCase)))
                                written[key] = keyValue?.DeepClone();
        }
    }

    /// <summary>Connector.* sections other than Cloud / Solsanex / ControlM / Skybot / GoAnywhere / Tidal / Grafana.</summary>
    private static IEnumerable<(string Name, JsonNode Value)> PreservedSections(string path)
    {
        // Matching ignores case, so a "grafana" section is treated as owned and replaced, not kept
        // twice.
        var owned = new HashSet<string>(StringComparer.OrdinalIgnoreCase) { "Cloud", "Solsanex", "ControlM", "Skybot", "GoAnywhere", "Tidal", "Grafana" };
        JsonObject? connector = null;
        try
        {
            if (File.Exists(path))
                connector = JsonNode.Parse(File.ReadAllText(path))?["Connector"] as JsonObject;
        }
        catch { }
        // A missing or unreadable file yields nothing to keep.
        if (connector == null) yield break;
        foreach (var (name, value) in connector)
            if (!owned.Contains(name) && value != null)
                yield return (name, value.DeepClone());
    }

    /// <summary>Restrict the file to SYSTEM + Administrators — it holds passwords, tokens and the pairing token.
    /// Throws when that fails, so no secret is written into a file others can read.</summary>
    private static void TightenAcl(string path)
    {
        try
        {
            var psi = new ProcessStartInfo("icacls")
            {
                UseShellExecute = false, CreateNoWindow = true,
                RedirectStandardOutput = true, RedirectStandardError = true
            };
            psi.ArgumentList.Add(path);
            // Inherited permissions are removed and replaced, so only SYSTEM and Administrators
            // keep access.
            psi.ArgumentList.Add("/inheritance:r");
            psi.ArgumentList.Add("/grant:r");
            // Well-known SIDs, since the account names differ by the Windows language.
            psi.ArgumentList.Add("*S-1-5-18:F");
            psi.ArgumentList.Add("*S-1-5-32-544:F");
            using var p = Process.Start(psi);
            // Waits at most 5 seconds; a tool that did not finish, or failed, fails the save.
            if (p == null || !p.WaitForExit(5000) || p.ExitCode != 0)
                throw new IOException($"icacls exited with code {(p?.HasExited == true ? p.ExitCode : -1)}.");
        }
        catch (Exception ex)
        {
            throw new IOException($"Could not restrict {path} to SYSTEM and Administrators: {ex.Message}", ex);
        }
    }
}
