using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Ring;

/// <summary>
/// The ringing-call presentation pipeline, owned once. Every client that announces a call
/// reads its ring text through one of these instead of re-deriving it from the backend's flat
/// display strings.
/// <para>
/// Precedence: a local push within its TTL, then the fresh cloud directory, then the SIP
/// presence floor. RingStrip, RingWho and RingGrid are the pure halves the board composes.
/// </para>
/// <para>
/// Nothing here knows what a user is, claimed or logged in. Attribution is raw extensions; the one
/// thing a client supplies is <see cref="MyExtensionHint"/>, the local station's own extension, for
/// the window before its directory has loaded.
/// </para>
/// </summary>
public sealed class RingBoard
{
    /// <summary>How long one directory answer keeps the cloud fresh, in local clock.</summary>
    public const long ConfirmMaxAgeMs = 30_000;

    /// <summary>The largest source age plus confirm age for which the cloud still counts as fresh.</summary>
    public const long SourceMaxAgeMs = 90_000;

    /// <summary>How long a local push stands.</summary>
    public const long RingPushTtlMs = 5_000;

    public const string RingSourceCloud = "cloud";
    public const string RingSourcePbx = "pbx";
    public const string RingSourceSip = "sip";

    private const int MaxMatched = 16;

    private readonly Func<long> _clock;
    private readonly RingLabels _labels;
    private readonly Dictionary<string, string> _keys = new(StringComparer.Ordinal);
    private VelreVan.Api.PhoneDirectory? _dir;
    private long? _sourceAge;
    private long? _cloudAt;
    private long _cloudSkew;
    private string? _cloudAnsweredBy;
    private IReadOnlyList<PhoneRingingBlock>? _pbx;
    private long? _pbxReceivedAt;
    private long? _pbxRev;
    private long? _pbxAt;
    private long _pbxSkew;
    private string? _pbxAnsweredBy;
    private IReadOnlyDictionary<string, SipLinePresence> _sip = new Dictionary<string, SipLinePresence>();
    private readonly SipRingTracker _sipRing = new();
    private string? _locationId;

    public RingBoard(Func<long>? clock = null, RingLabels? labels = null)
    {
        _clock = clock ?? (static () => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _labels = labels ?? RingLabels.Plain;
    }

    /// <summary>Local clock, for callers that record their own ring observations.</summary>
    public long Now => _clock();

    /// <summary>
    /// The cloud-location id this workstation rings against. A change of location clears held
    /// push state.
    /// </summary>
    public string? LocationId
    {
        get => _locationId;
        set
        {
            // Setting the same location again is a no-op, so held push state survives repeated
            // assignment.
            if (_locationId == value)
                return;
            _locationId = value;
            // Push state belongs to one location; keeping it after a change would show another
            // location's rings for up to the TTL.
            ForgetPbx();
        }
    }

    /// <summary>Local clock of the most recent answer observed, whichever source produced it.</summary>
    public long? ReceivedAt => Resolve(Now).Source switch
    {
        RingSourcePbx => _pbxReceivedAt,
        RingSourceSip => Now,
        _ => _cloudAt,
    };

    /// <summary>
    /// Server clock minus local clock for the ruling source; SIP presence has no server clock, so
    /// it contributes no skew.
    /// </summary>
    public long SkewMs => Resolve(Now).Source switch
    {
        RingSourcePbx => _pbxSkew,
        RingSourceSip => 0,
        _ => _cloudSkew,
    };

    /// <summary>Server's possibly-localised answerer label, the cloud's first.</summary>
    public string? AnsweredByDisplay => _cloudAnsweredBy ?? _pbxAnsweredBy;

    /// <summary>Which source is shaping <see cref="Ringing"/>.</summary>
    public string RingingSource => Resolve(Now).Source;

    /// <summary>
    /// The local directory entry's extension, for the window before the batched directory has
    /// loaded.
    /// </summary>
    public string? MyExtensionHint { get; set; }

    /// <summary>Local clock mapped onto the server's.</summary>
    public long NowServer => Now + SkewMs;

    /// <summary>True while the cloud's clock estimate still stands.</summary>
    public bool Fresh
    {
        get
        {
            // The cloud is stale once the directory stops reporting Live, or once it has never
            // answered.
            if (_dir?.Live != true || _cloudAt is not { } at)
                return false;
            var confirmAge = Now - at;
            if (confirmAge > ConfirmMaxAgeMs)
                return false;
            // With no source age known only the confirm age limits freshness. Example: a source
            // 70_000 ms old confirmed 25_000 ms ago gives 95_000, over SourceMaxAgeMs, so not
            // fresh.
            return _sourceAge is not { } src || src + confirmAge <= SourceMaxAgeMs;
        }
    }

    /// <summary>The ringing blocks of whichever source currently rules.</summary>
    public IReadOnlyList<PhoneRingingBlock>? Ringing => Resolve(Now).Blocks;

    /// <summary>
    /// The order of the checks below is the whole precedence: a push inside RingPushTtlMs beats the
    /// cloud even when the cloud is fresh, and the SIP floor speaks only when both are silent.
    /// </summary>
    private (IReadOnlyList<PhoneRingingBlock>? Blocks, string? Source) Resolve(long now)
    {
        // Local push first, within its TTL.
        if (_pbx is { } pbx && _pbxReceivedAt is { } pushAt && now - pushAt <= RingPushTtlMs)
            return (pbx, RingSourcePbx);

        // Then the streamed directory, while it is fresh.
        if (Fresh && _dir!.Ringing is { } cloud)
            return (cloud, RingSourceCloud);

        // Finally the SIP floor, derived from presence.
        if (_sipRing.Any)
        {
            // An empty SIP result is treated as no source, so Source stays null rather than "sip"
            // with nothing to show.
            var live = _sipRing.Blocks(_sip, MyExtension, People, now);
            if (live.Count > 0)
                return (live, RingSourceSip);
        }

        return (null, null);
    }

    /// <summary>
    /// An entry marked Me wins over the caller's hint; a blank hint counts as no extension.
    /// </summary>
    private string? MyExtension =>
        _dir?.Items.FirstOrDefault(i => i.Me)?.Extension
        ?? (string.IsNullOrWhiteSpace(MyExtensionHint) ? null : MyExtensionHint);

    private IReadOnlyCollection<string> People =>
        _dir?.Items.Where(i => i.Kind == "person" && !i.Me && !string.IsNullOrWhiteSpace(i.Extension)).Select(i => i.Extension).ToList() ?? [];

    /// <summary>
    /// This station's calls. Null unless the cloud still stands fresh.
    /// </summary>
    public IReadOnlyList<PhoneMyCall>? MyCalls => Fresh ? _dir!.MyCalls : null;

    /// <summary>
    /// THIS station's extension(s) — the local entry's own, else the caller's hint.
    /// </summary>
    public IReadOnlySet<string> MyExtensions
    {
        get
        {
            var own = new HashSet<string>(StringComparer.Ordinal);
            foreach (var item in _dir?.Items ?? [])
            {
                if (item.Me)
                    own.Add(item.Extension);
            }
            // The hint is used only while the directory names no Me entry, so it never adds to a
            // loaded directory's own extensions.
            if (own.Count == 0 && !string.IsNullOrWhiteSpace(MyExtensionHint))
                own.Add(MyExtensionHint);
            return own;
        }
    }

    /// <summary>
    /// Folds one streamed directory answer into the authoritative clock. An answer with an older
    /// <c>rev</c> is dropped unless it reports a dead wire.
    /// </summary>
    public void Apply(VelreVan.Api.PhoneDirectory dir)
    {
        // A lower rev is normally stale, but an answer that reports a dead wire (Live == false) is
        // taken even when older, so a lost stream can still switch the cloud off.
        if (_dir?.Rev is { } previous && dir.Rev is { } rev
            && rev < previous && dir.Live != false)
        {
            return;
        }
        var now = Now;
        _dir = dir;
        _cloudAt = now;
        // Skew is server minus local at receipt; an answer without At keeps the previous skew
        // rather than zeroing it.
        if (dir.At is { } atMs)
            _cloudSkew = atMs - now;
        // A missing label keeps the last one seen, so a later answer without it does not blank the
        // answerer.
        if (dir.AnsweredByDisplay is { } show)
            _cloudAnsweredBy = show;
        // Source age is the server's At minus the parsed SourceAt, floored at zero so a source
        // stamped ahead of the server never yields a negative age.
        _sourceAge = dir.At is { } serverAt && RingTime.ParseIso(dir.SourceAt) is { } source
            ? Math.Max(0, serverAt - source)
            : null;
    }

    /// <summary>
    /// Folds one top-level <c>ringing</c> frame (<see cref="PhonePbxRinging"/>). A frame addressed
    /// to another location, or one that advances neither rev nor time, is ignored.
    /// </summary>
    public bool ApplyPbxRinging(PhonePbxRinging push)
    {
        // With no location set, every push is refused; a push only counts for the location this
        // station rings against.
        if (_locationId is null || push.LocationId != _locationId)
            return false;
        // A push is dropped only when its rev does not advance and its server time does not
        // either; a repeated rev with a later At still counts, so a reused rev still refreshes the
        // TTL.
        if (_pbxRev is { } lastRev && push.Rev is { } rev && rev <= lastRev
            && !(push.At is { } newAt && _pbxAt is { } lastAt && newAt > lastAt))
            return false;
        var now = Now;
        _pbxRev = push.Rev;
        _pbxAt = push.At;
        _pbx = push.Ringing;
        _pbxReceivedAt = now;
        // A push without At resets skew to zero, unlike the cloud path, which keeps its old skew.
        _pbxSkew = push.At is { } at ? at - now : 0;
        if (push.AnsweredByDisplay is { } a)
            _pbxAnsweredBy = a;
        return true;
    }

    /// <summary>Stores one presence round for the SIP floor.</summary>
    public void ApplySip(IReadOnlyDictionary<string, SipLinePresence> lines)
    {
        // A copy is taken so later changes to the caller's dictionary cannot alter the stored
        // round.
        _sip = new Dictionary<string, SipLinePresence>(lines, StringComparer.Ordinal);
    }

    /// <summary>
    /// One call-list snapshot folded through the ring tracker.
    /// </summary>
    public void TrackCalls(IReadOnlyList<PhoneCallView> calls, Func<string, PhoneCallView?> ended,
        Func<PhoneCallView, PhoneRingGroup?>? groupOf = null)
    {
        _sipRing.Step(calls, ended, _sip, MyExtension, Now, groupOf);
    }

    /// <summary>
    /// Forgets everything this station learnt from the wire.
    /// </summary>
    public void Reset()
    {
        _dir = null;
        _cloudAt = null;
        _cloudSkew = 0;
        _cloudAnsweredBy = null;
        _sourceAge = null;
        // Remembered ring keys go with the wire state, since they name blocks from a feed that is
        // being forgotten.
        _keys.Clear();
        ForgetPbx();
        _sip = new Dictionary<string, SipLinePresence>();
        _sipRing.Clear();
    }

    private void ForgetPbx()
    {
        _pbx = null;
        _pbxReceivedAt = null;
        _pbxRev = null;
        _pbxAt = null;
        _pbxSkew = 0;
        _pbxAnsweredBy = null;
    }

    /// <summary>
    /// The directory's name for the extension, or the extension itself.
    /// </summary>
    public string NameOf(string ext) =>
        _dir?.Items.FirstOrDefault(i => i.Extension == ext)?.Name is { Length: > 0 } name && !string.IsNullOrWhiteSpace(name)
            ? name
            : ext;

    /// <summary>
    /// A block's answerer label for the extension.
    /// </summary>
    public string? AnsweredLabel(string ext) =>
        AnsweredBy.Label(AnsweredByDisplay, ext, _dir?.Items.FirstOrDefault(i => i.Extension == ext)?.Name, _labels.Ext, _labels.NameExt);

    /// <summary>The ring key: the given one, else the one remembered for the call.</summary>
    public string? KeyOf(string callId, string? ringKey) =>
        string.IsNullOrWhiteSpace(ringKey) ? _keys.GetValueOrDefault(callId) : ringKey;

    /// <summary>Strip-only rendering: one place for the client to map name to strip state.</summary>
    public IReadOnlyList<RingStrip> Strips(bool mineOnly) => RingWho.Strips(Ringing, MyExtensions, mineOnly, NameOf, NowServer, AnsweredLabel);

    /// <summary>
    /// Every ringing group as a grid view.
    /// </summary>
    public IReadOnlyList<RingGridView> Calls(bool mineOnly)
    {
        var epoch = Now;
        return RingGrid.Calls(Ringing, MyExtensions, mineOnly, NameOf, ReceivedAt, epoch, epoch + SkewMs, AnsweredLabel);
    }

    /// <summary>
    /// The matched ring as a <see cref="IncomingRingView"/>, or <c>null</c> while no block
    /// names any of this station's extensions yet.
    /// </summary>
    public IncomingRingView? Incoming(string callId, string? ringKey)
    {
        var mine = MyExtensions;
        if (mine.Count == 0)
            return null;
        var key = KeyOf(callId, ringKey);
        var block = RingWho.FindMine(Ringing, mine, key);
        if (block is null)
            return null;
        Remember(callId, block.Key);
        return RingWho.Incoming(block, mine, NameOf, NowServer, AnsweredLabel);
    }

    /// <summary>The matched ring as its cloud block.</summary>
    public PhoneRingingBlock? BlockOf(string callId, string? ringKey)
    {
        var mine = MyExtensions;
        if (mine.Count == 0)
            return null;
        var key = KeyOf(callId, ringKey);
        // Without a key, any block naming this station is taken; with one, only the block with
        // that exact key matches, even if it names no local extension.
        return key is null
            ? RingWho.FindMine(Ringing, mine, null)
            : Ringing?.FirstOrDefault(b => b.Key == key);
    }

    /// <summary>
    /// The ring as the sheet's GRID — the whole group. <c>Mine</c> names this station's row.
    /// </summary>
    public IncomingGrid? IncomingGridOf(string callId, string? ringKey, string? ringKind, bool viaGroup, long? ringingSinceMs)
    {
        var mine = MyExtensions;
        // While no ring facts can exist yet, hold the sheet's place.
        var pending = RingGrid.HoldsPlace(ringKind, viaGroup, KeyOf(callId, ringKey) is not null, ringingSinceMs, Now);
        if (mine.Count == 0)
            return pending ? IncomingGrid.PendingOnly : null;
        // A known key is preferred; otherwise the first block naming this station supplies one.
        var key = KeyOf(callId, ringKey) ?? RingWho.FindMine(Ringing, mine, null)?.Key;
        if (key is null)
            return pending ? IncomingGrid.PendingOnly : null;
        var all = Calls(false);
        var mineView = all.FirstOrDefault(v => v.Key == key);
        // When the grid list leaves out the keyed block, it is still shown alone so the sheet's
        // own row is never dropped while the block exists.
        if (mineView is null && Ringing?.FirstOrDefault(b => b.Key == key) is { } block)
        {
            var epoch = Now;
            mineView = RingGrid.View(block, mine, NameOf, ReceivedAt, epoch, epoch + SkewMs, 1, AnsweredLabel);
        }
        if (mineView is null)
            return pending ? IncomingGrid.PendingOnly : null;
        // The key is remembered only once a view is built, so a failed match never pins a call to
        // a key.
        Remember(callId, key);
        return new IncomingGrid(mineView, all);
    }

    /// <summary>
    /// Whether this station's calls name a live recording for the call's ring key.
    /// </summary>
    public bool Recording(string callId, string? ringKey) =>
        RingWho.Recording(MyCalls, KeyOf(callId, ringKey));

    /// <summary>
    /// Arms the missed-call watch for one ended ring. Null when nothing is being watched: the
    /// call was declined here, no extension is known, or no ring key matches.
    /// </summary>
    public RingOutcomeWatch? BeginOutcome(string callId, string? ringKey, bool declinedByMe, bool endedElsewhere)
    {
        var mine = MyExtensions;
        var key = KeyOf(callId, ringKey);
        // A ring declined here has no missed outcome to watch, and without a key or an extension
        // there is nothing to match later.
        if (declinedByMe || mine.Count == 0 || key is null)
            return null;
        var started = Now;
        var before = Ringing?.FirstOrDefault(b => b.Key == key);
        // The view before the ring ended is kept so the outcome can still be judged after the
        // block leaves the feed.
        var beforeG = before is null ? null : RingGrid.View(before, mine, NameOf, ReceivedAt, started, started + SkewMs, 1, AnsweredLabel);
        return new RingOutcomeWatch(this, key, endedElsewhere, started, beforeG, RingGrid.MyRunLive(beforeG, mine));
    }

    private void Remember(string callId, string key)
    {
        // The map is bounded at MaxMatched calls by clearing it whole when a new call would exceed
        // it; updating an existing call never clears.
        if (_keys.Count >= MaxMatched && !_keys.ContainsKey(callId))
            _keys.Clear();
        _keys[callId] = key;
    }
}

/// <summary>
/// One watched missed call: poll <see cref="Evaluate"/> on each list refresh until it names an
/// outcome or <see cref="RingOutcomeState.Done"/>.
/// </summary>
public sealed class RingOutcomeWatch
{
    private readonly RingBoard _board;
    private readonly bool _elsewhere;
    private readonly RingGridView? _before;
    private readonly bool _runLive;

    internal RingOutcomeWatch(RingBoard board, string key, bool elsewhere, long endedAt, RingGridView? before, bool runLive)
    {
        _board = board;
        Key = key;
        _elsewhere = elsewhere;
        EndedAt = endedAt;
        _before = before;
        _runLive = runLive;
    }

    public string Key { get; }
    public long EndedAt { get; }

    /// <summary>
    /// Classifies once per poll. An answer is advanced when it was received after the ring ended.
    /// </summary>
    public RingOutcomeState Evaluate()
    {
        var mine = _board.MyExtensions;
        var blocks = _board.Ringing;
        // A missing ReceivedAt counts as zero, so the board never reads as advanced before any
        // answer has arrived.
        var advanced = (_board.ReceivedAt ?? 0) > EndedAt;
        var block = blocks?.FirstOrDefault(b => b.Key == Key);
        // Before the board has advanced, only a taken or handed-off block speaks.
        var last = advanced ? block
            : block is not null && (RingWho.Taken(block) || block.HandedTo is not null) ? block
            : null;
        // Blank means the board moved on after the ring ended and its blocks no longer hold this
        // key.
        var blank = advanced && blocks is not null && block is null;
        var outcome = RingGrid.Outcome(false, _elsewhere, last, blank, _runLive, mine, _board.AnsweredLabel, AnsweredBy.Hidden(_board.AnsweredByDisplay));
        var liveG = _before;
        if (block is not null)
        {
            var epoch = _board.Now;
            liveG = RingGrid.View(block, mine, _board.NameOf, _board.ReceivedAt, epoch, epoch + _board.SkewMs, 1, _board.AnsweredLabel);
        }
        // Done is set only after the board has advanced and still yields no outcome, so polling
        // continues while the board lags the ring's end.
        return new RingOutcomeState(outcome, liveG, advanced && outcome is null);
    }
}
