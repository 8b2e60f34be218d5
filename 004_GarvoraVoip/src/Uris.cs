/*
 * Parses and formats name-addr values: an optional quoted display name, a URI, usually in angle
 * brackets, and ;key=value parameters. Parameters are kept as an ordered list, and the tag helpers
 * return modified copies through record "with". SipUri cuts user and host parts out of URI strings
 * by index searches rather than a full grammar. It also percent-encodes header text and brackets
 * IPv6 literals.
 */
using System.Text;

namespace Garvora.Voip;

/// <summary>
/// Параметризованный адрес вида <c>"Display" &lt;uri&gt;;tag=x</c> — из From/To/Contact/Route.
/// </summary>
public sealed record NameAddr(string? Display, string Uri, IReadOnlyList<KeyValuePair<string, string>> Params)
{
    public NameAddr(string? display, string uri) : this(display, uri, Array.Empty<KeyValuePair<string, string>>()) { }

    public string? Param(string name)
    {
        // With no match, FirstOrDefault yields a default pair whose Key is null, so null is
        // returned. A present parameter with no value gives "".
        KeyValuePair<string, string> p = Params.FirstOrDefault(p => p.Key.Equals(name, StringComparison.OrdinalIgnoreCase));
        return p.Key == null ? null : p.Value;
    }

    /// <summary>
    /// Any existing tag is removed and the new one is appended last. The other parameters keep
    /// their order.
    /// </summary>
    public NameAddr WithTag(string tag) => this with
    {
        Params = new List<KeyValuePair<string, string>>(
            Params.Where(p => !p.Key.Equals("tag", StringComparison.OrdinalIgnoreCase)))
        {
            new("tag", tag),
        },
    };

    public NameAddr WithoutTag() => this with
    {
        Params = Params.Where(p => !p.Key.Equals("tag", StringComparison.OrdinalIgnoreCase)).ToList(),
    };

    public NameAddr WithoutParams() => new(Display, Uri);

    /// <summary>
    /// Parameters are compared in order, so the same set in a different order is unequal. The hash
    /// uses only Params.Count, which equal instances share.
    /// </summary>
    public bool Equals(NameAddr? o) => o != null && Display == o.Display && Uri == o.Uri
                                       && Params.SequenceEqual(o.Params);

    public override int GetHashCode() => HashCode.Combine(Display, Uri, Params.Count);

    public override string ToString()
    {
        StringBuilder sb = new();
        if (!string.IsNullOrEmpty(Display))
        {
            // Quotes inside the display name are dropped, not escaped.
            sb.Append('"').Append(Display.Replace("\"", "")).Append("\" ");
        }

        sb.Append('<').Append(Uri).Append('>');
        foreach (KeyValuePair<string, string> p in Params)
        {
            sb.Append(';').Append(p.Key);
            // A parameter with an empty value is written bare, e.g. ";lr".
            if (p.Value.Length > 0)
            {
                sb.Append('=').Append(p.Value);
            }
        }

        return sb.ToString();
    }

    public static NameAddr Parse(string value)
    {
        string v = value.Trim();
        int left = v.IndexOf('<');
        if (left >= 0)
        {
            // A missing '>' makes the rest of the text the URI. "\"Bob\" <sip:bob@h>;tag=7" gives
            // Display "Bob", Uri "sip:bob@h" and tag "7".
            int right = v.IndexOf('>', left);
            if (right < 0)
            {
                right = v.Length;
            }

            string display = v[..left].Trim().Trim('"');
            string uri = v[(left + 1)..right];
            string rest = right < v.Length ? v[(right + 1)..] : "";
            return new NameAddr(display.Length == 0 ? null : display, uri, ParseParams(rest));
        }

        // Без угловых скобок параметры начинаются с первой ';'.
        int semi = v.IndexOf(';');
        // "sip:a@h;tag=1" gives Uri "sip:a@h" with tag "1" and no display name.
        return semi >= 0
            ? new NameAddr(null, v[..semi], ParseParams(v[semi..]))
            : new NameAddr(null, v);
    }

    private static List<KeyValuePair<string, string>> ParseParams(string s)
    {
        List<KeyValuePair<string, string>> result = new();
        // The leading ';' produces an empty first part, which is skipped.
        foreach (string part in s.Split(';'))
        {
            string p = part.Trim();
            if (p.Length == 0)
            {
                continue;
            }

            string[] kv = p.Split('=', 2);
            result.Add(new KeyValuePair<string, string>(kv[0].Trim(), kv.Length > 1 ? kv[1].Trim() : ""));
        }

        return result;
    }
}

public static class SipUri
{
    /// <summary>Пользовательская часть URI. Null, если её нет.</summary>
    public static string? User(string uri)
    {
        int colon = uri.IndexOf(':');
        // "sip:alice@h;x=1" gives "alice", and a URI with no '@' before its first ';' gives null.
        string rest = (colon >= 0 ? uri[(colon + 1)..] : uri).Split(';', 2)[0];
        int at = rest.IndexOf('@');
        return at >= 0 ? rest[..at] : null;
    }

    /// <summary>host[:port] из URI; часть userinfo отрезается по первому `@`, параметры и заголовки URI отбрасываются.</summary>
    public static string HostPort(string uri)
    {
        int colon = uri.IndexOf(':');
        string rest = colon >= 0 ? uri[(colon + 1)..] : uri;
        int at = rest.IndexOf('@');
        if (at >= 0)
        {
            rest = rest[(at + 1)..];
        }

        // The cuts are applied in turn for ';', '?' and '>', so "sip:alice@h:5060;transport=udp"
        // gives "h:5060".
        foreach (char end in new[] { ';', '?', '>' })
        {
            int cut = rest.IndexOf(end);
            if (cut >= 0)
            {
                rest = rest[..cut];
            }
        }

        return rest;
    }

    /// <summary>
    /// Кодирует строку в UTF-8 с percent-кодированием всего, кроме букв, цифр и символов <c>-_.!~*'()</c>; пробел даёт <c>%20</c>.
    /// </summary>
    public static string EscapeUriHeader(string s)
    {
        System.Text.StringBuilder sb = new();
        // Encoding works per UTF-8 byte. Bytes of 0x80 and above are not ASCII letters, so they
        // are always escaped; "a b" gives "a%20b".
        foreach (byte b in System.Text.Encoding.UTF8.GetBytes(s))
        {
            char c = (char)b;
            if (char.IsAsciiLetterOrDigit(c) || "-_.!~*'()".Contains(c))
            {
                sb.Append(c);
            }
            else
            {
                sb.Append('%').Append(b.ToString("X2"));
            }
        }

        return sb.ToString();
    }

    /// <summary>RFC 3261 §25.1: a bare IPv6 literal in a URI must be bracketed.
    /// Strips a zone suffix (`fe80::1%4`); text without ':' or already bracketed is returned unchanged.</summary>
    public static string BracketIpv6(string a)
    {
        if (!a.Contains(':') || a.StartsWith('['))
        {
            return a;
        }

        return "[" + a.Split('%', 2)[0] + "]";
    }

    /// <summary>Splits text into lines, accepting both CRLF and LF.</summary>
    public static string[] Lines(string s) => s.Replace("\r\n", "\n").Split('\n');
}
