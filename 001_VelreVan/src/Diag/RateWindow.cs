namespace VelreVan.Diag;

/// <summary>The sighted push flow's flood limit (*reports*, *wire path*:
/// sliding window): an in-memory window of push timestamps. Instance-scoped —
/// it resets on an app restart, which is the accepted scope of the limit.</summary>
public sealed class RateWindow
{
    /// <summary>
    /// Stored as given; a max of 0 or less refuses every push.
    /// </summary>
    private readonly int _max;
    private readonly long _windowMs;
    private readonly Queue<long> _hits;
    private readonly Lock _gate;

    /// <summary>Push cap and sliding-window length.</summary>
    public RateWindow(int max, long windowMs)
    {
        _max = max;
        _windowMs = windowMs;
        _hits = new Queue<long>();
        _gate = new Lock();
    }

    /// <summary>Whether a push may go out at <paramref name="nowMs"/> (epoch ms) —
    /// call only right before an actual send.</summary>
    public bool TryAcquire(long nowMs)
    {
        using Lock.Scope _ = _gate.EnterScope();
        // Hits at least windowMs old leave the window; with windowMs 1000, a hit at 0 frees its
        // slot at exactly 1000.
        while (_hits.Count > 0 && nowMs - _hits.Peek() >= _windowMs)
            _hits.Dequeue();
        // A refused attempt is not recorded, so only granted pushes use up the window.
        if (_hits.Count >= _max)
            return false;
        // Assumes nowMs does not go backwards; an earlier time would keep older hits at the head
        // and delay expiry of later ones.
        _hits.Enqueue(nowMs);
        return true;
    }
}
