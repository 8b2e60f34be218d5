/*
 * Builds STUN Binding requests, reads the mapped address out of Binding success responses, and
 * turns stun: URLs into a host and port. Request writes a bare 20-byte header. Parse checks type,
 * length, magic cookie and transaction ID before walking attributes, and AddrOf decodes one
 * address value, undoing the XOR where needed. The same 12-byte transaction ID must go to Request
 * and Parse.
 */
using System.Buffers.Binary;
using System.Net;
using System.Text.RegularExpressions;

namespace Garvora.Voip.Rtp;

/// <summary>STUN Binding (RFC 5389): чистый (hostname, port) для iceServers, request/parse XOR-MAPPED-ADDRESS.</summary>
public static partial class StunBinding
{
    public const uint MagicCookie = 0x2112A442;

    private const int BindingRequest = 0x0001;

    private const int BindingSuccess = 0x0101;

    private const int AttrMapped = 0x0001;

    private const int AttrXorMapped = 0x0020;

    /// <summary>@"^(stuns?):(?://)?(\[[^\]]+]|[^:?/\s]+)(?::(\d{1,5}))?" — IgnoreCase.</summary>
    [GeneratedRegex(@"^(stuns?):(?://)?(\[[^\]]+]|[^:?/\s]+)(?::(\d{1,5}))?", RegexOptions.IgnoreCase)]
    private static partial Regex UrlRe();

    /// <summary>stun:[//]host[:port]; stuns/turn/turns не поддерживаются (null).</summary>
    public static (string Host, int Port)? HostPortOf(string url)
    {
        // The regex also matches stuns, but only plain stun is accepted; turn URLs fail the match.
        var m = UrlRe().Match(url.Trim());
        if (!m.Success || !m.Groups[1].Value.Equals("stun", StringComparison.OrdinalIgnoreCase))
        {
            return null;
        }

        // Brackets around an IPv6 literal are stripped, so stun:[::1]:19302 gives ("::1", 19302);
        // without a port, 3478 is used.
        var host = m.Groups[2].Value.TrimStart('[').TrimEnd(']');
        int port = m.Groups[3].Success && int.TryParse(m.Groups[3].Value, out int p) ? p : 3478;
        // Five digits allow up to 99999, so the range is checked here.
        return host.Length == 0 || port is < 1 or > 65535 ? null : (host, port);
    }

    public static byte[] Request(ReadOnlySpan<byte> txId)
    {
        if (txId.Length != 12)
        {
            throw new ArgumentException("txId 12 байт");
        }

        // Header only: type 0x0001 in bytes 0–1, message length left 0 since no attributes follow,
        // cookie at 4, transaction ID at 8.
        var pkt = new byte[20];
        pkt[0] = 0x00;
        pkt[1] = 0x01;
        Bytes.Put32(pkt, 4, MagicCookie);
        txId.CopyTo(pkt.AsSpan(8));
        return pkt;
    }

    /// <summary>XOR-MAPPED-ADDRESS адреса ответа; null = не Binding-Success.</summary>
    public static (string Host, int Port)? Parse(ReadOnlySpan<byte> b, ReadOnlySpan<byte> txId)
    {
        if (b.Length < 20)
        {
            return null;
        }

        int t = U16(b, 0);
        int ln = U16(b, 2);
        // The declared attribute length must fit the buffer; trailing bytes beyond it are ignored.
        if (t != BindingSuccess || 20 + ln > b.Length)
        {
            return null;
        }

        if (U32(b, 4) != MagicCookie)
        {
            return null;
        }

        // A response whose transaction ID differs from the request's is rejected.
        if (!b.Slice(8, 12).SequenceEqual(txId))
        {
            return null;
        }

        int o = 20;
        (string, int)? mapped = null;
        while (o + 4 <= 20 + ln)
        {
            int at = U16(b, o);
            int al = U16(b, o + 2);
            int v = o + 4;
            // A truncated attribute ends the walk and keeps any MAPPED-ADDRESS already found.
            if (v + al > 20 + ln)
            {
                break;
            }

            // XOR-MAPPED-ADDRESS приоритетнее; MAPPED-ADDRESS — запасной вариант
            if (at == AttrXorMapped)
            {
                var r = AddrOf(b.Slice(v, al), xor: true, txId);
                if (r is { } rr)
                {
                    return rr;
                }
            }

            if (at == AttrMapped && mapped is null)
            {
                mapped = AddrOf(b.Slice(v, al), xor: false, txId);
            }

            // Values are padded to 4 bytes, so lengths 5 and 8 both advance 8 bytes.
            o = v + ((al + 3) & ~3);
        }

        return mapped;
    }

    /// <summary>Hex TxID пакета; null — пакет короче STUN-заголовка.</summary>
    public static string? TxKey(ReadOnlySpan<byte> b) => b.Length >= 20 ? Bytes.Hex(b.Slice(8, 12)) : null;

    private static (string Host, int Port)? AddrOf(ReadOnlySpan<byte> v, bool xor, ReadOnlySpan<byte> txId)
    {
        if (v.Length < 8)
        {
            return null;
        }

        // The layout is a reserved byte, the family (1 IPv4, 2 IPv6), the port, then the address.
        byte fam = v[1];
        int port = U16(v, 2);
        if (xor)
        {
            // The XORed port uses the cookie's top 16 bits.
            port ^= 0x2112;
        }

        Span<byte> cookie = stackalloc byte[4];
        Bytes.Put32(cookie, 0, MagicCookie);
        switch (fam)
        {
            case 0x01:
                {
                    var a = v.Slice(4, 4).ToArray();
                    if (xor)
                    {
                        for (int i = 0; i < 4; i++)
                        {
                            a[i] ^= cookie[i];
                        }
                    }

                    return (new IPAddress(a).ToString(), port);
                }

            case 0x02:
                {
                    if (v.Length < 20)
                    {
                        return null;
                    }

                    var a = v.Slice(4, 16).ToArray();
                    if (xor)
                    {
                        // IPv6 is XORed with the cookie followed by the 12-byte transaction ID, 16
                        // bytes in all.
                        for (int i = 0; i < 4; i++)
                        {
                            a[i] ^= cookie[i];
                        }

                        for (int i = 0; i < 12; i++)
                        {
                            a[4 + i] ^= txId[i];
                        }
                    }

                    return (new IPAddress(a).ToString(), port);
                }

            default:
                return null;
        }
    }

    /// <summary>
    /// Big-endian, in STUN network order.
    /// </summary>
    private static int U16(
        ReadOnlySpan<byte> b,
        int o)
        => (b[o] << 8) | b[o + 1];

    private static uint U32(
        ReadOnlySpan<byte> b,
        int o)
        => (uint)((U16(b, o) << 16) | U16(b, o + 2));
}
