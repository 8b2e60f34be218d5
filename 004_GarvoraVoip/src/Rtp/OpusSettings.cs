using System;
using System.Collections.Generic;

namespace Garvora.Voip.Rtp;

/// <summary>Opus encoding knobs for both the encoder and fmtp negotiation.</summary>
/// <param name="Bitrate">Target bits/sec we send at.</param>
/// <param name="Complexity">Encoder complexity, 0–10.</param>
/// <param name="Fec">Inband FEC. Costs some bitrate and buys loss recovery.</param>
/// <param name="Dtx">Discontinuous transmission (skip silence frames). Off by default.</param>
/// <param name="ReceiveBitrate">What to ask the peer to send us. Opus's `maxaveragebitrate`. Defaults to the same
/// value as our own send rate, so the conversation is symmetric.</param>
public sealed record OpusSettings(int SampleRate = 48000,
                                  int Bitrate = 32_000, int ReceiveBitrate = 32_000,
                                  int Complexity = 8, bool Fec = true, bool Dtx = false)
{
    /// <summary>Defaults: 48 kHz, 32 kbps each way, complexity 8, FEC on, DTX off.</summary>
    public static readonly OpusSettings Default = new();
}

/// <summary>What the peer's Opus fmtp says, normalised by <see cref="OpusFmtp.Parse"/>. Out-of-range numbers have
/// already fallen back to their defaults.</summary>
public sealed record OpusRemoteParams(int MaxPlaybackRate = 48_000, int? MaxAverageBitrate = null,
                                      bool UseInbandFec = false, bool Cbr = false, bool Stereo = false, bool UseDtx = false);

/// <summary>Stateless Opus negotiation helpers: fmtp parsing and formatting, bitrate and bandwidth limits,
/// FEC detection.</summary>
public static class OpusFmtp
{
    /// <summary>Parses the peer's Opus fmtp (key=value pairs separated by ';').</summary>
    public static OpusRemoteParams Parse(string fmtp)
    {
        // Null, empty or blank input yields all defaults.
        if (string.IsNullOrWhiteSpace(fmtp)) return new();
        var kv = new Dictionary<string, string>();
        foreach (var kvp in fmtp.Split(';'))
        {
            var e = kvp.IndexOf('=');
            // Keys are lower-cased, but values are not. A later duplicate key overwrites an
            // earlier one, and a pair with no key before '=' is dropped.
            if (e > 0) kv[kvp[..e].Trim().ToLowerInvariant()] = kvp[(e + 1)..].Trim();
        }

        int? Num(string k) => kv.TryGetValue(k, out var v) && int.TryParse(v, out var n) ? n : null;
        // Only exactly "1" turns a flag on, so "true" or a missing key leaves it off.
        bool Flag(string k) => kv.TryGetValue(k, out var v) && v == "1";

        int? pb = Num("maxplaybackrate"), br = Num("maxaveragebitrate");
        return new OpusRemoteParams(
            MaxPlaybackRate: pb is >= 8000 and <= 48000 ? pb.Value : 48_000,
            MaxAverageBitrate: br is >= 6000 and <= 510_000 ? br : null,
            UseInbandFec: Flag("useinbandfec"),
            Cbr: Flag("cbr"),
            Stereo: Flag("stereo"),
            UseDtx: Flag("usedtx"));
    }

    /// <summary>Our fmtp, telling the peer how to send to us.</summary>
    public static string Ours(OpusSettings s) => $"useinbandfec=1;maxaveragebitrate={s.ReceiveBitrate};stereo=0;sprop-stereo=0"
        + (s.SampleRate == 16_000 ? ";maxplaybackrate=16000;sprop-maxcapturerate=16000" : ""); // don't claim more than wideband if we're running at 16 kHz

    /// <summary>Opus's bandwidth token for the lower of the peer's playback rate and our sample rate.</summary>
    public static Concentus.Enums.OpusBandwidth MaxBandwidth(int maxPlaybackRate, int sampleRate)
    {
        var bw = Math.Min(maxPlaybackRate, sampleRate);
        return bw <= 8000 ? Concentus.Enums.OpusBandwidth.OPUS_BANDWIDTH_NARROWBAND :
               bw <= 12_000 ? Concentus.Enums.OpusBandwidth.OPUS_BANDWIDTH_MEDIUMBAND :
               bw <= 16_000 ? Concentus.Enums.OpusBandwidth.OPUS_BANDWIDTH_WIDEBAND :
               bw <= 24_000 ? Concentus.Enums.OpusBandwidth.OPUS_BANDWIDTH_SUPERWIDEBAND :
                              Concentus.Enums.OpusBandwidth.OPUS_BANDWIDTH_FULLBAND;
    }

    /// <summary>Bits/sec to encode at — our target, capped by what the peer says it can receive.</summary>
    public static int Bitrate(OpusSettings s, OpusRemoteParams r)
    {
        // With a 32000 target and a peer cap of 24000, the result is 24000.
        var want = r.MaxAverageBitrate is { } cap ? Math.Min(s.Bitrate, cap) : s.Bitrate;
        // A target of 4000 comes out as 6000.
        return Math.Clamp(want, 6_000, 510_000); // Opus's own envelope
    }

    /// <summary>Expected packet loss in percent for the encoder, from a loss fraction. At least 5 when FEC is on
    /// (0 when off), at most 30.</summary>
    public static int LossPercent(double fraction, bool fec) => Math.Clamp((int)Math.Ceiling(fraction * 100), fec ? 5 : 0, 30);

    /// <summary>Does <paramref name="packet"/> (RFC 6716) carry SILK in-band FEC (LBRR)?</summary>
    /// <remarks>Reads the LBRR flag that follows the per-frame VAD bits at the start of the first frame's data;
    /// for stereo the side channel's LBRR flag is checked too.</remarks>
    /// <param name="packet">Whole packet including the TOC byte.</param>
    public static bool HasFec(ReadOnlySpan<byte> packet)
    {
        // Any exception from the parsing below counts as "no FEC" rather than reaching the caller.
        try
        {
            if (packet.Length < 2) return false;
            var toc = packet[0];
            if ((toc & 0x80) != 0) return false; // CELT-only config, no SILK layer
            var fStart = FirstFrame(packet);
            if (fStart < 0 || fStart >= packet.Length) return false;
            var spf = Concentus.Structs.OpusPacketInfo.GetNumSamplesPerFrame(packet, 48_000);
            // Packet samples at 48 kHz become a count of 20 ms SILK frames, e.g. 960 gives 1 and
            // 2880 gives 3; 10 ms (480) gives 0, so it is raised to 1.
            var framesPerPacket = Math.Max(1, spf * 50 / 48_000); // number of 20 ms SILK frames

            var stereo = (toc & 0b100) != 0; // same bit loc in every mode

            var first = packet[fStart];
            // The first byte starts with one VAD bit per frame and then the LBRR flag, so with 2
            // frames the mid flag sits at bit 5.
            var fec = ((first >> (7 - framesPerPacket)) & 1) != 0;          // mid channel LBRR flag
            // The side channel's VAD bits and LBRR flag follow the mid channel's, e.g. bit 4 for 1
            // frame and bit 2 for 2 frames.
            if (stereo) fec |= ((first >> (6 - 2 * framesPerPacket)) & 1) != 0; // side channel LBRR flag
            return fec;
        }
        catch (Exception) { return false; }
    }

    // Offset of the first frame's data: past the TOC, and for code 2 the first frame's length, for code 3 the
    // frame count byte, the padding length and the VBR frame sizes (RFC 6716 §3.2).
    static int FirstFrame(ReadOnlySpan<byte> p)
    {
        switch (p[0] & 3)
        {
            case 0:
            case 1:
                return 1;
            case 2:
                return p.Length < 2 ? -1 : (p[1] >= 252 ? 3 : 2); // first frame length takes one or two bytes
        }

        // byte 1 = 6-bit frame count, bit 6 = padding, bit 7 = VBR. Then padding length, then per-frame sizes.
        if (p.Length < 2) return -1;
        var count = p[1] & 0b111_111;
        // A code 3 packet with zero frames has no first frame to read.
        if (count == 0) return -1;
        var o = 2;
        if ((p[1] & 0b1_000_000) != 0)
        {
            while (o < p.Length && p[o] == 255) o++; // padded
            // The count ends at the first byte that is not 255, which is consumed here.
            o++; // the byte that ends the padding length
        }
        if ((p[1] & 0b10_000_000) != 0)
            for (var t = 0; t < count - 1; t++) // VBR: sizes of every frame but the last
            {
                if (o >= p.Length) return -1;
                // A size of 252 or more takes a second byte.
                o += p[o] < 252 ? 1 : 2;
            }
        return o;
    }
}
