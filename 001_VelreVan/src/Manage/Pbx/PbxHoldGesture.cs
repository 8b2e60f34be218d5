using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// The "hold to delete" gesture: a pointer pressed and held for the threshold
/// fires once; releasing before it does not. Time is fed in explicitly so the gesture is
/// deterministic under test and never starts a timer of its own.
/// </summary>
public sealed class PbxHoldGesture
{
    /// <summary>
    /// Default threshold of two seconds; a hold passed to the constructor replaces it.
    /// </summary>
    public static readonly TimeSpan Default = TimeSpan.FromMilliseconds(2000);

    private readonly TimeSpan _hold;
    private DateTimeOffset? _since;
    private bool _fired;

    public PbxHoldGesture(TimeSpan? hold = null) { _hold = hold ?? Default; }

    /// <summary>0..1 — the armed arc on the row.</summary>
    public double Progress { get; private set; }
    /// <summary>Released before it fired: the red state glides back to transparent.</summary>
    public bool ReleasedEarly { get; private set; }

    /// <summary>Returns true exactly once: the moment the gesture completes.</summary>
    public bool Tick(DateTimeOffset now, bool pressed)
    {
        if (!pressed)
        {
            // Only a press that was under way and had not fired counts as early; releasing after
            // the fire leaves ReleasedEarly false.
            if (_since is not null && !_fired) ReleasedEarly = true;
            _since = null;
            _fired = false;
            Progress = 0;
            return false;
        }
        // The first pressed tick starts the clock, so the hold is measured from when the press was
        // first seen.
        _since ??= now;
        // After firing, further pressed ticks return false and keep Progress at 1 until a release
        // resets the gesture.
        if (_fired) return false;
        var held = now - _since.Value;
        // With a 2000 ms hold, 500 ms held gives 0.25.
        Progress = Math.Clamp(held.TotalMilliseconds / _hold.TotalMilliseconds, 0, 1);
        // Reaching the threshold exactly fires.
        if (held < _hold) return false;
        _fired = true;
        ReleasedEarly = false;
        return true;
    }
}
