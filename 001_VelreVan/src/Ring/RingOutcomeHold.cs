using System;

namespace VelreVan.Ring;

// How long the outcome card stays open, kept apart so its timing is unit-testable.
// Two rules: (1) once an outcome exists it is sticky, so a later state without one can't clear it;
// (2) the card closes 2500 ms after the first outcome state is observed. If that outcome still waits for a
// name, the close is set once the name resolves or 5 s after the call ended.
public sealed class RingOutcomeHold
{
    private readonly long _endedAt;
    /// <summary>
    /// _first and _firstAt record the first state carrying an outcome or done; once _closeAt is set
    /// it never changes, so later steps only compare against it.
    /// </summary>
    RingOutcomeState? _first; long _firstAt; long? _closeAt;

    public RingOutcomeHold(long endedAtMs) => _endedAt = endedAtMs;

    // The card to render: the latest non-null outcome observed (sticky).
    public RingOutcome? Showing { get; private set; }

    // Feed one polled state + the current clock; returns true when the card should close. Until a state with
    // an outcome or a done state arrives, the card closes 2500 ms after the call ended.
    public bool Step(RingOutcomeState st, long now)
    {
        // Assigned before any early return, so even after the close is fixed a newer outcome still
        // replaces the one shown, and a null one never clears it.
        if (st.Outcome is not null) Showing = st.Outcome;
        if (_closeAt is { } c) return now >= c;
        if (_first is null)
        {
            if (st.Outcome is null && !st.Done) return now - _endedAt >= 2500;
            _first = st; _firstAt = now;
            if (st.Outcome is null) return true;                                 // done without an outcome
            if (!st.Outcome.WaitsName) _closeAt = now + 2500;                    // no name to wait for
        }
        if (st.Outcome is { WaitsName: false })                                  // name resolved (or never coming)
            return now >= (_closeAt = st.Outcome.Name != null ? now + 2500 : Math.Max(_firstAt + 2500, now));
        // Measured from the call's end, not from the first outcome, so a late first outcome may
        // get only its floor of 2500 ms.
        if (now - _endedAt >= 5000)                                              // 5 s after the end: stop waiting for the name
            return now >= (_closeAt = Math.Max(_firstAt + 2500, now));
        return false;
    }
}
