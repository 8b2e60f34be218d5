/*
 * Encodes mDNS/DNS-SD queries and responses as raw DNS bytes and decodes received datagrams back
 * into questions and resource records. Query and Response write the 12-byte header and then each
 * entry, using Name for uncompressed labels and U16 for big-endian fields. Parse walks the header
 * counts in order, reading names through ReadName, which also follows compression pointers.
 * Records of other types, or addresses of the wrong length, are skipped by their declared length
 * rather than failing the whole message.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Garvora.Peer;

/// <summary>DNS-SD (mDNS) по RFC 6763: только то, что нужно обнаружению — PTR/SRV/TXT/A/AAAA,
/// без кеширования; имена пишутся без сжатия. Парсер устойчив к мусору в сети: любая неоднозначность —
/// отброшенная запись, а не исключение.</summary>
static class MdnsWire
{
    /// <summary>
    /// Values of the DNS type field; they also choose which Rr properties carry the data.
    /// </summary>
    public const ushort A = 1, Ptr = 12, Txt = 16, Aaaa = 28, Srv = 33;

    public static byte[] Query(params (string Name, ushort Type)[] qs)
    {
        var b = new List<byte>();
        // Header fields, in order: ID, flags, then the question, answer, authority and additional
        // counts; only the low byte of the question count is set.
        b.AddRange([0, 0, 0, 0, 0, (byte)qs.Length, 0, 0, 0, 0, 0, 0]);
        // Each question is its name, its type, then class 1 (IN).
        foreach (var (n, t) in qs) { Name(b, n); U16(b, t); U16(b, 1); }
        return b.ToArray();
    }

    public static byte[] Response(IReadOnlyList<Rr> answers)
    {
        var b = new List<byte>();
        // Flags 0x8400 mark the message as an authoritative response; the answer count is written
        // as two bytes.
        b.AddRange([0, 0, 0x84, 0, 0, 0, (byte)(answers.Count >> 8), (byte)answers.Count, 0, 0, 0, 0]);
        foreach (var r in answers)
        {
            Name(b, r.Name);
            U16(b, r.Type);
            // The top bit of the class field is the mDNS cache-flush flag, combined with class 1.
            U16(b, (ushort)((r.Flush ? 0x8000 : 0) | 1));
            b.Add((byte)(r.Ttl >> 24)); b.Add((byte)(r.Ttl >> 16)); b.Add((byte)(r.Ttl >> 8)); b.Add((byte)r.Ttl);
            // RDATA is built in its own list so that its length can be written before it.
            var d = new List<byte>();
            switch (r.Type)
            {
                case Ptr: Name(d, r.Target!); break;
                // Priority and weight are both written as zero, followed by the port and the
                // target name.
                case Srv: U16(d, 0); U16(d, 0); U16(d, r.Port); Name(d, r.Target!); break;
                case Txt:
                    foreach (var s in r.Txt ?? [])
                    {
                        var t = Encoding.UTF8.GetBytes(s);
                        if (t.Length > 255) t = t[..255];   // длина строки — один байт
                        d.Add((byte)t.Length); d.AddRange(t);
                    }
                    if (d.Count == 0) d.Add(0);             // пустой TXT = одна пустая строка
                    break;
                case A: case Aaaa: d.AddRange(r.Addr!.GetAddressBytes()); break;
            }
            U16(b, (ushort)d.Count);
            b.AddRange(d);
        }
        return b.ToArray();
    }

    static void U16(List<byte> b, int v) { b.Add((byte)(v >> 8)); b.Add((byte)v); }
    static void Name(List<byte> b, string name)
    {
        // A trailing dot is dropped, so "x.local." and "x.local" encode the same way; an empty
        // name leaves one empty label and throws.
        foreach (var label in name.TrimEnd('.').Split('.'))
        {
            var bytes = Encoding.UTF8.GetBytes(label);
            if (bytes.Length is > 63 or 0) throw new ArgumentException("метка DNS");
            b.Add((byte)bytes.Length); b.AddRange(bytes);
        }
        b.Add(0);
    }

    /// <summary>
    /// Target is used by PTR and SRV, Port only by SRV, Txt by TXT, and Addr by A and AAAA.
    /// </summary>
    public sealed record Rr(string Name, ushort Type, uint Ttl, bool Flush,
        string? Target = null, ushort Port = 0, IReadOnlyList<string>? Txt = null, IPAddress? Addr = null);

    public sealed record Msg(bool Response,
        IReadOnlyList<(string Name, ushort Type)> Questions, IReadOnlyList<Rr> Records);

    /// <summary>Разбор сообщения; на битой датаграмме — null (а не исключение в цикле чтения).</summary>
    public static Msg? Parse(byte[] p)
    {
        try
        {
            if (p.Length < 12) return null;
            int flags = p[2] << 8 | p[3], qd = p[4] << 8 | p[5];
            int an = p[6] << 8 | p[7], ns = p[8] << 8 | p[9], ar = p[10] << 8 | p[11];
            int o = 12;
            var q = new List<(string, ushort)>();
            // o += 4 skips both the type and the class of the question.
            for (int i = 0; i < qd; i++) { var n = ReadName(p, ref o); var t = (ushort)(p[o] << 8 | p[o + 1]); o += 4; q.Add((n, t)); }
            var rs = new List<Rr>();
            for (int i = 0; i < an + ns + ar; i++)
            {
                var name = ReadName(p, ref o);
                var type = (ushort)(p[o] << 8 | p[o + 1]);
                // The class field at o+2 is skipped, so the Flush of parsed records is always
                // false.
                var ttl = (uint)p[o + 4] << 24 | (uint)p[o + 5] << 16 | (uint)p[o + 6] << 8 | p[o + 7];
                int len = p[o + 8] << 8 | p[o + 9];
                o += 10;
                int end = o + len;
                // The RDATA length is checked against the packet before any record data is read.
                if (end > p.Length) return null;
                var r = type switch
                {
                    Ptr => new Rr(name, type, ttl, false, Target: ReadNameAt(p, o)),
                    Srv => new Rr(name, type, ttl, false, Target: ReadNameAt(p, o + 6), Port: (ushort)(p[o + 4] << 8 | p[o + 5])),
                    Txt => new Rr(name, type, ttl, false, Txt: ReadTxt(p, o, end)),
                    A when len == 4 => new Rr(name, type, ttl, false, Addr: new IPAddress(p.AsSpan(o, 4))),
                    Aaaa when len == 16 => new Rr(name, type, ttl, false, Addr: new IPAddress(p.AsSpan(o, 16))),
                    _ => null,
                };
                if (r != null) rs.Add(r);
                // The next record starts at end whether this one was kept or dropped.
                o = end;
            }
            return new Msg((flags & 0x8000) != 0, q, rs);
        }
        catch (Exception ex) when (ex is IndexOutOfRangeException or ArgumentException or InvalidDataException) { return null; }
    }

    static string ReadNameAt(byte[] p, int o) => ReadName(p, ref o);

    static string ReadName(byte[] p, ref int o)
    {
        var labels = new List<string>();
        int at = o;
        bool jumped = false;
        // The 64-step cap stops pointer cycles, such as a pointer aimed at itself; the resulting
        // exception is caught by Parse.
        for (int guard = 0; guard < 64; guard++)
        {
            int len = p[at];
            if (len == 0) { if (!jumped) o = at + 1; return string.Join('.', labels); }
            if ((len & 0xC0) == 0xC0)                       // указатель со сжатием (RFC 1035 §4.1.4)
            {
                // The 14-bit offset is counted from the start of the message, e.g. C0 0C points at
                // offset 12.
                int ptr = (len & 0x3F) << 8 | p[at + 1];
                // Only the first pointer moves the caller's offset, and only past its two bytes;
                // bytes reached through the jump do not move it.
                if (!jumped) o = at + 2;
                jumped = true;
                at = ptr;
                continue;
            }
            labels.Add(Encoding.UTF8.GetString(p, at + 1, len));
            at += 1 + len;
        }
        throw new InvalidDataException("имя DNS: петля");
    }

    static List<string> ReadTxt(byte[] p, int o, int end)
    {
        var s = new List<string>();
        while (o < end)
        {
            int len = p[o];
            // Zero-length strings are dropped from the result.
            if (len > 0) s.Add(Encoding.UTF8.GetString(p, o + 1, len));
            o += 1 + len;
        }
        return s;
    }
}
