using System;
using VelreVan.Api;

namespace VelreVan.Board;

/// <summary>
/// The board panel's whole state, as one immutable value. Everything the panel draws is
/// derived from this: there is no second copy of the fare table, the status line, or the
/// shift banner for a view to hold. The panel's two tracks (live snapshot, and the fare
/// table that changes a few times a day) converge here into this single record.
///
/// <see cref="ProducedAtMs"/> is the device's own wall time, stamped when it built the
/// snapshot. <see cref="DataAgeMs"/> is the estimated age of the newest reading, and
/// <see cref="UpdatedAtMs"/> is this machine's time at which that reading arrived.
/// </summary>
public sealed record BoardView(
    string? LocationId = null,
    long Epoch = 0,
    BoardStatus Status = BoardStatus.Idle,
    BoardSnapshot? Snapshot = null,
    BoardToday? Today = null,
    BoardState? State = null,
    BoardRights? RightsOrNull = null,
    bool Stale = true,
    long? DataAgeMs = null,
    long? UpdatedAtMs = null,
    long? ProducedAtMs = null,
    bool LinkUp = false,
    string? Error = null,
    bool ResyncRequired = false)
{
    /// <summary>The view's rights, or <see cref="BoardRights.None"/> when none were set.</summary>
    public BoardRights Rights => RightsOrNull ?? BoardRights.None;

    /// <summary>Whether the board screen's shift buttons may act. A stale board is read-only.</summary>
    public bool ActionsEnabled => Status == BoardStatus.Ready && !Stale;
}

/// <summary>
/// The state machine behind the panel. It is a reducer, not a data holder: each frame replaces
/// its own component and nothing else, so the snapshot and the fare table can arrive in either
/// order and the rendered state never depends on the order they arrived in.
///
/// The epoch is what keeps a late answer away from a board the cashier has already left. It
/// advances when the location changes and when access is denied, and an answer to a question
/// asked under a previous epoch is dropped. A denial latches the reducer into
/// <see cref="BoardStatus.Denied"/> until the location is reset or the denial is cleared.
/// </summary>
public sealed class BoardReducer
{
    private readonly long _staleAfterMs;

    private bool _held;

    private BoardSnapshot? _snapshot;
    private BoardToday? _today;
    private BoardState? _state;
    private string? _error;

    /// <summary>The producer's clock, in its own wall-time millis. Compared with ours only through the skew.</summary>
    private long? _producedAt;

    /// <summary>
    /// This machine's time at which the newest reading arrived. Used for the data's age when
    /// no skew between the producer's clock and ours is known.
    /// </summary>
    private long? _advancedAt;

    /// <summary>
    /// The producer's wall clock relative to ours: <c>serverNow − deviceNow</c> at the instant a
    /// reply stamped one arrived. Once known, <c>serverNow = deviceNow + skew</c>.
    /// </summary>
    private long? _skewMs;

    private bool _linkUp;
    private bool _resync;

    /// <summary>
    /// A reading older than this many milliseconds makes the board stale and read-only.
    /// </summary>
    public BoardReducer(long staleAfterMs = 60_000) => _staleAfterMs = staleAfterMs;

    /// <summary>Null until a location is chosen - there is no epoch to judge a frame against before that.</summary>
    public string? LocationId { get; private set; }
    public long Epoch { get; private set; }

    public bool Denied => DeniedCode != null;

    /// <summary>
    /// The board's denial code, verbatim, as the server sent it. It lives behind the epoch and
    /// dies with the location.
    /// </summary>
    public string? DeniedCode { get; private set; }

    /// <summary>
    /// Start watching a location. The epoch advances even when the location is unchanged, so a
    /// question still in flight under the previous arrangement cannot land as an answer about
    /// this one.
    /// </summary>
    public long Reset(string? location)
    {
        LocationId = location;
        // Clearing the skew and the link state here, and not in Clear, is what separates a
        // location change from a denial. A denial keeps both.
        Epoch++;
        Clear();
        DeniedCode = null;

        _skewMs = null;
        _linkUp = false;

        return Epoch;
    }

    /// <summary>Whether we are this location's operator. A location's data is on the phone only while held.</summary>
    public void SetHeld(bool value) => _held = value;

    /// <summary>
    /// Record a denial, against the epoch and through it. A frame still in flight under the
    /// epoch on file when the denial happened is judged against the epoch <i>after</i> this
    /// bump and dropped, so a late <c>board.state</c> cannot resurrect the buttons the
    /// denial just disabled.
    /// </summary>
    public void Deny(string code)
    {
        // The epoch bumps before the data is cleared. Any answer already in flight then carries an
        // older epoch and is turned away by the epoch check.
        Epoch++;
        Clear();
        DeniedCode = code;
    }

    /// <summary>Discard a transient verdict before the next question (navigating away and back).</summary>
    public void ClearDenied() => DeniedCode = null;

    private void Clear()
    {
        _snapshot = null;
        _today = null;
        _state = null;
        _error = null;
        _producedAt = null;
        _advancedAt = null;
        _resync = false;
    }

    /// <summary>
    /// Apply a <c>board.state</c> answer asked under <paramref name="forEpoch"/>. A frame for an
    /// older epoch, for another location, or arriving while denied is dropped whole.
    /// </summary>
    public bool ApplyState(long forEpoch, BoardState st, long now)
    {
        // A failed or ignored answer leaves every field untouched. Callers must compare the epoch
        // they asked under, not the one current when the reply arrives.
        if (forEpoch != Epoch || DeniedCode != null)
        {
            return false;
        }
        // A frame with no location is taken as being about the current one.
        if (st.LocationId != null && st.LocationId != LocationId)
        {
            return false;
        }

        var producedAt = st.ProducedAtMs ?? st.Snapshot?.AtMs;

        // The state is kept even for a frame older than the newest reading; only the snapshot
        // and the producer's clock follow a reading that is not older.
        var accept = !(producedAt is { } at && _producedAt is { } seen) || at >= seen;

        _state = st;
        if (accept)
        {
            _snapshot = st.Snapshot;
            NoteProduced(producedAt, now);
        }
        _error = null;
        // Any accepted state clears the resync flag, even one whose snapshot was rejected as
        // older.
        _resync = false;
        return true;
    }

    /// <summary>The day's fare table. Judged against the epoch like any other answer; never produces a denial.</summary>
    public bool ApplyToday(long forEpoch, BoardToday t, long? serverNowMs, long now)
    {
        if (forEpoch != Epoch || DeniedCode != null)
        {
            return false;
        }
        _today = t;
        if (serverNowMs is { } s)
        {
            // The skew is only taken from the fare-table answer. It is cleared on a location reset
            // but kept across a denial, so ages after a denial still use the earlier estimate.
            _skewMs = s - now;
        }
        return true;
    }

    /// <summary>
    /// A snapshot from a stream reset, about the location this board is already showing. An
    /// answer to a local question is judged against the epoch by <see cref="ApplyState"/>; this
    /// covers the frame that needs no question to have been asked.
    /// </summary>
    public bool ApplySnapshot(BoardSnapshot snap, long? producedAtMs, long now)
    {
        // Stream frames carry no epoch, so only the denial and the location guard them. One can
        // land just after a Reset and fill the new location's board.
        if (DeniedCode != null)
        {
            return false;
        }
        if (snap.LocationId != null && snap.LocationId != LocationId)
        {
            return false;
        }
        // This replaces the snapshot even when it is older than the one on file. Only the producer
        // clock is protected by NoteProduced.
        _snapshot = snap;
        NoteProduced(producedAtMs ?? snap.AtMs, now);
        _error = null;
        return true;
    }

    /// <summary>The day's fare table, from a stream reset. Independent of the snapshot it arrives beside.</summary>
    public bool ApplyTodayFrame(BoardToday t)
    {
        if (DeniedCode != null)
        {
            return false;
        }
        _today = t;
        return true;
    }

    public void Failed(long forEpoch, string code)
    {
        // An error for a past epoch is dropped, so a stale failure cannot mark the current
        // location's board as broken.
        if (forEpoch == Epoch)
        {
            _error = code;
        }
    }

    /// <summary>
    /// Record the channel's state, and <i>flag</i> a resync rather than performing one when the
    /// link comes back up. The flag is read by <see cref="NeedsResync"/> and cleared by the next
    /// applied state.
    /// </summary>
    public void Link(bool up)
    {
        // Only a down-to-up transition flags the resync. A repeated up report does not raise it
        // again after a state answer has cleared it.
        if (up && !_linkUp)
        {
            _resync = true;
        }
        _linkUp = up;
    }

    /// <summary>
    /// Whether the board should issue <c>board.state</c> and <c>board.today</c> now: never while
    /// denied, otherwise when a resync is flagged or the data is stale.
    /// </summary>
    public bool NeedsResync(long now)
    {
        return DeniedCode == null && (_resync || IsStale(now));
    }

    /// <summary>Everything the screen needs, derived afresh. This is the only thing the panel paints from.</summary>
    public BoardView View(long now)
    {
        // A denial comes first; an unheld location shows none of its data.
        var status = DeniedCode != null
            ? BoardStatus.Denied
            : !_held || LocationId == null
                ? BoardStatus.Idle
                : _snapshot == null && _state == null
                    ? BoardStatus.Loading
                    : BoardStatus.Ready;
        // A denied view carries no data and no rights, and it reports the denial code as its
        // error. Its resync flag is forced off to match NeedsResync.
        if (status == BoardStatus.Denied)
        {
            return new BoardView(
                LocationId: LocationId,
                Epoch: Epoch,
                Status: status,
                Snapshot: null,
                Today: null,
                State: null,
                RightsOrNull: null,
                Stale: true,
                DataAgeMs: null,
                UpdatedAtMs: null,
                ProducedAtMs: null,
                LinkUp: _linkUp,
                Error: DeniedCode,
                ResyncRequired: false);
        }
        var stale = IsStale(now);
        return new BoardView(
            LocationId: LocationId,
            Epoch: Epoch,
            Status: status,
            Snapshot: _snapshot,
            Today: _today,
            State: _state,
            RightsOrNull: _state?.Rights ?? BoardRights.None,
            Stale: stale,
            DataAgeMs: DataAge(now),
            UpdatedAtMs: _advancedAt,
            ProducedAtMs: _producedAt,
            LinkUp: _linkUp,
            Error: _error,

            // Stale implies resync: a lapsed reading must be refetched even while the link is up.
            ResyncRequired: _resync || stale);
    }

    /// <summary>Whether the data's age is unknown or beyond the staleness threshold.</summary>
    private bool IsStale(long now)
    {
        var age = DataAge(now);
        // An unknown age counts as stale. A board that has never received a reading therefore
        // keeps asking for a resync and keeps its buttons disabled.
        return age == null || age.GetValueOrDefault() > _staleAfterMs;
    }

    /// <summary>
    /// Best estimate of how old the newest reading is.
    /// <list type="bullet">
    /// <item>When the producer's time and the skew between its clock and ours are both known:
    /// this machine's time plus the skew, minus the producer's time of the reading.</item>
    /// <item>Otherwise, the time since the newest reading arrived on this machine.</item>
    /// </list>
    /// Null when neither is known. Never negative.
    /// </summary>
    private long? DataAge(long now)
    {
        if (_producedAt is { } producedAt && _skewMs is { } skewMs)
        {
            // Example: skew +2_000, now 100_000, reading produced at 95_000 gives an age of
            // 100_000 + 2_000 - 95_000 = 7_000. A skew of -3_000 gives 2_000. The clamp keeps a
            // producer clock running ahead from showing a negative age.
            return Math.Max(0, now + skewMs - producedAt);
        }
        if (_advancedAt is { } advancedAt)
        {
            return Math.Max(0, now - advancedAt);
        }
        return null;
    }

    /// <summary>
    /// Remember when the producer's clock produced a reading, and when this machine saw it
    /// arrive. A reading without a producer time only records its arrival.
    /// </summary>
    private void NoteProduced(long? at, long now)
    {
        if (at == null)
        {
            // With no producer time, arrival is the only evidence of freshness, so it advances
            // even though the producer time on file stays behind.
            _advancedAt = now;
            return;
        }
        // Only a newer producer time moves the arrival time too, so a late older reading cannot
        // make the data look fresher than it is. An equal time leaves both values as they are.
        if (_producedAt == null || at > _producedAt)
        {
            _producedAt = at;
            _advancedAt = now;
        }
    }
}
