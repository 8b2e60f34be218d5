/*
 * Provides the byte encodings the peer code relies on: lowercase hex, unpadded base64url and
 * base32, concatenation, big-endian integer packing and reading, constant-time equality and random
 * bytes. Its decoders reject malformed text by returning null or throwing ArgumentException.
 */
using System.Security.Cryptography;
using System.Text;

namespace Garvora.Peer;

/// Низкоуровневые байтовые примитивы и константы кодировок.
public static class P2pBytes
{
    private const string HexDigits = "0123456789abcdef";

    /// Base32-алфавит RFC 4648 в нижнем регистре.
    private const string B32 = "abcdefghijklmnopqrstuvwxyz234567";

    public static string Hex(ReadOnlySpan<byte> b)
    {
        var sb = new StringBuilder(b.Length * 2);
        foreach (var x in b)
        {
            // The high nibble is written first, so 0xAB becomes "ab".
            sb.Append(HexDigits[x >> 4]);
            sb.Append(HexDigits[x & 0xf]);
        }

        return sb.ToString();
    }

    public static byte[] Unhex(string s)
    {
        // Checking digits first means odd lengths and non-hex characters fail with
        // ArgumentException, not FormatException; both letter cases pass.
        if (s.Length % 2 != 0 || !s.All(Uri.IsHexDigit))
            throw new ArgumentException("не hex");
        return Convert.FromHexString(s);
    }

    /// base64url (RFC 4648 §5) без padding.
    public static string B64u(ReadOnlySpan<byte> b) =>
        Convert.ToBase64String(b)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');

    /// Строгий стандартный base64url: принимаются только канонические записи,
    /// чтобы одинаковые байты всегда давали одинаковый текст.
    public static byte[]? Unb64uOrNull(string s)
    {
        // A length of 4k+1 can never be base64, because one leftover character carries only 6
        // bits.
        if (s is null || s.Length % 4 == 1)
            return null;
        foreach (var ch in s)
        {
            var ok = ch is >= 'A' and <= 'Z'
                or >= 'a' and <= 'z'
                or >= '0' and <= '9'
                or '-' or '_';
            if (!ok)
                return null;
        }

        var std = s.Replace('-', '+').Replace('_', '/');
        // Padding is restored so that Convert can parse the text; a length of 6 gets two '='.
        std += new string('=', (4 - std.Length % 4) % 4);
        byte[] bytes;
        try
        {
            bytes = Convert.FromBase64String(std);
        }
        catch (FormatException)
        {
            return null;
        }

        // Re-encoding rejects text whose last character holds nonzero unused bits: "AB" decodes to
        // byte 0x00, which encodes back as "AA", so it returns null.
        return B64u(bytes) == s ? bytes : null;
    }

    public static byte[] Unb64u(string s) =>
        Unb64uOrNull(s) ?? throw new ArgumentException("не base64url");

    /// base32 (RFC 4648), без padding — короткий локальный answer code.
    public static string Base32(ReadOnlySpan<byte> b)
    {
        int bits = 0, val = 0;
        var sb = new StringBuilder();
        foreach (var x in b)
        {
            // Bits build up in val and leave as 5-bit groups, highest bits first.
            val = (val << 8) | x;
            bits += 8;
            for (; bits >= 5; bits -= 5)
                sb.Append(B32[(val >> (bits - 5)) & 31]);
            // Only the bits not yet written stay in val, so it never grows past 12 bits.
            val &= (1 << bits) - 1;
        }

        // Leftover bits are zero-filled on the right: one byte gives 5 bits, then 3 bits shifted
        // left by 2, which makes two characters.
        if (bits > 0)
            sb.Append(B32[(val << (5 - bits)) & 31]);
        return sb.ToString();
    }

    /// Строгий декод: только alphabet, нулевые хвостовые биты, опциональная длина.
    public static byte[] Unbase32(string s, int? len = null)
    {
        int bits = 0, val = 0;
        var out_ = new List<byte>();
        foreach (var ch in s)
        {
            // IndexOf is case-sensitive, so uppercase letters are rejected.
            var idx = B32.IndexOf(ch);
            if (idx < 0)
                throw new ArgumentException("не base32");
            val = (val << 5) | idx;
            bits += 5;
            // There are fewer than 8 bits before each 5 are added, so each character can complete
            // at most one byte.
            if (bits >= 8)
            {
                out_.Add((byte)((val >> (bits - 8)) & 0xff));
                bits -= 8;
            }

            val &= (1 << bits) - 1;
        }

        // Bits left over at the end must be zero, otherwise two spellings would decode to the same
        // bytes.
        if (val != 0)
            throw new ArgumentException("base32: ненулевой хвост");
        if (len is { } want && out_.Count != want)
            throw new ArgumentException($"base32: ждали {want} байт");
        return out_.ToArray();
    }

    public static byte[] Concat(params ReadOnlySpan<byte[]> xs)
    {
        int total = 0;
        foreach (var x in xs)
            total += x.Length;
        var o = new byte[total];
        int p = 0;
        foreach (var x in xs)
        {
            x.CopyTo(o, p);
            p += x.Length;
        }

        return o;
    }

    public static byte[] Utf8(string s) => Encoding.UTF8.GetBytes(s);

    public static byte[] U8(int n) => [(byte)n];

    /// <summary>
    /// Only the low 16 bits are kept; higher bits are dropped.
    /// </summary>
    public static byte[] U16(int n) => [(byte)(n >> 8), (byte)n];

    public static byte[] U32(long n) =>
        [(byte)(n >> 24), (byte)(n >> 16), (byte)(n >> 8), (byte)n];

    /// Big-endian чтение по смещению без копирования.
    public static int ReadU16(ReadOnlySpan<byte> b, int o) => (b[o] << 8) | b[o + 1];

    public static long ReadU32(ReadOnlySpan<byte> b, int o) =>
        ((long)b[o] << 24) | ((long)b[o + 1] << 16) | ((long)b[o + 2] << 8) | b[o + 3];

    /// <summary>
    /// Writes n big-endian into exactly len bytes, so I2osp(258, 2) gives 01 02; higher bytes are
    /// dropped, and a negative n gives its two's-complement bytes.
    /// </summary>
    public static byte[] I2osp(long n, int len)
    {
        var o = new byte[len];
        ulong v = (ulong)n;
        for (int i = len - 1; i >= 0; i--)
        {
            o[i] = (byte)(v & 0xff);
            v >>= 8;
        }

        return o;
    }

    /// Лексикографическое сравнение как у Node (Buffer.compare): сначала общий префикс,
    /// затем длина.
    public static int Cmp(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => a.SequenceCompareTo(b);

    /// Равенство в константное время.
    public static bool Eq(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) =>
        CryptographicOperations.FixedTimeEquals(a, b);

    /// Криптографически случайные байты.
    public static byte[] Random(int n) => RandomNumberGenerator.GetBytes(n);
}
