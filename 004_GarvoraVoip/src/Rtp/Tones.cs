namespace Garvora.Voip.Rtp;

/// <summary>Deterministic DTMF and comfort-noise PCM synthesis.</summary>
public static class Tones
{
    /// <summary>Low/high sine pair for an event char, or null for non-tone chars.</summary>
    public static (int Lo, int Hi)? DtmfPair (char c) => Pairs.TryGetValue(char.ToUpperInvariant(c), out var p) ? p : null;

    /// <summary>Dual-tone PCM for <paramref name="c" /> starting at sample <paramref name="from" />, each tone at amplitude 7000.</summary>
    public static short[] Dtmf (char c, int rate, long from, int n)
    {
        var o = new short[n];
        // Unknown characters give n samples of silence rather than null.
        if (DtmfPair(c) is not { } p) return o;
        for (int i = 0; i < n; i++)
        {
            // Phase comes from the absolute sample index, so consecutive calls with from advanced
            // by n join without a phase jump.
            double t = (double)(from + i) / rate;
            // The peak is 14000 when both sines align, well inside the short range.
            o[i] = (short)Math.Round(7000 * Math.Sin(2 * Math.PI * p.Lo * t) + 7000 * Math.Sin(2 * Math.PI * p.Hi * t));
        }
        return o;
    }

    private static readonly Dictionary<char, (int, int)> Pairs = new()
    {
        ['1'] = (697, 1209), ['2'] = (697, 1336), ['3'] = (697, 1477), ['A'] = (697, 1633),
        ['4'] = (770, 1209), ['5'] = (770, 1336), ['6'] = (770, 1477), ['B'] = (770, 1633),
        ['7'] = (852, 1209), ['8'] = (852, 1336), ['9'] = (852, 1477), ['C'] = (852, 1633),
        ['*'] = (941, 1209), ['0'] = (941, 1336), ['#'] = (941, 1477), ['D'] = (941, 1633),
    };

    /// <summary>
    /// The fixed seed gives the same noise sequence every run. The generator is shared, so all
    /// draws go through RndLock.
    /// </summary>
    private static readonly Random Rnd = new(24301);
    private static readonly Lock RndLock = new();

    /// <summary>Quiet Gaussian noise (Box-Muller) with standard deviation <paramref name="level" />, for jitter-buffer holes.</summary>
    public static short[] ComfortNoise (int n, int level = 8)
    {
        var o = new short[n];
        lock (RndLock)
            for (int i = 0; i < n; i++)
            {
                // 1 − NextDouble lies in (0, 1], which keeps Log(u1) finite.
                double u1 = 1 - Rnd.NextDouble(), u2 = Rnd.NextDouble();
                o[i] = (short)Math.Round(Math.Sqrt(-2 * Math.Log(u1)) * Math.Cos(2 * Math.PI * u2) * level);
            }
        return o;
    }

    /// <summary>RMS of a PCM window.</summary>
    public static double Rms (ReadOnlySpan<short> x)
    {
        // An empty window returns 0 instead of dividing by zero.
        if (x.Length == 0) return 0;
        double s = 0;
        foreach (var v in x) s += (double)v * v;
        return Math.Sqrt(s / x.Length);
    }
}
