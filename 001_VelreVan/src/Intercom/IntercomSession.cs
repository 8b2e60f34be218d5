/*
 * Runs one intercom endpoint, either a staff phone or a guest point, by combining REST pairing
 * calls on PhoneApi, a signalling link (IcomLink) for the paired device, and the local media
 * engine (IcomMedia). Pairing, claiming and periodic REST checks decide which device is held;
 * EnsureLink opens a link for it, and each link state passes through OnLink, which starts or stops
 * media, hands the peer and its early signals to media, and feeds the point's language-lock
 * reducer. Media events return through the handlers subscribed in the constructor and, like link
 * changes, end in Recompute, which folds the scattered fields into one immutable IntercomView
 * raised through Changed. Timers from the injected TimeProvider drive pair polling, offline
 * backoff, the delayed line-lost flag, the P2P watchdog, idle auto-off, rejoins and offer
 * collapse, and the state they share with other threads is guarded by _lock.
 */
using System.Globalization;
using System.Text.Json.Nodes;
using VelreVan.Api;
using Garvora.Voip;
using Garvora.Voip.Cloud;
using Garvora.Voip.Intercom;
using ITimer = System.Threading.ITimer;

namespace VelreVan.Intercom;

/// <summary>
/// Once Dispose has set _disposed, timers are released, media and link are stopped and the media
/// handlers are detached; most entry points then return early, so a disposed session cannot be
/// started again.
/// </summary>
public sealed class IntercomSession : IDisposable
{
    // Опрос состояния пары по REST, пока стойка показывает код.
    public static readonly TimeSpan PairPollEvery     = TimeSpan.FromSeconds(5);
    // Периодическая REST-сверка уже спаренной стойки.
    public static readonly TimeSpan PairedCheckEvery  = TimeSpan.FromSeconds(60);
    /// <summary>
    /// WatchLine arms a one-shot timer of this length when a joined line drops, so a reconnect that
    /// finishes sooner never shows LineLost.
    /// </summary>
    public static readonly TimeSpan LineLostAfter     = TimeSpan.FromSeconds(8);
    // Дольше — пир перепробовал кандидатов и молчит: медиа пересобирается.
    public static readonly TimeSpan P2pStuckAfter     = TimeSpan.FromSeconds(15);
    // 1, 2, 5, 10, 30, потом по 30 — стойка без сети переживает любое окно без вмешательства оператора.
    public static readonly TimeSpan[] OfflineBackoff  =
    [
        TimeSpan.FromSeconds(1), TimeSpan.FromSeconds(2), TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10), TimeSpan.FromSeconds(30),
    ];
    // Стойка без микрофона: новая попытка запустить медиа.
    public static readonly TimeSpan MicRetryEvery     = TimeSpan.FromSeconds(10);
    // Стойку сняли с линии: пауза перед сверкой пары и повторным входом.
    public static readonly TimeSpan EndedRejoinAfter  = TimeSpan.FromSeconds(5);
    /// <summary>
    /// ScheduleRejoin counts scheduled rejoins in a sliding 120 000 ms window; once this many are
    /// already in the window, a further ending is only logged.
    /// </summary>
    public const int EndedRejoinMax = 3;
    /// <summary>
    /// Upper bound that Dispose waits for the last media stop before detaching OnUsage, so late
    /// usage from the final session still reaches IntercomUsageAsync but a stalled stop cannot keep
    /// the handler attached.
    /// </summary>
    public static readonly TimeSpan UsageGrace        = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Period of the staff idle timer; auto-off can fire up to this long after the idle clock
    /// actually becomes due.
    /// </summary>
    public static readonly TimeSpan IdleCheckEvery    = TimeSpan.FromSeconds(15);
    public static readonly TimeSpan AutoOffWarnBefore = TimeSpan.FromSeconds(60);

    private readonly PhoneApi _api;
    private readonly IntercomPlace _place;
    private readonly IcomRole _role;
    private readonly IcomMedia _media;
    /// <summary>
    /// Passed unchanged to each IcomLink that EnsureLink creates.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly ICloudSocketFactory? _sockets;
    /// <summary>
    /// Optional store for the point's device id and secret; when it is null, nothing is loaded, so
    /// every StartPointAsync begins a new pairing.
    /// </summary>
    private readonly IIntercomSecrets? _secrets;
    /// <summary>
    /// Every timer and timestamp in the session comes from this provider, so it can be replaced
    /// with a controllable clock.
    /// </summary>
    private readonly TimeProvider _time;
    private readonly Action<string> _log;
    /// <summary>
    /// Transcript lines, changed only under _lock and copied into the view by Recompute.
    /// </summary>
    private readonly IntercomFeed _feed = new();
    /// <summary>
    /// Guards the device, the link reference, timers, peer epochs, pending signals, language-lock
    /// state and the view swap in Publish; many simple flags are read and written outside it.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Replaced in EnsureLink and cleared in StopLink; readers take a local copy first because
    /// another thread may swap it.
    /// </summary>
    private IcomLink? _link;
    /// <summary>
    /// The paired or pairing device; null means no pair. Most paths read it under _lock.
    /// </summary>
    private IntercomDevice? _device;
    /// <summary>
    /// Policy from the last REST reply that carried one; the pattern d.Policy ?? _policy keeps the
    /// older policy when a reply omits it.
    /// </summary>
    private IntercomPolicy? _policy;
    /// <summary>
    /// Denoise and auto-volume last sent to media, so SyncAudio only sends actual changes.
    /// </summary>
    private (string Denoise, bool Auto)? _audioSent;
    /// <summary>
    /// Point-only device secret used for REST calls and the link; staff paths pass null to the
    /// link.
    /// </summary>
    private string? _secret;
    /// <summary>
    /// _mode is the intercom mode (staff: operator switch; point: copied from the link), _mediaOn
    /// says media was started, _ptt is the applied talk state and _pttWant the wanted one while a
    /// start is in flight.
    /// </summary>
    private bool _mode, _mediaOn, _ptt, _pttWant;
    // _modeReq — чтобы отмена режима не оживила pending-старт по «Говорить».
    private int _modeReq;
    /// <summary>
    /// True while EnableByTalkAsync is switching the mode on; Talk then only records _pttWant and
    /// leaves applying it to that task.
    /// </summary>
    private bool _modeStarting;
    /// <summary>
    /// Staff view of the point's microphone, kept only while media runs and cleared when the
    /// channel closes.
    /// </summary>
    private string? _pointMic;
    /// <summary>
    /// Peer-talk flag from the media data channel; Recompute combines it with the link's PeerTalk.
    /// </summary>
    private bool _dcPeerTalk;
    /// <summary>
    /// Translation target last given to media; Retarget compares against it to skip redundant
    /// calls.
    /// </summary>
    private string? _target;
    /// <summary>
    /// Media phase and failure reason; Recompute turns phase "failed" into a reason, falling back
    /// to "network".
    /// </summary>
    private string? _phase, _fail;
    private IntercomMicState _mic;
    /// <summary>
    /// Whether the media channel is open; opening cancels the P2P watchdog.
    /// </summary>
    private bool _channel;
    /// <summary>
    /// Whether SyncPeer last reported a peer to media.
    /// </summary>
    private bool _peerPresent;
    /// <summary>
    /// _peerEpoch is the epoch SyncPeer last decided on, _sentPeerEpoch the epoch actually built in
    /// media; only signals of the latter go straight through, and -1 means none.
    /// </summary>
    private int _peerEpoch = -1, _sentPeerEpoch = -1;
    // media:ice до media:peer ждут сборки пира своей эпохи.
    private readonly List<IcomSignal> _pendingSignals = [];
    /// <summary>
    /// Joined flag from the previous link state, used in OnLink to detect entering and leaving
    /// Joined.
    /// </summary>
    private bool _linkJoined;
    /// <summary>
    /// Line health counters fed by probes and drops; read through Poor in SyncLost, always under
    /// _lock.
    /// </summary>
    private readonly IntercomLineHealth _health = new();
    /// <summary>
    /// Epoch from the latest token reply; when positive it replaces the device epoch in usage
    /// reports.
    /// </summary>
    private int _tokenEpoch;
    /// <summary>
    /// ICE servers last handed to media, reused by P2pWatch when it rebuilds a stuck peer.
    /// </summary>
    private IReadOnlyList<IceServer> _peerIce = Array.Empty<IceServer>();
    // Токен, полученный при старте точки, отдаётся первому token:want с той же целью.
    private (string TargetLang, JsonNode Body)? _stash;

    /// <summary>
    /// _poll runs PollPairAsync, _pairedCheck runs VerifyPairAsync, _lostTimer delays LineLost,
    /// _p2pWatch rebuilds a stuck peer and _awayTimer rechecks peer absence; they are created and
    /// disposed under _lock.
    /// </summary>
    private ITimer? _poll, _pairedCheck, _lostTimer, _p2pWatch, _awayTimer;
    /// <summary>
    /// Set when the link stayed down past LineLostAfter or was refused; while set, SyncLost reports
    /// the line as lost.
    /// </summary>
    private bool _offLost;
    /// <summary>
    /// Last Unix-ms time the pair was seen Paired; PeerAwayNow measures absence from it.
    /// </summary>
    private long? _peerSeenAt;
    /// <summary>
    /// 0 or 1, swapped with Interlocked so only one VerifyPairAsync runs at a time.
    /// </summary>
    private int _verifying;
    /// <summary>
    /// Volatile because timer callbacks on pool threads read it without taking the lock.
    /// </summary>
    private volatile bool _disposed;
    /// <summary>
    /// Reset from the start parameter on each StartPointAsync and then ORed with the device's own
    /// Open flag.
    /// </summary>
    private bool _open;
    /// <summary>
    /// Hand-picked listen mode on the stand; only "all", "near" or "touch", otherwise null so the
    /// policy applies.
    /// </summary>
    private string? _listenOverride;
    /// <summary>
    /// Input gain offset, kept within −12…12 by SetVolumeDb and applied after each point media
    /// start when nonzero.
    /// </summary>
    private int _volumeDb;
    /// <summary>
    /// Staff idle clock; touched when mode turns on, on talk release, incoming peer text, peer
    /// talk, an incoming offer and KeepOn.
    /// </summary>
    private readonly IntercomIdleClock _idle;
    /// <summary>
    /// _idleTimer polls CheckIdle; _autoOffNotice is a one-shot that clears the AutoOff flag again.
    /// </summary>
    private ITimer? _idleTimer, _autoOffNotice;
    private string? _listenState;
    private bool _farHint;
    /// <summary>
    /// _mediaGen rises on every media start and stop, so a StartMediaAsync that resumes after an
    /// await sees a mismatch and backs out; _offlineAttempt indexes OfflineBackoff.
    /// </summary>
    private int _mediaGen, _offlineAttempt;
    private ITimer? _offlineRetry;
    /// <summary>
    /// Label from the last StartPointAsync, reused by the offline retry timer and RetryStart.
    /// </summary>
    private string? _startLabel;
    private bool _pointStarted;
    /// <summary>
    /// Microphone problem key from OnMicError; ArmMicRetry arms only while it is set, and a
    /// successful media start clears it.
    /// </summary>
    private string? _micIssue;
    private ITimer? _micRetry, _endedTimer;
    /// <summary>
    /// Unix-ms times of scheduled rejoins, pruned to the last 120 s by ScheduleRejoin.
    /// </summary>
    private readonly List<long> _endedRejoins = [];
    /// <summary>
    /// Listen mode and zone last sent to media, so SyncListen skips unchanged values.
    /// </summary>
    private (string Mode, string Zone)? _listenSent;
    // Сессии последних запусков учитываются вдогонку: хвосты медиа доезжают после остановки.
    private readonly HashSet<string> _usageSessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Session id handed to media; StartMediaAsync replaces it on every start.
    /// </summary>
    private string _sessionId = NewSession();
    /// <summary>
    /// True between LangLockInit and LangLockReset; outside that span the point ignores
    /// language-lock input from link and replies.
    /// </summary>
    private bool _llReady;
    /// <summary>
    /// Id of the last offer handled in DispatchLl, so each offer is sent to the peer at most once.
    /// </summary>
    private string? _llSentOffer;
    private ITimer? _llTick;
    /// <summary>
    /// Staff side: the offer received from the point that still awaits an answer.
    /// </summary>
    private LangLockOffer? _peerOffer;
    private LangLockNotice? _staffNotice;
    /// <summary>
    /// Guest language and source from the previous link state; both language-lock paths compare
    /// against it to detect changes.
    /// </summary>
    private (string? Lang, string? Source) _lastGuest;
    /// <summary>
    /// Point language-lock state, changed only through LangLock.Reduce under _lock.
    /// </summary>
    private LangLockState _ll = LangLockState.Empty;

    public IntercomSession(PhoneApi api, IntercomPlace place, IcomRole role, IcomMedia media,
        Func<CancellationToken, Task<string>> idToken, IIntercomSecrets? secrets = null,
        ICloudSocketFactory? sockets = null, TimeProvider? time = null, Action<string>? log = null)
    {
        _api = api; _place = place; _role = role; _media = media; _idToken = idToken;
        // The logger defaults to a no-op so every call site can log without a null check.
        _secrets = secrets; _sockets = sockets; _time = time ?? TimeProvider.System; _log = log ?? (_ => { });
        _idle = new(_time);
        // The view starts from the empty template tagged with the role, so subscribers know the
        // role before any REST reply.
        View = IntercomView.Empty with {Role = role};
        // Every media event is subscribed here; Dispose removes the same handlers, OnUsage
        // possibly only after the last stop finishes.
        _media.TokenRequested += OnTokenRequested;
        _media.SignalOut += OnSignalOut;
        _media.Text += OnText;
        _media.Detected += OnDetected;
        _media.Phase += OnPhase;
        _media.Mic += OnMic;
        _media.MicError += OnMicError;
        _media.Reply += OnReply;
        _media.Original += OnOriginal;
        _media.Channel += OnChannel;
        _media.PointMic += OnPointMic;
        _media.PeerTalk += OnDcPeerTalk;
        _media.Speaking += OnSpeaking;
        _media.Usage += OnUsage;
        _media.Restart += OnMediaRestart;
        _media.Listen += OnListen;
    }

    public IcomRole Role => _role;

    // Открытый стенд: код и QR не показываются.
    public bool OpenStand => _open;
    public IntercomPlace Place => _place;
    public IntercomView View { get; private set; }
    public IcomLink? Link => _link;

    /// <summary>
    /// Locked because timer callbacks and async continuations may replace _device at any time.
    /// </summary>
    public bool HasDevice { get { lock (_lock) return _device is not null; } }

    public string? DeviceId { get { lock (_lock) return _device?.DeviceId; } }

    /// <summary>Точка уже запущена в этой сессии.</summary>
    public bool PointStarted => _pointStarted && !_disposed;

    public bool Disposed => _disposed;

    /// <summary>Язык гостя, который оператор выбрал «начальным» для этой стойки.</summary>
    public string? PointDefaultLang => _policy?.DefaultGuestLang;

    /// <summary>Политика режима прослушивания стойки: "all" / "near" / "touch".</summary>
    public string PolicyListenMode => _policy?.ListenMode ?? "near";

    /// <summary>Ручной выбор режима на стойке поверх политики.</summary>
    public string ListenModeNow => _listenOverride ?? PolicyListenMode;

    /// <summary>Состав групп, закреплённых за этой стойкой.</summary>
    public IReadOnlyList<string>? StandDeviceTags { get; set; }

    /// <summary>Гость сам включил кнопку разговора — поверх политики «только касанию».</summary>
    public bool GuestTalkButton { get; set; }

    /// <summary>
    /// Raised outside the lock after each actual view change, with the new view.
    /// </summary>
    public event Action<IntercomView>? Changed;

    /// <summary>Телефон: читает обзор интеркома и выбирает свою спаренную стойку,
    /// предпочитая <paramref name="preferDevice"/>.</summary>
    public async Task RefreshAsync(CancellationToken ct = default, string? preferDevice = null)
    {
        // Only the staff role reads the overview; a point returns at once.
        if (_role != IcomRole.Staff) return;
        try
        {
            var o = await _api.IntercomOverviewAsync(_place.OwnerId, _place.LocationId, ct).ConfigureAwait(false);
            _policy = o.Policy;
            // A preferred id is honoured only when that device is paired and mine; otherwise the
            // first paired-and-mine device wins, or null when there is none.
            var dev = preferDevice is null ? null
                : o.Devices.FirstOrDefault(d => d.Paired && d.Mine && d.DeviceId == preferDevice);
            dev ??= o.Devices.FirstOrDefault(d => d.Paired && d.Mine);
            lock (_lock) _device = dev;
            Publish(v => v with
            {
                Loading = false, Available = o.Available, Reason = o.Reason, Error = null,
                DeviceLabel = dev?.Label, Guest = dev?.Guest ?? false,
            });
            // A link is opened only for a found device while the service is available; otherwise
            // any link is stopped, which also ends media and mode.
            if (dev is not null && o.Available) EnsureLink(dev.DeviceId, null);
            else StopLink();
        }
        catch (PhoneApiException e)
        {
            _log($"интерком: pair — {e.Status} {e.Code}");
            // Reason is "not_deployed" when the exception says so, "offline" when it carries no
            // code, else the code itself.
            Publish(v => v with
            {
                Loading = false, Available = false,
                Reason = e.NotDeployed ? "not_deployed" : string.IsNullOrEmpty(e.Code) ? "offline" : e.Code,
            });
        }
    }

    /// <summary>Код точки из QR или ввода с пульта.</summary>
    public async Task<bool> ClaimAsync(string codeOrQr, CancellationToken ct = default)
    {
        var raw = codeOrQr.Trim();
        // A payload with the scheme prefix, compared ignoring case, is sent as it is; anything
        // else goes through IntercomCode.Normalize, and a null result rejects the input without a
        // REST call.
        var code = raw.StartsWith("garvora-icom:1:", StringComparison.OrdinalIgnoreCase)
            ? raw : IntercomCode.Normalize(raw);
        if (code is null) { Publish(v => v with {Error = "invalid_code"}); return false; }
        try
        {
            var d = await _api.IntercomPairClaimAsync(_place.OwnerId, _place.LocationId, code, ct).ConfigureAwait(false);
            _policy = d.Policy ?? _policy;
            // Called before _device is set; it only pushes audio settings when media is already
            // running.
            SyncAudio();
            lock (_lock) _device = d;
            Publish(v => v with {Error = null, Available = true, DeviceLabel = d.Label, Guest = d.Guest});
            // Stopping first clears _link, so EnsureLink always builds a fresh link even for a
            // device that was linked before.
            StopLink();
            EnsureLink(d.DeviceId, null);
            return true;
        }
        catch (PhoneApiException e)
        {
            Publish(v => v with {Error = e.Code ?? "offline"});
            return false;
        }
    }

    /// <summary>Телефон: берёт известную стойку без запроса к REST.</summary>
    public void UseDevice(IntercomDevice d)
    {
        if (_role != IcomRole.Staff) return;
        _policy = d.Policy ?? _policy;
        // Stored as paired and mine, so WatchLine, SyncLost and Recompute treat the device as
        // paired without asking REST.
        lock (_lock) _device = d with {State = "paired", Mine = true};
        Publish(v => v with
        {
            Loading = false, Error = null, Available = true,
            Pair = IntercomPairState.None, DeviceLabel = d.Label, Guest = d.Guest,
        });
        StopLink();
        EnsureLink(d.DeviceId, null);
    }

    /// <summary>Локальный «Отвязать»: телефон забывает стойку без запроса к REST.</summary>
    public void ReleaseDevice(string deviceId)
    {
        lock (_lock)
        {
            // Only the device currently held is released; any other id is ignored.
            if (_device?.DeviceId != deviceId) return;
            _device = null;
        }
        StopLink();
        Publish(v => v with {Pair = IntercomPairState.None, DeviceLabel = null, Guest = false});
    }

    public async Task UnpairAsync(CancellationToken ct = default)
    {
        IntercomDevice? d;
        lock (_lock) d = _device;
        // Mode goes off before the link is torn down; on a point SetModeAsync returns at once.
        await SetModeAsync(false).ConfigureAwait(false);
        StopLink();
        if (d is null) return;
        try
        {
            // A point authenticates the stop with its secret; staff passes null.
            await _api.IntercomPairStopAsync(_place.OwnerId, _place.LocationId, d.DeviceId,
                _role == IcomRole.Point ? _secret : null, ct).ConfigureAwait(false);
        }
        catch (PhoneApiException e) { _log($"интерком: stop — {e.Status} {e.Code}"); }
        // Dropped even if the stop call failed, since errors are only logged, so the local state
        // always ends unpaired.
        lock (_lock) _device = null;
        // A point also clears its saved secret, so the next StartPointAsync begins a new pairing.
        if (_role == IcomRole.Point) { _secrets?.Save(_place.OwnerId, _place.LocationId, d.DeviceId, null); _secret = null; }
        Publish(v => v with {Pair = IntercomPairState.None, DeviceLabel = null, Code = null, Guest = false});
    }

    public async Task SetModeAsync(bool on)
    {
        if (_role != IcomRole.Staff) return;
        var link = _link;
        // Switching on needs a joined link; switching off is allowed even without one.
        if (on && link is not { State.Status: IcomLinkStatus.Joined }) return;
        _mode = on;
        link?.SetMode(on);
        if (on)
        {
            // Resets the idle deadline so auto-off counts from this moment.
            _idle.Touch();
            StartIdleWatch();
            Publish(v => v with {AutoOff = false});
            // The staff UI language is announced when it maps to a wire language.
            if (StaffLangHint() is { } h) link?.SetLang(h, "staff");
            // Recompute below runs only after media start has finished.
            await StartMediaAsync().ConfigureAwait(false);
        }
        else { CancelTalkEnable(); StopIdleWatch(); StopMedia(); }
        Recompute();
    }

    /// <summary>Выключение режима обязано отменить и pending-«Говорить», и ongoing-старт:
    /// иначе клиент встаёт уже после того, как линия подтвердила off, и захватывает мик.</summary>
    private void CancelTalkEnable()
    {
        // Raising _modeReq makes a running EnableByTalkAsync see a stale request number and skip
        // handing over the word.
        Interlocked.Increment(ref _modeReq);
        _pttWant = false;
        // The view flag is published only when a start was actually in flight.
        if (!_modeStarting) return;
        _modeStarting = false;
        Publish(v => v with {ModeStarting = false});
    }

    private void StartIdleWatch()
    { lock (_lock) { _idleTimer?.Dispose();
            // A static callback with the session as state; each call replaces any earlier idle
            // timer and repeats every IdleCheckEvery.
            _idleTimer = _time.CreateTimer(static s => ((IntercomSession)s!).CheckIdle(), this, IdleCheckEvery, IdleCheckEvery); } }

    private void StopIdleWatch()
    { lock (_lock) { _idleTimer?.Dispose(); _idleTimer = null; } }

    /// <summary>Истёк <see cref="IntercomIdleClock.After"/>: режим выключается.</summary>
    public void CheckIdle()
    {
        // Fires only for staff with mode on, not disposed, once the idle clock reports due.
        if (_role != IcomRole.Staff || !_mode || _disposed || !_idle.Due) return;
        _log("интерком: режим выключен — 15 минут без разговора");
        // Not awaited; AutoOff is published straight after so the UI can show why the mode ended.
        _ = SetModeAsync(false);
        Publish(v => v with {AutoOff = true});
        lock (_lock)
        {
            _autoOffNotice?.Dispose();
            // One-shot that clears AutoOff after IntercomIdleClock.Notice; a newer auto-off
            // replaces it.
            _autoOffNotice = _time.CreateTimer(
                static s => ((IntercomSession)s!).Publish(v => v with {AutoOff = false}),
                this, IntercomIdleClock.Notice, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Когда режим выключится, если никто не заговорит.</summary>
    public DateTimeOffset? AutoOffAt => _role != IcomRole.Staff || !_mode || _disposed ? null : _idle.Last + IntercomIdleClock.After;

    /// <summary>Оператор жив и не нажимая кнопку — касание отматывает срок выключения,
    /// ничего не уходит наружу.</summary>
    public void KeepOn() { if (_role != IcomRole.Staff || !_mode) return; _idle.Touch(); Recompute(); }

    public void Talk(bool down)
    {
        if (_role != IcomRole.Staff) return;
        if (!_mode)
        {
            // Нажатие без режима: сначала включить режим и дождаться медиа, потом отдать слово.
            _pttWant = down;
            // A press starts the mode only with a joined link and no start already running; a
            // release only records _pttWant = false for EnableByTalkAsync to read.
            if (!down || _modeStarting || _link is not { State.Status: IcomLinkStatus.Joined }) return;
            _modeStarting = true;
            // The request number ties this start to the _modeReq value that CancelTalkEnable may
            // later raise.
            var req = Interlocked.Increment(ref _modeReq);
            Publish(v => v with {ModeStarting = true});
            _ = EnableByTalkAsync(req);
            return;
        }
        _pttWant = down;
        // Пока старт по «Говорить» ещё идёт, слово отдаст EnableByTalkAsync.
        if (_modeStarting) return;
        // With mode on and no start pending, the press or release is applied directly.
        ApplyTalk(down);
    }

    private async Task EnableByTalkAsync(int req)
    {
        // Errors are logged, not thrown, because Talk discards this task.
        try { await SetModeAsync(true).ConfigureAwait(false); }
        catch (Exception e) when (e is not OutOfMemoryException) { _log($"интерком: включить по «Говорить» — {e.Message}"); }
        if (req != Volatile.Read(ref _modeReq)) return; // отменён: компенсацию уже сделал SetModeAsync(false)
        _modeStarting = false;
        Publish(v => v with {ModeStarting = false});
        // If mode or media did not come up, the pending press is dropped instead of applied later.
        if (_disposed || !_mode || !_mediaOn) { _pttWant = false; return; }
        // The word is given only if the button is still held; a release during startup means no
        // talk at all.
        if (_pttWant) ApplyTalk(true);
    }

    private void ApplyTalk(bool down)
    {
        // Outside mode nothing happens, and repeating the current state is ignored.
        if (!_mode || down == _ptt) return;
        _ptt = down;
        // A release counts as activity, so the idle deadline runs from the end of speech.
        if (!down) _idle.Touch();
        _media.Talk(down);
        // Media and link both receive the new talk state.
        _link?.Talk(down);
        Recompute();
    }

    /// <summary>Выбор языка гостя; null снимает выбор.</summary>
    public void PickGuestLang(string? lang)
    {
        // The source marks who chose: the guest on a point, the operator on a phone.
        var src = _role == IcomRole.Point ? "picked" : "by_staff";
        // An unknown language is dropped silently; null always passes and is sent with source
        // "clear".
        if (lang is not null && !IcomLink.IsWireLang(lang)) return;
        _link?.SetLang(lang, lang is null ? "clear" : src);
        Retarget(); Recompute();
    }

    public void GuestTouch()
    {
        if (_role != IcomRole.Point || !_mediaOn) return;
        _media.Touch();
    }

    /// <summary>Ручной выбор режима на стойке: перекрывает политику, пока не снят.</summary>
    public void SetListenOverride(string? mode)
    {
        // For example "touch" is kept, while any other string or null removes the override so the
        // policy applies again.
        _listenOverride = mode is "all" or "near" or "touch" ? mode : null;
        SyncListen();
    }

    /// <summary>Громкость входа стойки (−12…+12 дБ) — живой сдвиг без перезапуска цепи.</summary>
    public void SetVolumeDb(int db)
    {
        // For example 20 becomes 12 and −30 becomes −12.
        _volumeDb = Math.Clamp(db, -12, 12);
        // Only running point media gets the change now; otherwise StartMediaAsync applies the
        // stored value after its next start.
        if (_mediaOn && _role == IcomRole.Point)
            _ = _media.SetAudioAsync(_policy?.Denoise, _policy?.AutoVolume, _volumeDb);
    }

    private void OnListen(string state, bool farHint)
    {
        _listenState = state;
        _farHint = farHint;
        Publish(v => v with {Listen = state, FarHint = farHint});
    }

    /// <summary>Стойка: берёт сохранённую пару или начинает новую с кодом.</summary>
    public async Task StartPointAsync(string label, CancellationToken ct = default, bool open = false)
    {
        if (_role != IcomRole.Point || _disposed) return;
        _open = open;
        _startLabel = label;
        // A pending offline retry is cancelled because this call is itself the retry.
        lock (_lock) { _offlineRetry?.Dispose(); _offlineRetry = null; }
        var saved = _secrets?.Load(_place.OwnerId, _place.LocationId);
        // Without a saved pair the device id comes from the install id through PointDeviceId.
        var deviceId = saved?.DeviceId ?? PointDeviceId(_place.InstallId);
        IntercomDevice? d = null;
        if (saved is { } s)
        {
            try
            {
                d = await _api.IntercomDeviceAsync(_place.OwnerId, _place.LocationId, s.DeviceId, s.Secret, ct).ConfigureAwait(false);
                _secret = s.Secret;
                // A saved pair is thrown away if the server reports it off, not a point, pairing
                // without a code, or not open while an open stand is wanted; the code then falls
                // through to a new pairing.
                if (d.State == "off" || d.Role != "point" ||
                    (d.State == "pairing" && d.Code is null) ||
                    // open авто-ветви этой точки — ключ намерения
                    (open && !d.Open)) d = null;
            }
            catch (PhoneApiException e) when (e.Offline) { OfflineRetry(e); return; }
            catch (PhoneApiException e) { _log($"интерком: состояние устройства — {e.Status} {e.Code}"); d = null; }
            // Dispose may have run during the await.
            if (_disposed) return;
        }
        if (d is null)
        {
            try
            {
                d = await _api.IntercomPairStartAsync(_place.OwnerId, _place.LocationId, deviceId, label, ct, open).ConfigureAwait(false);
                _secret = d.Secret;
                if (_disposed) return;
                var sec = d.Secret;
                // Only a non-empty secret is saved for later starts.
                if (sec is { Length: > 0 }) _secrets?.Save(_place.OwnerId, _place.LocationId, deviceId, sec);
            }
            catch (PhoneApiException e) when (e.Offline) { OfflineRetry(e); return; }
            catch (PhoneApiException e)
            {
                // The reason prefers the "reason" field of the error body, then the error code,
                // then "offline".
                var reason = e.Body is { } b && IntercomDevice.Str(b, "reason") is { } r ? r
                    : string.IsNullOrEmpty(e.Code) ? "offline" : e.Code;
                Publish(v => v with {Loading = false, Available = false, Reason = reason, Offline = false});
                return;
            }
        }
        if (_disposed) return;
        // A successful start resets the backoff, so the next outage waits 1 s again.
        _offlineAttempt = 0;
        _policy = d.Policy ?? _policy;
        SyncAudio();
        lock (_lock) _device = d;
        _pointStarted = true;
        _open = _open || d.Open;
        // The code is shown through IntercomCode.Display, and an empty disclose list keeps the one
        // already in the view.
        Publish(v => v with
        {
            Loading = false, Available = true, Reason = null, Offline = false,
            DeviceLabel = d.Label, Code = d.Code is { } code ? IntercomCode.Display(code) : null,
            CodeExpiresAt = d.CodeExpiresAt,
            Disclose = d.Disclose.Count > 0 ? d.Disclose : v.Disclose,
            OpenStand = _open,
        });
        // Without a secret the device is shown but no link is opened.
        if (_secret is { Length: > 0 }) EnsureLink(d.DeviceId, _secret);
        // An unpaired device is polled until pairing completes; the paired check runs in both
        // cases and skips unpaired devices itself.
        if (!d.Paired) StartPairPoll(label);
        StartPairedCheck();
        Recompute();
    }

    /// <summary>Нет сети: попытки по убывающей, потом раз в 30 с; ручной «Попробовать»
    /// снимает ожидание.</summary>
    private void OfflineRetry(PhoneApiException e)
    {
        if (_disposed) return;
        // The attempt counter picks the delay and then grows: attempts 0–4 wait 1, 2, 5, 10 and 30
        // s, and attempt 5 onwards stays at the last entry, 30 s.
        var delay = OfflineBackoff[Math.Min(_offlineAttempt++, OfflineBackoff.Length - 1)];
        _log($"интерком: стойка без сети ({e.Code}) — повтор через {delay.TotalSeconds:0} с");
        Publish(v => v with {Loading = false, Offline = true});
        lock (_lock)
        {
            // Checked again under the lock so no retry is armed after Dispose.
            if (_disposed) return;
            _offlineRetry?.Dispose();
            _offlineRetry = _time.CreateTimer(static s =>
            {
                var t = (IntercomSession)s!;
                var label = t._startLabel; var open = t._open;
                // The retry reruns the whole point start with the stored label and open flag; that
                // start disposes this timer on entry.
                _ = t.StartPointAsync(label!, open: open);
            }, this, delay, Timeout.InfiniteTimeSpan);
        }
    }

    /// <summary>Ручной «Попробовать снова» на странице офлайна.</summary>
    public void RetryStart()
    {
        // Ignored once the point has started; otherwise the backoff is reset and the start is
        // tried at once.
        if (_role != IcomRole.Point || _disposed || _pointStarted) return;
        _offlineAttempt = 0;
        var label = _startLabel; var open = _open;
        _ = StartPointAsync(label!, open: open);
    }

    /// <summary>Периодическая проверка пары по REST.</summary>
    private void StartPairedCheck()
    {
        lock (_lock)
        {
            if (_disposed) return;
            _pairedCheck?.Dispose();
            // Repeats every PairedCheckEvery and replaces any earlier check timer.
            _pairedCheck = _time.CreateTimer(static s => _ = ((IntercomSession)s!).VerifyPairAsync(),
                this, PairedCheckEvery, PairedCheckEvery);
        }
    }

    public async Task VerifyPairAsync()
    {
        if (_role != IcomRole.Point || _disposed) return;
        // A check already running makes this one return, so slow REST calls do not pile up.
        if (Interlocked.Exchange(ref _verifying, 1) == 1) return; // REST-поллы не копятся
        try
        {
            IntercomDevice? d;
            lock (_lock) d = _device;
            // Only a paired device with a secret is checked; a pairing device is left to
            // PollPairAsync.
            if (d is not { Paired: true } || _secret is not { Length: > 0 } secret) return;
            bool gone;
            try
            {
                var now = await _api.IntercomDeviceAsync(_place.OwnerId, _place.LocationId,
                    d.DeviceId, secret).ConfigureAwait(false);
                if (_disposed) return;
                // State "off" means the pair was removed; 403 and 404 below count the same, while
                // other errors just end this round.
                gone = now.State == "off";
            }
            catch (PhoneApiException e) when (e.Status is 403 or 404) { gone = true; }
            catch (PhoneApiException e)
            { _log($"интерком: проверка пары — {e.Status} {e.Code}"); return; }
            if (gone)
            {
                _log("интерком: пара снята (проверка по REST)");
                // Link stopped first so its Ended event does not schedule a rejoin.
                StopLink();
                ForgetPoint();
                return;
            }
            if (_disposed) return;
            var link = _link;
            // A refused link is retried in place; an ended link whose reason is not "stopped" is
            // rebuilt.
            if (link?.State is { Status: IcomLinkStatus.Refused })
            { link.Reconnect(); return; }
            // Линия закрыта не своим stop — встаём заново.
            if (_link?.State is { Status: IcomLinkStatus.Ended } s
                && s.EndedReason != "stopped")
                EnsureLink(d.DeviceId, secret);
        }
        finally { Volatile.Write(ref _verifying, 0); }
    }

    /// <summary>Пара снята: стойка забывает устройство и сохранённый секрет.</summary>
    private void ForgetPoint()
    {
        IntercomDevice? d;
        lock (_lock)
        {
            // Device and paired check are cleared together under the lock.
            d = _device;
            _device = null;
            _pairedCheck?.Dispose(); _pairedCheck = null;
        }
        StopPoll();
        // Clearing the saved secret forces a new pairing on the next start.
        if (d is not null) _secrets?.Save(_place.OwnerId, _place.LocationId, d.DeviceId, null);
        _secret = null;
        Publish(v => v with {Ended = "stopped", Code = null, DeviceLabel = null});
    }

    public void Reconnect()
    {
        IcomLink? link;
        IntercomDevice? d;
        lock (_lock) { link = _link; d = _device; }
        // A live link is reconnected in place after its health is reset, passing whether it was
        // joined.
        if (link is not null && link.State.Status != IcomLinkStatus.Ended)
        {
            lock (_lock) _health.Reset(link.State.Status == IcomLinkStatus.Joined);
            SyncLost();
            link.Reconnect();
        }
        else if (d is not null && (_role == IcomRole.Staff || _secret is { Length: > 0 }))
            EnsureLink(d.DeviceId, _role == IcomRole.Point ? _secret : null);
        else return;
        // Logged only when a reconnect or rebuild actually happened.
        _log("интерком: переподключение по кнопке");
    }

    private void StartPairPoll(string label)
    {
        lock (_lock)
        {
            if (_disposed) return;
            _poll?.Dispose();
            // The label is captured in the callback; each call replaces any earlier poll.
            _poll = _time.CreateTimer(_ => _ = PollPairAsync(label), null, PairPollEvery, PairPollEvery);
        }
    }

    private async Task PollPairAsync(string label)
    {
        IntercomDevice? d;
        lock (_lock) d = _device;
        if (d is null || _secret is not { Length: > 0 } secret || _disposed) return;
        // Already paired: polling stops.
        if (d.Paired) { StopPoll(); return; }
        try
        {
            // Код истёк — начинаем пару заново.
            if (d.CodeExpiresAt > 0 && d.CodeExpiresAt <= _time.GetUtcNow().ToUnixTimeMilliseconds())
            {
                // The poll and link stop and the saved secret is cleared before StartPointAsync
                // requests a new code.
                StopPoll();
                StopLink();
                _secrets?.Save(_place.OwnerId, _place.LocationId, d.DeviceId, null);
                await StartPointAsync(label, open: _open).ConfigureAwait(false);
                return;
            }
            var now = await _api.IntercomDeviceAsync(_place.OwnerId, _place.LocationId, d.DeviceId, secret).ConfigureAwait(false);
            if (_disposed) return;
            // The disclose list is kept from the earlier device and the secret left out of the
            // stored copy, since the session holds it in _secret.
            lock (_lock) _device = now with {Disclose = d.Disclose, Secret = null};
            if (now.Paired)
            {
                StopPoll();
                Publish(v => v with {Code = null, DeviceLabel = now.Label});
                Recompute();
            }
        }
        catch (PhoneApiException e) { _log($"интерком: опрос пары — {e.Status} {e.Code}"); }
    }

    private void StopPoll()
    { lock (_lock) { _poll?.Dispose(); _poll = null; } }

    public void SeedDisclose(IReadOnlyList<string> disclose) =>
        Publish(v => v with {Disclose = disclose});

    public static string PointDeviceId(string installId) => CloudDeviceId.Of("kiosk-" + installId);

    private void EnsureLink(string pairDeviceId, string? secret)
    {
        IcomLink link;
        lock (_lock)
        {
            if (_disposed) return;
            // An existing link for the same device and secret that has not ended is kept, so
            // repeated calls do nothing.
            if (_link is { } e && e.Config.PairDeviceId == pairDeviceId
                && e.Config.Secret == secret && e.State.Status != IcomLinkStatus.Ended) return;
            _link?.Dispose();
            link = new IcomLink(new IcomConfig(
                _place.WsUrl, _place.Brand, IcomConfig.SocketDeviceId(_place.InstallId),
                _place.LocationId, pairDeviceId, _role, secret), _idToken, _sockets, _time, _log);
            _link = link;
            // Peer epoch, presence and joined flags reset so the new link's first state is handled
            // as fresh.
            _peerEpoch = -1; _peerPresent = false; _linkJoined = false;
        }
        // Handlers are attached before Start, so events raised once the link starts reach them.
        link.Changed += OnLink;
        link.Signal += OnPeerSignal;
        link.LineProbe += OnLineProbe;
        link.LangOffer += OnPeerLangOffer;
        link.LangAnswer += OnPeerLangAnswer;
        link.Start();
    }

    private void StopLink()
    {
        IcomLink? link;
        // Swapped out under the lock so other threads see null immediately.
        lock (_lock) { link = _link; _link = null; }
        if (link is null) return;
        link.Changed -= OnLink;
        link.Signal -= OnPeerSignal;
        link.LineProbe -= OnLineProbe;
        link.LangOffer -= OnPeerLangOffer;
        link.LangAnswer -= OnPeerLangAnswer;
        link.Stop();
        // Health reset as not joined and the lost flag cleared, so the line is no longer reported
        // lost.
        lock (_lock) { _health.Reset(false); _offLost = false; }
        // Media, mode and any pending talk start are torn down after the link stops.
        StopMedia();
        _mode = false;
        CancelTalkEnable();
        Recompute();
    }

    private void OnLink(IcomLinkState s)
    {
        // True only on the edge into Joined; used for the one-time staff language hint below.
        var joined = s.Status == IcomLinkStatus.Joined && !_linkJoined;
        // Leaving Joined for Connecting, Offline or Refused records a drop in line health at the
        // current time.
        if (_linkJoined && s.Status is IcomLinkStatus.Connecting or IcomLinkStatus.Offline or IcomLinkStatus.Refused)
        { lock (_lock) _health.Drop(_time.GetUtcNow().ToUnixTimeMilliseconds()); }
        _linkJoined = s.Status == IcomLinkStatus.Joined;
        if (joined && _role == IcomRole.Staff && _mode && StaffLangHint() is { } hint && s.StaffLang != hint)
            _link?.SetLang(hint, "staff");
        // Staff forgets the device when its link ends, unless the end reason is "replaced".
        if (s.Status == IcomLinkStatus.Ended && _role == IcomRole.Staff)
            lock (_lock) _device = s.EndedReason == "replaced" ? _device : null;
        // On a point, "stopped" forgets the pair; any other end reason schedules a rejoin.
        if (s.Status == IcomLinkStatus.Ended && _role == IcomRole.Point && s.EndedReason == "stopped")
            // Штатный stop: стойка забывает пару.
            ForgetPoint();
        else if (s.Status == IcomLinkStatus.Ended && _role == IcomRole.Point)
            ScheduleRejoin(s.EndedReason);

        // A refusal as not paired or forbidden triggers a REST check of the pair.
        if (s.Status == IcomLinkStatus.Refused && _role == IcomRole.Point &&
            s.Code is "not_paired" or "forbidden")
            _ = VerifyPairAsync();
        WatchLine(s);
        if (_role == IcomRole.Staff && s.PeerTalk) _idle.Touch();
        // A point follows the mode carried by the link: media starts or stops, and the language
        // lock resets when mode ends.
        if (_role == IcomRole.Point && s.Mode != _mode)
        {
            _mode = s.Mode;
            if (_mode) _ = StartMediaAsync(); else { StopMedia(); LangLockReset(); }
        }
        if (_role == IcomRole.Point) LangLockFromLink(s); else StaffLangFromLink(s);
        // The link reports paired while the stored device is still pairing: it is marked paired,
        // polling stops and the code is hidden.
        if (_role == IcomRole.Point && s.PairState == "paired")
        { if (_device is { Paired: false } p) { lock (_lock) _device = p with {State = "paired"}; StopPoll(); Publish(v => v with {Code = null}); } }
        if (_role == IcomRole.Point) _media.PeerTalking(s.PeerTalk);
        // Staff drops mode and media when the link ends or is refused.
        if (_role == IcomRole.Staff && (s.Status != IcomLinkStatus.Joined))
            if (_mode && s.Status is IcomLinkStatus.Ended or IcomLinkStatus.Refused)
            { _mode = false; StopMedia(); }
        // Peer snapshot first, then target, then the view.
        SyncPeer(s);
        Retarget();
        Recompute();
    }

    /// <summary>Отдать медиа текущий снимок пира вместе с TURN-серверами линии.</summary>
    private void SyncPeer(IcomLinkState s)
    {
        // The peer counts as present only with a joined link, a peer on the line and media
        // running.
        var present = s.Status == IcomLinkStatus.Joined && s.PeerPresent && _mediaOn;
        // No change when presence is the same and, if present, the epoch too; a new epoch while
        // present rebuilds the peer.
        if (present == _peerPresent && (!present || s.MediaEpoch == _peerEpoch)) return;
        _peerPresent = present; _peerEpoch = s.MediaEpoch;
        if (!present)
        {
            lock (_lock) _sentPeerEpoch = -1;
            // Absence is reported at once, with no ICE servers.
            _media.Peer(false, s.MediaEpoch, Array.Empty<IceServer>());
            return;
        }
        var link = _link;
        var epoch = s.MediaEpoch;
        // The TURN fetch runs off the caller's thread; after it the epoch and presence are
        // rechecked under the lock, so a stale snapshot is never handed to media.
        _ = Task.Run(async () =>
        {
            // STUN from the cloud setting comes first, then any TURN servers from the link.
            var ice = new List<IceServer> { new(IcomConfig.StunOf(_place.Cloud)) };
            if (link is not null) ice.AddRange(await link.TurnAsync().ConfigureAwait(false));
            List<IcomSignal> early;
            lock (_lock)
            {
                if (_peerEpoch != epoch || !_peerPresent) return;
                _media.Peer(true, epoch, ice);
                _sentPeerEpoch = epoch;
                _peerIce = ice;
                // Signals queued for this epoch are replayed after the peer is built; others still
                // queued are discarded.
                early = _pendingSignals.Where(x => x.MediaEpoch == epoch).ToList();
                _pendingSignals.Clear();
            }
            foreach (var sig in early) _media.Signal(sig);
            ArmP2pWatch(epoch);
        });
    }

    /// <summary>Сбой линии становится видимым лишь после <see cref="LineLostAfter"/>.</summary>
    private void WatchLine(IcomLinkState s)
    {
        IntercomDevice? d;
        lock (_lock) d = _device;
        // Staff counts only a paired device; a point counts any held device.
        var hasDevice = d is not null && (d.Paired || _role == IcomRole.Point);
        // Joined, no counted device, Off or Ended clear both the timer and the lost flag.
        if (s.Status == IcomLinkStatus.Joined || !hasDevice || s.Status is IcomLinkStatus.Off or IcomLinkStatus.Ended)
        {
            lock (_lock) { _lostTimer?.Dispose(); _lostTimer = null; _offLost = false; }
            SyncLost();
            return;
        }
        // A refusal shows as lost at once, without waiting.
        if (s.Status == IcomLinkStatus.Refused)
        {
            lock (_lock) { _lostTimer?.Dispose(); _lostTimer = null; _offLost = true; }
            SyncLost();
            return;
        }
        lock (_lock)
        {
            // A timer already running or a line already lost needs nothing more.
            if (_lostTimer is not null || _offLost) return;
            _lostTimer = _time.CreateTimer(static s =>
            {
                var t = (IntercomSession)s!;
                lock (t._lock)
                {
                    t._lostTimer?.Dispose(); t._lostTimer = null;
                    // When the timer fires, the line is lost only if the link is still connecting,
                    // offline or refused.
                    if (t._link?.State.Status is IcomLinkStatus.Connecting or IcomLinkStatus.Offline
                        or IcomLinkStatus.Refused) t._offLost = true;
                }
                t.SyncLost();
            }, this, LineLostAfter, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnLineProbe(IcomLineProbe probe)
    {
        lock (_lock)
        {
            switch (probe)
            {
                case IcomLineProbe.Missed: _health.Miss(); break;
                case IcomLineProbe.Joined: _health.Joined(); break;
                case IcomLineProbe.Checked: _health.Checked(); break;
            }
        }
        SyncLost();
    }

    private void SyncLost()
    {
        bool lost;
        // Lost needs a counted device, a link that exists and is neither Off nor Ended, and either
        // the delayed flag or poor health.
        lock (_lock)
            lost = _device is { } d && (d.Paired || _role == IcomRole.Point)
                && _link?.State.Status is not (null or IcomLinkStatus.Off or IcomLinkStatus.Ended)
                && (_offLost || _health.Poor);

        if (View.LineLost != lost) Publish(v => v with {LineLost = lost});
    }

    /// <summary>Сторож P2P после отдачи media:peer: если канал не открылся, пир пересобирается.</summary>
    private void ArmP2pWatch(int epoch)
    {
        // Only staff runs the watchdog.
        if (_role != IcomRole.Staff) return;
        lock (_lock)
        {
            _p2pWatch?.Dispose();
            _p2pWatch = _time.CreateTimer(_ => P2pWatch(epoch),
                null, P2pStuckAfter, Timeout.InfiniteTimeSpan);
        }
    }

    private void P2pWatch(int epoch)
    {
        IReadOnlyList<IceServer> ice;
        lock (_lock)
        {
            _p2pWatch?.Dispose(); _p2pWatch = null;
            // Stops quietly when the channel opened, the peer left, the epoch moved on or this
            // epoch never reached media.
            if (_disposed || _channel || !_peerPresent || _peerEpoch != epoch ||
                _sentPeerEpoch != epoch) return;
            ice = _peerIce;
        }
        _log($"интерком: P2P не открылся за {P2pStuckAfter.TotalSeconds:0} с — пересобираю (эпоха {epoch})");
        // Rebuilt with the same ICE servers, and the watch is re-armed, so this repeats every
        // P2pStuckAfter until the channel opens.
        _media.Peer(true, epoch, ice);
        ArmP2pWatch(epoch);
    }

    private void OnPeerSignal(IcomSignal sig)
    {
        lock (_lock)
        {
            if (sig.MediaEpoch != _sentPeerEpoch)
            {
                // Сигнал более новой эпохи ждёт сборки своего пира.
                if (sig.MediaEpoch > _sentPeerEpoch && _pendingSignals.Count < 64) _pendingSignals.Add(sig);
                return;
            }
        }
        // Passed to media outside the lock.
        _media.Signal(sig);
    }

    /// <summary>
    /// Dropped without a link.
    /// </summary>
    private void OnSignalOut(int mediaEpoch, string signal, string? sdp, JsonNode? candidate) =>
        _link?.SendSignal(mediaEpoch, signal, sdp, candidate);

    private async Task StartMediaAsync()
    {
        // A second start while media is on does nothing.
        if (_mediaOn || _disposed) return;
        _mediaOn = true;
        var gen = Interlocked.Increment(ref _mediaGen);
        _sessionId = NewSession();
        lock (_lock)
        {
            _usageSessions.Add(_sessionId);
            // The set keeps at most 8 session ids; the 9th addition removes one.
            if (_usageSessions.Count > 8) _usageSessions.Remove(_usageSessions.First());
            var d = _device;
            // Snapshot for usage reports, so late usage can still be sent after the device is
            // forgotten.
            _usageCtx = d is null ? _usageCtx : (d, _secret, _tokenEpoch > 0 ? _tokenEpoch : d.Epoch);
            _micRetry?.Dispose(); _micRetry = null;
        }
        // Each media run starts with an empty transcript.
        _feed.Clear();
        // Staff derives the target locally; a point may need a REST token first.
        var target = _role == IcomRole.Staff ? StaffTarget() : await PointTargetAsync().ConfigureAwait(false);
        _target = target;
        // A stop or a newer start during the await makes this run obsolete.
        if (!_mediaOn || gen != Volatile.Read(ref _mediaGen) || _disposed) return;
        if (_role == IcomRole.Point) LangLockInit();
        // Listen mode is sent only on a point that has a policy or an override.
        var listen = _role == IcomRole.Point && (_policy is not null || _listenOverride is not null) ? StandListenMode() : null;
        var ok = await _media.StartAsync(_role, _target, _sessionId, _policy?.Denoise, _policy?.AutoVolume,
            listen, _policy?.ListenZone).ConfigureAwait(false);

        // If this run was superseded and media came up while off, media is stopped; if a newer
        // start owns it, it is left alone.
        if (gen != Volatile.Read(ref _mediaGen) || _disposed)
        { if (ok && !_mediaOn) _media.Stop(); return; }

        // Records what StartAsync received, so later syncs send only changes.
        _audioSent = _policy is null ? null : (_policy.Denoise, _policy.AutoVolume);
        _listenSent = listen is null ? null : (listen, _policy?.ListenZone ?? "normal");
        if (ok && _role == IcomRole.Point && _volumeDb != 0)
            await _media.SetAudioAsync(_policy?.Denoise, _policy?.AutoVolume, _volumeDb).ConfigureAwait(false);
        // Failure leaves media off and shows the "media" error.
        if (!ok)
        {
            _mediaOn = false;
            Publish(v => v with {Error = "media"});
            // Микрофона нет: на стойке — повтор по таймеру.
            ArmMicRetry();
        }
        else
        { _micIssue = null; Publish(v => v with {Error = v.Error == "media" ? null : v.Error, MicIssue = null});
          // A press made while media was starting is forwarded now.
          if (_role == IcomRole.Staff && _ptt) _media.Talk(true); }
        // The peer is resent because SyncPeer skipped it while _mediaOn was false.
        if (_link?.State is { } link) SyncPeer(link);
        Recompute();
    }

    /// <summary>Стойка без микрофона: повторный запуск медиа через <see cref="MicRetryEvery"/>.</summary>
    private void ArmMicRetry()
    {
        // Only a point with a known mic issue retries.
        if (_role != IcomRole.Point || _micIssue is null) return;
        lock (_lock)
        {
            if (_disposed) return;
            _micRetry?.Dispose();
            _micRetry = _time.CreateTimer(static s =>
            {
                var t = (IntercomSession)s!;
                lock (t._lock) { t._micRetry?.Dispose(); t._micRetry = null; }
                // The retry runs only while mode is on and media is still off.
                if (t._mode && !t._mediaOn && !t._disposed) _ = t.StartMediaAsync();
            }, this, MicRetryEvery, Timeout.InfiniteTimeSpan);
        }
    }

    private void OnMicError(string error)
    {
        var issue = IntercomKeys.MicIssueOf(error);
        _log($"интерком: микрофон — {error} ({issue})");
        // Mic state drops to Off with the issue.
        _micIssue = issue; _mic = IntercomMicState.Off;
        Publish(v => v with {MicIssue = issue});
        // Микрофон, исчезнувший на ходу: цепь останавливается и ждёт его возврата.
        if (issue == "mic_ended" && _mediaOn)
        { StopMedia(); Publish(v => v with {Error = "media"}); ArmMicRetry(); }
        Recompute();
    }

    private void SyncAudio()
    {
        // Listen first; denoise and auto-volume are sent only when they differ from the last pair
        // sent.
        SyncListen();
        if (_mediaOn && _policy is { } p && _audioSent != (p.Denoise, p.AutoVolume))
        { _audioSent = (p.Denoise, p.AutoVolume); _ = _media.SetAudioAsync(p.Denoise, p.AutoVolume); }
    }

    /// <summary>Режим "touch" без кнопки разговора у гостя слушает как "near".</summary>
    private string StandListenMode()
    {
        var m = ListenModeNow;
        // For example, "touch" with GuestTalkButton false returns "near", and with it true returns
        // "touch"; "all" and "near" pass unchanged.
        return m == "touch" && !GuestTalkButton ? "near" : m;
    }

    private void SyncListen()
    {
        // Returns unless media runs on a point with a policy or an override.
        if (!_mediaOn || _role != IcomRole.Point || _policy is null && _listenOverride is null) return;
        var want = (StandListenMode(), _policy?.ListenZone ?? "normal");
        // Mode and zone unchanged since the last send: nothing is sent.
        if (_listenSent is { } s && (s.Mode, s.Zone) == (want.Item1, want.Item2)) return;
        _listenSent = want; _media.SetListen(want.Item1, want.Item2);
    }

    private void StopMedia()
    {
        if (!_mediaOn) return;
        _mediaOn = false;
        // The raised generation invalidates any StartMediaAsync still awaiting.
        Interlocked.Increment(ref _mediaGen);
        _media.Stop();
        // Per-run state is cleared so the next start begins clean; the stashed token is discarded
        // too.
        _ptt = false; _pointMic = null; _phase = null; _fail = null; _channel = false;
        _mic = IntercomMicState.Off;
        _listenState = null; _farHint = false;
        _stash = null;
        _peerPresent = false; _peerEpoch = -1;
        lock (_lock) { _sentPeerEpoch = -1; _pendingSignals.Clear(); }
    }

    private void OnMediaRestart()
    {
        if (!_mediaOn) return;
        // _mediaOn is cleared directly rather than through StopMedia, so _media.Stop is skipped;
        // the peer is reset so the new start hands it over again. StartMediaAsync then runs a new
        // generation with a new session id.
        _mediaOn = false;
        _peerPresent = false; _peerEpoch = -1;
        lock (_lock) { _sentPeerEpoch = -1; _pendingSignals.Clear(); }
        _ = StartMediaAsync();
    }

    private string? StaffTarget()
    {
        var s = _link?.State;
        // GuestTarget receives the link's guest language and source, the detected language only
        // when the source is "detected", and the policy default; the first item of its result is
        // the target.
        var g = IntercomLang.GuestTarget(s?.GuestLang, s?.GuestLangSource,
            s?.GuestLangSource == "detected" ? s.GuestLang : null, _policy?.DefaultGuestLang)?.Item1;
        // Гость говорит на языке оператора — перевод не нужен.
        return g is null || !LangLock.Same(g, StaffLangHint()) ? g : null;
    }

    private async Task<string?> PointTargetAsync()
    {
        // The staff language from the link wins; a REST token is requested only when none is
        // known.
        if (_link?.State.StaffLang is { Length: > 0 } s) return s;
        var d = _device;
        if (d is null) return null;
        try
        {
            var t = await _api.IntercomTokenAsync(_place.OwnerId, _place.LocationId,
                d.DeviceId, true, null, _secret, null).ConfigureAwait(false);
            // The token's epoch is kept for usage reports.
            _tokenEpoch = t.Epoch;
            // An empty target returns null and stashes nothing.
            if (t.TargetLang.Length == 0) return null;
            // Stashed so the first token request from media for this language reuses the body
            // instead of calling REST again.
            _stash = (t.TargetLang, t.Body);
            return t.TargetLang;
        }
        catch (PhoneApiException e)
        {
            _log($"интерком: токен точки — {e.Status} {e.Code}");
            // Failure leaves the reason from the error body, if any, for Recompute to show.
            _fail = e.Body is { } b ? IntercomDevice.Str(b, "reason") : null;
            return null;
        }
    }

    private void Retarget()
    {
        if (!_mediaOn) return;
        // On a point the current target is kept when the link gives no staff language, so a
        // missing value never clears it.
        var want = _role == IcomRole.Staff ? StaffTarget() : _link?.State.StaffLang ?? _target;
        if (want == _target) return;
        _target = want;
        _media.Retarget(want);
    }

    /// <summary>
    /// Async event handler: exceptions are caught below, so every request gets exactly one answer.
    /// </summary>
    private async void OnTokenRequested(int req, string target)
    {
        try
        {
            // The stash answers one request at most, and only for the same language.
            if (_stash is { TargetLang: var lang, Body: var body } && lang == target)
            { _stash = null; _media.AnswerToken(req, body); return; }
            // With no device the request is answered at once with no body and the flag set.
            var d = _device; if (d is null) { _media.AnswerToken(req, null, true); return; }
            var t = await _api.IntercomTokenAsync(_place.OwnerId, _place.LocationId, d.DeviceId,
                _role == IcomRole.Point, target, _secret, _place.UiLang).ConfigureAwait(false);
            _tokenEpoch = t.Epoch;
            _media.AnswerToken(req, t.Body);
        }
        catch (PhoneApiException e)
        {
            _log($"интерком: токен — {e.Status} {e.Code}");
            if (e.Body is { } b && IntercomDevice.Str(b, "reason") is { } r) _fail = r;
            // The flag is set only for 403 and 409 replies.
            _media.AnswerToken(req, null, e.Status is 403 or 409);
            // Recompute because _fail may have changed.
            Recompute();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        { _log($"интерком: токен — {e.Message}"); _media.AnswerToken(req, null); }
    }

    private void OnText(IcomText t)
    {
        lock (_lock) _feed.Add(t.Mine, t.Translated, t.Seg, t.Text, t.Lang);
        // Only the guest's incoming text counts as staff activity.
        if (_role == IcomRole.Staff && !t.Mine) _idle.Touch();
        Recompute();
    }

    private void OnDetected(string code)
    {
        if (_role == IcomRole.Point) _log($"интерком: модель слышит язык {code}");
    }

    private void OnPhase(string phase, string? fail)
    {
        _phase = phase;
        // A new fail reason replaces the old one; without one, reaching "live" clears it and other
        // phases keep it.
        _fail = fail ?? (phase == "live" ? null : _fail);
        Recompute();
    }

    private void OnMic(string state) { _mic = IntercomKeys.MicOf(state); Recompute(); }

    private void OnPointMic(string state)
    {
        if (_role != IcomRole.Staff) return;
        // Ignored while media is off, so a late event cannot show a stale mic.
        var p = _mediaOn ? IntercomPointMic.Of(state) : null;
        if (p == _pointMic) return;
        _pointMic = p;
        Recompute();
    }

    private void OnChannel(bool open)
    {
        _channel = open;
        if (!open) _dcPeerTalk = false;
        if (!open) _pointMic = null;
        // Opening cancels the P2P watchdog; closing while the current epoch is in media arms it
        // again.
        if (open) lock (_lock) { _p2pWatch?.Dispose(); _p2pWatch = null; }
        else if (_peerPresent && _sentPeerEpoch == _peerEpoch) ArmP2pWatch(_peerEpoch);
        Recompute();
    }

    private void OnDcPeerTalk(bool on)
    {
        _dcPeerTalk = on;
        Recompute();
    }

    private void OnSpeaking(bool on)
    {
        // The point's own voice activity goes out over the link as talk.
        if (_role == IcomRole.Point) _link?.Talk(on);
    }

    /// <summary>
    /// Device, secret and epoch saved at media start; OnUsage falls back to it once _device is
    /// gone.
    /// </summary>
    private (IntercomDevice D, string? Secret, int Epoch)? _usageCtx;

    private async void OnUsage(IcomUsage u)
    {
        (IntercomDevice D, string? Secret, int Epoch)? ctx;
        lock (_lock)
        {
            // Only sessions from the last few starts count; others are ignored.
            if (!_usageSessions.Contains(u.Session)) return;
            var d = _device;
            // A current device wins; its epoch is the token epoch when one was received.
            ctx = d is null ? _usageCtx : (d, _secret, _tokenEpoch > 0 ? _tokenEpoch : d.Epoch);
        }
        if (ctx is not { } c) return;
        try
        { await _api.IntercomUsageAsync(_place.OwnerId, _place.LocationId, c.D.DeviceId,
                _role == IcomRole.Point, c.Epoch, u, c.Secret).ConfigureAwait(false); }
        catch (PhoneApiException e) { _log($"интерком: учёт — {e.Status} {e.Code}"); }
    }

    /// <summary>Стойку сняли с линии: сверка пары через <see cref="EndedRejoinAfter"/>,
    /// не больше <see cref="EndedRejoinMax"/> раз за две минуты.</summary>
    private void ScheduleRejoin(string? reason)
    {
        // Timestamps in Unix ms from the injected clock.
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_lock)
        {
            // A pending rejoin absorbs further endings.
            if (_disposed || _endedTimer is not null) return;
            // Example: rejoins at 0, 30 000 and 60 000 ms leave 3 entries, so an ending at 100 000
            // is refused; at 130 000 the 0 entry is pruned and a rejoin is allowed again.
            _endedRejoins.RemoveAll(at => now - at > 120_000);
            if (_endedRejoins.Count >= EndedRejoinMax)
            { _log($"интерком: стойку снова сняли с линии ({reason}) — повторов больше нет"); return; }
            _endedRejoins.Add(now);
            _endedTimer = _time.CreateTimer(static s =>
            {
                var t = (IntercomSession)s!;
                lock (t._lock) { t._endedTimer?.Dispose(); t._endedTimer = null; }
                // VerifyPairAsync rebuilds an ended link if the pair still holds, or forgets it if
                // not.
                _ = t.VerifyPairAsync();
            }, this, EndedRejoinAfter, Timeout.InfiniteTimeSpan);
        }
        _log($"интерком: стойку сняли с линии ({reason}) — сверю пару и встану заново");
    }

    private string? StaffLangHint()
    {
        // The UI locale's language, kept only when it is a wire language.
        var code = VelreVan.CallTranslate.CallTranslateLanguages.ForUiLocale(_place.UiLang)?.Code;
        return code is not null && IcomLink.IsWireLang(code) ? code : null;
    }

    /// <summary>
    /// Human picks by guest or operator, a model detection and the policy default map to three
    /// classes; any other source, including null, gives no class.
    /// </summary>
    private static LangClass? ClassOfSource(string? source) => source switch
    {
        "picked" or "by_staff" => LangClass.Human,
        "detected" => LangClass.Detected,
        "default" => LangClass.Expected,
        _ => null,
    };

    private void LangLockInit()
    {
        var s = _link?.State;
        var cls = ClassOfSource(s?.GuestLangSource);
        lock (_lock)
        {
            // StandGuest picks the stand's expected guest language from policy, device tags and
            // target; "auto" means none.
            var stand = IntercomDeviceLang.StandGuest(_policy?.DefaultGuestLang, StandDeviceTags, _target);
            // The guest language from the link is seeded only when its source maps to a class.
            _ll = LangLock.Reduce(_ll, new LangLockEvent.Init(_target, stand.Lang == "auto" ? null : stand.Lang,
                cls is null ? null : s?.GuestLang, cls, true));
            _llReady = true;
            _llSentOffer = null;
            // Seeds the change detector so the first link state after init is not read as a new
            // choice.
            _lastGuest = (s?.GuestLang, s?.GuestLangSource);
        }
        PublishLl();
    }

    private void LangLockReset()
    {
        lock (_lock)
        {
            // Reduced with Reset and left not ready, so link and reply input is ignored until the
            // next LangLockInit.
            _ll = LangLock.Reduce(_ll, new LangLockEvent.Reset());
            _llReady = false;
            _llSentOffer = null;
            _llTick?.Dispose(); _llTick = null;
        }
        PublishLl();
    }

    private void LangLockFromLink(IcomLinkState s)
    {
        LangLockEvent? ev = null;
        string? acceptId = null;
        lock (_lock)
        {
            // Nothing happens before LangLockInit.
            if (!_llReady) return;
            var prev = _lastGuest;
            _lastGuest = (s.GuestLang, s.GuestLangSource);
            // A staff language change wins over a guest change in the same state.
            if (s.StaffLang is { Length: > 0 } self && !LangLock.Same(self, _ll.Self))
                ev = new LangLockEvent.SelfLang(self);
            else if (prev != _lastGuest && s.GuestLangSource is "picked" or "by_staff"
                && s.GuestLang is { Length: > 0 } lang)
            {
                // Marks a choice made by the operator rather than by the guest.
                var byStaff = s.GuestLangSource == "by_staff";
                // Оператор выбрал то, что предлагала стойка, — это согласие с предложением.
                if (byStaff && _ll.Offer is { } offer
                    && (offer.Kind == LangOfferKind.Switch ? LangLock.Same(offer.Lang, lang) : LangLock.Same(_ll.Self, lang)))
                    acceptId = offer.Id;
                else if (!(LangLock.Same(lang, _ll.Locked?.Lang) && _ll.Locked is { Cls: LangClass.Human }))
                    ev = new LangLockEvent.Choose(lang, LangClass.Human, byStaff);
            }
            else if (prev != _lastGuest && s.GuestLangSource is null && prev.Source is "picked" or "by_staff")
                ev = new LangLockEvent.Choose(_ll.Initial?.Lang, LangClass.Expected, false);
        }
        // An acceptance is dispatched at the current time, and a plain choice event after it.
        if (acceptId is not null)
            DispatchLl(new LangLockEvent.Answer(acceptId, true, _time.GetUtcNow().ToUnixTimeMilliseconds()), true);
        if (ev is not null) DispatchLl(ev);
    }

    private void DispatchLl(LangLockEvent e, bool fromPeer = false)
    {
        LangLockView before, after;
        LangLockOffer? send = null;
        lock (_lock)
        {
            // Views before and after the reduction let the code below detect a first detection and
            // a new offer.
            before = LangLock.View(_ll);
            _ll = LangLock.Reduce(_ll, e);
            after = LangLock.View(_ll);
            // A new offer is sent only when both sides have language lock on; otherwise a Same
            // offer is dropped locally and other kinds stay shown.
            if (after.Offer is { } offer && offer.Id != _llSentOffer)
            {
                _llSentOffer = offer.Id;
                if (_link?.State is { Ll: true, PeerLl: true }) send = offer;
                else if (offer.Kind == LangOfferKind.Same) { _ll = _ll with {Offer = null}; after = LangLock.View(_ll); }
            }
            // A 5 s tick runs while an uncollapsed offer exists and stops otherwise.
            if (after.Offer is { Collapsed: false } && _llTick is null && !_disposed)
                _llTick = _time.CreateTimer(static s => ((IntercomSession)s!).LlTick(),
                    this, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
            else if (after.Offer is not { Collapsed: false }) { _llTick?.Dispose(); _llTick = null; }
        }
        var link = _link;
        // Первая уверенная догадка модели о языке гостя уходит в линию.
        if (e is LangLockEvent.Speech && before.Target is null && after.Target is { } slide
            && after.Cls == LangClass.Detected && IcomLink.IsWireLang(slide)
            && !LangLock.Same(slide, _target))
            link?.SetLang(slide, "detected");
        // Sent after the lock is released.
        if (send is not null) link?.SendLangOffer(send.Id, LangLock.Wire(send.Kind), send.Lang, send.From);
        PublishLl();
    }

    private void LlTick()
    {
        bool offered;
        // Ticks are dispatched only while an uncollapsed offer remains.
        lock (_lock) offered = _ll.Offer is { Collapsed: false };
        if (offered) DispatchLl(new LangLockEvent.Tick(_time.GetUtcNow().ToUnixTimeMilliseconds()));
    }

    private void OnReply(IcomReply r)
    {
        if (_role != IcomRole.Point) return;
        bool ready; lock (_lock) ready = _llReady;
        if (!ready) return;
        // The reply language is matched against the catalog; an unmatched code passes through
        // unchanged.
        var lang = r.Lang is { } l ? IntercomLang.Match(l, IntercomLang.Catalog) ?? l : null;
        DispatchLl(new LangLockEvent.Speech(lang, true, r.Words, r.Echo, _time.GetUtcNow().ToUnixTimeMilliseconds()));
    }

    private void OnOriginal(bool mine, int seg)
    {
        lock (_lock) _feed.MarkOriginal(mine, seg);
        Recompute();
    }

    public void AnswerLangOffer(string id, bool accept)
    {
        var link = _link;
        if (_role == IcomRole.Point)
        {
            // Only the offer currently shown can be answered.
            LangLockOffer? o; lock (_lock) o = _ll.Offer is { } off && off.Id == id ? off : null;
            if (o is null) return;
            // Accepting a switch also picks the language and records it as the last guest choice,
            // so the link's echo is not read as a new choice.
            if (accept && o.Kind == LangOfferKind.Switch && IcomLink.IsWireLang(o.Lang))
            { lock (_lock) _lastGuest = (o.Lang, "picked");
              link?.SetLang(o.Lang, "picked"); }
            link?.SendLangAnswer(id, accept);
            DispatchLl(new LangLockEvent.Answer(id, accept, _time.GetUtcNow().ToUnixTimeMilliseconds()));
            Retarget(); Recompute();
            return;
        }
        LangLockOffer? so;
        lock (_lock)
        {
            // A peer offer can be answered once; answering consumes it.
            so = _peerOffer is { } off && off.Id == id ? off : null;
            _peerOffer = so is null ? _peerOffer : null;
        }
        if (so is null) return;
        if (accept)
        {
            // A Same offer means using the staff language; a switch uses the offered one.
            var lang = so.Kind == LangOfferKind.Same ? StaffLangHint() : so.Lang;
            if (lang is not null && IcomLink.IsWireLang(lang)) link?.SetLang(lang, "by_staff");
        }
        link?.SendLangAnswer(id, accept);
        PublishLl(); Retarget(); Recompute();
    }

    public void DismissLangNotice()
    {
        // The point reduces a Dismiss event; staff just clears its own notice.
        if (_role == IcomRole.Point) DispatchLl(new LangLockEvent.Dismiss());
        else { lock (_lock) _staffNotice = null; PublishLl(); }
    }

    public void RevertLangNotice()
    {
        LangLockNotice? n; lock (_lock) n = _role == IcomRole.Point ? _ll.Notice : _staffNotice;
        // Only a "changed" notice with a previous language can be reverted, by picking that
        // language again.
        if (n is not { Kind: "changed", Prev: { } prev }) return;
        PickGuestLang(prev);
        DismissLangNotice();
    }

    private void OnPeerLangOffer(IcomLangOffer o)
    {
        // Only staff handles offers, and unknown kinds are ignored.
        if (_role != IcomRole.Staff || LangLock.KindOf(o.Kind) is not { } kind) return;
        var s = _link?.State;
        // Язык, уже выбранный человеком, повторно не предлагается.
        if (kind == LangOfferKind.Switch && s?.GuestLangSource is "picked" or "by_staff"
            && LangLock.Same(s.GuestLang, o.Lang)) return;
        lock (_lock)
        {
            // The timestamp drives StaffOfferTick; a newer offer replaces the earlier one and
            // restarts the tick.
            _peerOffer = new(o.Id, kind, o.Lang, o.From, _time.GetUtcNow().ToUnixTimeMilliseconds(), false);
            _llTick?.Dispose();
            _llTick = _disposed ? null : _time.CreateTimer(static s => ((IntercomSession)s!).StaffOfferTick(),
                this, TimeSpan.FromSeconds(5), TimeSpan.FromSeconds(5));
        }
        // An incoming offer counts as activity for auto-off.
        _idle.Touch();
        PublishLl();
    }

    /// <summary>Через 30 с предложение стойки на телефоне сворачивается.</summary>
    private void StaffOfferTick()
    {
        lock (_lock)
        {
            var o = _peerOffer;
            // Example: an offer at 10 000 ms stays open at 35 000 and collapses at the first tick
            // from 40 000, when 30 000 ms have passed.
            if (o is null || o.Collapsed || _time.GetUtcNow().ToUnixTimeMilliseconds() - o.At < 30_000) return;
            _peerOffer = o with {Collapsed = true};
            _llTick?.Dispose(); _llTick = null;
        }
        PublishLl();
    }

    private void OnPeerLangAnswer(string id, bool accept)
    {
        // The point reduces the peer's answer; staff clears the matching offer.
        if (_role == IcomRole.Point)
        { DispatchLl(new LangLockEvent.Answer(id, accept, _time.GetUtcNow().ToUnixTimeMilliseconds()), true); return; }
        lock (_lock) { if (_peerOffer?.Id == id) _peerOffer = null; }
        PublishLl();
    }

    private void StaffLangFromLink(IcomLinkState s)
    {
        bool changed = false;
        lock (_lock)
        {
            var prev = _lastGuest;
            _lastGuest = (s.GuestLang, s.GuestLangSource);
            // Предложение стойки теряет смысл вне режима или без линии.
            if (_peerOffer is not null && (!s.Mode || s.Status != IcomLinkStatus.Joined)) { _peerOffer = null; changed = true; }
            // Гость сменил язык, выбранный оператором, — оператор видит уведомление.
            if (s.GuestLangSource == "picked" && prev.Source == "by_staff"
                && prev.Lang is { } pv && s.GuestLang is { } cv && !LangLock.Same(pv, cv))
            { _staffNotice = new("changed", cv, pv); changed = true; }
            // Notices are dropped once mode ends.
            if (!s.Mode && _staffNotice is not null) { _staffNotice = null; changed = true; }
        }
        if (changed) PublishLl();
    }

    private void PublishLl()
    {
        LangLockOffer? offer; LangLockNotice? notice; bool off;
        lock (_lock)
        {
            // A point shows the reducer's offer and notice; staff shows its peer offer and notice,
            // with the off flag always false.
            if (_role == IcomRole.Point) { offer = _ll.Offer; notice = _ll.Notice; off = _ll.Off; }
            else { offer = _peerOffer; notice = _staffNotice; off = false; }
        }
        Publish(v => v with {LangOffer = offer, LangNotice = notice, LangOff = off});
    }

    private void Recompute()
    {
        var s = _link?.State;
        IntercomDevice? d;
        IReadOnlyList<IntercomLine> feed;
        // Device and a copy of the feed are taken together under the lock.
        lock (_lock) { d = _device; feed = [.. _feed.Lines]; }
        // No device gives None, and so does an unpaired device on staff; otherwise Paired needs a
        // joined link with the peer present, else PeerOffline.
        var pair = d is null ? IntercomPairState.None
            : d.Paired || _role != IcomRole.Staff
                ? s is { Status: IcomLinkStatus.Joined, PeerPresent: true } ? IntercomPairState.Paired : IntercomPairState.PeerOffline
                : IntercomPairState.None;
        // Computed before the override below, so a point still pairing keeps its absence tracking.
        var peerAway = PeerAwayNow(pair);
        if (_role == IcomRole.Point && d is { Paired: false }) pair = IntercomPairState.None;

        var peerTalk = s?.PeerTalk == true || _dcPeerTalk;
        // Own talk wins over peer talk, and only staff can be Talking.
        var talk = _role == IcomRole.Staff && _ptt ? IntercomTalkState.Talking
            : peerTalk ? IntercomTalkState.PeerTalking : IntercomTalkState.Idle;

        var guest = IntercomLang.GuestTarget(s?.GuestLang, s?.GuestLangSource,
            s?.GuestLangSource == "detected" ? s.GuestLang : null, _policy?.DefaultGuestLang);

        // For example media on with target "en" and phase "connecting" gives true; phase "live" or
        // "failed", or no target, gives false.
        var connecting = _mediaOn && _target is not null;
        if (connecting) connecting = _phase is not ("live" or "failed");
        var reasonFromPhase = _phase == "failed" ? _fail ?? "network" : null;
        // no_balance and cap_reached from the fail reason show only while no pairing code is held;
        // otherwise the reason already in the view stays.
        Publish(v => v with
        {
            Pair = pair, Guest = _role == IcomRole.Staff && d?.Guest == true,
            Mode = _role == IcomRole.Point ? s?.Mode ?? false : _mode,
            PeerAway = peerAway,
            Connecting = connecting, Talk = talk,
            PeerLang = guest?.Item1, PeerLangSource = guest?.Item2,
            Mic = _role == IcomRole.Staff && !(s?.Mode ?? false) ? IntercomMicState.Off : _mic,
            Feed = feed,
            Channel = _channel,
            PointMic = _role == IcomRole.Staff && pair == IntercomPairState.Paired ? _pointMic : null,
            Listen = _mediaOn && _role == IcomRole.Point ? _listenState : null,
            FarHint = _mediaOn && _role == IcomRole.Point && _farHint,
            Reason = reasonFromPhase ?? (_device?.Code is null && _fail is "no_balance" or "cap_reached"
                ? _fail : View.Reason),
        });
    }

    /// <summary>Пир не виден дольше <see cref="IntercomLineHealth.PeerAwayAfter"/> — считается ушедшим.</summary>
    private bool PeerAwayNow(IntercomPairState pair)
    {
        var now = _time.GetUtcNow().ToUnixTimeMilliseconds();
        lock (_lock)
        {
            // Seeing Paired now or in the last view refreshes the last-seen time.
            if (pair is IntercomPairState.Paired || View.Pair is IntercomPairState.Paired) _peerSeenAt = now;
            // Any state other than PeerOffline clears the timer and is not away.
            if (pair is not IntercomPairState.PeerOffline) { _awayTimer?.Dispose(); _awayTimer = null; return false; }
            // Already past the limit: away now, and the timer is dropped.
            if (IntercomLineHealth.PeerAway(true, false, _peerSeenAt, now)) { _awayTimer?.Dispose(); _awayTimer = null; return true; }
            if (_awayTimer is null && _peerSeenAt is { } seen && !_disposed)
            {
                // Fires when the limit would pass, that is seen plus PeerAwayAfter minus now,
                // never below zero; the callback just recomputes.
                var due = TimeSpan.FromMilliseconds(Math.Max(0, seen + (long)IntercomLineHealth.PeerAwayAfter.TotalMilliseconds - now));
                _awayTimer = _time.CreateTimer(static s =>
                {
                    var t = (IntercomSession)s!;
                    lock (t._lock) { t._awayTimer?.Dispose(); t._awayTimer = null; }
                    t.Recompute();
                }, this, due, Timeout.InfiniteTimeSpan);
            }
            return false;
        }
    }

    private void Publish(Func<IntercomView, IntercomView> f)
    {
        IntercomView v;
        lock (_lock)
        {
            // The change runs on the current view under the lock, so concurrent publishers never
            // lose each other's fields; an equal result raises nothing.
            v = f(View);
            if (v == View) return;
            View = v;
        }
        // Raised outside the lock.
        Changed?.Invoke(v);
    }

    /// <summary>
    /// Built from "pc", the last 8 digits of the current Unix-ms time and the first 6 hex digits of
    /// a new GUID.
    /// </summary>
    private static string NewSession() => "pc" + DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        .ToString(CultureInfo.InvariantCulture)[^8..] + Guid.NewGuid().ToString("N")[..6];

    public void Dispose()
    {
        // A second Dispose returns at once.
        if (_disposed) return;
        _disposed = true;
        // Poll and idle timers are stopped through their helpers; the rest are disposed below
        // under the lock.
        StopPoll(); StopIdleWatch();
        lock (_lock)
        {
            _autoOffNotice?.Dispose();
            _pairedCheck?.Dispose(); _lostTimer?.Dispose(); _p2pWatch?.Dispose();
            _awayTimer?.Dispose();
            _offlineRetry?.Dispose();
            _micRetry?.Dispose(); _endedTimer?.Dispose(); _llTick?.Dispose();
        }
        // Учёт последней сессии доезжает после остановки медиа.
        var stopped = _mediaOn;
        StopMedia(); StopLink();
        // The last stop is awaited only if media was running.
        var stop = stopped ? _media.LastStop : Task.CompletedTask;
        // Already finished: OnUsage is detached at once; otherwise detaching waits for the stop.
        if (stop.IsCompleted) _media.Usage -= OnUsage;
        else _ = DetachUsageAfter(stop);
        _media.Listen -= OnListen;
        _media.TokenRequested -= OnTokenRequested;
        _media.SignalOut -= OnSignalOut;
        _media.Text -= OnText; _media.Detected -= OnDetected; _media.Phase -= OnPhase;
        _media.Mic -= OnMic; _media.Channel -= OnChannel; _media.PointMic -= OnPointMic;
        _media.PeerTalk -= OnDcPeerTalk; _media.Speaking -= OnSpeaking; _media.Restart -= OnMediaRestart; _media.MicError -= OnMicError;
        _media.Reply -= OnReply; _media.Original -= OnOriginal;
    }

    /// <summary>Отписка от учёта после остановки медиа, но не дольше <see cref="UsageGrace"/>.</summary>
    private async Task DetachUsageAfter(Task stop)
    {
        // Waits for the stop on the injected clock for at most UsageGrace; a timeout and some stop
        // errors are ignored, others are logged, and OnUsage is detached in every case.
        try { await stop.WaitAsync(UsageGrace, _time).ConfigureAwait(false); }
        catch (Exception e) when (e is TimeoutException or IOException
            or InvalidOperationException) { }
        catch (Exception e) when (e is not OutOfMemoryException) { _log($"интерком: стоп медиа — {e.Message}"); }
        _media.Usage -= OnUsage;
    }
}
