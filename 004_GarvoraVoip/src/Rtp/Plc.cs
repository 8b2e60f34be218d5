namespace Garvora.Voip.Rtp;

/// <summary>
/// Packet-loss concealment: when no frame arrives, repeat the last pitch period, fade to
/// silence, then comfort noise so the far end doesn't hear dead air. The first good frame
/// after a loss is blended over a 2.5 ms window with the continued synthesis, so
/// synthesis → real PCM is click-free.
/// Pitch is found by normalised autocorrelation over ~66–400 Hz inside a ~45 ms history window.
/// </summary>
public sealed class Plc
{
    /// <summary>
    /// At 8000 Hz: minLag 20, maxLag 121, fade from 80 to 480 samples, crossfade 40, history 363
    /// samples.
    /// </summary>
    private readonly int _minLag, _maxLag, _fadeStart, _fadeEnd, _xfade;
    private short[]? _histArr;   // last ~45 ms of good audio, allocated on first use
    private int _histFill;
    private int _lossRun;        // concealed samples since the last good frame
    private int _pitch;          // chosen at loss start
    private int _pitchPos;

    public Plc(int rate)
    {
        _minLag = rate / 400;          // 400 Hz
        _maxLag = rate / 66;           // ~15 ms ≈ 66 Hz
        _fadeStart = rate / 100;       // start attenuating at 10 ms of loss
        _fadeEnd = rate * 6 / 100;     // silence at 60 ms
        _xfade = rate / 200;           // 2.5 ms blend window at each loss boundary
    }

    /// <summary>
    /// EstimatePitch compares the last maxLag samples with samples up to maxLag earlier, so history
    /// must hold at least 2 × maxLag.
    /// </summary>
    private int HistLen => _maxLag * 3;
    private short[] Hist => _histArr ??= new short[HistLen];

    /// <summary>True while concealing (no good frame since the last loss).</summary>
    public bool Concealing => _lossRun > 0;

    /// <summary>Good frame received: emit it, crossfading from synthesis if we just recovered.</summary>
    public short[] Good(short[] frame)
    {
        var src = frame;
        // Blends only when concealment came from pitch synthesis. After noise-only concealment
        // (short history) the frame passes through unchanged.
        if (_lossRun > 0 && _histFill >= _maxLag)
        {
            // Synth continues from _pitchPos, so the blend starts where the concealed waveform
            // left off.
            var synth = Synth(_xfade);
            src = (short[])frame.Clone();
            int k = Math.Min(_xfade, src.Length);
            for (int i = 0; i < k; i++)
            {
                // The weight ramps from 1/(k+1) up to k/(k+1). With k=40 the first sample is 1/41
                // new.
                float wNew = (i + 1f) / (k + 1);
                int t = _lossRun + i;
                float g = t < _fadeStart ? 1f : t >= _fadeEnd ? 0f : 1f - (t - _fadeStart) / (float)(_fadeEnd - _fadeStart);
                src[i] = (short)Math.Clamp(MathF.Round(src[i] * wNew + synth[i] * g * (1f - wNew)), short.MinValue, short.MaxValue);
            }
        }
        _lossRun = 0;
        // Clearing the pitch forces a fresh estimate at the next loss.
        _pitch = 0;
        // The blended frame, not the raw one, becomes history.
        Push(src);
        return src;
    }

    /// <summary>Synthesize <paramref name="n" /> concealment samples.</summary>
    public short[] Conceal(int n)
    {
        if (_histFill < _maxLag)
        {
            // Nowhere near enough audio to pitch-detect from: comfort noise right away, so any
            // real loss (even before the first decoded frame) isn't dead air.
            _lossRun += n;
            return Tones.ComfortNoise(n);
        }
        // Pitch is chosen once, at the start of a loss run, and looping restarts from the
        // beginning of the last period.
        if (_lossRun == 0) { _pitch = EstimatePitch(); _pitchPos = 0; }

        var o = new short[n];
        var syn = Synth(n);
        for (int i = 0; i < n; i++)
        {
            int t = _lossRun + i;
            // Gain is 1 until _fadeStart, then falls linearly to 0 at _fadeEnd. At 8000 Hz, t=280
            // gives 0.5.
            float g = t < _fadeStart ? 1f : t >= _fadeEnd ? 0f : 1f - (t - _fadeStart) / (float)(_fadeEnd - _fadeStart);
            // Past the fade-out, each sample is one comfort-noise draw.
            o[i] = g > 0 ? (short)MathF.Round(syn[i] * g) : Tones.ComfortNoise(1)[0];
        }
        // The run counts every emitted sample, so the fade keeps progressing across calls.
        _lossRun += n;
        return o;
    }

    private short[] Synth(int n)
    {
        if (_pitch <= 0) _pitch = EstimatePitch();
        int L = _pitch;
        var o = new short[n];
        for (int i = 0; i < n; i++)
        {
            // L ≤ _maxLag ≤ HistLen, so the index stays within the last L history samples.
            o[i] = Hist[HistLen - L + _pitchPos % L];   // last period of the history window, looped
            _pitchPos++;
        }
        return o;
    }

    private void Push(short[] x)
    {
        var h = Hist;
        // A frame longer than the history keeps only its tail.
        if (x.Length >= HistLen) Array.Copy(x, x.Length - HistLen, h, 0, HistLen);
        else { Array.Copy(h, x.Length, h, 0, HistLen - x.Length); Array.Copy(x, 0, h, HistLen - x.Length, x.Length); }
        // Saturates at HistLen. Conceal relies on this reaching _maxLag before it synthesizes.
        _histFill = Math.Min(HistLen, _histFill + x.Length);
    }

    /// <summary>Best normalised-autocorrelation lag over the most recent <c>_maxLag</c> samples.</summary>
    private int EstimatePitch()
    {
        var h = Hist;
        int best = _maxLag;
        // Scores are strict-greater, so ties keep the shorter lag. Silent history scores 0
        // everywhere and yields _minLag.
        double bestScore = double.NegativeInfinity;
        int refLen = _maxLag;
        for (int lag = _minLag; lag <= _maxLag; lag++)
        {
            double num = 0, den = 0;
            for (int i = HistLen - refLen; i < HistLen; i++)
            {
                double a = h[i], b = h[i - lag];
                num += a * b;
                den += b * b;
            }
            // Divides only by the root energy of the lagged segment, since the reference segment
            // is the same for every lag.
            double score = den > 0 ? num / Math.Sqrt(den) : 0;
            if (score > bestScore) { bestScore = score; best = lag; }
        }
        return best;
    }

    public void Reset ()
    {
        // The history array is kept; a zero fill makes Conceal use noise until _maxLag new samples
        // arrive.
        _histFill = 0;
        _lossRun = 0;
        _pitch = 0;
    }
}
