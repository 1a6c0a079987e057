using System.Text;
using System.Xml.Linq;

namespace GarriRio.Tidal;

/// <summary>Result of writing a log file for a Tidal job.</summary>
public sealed record TidalLogResult(bool Success, string Text, string Detail, int Length = 0, bool Truncated = false);

/// <summary>Result of enabling/disabling or editing a Tidal object.</summary>
public sealed record TidalOperationResult(bool Ok, string Message);

/// <summary>A job or job group on the Tidal server.</summary>
public sealed record TidalJob
{
    public required string Path { get; init; }
    public string Name { get; init; } = "";
    public bool IsGroup { get; init; }
    public bool Active { get; init; } = true;
}

/// <summary>One inventory pass. <c>Truncated</c> marks an incomplete listing.</summary>
public sealed record TidalInventory
{
    public IReadOnlyList<TidalJob> Jobs { get; init; } = Array.Empty<TidalJob>();
    public bool Truncated { get; init; }
}

/// <summary>The TES wire format, as functions over strings, so it can be tested off a server.</summary>
public static class TidalXml
{
    public const string AtomNs = "http://purl.org/atom/ns#";
    public const string TesNs = "http://www.tidalsoftware.com/client/tesservlet";

    /// <summary>Build an action/modify envelope. Values are escaped here, not by the caller.</summary>
    public static string Call(string method, params (string Field, string Value)[] args)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<entry xmlns=\"").Append(AtomNs).Append("\">");
        sb.Append("<tes:").Append(method).Append(" xmlns:tes=\"").Append(TesNs).Append("\">");
        foreach (var (field, value) in args)
            sb.Append("<tes:").Append(field).Append('>').Append(System.Security.SecurityElement.Escape(value)).Append("</tes:").Append(field).Append('>');
        sb.Append("</tes:").Append(method).Append('>');
        sb.Append("</entry>");
        return sb.ToString();
    }

    /// <summary>Build a getList envelope. An empty condition means the whole day.</summary>
    public static string GetList(string objectName, IEnumerable<string> columns, string? queryCondition)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        sb.Append("<atom:entry xmlns:atom=\"").Append(AtomNs).Append("\">");
        sb.Append("<atom:id>1</atom:id><atom:title>api</atom:title>");
        // objectName becomes an element name unescaped, e.g. "Job" yields <Job.getList>.
        sb.Append('<').Append(objectName).Append(".getList>");
        if (columns != null && columns.Where(c => !string.IsNullOrWhiteSpace(c)).ToList() is { Count: > 0 } cols)
            sb.Append("<selectColumns>").Append(System.Security.SecurityElement.Escape(string.Join(",", cols))).Append("</selectColumns>");
        if (!string.IsNullOrWhiteSpace(queryCondition))
            sb.Append("<queryCondition>").Append(System.Security.SecurityElement.Escape(queryCondition)).Append("</queryCondition>");
        sb.Append("</").Append(objectName).Append(".getList>");
        sb.Append("</atom:entry>");
        return sb.ToString();
    }

    /// <summary>Extract data rows, flat and keyed by field name. Namespaces are ignored.</summary>
    public static List<Dictionary<string, string>> ReadObjects(string xml, string? objectName = null)
    {
        var doc = Parse(xml);

        var failure = ReadFailure(doc);
        if (failure != null) throw new TidalApiException(failure);

        var candidates = doc.Descendants().Where(IsRecord).ToList();
        if (objectName != null)
        {
            var named = candidates.Where(e => string.Equals(e.Name.LocalName, objectName, StringComparison.OrdinalIgnoreCase)).ToList();
            // If no element matches objectName, generic detection stands and rows of any record
            // shape are returned.
            if (named.Count > 0) candidates = named; // the element we know about beats generic detection
        }
        var inside = candidates.ToHashSet();
        // Only outermost records are returned; a candidate nested inside another candidate is
        // dropped so its fields are not reported twice.
        return candidates.Where(r => !r.Ancestors().Any(inside.Contains)).Select(ToMap).ToList();
    }

    /// <summary>Read an action result: result elements carrying ok/message.</summary>
    public static TidalOperationResult ReadResult(string xml)
    {
        XDocument doc;
        try { doc = Parse(xml); }
        catch (System.Xml.XmlException) { return new TidalOperationResult(false, Snip(xml)); } // not envelope-shaped

        // Every result element, anywhere in the document.
        var results = doc.Descendants().Where(e => e.Name.LocalName.Equals("result", StringComparison.OrdinalIgnoreCase)).ToList();
        if (results.Count == 0)
        {
            var fail = ReadFailure(doc);
            // With no result element and no failure text this reports success with a null message.
            return new TidalOperationResult(fail == null, fail!);
        }

        foreach (var r in results)
        {
            var ok = Child(r, "ok");
            var message = Child(r, "message");
            // Anything other than "true" counts as refusal, including a missing ok element.
            if (!string.Equals(ok, "true", StringComparison.OrdinalIgnoreCase))
                return new TidalOperationResult(false, CleanException(message ?? TitleOf(r) ?? "Tidal refused the request."));
        }
        // All results passed, so the first one's message stands for the whole reply; it is null
        // when that result has no message child.
        return new TidalOperationResult(true, Child(results[0], "message")!);
    }

    /// <summary>
    /// TES answers failure with an exception, either where it asked for a result element,
    /// or in a title or message text of the envelope.
    /// </summary>
    internal static string? ReadFailure(XDocument doc)
    {
        // A failure is a text node in title or message beginning with "exception:"; success carries neither.
        foreach (var e in doc.Descendants())
        {
            var name = e.Name.LocalName;
            if (!name.Equals("title", StringComparison.OrdinalIgnoreCase) && !name.Equals("message", StringComparison.OrdinalIgnoreCase)) continue;
            // Only leaf elements count, so a title or message that wraps other elements is never
            // read as failure text.
            if (e.HasElements) continue;
            var text = e.Value.Trim();
            if (text.StartsWith("exception:", StringComparison.OrdinalIgnoreCase)) return CleanException(text);
        }
        // TES also returns the exception as result text beside <ok>false</ok>.
        foreach (var r in doc.Descendants().Where(e => e.Name.LocalName.Equals("result", StringComparison.OrdinalIgnoreCase)))
            if (string.Equals(Child(r, "ok"), "false", StringComparison.OrdinalIgnoreCase))
                return CleanException(Child(r, "message") ?? "Tidal refused the request.");
        return null;
    }

    public static string CleanException(string raw)
    {
        var t = raw.Trim();
        if (!t.StartsWith("exception:", StringComparison.OrdinalIgnoreCase)) return Snip(t);
        // Prefer what TES actually said over the Java chain around it.
        int cause = t.LastIndexOf("Caused by", StringComparison.Ordinal);
        if (cause >= 0) t = t[cause..];
        int reason = t.IndexOf("reason:", StringComparison.Ordinal);
        // The 7 skips the length of "reason:" itself.
        if (reason >= 0) t = t[(reason + 7)..];
        // Cut at the first thing that means the sentence is over.
        int cut = new[] { " description:", " =>", "=>" }.Select(s => t.IndexOf(s, StringComparison.Ordinal)).Where(i => i > 0).DefaultIfEmpty(t.Length).Min();
        t = t[..cut].Trim();
        // Drop wrapping class names ("java...Exception: ") until the real sentence.
        while (true)
        {
            int colon = t.IndexOf(": ", StringComparison.Ordinal);
            // A prefix is treated as a class name only when it has a dot and no space, e.g.
            // "java.lang.Exception: bad id" becomes "bad id", while "Job 5: failed" is kept.
            if (colon > 0 && !t[..colon].Contains(' ') && t[..colon].Contains('.'))
                t = t[(colon + 2)..];
            else break;
        }
        // A TES code reads TES_1056, not "TES_1056 :".
        var code = System.Text.RegularExpressions.Regex.Match(t, @"^(TES_\d+):(\S)");
        if (code.Success) t = code.Groups[1].Value + ": " + t[(code.Groups[1].Length + 1)..];
        return Snip(t);
    }

    private static readonly HashSet<string> EnvelopeNames = new(StringComparer.OrdinalIgnoreCase)
    {
        "id", "title", "source", "generator", "modified", "updated", "link", "author", "summary", "category",
    };

    private static XDocument Parse(string xml)
    {
        // DTDs are refused and no resolver is set, so replies cannot pull in external entities.
        var settings = new System.Xml.XmlReaderSettings { DtdProcessing = System.Xml.DtdProcessing.Prohibit, XmlResolver = null };
        // Leading BOM and whitespace are stripped because the XML declaration must be the first
        // thing the reader sees.
        using var reader = System.Xml.XmlReader.Create(new System.IO.StringReader(xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t')), settings);
        return XDocument.Load(reader);
    }

    private static bool IsRecord(XElement e)
    {
        if (EnvelopeNames.Contains(e.Name.LocalName) || e.Name.LocalName.Equals("result", StringComparison.OrdinalIgnoreCase)) return false;
        var kids = e.Elements().ToList();
        // A record is a flat element: it has child fields and none of them have children.
        if (kids.Count == 0 || kids.Any(k => k.HasElements)) return false;
        // Requiring an id child keeps wrapper and value elements from being read as rows.
        if (!kids.Any(k => k.Name.LocalName.Equals("id", StringComparison.OrdinalIgnoreCase))) return false;
        return !kids.All(k => EnvelopeNames.Contains(k.Name.LocalName)); // otherwise it is atom:entry itself
    }

    private static Dictionary<string, string> ToMap(XElement e)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // A repeated field name keeps its last value.
        foreach (var f in e.Elements()) map[f.Name.LocalName] = f.Value;
        return map;
    }

    private static string? Child(XElement e, string local)
        => e.Elements().FirstOrDefault(k => k.Name.LocalName.Equals(local, StringComparison.OrdinalIgnoreCase))?.Value.Trim();

    private static string? TitleOf(XElement e)
        => e.Ancestors().SelectMany(a => a.Elements()).FirstOrDefault(k => k.Name.LocalName.Equals("title", StringComparison.OrdinalIgnoreCase))?.Value.Trim();

    /// <summary>
    /// Cuts to 300 characters plus "...", so a 500-character text becomes 303 characters.
    /// </summary>
    internal static string Snip(string s) => s.Length > 300 ? s[..300] + "..." : s;
}

/// <summary>Thrown when Tidal refuses a request.</summary>
public sealed class TidalApiException(string message) : Exception(message);
