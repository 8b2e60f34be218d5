/*
 * Parses a presence document string into an Element tree by advancing one index and dispatching on
 * the markup found there: declaration, comment, CDATA, end tag, character data or start tag. Size
 * and any DOCTYPE or ENTITY are checked over the whole input before scanning starts. A stack of
 * open elements and a parallel stack of prefix-to-URI scopes grow with each start tag and shrink
 * at its end tag or self-close, so names resolve against the innermost scope. Each refusal throws
 * XmlError with a category Code.
 */
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace Garvora.Voip.Blf;

/// <summary>Restricted XML parser for presence documents. No DTD, no entity beyond the
/// predefined five, no processing instruction other than a leading XML declaration, and
/// bounded size, depth and element count. An `&` that starts no reference is kept as text;
/// character references decode to the character.</summary>
public static class SafeXml
{
    /// <summary>
    /// MaxBytes bounds the UTF-8 size, MaxDepth the elements open at once, and MaxElements all
    /// start tags in one document.
    /// </summary>
    public sealed record Limits(int MaxBytes = 65536, int MaxDepth = 16, int MaxElements = 2000);
    public static readonly Limits Default = new();
    /// <summary>
    /// Code is the refusal category: limit, dtd, malformed, entity or pi.
    /// </summary>
    public sealed class XmlError(string code, string message) : Exception(message) { public string Code { get; } = code; }

    public sealed class Element
    {
        public string Ns { get; }
        public string Name { get; }
        public IReadOnlyDictionary<string, string> Attrs { get; }
        public List<Element> Children { get; } = [];
        /// <summary>
        /// Set by Close from the text and CDATA lying directly inside the element, joined across
        /// any child elements and trimmed at both ends.
        /// </summary>
        public string Text { get; internal set; } = "";
        /// <summary>
        /// Raw qualified start-tag name, compared ordinally with the end tag's name and cleared by
        /// Close.
        /// </summary>
        internal string? QName;
        internal readonly System.Text.StringBuilder Buf = new();
        public Element(string ns, string name, IReadOnlyDictionary<string, string> attrs) { Ns = ns; Name = name; Attrs = attrs; }
        public Element? Child(string ns, string name) => Children.FirstOrDefault(c => c.Ns == ns && c.Name == name);
        public IEnumerable<Element> ChildrenOf(string ns, string name) => Children.Where(c => c.Ns == ns && c.Name == name);
    }

    private const string XmlNs = "http://www.w3.org/XML/1998/namespace";
    private static readonly Dictionary<string, string> Predef = new()
    {
        ["lt"] = "<", ["gt"] = ">", ["amp"] = "&", ["quot"] = "\"", ["apos"] = "'",
    };

    // References take the reference-name subset (NCName without the colon), which covers
    // every predefined entity and numeric reference.
    private static readonly Regex Ref = new(@"&(#x[0-9a-fA-F]+|#[0-9]+|[A-Za-z_][\w.-]*);?", RegexOptions.CultureInvariant);

    // Production [40] STag split into its constituent pieces, run one at a time with
    // \G so the scanner can never skip past an unrecognised byte.
    private static readonly Regex Tag = new(
        @"\G<([A-Za-z_][\w.:-]*)((?:\s+[A-Za-z_][\w.:-]*\s*=\s*(?:""[^""<]*""|'[^'<]*'))*)\s*(/?)>",
        RegexOptions.CultureInvariant);
    private static readonly Regex Attr = new(
        @"([A-Za-z_][\w.:-]*)\s*=\s*(?:""([^""<]*)""|'([^'<]*)')",
        RegexOptions.CultureInvariant);
    private static readonly Regex PiTarget = new(@"\G<\?([^\s?]+)", RegexOptions.CultureInvariant);
    private static readonly Regex Doctype = new("<!DOCTYPE", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
    private static readonly Regex Entity = new("<!ENTITY", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// A matched reference must end in ';'. For example, 'a &amp;lt; b &amp;#65;' gives 'a &lt; b
    /// A', '&amp;nbsp;' throws entity and '&amp;lt' throws malformed. Input without '&amp;' is
    /// returned unchanged.
    /// </summary>
    private static string Decode(string s)
    {
        if (s.IndexOf('&') < 0) return s;
        return Ref.Replace(s, m =>
        {
            var body = m.Groups[1].Value;
            if (!m.Value.EndsWith(';')) throw new XmlError("malformed", "bare & in text");
            if (body[0] == '#')
            {
                var hex = body.Length > 1 && body[1] == 'x';
                var digits = hex ? body[2..] : body[1..];
                // Eight digits keep decimal values within int range; eight hex digits such as
                // FFFFFFFF parse as a negative int and fail the range check.
                if (digits.Length > 8) throw new XmlError("malformed", "bad char ref");
                var cp = hex ? int.Parse(digits, NumberStyles.HexNumber, CultureInfo.InvariantCulture) : int.Parse(digits, CultureInfo.InvariantCulture);
                // XML Char ranges. Surrogates and controls other than tab, LF and CR are refused
                // here, before ConvertFromUtf32 could throw on them. For example, &#x1F600; yields
                // two UTF-16 chars.
                var allowed = cp == 0x9 || cp == 0xa || cp == 0xd
                    || cp is >= 0x20 and <= 0xd7ff || cp is >= 0xe000 and <= 0xffff || cp is >= 0x10000 and <= 0x10ffff;
                if (!allowed) throw new XmlError("malformed", "bad char ref");
                return char.ConvertFromUtf32(cp);
            }
            if (!Predef.TryGetValue(body, out var v)) throw new XmlError("entity", $"entity &{body}; is not allowed");
            return v;
        });
    }

    public static Element Parse(string src, Limits? limits = null)
    {
        var lim = limits ?? Default;
        // Every char takes at least one UTF-8 byte, so the length test can refuse early; the byte
        // count catches multibyte text, e.g. 40000 Cyrillic letters are 80000 bytes.
        if (src.Length > lim.MaxBytes || System.Text.Encoding.UTF8.GetByteCount(src) > lim.MaxBytes)
            throw new XmlError("limit", "too large");
        // Both searches cover the whole input case-insensitively, including comments, CDATA and
        // attribute values.
        if (Doctype.IsMatch(src)) throw new XmlError("dtd", "DOCTYPE is not allowed");
        if (Entity.IsMatch(src)) throw new XmlError("dtd", "ENTITY is not allowed");

        int i = 0, elements = 0;
        var stack = new List<Element>();
        Element? root = null;

        // Prefix -> URI; `xmlns:*` are attributes. Elements and attributes are matched by
        // namespace URI and local name, never by a raw prefix.
        var nsStack = new List<Dictionary<string, string>> { new() { ["xml"] = XmlNs } };
        (string uri, string local) Resolve(string qn, bool isAttr)
        {
            // Splits at the first colon. Unprefixed elements take the innermost default namespace;
            // unprefixed attributes get a null URI, so they are in no namespace. An unbound prefix
            // throws; xml is preset in the bottom scope, which each new scope copies.
            var colon = qn.IndexOf(':');
            var scope = nsStack[^1];
            if (colon < 0) return (isAttr ? null! : scope.GetValueOrDefault("")!, qn);
            var pfx = qn[..colon];
            if (!scope.TryGetValue(pfx, out var uri)) throw new XmlError("malformed", $"unbound prefix {pfx}");
            return (uri, qn[(colon + 1)..]);
        }

        while (i < src.Length)
        {
            // Order matters: '<?', '<!--' and '<![CDATA[' must be tested before the general '<!'
            // refusal below.
            if (string.CompareOrdinal(src, i, "<?", 0, 2) == 0)
            {
                var end = src.IndexOf("?>", i, StringComparison.Ordinal);
                if (end < 0) throw new XmlError("malformed", "unterminated PI");
                var t = PiTarget.Match(src, i);
                if (!t.Success) throw new XmlError("malformed", "bad PI");
                var name = t.Groups[1].Value;
                // Only an XML declaration passes, and only before the root with nothing but
                // whitespace ahead of it, which also refuses a second declaration; its content up
                // to '?>' is skipped.
                if (!name.Equals("xml", StringComparison.OrdinalIgnoreCase) || root != null
                    || !string.IsNullOrWhiteSpace(src[..i]))
                    throw new XmlError("pi", $"processing instruction {name}");
                i = end + 2;
            }
            else if (string.CompareOrdinal(src, i, "<!--", 0, 4) == 0)
            {
                var end = src.IndexOf("-->", i, StringComparison.Ordinal);
                if (end < 0) throw new XmlError("malformed", "unterminated comment");
                i = end + 3;
            }
            else if (string.CompareOrdinal(src, i, "<![CDATA[", 0, 9) == 0)
            {
                var end = src.IndexOf("]]>", i, StringComparison.Ordinal);
                // CDATA is refused outside an element; inside one, its content is appended raw,
                // without reference decoding.
                if (end < 0 || stack.Count == 0) throw new XmlError("malformed", "bad CDATA");
                stack[^1].Buf.Append(src, i + 9, end - i - 9);
                i = end + 3;
            }
            else if (string.CompareOrdinal(src, i, "<!", 0, 2) == 0) throw new XmlError("dtd", "markup declaration is not allowed");
            else if (string.CompareOrdinal(src, i, "</", 0, 2) == 0)
            {
                var gt = src.IndexOf('>', i);
                if (gt < 0) throw new XmlError("malformed", "unterminated end tag");
                // The trimmed name must equal the open element's raw name, so the same prefix is
                // required: <a:x> is closed by '</a:x >' but not by '</x>'.
                var qn = src[(i + 2)..gt].Trim();
                if (stack.Count == 0 || stack[^1].QName != qn) throw new XmlError("malformed", $"mismatched </{qn}>");
                var closed = stack[^1]; stack.RemoveAt(stack.Count - 1);
                // Keeps nsStack exactly one entry longer than stack between tags.
                nsStack.RemoveAt(nsStack.Count - 1);
                Close(closed);
                i = gt + 1;
            }
            else
            {
                // Text runs to the next '<'. Inside an element it is decoded and appended;
                // outside, whitespace is dropped and anything else is refused.
                if (src[i] != '<') { // character data
                    var next = src.IndexOf('<', i); if (next < 0) next = src.Length;
                    var data = src[i..next];
                    if (stack.Count > 0) stack[^1].Buf.Append(Decode(data));
                    else if (!string.IsNullOrWhiteSpace(data)) throw new XmlError("malformed", "text outside root");
                    i = next; continue;
                }
                var m = Tag.Match(src, i);
                if (!m.Success) throw new XmlError("malformed", $"bad tag at {i}");
                if (root != null && stack.Count == 0) throw new XmlError("malformed", "content after root");
                // Counted before the depth test, so a refused deep tag still counts. With MaxDepth
                // 16, the 17th nested open tag fails because the stack already holds 16.
                if (++elements > lim.MaxElements) throw new XmlError("limit", "too many elements");
                if (stack.Count + 1 > lim.MaxDepth) throw new XmlError("limit", "too deep");
                var attrs = new List<KeyValuePair<string, string>>();
                foreach (Match am in Attr.Matches(m.Groups[2].Value))
                {
                    var an = am.Groups[1].Value;
                    if (attrs.Any(x => x.Key == an)) throw new XmlError("malformed", $"duplicate attribute {an}");
                    attrs.Add(new(an, Decode(am.Groups[2].Success ? am.Groups[2].Value : am.Groups[3].Value)));
                }
                // Copy-on-descend so a scope write lands on the image the attribute pass
                // already resolved against.
                var scope = new Dictionary<string, string>(nsStack[^1]);
                // xmlns sets the default namespace and xmlns:p binds p, using the decoded value,
                // in this element's copied scope only.
                foreach (var (n, rawV) in attrs)
                {
                    if (n == "xmlns") scope[""] = rawV;
                    else if (n.StartsWith("xmlns:", StringComparison.Ordinal)) scope[n[6..]] = rawV;
                }
                // Pushed before the element's own name resolves, so <p:a xmlns:p='urn:x'> can
                // declare its own prefix.
                nsStack.Add(scope);
                var (ns, name) = Resolve(m.Groups[1].Value, false);
                var resolved = new Dictionary<string, string>();
                foreach (var (n, v) in attrs)
                {
                    if (n == "xmlns" || n.StartsWith("xmlns:", StringComparison.Ordinal)) continue;
                    var (attrNs, local) = Resolve(n, true);
                    // Prefixed attributes are keyed as the URI in braces followed by the local
                    // name, so xml:lang uses XmlNs; unprefixed attributes keep their bare name.
                    resolved[attrNs != null ? "{" + attrNs + "}" + local : local] = v;
                }
                var el = new Element(ns, name, resolved) { QName = m.Groups[1].Value };
                if (stack.Count > 0) stack[^1].Children.Add(el); else root = el;
                i = m.Index + m.Length;
                // A self-closing tag pops its scope and closes at once without joining the stack.
                if (m.Groups[3].Value == "/") { nsStack.RemoveAt(nsStack.Count - 1); Close(el); } else stack.Add(el);
            }
        }
        // Refuses elements still open at the end, and input holding no element, such as only
        // comments.
        if (stack.Count > 0 || root == null) throw new XmlError("malformed", "unclosed element or empty document");
        return root;
    }

    /// <summary>
    /// Moves the trimmed buffer into Text, empties the buffer and drops QName, which is needed only
    /// while the element is open.
    /// </summary>
    private static void Close(Element e)
    {
        e.QName = null;
        e.Text = e.Buf.ToString().Trim();
        e.Buf.Clear();
    }
}
