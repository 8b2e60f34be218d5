/*
 * Static helpers pull the user and host:port out of SIP URI text, percent-encode header values,
 * bracket IPv6 literals and split text into lines.
 */
using System.Text;

namespace Garvora.Voip;

public static class SipUri
{
    public static string? User(string uri)
    {
        int s = uri.IndexOf(':');
        // The scheme and everything from the first ';' are dropped before looking for '@', so
        // "sip:bob@h;x" yields "bob" and a URI without '@' yields null.
        string t = (s < 0 ? uri : uri[(s + 1)..]).Split(';')[0];
        int at = t.IndexOf('@');
        return at >= 0 ? t[..at] : null;
    }

    public static string HostPort(string uri)
    {
        int s = uri.IndexOf(':');
        string t = s < 0 ? uri : uri[(s + 1)..];
        int at = t.IndexOf('@');
        if (at >= 0)
        {
            t = t[(at + 1)..];
        }
        // Each cut keeps only the text before that delimiter, so the earliest one wins:
        // "h:5060;t=u?x" becomes "h:5060".
        foreach (char c in new[] { ';', '?', '>' })
        {
            int e = t.IndexOf(c);
            if (e >= 0)
            {
                t = t[..e];
            }
        }
        return t;
    }

    public static string EscapeUriHeader(string s)
    {
        StringBuilder sb = new();
        foreach (byte b in Encoding.UTF8.GetBytes(s))
        {
            // Bytes of multibyte characters are 0x80 or above, so they never pass the ASCII test
            // and are always escaped.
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

    /// <summary>
    /// Any zone suffix after '%' is dropped: "fe80::1%eth0" becomes "[fe80::1]".
    /// </summary>
    public static string BracketIpv6(string a) => a.Contains(':') && !a.StartsWith('[') ? "[" + a.Split('%')[0] + "]" : a;

    public static string[] Lines(string s) => s.Replace("\r\n", "\n").Split('\n');
}
