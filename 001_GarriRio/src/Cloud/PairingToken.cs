using System.Text;

namespace GarriRio.Cloud;

/// <summary>
/// Decodes a pairing token's payload. A token is "jc1." followed by two
/// dot-separated segments, the first of which is base64url of the cloud URL.
/// Reading it lets setup take just the token — no separate cloud URL to type.
/// </summary>
public static class PairingToken
{
    private const string Prefix = "jc1.";

    /// <summary>
    /// The cloud URL the token targets (scheme + host), or null if the token is
    /// malformed, is not a recognised "jc1" token, or does not point at one of
    /// our own hosts.
    ///
    /// Only recognised hosts are accepted: the token is the single source of the
    /// cloud URL, and the agent sends its Authorization header to that URL.
    /// Trusting arbitrary host strings out of base64 would let anyone choose where
    /// the credential is sent, so a mismatch here is treated as a syntax
    /// error to correct rather than a host to obey.
    /// </summary>
    public static string? CloudUrl(string? token)
    {
        // Null, empty and whitespace-only tokens count as malformed.
        if (string.IsNullOrWhiteSpace(token)) return null;
        var t = token.Trim();
        // The prefix match is ordinal and case-sensitive, so "JC1." is rejected.
        if (!t.StartsWith(Prefix, StringComparison.Ordinal)) return null;
        var parts = t.Split('.');
        // Exactly three parts: "jc1", the URL segment and a second segment; an empty segment is
        // rejected.
        if (parts.Length != 3 || parts[1].Length == 0 || parts[2].Length == 0) return null;
        string json;
        // Any decode failure, such as bad length or invalid characters, counts as a malformed
        // token rather than propagating.
        try { json = Encoding.UTF8.GetString(FromBase64Url(parts[1])); }
        catch { return null; }
        if (!Uri.TryCreate(json, UriKind.Absolute, out var u)) return null;
        // Plain http is refused even for a trusted host, since the bearer token would travel
        // unencrypted.
        if (u.Scheme != Uri.UriSchemeHttps || !IsOurHost(u.Host)) return null;

        // Scheme and host are the whole of it. A path, query or fragment is
        // rejected as a syntax error, the same as any other half-formed token.
        if (u.AbsolutePath != "/" || !string.IsNullOrEmpty(u.Query) || !string.IsNullOrEmpty(u.Fragment))
            return null;
        return "https://" + u.Authority; // host[:port], lowercased by the Uri parser
    }

    /// <summary>
    /// The cloud hosts this agent may be paired with.
    /// </summary>
    public static bool IsOurHost(string host)
    {
        // Hostnames are case-insensitive, so comparison is done on a lowercased copy.
        var h = host.ToLowerInvariant();
        // The suffix includes the leading dot, so "evilcloud.example" does not match.
        return h.EndsWith(".cloud.example", StringComparison.Ordinal)
            || (h.StartsWith("agent-api", StringComparison.Ordinal) && h.EndsWith(".azurewebsites.net", StringComparison.Ordinal));
    }

    // base64url: '-' '_' instead of '+' '/', and the '=' padding is usually dropped.
    private static byte[] FromBase64Url(string s)
    {
        var p = s.Replace('-', '+').Replace('_', '/');
        // Valid unpadded base64url leaves a remainder of 0, 2 or 3; remainder 1 can never decode.
        // Example: 6 characters get "==" to reach 8.
        switch (p.Length % 4)
        {
            case 2: p += "=="; break;
            case 3: p += "="; break;
            case 0: break;
            default: throw new FormatException("bad base64url");
        }
        return Convert.FromBase64String(p);
    }
}
