namespace VelreVan.Ring;

// The phone-side poll gates. Pure decisions: the timers and the API calls live elsewhere; these only decide
// how often a poll is due.
public static class RingPoll
{
    /// <summary>
    /// Ringing and awaiting an answer both take precedence over the home strip, so watching the
    /// strip never slows a live call below 2 s.
    /// </summary>
    public const long RingingMs = 2_000;   // a ringing call or one awaiting an answer
    public const long HomeStripMs = 3_000; // watching the home-screen strip
    public const long IdleMs = 10_000;     // nothing live, nothing watched
    /// <summary>
    /// The two recording intervals are not used by IntervalMs.
    /// </summary>
    public const long RecordingProbeMs = 3_000;
    public const long RecordingPollMs = 15_000;

    // The poll interval: ringing or awaiting an answer → the active rhythm; the home-screen strip → its own
    // rhythm; otherwise the idle rhythm.
    public static long IntervalMs(bool ringing, bool awaitingAnswer, bool homeStrip)
        => ringing || awaitingAnswer ? RingingMs : homeStrip ? HomeStripMs : IdleMs;
}
