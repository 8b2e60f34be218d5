using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;
using VelreVan.Calls;
using VelreVan.Diag;

namespace VelreVan.Check;

/// <summary>One analysed round trip of the echo-loop test, with the RTP figures gathered
/// alongside it.</summary>
/// <param name="AtMs">When the sweep finished.</param>
/// <param name="Sent">Markers played.</param>
/// <param name="Received">Of those, the ones heard back.</param>
/// <param name="DelayMedianMs">Median round trip in milliseconds, from the moment a marker
/// is played to the moment it comes back.</param>
/// <param name="DelayMinMs">Shortest round trip of the sweep.</param>
/// <param name="DelayMaxMs">Longest round trip of the sweep.</param>
/// <param name="DelayJitterMs">Spread of the round trip across the sweep.</param>
/// <param name="Fidelity">0..1 — how much of the played signal came back unchanged.</param>
/// <param name="LevelDb">Absolute level of what came back.</param>
/// <param name="SnrDb">Signal-to-noise ratio of the returned marker.</param>
/// <param name="HeardPbx">The dial tone made it back.</param>
/// <param name="RxLossPct">Packet loss on the receiving direction.</param>
/// <param name="TxLossPct">Packet loss on the sending direction.</param>
/// <param name="JitterMs">Observed arrival jitter.</param>
/// <param name="RttRtcpMs">Round trip as reported over RTCP.</param>
/// <param name="JitterBufferMs">Jitter buffer depth of the far end.</param>
/// <param name="ConcealedPct">Share of the played audio that had to be concealed.</param>
/// <param name="Codec">Negotiated codec name.</param>
/// <param name="MediaPath">Media path, relayed or direct.</param>
public sealed record EchoLoopReport(
    long AtMs,
    int Sent, int Received,
    double? DelayMedianMs, double? DelayMinMs, double? DelayMaxMs, double? DelayJitterMs,
    double? Fidelity, double? LevelDb, double? SnrDb,
    bool HeardPbx,
    double? RxLossPct = null, double? TxLossPct = null, double? JitterMs = null,
    double? RttRtcpMs = null, double? JitterBufferMs = null, double? ConcealedPct = null,
    string? Codec = null, string? MediaPath = null)
{
    /// <summary>Packets missing, as a share of everything played.</summary>
    public double LossPct => Sent == 0 ? 100 : (Sent - Received) * 100.0 / Sent;

    /// <summary>Nothing came back at all — not losses, an absence, and worth saying apart
    /// from a Fidelity of 0.</summary>
    public bool NoEcho => Received == 0;

    /// <summary>Estimated call quality: half the loop delay plus a fixed allowance, and the
    /// worse of the two RTP losses, or the marker loss when neither was reported.</summary>
    public VoiceQuality.Estimate Quality
    {
        get
        {
            // With no median delay there is no estimate. ToJson's pattern check then leaves "mos"
            // out.
            if (DelayMedianMs is not { } delay) return null!;
            // The median is a full round trip, so halving gives the one-way delay. The fixed 40 ms
            // is then added on top. For example, a median of 180 ms gives 90 + 40 = 130.
            double rtt = delay / 2.0 + 40.0;
            // This takes the worse direction. A missing side counts as 0 only when the other side
            // was reported, so rx 2.0 with tx absent gives 2.0.
            double? loss = RxLossPct is not null || TxLossPct is not null
                ? Math.Max(RxLossPct ?? 0, TxLossPct ?? 0)
                : null;
            // Marker loss is used only when neither RTP loss arrived. With Sent == 0 this is 100%.
            return VoiceQuality.Of(rtt, loss ?? LossPct);
        }
    }

    /// <summary>
    /// This rounds halves upward, so 2.5 becomes 3 and -2.5 becomes -2, unlike Math.Round's default
    /// half-to-even. The invariant culture keeps the digits free of locale formatting.
    /// </summary>
    internal static string Rounded(double v) => Math.Floor(v + 0.5).ToString("0", CultureInfo.InvariantCulture);

    /// <summary>One-line human-readable summary of the report.</summary>
    public string Summary
    {
        get
        {
            var sb = new StringBuilder("loop ");
            // A dash marks a missing median, so the rest of the line keeps its place.
            sb.Append(DelayMedianMs is { } d ? $"{Rounded(d)} мс" : "—");
            if (DelayMinMs is { } min && DelayMaxMs is { } max) sb.Append($" ({Rounded(min)}–{Rounded(max)}");
            if (DelayJitterMs is { } j) sb.Append($", ±{Rounded(j)}");
            if (DelayMinMs is not null) sb.Append(')');
            // Received/Sent is always shown, even for an empty report, which prints 0/0.
            sb.Append($" {Received}/{Sent}");
            if (Fidelity is { } f) sb.Append(" ρ" + f.ToString("0.00", CultureInfo.InvariantCulture));
            if (LevelDb is { } lvl) sb.Append($" lvl {Rounded(lvl)} дБ");
            if (SnrDb is { } snr) sb.Append($" snr {Rounded(snr)} дБ");
            if (!HeardPbx) sb.Append(" без гудка АТС");

            // The RTP section marker is always appended, even when no RTP figures arrived.
            sb.Append(" · rtp");
            if (RxLossPct is { } rx) sb.Append(" rx " + rx.ToString("0.0", CultureInfo.InvariantCulture) + "%");
            if (TxLossPct is { } tx) sb.Append(" tx " + tx.ToString("0.0", CultureInfo.InvariantCulture) + "%");
            if (JitterMs is { } jit) sb.Append($" jit {Rounded(jit)} мс");
            if (RttRtcpMs is { } rtt) sb.Append($" rtt {Rounded(rtt)} мс");
            if (Codec is not null) sb.Append(' ').Append(Codec);
            if (MediaPath is not null) sb.Append(' ').Append(MediaPath);
            return sb.ToString();
        }
    }

    /// <summary>An empty report — used when the evidence arrived but the analysis could not
    /// run, so the timeline still records that an exchange happened.</summary>
    public static EchoLoopReport Empty(long atMs) => new(atMs, 0, 0, null, null, null, null, null, null, null, false);

    /// <summary>Builds from one analysed exchange plus the packet facts that arrived.</summary>
    public static EchoLoopReport Of(long atMs, EchoLoopResult r, EchoLoopRtp? rtp) => new(
        atMs, r.Sent, r.Received,
        r.DelayMedianMs, r.DelayMinMs, r.DelayMaxMs, r.DelayJitterMs,
        r.Fidelity, r.LevelDb, r.SnrDb, r.HeardPbx,
        rtp?.RxLossPct, rtp?.TxLossPct, rtp?.JitterMs, rtp?.RttMs, rtp?.JitterBufferMs,
        rtp?.ConcealedPct, rtp?.Codec, rtp?.MediaPath);

    /// <summary>The report as a JSON entry. ``heardPbx`` is always written.</summary>
    public JsonObject ToJson()
    {
        // This uses the same half-up rounding as Rounded, but returns a number so the JSON holds
        // integers, not strings.
        int Round(double v) => (int)Math.Floor(v + 0.5);
        var j = new JsonObject
        {
            ["at"] = PhoneCheckRun.Iso(AtMs),
            ["sent"] = Sent,
            ["received"] = Received,
        };
        if (DelayMedianMs is { } md) j["loopMs"] = Round(md);
        if (DelayMinMs is { } dmin) j["loopMinMs"] = Round(dmin);
        if (DelayMaxMs is { } dmax) j["loopMaxMs"] = Round(dmax);
        if (DelayJitterMs is { } dj) j["loopJitterMs"] = Round(dj);
        // Fidelity is stored as a whole percent, so 0.874 becomes 87. The clamp keeps it within
        // 0..100 even if the input strays outside 0..1.
        if (Fidelity is { } f) j["fidelity"] = Math.Clamp(Round(f * 100), 0, 100);
        // Non-finite levels are skipped because JSON has no literal for infinity or NaN. Finite
        // values are clamped to -120..40 dB.
        if (LevelDb is { } lvl && double.IsFinite(lvl)) j["levelDb"] = Math.Clamp(Round(lvl), -120, 40);
        // SNR gets the same treatment: non-finite values are dropped, and the rest are clamped to
        // ±60 dB.
        if (SnrDb is { } snr && double.IsFinite(snr)) j["snrDb"] = Math.Clamp(Round(snr), -60, 60);
        j["heardPbx"] = HeardPbx;

        // Loss percentages are written unrounded. Delays are rounded to whole milliseconds.
        if (RxLossPct is { } rx) j["rxLossPct"] = rx;
        if (TxLossPct is { } tx) j["txLossPct"] = tx;
        if (JitterMs is { } jm) j["jitterMs"] = Round(jm);
        if (RttRtcpMs is { } rr) j["rttMs"] = Round(rr);
        if (JitterBufferMs is { } jb) j["jbMs"] = Round(jb);
        if (Codec is not null) j["codec"] = Codec;
        if (MediaPath is not null) j["mediaPath"] = MediaPath;
        // The MOS is rounded half-up to one decimal, so 3.86 becomes 3.9.
        if (Quality is { } mos) j["mos"] = Math.Floor(mos.Mos * 10 + 0.5) / 10;
        return j;
    }
}
