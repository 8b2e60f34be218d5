using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Calls;

/// <summary>
/// How good did the call sound? Grades the quality from the one-way delay and the packet loss
/// over <b>five</b> levels: Excellent, Good, Fair, Poor and Bad. An R score is worked out from
/// the delay and loss impairments and turned into a MOS, and the MOS picks the level.
/// </summary>
public static class VoiceQuality
{
    /// <summary>
    /// The grade a MOS falls in, judged by the MOS rounded to a tenth (<see cref="ShownMos"/>).
    /// </summary>
    public enum Level
    {
        /// <summary>Sat on top of an <c>Excellent</c> mark — score &gt;= 4.3 ("Delightful").</summary>
        Excellent,

        /// <summary>Above <c>Fair</c>'s mark — score &gt;= 4 ("Enjoyable").</summary>
        Good,

        /// <summary>Above <c>Poor</c>'s mark — score &gt;= 3.6 ("Some are dissatisfied").</summary>
        Fair,

        /// <summary>Above <c>Bad</c>'s mark — score &gt;= 3.1 ("Many users are dissatisfied").</summary>
        Poor,

        /// <summary>The stream is opaque — score &lt; 3.1 ("Nearly all users are dissatisfied").</summary>
        Bad,
    }

    /// <summary>
    /// Delay added by the device's own audio path, in milliseconds.
    /// </summary>
    public const double DeviceAudioMs = 40;

    /// <summary>
    /// Delay added by the codec, in milliseconds.
    /// </summary>
    public const double CodecMs = 40;

    // Loss percentage at which the loss impairment reaches half of its ceiling of 95.
    private const double Bpl = 20;

    /// <summary>
    /// Reads a figure to a tenth, halves going up — <c>ShownMos(4.25)</c> is 4.3.
    /// </summary>
    public static double ShownMos(double mos) => Math.Floor((mos * 10) + 0.5) / 10;

    /// <summary>
    /// The level is judged on the MOS rounded to a tenth, so 4.26 shows as 4.3 and grades
    /// Excellent, matching the shown figure. Thresholds must stay ascending for this chain to work.
    /// </summary>
    public static Level LevelOf(double mos)
    {
        double shown = ShownMos(mos);

        return shown >= Thresholds[3] ? Level.Excellent // 4.3
             : shown >= Thresholds[2] ? Level.Good      // 4.0
             : shown >= Thresholds[1] ? Level.Fair      // 3.6
             : shown >= Thresholds[0] ? Level.Poor      // 3.1
             : Level.Bad;
    }

    /// <summary>
    /// What a one-way delay and a packet loss percentage make of the call. A missing or negative
    /// delay counts as none; the loss is clamped to 0–100.
    /// </summary>
    public static Estimate Of(double? oneWayMs, double lossPct)
    {
        // A null or negative delay counts as zero delay, but the Estimate still carries the raw
        // value.
        double delay = Math.Max(oneWayMs ?? 0, 0);

        // 0.024 per millisecond, plus 0.11 for every millisecond beyond 177.3
        double d = (0.024 * delay) + (delay > 177.3 ? 0.11 * (delay - 177.3) : 0);

        // Out-of-range loss is clamped to 0–100, and the clamped figure is what the Estimate
        // reports.
        double percent = Math.Clamp(lossPct, 0, 100);

        // The impairment rises steeply at first and then flattens. At 20% it is 95*20/40 = 47.5,
        // and at 100% it is about 79.2, so it never reaches 95.
        double loss = 95 * percent / (percent + Bpl);

        // With a 100 ms delay and no loss, d is 2.4 and R is 90.8. Heavy delay plus heavy loss
        // drives R to its floor of 0.
        double r = Math.Clamp(93.2 - d - loss, 0, 100);

        // R of 0 maps straight to a MOS of 1, and the cubic is held within 1–4.5. For R 90.8: 1 +
        // 3.178 + 0.180 gives about 4.36, which grades Excellent.
        double mos = r <= 0 ? 1 : Math.Clamp(1 + (0.035 * r) + (7E-6 * r * (r - 60) * (100 - r)), 1, 4.5);

        return new Estimate(r, mos, LevelOf(mos), oneWayMs, percent);
    }

    /// <summary>
    /// The figure a call's statistics carry: half the round trip, twice the jitter and the
    /// device's audio delay. Without a round trip the delay counts as none.
    /// </summary>
    public static Estimate? OfCall(double lossPct, double? jitterMs, double? rttMs) => Of(rttMs / 2 + (2 * (jitterMs ?? 0)) + DeviceAudioMs, lossPct);

    /// <summary>
    /// What a call's network carries to, over the streams it sends and hears: the <b>worst</b>
    /// loss of them, so one stalled stream reads as a stalled call rather than a flawless
    /// average. Null when there are no streams.
    /// </summary>
    public static Estimate? OfNetwork(double? rttMs, double? jitterMs,
                                      IReadOnlyCollection<double> losses)
        => losses.Count == 0
           ? null
           : Of(rttMs / 2 + (2 * (jitterMs ?? 0)) + DeviceAudioMs + CodecMs, losses.Max());

    /// <summary>
    /// The lowest MOS of Poor, Fair, Good and Excellent, in that order.
    /// </summary>
    public static readonly double[] Thresholds = [3.1, 3.6, 4, 4.3];

    /// <summary>
    /// One reading of a call: the R score, the MOS, its level, the one-way delay it was read at
    /// and the clamped loss percentage.
    /// </summary>
    public sealed record Estimate(double R, double Mos, Level Level, double? OneWayMs, double LossPct);
}
