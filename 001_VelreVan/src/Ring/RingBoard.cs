using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Ring;

/// <summary>Located PBX owners ringing <c>me</c> / <c>others</c> — one truth for poll, push and SIP fallback.</summary>
public sealed class RingBoard
{
    public const long ConfirmMaxAgeMs = 30_000;
    public const long SourceMaxAgeMs = 90_000;
    public const long RingPushTtlMs = 5_000;
    public const string RingSourceCloud = "cloud";
    public const string RingSourcePbx = "pbx";
    public const string RingSourceSip = "sip";
    public const string MyCallsPbx = "pbx";
    public const string MyCallsCloud = "cloud";

    public RingBoard(Func<long>? clock = null, RingLabels? labels = null)
    {
        _clock = clock ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _labels = labels ?? RingLabels.Plain;
    }

    private readonly Func<long> _clock;
    private readonly RingLabels _labels;
    private readonly Dictionary<string, string> _keys = new(StringComparer.Ordinal);

    private PhoneDirectory? _dir;
    private long? _sourceAge;
    private long? _cloudAt;            // last cloud directory push, local clock
    private long _cloudSkew;
    private string? _cloudAnsweredBy;

    private IReadOnlyList<PhoneRingingBlock>? _pbx;
    private long? _pbxReceivedAt;       // local clock, for the TTL
    private long? _pbxRev, _pbxAt;      // (Rev, At) order within the current epoch
    private long _pbxSkew;              // server clock − local clock at _pbxAt (same mapping as the cloud side)
    private string? _pbxAnsweredBy;
    private string? _pbxVia;            // epoch in force for the blocks — the "my calls" push only counts under it

    private PhonePbxMine? _mine;        // MyCalls pushed by the PBX
    private long? _mineAt;
    private string? _mineEpoch;         // epoch the mine was last applied for
    private bool _mineSeen;             // a mine was reported under this epoch

    private bool _pbxRingWatch;

    private IReadOnlyDictionary<string, SipLinePresence> _sip = new Dictionary<string, SipLinePresence>();
    private readonly SipRingTracker _sipRing = new();

    public long Now => _clock();

    public void Apply(PhoneDirectory dir)
    {
        // Newer map wins; no Rev (live/off) = overlap-safe.
        if (_dir?.Rev is { } have && dir.Rev is { } rev && rev < have && dir.Live != false) return;
        var t = Now;
        _dir = dir;
        _cloudAt = t;
        if (dir.At is { } at) _cloudSkew = at - t;
        // A null field leaves the last good name.
        if (dir.AnsweredByDisplay is { } a) _cloudAnsweredBy = a;
        // Without a source time there is no source age to measure.
        _sourceAge = dir.At is { } dirAt && RingTime.ParseIso(dir.SourceAt) is { } src ? Math.Max(0, dirAt - src) : null;
    }

    public bool Fresh => _dir is { Live: true } && _cloudAt is { } ca
                         && Now - ca <= ConfirmMaxAgeMs && (_sourceAge is not { } s || s + (Now - ca) <= SourceMaxAgeMs);

    public IReadOnlyList<PhoneRingingBlock>? Ringing => Resolve(Now).blocks;

    private (IReadOnlyList<PhoneRingingBlock>? blocks, string? source) Resolve(long now) =>
        _pbx is { } pbx && _pbxReceivedAt is { } r && now - r <= RingPushTtlMs ? (pbx, RingSourcePbx)
        : Fresh && _dir!.Ringing is { } cloud ? (cloud, RingSourceCloud)
        : !_sipRing.Any ? (null, null)
        : _sipRing.Blocks(_sip, MyExtension, People, now) is { Count: > 0 } blocks ? (blocks, RingSourceSip)
        : (null, null);

    private string? MyExtension =>
        _dir?.Items.FirstOrDefault(i => i.Me)?.Extension ?? (string.IsNullOrWhiteSpace(MyExtensionHint) ? null : MyExtensionHint);

    public string? MyExtensionHint { get; set; }

    private IReadOnlyCollection<string> People =>
        _dir?.Items.Where(i => i.Kind == "person" && !i.Me && !string.IsNullOrWhiteSpace(i.Extension))
             .Select(i => i.Extension).ToList() ?? (IReadOnlyCollection<string>)Array.Empty<string>();

    public string? AnsweredByDisplay => _cloudAnsweredBy ?? _pbxAnsweredBy;
    public string RingingSource => Resolve(Now).source;
    public long? ReceivedAt => RingingSource switch { RingSourcePbx => _pbxReceivedAt, RingSourceSip => Now, _ => _cloudAt };
    public long SkewMs => RingingSource switch { RingSourcePbx => _pbxSkew, RingSourceSip => 0, _ => _cloudSkew };
    /// <summary>Server clock — grid and strip stopwatches count this way.</summary>
    public long NowServer => Now + SkewMs;

    public void TrackCalls(IReadOnlyList<PhoneCallView> calls, Func<string, PhoneCallView?> ended, Func<PhoneCallView, PhoneRingGroup?>? groupOf = null) =>
        _sipRing.Step(calls, ended, _sip, MyExtension, Now, groupOf);

    /// <summary>Applies a PBX push: the ringing blocks in revision order behind the location fence and, with
    /// LiveExtras, the pushed numbering under its epoch. Returns true when the push was applied.</summary>
    public bool ApplyPbxRinging(PhonePbxRinging push)
    {
        if (LocationId is null || push.LocationId != LocationId) return false;
        // A push carrying a different epoch is a newer epoch taking over — its numbers are authoritative
        // as-is, so the count and age start over. Same-value equality here, and not later — after the
        // blocks are stored, _pbxVia already says "ours" and the mine under this epoch would go unheard.
        if (push.Epoch is not null && push.Epoch != _pbxVia) { _pbxRev = _pbxAt = null; }
        var initial = push.Epoch is not null && push.Epoch == _pbxVia
                      && push.Rev is not null && push.Rev == _pbxRev;        // the initial push announces the seeded generation — its own counter base
        var blocks = ApplyBlocks(push);
        if ((blocks || initial) && push.LiveExtras && push.Epoch is { } cur)
        {
            ApplyMine(cur, push.Mine);
            return true;
        }
        return blocks;
    }

    private bool ApplyBlocks(PhonePbxRinging push)
    {
        if (_pbxRev is { } have && push.Rev is { } rev && rev <= have
            && (push.At is not { } a || _pbxAt is not { } pa || a <= pa)) return false;
        var t = Now;
        _pbxRev = push.Rev;
        _pbxAt = push.At;
        _pbx = push.Ringing;
        _pbxReceivedAt = t;
        _pbxSkew = push.At is { } at ? at - t : 0;
        if (push.AnsweredByDisplay is { } answered) _pbxAnsweredBy = answered;
        if (push.Epoch is not null) _pbxVia = push.Epoch; // an epoch takeover — atomically with the same push's numbers
        return true;
    }

    private void ApplyMine(string epoch, PhonePbxMine? mine)
    {
        if (epoch != _mineEpoch) { _mineEpoch = epoch; _mineSeen = false; } // new epoch — the old reports no longer say anything
        if (mine is not null) _mineSeen = true;
        _mine = mine ?? (_mineSeen ? PhonePbxMine.None : null); // null after a report under this epoch means nothing; before it, unknown
        _mineAt = Now;
    }

    /// <summary>Forgets the pushed numbering together with its epoch — back to the derived one.</summary>
    public void DropMine()
    {
        _mine = null;
        _mineAt = null;
        _mineEpoch = null;
        _mineSeen = false;
    }

    public void ApplySip(IReadOnlyDictionary<string, SipLinePresence> lines) => _sip = new Dictionary<string, SipLinePresence>(lines, StringComparer.Ordinal);

    public void Reset()
    {
        _dir = null; _cloudAt = null; _cloudSkew = 0; _cloudAnsweredBy = null; _sourceAge = null;
        _keys.Clear(); _pbxRingWatch = false; ForgetPbx();
        _sip = new Dictionary<string, SipLinePresence>(); _sipRing.Clear();
    }

    private void ForgetPbx()
    {
        _pbx = null; _pbxReceivedAt = null; _pbxRev = _pbxAt = null; _pbxSkew = 0; _pbxAnsweredBy = null; _pbxVia = null;
        DropMine();
    }

    /// <summary>Locations change mid-session — ids from the old one must not leak into another.</summary>
    public string? LocationId
    {
        get => _locationId;
        set { if (_locationId == value) return; _locationId = value; ForgetPbx(); }
    }
    private string? _locationId;

    public string NameOf(string ext) => _dir?.Items.FirstOrDefault(i => i.Extension == ext)?.Name is { Length: > 0 } n && !string.IsNullOrWhiteSpace(n) ? n : ext;
    public string AnsweredLabel(string ext) => AnsweredBy.Label(AnsweredByDisplay, ext, _dir?.Items.FirstOrDefault(i => i.Extension == ext)?.Name, _labels.Ext, _labels.NameExt);

    public IReadOnlySet<string> MyExtensions
        => _dir?.Items.Where(i => i.Me).Select(i => i.Extension).ToHashSet(StringComparer.Ordinal) is { Count: > 0 } ours
            ? ours
            : string.IsNullOrWhiteSpace(MyExtensionHint) ? new HashSet<string>(StringComparer.Ordinal) : new HashSet<string>(StringComparer.Ordinal) { MyExtensionHint };

    /// <summary>(id, key): the given key, else the one remembered for the call. Never another call's block.</summary>
    public string? KeyOf(string? callId, string? ringKey)
        => string.IsNullOrWhiteSpace(ringKey) ? (callId is null ? null : _keys.GetValueOrDefault(callId)) : ringKey;

    public IReadOnlyList<RingStrip> Strips(bool mineOnly) => RingWho.Strips(Ringing, MyExtensions, mineOnly, NameOf, NowServer, AnsweredLabel);
    public IReadOnlyList<RingGridView> Calls(bool mineOnly)
    {
        var t = Now;
        return RingGrid.Calls(Ringing, MyExtensions, mineOnly, NameOf, ReceivedAt, t, t + SkewMs, AnsweredLabel);
    }

    /// <summary>The Hub's ringing answer for (id, key) — only a block that is mine. Replay-safe.</summary>
    public IncomingRingView? Incoming(string? callId, string? ringKey)
    {
        var me = MyExtensions;
        if (me.Count == 0) return null;
        var key = KeyOf(callId, ringKey);
        var mine = RingWho.FindMine(Ringing, me, key);
        if (mine is null) return null;
        Remember(callId, mine.Key);
        return RingWho.Incoming(mine, me, NameOf, NowServer, AnsweredLabel);
    }

    public PhoneRingingBlock? BlockOf(string? callId, string? ringKey)
    {
        var me = MyExtensions;
        if (me.Count == 0) return null;
        var key = KeyOf(callId, ringKey);
        return key is null ? RingWho.FindMine(Ringing, me, null)
            : Ringing?.FirstOrDefault(b => b.Key == key);
    }

    /// <summary>Hub grid answer for the incoming view — same truth as the grid, key from events.</summary>
    public IncomingGrid? IncomingGridOf(string? callId, string? ringKey, string? ringKind, bool viaGroup, long? ringingSinceMs)
    {
        var me = MyExtensions;
        var holds = RingGrid.HoldsPlace(ringKind, viaGroup, KeyOf(callId, ringKey) is not null, ringingSinceMs, Now);
        var pending = holds ? IncomingGrid.PendingOnly : null;
        if (me.Count == 0) return pending;
        var key = KeyOf(callId, ringKey) ?? RingWho.FindMine(Ringing, me, null)?.Key;
        if (key is null) return pending;
        // All blocks — the hub matches by key.
        var all = Calls(false);
        var one = all.FirstOrDefault(v => v.Key == key);
        if (one is null && Ringing is { } blocks && blocks.FirstOrDefault(b => b.Key == key) is { } block)
        {
            var t = Now;
            one = RingGrid.View(block, me, NameOf, ReceivedAt, t, t + SkewMs, 1, AnsweredLabel);
        }
        if (one is null) return holds ? IncomingGrid.PendingOnly : null;
        Remember(callId, key);
        return new IncomingGrid(one, all, false);
    }

    public string? TransferredByOf(string? callId, string? ringKey)
        => BlockOf(callId, ringKey)?.TransferredBy ?? CloudBlockOf(callId, ringKey)?.TransferredBy ?? MyCallOf(callId, ringKey)?.TransferredBy;
    public PhoneTransferNote? TransferNoteOf(string? callId, string? ringKey)
        => CloudBlockOf(callId, ringKey)?.TransferNote ?? MyCallOf(callId, ringKey)?.TransferNote;

    public IReadOnlyList<PhoneMyCall>? MyCalls => MineLive?.MyCalls ?? (Fresh ? _dir!.MyCalls : null);

    public IReadOnlyList<Calls.PhoneLineHint>? LineHints => MineLive?.LineHints;

    public string? MyCallsSource => MineLive is not null ? MyCallsPbx : Fresh && _dir!.MyCalls is not null ? MyCallsCloud : null;

    /// <summary>When the pushed numbering was applied, local clock.</summary>
    public long? MyCallsAt => MineLive is not null ? _mineAt : null;

    private PhonePbxMine? MineLive => _mine is { Omitted: false } m && _pbxRingWatch && _mineEpoch is not null && _mineEpoch == _pbxVia ? m : null;

    public bool PbxRingWatch { get => _pbxRingWatch; set { _pbxRingWatch = value; if (!value) DropMine(); } }

    // Bounded and best-effort — overflow clears the map.
    private const int MaxMatched = 16;
    private void Remember(string? callId, string key)
    {
        if (callId is null) return;
        if (_keys.Count >= MaxMatched && !_keys.ContainsKey(callId)) _keys.Clear();
        _keys[callId!] = key;
    }

    public RingOutcomeWatch? BeginOutcome(string? callId, string? ringKey, bool declinedByMe, bool endedElsewhere)
    {
        var me = MyExtensions;
        var key = KeyOf(callId, ringKey);
        if (declinedByMe || me.Count == 0 || key is null) return null;
        var t = Now;
        var last = Ringing?.FirstOrDefault(b => b.Key == key);
        var view = last is null ? null : RingGrid.View(last, me, NameOf, ReceivedAt, t, t + SkewMs, 1, AnsweredLabel);
        return new RingOutcomeWatch(this, key, endedElsewhere, t, view, RingGrid.MyRunLive(view, me));
    }

    private PhoneRingingBlock? CloudBlockOf(string? callId, string? ringKey)
    {
        var key = KeyOf(callId, ringKey);
        return RingWho.FindMine(_dir?.Ringing, MyExtensions, key);
    }
    public bool Recording(string? callId, string? ringKey) => RingWho.Recording(MyCalls, KeyOf(callId, ringKey));
    public PhoneMyCall? MyCallOf(string? callId, string? ringKey)
    {
        var list = MineLive?.MyCalls ?? _dir?.MyCalls;
        if (list is not { Count: > 0 }) return null;
        var key = KeyOf(callId, ringKey);
        if (key is null) return list.Count == 1 ? list[0] : null;
        return list.FirstOrDefault(c => c.Key == key);
    }
}

/// <summary>Follows one ended ring until its outcome shows. Time counts from <see cref="EndedAt"/>.</summary>
public sealed class RingOutcomeWatch
{
    public string Key { get; }
    public long EndedAt { get; }

    internal RingOutcomeWatch(RingBoard board, string key, bool elsewhere, long endedAt, RingGridView? before, bool runLive)
    {
        _board = board; Key = key; _elsewhere = elsewhere; EndedAt = endedAt; _before = before; _runLive = runLive;
    }

    private readonly RingBoard _board;
    private readonly bool _elsewhere;
    private readonly RingGridView? _before;
    private readonly bool _runLive;

    public RingOutcomeState Evaluate()
    {
        var me = _board.MyExtensions;
        var blocks = _board.Ringing;
        var seen = _board.ReceivedAt is { } r && r > EndedAt;
        var block = blocks?.FirstOrDefault(b => b.Key == Key);
        var displayed = seen ? block
            : block is not null && (RingWho.Taken(block) || block.HandedTo is not null) ? block : null;
        var outcome = RingGrid.Outcome(
            false, _elsewhere, displayed,
            seen && blocks is not null && block is null, _runLive,
            me, _board.AnsweredLabel, AnsweredBy.Hidden(_board.AnsweredByDisplay));
        var benchmark = _before;
        if (block is not null)
        {
            var t = _board.Now;
            benchmark = RingGrid.View(block, me, _board.NameOf, _board.ReceivedAt, t, t + _board.SkewMs, 1, _board.AnsweredLabel);
        }
        return new RingOutcomeState(outcome, benchmark, seen && outcome is null);
    }
}

/// <summary>Outcome's display memory: keeps the last outcome shown and decides when the card may close.</summary>
public sealed class RingOutcomeHold
{
    /// <param name="endedAtMs">When the followed ring ended.</param>
    public RingOutcomeHold(long endedAtMs) { _endedAt = endedAtMs; }
    private long _endedAt;

    private RingOutcomeState? _first;
    private long _firstAt;
    private long? _closeAt;

    public RingOutcome? Showing { get; private set; }

    /// <summary>Feed states until true (the card may close).</summary>
    public bool Step(RingOutcomeState st, long now)
    {
        // The card only learns more — a state without an outcome never clears the one shown.
        if (st.Outcome is not null) Showing = st.Outcome;

        // Close time decided: wait it out.
        if (_closeAt is { } close) return now >= close;

        if (_first is null)
        {
            // Nothing seen yet: still waiting, for at most 2.5 seconds after the end.
            if (st.Outcome is null && !st.Done) return now - _endedAt >= RingGrid.OutcomeWaitMs;
            _first = st; _firstAt = now;
            if (st.Outcome is null) return true;  // nothing ever ours — gone is gone
            if (!st.Outcome.WaitsName) { _closeAt = now + RingGrid.OutcomeShowMs; return false; }
            // Ours with the name behind it: the close waits for the name.
        }

        // Settled: the card lingers a moment, then closes.
        if (st.Outcome is { WaitsName: false } settled)
        {
            _closeAt = settled.Name is not null ? now + RingGrid.OutcomeShowMs : Math.Max(_firstAt + RingGrid.OutcomeShowMs, now);
            return now >= _closeAt;
        }
        if (now - _endedAt >= RingGrid.NameWaitMs)
        {
            _closeAt = Math.Max(_firstAt + RingGrid.OutcomeShowMs, now);
            return now >= _closeAt;
        }
        return false;
    }
}

/// <summary>Poll intervals for ringing state, by how close the screen is to a ring.</summary>
public static class RingPoll
{
    /// <summary>In the ring window: catches the truth almost as fast as the server can know it.</summary>
    public const long RingingMs = 2000;
    /// <summary>While the home strip is shown.</summary>
    public const long HomeStripMs = 3000;
    /// <summary>Nothing near the bell.</summary>
    public const long IdleMs = 10000;
    /// <summary>Probe interval while waiting for the recording flag.</summary>
    public const long RecordingProbeMs = 3000;
    public const long RecordingPollMs = 15000;

    public static long IntervalMs(bool ringing, bool awaitingAnswer, bool homeStrip)
        => ringing || awaitingAnswer ? RingingMs : homeStrip ? HomeStripMs : IdleMs;
}
