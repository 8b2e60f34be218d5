namespace VelreVan.Coach;

/// <summary>
/// Server-confirmed state of the hint-order protocol (control channel,
/// <c>cu_transcript_update.hint_order</c>).
///
/// <para>
/// <b>Two-stage revision model.</b> The speech stage (<c>Final</c>/<c>Partial</c>)
/// and the agent-resources stage (<c>CollectionId</c>/<c>CollectionRevision</c>)
/// are evaluated INDEPENDENTLY by the server: a <c>Collected</c> upsert never
/// advances the speech stage. Resolving both stages against one shared counter
/// makes a high CollectionRevision activate no clue, or a speech revision ride
/// along on a resources update. Each stage therefore carries its
/// OWN revision and an update activates only its own stage.
/// </para>
///
/// <para>
/// <b>Single-writer actor (CoachState).</b> All three channels — the control
/// <c>hint_order</c> (including the lifecycle <c>reset</c>/<c>close</c>), the
/// speech-to-agent catch-up (<c>SpeechChunk</c>), and watchdog/UI timeouts —
/// mutate this aggregate and its derivatives exclusively through
/// <see cref="CoachState"/> on a single logical actor. There is no lock and no
/// competing writer: every transition is a pure <c>changes in → new state + events out</c>
/// step run inside the actor's one scheduling context.
/// </para>
///
/// Pure data. It never invents state: <c>Pending</c> is a fixed queue until the
/// server closes it, and only a clue validated against the active speech-stage
/// revision gate OR the active agent-resources-stage revision gate enters
/// <c>Confirmed</c>. A hint neither generated for the active stage nor present in
/// the corresponding collection is ignored.
/// </summary>
public sealed record CoachHintOrder
{
    /// <summary>
    /// Speech-stage active baseline. Updates only while the collection is
    /// unlocked and strictly increase the current speech revision. <c>-1</c>
    /// disables the speech stage until the server sends a positive baseline.
    /// </summary>
    public int FinalSeq { get; init; } = -1;
    /// <summary>The ONLY speech revision that may confirm non-empty <c>supports</c>.</summary>
    public int FinalRevision { get; init; }
    /// <summary>Ephemeral speech epoch; only upserts may update or lock it.</summary>
    public int PartialSeq { get; init; } = -1;
    /// <summary>
    /// Speech-stage revision that may confirm clues while the partial epoch is current; it is kept
    /// apart from FinalRevision, so neither speech epoch's counter can activate the other's clues.
    /// </summary>
    public int PartialRevision { get; init; }

    /// <summary>
    /// Locked resources collection epoch. A non-null id that differs from the
    /// current lock replaces the lock and its clue revision.
    /// </summary>
    public string? CollectionId { get; init; }
    /// <summary>
    /// While true, the speech baselines above stop moving: FinalSeq updates only while the
    /// collection is unlocked, so a resources lock freezes the speech stage until the lock is
    /// released or replaced.
    /// </summary>
    public bool CollectionLocked { get; init; }
    /// <summary>
    /// The ONLY resources revision that may confirm <c>Collected</c> clues.
    /// Speech revisions must never activate this stage.
    /// </summary>
    public int CollectionRevision { get; init; }

    /// <summary>Ordered fixed queue; duplicate/unknown hint_ids are rejected, count/rank are capped.</summary>
    public System.Collections.Immutable.ImmutableList<CoachPendingHint> Pending { get; init; }
        = System.Collections.Immutable.ImmutableList<CoachPendingHint>.Empty;

    /// <summary>Only hint_ids found in a collection section of the current epoch.</summary>
    public System.Collections.Immutable.ImmutableHashSet<string> Confirmed { get; init; }
        = System.Collections.Immutable.ImmutableHashSet<string>.Empty;

    /// <summary>
    /// Once set, Pending stays as it is, and only the server's close fixes the queue. A closed
    /// order still keeps its Confirmed set, so hints that were already confirmed remain shown after
    /// the close.
    /// </summary>
    public bool Closed { get; init; }
}

/// <summary>
/// Three-tier video-nudge state.
///
/// <para>
/// <b>Sticky semantics on 'suggest'.</b> The model emits 'suggest' sparsely (few times
/// per call), so a single 'suggest' opens a bounded hold window — the bar stays up for
/// the grace window after the '…_start' token — and the cue survives short 'none' drops
/// until the ROTATED current-cue window elapses. A legitimate new 'video_*' token,
/// MANUAL OFF, lifecycle reset, or teardown still wins deterministically. Exactly one
/// teardown-timer instance is active; it is replaced on replay/rotation and cancelled on
/// dismiss/reset/close.
/// </para>
///
/// Pure data. Vote accumulation and AUTO selection live in
/// <c>CoachState.SelectActiveNudge</c>.
/// </summary>
public sealed record CoachNudgeState
{
    /// <summary>Per-nudge vote mass as cued.</summary>
    public System.Collections.Immutable.ImmutableDictionary<string, double> Votes { get; init; }
        = System.Collections.Immutable.ImmutableDictionary<string, double>.Empty;

    /// <summary>Hints that crossed threshold — the auto queue (preserve server order).</summary>
    public System.Collections.Immutable.ImmutableList<string> Auto { get; init; }
        = System.Collections.Immutable.ImmutableList.Create<string>();

    /// <summary>Chip taps (operator insistence): never auto-hidden.</summary>
    public System.Collections.Immutable.ImmutableHashSet<string> ManualOn { get; init; }
        = System.Collections.Immutable.ImmutableHashSet<string>.Empty;

    /// <summary>Dismissals: hidden even when in <c>Auto</c>, until a 'suggest' reset windows it.</summary>
    public System.Collections.Immutable.ImmutableHashSet<string> ManualOff { get; init; }
        = System.Collections.Immutable.ImmutableHashSet<string>.Empty;

    /// <summary>Card id eligible for the free pinned slot; cleared when its nudge leaves the set.</summary>
    public string? Pinned { get; init; }

    /// <summary>The nudge rendered now, or null when none is shown.</summary>
    public string? Active { get; init; }

}

/// <summary>Hi-res catch-up folded server-side: final sentences only + a recency marker, not raw deltas.</summary>
public sealed record CoachCatchupView(string Text, int CoveredSec, bool Truncated = false);

/// <summary>The decision card title shown in the caller overlay.</summary>
public sealed record CoachGuestCardView(
    bool Known, string? Name, int? OrdersCount,
    string? ReservationStart = null, int? PartySize = null, bool OpenCallback = false);
