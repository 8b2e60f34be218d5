using System.Text;

namespace Garvora.Voip.Rtp;

/// <summary>
/// RTP control packets. Only what’s needed for loss / jitter / round-trip feedback: SR, RR, BYE, SDES (CNAME mandatory for receiver
/// reports). None of the extended profiles.
/// </summary>
public abstract record RtcpPacket {
    public string TypeName => this is Sr ? "SR" : this is Rr ? "RR" : this is Sdes ? "SDES" : this is Bye ? "BYE" :
        this is Other o ? $"PT{o.Pt}" : "?";

    /// <summary>Sender report (200).</summary>
    /// <param name="Ssrc">The sender's ssrc.</param>
    /// <param name="NtpSec">The sender clock in the NTP format (seconds since 1900).</param>
    /// <param name="NtpFrac">The last part of the NTP time (2^-32s).</param>
    /// <param name="RtpTs">The same moment as NTP in the RTP timestamp clock.</param>
    /// <param name="PacketCount">Total packets sent</param>
    /// <param name="OctetCount">Sum of payload bytes</param>
    /// <param name="Reports">The loss/jitter statements about the inbound reports attached to this report.</param>
    public sealed record Sr(uint Ssrc, uint NtpSec, uint NtpFrac, uint RtpTs, uint PacketCount, uint OctetCount,
        IReadOnlyList<ReportBlock> Reports) : RtcpPacket;

    /// <summary>Receiver report (201).</summary>
    /// <param name="Ssrc">The reporter's ssrc.</param>
    public sealed record Rr(uint Ssrc, IReadOnlyList<ReportBlock> Reports) : RtcpPacket;

    public sealed record Sdes(uint Ssrc, string? Cname) : RtcpPacket;

    public sealed record Bye(uint? Ssrc) : RtcpPacket;

    public sealed record Other(int Pt) : RtcpPacket;
}

public static class Rtcp {
    public const int PtSr = 200;
    public const int PtRr = 201;
    public const int PtSdes = 202;
    public const int PtBye = 203;

    /// <summary>
    /// Control packet types sit in 192..223 in the second byte, which is how they are told apart
    /// from media packets on a shared port.
    /// </summary>
    public static bool LooksLikeRtcp(ReadOnlySpan<byte> b)
        => b.Length >= 8 && b[1] is >= 192 and <= 223;

    private static byte[] Header(int pt, int count, int words) {
        byte[] b = [(byte)(0x80 | count), (byte)pt, 0, 0];
        // The length field counts 32-bit words minus one, including the header word.
        Bytes.Put16(b, 2, words - 1);
        return b;
    }

    private static byte[] Block(ReportBlock r) {
        byte[] v = new byte[24];
        Bytes.Put32(v, 0, r.Ssrc);
        v[4] = (byte)r.FractionLost;
        // Cumulative loss is a signed 24-bit field, so it is clamped to that range and kept as
        // two's complement; -1 is written as 0xffffff.
        int c = int.Clamp(r.CumulativeLost, -0x800000, 0x7fffff) & 0xffffff;
        v[5] = (byte)(c >> 16);
        v[6] = (byte)(c >> 8);
        v[7] = (byte)c;
        Bytes.Put32(v, 8, r.ExtHighestSeq);
        Bytes.Put32(v, 12, r.Jitter);
        Bytes.Put32(v, 16, r.Lsr);
        Bytes.Put32(v, 20, r.Dlsr);
        return v;
    }

    private static ReportBlock ParseBlock(ReadOnlySpan<byte> b, int o) {
        int c = (b[o + 5] << 16) | (b[o + 6] << 8) | b[o + 7];
        // Sign-extends the 24-bit field, so 0xffffff reads back as -1.
        if ((c & 0x800000) != 0) c -= 0x1000000;
        return new ReportBlock(Bytes.U32(b, o), b[o + 4], c, Bytes.U32(b, o + 8), Bytes.U32(b, o + 12),
            Bytes.U32(b, o + 16), Bytes.U32(b, o + 20));
    }

    //  --- building ----------------------------------------------------------

    public static byte[] BuildSr(RtcpPacket.Sr p) {
        byte[] sender = new byte[24];
        Bytes.Put32(sender, 0, p.Ssrc);
        Bytes.Put32(sender, 4, p.NtpSec);
        Bytes.Put32(sender, 8, p.NtpFrac);
        Bytes.Put32(sender, 12, p.RtpTs);
        Bytes.Put32(sender, 16, p.PacketCount);
        Bytes.Put32(sender, 20, p.OctetCount);
        //  7 = header word + six words of sender info
        return [..Header(PtSr, p.Reports.Count, 7 + 6 * p.Reports.Count), ..sender, ..p.Reports.SelectMany(Block)];
    }

    public static byte[] BuildRr(RtcpPacket.Rr p) {
        byte[] self = new byte[4];
        Bytes.Put32(self, 0, p.Ssrc);
        // 2 = header word + reporter ssrc.
        return [..Header(PtRr, p.Reports.Count, 2 + 6 * p.Reports.Count), ..self, ..p.Reports.SelectMany(Block)];
    }

    /// <summary>Our own identity, which the other side knows us by.</summary>
    public static byte[] BuildSdesCname(uint ssrc, string cname) {
        byte[] n = Encoding.UTF8.GetBytes(cname);
        // The item length is a single byte, so the name is cut to 255 bytes.
        if (n.Length > 255) n = n[..255];
        byte[] chunk = new byte[6 + n.Length + 1]; //  ssrc, type, len, name, null end; padded to 32 bits below
        Bytes.Put32(chunk, 0, ssrc);
        chunk[4] = 1;
        chunk[5] = (byte)n.Length;
        n.CopyTo(chunk, 6);
        // Rounds up to a 32-bit boundary, and the extra zero bytes also end the item list. A
        // 6-byte name makes a 13-byte chunk, padded to 16.
        byte[] padded = new byte[(chunk.Length + 3) / 4 * 4];
        chunk.CopyTo(padded, 0);
        return [..Header(PtSdes, 1, 1 + padded.Length / 4), ..padded];
    }

    public static byte[] BuildBye(uint ssrc) {
        byte[] body = new byte[4];
        Bytes.Put32(body, 0, ssrc);
        return [..Header(PtBye, 1, 2), ..body];
    }

    public static byte[] Build(RtcpPacket p) => p switch {
        RtcpPacket.Sr s => BuildSr(s),
        RtcpPacket.Rr r => BuildRr(r),
        RtcpPacket.Sdes sdes => BuildSdesCname(sdes.Ssrc, sdes.Cname ?? ""),
        RtcpPacket.Bye bye => BuildBye(bye.Ssrc ?? 0),
        _ => throw new ArgumentException($"build {p.TypeName}")
    };

    //  --- parsing -----------------------------------------------------------

    /// <summary>Parse one or several packets (compound). Unknown types stay as the raw type only.</summary>
    public static List<RtcpPacket> Parse(ReadOnlySpan<byte> b) {
        int total = b.Length, o = 0;
        List<RtcpPacket> list = new(2);
        while (o < total) {
            if (total - o < 4) throw new RtpException("short rtcp");
            if (b[o] >> 6 != 2) throw new RtpException("rtcp version");
            // The declared length is used to step over each packet in a compound.
            int count = b[o] & 0x1f, pt = b[o + 1], len = (Bytes.U16(b, o + 2) + 1) * 4;
            // Checked before any field is read, so a truncated packet throws instead of reading
            // past the buffer.
            if (o + len > total) throw new RtpException("rtcp length");
            switch (pt) {
                case PtSr: {
                    // 28 = 4-byte header + 24 bytes of sender info.
                    if (len < 28 + 24 * count) throw new RtpException("rtcp length");
                    List<ReportBlock> reports = new();
                    for (int i = 0; i < count; i++) reports.Add(ParseBlock(b, o + 28 + 24 * i));
                    list.Add(new RtcpPacket.Sr(Bytes.U32(b, o + 4), Bytes.U32(b, o + 8), Bytes.U32(b, o + 12),
                        Bytes.U32(b, o + 16), Bytes.U32(b, o + 20), Bytes.U32(b, o + 24), reports));
                    break;
                }
                case PtRr: {
                    if (len < 8 + 24 * count) throw new RtpException("rtcp length");
                    List<ReportBlock> reports = new();
                    for (int i = 0; i < count; i++) reports.Add(ParseBlock(b, o + 8 + 24 * i));
                    list.Add(new RtcpPacket.Rr(Bytes.U32(b, o + 4), reports));
                    break;
                }
                case PtSdes: {
                    if (len < 8) throw new RtpException("rtcp length");
                    uint s = Bytes.U32(b, o + 4);
                    string? cname = null;
                    // Only the first item is read, and only when it is a CNAME (type 1).
                    if (len >= 10 && b[o + 8] == 1) {
                        byte l = b[o + 9];
                        if (10 + l <= len) cname = Encoding.UTF8.GetString(b.Slice(o + 10, l));
                    }
                    list.Add(new RtcpPacket.Sdes(s, cname));
                    break;
                }
                case PtBye:
                    // A BYE with a count of 0 carries no ssrc.
                    list.Add(new RtcpPacket.Bye(count > 0 && len >= 8 ? Bytes.U32(b, o + 4) : null));
                    break;
                default:
                    list.Add(new RtcpPacket.Other(pt));
                    break;
            }

            o += len;
        }

        return list;
    }

    //  --- numbers -----------------------------------------------------------

    /// <summary>RFC 3550 appendix A.3: fraction = lost * 256 / expected over the interval since the previous report.</summary>
    public static int FractionLost(long expectedInterval, long receivedInterval) {
        long lost = expectedInterval - receivedInterval;
        // Example: expected 100 and received 90 give 10 * 256 / 100 = 25. Duplicates can make lost
        // negative, which reports 0.
        return expectedInterval == 0 || lost <= 0 ? 0 : (int)Math.Min(lost * 256 / expectedInterval, 255);
    }

    /// <summary>
    /// Round trip in milliseconds. <paramref name="a" /> is the middle 32 bits of our NTP at arrival.
    /// <see langword="null" /> when the peer hasn't heard any report from us yet (lsr = 0).
    /// </summary>
    public static long? RttMs(uint a, uint lsr, uint dlsr) {
        if (lsr == 0) return null;
        // Wrapping subtraction in 1/65536 s units, so an arrival time that has rolled past the
        // 32-bit boundary still gives a small positive delay.
        int v = unchecked((int)(a - lsr - dlsr));
        // Up to about 10 ms negative (655/65536 s) is treated as jitter and reported as 0;
        // anything more negative gives no result.
        if (v < 0) return v > -655 ? 0 : null; //  clock weird or stale, no point reporting
        // Example: v = 6554 gives 6554 * 1000 / 65536, about 100 ms.
        return (long)Math.Round(v * 1000.0 / 65536.0, MidpointRounding.AwayFromZero);
    }

    /// <summary>NTP seconds and fraction for a unix wall-clock moment (seconds count from 1900, fraction is 2^-32s).</summary>
    public static (uint Sec, uint Frac) NtpOf(long unixMs) {
        // 2208988800 is the number of seconds from 1900 to 1970.
        long sec = unixMs / 1000 + 2208988800;
        // Example: unixMs = 1500 gives sec = 2208988801 and frac = (500 << 32) / 1000 =
        // 0x80000000, half a second.
        long frac = ((unixMs % 1000) << 32) / 1000;
        return ((uint)(sec & 0xffffffff), (uint)(frac & 0xffffffff));
    }

    /// <summary>Middle 32 bits of the full 64-bit NTP form used for LSR/DLSR and RTT (RFC 3550 6.4.1).</summary>
    public static uint NtpMiddle(uint sec, uint frac) => unchecked((sec << 16) | (frac >> 16));
}
