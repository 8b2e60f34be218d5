using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using Garvora.Voip;

namespace VelreVan.Board;

/// <summary>The board copy's local state: whether the link is equipped for it,
/// whether it is being watched, and why not.</summary>
public sealed record PaBoardLocalState(bool Equipped, bool Watching, string Reason);

/// <summary>A decoded board.snapshot frame, its validity already in the phone's
/// own clock (PaBoardFrames.ToLocal).</summary>
public sealed record PaBoardSnapshotFrame(string? SnapshotId, bool Complete, string Source,
    BoardSnapshot Snapshot, IReadOnlyList<string> Omitted, long? ValidUntilMs);

public sealed record PaBoardTodayFrame(BoardToday Today, PaBoardCoverage? Coverage, string Source,
    long? ValidUntilMs);

/// <summary>Decoding of board frames: a PBX-born time becomes the phone's own
/// frame the moment it is taken.</summary>
public static class PaBoardFrames
{
    /// <summary>A PBX-clock millisecond time into the phone's own frame:
    /// (time − pbxNow) + localNow.</summary>
    public static long? ToLocal(long? pbxMs, long pbxNowMs, long localNowMs)
        => pbxMs.HasValue ? pbxMs.Value - pbxNowMs + localNowMs : null;

    /// <summary>
    /// Returns null when data has no "snapshot" object, so a frame without it is dropped rather
    /// than delivered empty. Missing "complete" counts as true and missing "source" as "pbx".
    /// </summary>
    public static PaBoardSnapshotFrame? Snapshot(JsonObject data, long pbxNowMs, long localNowMs)
    {
        if (data["snapshot"] is not JsonObject s) return null;

        var whole = JsonSerializer.SerializeToElement(data);
        var snapshot = PhoneJson.BoardSnapshot(JsonSerializer.SerializeToElement(s));
        // validUntil is shifted into the phone's frame. For example, PBX validUntil 10_000 with
        // PBX now 9_000 and local now 50_000 gives 51_000.
        var us = ToLocal(PhoneJson.TimeMs(whole, "validUntil"), pbxNowMs, localNowMs);
        return new PaBoardSnapshotFrame(PhoneJson.Str(whole, "snapshotId"),
            PhoneJson.Bool(whole, "complete") ?? true,
            PhoneJson.Str(whole, "source") ?? "pbx",
            snapshot,
            PhoneJson.Strings(whole, "omitted") ?? [],
            us);
    }

    /// <summary>
    /// Returns null without a "today" object. BoardToday is read from the whole frame, not from the
    /// "today" node, and its AtMs is shifted to local time like the deadlines.
    /// </summary>
    public static PaBoardTodayFrame? Today(JsonObject data, long pbxNowMs, long localNowMs)
    {
        if (data["today"] is not JsonObject) return null;

        var whole = JsonSerializer.SerializeToElement(data);
        var t = PhoneJson.BoardToday(whole);
        t = t with { AtMs = ToLocal(t.AtMs, pbxNowMs, localNowMs) };
        // A coverage block without "complete" counts as incomplete, the opposite default to a
        // snapshot's "complete".
        PaBoardCoverage? coverage = PhoneJson.Obj(whole, "coverage") is { } c
            ? new PaBoardCoverage(PhoneJson.Str(c, "source") ?? "pbx-journal",
                  ToLocal(PhoneJson.TimeMs(c, "from"), pbxNowMs, localNowMs),
                  PhoneJson.Bool(c, "complete") ?? false,
                  PhoneJson.Str(c, "settings"), PhoneJson.Str(c, "tz"), PhoneJson.Str(c, "reason"))
            : null;
        return new PaBoardTodayFrame(t, coverage,
            PhoneJson.Str(whole, "source") ?? "pbx",
            ToLocal(PhoneJson.TimeMs(whole, "validUntil"), pbxNowMs, localNowMs));
    }
}

/// <summary>The board mirror on the signed-in link: watches board.snapshot and
/// board.today (and auth.changed where RPC is offered), decodes them through
/// PaBoardFrames and hands them to the sink, paced per topic. A revoked or
/// expired boundary closes the copy at once.</summary>
public sealed class PaBoardSource : IPaTopicListener
{
    /// <summary>
    /// One watch key per source, so each Watch call replaces this source's topic set on the
    /// channel, and an empty set withdraws it.
    /// </summary>
    public const string WatchKey = "pa-board";
    /// <summary>The minimum interval between two deliveries of one topic; the
    /// newest frame is always the one delivered.</summary>
    public const long MinGapMs = 500;
    /// <summary>Session stop reasons that mean the boundary is gone for good.</summary>
    public static readonly IReadOnlySet<string> RevokeReasons = new HashSet<string>(StringComparer.Ordinal)
    {
        "revoked", "auth_failed", "forbidden", "policy_required", "not_authorized", "lease_expired", "superseded",
    };

    private readonly IPaPhoneChannel _ch;
    private readonly IPaLoop _loop;
    private readonly Action<string> _log;
    private IPaBoardSink? _sink;
    private int _gen;
    private IDisposable? _hold;
    /// <summary>
    /// Each topic has its own gate, so a burst of snapshots never delays a today frame.
    /// </summary>
    private readonly Throttle _snapGate, _todayGate;
    private IDisposable? _expiryTimer;
    private long? _expiresAt;
    private long? _privilegedUntil;
    private HashSet<string> _topics = new(StringComparer.Ordinal);
    private PaBoardLocalState _state = new(false, false, "idle");

    public PaBoardSource(IPaPhoneChannel channel, IPaLoop? loop = null, Action<string>? log = null)
    {
        _ch = channel;
        _loop = loop ?? new PaLoop();
        _log = log ?? (_ => { });
        _snapGate = new Throttle(_loop, MinGapMs);
        _todayGate = new Throttle(_loop, MinGapMs);
        _ch.Changed += why => _loop.Post(() => OnChannel(why));
    }

    public PaBoardLocalState State => _state;

    /// <summary>
    /// Bumping _gen makes frames and timers queued under an earlier Start or Stop fall through when
    /// they run.
    /// </summary>
    public void Start(IPaBoardSink sink) => _loop.Post(() =>
    {
        _gen++;
        _sink = sink;
        Sync();
    });

    public void Stop() => _loop.Post(() => { _gen++; _sink = null; Unwatch("stopped"); });

    private bool Equipped => _ch.HasSession && _ch.Has("pa-wss-v1") && _ch.Has("pa-board-v1");

    private void Sync()
    {
        if (_sink is null) return;
        if (!Equipped) { Unwatch(_ch.HasSession ? "not_equipped" : "no_link"); return; }

        var topics = new HashSet<string>(StringComparer.Ordinal) { "board.snapshot", "board.today" };
        if (_ch.Has("pa-rpc-v1")) topics.Add("auth.changed");
        // Without this check, every "caps" change would re-send the same watch and flip the state
        // back to watching.
        if (_hold is not null && topics.SetEquals(_topics)) return;
        _topics = topics;
        // Only one hold is kept per source, however often Sync re-watches.
        _hold ??= _ch.Hold();
        _ch.Watch(WatchKey, topics, this);
        SetState(new(true, true, null));
    }

    private void Unwatch(string reason)
    {
        // The empty watch goes out before the hold is released, so the channel never keeps topics
        // for a listener that holds nothing.
        if (_hold is not null) { _ch.Watch(WatchKey, new HashSet<string>(), this); _hold.Dispose(); _hold = null; }
        _topics = new HashSet<string>(StringComparer.Ordinal);
        _snapGate.Clear();
        _todayGate.Clear();
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        // Deadlines are dropped with the watch, so a later Start arms from fresh frames only.
        _expiresAt = _privilegedUntil = null;
        SetState(new(Equipped, false, reason));
    }

    private void SetState(PaBoardLocalState s)
    {
        // Records compare by value, so a repeated state never reaches the sink twice.
        if (s == _state) return;
        _state = s;
        _sink?.OnLocalState(s);
    }

    private void OnChannel(string why)
    {
        if (why.StartsWith("session:Stopped:", StringComparison.Ordinal))
        {
            var reason = why["session:Stopped:".Length..];
            // Revocation needs a live sink and an active watch. Without a watch there is no copy
            // to close.
            if (RevokeReasons.Contains(reason) && _sink is { } s && _hold is not null) Revoke(s, reason);
        }
        // Any session event other than Open ends here, including the Stopped ones handled above,
        // so "caps" handling is never reached for them. The third colon part becomes the reason,
        // or "link" if it is empty.
        if (why.StartsWith("session:", StringComparison.Ordinal) && !why.StartsWith("session:Open", StringComparison.Ordinal))
        {
            // A link drop is not an emptiness: the view stays as it was, only
            // marked as not watching.
            if (_hold is not null) SetState(new(true, false, why.Split(':').ElementAtOrDefault(2) is { Length: > 0 } r ? r : "link"));
            return;
        }
        // A reopened link on a still-watching board is live again at once.
        if (why.StartsWith("session:Open", StringComparison.Ordinal) && _hold is not null) { SetState(new(true, true, null)); return; }
        // Capability changes can add or drop the RPC topic or the whole board, so Sync re-derives
        // the topic set.
        if (why == "caps") Sync();
    }

    /// <summary>
    /// Unlike Unwatch, this keeps the watch and hold. Only the pending deliveries and the expiry
    /// timer are cleared, so no queued frame reaches the sink after the revocation.
    /// </summary>
    private void Revoke(IPaBoardSink sink, string reason)
    {
        _log($"пульт с АТС: копия закрыта ({reason})");
        _snapGate.Clear();
        _todayGate.Clear();
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        _expiresAt = null;
        sink.OnLocalRevoked(reason);
    }

    /// <summary>Any thread: copy the data and deliver it to the loop.</summary>
    public void OnFrame(string topic, string epoch, string seq, string rev,
        JsonObject data, bool snapshot)
    {
        // The clone is taken on the calling thread, because the channel may reuse or change data
        // after this call returns.
        var copy = (JsonObject)data.DeepClone();
        // The generation is read at receipt, so a frame that arrives before a Stop is discarded
        // once Stop has run.
        int gen = _gen;
        _loop.Post(() => Frame(gen, topic, copy));
    }

    /// <summary>The subscribe verdict: a refusal marks the copy as not watching,
    /// "active" marks it live again.</summary>
    public void OnWatch(string status) => _loop.Post(() =>
    {
        if (_hold is null) return;
        if (status.StartsWith("refused:", StringComparison.Ordinal))
            SetState(new(true, false, status));
        else if (status == "active")
            SetState(new(true, true, null));
    });

    private void Frame(int gen, string topic, JsonObject data)
    {
        // The generation check drops frames from a previous Start. The _hold check drops frames
        // that land after Unwatch.
        if (gen != _gen || _sink is not { } sink || _hold is null) return;

        long localNow = _loop.WallMs();
        // Without a PBX clock reading the offset is zero, and PBX times are used as they are.
        long pbxNow = _ch.PbxWallMs ?? localNow;
        switch (topic)
        {
            case "board.snapshot":
                if (PaBoardFrames.Snapshot(data, pbxNow, localNow) is not { } snap) return;
                Extend(snap.ValidUntilMs);
                _snapGate.Offer(() =>
                {
                    // Checked again at delivery, because the throttle may run this up to MinGapMs
                    // later, after a Stop or a restart.
                    if (gen == _gen && ReferenceEquals(_sink, sink)) sink.OnSnapshot(snap);
                });
                break;
            case "board.today":
                if (PaBoardFrames.Today(data, pbxNow, localNow) is not { } today) return;
                Extend(today.ValidUntilMs);
                _todayGate.Offer(() =>
                {
                    if (gen == _gen && ReferenceEquals(_sink, sink)) sink.OnToday(today);
                });
                break;
            case "auth.changed":
                // Only a JSON true revokes. A missing, string or false "revoked" falls through to
                // reading the deadlines.
                bool revoked = data["revoked"] is JsonValue rv && rv.TryGetValue<bool>(out var rb) && rb;
                if (revoked) { Revoke(sink, "revoked"); break; }
                var whole = JsonSerializer.SerializeToElement(data);
                // A frame without deadlines.privileged clears the privileged deadline, leaving
                // only the validity deadline.
                _privilegedUntil = PaBoardFrames.ToLocal(PhoneJson.Obj(whole, "deadlines") is { } dl
                    ? PhoneJson.TimeMs(dl, "privileged") : null, pbxNow, localNow);
                Arm();
                break;
        }
    }

    /// <summary>The latest frame's validity deadline replaces the earlier one.</summary>
    private void Extend(long? validUntil)
    {
        if (validUntil is null) return;
        _expiresAt = validUntil;
        Arm();
    }

    /// <summary>Schedule the revocation for when the earliest known deadline
    /// arrives. Each arming supplants the last; a fired timer whose generation
    /// is stale does nothing.</summary>
    private void Arm()
    {
        _expiryTimer?.Dispose();
        _expiryTimer = null;
        // The copy's trust runs to the earlier of its two deadlines.
        long? waitUntil = _expiresAt is { } a && _privilegedUntil is { } b ? Math.Min(a, b) : _expiresAt ?? _privilegedUntil;
        if (waitUntil is not { } next) return;
        int gen = _gen;
        // A deadline already past gives a delay of 0, so the revocation still runs through the
        // loop rather than inline.
        _expiryTimer = _loop.Later(Math.Max(0, next - _loop.WallMs()), () =>
        {
            _expiryTimer = null;
            if (gen != _gen || _sink is not { } sink) return;
            // The privileged deadline is one-shot. _expiresAt is kept and is replaced by the next
            // frame.
            _privilegedUntil = null;
            Revoke(sink, "lease_expired");
        });
    }

    /// <summary>At most one delivery per interval, always the newest.</summary>
    private sealed class Throttle(IPaLoop loop, long gapMs)
    {
        /// <summary>
        /// Starts far in the past so the first offer fires at once. Half of MinValue keeps now −
        /// _last from overflowing.
        /// </summary>
        private long _last = long.MinValue / 2;
        private IDisposable? _timer;
        private Action? _pending;

        public void Offer(Action deliver)
        {
            _pending = deliver;
            long now = loop.NowMs();
            // Only one timer is pending at a time. Later offers just replace _pending, so the
            // timer delivers the newest. For example, with a 500 ms gap and the last delivery at
            // t=1000, offers at 1100 and 1300 deliver the 1300 one at 1500.
            if (now - _last >= gapMs) Fire();
            else _timer ??= loop.Later(_last + gapMs - now, () => { _timer = null; Fire(); });
        }

        private void Fire()
        {
            _timer?.Dispose();
            _timer = null;
            var d = _pending;
            if (d is null) return;
            _pending = null;
            _last = loop.NowMs();
            d();
        }

        public void Clear()
        {
            _timer?.Dispose();
            _timer = null;
            _pending = null;
        }
    }
}
