/*
 * Serializes and parses RTP packets in the RFC 3550 layout. Build sizes a new array, then writes
 * version 2, flag bits, the CSRC list, an optional extension, the payload and the padding. Parse
 * walks the same layout in order and checks the length before each section. Any shortfall throws
 * an RtpException with a fixed code. HeaderLength repeats those length checks without copying
 * anything, to find where the payload starts.
 */
namespace Garvora.Voip.Rtp;

/// <summary>RFC 3550 packet: Payload without padding, CC/X from Csrc/Ext and HeaderLen.</summary>
public sealed class RtpPacket
{
    /// <summary>Marker per RFC 3550 §5.1.</summary>
    public bool Marker { get; init; }
    public int Pt { get; init; }
    public int Seq { get; init; }
    public uint Timestamp { get; init; }
    public uint Ssrc { get; init; }
    public IReadOnlyList<uint> Csrc { get; init; } = [];
    public RtpHeaderExt? Ext { get; init; }
    public int Padding { get; init; }

    /// <summary>Payload without padding.</summary>
    public byte[] Payload { get; init; } = [];

    /// <summary>Length of the RTP header incl. CSRC/ext.</summary>
    public int HeaderLen { get; init; }

    /// <summary>Serializes the packet; Ext.Data must be a multiple of 4 bytes.</summary>
    public byte[] Build()
    {
        if (Csrc.Count > 15) throw new ArgumentException("csrc > 15");
        int ext = Ext is null ? 0 : 4 + Ext.Data.Length;
        // Size example: 2 CSRCs, an 8-byte extension, a 160-byte payload and no padding give 12 +
        // 8 + 12 + 160 = 192 bytes.
        var o = new byte[12 + 4 * Csrc.Count + ext + Payload.Length + Padding];
        // First octet: version 2 in the top two bits, P (0x20) and X (0x10) flags, and the CSRC
        // count in the low four bits, which is why more than 15 CSRCs is rejected above.
        o[0] = (byte)(0x80 | (Padding > 0 ? 0x20 : 0) | (Ext is not null ? 0x10 : 0) | Csrc.Count);
        o[1] = (byte)((Marker ? 0x80 : 0) | Pt & 0x7F);
        Bytes.Put16(o, 2, Seq & 0xFFFF);
        Bytes.Put32(o, 4, Timestamp);
        Bytes.Put32(o, 8, Ssrc);
        int p = 12;
        foreach (var c in Csrc) { Bytes.Put32(o, p, c); p += 4; }
        if (Ext is { } e)
        {
            if (e.Data.Length % 4 != 0) throw new ArgumentException("ext data % 4");
            Bytes.Put16(o, p, e.Profile);
            // The extension length field counts 32-bit words, not bytes, hence the multiple-of-4
            // check.
            Bytes.Put16(o, p + 2, e.Data.Length / 4);
            e.Data.CopyTo(o, p + 4);
            p += 4 + e.Data.Length;
        }
        Payload.CopyTo(o, p);
        // Padding bytes before the last one stay zero from allocation; only the final octet
        // carries the count.
        if (Padding > 0) o[^1] = (byte)Padding;   // RFC 3550: last octet = pad size
        return o;
    }

    /// <summary>RFC 3550 header parse. <see cref="Payload"/> is a newly allocated byte array.</summary>
    public static RtpPacket Parse(ReadOnlySpan<byte> b)
    {
        int total = b.Length;
        if (total < 12) throw new RtpException("short");
        if (b[0] >> 6 != 2) throw new RtpException("version");
        bool pad = (b[0] & 0x20) != 0, x = (b[0] & 0x10) != 0;
        // p tracks the running header length: 12 fixed bytes plus four per CSRC, with the
        // extension added below.
        int cc = b[0] & 15, p = 12 + 4 * cc;
        if (total < p) throw new RtpException("short csrc");
        var csrc = new uint[cc];
        for (int i = 0; i < cc; i++) csrc[i] = Bytes.U32(b, 12 + 4 * i);
        RtpHeaderExt? ext = null;
        if (x)
        {
            if (total < p + 4) throw new RtpException("short ext");
            int words = Bytes.U16(b, p + 2);
            if (total < p + 4 + words * 4) throw new RtpException("short ext data");
            ext = new RtpHeaderExt(Bytes.U16(b, p), b.Slice(p + 4, words * 4).ToArray());
            p += 4 + words * 4;
        }
        // payload slice up to total - pad; pad = b[^1] with bounds check
        int end = total;
        if (pad)
        {
            byte pl = b[total - 1];
            // A zero pad count, or one that would reach into the header, is rejected. For example,
            // total 100, header 12 and a pad byte of 90 give 102 > 100, so it throws.
            if (pl == 0 || p + pl > total) throw new RtpException("padding");
            end = total - pl;
        }
        return new RtpPacket
        {
            Marker = (b[1] & 0x80) != 0, Pt = b[1] & 0x7F,
            Seq = Bytes.U16(b, 2), Timestamp = Bytes.U32(b, 4), Ssrc = Bytes.U32(b, 8),
            Payload = b.Slice(p, end - p).ToArray(),
            Csrc = csrc, Ext = ext, Padding = pad ? total - end : 0, HeaderLen = p
        };
    }

    /// <summary>Full header length incl. CSRC/ext without a full parse (no version check).</summary>
    public static int HeaderLength(ReadOnlySpan<byte> b)
    {
        if (b.Length < 12) throw new RtpException("short");
        int p = 12 + 4 * (b[0] & 15);
        if (b.Length < p) throw new RtpException("short csrc");
        if ((b[0] & 0x10) != 0)
        {
            if (b.Length < p + 4) throw new RtpException("short ext");
            p += 4 + Bytes.U16(b, p + 2) * 4;
            if (b.Length < p) throw new RtpException("short ext data");
        }
        return p;
    }
}
