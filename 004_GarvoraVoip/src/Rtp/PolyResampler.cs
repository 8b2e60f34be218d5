namespace Garvora.Voip.Rtp;

/// <summary>
/// Windowed-sinc polyphase resampler for a connected call stream: at least 16 taps per phase with
/// a Blackman window, the polyphase branches run on demand from a phase counter (no filtered
/// intermediate), history carried across frames so block edges don't click. Passband
/// flat to 0.45 × the lower rate.
/// </summary>
public sealed class PolyResampler
{
    private readonly int _up, _down, _tpp;
    private readonly float[] _h;
    private float[] _hist;
    private long _t;   // polyphase position of the next output, relative to the start of the current work buffer

    public int From { get; }
    public int To { get; }

    public PolyResampler(int fromRate, int toRate)
    {
        if (fromRate <= 0 || toRate <= 0) throw new ArgumentException("rate");
        From = fromRate; To = toRate;
        var g = Gcd(fromRate, toRate);
        _up = toRate / g; _down = fromRate / g;
        // Taps per phase are 16 × ceil(down/up). For 48000→8000, up=1 and down=6, giving 96 taps.
        // For 8000→48000, up=6 and down=1, giving 16. Equal rates use a single pass-through tap.
        _tpp = _up == _down ? 1 : 16 * Math.Max(1, (_down + _up - 1) / _up);

        int taps = _up * _tpp;
        _h = new float[taps];
        if (_up == _down) { _h[0] = 1f; }
        else
        {
            // fc is in cycles per sample at the interpolated rate (from × up). Dividing by max(up,
            // down) puts the edge at 0.45 × min(from, to).
            double fc = 0.45 / Math.Max(_up, _down);          // cutoff as fraction of the higher rate
            double m = (taps - 1) / 2.0, sum = 0;
            for (int i = 0; i < taps; i++)
            {
                double x = i - m;
                double sinc = x == 0 ? 2 * fc : Math.Sin(2 * Math.PI * fc * x) / (Math.PI * x);
                double win = 0.42 - 0.5 * Math.Cos(2 * Math.PI * i / (taps - 1)) + 0.08 * Math.Cos(4 * Math.PI * i / (taps - 1));
                _h[i] = (float)(sinc * win);
                sum += _h[i];
            }
            // The taps are scaled to sum to up, so each of the up phases sums to about 1 and DC
            // passes at unity gain.
            double norm = _up / sum;
            for (int i = 0; i < taps; i++) _h[i] = (float)(_h[i] * norm);
        }
        // Keeps the last tpp−1 input samples so the first outputs of the next block can reach back
        // into this one.
        _hist = new float[_tpp - 1];
    }

    /// <summary>Input samples held back until enough lookahead has arrived (group delay, for A/V sync accounting).</summary>
    public double DelayInput => _up == _down ? 0 : ((_up * _tpp - 1) / 2.0) / _up;

    public short[] Process(short[] x)
    {
        // Equal rates return a copy with no history and no delay.
        if (_up == _down) return (short[])x.Clone();
        var work = new float[_hist.Length + x.Length];
        _hist.CopyTo(work, 0);
        for (int i = 0; i < x.Length; i++) work[_hist.Length + i] = x[i];

        // Expected output plus 2 of slack; the loop also stops once this is full.
        var outL = new short[(int)((long)x.Length * _up / _down + 2)];
        int n = 0, back = _tpp - 1;   // local index at which polyphase t == phase 0
        while (true)
        {
            // p is the newest input sample this output needs. If it hasn't arrived, stop and leave
            // _t pointing at it for the next call.
            long p = _t / _up + back;
            if (p >= work.Length) break;
            int ph = (int)(_t % _up);
            float acc = 0f;
            int hi = ph, xi = (int)p;
            for (int k = 0; k < _tpp; k++) { acc += _h[hi] * work[xi]; hi += _up; xi--; }   // h(ph+Lk)·x[p−k]
            if (n == outL.Length) break;
            outL[n++] = (short)Math.Clamp(MathF.Round(acc, MidpointRounding.AwayFromZero), short.MinValue, short.MaxValue);
            _t += _down;
        }
        int consumed = work.Length - back;          // == floor(_t / up) blocks
        // The next work buffer starts back samples before this one's end, so _t is rebased by
        // x.Length input samples.
        _t -= consumed * (long)_up;
        _hist = work[^back..];
        return outL[..n];
    }

    public void Reset () { _hist = new float[_tpp - 1]; _t = 0; }

    private static int Gcd(int a, int b) => b == 0 ? a : Gcd(b, a % b);
}
