using System.IO;
using System.Security;
using System.Text;
using System.Xml;
using System.Xml.Linq;

namespace GarriRio.Tidal;

/// <summary>
/// Pure builders/readers for the two TIDAL XML shapes: requests are an Atom
/// entry around ONE element; responses are an Atom entry whose body holds the
/// object named after the request (<c>&lt;User.getList&gt;</c> …), records
/// flattened to <c>&lt;Id&gt;</c>-bearing elements, or a
/// <c>&lt;apiresult&gt;</c> for API calls. No I/O.
/// </summary>
public static class TidalXml
{
    public const string AtomNs = "http://purl.org/atom/ns#";
    public const string TesNs = "http://www.tidalsoftware.com/client/tesservlet";

    /// <summary>
    /// Wraps a single <c>tes:</c> method element with its named arguments
    /// in an Atom entry.
    /// </summary>
    public static string Call(string method,
        params (string Name, string Value)[] args)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\"?>");
        sb.Append("<entry xmlns=\"").Append(AtomNs).Append("\">");
        sb.Append("<tes:").Append(method)
          .Append(" xmlns:tes=\"").Append(TesNs).Append("\">");
        foreach (var (name, value) in args)
        {
            // Argument values are escaped but names are not, so callers must pass names that are
            // valid XML element names.
            sb.Append("<tes:").Append(name).Append('>')
              .Append(SecurityElement.Escape(value)).Append("</tes:").Append(name).Append('>');
        }
        sb.Append("</tes:").Append(method).Append('>');
        sb.Append("</entry>");
        return sb.ToString();
    }

    /// <summary>
    /// The object-query request: <c>&lt;Object.getList&gt;</c> with an
    /// optional <c>&lt;selectColumns&gt;</c> and <c>&lt;queryCondition&gt;</c>.
    /// </summary>
    public static string GetList(string objectName, IEnumerable<string>? columns,
        string? queryCondition)
    {
        var sb = new StringBuilder();
        sb.Append("<?xml version=\"1.0\" encoding=\"UTF-8\" standalone=\"yes\"?>");
        sb.Append("<atom:entry xmlns:atom=\"").Append(AtomNs).Append("\">");
        sb.Append("<atom:id>1</atom:id><atom:title>api</atom:title>");
        // The object name becomes the element name unescaped, so it must be a valid XML name.
        sb.Append('<').Append(objectName).Append(".getList>");
        // Blank column names are dropped; with none left the <selectColumns> element is omitted
        // entirely.
        var cols = columns?.Where(c => !string.IsNullOrWhiteSpace(c)).ToList();
        if (cols is { Count: > 0 })
            sb.Append("<selectColumns>")
              .Append(SecurityElement.Escape(string.Join(",", cols))).Append("</selectColumns>");
        if (!string.IsNullOrWhiteSpace(queryCondition))
            sb.Append("<queryCondition>")
              .Append(SecurityElement.Escape(queryCondition)).Append("</queryCondition>");
        sb.Append("</").Append(objectName).Append(".getList>");
        sb.Append("</atom:entry>");
        return sb.ToString();
    }

    /// <summary>
    /// A read response → one dictionary of element text per record. A
    /// <c>title</c>/<c>message</c> <c>exception:</c> (or a failing result)
    /// throws <see cref="TidalApiException"/> with the cleaned chain.
    /// When <paramref name="objectName"/> is given and some records carry
    /// that element name, records of any OTHER element type are ignored.
    /// </summary>
    public static List<Dictionary<string, string>> ReadObjects(string xml,
        string? objectName = null)
    {
        var doc = Parse(xml);
        var failure = ReadFailure(doc);
        if (failure is not null) throw new TidalApiException(failure);
        // Record elements are flat, non-envelope elements with an <id> child.
        var records = doc.Descendants().Where(IsRecord).ToList();
        if (objectName is not null)
        {
            var same = records.Where(e => string.Equals(
                e.Name.LocalName, objectName, StringComparison.OrdinalIgnoreCase)).ToList();
            // Falls back to all records when none match the requested name, so a reply using a
            // different element name still yields data.
            if (same.Count > 0) records = same;
        }
        // When a record element contains ANOTHER record, keep only the
        // innermost — reading the outer would blend two objects.
        var innermost = records.ToHashSet();
        // A record is dropped when any of its ancestors is also a record, so only the innermost of
        // nested records is returned.
        return records.Where(r => !r.Ancestors().Any(innermost.Contains))
                      .Select(ToMap).ToList();
    }

    /// <summary>A write response → ok/message (<c>&lt;result&gt;</c>
    /// {message, ok}, or an <c>&lt;apiresult&gt;</c>).</summary>
    public static TidalOperationResult ReadResult(string xml)
    {
        XDocument doc;
        // A reply that is not well-formed XML is reported as a failure carrying the start of the
        // raw text.
        try { doc = Parse(xml); } catch (XmlException) { return new(false, Snip(xml)); }
        // Write replies carry one or more <result> elements ({message, ok}),
        // checked in document order.
        var results = doc.Descendants().Where(
            e => e.Name.LocalName.Equals("result", StringComparison.OrdinalIgnoreCase)).ToList();
        // Without any <result>, success depends only on whether an exception title or message is
        // present.
        if (results.Count == 0)
        {
            var failure = ReadFailure(doc);
            return new(failure is null, failure);
        }
        foreach (var r in results)
        {
            var ok = Child(r, "ok");
            var msg = Child(r, "message");
            // Any value other than "true", including a missing <ok>, counts as a failure, and the
            // first failing result is returned.
            if (!string.Equals(ok, "true", StringComparison.OrdinalIgnoreCase))
                return new(false, CleanException(msg ?? TitleOf(r) ?? "Tidal refused the request."));
        }
        // On success the message comes from the first result, even when later results also carried
        // messages.
        return new(true, Child(results[0], "message"));
    }

    /// <summary>title/message <c>exception:</c>, or a failing
    /// <c>&lt;result&gt;</c> → cleaned message.</summary>
    internal static string? ReadFailure(XDocument doc)
    {
        foreach (var e in doc.Descendants())
        {
            var name = e.Name.LocalName;
            // An entry's title is normally just a name, not a failure —
            // only a leaf whose text starts with exception: is a failure.
            if ((name.Equals("title", StringComparison.OrdinalIgnoreCase)
                 || name.Equals("message", StringComparison.OrdinalIgnoreCase))
                && !e.HasElements)
            {
                var text = e.Value.Trim();
                // Only text beginning with "exception:" is a failure; an ordinary entry title is a
                // name and is ignored.
                if (text.StartsWith("exception:", StringComparison.OrdinalIgnoreCase))
                    return CleanException(text);
            }
        }
        // <result> entries can be nested: FIRST failing result decides.
        foreach (var r in doc.Descendants().Where(
                     e => e.Name.LocalName.Equals("result", StringComparison.OrdinalIgnoreCase)))
        {
            // Here only an explicit "false" counts as failing; a result with no <ok> is not
            // treated as a failure.
            if (string.Equals(Child(r, "ok"), "false", StringComparison.OrdinalIgnoreCase))
                return CleanException(Child(r, "message") ?? "Tidal refused the request.");
        }
        return null;
    }

    /// <summary>
    /// Core-Java exception text → the specific reason operators need:
    /// causal chain up front, everything from the stack trace on dropped.
    /// </summary>
    public static string CleanException(string raw)
    {
        var t = raw.Trim();
        if (!t.StartsWith("exception:", StringComparison.OrdinalIgnoreCase))
            return Snip(t);
        // Jump to the DEEPEST cause, strip package names, cut the trace.
        var cause = t.LastIndexOf("Caused by", StringComparison.Ordinal);
        // The last "Caused by" is the deepest cause in a Java chain, so everything before it is
        // discarded.
        if (cause >= 0) t = t[cause..];
        var reason = t.IndexOf("reason:", StringComparison.Ordinal);
        // Skips the seven characters of "reason:" so only the text after that label is kept, e.g.
        // "reason: bad key" becomes " bad key" before trimming.
        if (reason >= 0) t = t[(reason + 7)..];
        // Only matches past position 0 count, so a marker at the very start never empties the
        // text; with no marker the whole string is kept.
        var cut = new[] { " description:", " =>", "=>" }
            .Select(s => t.IndexOf(s, StringComparison.Ordinal))
            .Where(i => i > 0).DefaultIfEmpty(t.Length).Min();
        t = t[..cut].Trim();
        while (true) // drop leading "a.b.C: " class prefixes, keep the message
        {
            var colon = t.IndexOf(": ", StringComparison.Ordinal);
            // Stops once the part before ": " has a space or no dot, so a plain message like
            // "Login failed: bad key" keeps its prefix while "com.x.FooException: bad key" loses
            // it.
            if (colon <= 0 || t[..colon].Contains(' ') || !t[..colon].Contains('.')) break;
            t = t[(colon + 2)..];
        }
        // Tidal's own coded errors ("TES_204:Verification key invalid") read
        // as "TES_204: Verification key invalid".
        var coded = System.Text.RegularExpressions.Regex
            .Match(t, @"^(TES_\d+):(\S)");
        if (coded.Success)
            t = $"{coded.Groups[1].Value}: {t[(coded.Groups[1].Length + 1)..]}";
        return Snip(t);
    }

    private static XDocument Parse(string xml)
    {
        // Strip a BOM/leading whitespace defensively.
        var settings = new XmlReaderSettings
        {
            DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null
        };
        using var reader = XmlReader.Create(
            new StringReader(xml.TrimStart('\uFEFF', ' ', '\r', '\n', '\t')), settings);
        return XDocument.Load(reader);
    }

    /// <summary>Atom envelope element names — never record elements.</summary>
    private static readonly HashSet<string> EnvelopeNames = new(
        ["id", "title", "source", "generator", "modified", "updated",
         "link", "author", "summary", "category"], StringComparer.OrdinalIgnoreCase);

    private static bool IsRecord(XElement e)
    {
        // Envelope elements and <result> are excluded first so an Atom <id> or a write result is
        // never read as a record.
        if (EnvelopeNames.Contains(e.Name.LocalName) || e.Name.LocalName.Equals(
                "result", StringComparison.OrdinalIgnoreCase)) return false;
        var kids = e.Elements().ToList();
        // Record elements are FLAT (Id+fields); elements with nested
        // children only wrap the real record.
        if (kids.Count == 0 || kids.Any(k => k.HasElements)) return false;
        // Record elements carry an <id> child (any case) and at least one
        // non-envelope field.
        return kids.Any(k => k.Name.LocalName.Equals("id", StringComparison.OrdinalIgnoreCase))
               && !kids.All(k => EnvelopeNames.Contains(k.Name.LocalName));
    }

    private static Dictionary<string, string> ToMap(XElement e)
    {
        var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        foreach (var k in e.Elements())
            map[k.Name.LocalName] = k.Value;
        return map;
    }

    private static string? Child(XElement e, string local) =>
        e.Elements().FirstOrDefault(k =>
            k.Name.LocalName.Equals(local, StringComparison.OrdinalIgnoreCase))?.Value.Trim();

    private static string? TitleOf(XElement e) =>
        e.Ancestors().SelectMany(a => a.Elements()).FirstOrDefault(k =>
            k.Name.LocalName.Equals("title", StringComparison.OrdinalIgnoreCase))?.Value.Trim();

    /// <summary>
    /// Output is capped at 300 characters plus "...", e.g. a 500-character message becomes 303
    /// characters.
    /// </summary>
    internal static string Snip(string s) => s.Length > 300 ? s[..300] + "..." : s;
}

/// <summary>A TIDAL API/exception failure, already cleaned for operators.</summary>
public sealed class TidalApiException(string message) : Exception(message);
