using VelreVan.Api;

namespace VelreVan.Calllog;

/// <summary>Follows one's own calls onto the server call log. The watermark
/// is the server head's own fetched-at time, never this device's clock.
/// SlackMs covers the gap between a call's end and its arrival in the
/// server log; calls older than MaxAgeMs are no longer chased.</summary>
public static class CallLogRefresh
{
    /// <summary>A server-head fetch at least this old is stale.</summary>
    public const long StaleMs = 30_000;
    /// <summary>
    /// A call that ended up to 20 s before the head fetch may still be missing from it.
    /// </summary>
    public const long SlackMs = 20_000;
    /// <summary>
    /// Waiting calls older than 10 minutes are no longer chased.
    /// </summary>
    public const long MaxAgeMs = 600_000;

    /// <summary>The follow-up delays after a waiting call's end.</summary>
    public static readonly IReadOnlyList<long> FollowDelaysMs = [3_000, 10_000, 30_000, 60_000];

    /// <summary>True when nothing was fetched yet or the fetch is at least
    /// <see cref="StaleMs"/> old.</summary>
    public static bool Stale(long? fetchedAtMs, long nowMs)
        => fetchedAtMs is not { } f || nowMs - f >= StaleMs;

    /// <summary>Local calls the server head has not echoed, ended at or after
    /// the watermark (minus slack) and not older than <see cref="MaxAgeMs"/>.</summary>
    public static IReadOnlyList<LocalCall> Waiting(
        IReadOnlyList<LocalCall> local, IReadOnlyList<PhonePbxLogEntry> server, long? fetchedAtMs,
        long nowMs)
    {
        // With no head fetched yet, nothing counts as waiting.
        if (fetchedAtMs is not { } fetched) return Array.Empty<LocalCall>();
        // With fetched = 100_000, calls ending at 80_000 or later qualify, unless they ended more
        // than 600_000 ms before now.
        return LocalLogMerge.Unmatched(local, server, complete: true)
            .Where(l => l.EndMs >= fetched - SlackMs && !(nowMs - l.EndMs > MaxAgeMs)).ToList();
    }

    /// <summary>Milliseconds until the next follow-up fetch: the first delay
    /// after the freshest waiting call's end that lands past the last fetch.
    /// Null = nothing waiting or no follow-up left.</summary>
    public static long? NextFollowInMs(IReadOnlyList<LocalCall> waiting, long? fetchedAtMs, long nowMs)
    {
        if (waiting.Count == 0) return null;
        long newest = waiting.Max(l => l.EndMs);
        // Half of MinValue lets "+ 1000" run without overflow and makes the first delay always
        // qualify.
        long fetched = fetchedAtMs ?? long.MinValue / 2;
        foreach (long delay in FollowDelaysMs)
        {
            // A follow-up due within 1 s after the last fetch counts as covered. Example: newest =
            // 50_000, fetched = 54_000: 53_000 is skipped and 60_000 is chosen.
            if (newest + delay > fetched + 1000)
                return Math.Max(0, newest + delay - nowMs);
        }
        return null;
    }
}
