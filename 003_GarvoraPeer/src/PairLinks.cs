using System.CodeDom.Compiler;
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Peer;

/// <summary>One parsed and validated pairing link (canonical pair.html: "#v=1&s=...&d=...&n=...&h=...&t=...&x=...",
/// keys b64url, name percent-encoded UTF-8).</summary>
public sealed record PairLink(PeerKeys Keys, string Name, string Contour, byte[] T, long Expires,
    IReadOnlyList<string> Addrs, bool Verified);

/// <summary>Packing and strict parsing of the pairing link (SPEC.md §7.1).</summary>
public static partial class PairLinks
{
    /// <summary>Lifetime (seconds) of a link carried inside a QR code (SPEC.md §7.1)</summary>
    public const long QrTtlSec = 120;

    /// <summary>Lifetime of a link sent by text</summary>
    public const long LinkTtlSec = 24 * 3600;

    /// <summary>The expected origin per contour; the path fixed "/p2p/pair"</summary>
    public static readonly IReadOnlyDictionary<string, string> Hosts = new Dictionary<string, string>
    {
        ["com"] = "garvora.com",
        ["ru"] = "garvora.ru",
    };

    /// <summary>Canonical field order (pair.html draws the readable block in it)</summary>
    private static readonly string[] Fields = ["v", "s", "d", "n", "h", "t", "x", "a"];

    /// <summary>The published addressing hint (TOPOLOGY.md §2.8): at most four literal <c>host:port</c>
    /// endpoints; the browser never resolves them (it cannot) and only packs the hint into a link. A DNS
    /// name or a non-canonical form is rejected, so the link text stays canonical.</summary>
    public const int AddrMax = 4;

    /// <summary>
    /// Accepts IPv4 octets up to 255 or a bracketed lowercase-hex IPv6 form. The port has no
    /// leading zero, so port 0 is refused. DNS names never match.
    /// </summary>
    [GeneratedRegex(@"^(?:(?:25[0-5]|2[0-4]\d|1?\d?\d)(?:\.(?:25[0-5]|2[0-4]\d|1?\d?\d)){3}|\[[0-9a-f:]{2,39}]):(?:[1-9]\d{0,4})$")]
    private static partial Regex AddrRe();

    /// <summary>
    /// At most ten digits and no sign, so the long.Parse below cannot overflow.
    /// </summary>
    [GeneratedRegex(@"^\d{1,10}$")]
    private static partial Regex ExpRe();

    /// <summary>Builds the canonical link in fixed order.</summary>
    public static string Build(string host, IP2pIdentity me, string name, string contour, byte[] t, long expires,
        IReadOnlyList<string>? addrs = null)
    {
        // Fields are emitted in the same order as Fields. The name is percent-encoded so '&', '='
        // or '#' in it cannot split the fragment; for example, "A&B" becomes "A%26B".
        List<(string K, string V)> pairs =
        [
            ("v", "1"),
            ("s", P2pBytes.B64u(me.SignPub)),
            ("d", P2pBytes.B64u(me.DhPub)),
            ("n", EncodeComponent(name)),
            ("h", contour),
            ("t", P2pBytes.B64u(t)),
            ("x", expires.ToString(CultureInfo.InvariantCulture)),
        ];
        // A null or empty list omits "a" altogether, because Parse refuses "a=" with no value.
        if (addrs is { Count: > 0 })
        {
            // Parse accepts only canonical literal endpoints, so callers must pass addresses in
            // that form.
            pairs.Add(("a", string.Join(",", addrs)));
        }

        return $"https://{host}/p2p/pair#{string.Join("&", pairs.Select(p => $"{p.K}={p.V}"))}";
    }

    /// <summary>Strict parse; a string out is a canonical Reason (url|host|version|format|keys|name|expired),
    /// otherwise a <see cref="PairLink"/>. "now": a seconds clock for the lifetime check (QR +120s, otherwise +24h; the
    /// caller decides the clock), null skips it.</summary>
    public static object Parse(string text, long? now, string kind = "qr")  // "qr"|"link"
    {
        if (!text.StartsWith("https://", StringComparison.Ordinal))
        {
            return "url";
        }

        int hash = text.IndexOf('#');
        string stem = hash < 0 ? text : text[..hash];
        string rest = stem[8..];
        int slash = rest.IndexOf('/');
        if (slash < 0)
        {
            return "url";  // no path
        }

        string host = rest[..slash];
        // Exact match, so a trailing slash, a query or a longer path all fail.
        if (rest[slash..] != "/p2p/pair")
        {
            return "url";  // slash but not this page: other path, '?', nested path
        }

        // The ':' test also refuses a bracketed IPv6 literal as the host.
        if (host.Contains('@') || host.Contains(':'))
        {
            return "host";  // no userinfo, no port
        }

        // The host is compared case-insensitively, and the host of either contour is accepted.
        if (!Hosts.Values.Contains(host.ToLowerInvariant()))
        {
            return "host";
        }

        // Without a fragment the split yields one empty part, which fails the '=' check as
        // "format".
        string frag = hash < 0 ? "" : text[(hash + 1)..];
        Dictionary<string, string> kv = new(StringComparer.Ordinal);
        foreach (string part in frag.Split('&'))
        {
            int eq = part.IndexOf('=');
            // Refuses a part without '=', an empty key, and the empty part a trailing '&' leaves.
            // An empty value is allowed here.
            if (eq < 1)
            {
                return "format";
            }

            string k = part[..eq];
            if (kv.ContainsKey(k))
            {
                return "format";  // double key
            }

            kv[k] = part[(eq + 1)..];
        }

        if (kv.Keys.Any(k => !Fields.Contains(k)))
        {
            return "format";  // unknown field
        }

        if (kv.GetValueOrDefault("v") != "1")
        {
            return "version";
        }

        PeerKeys keys;
        try
        {
            // Only ArgumentException maps to "keys"; any other exception propagates to the caller.
            keys = new PeerKeys(
                P256.CheckPub(P2pBytes.Unb64u(kv.GetValueOrDefault("s") ?? "")),
                P256.CheckPub(P2pBytes.Unb64u(kv.GetValueOrDefault("d") ?? "")));
        }
        catch (ArgumentException)
        {
            return "keys";  // not canonical base64url or not on the curve
        }

        byte[]? t = P2pBytes.Unb64uOrNull(kv.GetValueOrDefault("t"));
        if (t == null)
        {
            return "keys";
        }

        if (t.Length != 16)
        {
            return "format";
        }

        string? name = DecodeComponent(kv.GetValueOrDefault("n") ?? "");
        if (name == null)
        {
            return "format";  // not well-defined UTF-8
        }

        if (!PairProto.NameOk(name))
        {
            return "name";
        }

        // A missing h gives null, which matches none of the three values and so ends as "format".
        string h = kv.GetValueOrDefault("h")!;
        if (h != "com" && h != "ru" && h != "none")
        {
            return "format";
        }

        string? xRaw = kv.GetValueOrDefault("x");
        if (xRaw == null || !ExpRe().IsMatch(xRaw))
        {
            return "format";
        }

        long expires = long.Parse(xRaw, CultureInfo.InvariantCulture);
        // Any kind other than "qr" gets the 24 h lifetime.
        long maxTtl = kind == "qr" ? QrTtlSec : LinkTtlSec;
        if (now.HasValue)
        {
            long n = now.Value;
            // An expiry equal to now still passes. A link may not reach further ahead than its
            // kind allows: with now 1000, a QR link expiring at 1120 passes and one at 1121 fails.
            if (n > expires || expires - n > maxTtl)
            {
                return "expired";
            }
        }

        // addressing hint: absent -> none; present -> canonical
        List<string> addrs = kv.TryGetValue("a", out string? ah)
            ? [.. ah.Split(',')]
            : [];
        // "a=" splits into one empty string, which fails the pattern.
        if (addrs.Count > AddrMax || addrs.Any(x => !AddrRe().IsMatch(x)))
        {
            return "format";  // more than AddrMax, empty, or not canonical (host:port / [ipv6]:port)
        }

        // Verified is true only for links read as "qr".
        return new PairLink(keys, name, h, t, expires, addrs, Verified: kind == "qr");
    }

    // ---------- percent-encoding (encodeURIComponent / decodeURIComponent) ----------

    /// <summary>encodeURIComponent: keeps ASCII letters, digits and "-_.!~*'()", all else percent-encodes
    /// UTF-8 with uppercase hex.</summary>
    public static string EncodeComponent(string s)
    {
        StringBuilder sb = new();
        // Works on UTF-8 bytes, so "é" becomes "%C3%A9".
        foreach (byte b in Encoding.UTF8.GetBytes(s))
        {
            char ch = (char)b;
            if (b < 0x80 && (char.IsAsciiLetterOrDigit(ch) || "-_.!~*'()".Contains(ch)))
            {
                sb.Append(ch);
                continue;
            }

            sb.Append('%').Append("0123456789ABCDEF"[b >> 4]).Append("0123456789ABCDEF"[b & 0xF]);
        }

        return sb.ToString();
    }

    /// <summary>decodeURIComponent semantics: UTF-8 built from the percent subsequences plus literal
    /// groups (complete surrogate pairs are preserved); a malformed escape or bad UTF-8 returns null.</summary>
    public static string? DecodeComponent(string s)
    {
        List<byte> buf = [];
        int i = 0;
        while (i < s.Length)
        {
            char c = s[i];
            if (c == '%')
            {
                if (i + 3 > s.Length)
                {
                    return null;
                }

                string hexpair = s.Substring(i + 1, 2);
                if (!hexpair.All(Uri.IsHexDigit))
                {
                    return null;
                }

                // Escaped bytes and literal text share one buffer, so a character split across
                // several escapes is decoded whole at the end.
                buf.Add(Convert.ToByte(hexpair, 16));
                i += 3;
            }
            else
            {
                // Taking the pair together encodes it as one 4-byte sequence. Encoded apart, each
                // half would become a replacement character.
                int n = char.IsHighSurrogate(c) && i + 1 < s.Length ? 2 : 1;  // keep complete pairs
                buf.AddRange(Encoding.UTF8.GetBytes(s.Substring(i, n)));
                i += n;
            }
        }

        try
        {
            // throwOnInvalidBytes makes a bad sequence such as a lone "%C3" or "%FF" throw instead
            // of turning into U+FFFD.
            return new UTF8Encoding(false, true).GetString(new ReadOnlySpan<byte>([.. buf]));
        }
        catch (DecoderFallbackException)
        {
            return null;  // not well-formed UTF-8
        }
    }
}
