/*
 * Keeps one scope's PBX data from a PA line: a directory read in cursor pages, with a disk copy as
 * fallback; a topic subscription that brings ring frames, directory deltas and call-log change
 * signals; and short-lived caller cards in memory. OnCapabilities is the anchor. Line changes,
 * activity changes and capability updates all pass through it, where it resets on a scope key
 * change, records leases, checks expiry, subscribes or unsubscribes, and publishes PaDataState.
 * Mutable fields are guarded by _lock, while events, cache writes and network calls happen outside
 * it. Tick drives the hourly hello refresh, the caller sweep and the expiry check, and expiry
 * wipes the directory, call log, disk entries and caller cards.
 */
using System.Collections.Immutable;
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Cache;
using VelreVan.Calllog;
using VelreVan.Offline;
using Garvora.Voip;
using Q = Garvora.Voip.PaOutcome;

namespace VelreVan.Api;

/// <summary>
/// Данные с АТС по линии PA: справочник с филиалами (постранично, с кэшем по ключу),
/// подписка на «звонит у», изменения справочника и журнала, карточка вызывающего и
/// стирание данных по истечении срока без облака.
/// </summary>
public sealed class PaDataHub : IPaCallsPort
{
    /// <summary>
    /// Feature gates the directory read and the subscription. CallerFeature separately gates
    /// caller.get requests.
    /// </summary>
    public const string Feature = "pa-data-v1";
    public const string CallerFeature = "pa-caller-v1";
    /// <summary>
    /// The same key is passed when subscribing and when unsubscribing with an empty topic set, so
    /// both must match.
    /// </summary>
    public const string WatchKey = "pa-data";

    /// <summary>Размер страницы.</summary>
    public const int PageRows = 20;

    /// <summary>
    /// Предел страниц одного чтения — оборона от бесконечного hasMore.
    /// </summary>
    public const int MaxPages = 30;
    /// <summary>
    /// Limits the outer loop of ReadPagesAsync. A stale_revision failure or a Restart page starts a
    /// new pass from the first page, and after three such passes the read gives up without a log
    /// line.
    /// </summary>
    public const int MaxRestarts = 3;
    /// <summary>
    /// RefreshAsync skips a non-forced read while the live snapshot is at most 300 000 ms old.
    /// </summary>
    public const long RereadMs = 300_000;
    public const long TickMs = 60_000;
    public const long HelloRefreshMs = 3_600_000;
    /// <summary>
    /// After the data grant lapses, a hello refresh is sent at most once every 600 000 ms. If no
    /// refresh is due and at least 8 000 ms have passed since the last one, the data is purged.
    /// </summary>
    public const long ExpiryHelloGapMs = 600_000;
    public const long HelloWaitMs = 8_000;
    public const long ReleaseDelayMs = 60_000;
    public const long CallerMaxMs = 3_600_000;

    /// <summary>
    /// An empty topic set passed to Watch under WatchKey is how the subscription is dropped.
    /// </summary>
    public static readonly IReadOnlySet<string> Topics =
        new HashSet<string>(StringComparer.Ordinal) { "ring.snapshot", "directory.changed", "calls.changed" };

    private readonly Func<PaDataScope?> _scope;
    private readonly PaLocalProfile? _profile;
    private readonly PhoneCache? _cache;
    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private readonly Lock _lock = new();
    private readonly PaDirectoryModel _model = new();
    private readonly PaCallerCache _callers = new(64);
    private readonly Listener _listener;

    private IPaDataLine? _line;
    /// <summary>
    /// This is the line that actually holds the subscription, kept apart from _line so the
    /// unsubscribe goes to the line that was subscribed even after _line has moved on.
    /// </summary>
    private IPaDataLine? _watching;
    private string? _key;
    private PaDirectoryView? _dir;
    /// <summary>
    /// Same value as the reset for a missing scope in OnCapabilities.
    /// </summary>
    private PaDataState _state = new(null, "legacy", null, false, false, null, false);
    private Task? _fetch;
    /// <summary>
    /// Signature of the last lease recorded, so identical capability updates do not re-record it.
    /// </summary>
    private string? _leaseSig;
    /// <summary>
    /// Scope key that has already been purged for expiry; it blocks repeated purges until the grant
    /// comes back.
    /// </summary>
    private string? _purgedFor;
    private long _lastHelloAt;
    /// <summary>
    /// Halved so that now - _expiryHelloAt cannot overflow. The first expiry check therefore sees a
    /// huge gap and refreshes, or purges at once.
    /// </summary>
    private long _expiryHelloAt = long.MinValue / 2;
    private bool _active;
    /// <summary>
    /// Incremented on every activity change; a delayed release acts only if the generation is still
    /// the one it captured.
    /// </summary>
    private int _activeGen;
    /// <summary>
    /// Last authorization revision seen. A change from a known value purges caller cards.
    /// </summary>
    private string? _authzRev;

    public PaDataHub(Func<PaDataScope?> scope,
        PaLocalProfile? profile,
        PhoneCache? cache,
        PbxCalllogPush? calllog = null,
        Func<long>? now = null,
        Action<string>? log = null)
    {
        _scope = scope;
        _profile = profile;
        _cache = cache;
        Calllog = calllog;
        // Default clock is Unix milliseconds in UTC; tests or hosts may inject another.
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log ?? (_ => { });
        _listener = new Listener(this);
        // Back-link so the call log can page through this hub via PageAsync.
        if (calllog != null) calllog.Pa = this;
    }

    /// <summary>Журнал звонков: обновляется по теме <c>calls.changed</c> той же подписки.</summary>
    public PbxCalllogPush? Calllog { get; }

    /// <summary>Сигнал смены состояния; получатель перечитывает <see cref="State"/> и
    /// <see cref="Directory"/>.</summary>
    public event Action? Changed;

    /// <summary>Входящий по подписке «звонит у».</summary>
    public event Action<PhonePbxRinging>? RingFrame;

    /// <summary>Стёрто по сроку: сигнал «выйти окну», чтобы не показать снимок старше.</summary>
    public event Action? Purged;

    /// <summary>Справочник: последнее чтение ключа; при отказе — прошлое как кэш.</summary>
    public PaDirectoryView? Directory { get { lock (_lock) return _dir; } }
    public PaDataState State { get { lock (_lock) return _state; } }

    // ---- провод ----

    /// <summary>Подключение к адаптеру: смена линии и смена возможностей.</summary>
    public void Attach(PaRpcAdapter pa)
    {
        // Each line change wraps the line in a new PaRpcDataLine, so OnLine treats it as a new
        // instance.
        pa.LineChanged += l => OnLine(new PaRpcDataLine(l));
        pa.CapabilitiesChanged += OnCapabilities;
        OnLine(new PaRpcDataLine(pa.Line));
    }

    public void OnLine(IPaDataLine line)
    {
        lock (_lock)
        {
            // The same instance is a no-op. Otherwise the old subscription is dropped before the
            // line is swapped.
            if (ReferenceEquals(_line, line)) return;
            UnwatchLocked();
            _line = line;
        }
        // Run outside the lock, because OnCapabilities takes the lock itself and raises events.
        OnCapabilities(line.Capabilities);
    }

    /// <summary>
    /// Окно открыто: подписка «звонит у» ставится сразу. Снятие — через
    /// <see cref="ReleaseDelayMs"/>, поэтому поколение: быстрый переход закрыть↔открыть
    /// не даёт старому таймеру снять подписку у уже открытого окна.
    /// </summary>
    public void SetActive(bool value)
    {
        int gen;
        lock (_lock)
        {
            // Example: closing at generation 5 and reopening within 60 s makes the generation 6,
            // so the pending timer sees 6≠5 and leaves _active true.
            gen = ++_activeGen;
            if (value) _active = true;
        }
        if (value) { Recheck(); return; }
        // Only deactivation is delayed. After the delay, Recheck re-runs the anchor with _active
        // false, which unsubscribes.
        Task.Delay(TimeSpan.FromMilliseconds(ReleaseDelayMs)).ContinueWith(_ =>
        {
            lock (_lock) { if (gen != _activeGen) return; _active = false; }
            Recheck();
        }, TaskScheduler.Default);
    }

    /// <summary>Активность ушла с экрана: подписка «звонит у» снимается сразу,
    /// без задержки.</summary>
    internal void SetInactiveNow()
    {
        lock (_lock)
        {
            // Bumping the generation also cancels any delayed release still pending.
            _activeGen++;
            _active = false;
        }
        Recheck();
    }

    public Task RefreshAsync(bool force = false)
    {
        PaDirectoryView? d;
        lock (_lock) d = _dir;
        // Example: a snapshot taken at 1 000 000 ms, checked at 1 250 000 ms, is 250 000 ms old
        // and not re-read. A cached view is always re-read.
        if (!force && d is { FromCache: false } && _now() - d.Snapshot.AtMs <= RereadMs)
            return Task.CompletedTask;
        return FetchDirectoryAsync();
    }

    private void Recheck()
    {
        IPaDataLine? l;
        lock (_lock) l = _line;
        // With no line, empty capabilities send the anchor down the non-feature branch, which
        // unsubscribes.
        OnCapabilities(l?.Capabilities ?? new PaCapabilities());
    }

    // ---- якорь ----

    public void OnCapabilities(PaCapabilities caps)
    {
        var s = _scope();
        IPaDataLine? line;
        bool refetch = false;
        lock (_lock)
        {
            line = _line;
            // No scope means a full reset to the legacy axis. A changed key clears everything and
            // then tries the disk copy for the new key.
            if (s == null)
            {
                UnwatchLocked();
                _model.Clear();
                _dir = null;
                _key = null;
                _state = new PaDataState(null, "legacy", null, false, false, null, false);
            }
            else if (_key != s.Key)
            {
                UnwatchLocked();
                _model.Clear();
                _dir = null;
                _purgedFor = null;
                _leaseSig = null;
                _key = s.Key;
                RestoreFromCacheLocked(s);
            }
        }
        if (s == null)
        {
            Changed?.Invoke();
            return;
        }
        // A lease is recorded only when capabilities are Current.
        if (caps.State == PaCapabilities.Kind.Current) RecordLease(s, caps);

        bool replaceKnown = caps.State == PaCapabilities.Kind.Replace;
        lock (_lock)
        {
            if (caps.AuthzRev is { } rv && rv != _authzRev)
            {
                // The first revision ever seen only sets _authzRev. A later different one purges
                // caller cards.
                replaceKnown |= _authzRev != null;
                _authzRev = rv;
            }
        }
        if (replaceKnown) _callers.Purge(s.Key);

        // An expired grant stops here, so no subscription or refetch follows.
        if (CheckExpiry(s, line))
        {
            Changed?.Invoke();
            return;
        }

        lock (_lock)
        {
            if (caps.Has(Feature) && caps.Connected && line != null)
            {
                var cur = _model.Current;
                // Re-read if there is no model snapshot, the epoch moved, or the shown view is
                // missing or comes only from the cache.
                refetch = cur == null || cur.Epoch != caps.Epoch || _dir == null || _dir.FromCache;
                // The subscription follows the activity flag, but the directory is still refetched
                // while inactive.
                if (_active) WatchLocked(line, s);
                else UnwatchLocked();
            }
            else if (caps.State == PaCapabilities.Kind.Replace)
            {
                UnwatchLocked();
                _model.Clear();
                _dir = null;
            }
            else
            {
                // Данные уже не авторитетны — ранее показанное только помечается как кэш.
                UnwatchLocked();
                // Connection or feature loss keeps the view, marked as cache. Replace discards it
                // instead.
                if (_dir is { FromCache: false } d) _dir = d with { FromCache = true };
            }
            PublishLocked(caps);
        }
        Changed?.Invoke();
        // Started after Changed and outside the lock; the returned task is not awaited.
        if (refetch) FetchDirectoryAsync();
    }

    // ---- справочник ----

    private Task FetchDirectoryAsync()
    {
        lock (_lock)
        {
            // Concurrent callers share the running read instead of starting a second one.
            if (_fetch is { IsCompleted: false } t) return t;
            return _fetch = Task.Run(ReadPagesAsync);
        }
    }

    private async Task ReadPagesAsync()
    {
        IPaDataLine? l;
        string? key;
        lock (_lock) { l = _line; key = _key; }
        var s = _scope();
        // Abort if the scope moved between capturing the key under the lock and reading the scope.
        if (l == null || key == null || s == null || s.Key != key) return;
        for (int attempt = 0; attempt < MaxRestarts; attempt++)
        {
            // The epoch is read afresh on each pass. A null epoch means there is nothing to page.
            var epoch = l.Capabilities.Epoch;
            if (epoch == null) return;
            lock (_lock) _model.StartPaging(epoch);
            string? cursor = null;
            bool restart = false;
            for (int page = 0; page < MaxPages && !restart; page++)
            {
                var a = new JsonObject { ["limit"] = PageRows };
                if (cursor != null) a["cursor"] = cursor;
                var outcome = await CallAsync(l, "directory.page", a).ConfigureAwait(false);
                if (outcome is not Q.Ok ok)
                {
                    var fail = outcome as Q.Failed;
                    switch (fail?.Code)
                    {
                        // Setting restart ends the inner loop through its condition, and the outer
                        // loop begins a new pass with no cursor.
                        case "stale_revision": restart = true; continue;
                        case "lease_expired":
                        case "revoked":
                        case "not_authorized":
                            _log($"справочник АТС: отказ {fail!.Code} — копия не показывается");
                            // Authorization failures also remove the disk copy, so it cannot be
                            // restored later.
                            DropDirectory(s);
                            return;
                        // сетевое/протокольное: копия остаётся, без шторма перечитаний
                        default: return;
                    }
                }
                PaDirectoryModel.Page p;
                lock (_lock)
                {
                    // A page that arrives after the line or key has changed is thrown away.
                    if (!ReferenceEquals(_line, l) || _key != key) return;
                    p = _model.OnPage(ok.Data, _now());
                }
                switch (p)
                {
                    case PaDirectoryModel.Page.Next n: cursor = n.Cursor; break;
                    case PaDirectoryModel.Page.Done d:
                        Accept(s, d.Snapshot, false);
                        return;
                    case PaDirectoryModel.Page.Restart: restart = true; break;
                    default:
                        _log("справочник АТС: страница не по контракту");
                        return;
                }
            }
            // Leaving the inner loop without a restart means all 30 pages, each asked for up to 20
            // rows, were used without reaching Done.
            if (!restart)
            {
                _log($"справочник АТС: больше {MaxPages} страниц — дочитать не удалось");
                return;
            }
            cursor = null;
        }
    }

    private void Accept(PaDataScope s, PaDirectoryModel.Snapshot snap, bool fromCache)
    {
        lock (_lock)
        {
            // A late result for a previous scope key is ignored.
            if (_key != s.Key) return;
            _dir = new PaDirectoryView(s.Key, s.LocationId, snap, fromCache);
            PublishLocked(_line?.Capabilities ?? new PaCapabilities());
        }
        // Only fresh reads are written to disk, and the write happens outside the lock.
        if (!fromCache) _cache?.Put(DiskKey(s), PaDirectoryModel.Encode(snap));
        Changed?.Invoke();
    }

    private void DropDirectory(PaDataScope s)
    {
        lock (_lock)
        {
            _model.Clear();
            if (_dir?.Key == s.Key) _dir = null;
            PublishLocked(_line?.Capabilities ?? new PaCapabilities());
        }
        _cache?.Forget(DiskKey(s));
        Changed?.Invoke();
    }

    private void RestoreFromCacheLocked(PaDataScope s)
    {
        // Nothing is restored while the data grant has lapsed with a deadline set.
        if (!DataLive()) return;
        var v = _cache?.Peek(DiskKey(s), e => PaDirectoryModel.Decode(e) ?? throw new FormatException("padir"));
        if (v == null) return;
        _model.Restore(v.Value.Item1);
        // A restored view is marked FromCache, so OnCapabilities will refetch it once the line is
        // usable.
        _dir = new PaDirectoryView(s.Key, s.LocationId, v.Value.Item1, true);
    }

    private void WatchLocked(IPaDataLine l, PaDataScope s)
    {
        // Та же линия — без переподписки.
        if (ReferenceEquals(_watching, l)) return;
        // The old line is unsubscribed before the new one is subscribed.
        _watching?.Watch(WatchKey, new HashSet<string>(), _listener);
        _watching = l;
        l.Watch(WatchKey, Topics, _listener);
        _log("данные с АТС: подписка на «звонит у», справочник и журнал");
    }

    private void UnwatchLocked()
    {
        var p = _watching;
        if (p == null) return;
        p.Watch(WatchKey, new HashSet<string>(), _listener);
        _watching = null;
        // The watch status and ring flag are cleared together with the subscription.
        _state = _state with { Watch = null, RingWatch = false };
    }

    private void OnWatchStatus(string status)
    {
        lock (_lock)
        {
            // RingWatch is true only for the status "active". Any other status is logged.
            _state = _state with { Watch = status, RingWatch = status == "active" };
            if (status != "active")
                _log($"данные с АТС: подписка {status} — «звонит у» снова по ring@/облаку");
        }
        Changed?.Invoke();
    }

    internal void OnTopic(string topic, string epoch, string rev, JsonObject payload, bool snapshot)
    {
        var s = _scope();
        if (s == null) return;
        // Frames for a key other than the current scope are dropped.
        lock (_lock) { if (_key != s.Key) return; }
        if (!DataLive()) return;
        switch (topic)
        {
            case "ring.snapshot":
                var push = PaRing.ToPush(s.LocationId, rev, payload);
                if (push != null) RingFrame?.Invoke(push);
                break;
            case "directory.changed":
                PaDirectoryModel.Delta r;
                PaDirectoryModel.Snapshot? snap;
                lock (_lock)
                {
                    var now = _now();
                    // A full snapshot replaces the model; a delta is applied against the epoch.
                    r = snapshot ? _model.OnSnapshot(epoch, payload, now) : _model.OnDelta(epoch, payload, now);
                    snap = _model.Current;
                }
                if (r == PaDirectoryModel.Delta.Applied && snap != null) Accept(s, snap, false);
                else if (r == PaDirectoryModel.Delta.Refetch) FetchDirectoryAsync();
                break;
            case "calls.changed":
                Calllog?.OnPaChanged();
                break;
        }
    }

    // ---- сроки ----

    private void RecordLease(PaDataScope s, PaCapabilities caps)
    {
        // Both a local profile and the scope's attestation are required.
        if (_profile is not { } p || s.Profile is not { } attest) return;
        var dl = caps.Deadlines;
        var pr = PaTime.Ms(dl.GetValueOrDefault("privileged"));
        var da = PaTime.Ms(dl.GetValueOrDefault("data"));
        // The privileged and data deadlines are required, while the phone deadline may be null.
        if (pr == null || da == null) return;
        var ph = PaTime.Ms(dl.GetValueOrDefault("phone"));
        var sig = $"{s.Key}|{caps.AuthzRev}|{pr}|{da}|{ph}";
        lock (_lock)
        {
            if (sig == _leaseSig) return;
            _leaseSig = sig;
        }
        p.PaLease(attest, pr, da, ph, DateTimeOffset.FromUnixTimeMilliseconds(p.NowMs()));
    }

    private bool DataLive()
    {
        // Without a profile, data counts as always live.
        if (_profile == null) return true;
        var g = _profile.Grant();
        // A lapsed grant still counts as live when it has no data deadline.
        if (!g.Data) return g.Deadlines?.Data == null;
        return true;
    }

    public void Tick()
    {
        var s = _scope();
        if (s == null) return;
        IPaDataLine? l;
        long now;
        lock (_lock) l = _line;
        now = _now();
        // _lastHelloAt starts at zero, so the first Tick with the feature refreshes, and later
        // ones refresh hourly.
        if (l is { Capabilities: { } c } && c.Has(Feature) && now - _lastHelloAt >= HelloRefreshMs)
        {
            _lastHelloAt = now;
            l.RefreshHello();
        }
        _callers.Sweep(now);
        CheckExpiry(s, l);
        // Republished on every Tick so that AgeMs keeps advancing.
        lock (_lock) PublishLocked(l?.Capabilities ?? new PaCapabilities());
        Changed?.Invoke();
    }

    private bool CheckExpiry(PaDataScope s, IPaDataLine? l)
    {
        if (_profile == null) return false;
        var g = _profile.Grant();
        // An active grant, or one with no data deadline, clears the expired flag and the purge
        // marker.
        if (g.Data || g.Deadlines?.Data == null)
        {
            lock (_lock)
            {
                _purgedFor = null;
                if (_state.DataExpired) _state = _state with { DataExpired = false };
            }
            return false;
        }
        var now = _now();
        bool refresh, purge;
        lock (_lock)
        {
            var gap = now - _expiryHelloAt;
            // Example: a refresh at t=0; at t=5 000 the gap is under 8 000, so nothing happens; at
            // t=9 000 no refresh is due (gap < 600 000), so the purge runs once.
            refresh = l is { Capabilities: { } c } && c.Has(Feature) && _purgedFor != s.Key && gap >= ExpiryHelloGapMs;
            purge = !refresh && _purgedFor != s.Key && gap >= HelloWaitMs;
            if (refresh) _expiryHelloAt = now;
            if (purge) _purgedFor = s.Key;
            // Each call on the expired path hides the view and unsubscribes, whether or not it
            // refreshes or purges.
            UnwatchLocked();
            _dir = null;
            _state = _state with { DataExpired = true, Axis = "unavailable",
                                   DirectoryLive = false, AgeMs = null };
        }
        if (refresh) l!.RefreshHello();
        if (purge)
        {
            _log("срок данных без облака прошёл — справочник, журнал и карточки стёрты (ранее показанное не показываем)");
            Purge(s);
        }
        return true;
    }

    /// <summary>
    /// Clears memory, then the directory, own-log and callbacks entries on disk for this owner and
    /// location, then the call log and caller cards. Purged is raised before Changed.
    /// </summary>
    public void Purge(PaDataScope s)
    {
        lock (_lock)
        {
            UnwatchLocked();
            _model.Clear();
            if (_dir?.Key == s.Key) _dir = null;
        }
        if (_cache is { } cc)
        {
            cc.Forget(DiskKey(s));
            cc.Forget(PhoneCache.DirectoryKey(s.OwnerId, s.LocationId));
            cc.Forget(PhoneCache.LogKey("mine", s.OwnerId, s.LocationId));
            cc.Forget(PhoneCache.CallbacksKey(s.OwnerId, s.LocationId));
        }
        Calllog?.Purge();
        _callers.Purge(s.Key);
        Purged?.Invoke();
        Changed?.Invoke();
    }

    private void PublishLocked(PaCapabilities caps)
    {
        var d = _dir;
        bool live = d is { FromCache: false } && caps.Has(Feature) && caps.Connected;
        // Precedence is expired, then live, then any view as cache, then unavailable when the
        // feature exists, else legacy.
        var axis = _state.DataExpired ? "unavailable" : live ? "live" : d != null ? "cache" : caps.Has(Feature) ? "unavailable" : "legacy";
        _state = _state with { Key = _key, Axis = axis, DirectoryLive = live,
            AgeMs = d != null ? Math.Max(0, _now() - d.Snapshot.AtMs) : null };
    }

    /// <summary>Ключ дискового кэша справочника.</summary>
    private static string DiskKey(PaDataScope s) => $"padir:{s.Sub}:{s.OwnerId}:{s.LocationId}";

    // ---- запросы ----

    public bool Live()
    {
        IPaDataLine? l; PaCapabilities? c;
        lock (_lock) l = _line;
        c = l?.Capabilities;
        return c is { } && c.Has(Feature) && c.Connected && DataLive() && _scope() != null;
    }

    /// <summary>Одна страница журнала звонков; без сброса.</summary>
    public Task<Q> PageAsync(string? cursor, int limit)
    {
        IPaDataLine? l;
        lock (_lock) l = _line;
        if (l == null) return Task.FromResult<Q>(new Q.NotSent("not_connected"));
        // Example: a limit of 0 becomes 1, and 50 becomes 20.
        var a = new JsonObject { ["limit"] = Math.Clamp(limit, 1, PageRows) };
        if (cursor != null) a["cursor"] = cursor;
        return CallAsync(l, "calls.page", a);
    }

    /// <summary>
    /// Карточка вызывающего по ссылке на звонок. Никогда не кэшируется на диск; в памяти
    /// живёт не дольше <see cref="CallerMaxMs"/> и срока прав.
    /// </summary>
    public async Task<PaCallerCard?> CallerAsync(string callRef)
    {
        // Returns null without a reference, scope, connected line or CallerFeature.
        if (string.IsNullOrEmpty(callRef) || _scope() is not { } s) return null;
        IPaDataLine? l;
        PaCapabilities? c;
        lock (_lock) l = _line;
        c = l?.Capabilities;
        if (l == null || c == null || !c.Has(CallerFeature) || !c.Connected) return null;
        var now = _now();
        // The lookup also passes the current authorization revision and time.
        var (cached, card) = _callers.Get(s.Key, callRef, c.AuthzRev, now);
        if (cached) return card;
        // Without the privileged scope, nothing is fetched, though a cached card may still be
        // returned above.
        if (_profile is { } p && !p.Allows(PaScope.Privileged)) return null;
        // The stamp and revision are taken before the request and used to check the reply.
        long stamp = _callers.Stamp(s.Key);
        string? authz = c.AuthzRev;
        var outcome = await CallAsync(l, "caller.get", new JsonObject { ["callRef"] = callRef })
            .ConfigureAwait(false);
        // ревизия авторизации уже чужая: ответ не наш
        if (_scope()?.Key != s.Key || l.Capabilities.AuthzRev != authz) return null;
        switch (outcome)
        {
            case Q.Ok ok when PaCallerReply.Parse(ok.Data) is { } r && r.CallRef == callRef:
                if (r.Revokes) { _callers.Purge(s.Key); return null; }
                long nowOk = _now();
                // Example: with no ValidUntil at now=1 000, until is 3 601 000. A privileged
                // deadline of 500 000 lowers it to 500 000.
                long until = Math.Min(r.ValidUntilMs ?? long.MaxValue, nowOk + CallerMaxMs);
                if (_profile?.Grant().Deadlines?.Privileged is { } pd) until = Math.Min(until, pd);
                if (r.Status == "unavailable" || until <= nowOk) return null;           // ноль кэша
                var fresh = PaCallerCard.Of(r, nowOk, until);
                // A false return from Put yields null rather than an uncached card.
                return _callers.Put(s.Key, callRef, fresh, authz, until, stamp) ? fresh : null;
            case Q.Failed f when f.Code is "lease_expired" or "revoked" or "not_authorized":
                _callers.Purge(s.Key);
                return null;
            default:
                return null;
        }
    }

    /// <summary>При закрытии окна: карточки вызывающих стираются из памяти сразу.</summary>
    public void PurgeCallers() => _callers.Purge();

    internal int CachedCallers => _callers.Count;

    /// <summary>
    /// Exposes the current or last directory read so that callers can await it.
    /// </summary>
    internal Task Idle { get { lock (_lock) return _fetch ?? Task.CompletedTask; } }

    private static Task<Q> CallAsync(IPaDataLine l, string op, JsonObject a)
    {
        // Continuations run asynchronously, not inline on the thread that completes the request.
        var tcs = new TaskCompletionSource<Q>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult ignores any callback after the first. A synchronous throw becomes
        // NotSent("transport").
        try { l.Request(op, a, o => tcs.TrySetResult(o)); }
        catch (Exception e) when (e is not OutOfMemoryException)
        { tcs.TrySetResult(new Q.NotSent("transport")); }
        return tcs.Task;
    }

    /// <summary>
    /// Adapts line callbacks to the hub. The seq argument is not passed on.
    /// </summary>
    private sealed class Listener : IPaTopicListener
    {
        private readonly PaDataHub h;
        public Listener(PaDataHub hub) => h = hub;
        public void OnFrame(string topic, string epoch, string seq, string rev, JsonObject data, bool snapshot)
            => h.OnTopic(topic, epoch, rev, data, snapshot);
        public void OnWatch(string status) => h.OnWatchStatus(status);
    }
}
