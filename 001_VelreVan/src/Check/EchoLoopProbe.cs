using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.Check;

//
// Same-device audio loopback: does this phone's own speaker → microphone path work?
//
// The device emits a train of windowed chirp bursts, alternately rising and falling;
// its microphone records them.  Each burst's start on the transmit stream is mapped
// onto the recording's frame axis through the two streams' clocks, each of which is
// the median offset between that stream's sample time and the caller's monotonic
// clock.  Every burst is then matched against a chirp template around that position,
// refined to an eighth of a sample, and the delays of the bursts that match are
// summarised together with the recorded level and the noise floor between bursts.
//
// Everything here is pure: the caller supplies the sample streams, their rates and a
// monotonic clock reading in nanoseconds; the analysis runs after the capture.
//

public sealed class EchoLoopProbe
{
    public const int RxRate = 8000;
    public const int MaxSeconds = 30;
    private const int MaxBlocks = 6000;
    private const double MinDelayMs = 5;
    public const double SnrCapDb = 60;
    public const double LoudRms = 150;
    private const double FLo = 400;
    private const double FHi = 3200;
    private const int Phases = 8;                        // template grid spacing: 1/8 sample

    private readonly float[] _rxRec;
    private int _rxLen;
    private double _rxAcc;
    private int _rxAccN;
    private int _rxDecim;
    private readonly Clock _rxClock;
    private long _rxLoudAt;
    private long _rxLastLoudWallNs;
    private long _rxFirstNs;
    private readonly Clock _txClock;
    private double _txT;
    private volatile bool _signalRequested;
    private volatile bool _signalDone;
    private volatile bool _stopped;
    private double[]? _burstAt;
    private double _txSec;

    public EchoLoopProbe(EchoLoopConfig? config = null)
    {
        Config = config ?? new EchoLoopConfig();
        _rxRec = new float[RxRate * MaxSeconds];   // 30 s at 8 kHz, 960 kB
        _rxClock = new Clock();
        _rxLoudAt = -1;
        _txClock = new Clock();
        _txT = -1;
    }

    public EchoLoopConfig Config { get; }

    private double[] BurstAt =>
        _burstAt ??= Enumerable.Repeat(-1.0, Config.Bursts).ToArray();

    public bool SignalDone => _signalDone;  // burst train complete (a thread crossing)

    // ------------------------------------------------------------------
    // Feed: one stream's delivered audio, plus one clock read at the same moment
    // ------------------------------------------------------------------

    public void OnTx(Span<float> buf, int rate, long nowNs)
    {
        if (_stopped || rate <= 0)
            return;
        // The clock pair is recorded for every block, even before the signal starts, so the
        // transmit offset reflects the whole stream.
        _txClock.Add(_txSec, nowNs);
        var blockStart = _txSec;                 // this block's first sample, on its own clock
        _txSec += (double)buf.Length / rate;
        if (!_signalRequested || _signalDone)
            return;
        if (_txT < 0)
            _txT = 0;

        var c = Config;
        var totalSec = c.TotalMs / 1000.0;
        var burstAt = BurstAt;
        for (var i = 0; i < buf.Length; i++)
        {
            var t = _txT + i / (double)rate;
            float s = 0;
            var u = t - c.LeadMs / 1000.0;
            if (u >= 0)
            {
                // Example: LeadMs 200, PeriodMs 250, t 0.7 s gives u 0.5 s and k 2, burst 2
                // starting at its period's beginning.
                var k = (int)(u * 1000.0 / c.PeriodMs);
                if (k < c.Bursts)
                {
                    var within = u - k * c.PeriodMs / 1000.0;
                    if (within < c.ChirpMs / 1000.0)
                    {
                        // Only the first sample inside burst k records its start, so a burst
                        // spanning two blocks keeps its earliest time.
                        if (burstAt[k] < 0)          // start of burst k, transmit clock
                            burstAt[k] = blockStart + i / (double)rate;
                        // Even bursts rise from FLo to FHi and odd bursts fall, matching templ[k %
                        // 2] in the analysis.
                        s = (float)(c.Amplitude * Chirp(within, (k % 2) == 0, c.ChirpMs / 1000.0));
                    }
                }
            }
            buf[i] = s;
        }
        _txT += buf.Length / (double)rate;
        // Done is set once the generated time passes TotalMs, even if that lands partway through
        // the last block.
        if (_txT >= totalSec)
            _signalDone = true;      // the burst train is complete
    }

    public void OnRx(ReadOnlySpan<float> buf, int rate, long nowNs)
    {
        if (_stopped || rate <= 0)
            return;
        if (_rxFirstNs == 0)
            _rxFirstNs = nowNs;
        // Input is block-averaged down to about RxRate by integer division; a rate below RxRate
        // keeps every sample, and a rate like 44100 gives 5, so the recording runs slightly fast
        // against RxRate.
        var decim = Math.Max(1, rate / RxRate);
        // The clock pairs are taken at the start of the block, so partly accumulated input samples
        // count as a fraction of an output frame. Example: _rxLen 800, 3 of 6 samples pending,
        // decim 6 gives 800.5 / 8000 s.
        _rxClock.Add((_rxLen + _rxAccN / (double)decim) / RxRate, nowNs);
        double energy = 0;
        foreach (var v in buf)
        {
            energy += v * v;
            _rxAcc += v;
            if (++_rxAccN < decim) continue;
            // Past MaxSeconds of recording, further frames are dropped, but the accumulator still
            // resets so the clock pairs keep advancing.
            if (_rxLen < _rxRec.Length) _rxRec[_rxLen++] = (float)(_rxAcc / _rxAccN);
            _rxAcc = 0;
            _rxAccN = 0;
        }
        _rxDecim = decim;
        // Loud = well above the noise floor.
        if (Math.Sqrt(energy / Math.Max(1, buf.Length)) <= LoudRms)
            return;
        if (_rxLoudAt < 0)
            _rxLoudAt = nowNs;
        _rxLastLoudWallNs = nowNs;
    }

    public bool HeardSomething => _rxLoudAt >= 0;

    /// <summary>Ms since the last loud moment, or -1 if it has never heard anything.</summary>
    public long QuietForMs(long nowNs) =>
        _rxLoudAt < 0 ? -1 : (nowNs - _rxLastLoudWallNs) / 1_000_000;

    public bool RxFlowing => _rxFirstNs != 0;

    public void StartSignal() => _signalRequested = true;

    public void Stop() => _stopped = true;

    // ------------------------------------------------------------------
    // Analysis: after the capture, not under the device's timers
    // ------------------------------------------------------------------

    public EchoLoopResult Analyze()
    {
        Stop();
        var txOff = _txClock.Offset();
        var rxOff = _rxClock.Offset();
        var burstAt = BurstAt;

        // Each burst's start on the transmit clock, carried through both clocks'
        // offsets onto the recording's frame axis; -1 where it cannot be placed.
        var peaks = new double[Config.Bursts];
        for (var k = 0; k < peaks.Length; k++)
            peaks[k] = burstAt[k] < 0 || !txOff.HasValue || !rxOff.HasValue
                ? -1
                : (txOff.Value + burstAt[k] * 1e9 - rxOff.Value) / 1e9 * RxRate;

        if (!txOff.HasValue || !rxOff.HasValue)
        {
            // Still report how many bursts went out even when the timings could not
            // be joined.
            var tx = burstAt.Count(a => a >= 0);
            return new(
                tx, 0, Array.Empty<double>(), Enumerable.Repeat(0.0, tx).ToList(),
                null, null, null, null, null, null, null, _rxLoudAt >= 0);
        }
        return Analyze(Config, _rxRec, _rxLen, Math.Max(1, _rxDecim), peaks, _rxLoudAt >= 0);
    }

    /// <summary>
    /// The same analysis over a recording whose burst positions are already known,
    /// given in the recording's input frames and divided down by <paramref name="step"/>.
    /// A burst whose position is absent is passed as -1 and stays absent here.
    /// </summary>
    public static EchoLoopResult AnalyzeAligned(
        EchoLoopConfig config, float[] rec, int len, int step,
        System.Collections.Generic.IReadOnlyList<double> burstFrames, bool heard)
    {
        var peaks = new double[config.Bursts];
        for (var k = 0; k < peaks.Length; k++)
            peaks[k] = k < burstFrames.Count && burstFrames[k] >= 0 ? burstFrames[k] / Math.Max(1, step) : -1;
        return Analyze(config, rec, len, Math.Max(1, step), peaks, heard);
    }

    /// <summary>The state one analysis run shares between its steps.</summary>
    private sealed class Work
    {
        public int len;
        public int tLen;
        public float[] rec = null!;
        public double[] sq = null!;
        public double[] bases = null!;
        public float[][][] templ = null!;
        public double[] delays = null!;

        /// <summary>Correlation of the window at <paramref name="i"/> with a unit-norm template, normalised by the window's energy.</summary>
        public double Score(int i, float[] t)
        {
            // Windows that would run past the recording score 0, which can never beat a real
            // positive match.
            if (i < 0 || i > len - tLen)
                return 0;
            double dot = 0;
            for (var j = 0; j < tLen; j++)
                dot += rec[i + j] * t[j];
            var energy = sq[i + tLen] - sq[i];
            // Near-silent windows score 0 so that division by a tiny energy cannot produce a
            // spurious peak.
            return energy <= 1e-6 ? 0 : dot / Math.Sqrt(energy);
        }

        /// <summary>
        /// The best match of burst <paramref name="k"/> between the two delays, refined to
        /// an eighth of a sample: its delay in ms and its score, or null.
        /// </summary>
        public (double DelayMs, double Score)? Locate(int k, double fromMs, double toMs)
        {
            var b = bases[k];
            if (b < 0)
                return null;
            // Search bounds are in recording frames, from the burst's base plus the delay range,
            // clipped to windows that fit.
            var from = Math.Max(0, (int)(b + fromMs * RxRate / 1000.0));
            var to = Math.Min(len - tLen, (int)(b + toMs * RxRate / 1000.0));
            if (to <= from)
                return null;
            var phases = templ[k % 2];
            double best = -1;
            var at = -1;
            // The coarse pass uses only the zero-shift template; if every score is 0, at stays at
            // the first frame, not -1.
            for (var i = from; i <= to; i++)
            {
                var s = Score(i, phases[0]);
                if (s > best)
                {
                    best = s;
                    at = i;
                }
            }
            if (at < 0)
                return null;
            double pos = at;
            // Fractional refinement checks the neighbours of the coarse peak at every
            // eighth-sample template shift, keeping only a strict improvement.
            for (var i = at - 1; i <= at + 1; i++)
            {
                for (var p = 0; p < Phases; p++)
                {
                    var s = Score(i, phases[p]);
                    if (s > best)
                    {
                        best = s;
                        pos = i + p / (double)Phases;
                    }
                }
            }
            // The delay is measured from the burst's mapped base, so it absorbs any mismatch
            // between the two clocks.
            return ((pos - b) * 1000.0 / RxRate, best);
        }

        /// <summary>
        /// The shape argument is unused; this signature only lets shape.Where select by index.
        /// </summary>
        public bool IsMatched(double shape, int i) => !double.IsNaN(delays[i]);
    }

    public static EchoLoopResult Analyze(
        EchoLoopConfig c, float[] rec, int len, int step, double[] bases, bool heard)
    {
        var w = new Work { len = len, rec = rec, bases = bases };
        var tx = bases.Count(b => b >= 0);
        if (tx == 0 || len == 0)
            return new(
                tx, 0, Array.Empty<double>(), Enumerable.Repeat(0.0, tx).ToList(),
                null, null, null, null, null, null, null, heard);

        // Example: ChirpMs 100 gives a tLen of 800 frames.
        w.tLen = c.ChirpMs * RxRate / 1000;
        w.templ = new float[2][][];
        for (var ph = 0; ph < 2; ph++)
        {
            w.templ[ph] = new float[Phases][];
            for (var k = 0; k < Phases; k++)
                w.templ[ph][k] = Template(ph == 0, w.tLen, step, k / (double)Phases);
        }

        // The RMS of an undistorted arrival at unit amplitude.
        var rms = TemplateRms(true, w.tLen, step);
        // Prefix energy sums make any window's energy O(1).
        w.sq = new double[len + 1];
        for (var i = 0; i < len; i++)
            w.sq[i + 1] = w.sq[i] + w.rec[i] * (double)w.rec[i];

        // Per burst: the sample whose window is most chirp-like, then refined to an
        // eighth of a sample.
        w.delays = Enumerable.Repeat(double.NaN, c.Bursts).ToArray();
        var shape = new double[c.Bursts];
        double? burstFrame = null;
        for (var k = 0; k < c.Bursts; k++)
        {
            // No burst located yet: search the whole plausible window.  Once one has
            // been located, every other burst is searched only within RefineMs of its
            // delay.
            var hit = burstFrame == null
                ? w.Locate(k, MinDelayMs, c.MaxDelayMs)
                : w.Locate(
                    k, Math.Max(MinDelayMs, burstFrame.Value - c.RefineMs),
                    burstFrame.Value + c.RefineMs);
            if (hit is not (var d, var rho))
                continue;
            // Clamped to 0..1: a negative correlation counts as no likeness at all.
            shape[k] = Math.Clamp(rho, 0, 1);
            // A burst below DetectRho still keeps its shape score but is left out of the delays
            // and cannot anchor the search.
            if (rho < c.DetectRho)
                continue;
            w.delays[k] = d;
            burstFrame ??= d;
        }

        // How chirp-like each burst's arrival was: the normalised correlation at its peak.
        var shapes = shape.Take(bases.Count(v => v >= 0)).ToList();
        var hits = w.delays.Where(d => !double.IsNaN(d)).ToList();
        if (hits.Count == 0)
        {
            return new(
                bases.Count(v => v >= 0), 0, Array.Empty<double>(), shapes,
                null, null, null, null, null, null, null, heard);
        }
        var hitSorted = hits.OrderBy(d => d).ToList();
        // The upper median of the sorted delays; with an even count it takes the later of the
        // middle two.
        var reference = hitSorted[hitSorted.Count / 2];

        // How much the delay changes from one burst to the next, taken only between
        // neighbouring bursts that were both matched.
        var changes = new List<double>();
        for (var k = 0; k + 1 < w.delays.Length; k++)
            if (!double.IsNaN(w.delays[k]) && !double.IsNaN(w.delays[k + 1]))
                changes.Add(Math.Abs(w.delays[k + 1] - w.delays[k]));
        var rotation = changes.Count > 0 ? changes.Average() : (double?)null;
        // The median likeness of the matched bursts.
        var tunings = shape.Where(w.IsMatched).OrderBy(x => x).ToList();
        // tunings is not empty here, since every matched delay also has its shape score.
        var steadyTuning = tunings[tunings.Count / 2];

        // -------------------------------------------------------------------------
        // Level and noise.
        //
        // SignalRms is the RMS over the chirp samples of the matched bursts, read at
        // each burst's base shifted by the median delay.  NoiseRms is the RMS over the
        // quiet stretch after every burst, before the next one.
        // -------------------------------------------------------------------------
        double sigSq = 0, noiSq = 0;
        var sigN = 0;
        var noiN = 0;
        var amplitude = c.Amplitude * rms;
        for (var k = 0; k < c.Bursts; k++)
        {
            if (w.bases[k] < 0) continue;            // not in this recording: no window to read
            // Every placed burst uses the same median delay, so one with a different delay reads
            // its level off the mark.
            var b = (int)(w.bases[k] + reference * RxRate / 1000.0);
            if (!double.IsNaN(w.delays[k]) && b >= 0 && b + w.tLen <= w.len)
            {
                sigSq += w.sq[b + w.tLen] - w.sq[b];
                sigN += w.tLen;
            }
            // The quiet stretch between this burst's end and the next, with a margin
            // at each end.
            var q0 = b + w.tLen + 0x320;
            var q1 = b + c.PeriodMs * RxRate / 1000 - 0x190;
            // Skipped when the period leaves no room after the margins, or the stretch runs past
            // the recording.
            if (q0 < 0 || q0 >= q1 || q1 > w.len) continue;
            noiSq += w.sq[q1] - w.sq[q0];
            noiN += q1 - q0;
        }
        var signalRms = sigN > 0 ? Math.Sqrt(sigSq / sigN) : 0;
        var noiseRms = noiN > 0 ? Math.Sqrt(noiSq / noiN) : 0;

        // -------------------------------------------------------------------------
        //  * RecordSnrDb - the recorded level against the level the bursts were
        //    emitted at.
        //
        //  * CaptureSnrDb - the recorded level against the noise floor between the
        //    bursts, capped at SnrCapDb.
        // -------------------------------------------------------------------------
        var recordSnrDb = signalRms > 0 && amplitude > 0
            ? 20.0 * Math.Log10(signalRms / amplitude)
            : (double?)null;
        var captureSnrDb = signalRms > 0
            ? Math.Min(SnrCapDb, 20.0 * Math.Log10(
                signalRms / Math.Max(noiseRms, 1e-9)))
            : (double?)null;

        return new(
            bases.Count(v => v >= 0), hits.Count, hits, shapes,
            reference, hitSorted[0], hitSorted[hitSorted.Count - 1],
            rotation, steadyTuning, recordSnrDb, captureSnrDb, heard);
    }

    // ------------------------------------------------------------------
    // The chirp the loops emit, and the filters built from it
    // ------------------------------------------------------------------

    public static double Chirp(double t, bool up, double dur)
    {
        if (t < 0 || t >= dur) return 0;
        var f0 = up ? FLo : FHi;
        // beta is the sweep rate in Hz/s; it is negative for a falling chirp.
        var beta = ((up ? FHi : FLo) - f0) / dur;
        var phase = 2 * Math.PI * (f0 * t + beta * t * t / 2);
        // A 10 ms raised-cosine ramp at each end limits spectral splatter at the burst edges.
        var env = t < 0.01
            ? 0.5 - 0.5 * Math.Cos(Math.PI * t / 0.01)
            : (t > dur - 0.01 ? 0.5 - 0.5 * Math.Cos(Math.PI * (dur - t) / 0.01) : 1);
        return Math.Sin(phase) * env;
    }

    // Shared by the template and its RMS, so both see the same chirp.
    private static double[] Decimated(bool up, int n, int step, double shift)
    {
        var dur = n / (double)RxRate;
        var sub = (double)RxRate * step;
        // shift delays the chirp by that fraction of an output sample.
        return Enumerable.Range(0, n).Select(k =>
        {
            double s = 0;
            for (var i = 0; i < step; i++)
                s += Chirp((k * step + i) / sub - shift / RxRate, up, dur);
            return s / step;
        }).ToArray();
    }

    /// <summary>Unit-norm chirp template at <paramref name="step"/>, delayed by <paramref name="shift"/> samples.</summary>
    public static float[] Template(bool up, int n, int step = 1, double shift = 0)
    {
        var v = Decimated(up, n, step, shift);
        // The template norm is 1, so Score becomes a normalised correlation in -1..1.
        double norm = Math.Sqrt(v.Sum(x => x * x));
        return v.Select(x => (float)(x / norm)).ToArray();
    }

    /// <summary>RMS of the decimated (unshifted) chirp: the amplitude of an arrival.</summary>
    public static double TemplateRms(bool up, int n, int step) =>
        Math.Sqrt(Decimated(up, n, step, 0).Sum(x => x * x) / n);

    /// <summary>Pairs of a stream's sample time and the caller's clock, one per delivered block.</summary>
    private sealed class Clock
    {
        private readonly double[] _sec = new double[MaxBlocks];
        private readonly long[] _wall = new long[MaxBlocks];
        private int _n;

        public void Add(double s, long ns)
        {
            // Past MaxBlocks, later pairs are dropped and the offset rests on the early blocks
            // only.
            if (_n >= MaxBlocks)
                return;
            _sec[_n] = s;
            _wall[_n] = ns;
            _n++;
        }

        /// <summary>Median of the caller's clock minus the sample time, in ns, or null if nothing was added.</summary>
        public double? Offset()
        {
            var n = _n;
            if (n == 0)
                return null;
            var offsets = new double[n];
            for (var i = 0; i < n; i++)
                offsets[i] = _wall[i] - _sec[i] * 1e9;
            Array.Sort(offsets);
            // The median resists late or bunched delivery of single blocks; with an even count it
            // takes the upper middle value.
            return offsets[n / 2];
        }
    }
}
