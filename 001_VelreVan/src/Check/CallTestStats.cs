namespace VelreVan.Check;

/// <summary>What one call-test run saw, second by second: RTCP's own numbers for loss, jitter and
/// round-trip time (RFC 3550 §6.4.1), and real frame sizes for kbit/s, since the reports' octet
/// counts include headers.
///
/// Flow is judged in whole seconds on purpose — a single report a second is already all the news
/// there is.</summary>
public sealed record CallTestStats(IReadOnlyList<CallTestStats.Sample> Samples)
{
    /// <summary>
    /// One shared instance is enough because Add never changes an existing value.
    /// </summary>
    public static readonly CallTestStats Empty = new(Array.Empty<Sample>());

    /// <summary>The floor for "audio is flowing": a 13-byte PCMU comfort frame every 160 ms is
    /// 0.65 kbit/s on the nose, so 1 kbit/s keeps that out by a little margin and lets ordinary
    /// speech in with plenty over — a test only has to tell silence from a stream.</summary>
    public const double FlowKbps = 1;

    /// <summary>Seconds above the floor before a direction counts as flowing — one lone second is
    /// a click or a dialled DTMF tone on the far end, not audio working.</summary>
    public const int FlowMinSeconds = 2;

    /// <summary>
    /// Copies every sample into a new list, so each call costs O(n) and the old value stays as it
    /// was.
    /// </summary>
    public CallTestStats Add(Sample s) => new([.. Samples, s]);

    /// <param name="MediaPath">Where this sample's media address leads.</param>
    public sealed record Sample(double RxKbps, double TxKbps, double? RxLossPct = null,
        double? TxLossPct = null, double? JitterMs = null, double? RttMs = null, string? MediaPath = null);

    public int Seconds => Samples.Count;
    /// <summary>
    /// Uses &gt;=, so a second at exactly 1 kbit/s counts. Example: 13 bytes every 0.16 s is 81.25
    /// B/s, or 0.65 kbit/s, which falls short.
    /// </summary>
    public int RxSeconds => Samples.Count(s => s.RxKbps >= FlowKbps);
    public int TxSeconds => Samples.Count(s => s.TxKbps >= FlowKbps);
    /// <summary>
    /// The qualifying seconds don't need to be consecutive. Two separate seconds anywhere in the
    /// run are enough.
    /// </summary>
    public bool RxFlowing => RxSeconds >= FlowMinSeconds;
    public bool TxFlowing => TxSeconds >= FlowMinSeconds;

    // Any one direction's loss is the news — silence while we're being lost on isn't silence.
    public double? RxLossAvgPct => Avg(s => s.RxLossPct);
    public double? TxLossAvgPct => Avg(s => s.TxLossPct);
    public double? LossPeakPct
    {
        get
        {
            // The peak is taken across both directions together. It is null only when no sample
            // reported loss either way.
            var all = Samples.SelectMany(s => new[] { s.RxLossPct, s.TxLossPct }).Where(v => v is not null).Select(v => v!.Value).ToList();
            return all.Count != 0 ? all.Max() : null;
        }
    }

    public double? JitterAvgMs => Avg(s => s.JitterMs);
    public double? RttAvgMs => Avg(s => s.RttMs);

    /// <summary>The media path of the latest sample that had one, or <c>null</c> if none did.</summary>
    public string? MediaPath => Samples.LastOrDefault(s => s.MediaPath is not null)?.MediaPath;

    private double? Avg(Func<Sample, double?> f)
    {
        // Seconds with no report are skipped rather than counted as zero, and an empty result
        // gives null, not 0.
        var all = Samples.Select(f).Where(v => v is not null).Select(v => v!.Value).ToList();
        return all.Count != 0 ? all.Average() : null;
    }

    /// <summary>
    /// Equality compares the samples in order, because record equality would otherwise compare list
    /// references.
    /// </summary>
    public bool Equals(CallTestStats? other) => other is not null && Samples.SequenceEqual(other.Samples);

    /// <summary>
    /// The count is the same for any two equal sample lists, so it agrees with Equals even though
    /// it collides often.
    /// </summary>
    public override int GetHashCode() => Samples.Count;
}
