/*
 * Models a SIP message as either a request (method and URI) or a response (status code and
 * reason), plus an ordered list of name/value header pairs and a raw byte body. Header names pass
 * through Canonical on every add, lookup and removal, so compact one-letter forms and case
 * variants map to one spelling. Parse splits the head into lines, unfolds continuation lines, and
 * then reads the start line and the headers. Encode reverses this and writes a Content-Length
 * computed from the body. The comma-list splitter and the ;param reader serve CSeq, the tag
 * properties and TopViaBranch.
 */
using System.Text;

namespace Garvora.Voip;

/// <summary>
/// Сообщение RFC 3261: стартовая строка, заголовки, тело. Значения заголовков и тело хранятся как есть.
/// </summary>
public sealed class SipMessage
{
    public string? Method { get; }            // null → ответ
    public string? RequestUri { get; }
    public int StatusCode { get; }
    public string? Reason { get; }

    /// <summary>
    /// Insertion order is kept and repeated names are allowed. Add, Set and Parse store the
    /// canonical name, so lookups find entries whether they were added by compact or full name.
    /// </summary>
    public List<(string Name, string Value)> Headers { get; } = new();

    public byte[] Body { get; set; } = Array.Empty<byte>();

    private SipMessage(string? method, string? uri, int code, string? reason)
    {
        Method = method;
        RequestUri = uri;
        StatusCode = code;
        Reason = reason;
    }

    /// <summary>
    /// A request gets status code 0 and no reason. A response gets no method or URI, and IsRequest
    /// relies on that.
    /// </summary>
    public static SipMessage Request(string method, string uri) => new(method, uri, 0, null);
    public static SipMessage Response(int code, string reason) => new(null, null, code, reason);

    public bool IsRequest => Method != null;

    /// <summary>Первое значение заголовка по любому имени или компактной букве.</summary>
    public string? Header(string name)
    {
        string canon = Canonical(name);
        foreach ((string n, string v) in Headers)
        {
            // The canonical name is compared without regard to case, so "i", "call-id" and
            // "Call-ID" all find a stored "Call-ID".
            if (n.Equals(canon, StringComparison.OrdinalIgnoreCase))
            {
                return v;
            }
        }

        return null;
    }

    /// <summary>Все значения: и несколько строк одного заголовка, и запятая внутри одной.</summary>
    public List<string> HeaderAll(string name)
    {
        string canon = Canonical(name);
        List<string> result = new();
        foreach ((string n, string v) in Headers)
        {
            if (n.Equals(canon, StringComparison.OrdinalIgnoreCase))
            {
                // Each matching line is split only for headers in CommaListHeaders. For example,
                // two Via lines where the first is "a, b" give three values, topmost first.
                result.AddRange(SplitCommaList(n, v));
            }
        }

        return result;
    }

    public SipMessage Add(string name, string value) { Headers.Add((Canonical(name), value)); return this; }

    public SipMessage Set(string name, string value)
    {
        // Every existing instance is removed and one entry is appended at the end, so the header's
        // position in Encode output may change.
        Remove(name);
        Headers.Add((Canonical(name), value));
        return this;
    }

    public void Remove(string name)
    {
        string canon = Canonical(name);
        Headers.RemoveAll(h => h.Name.Equals(canon, StringComparison.OrdinalIgnoreCase));
    }

    public SipMessage SetBody(string? contentType, string? text)
    {
        // Null or empty text gives an empty body with no Content-Type, even when contentType is
        // given.
        Remove("Content-Type");
        Body = Encoding.UTF8.GetBytes(text ?? "");
        if (contentType != null && Body.Length > 0)
        {
            Add("Content-Type", contentType);
        }

        return this;
    }

    public string BodyText => Encoding.UTF8.GetString(Body);
    public string CallId => Header("Call-ID") ?? "";
    public (int Number, string Method) CSeq
    {
        get
        {
            // "101 INVITE" gives (101, "INVITE"). A missing header gives (0, ""), and a
            // non-numeric number gives 0 while the method is still read.
            string? value = Header("CSeq")?.Trim();
            if (string.IsNullOrEmpty(value))
            {
                return (0, "");
            }

            string[] parts = value.Split([' ', '\t'], 2, StringSplitOptions.RemoveEmptyEntries);
            return (parts.Length > 0 && int.TryParse(parts[0], out int n) ? n : 0,
                    parts.Length > 1 ? parts[1].Trim() : "");
        }
    }

    public string? FromTag
    {
        get
        {
            string? v = Header("From");
            // The result is null when From is absent or has no tag parameter, and "" for a bare
            // ";tag".
            return v == null ? null : NameAddr.Parse(v).Param("tag");
        }
    }

    public string? ToTag
    {
        get
        {
            string? v = Header("To");
            return v == null ? null : NameAddr.Parse(v).Param("tag");
        }
    }

    /// <summary>
    /// The first comma-split Via value is the topmost hop, and its branch parameter is returned.
    /// The result is null when there is no Via.
    /// </summary>
    public string? TopViaBranch => HeaderAll("Via").FirstOrDefault() is { } v ? ParamOf(v, "branch") : null;

    // ---------- сериализация ----------

    public byte[] Encode()
    {
        StringBuilder sb = new();
        if (Method != null)
        {
            sb.Append(Method).Append(' ').Append(RequestUri ?? "").Append(" SIP/2.0\r\n");
        }
        else
        {
            sb.Append("SIP/2.0 ").Append(StatusCode).Append(' ').Append(Reason ?? "").Append("\r\n");
        }

        foreach ((string name, string value) in Headers)
        {
            if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase))
            {
                continue;  // считается заново
            }

            sb.Append(name).Append(": ").Append(value).Append("\r\n");
        }

        // Content-Length always comes last, as the body's byte count, followed by the blank line
        // that ends the head.
        sb.Append("Content-Length: ").Append(Body.Length).Append("\r\n\r\n");
        // Only the head is UTF-8 encoded; the body bytes are appended unchanged.
        byte[] head = Encoding.UTF8.GetBytes(sb.ToString());
        byte[] all = new byte[head.Length + Body.Length];
        head.CopyTo(all, 0);
        Body.CopyTo(all, head.Length);
        return all;
    }

    public override string ToString() => Encoding.UTF8.GetString(Encode());
    /// <summary>
    /// For a response the CSeq method is shown in parentheses, e.g. "200 OK (INVITE)".
    /// </summary>
    public string StartLine => Method == null ? $"{StatusCode} {Reason} ({CSeq.Method})" : Method + " " + RequestUri;

    // ---------- разбор ----------

    /// <summary>Каноническое имя заголовка: компактная форма RFC 3261 §7.3.3 → полное имя, известные имена — в стандартном написании.</summary>
    public static string Canonical(string name)
    {
        // Only one-character names consult Compact. "m" becomes "Contact", " CALL-ID " becomes
        // "Call-ID", and an unknown "X-Foo" stays as trimmed.
        string short_name = name.Trim();
        return short_name.Length == 1 && Compact.TryGetValue(short_name, out string? full)
            ? full
            : Known.GetValueOrDefault(short_name, short_name);
    }

    /// <summary>Компактные формы имён заголовков.</summary>
    private static readonly Dictionary<string, string> Compact = new(StringComparer.OrdinalIgnoreCase)
    {
        ["v"] = "Via",
        ["f"] = "From",
        ["t"] = "To",
        ["i"] = "Call-ID",
        ["m"] = "Contact",
        ["l"] = "Content-Length",
        ["c"] = "Content-Type",
        ["k"] = "Supported",
        ["r"] = "Refer-To",
        ["b"] = "Referred-By",
        ["o"] = "Event",
        ["u"] = "Allow-Events",
        ["e"] = "Content-Encoding",
        ["s"] = "Subject",
    };

    private static readonly Dictionary<string, string> Known = new[]
    {
        "Via", "From", "To", "Call-ID", "CSeq", "Contact", "Content-Length", "Content-Type",
        "Max-Forwards", "Route", "Record-Route", "Expires", "WWW-Authenticate",
        "Proxy-Authenticate", "Authorization", "Proxy-Authorization", "Allow", "Supported",
        "Require", "User-Agent", "Refer-To", "Referred-By", "Event", "Subscription-State",
        "Replaces", "P-Asserted-Identity", "Remote-Party-ID", "Min-Expires", "Session-Expires",
    }.ToDictionary(n => n, n => n, StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// The entries are lowercase, but the comparer ignores case, so "Via" and "VIA" both match.
    /// </summary>
    private static readonly HashSet<string> CommaListHeaders = new(StringComparer.OrdinalIgnoreCase)
    {
        "via", "route", "record-route", "contact", "allow", "supported", "require",
    };

    /// <summary>Запятая внутри <c>&lt;…&gt;</c> или кавычек не разделитель.</summary>
    public static List<string> SplitCommaList(string name, string value)
    {
        // Other headers return their whole value as a single item, commas included.
        if (!CommaListHeaders.Contains(name))
        {
            return [value];
        }

        List<string> parts = new();
        // A quote toggles quoting, and angle brackets only count outside quotes. So "\"Doe, J\"
        // <sip:a@b>, <sip:c@d>" splits into two parts.
        bool angle = false, quoted = false;
        StringBuilder cur = new();
        foreach (char c in value)
        {
            switch (c)
            {
                case '"':
                    quoted = !quoted;
                    cur.Append(c);
                    break;
                case '<':
                    if (!quoted)
                    {
                        angle = true;
                    }

                    cur.Append(c);
                    break;
                case '>':
                    if (!quoted)
                    {
                        angle = false;
                    }

                    cur.Append(c);
                    break;
                case ',' when !quoted && !angle:
                    parts.Add(cur.ToString().Trim());
                    cur.Clear();
                    break;
                default:
                    cur.Append(c);
                    break;
            }
        }

        parts.Add(cur.ToString().Trim());
        // Empty segments, e.g. from "a,,b" or a trailing comma, are dropped.
        return parts.Where(s => s.Length > 0).ToList();
    }

    /// <summary>Значение параметра заголовка (<c>;tag=</c>, <c>;branch=</c>); сравнение имён без регистра.</summary>
    public static string? ParamOf(string value, string name)
    {
        // Skip(1) drops the text before the first ';'. In "SIP/2.0/UDP h;branch=x1", asking for
        // branch gives "x1", a parameter with no '=' gives "", and an absent one gives null.
        foreach (string part in value.Split(';').Skip(1))
        {
            string[] kv = part.Split('=', 2);
            if (kv[0].Trim().Equals(name, StringComparison.OrdinalIgnoreCase))
            {
                return kv.Length > 1 ? kv[1].Trim().Trim('"') : "";
            }
        }

        return null;
    }

    public static SipMessage Parse(string head, byte[] body)
    {
        string[] lines = head.Split("\r\n");
        // When no CRLF is present, the head is split on bare LF instead.
        if (lines.Length == 1)
        {
            lines = head.Split('\n');   // на случай сообщений без CR
        }

        List<string> unfolded = Unfold(lines);
        // Unfolding runs first so that a folded start line is still seen whole.
        if (unfolded.Count == 0 || unfolded[0].Length == 0)
        {
            throw new FormatException("пустое сообщение");
        }

        string startLine = unfolded[0];
        SipMessage msg;
        if (startLine.StartsWith("SIP/2.0 ", StringComparison.Ordinal))
        {
            // The line is split into at most three parts so the reason keeps its spaces: "SIP/2.0
            // 486 Busy Here" gives 486 and "Busy Here".
            string[] kk = startLine.Split(' ', 3);
            if (kk.Length < 2 || !int.TryParse(kk[1], out int code))
            {
                throw new FormatException("неверная строка ответа: " + startLine);
            }

            msg = Response(code, kk.Length > 2 ? kk[2] : "");
        }
        else
        {
            string[] kk = startLine.Split(' ');
            // A request needs exactly three space-separated tokens and an exact "SIP/2.0" version.
            if (kk.Length != 3 || kk[2] != "SIP/2.0")
            {
                throw new FormatException("неверная стартовая строка: " + startLine);
            }

            msg = Request(kk[0], kk[1]);
        }

        foreach (string line in unfolded.Skip(1))
        {
            if (line.Length == 0)
            {
                continue;
            }

            int colon = line.IndexOf(':');
            // Lines with no colon, or starting with one, are skipped without error. The name is
            // canonicalized and the value trimmed.
            if (colon <= 0)
            {
                continue;
            }

            msg.Headers.Add((Canonical(line[..colon]), line[(colon + 1)..].Trim()));
        }

        // The body is stored as given and is not checked against Content-Length.
        msg.Body = body;
        return msg;
    }

    public static SipMessage Parse(string text)
    {
        // The body starts after the first blank line, with CRLF tried before LF. Text with no
        // blank line becomes a head with an empty body.
        int split = text.IndexOf("\r\n\r\n", StringComparison.Ordinal);
        if (split >= 0)
        {
            return Parse(text[..split], Encoding.UTF8.GetBytes(text[(split + 4)..]));
        }

        split = text.IndexOf("\n\n", StringComparison.Ordinal);
        return split >= 0
            ? Parse(text[..split], Encoding.UTF8.GetBytes(text[(split + 2)..]))
            : Parse(text, []);
    }

    private static List<string> Unfold(string[] lines)
    {
        List<string> result = new();
        foreach (string l in lines)
        {
            // A line starting with a space or tab is joined to the previous line with one space.
            // If there is no previous line, it is kept as its own line.
            if ((l.StartsWith(' ') || l.StartsWith('\t')) && result.Count > 0)
            {
                result[^1] += " " + l.Trim();
            }
            else
            {
                result.Add(l);
            }
        }

        return result;
    }
}
