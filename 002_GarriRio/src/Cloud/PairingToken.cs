using System.Text;

namespace GarriRio.Cloud;

// A connector pairing token in printable characters:
// "jc1." + base64url(cloud address) + "." + a second part.
// Only the cloud address is read here, and only if it names our own cloud.
public static class PairingToken
{
    private const string Prefix = "jc1.";

    public static string? CloudUrl(string? token)
    {
        if (string.IsNullOrWhiteSpace(token))
        {
            return null;
        }

        string t = token.Trim();
        if (!t.StartsWith(Prefix, StringComparison.Ordinal))
        {
            return null;   // not one of ours
        }

        // Split on every dot, so a token with a dot in its second part gives more than three
        // pieces and is refused; parts[0] is always "jc1" here.
        string[] parts = t.Split('.');
        if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0)
        {
            return null;
        }

        string raw;
        try { raw = Encoding.UTF8.GetString(FromBase64Url(parts[1])); }
        catch { return null; }

        // Code decides what the host is, not the token. Only our own cloud, and
        // only as a root URL the connector paths will be appended to — anything
        // that isn't exactly that is refused.
        if (!Uri.TryCreate(raw, UriKind.Absolute, out Uri? u))
        {
            return null;
        }
        if (u.Scheme != Uri.UriSchemeHttps)
        {
            return null;
        }
        if (!IsOurHost(u.Host))
        {
            return null;
        }
        if (u.AbsolutePath != "/" || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
        {
            return null;
        }

        return "https://" + u.Authority;
    }

    // The hosts this software will talk to: the shared connector cloud and
    // our own API on Azure App Service.
    public static bool IsOurHost(string host)
    {
        string h = host.ToLowerInvariant();
        // The leading dot means only subdomains match, never the bare domain. Lowercasing first
        // makes the check case-insensitive.
        return h.EndsWith(".incident-cloud.example", StringComparison.Ordinal) ||
               (h.StartsWith("jimes-api", StringComparison.Ordinal) &&
                h.EndsWith(".azurewebsites.net", StringComparison.Ordinal));
    }

    private static byte[] FromBase64Url(string s)
    {
        string b = s.Replace('-', '+').Replace('_', '/');
        // Base64url drops the '=' padding, so it is restored from the length: "YQ" becomes "YQ==".
        // A remainder of 1 can never be valid base64.
        string pad = (b.Length % 4) switch
        {
            2 => "==",
            3 => "=",
            0 => "",
            _ => throw new FormatException("bad base64url"),
        };
        return Convert.FromBase64String(b + pad);
    }
}
