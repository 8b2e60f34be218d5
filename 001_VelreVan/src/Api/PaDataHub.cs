using System.Text.Json.Nodes;
using VelreVan.Cache;
using VelreVan.Calllog;
using VelreVan.Offline;
using Garvora.Voip;

namespace VelreVan.Api;

/// <summary>PBX data over the phone line (pa-data-v1): directory, caller ID and call-log reads
/// over <see cref="PaRpcAdapter"/>.</summary>
public sealed class PaDataHub : IPaCallsPort, IPaJournalPort, IPaReadPort
{
    public const string Feature = "pa-data-v1";
    public const string CallerFeature = "pa-caller-v1";
    public const string LiveExtrasFeature = "pa-live-extras-v1";
    public const string CallerEarlyFeature = "pa-caller-early-v1";
    public const string WatchKey = "pa-data";
    public const int PageRows = 20;
    /// <summary>
    /// With 20 rows a page this caps one directory read at 600 rows.
    /// </summary>
    public const int MaxPages = 30;
    public const int MaxRestarts = 3;
    /// <summary>Re-read on open/online (the epoch covers PBX restarts).</summary>
    public const long RereadMs = 300_000;
    public const long TickMs = 60_000;
    /// <summary>Lease still current → fresh hello, so a quiet desk learns the lease ran out.</summary>
    public const long HelloRefreshMs = 3_600_000;
    /// <summary>Expiry hellos are at least this far apart.</summary>
    public const long ExpiryHelloGapMs = 600_000;
    /// <summary>How long an expired screen waits for a fresh grant after the hello before wiping.</summary>
    public const long HelloWaitMs = 8_000;
    public const long ReleaseDelayMs = 60_000;
    /// <summary>Caller-ID cache max TTL, local clock — independent of the PBX deadline: offline never outlives an hour of ours.</summary>
    public const long CallerMaxMs = 3_600_000;

    private readonly Func<PaDataScope?> _scope;
    private readonly PaLocalProfile? _profile;
    private readonly PhoneCache? _cache;
    private readonly Func<long> _now;
    private readonly Action<string> _log;
    private readonly Lock _lock = new();
    private readonly PaDirectoryModel _model = new();
    private readonly PaCallerCache _callers = new(64);
    private readonly Listener _listener;
    private IPaDataLine? _line, _watching;
    private string? _key;
    private PaDirectoryView? _dir;
    /// <summary>
    /// Same as the state reset when there is no scope.
    /// </summary>
    private PaDataState _state = new(null, "legacy", null, false, false, null, false, false);
    private Task? _fetch;
    // The last recorded lease signature and the scope already wiped on expiry — a repeated act
    // never re-records a lease or repeats a wipe.
    private string? _leaseSig, _purgedFor;
    private long _lastHelloAt;
    /// <summary>
    /// Starts far in the past so the first expiry check always sends a hello, yet stays at half of
    /// long.MinValue so that now minus it cannot overflow.
    /// </summary>
    private long _expiryHelloAt = long.MinValue / 2;
    private bool _active;
    private int _activeGen;
    private string? _authzRev;

    public PaDataHub(
        Func<PaDataScope?> scope, PaLocalProfile? profile, PhoneCache? cache,
        PbxCalllogPush? calllog = null, Func<long>? now = null, Action<string>? log = null)
    {
        _scope = scope;
        _profile = profile;
        _cache = cache;
        Calllog = calllog;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _log = log ?? (_ => { });
        _listener = new(this);
        if (calllog != null) calllog.Pa = this;
    }

    /// <summary>Phone-line push-таймлайн: инвалидация по pa-data-служебному <c>calls.changed</c>
    /// и стирание при очистке данных.</summary>
    public PbxCalllogPush? Calllog { get; }

    /// <summary>Switchboard snapshot — lives as long as the TCP, not the 60-second lease.</summary>
    public PaDirectoryView? Directory { get { lock (_lock) return _dir; } }
    public PaDataState State { get { lock (_lock) return _state; } }

    /// <summary>The Directory or State object itself changed — view refresh. Fires no matter
    /// which thread the push frame came in on (the JSON-RPC dispatcher), so the handler marshals.</summary>
    public event Action? Changed;
    /// <summary>Ring rows on the directory connection. Push only — never a reason to reopen.</summary>
    public event Action<PhonePbxRinging>? RingFrame;
    /// <summary>The data was wiped (expiry or lock) — the app clears every call view.</summary>
    public event Action? Purged;
    /// <summary>PBX call-backs changed (<c>callbacks.changed</c>) — page re-reads.</summary>
    public event Action? CallbacksChanged;

    /// <summary>One finger on every PA-line change: adopt the RpcLine, then treat the current
    /// snapshot as fresh capabilities.</summary>
    public void Attach(PaRpcAdapter pa)
    {
        pa.LineChanged += l => OnLine(new PaRpcDataLine(l));
        pa.CapabilitiesChanged += OnCapabilities;
        OnLine(new PaRpcDataLine(pa.Line));
    }

    /// <summary>Direct entry for tests (and the adapter) — adopt the line without PaRpcAdapter.</summary>
    public void OnLine(IPaDataLine line)
    {
        lock (_lock)
        {
            // Re-adopting the same line object changes nothing, so the running watch stays.
            if (ReferenceEquals(_line, line)) return;
            UnwatchLocked();
            _line = line;
        }
        OnCapabilities(line.Capabilities);
    }

    /// <summary>The directory watch lives while the search is open, released 60 s after — the
    /// session stays up regardless.</summary>
    public void SetActive(bool value)
    {
        int gen;
        lock (_lock)
        {
            // Each call takes a new generation. The delayed release below applies only if no later
            // SetActive or SetInactiveNow came in, so reopening the search within 60 s keeps the
            // watch.
            gen = ++_activeGen;
            if (value) _active = true;
        }
        if (value) Recheck();
        else Task.Delay(TimeSpan.FromMilliseconds(ReleaseDelayMs)).ContinueWith(_ =>
        {
            // _active stays true through the whole delay, and is cleared only here or in
            // SetInactiveNow.
            lock (_lock) { if (gen != _activeGen) return; _active = false; }
            Recheck();
        }, TaskScheduler.Default);
    }

    /// <summary>Watch released at once, without the 60 s delay.</summary>
    internal void SetInactiveNow()
    {
        lock (_lock) { _activeGen++; _active = false; }
        Recheck();
    }

    /// <summary>Open/online/resume refresh: skipped while the shown directory is not a cache and
    /// under five minutes old. force = explicit refresh (switchboard pull/button): always a read.</summary>
    public Task RefreshAsync(bool force = false)
    {
        PaDirectoryView? shown;
        lock (_lock) shown = _dir;
        // Skips only a live, non-cache directory at most 300,000 ms old. Example: a snapshot at
        // t=0 is not re-read at t=300,000 but is re-read at t=300,001.
        if (!force && shown is { FromCache: false } view
            && _now() - view.Snapshot.AtMs <= RereadMs)
            return Task.CompletedTask;
        return FetchDirectoryAsync();
    }

    private void Recheck()
    {
        IPaDataLine? line;
        lock (_lock) line = _line;
        OnCapabilities(line?.Capabilities ?? new());
    }

    /// <summary>Freshly computed capabilities (hub hello, KEEPALIVE, online switch, watch
    /// status) — the ONLY source of the publication. The directory watch is a symmetric
    /// reconciler: wanted → (re)subscribe, not wanted → release; a missing, foreign-epoch or
    /// cached directory triggers one read.</summary>
    public void OnCapabilities(PaCapabilities caps)
    {
        var s = _scope();
        IPaDataLine? line;
        bool fetch;
        lock (_lock)
        {
            line = _line;
            if (s == null)
            {
                UnwatchLocked();
                _model.Clear();
                _dir = null;
                _key = null;
                _state = new(null, "legacy", null, false, false, null, false, false);
            }
            else if (_key != s.Key)
            {
                // Another scope: the previous directory goes, the cache is rendered at once.
                UnwatchLocked();
                _model.Clear();
                _dir = null;
                _purgedFor = null;
                _leaseSig = null;
                _key = s.Key;
                RestoreFromCacheLocked(s);
            }
        }
        // Without a scope, lease recording and expiry are skipped; only the reset is published.
        if (s == null) { Changed?.Invoke(); return; }
        // A lease grant is recorded for the offline verdict.
        if (caps.State == PaCapabilities.Kind.Pa) RecordLease(s, caps);
        // A revoke, or an authz revision change: the caller cache content died.
        bool profileChanged = caps.Reason == "revoked";
        lock (_lock)
        {
            string? rev = caps.AuthzRev;
            // A first revision seen is not a change. Example: null to "a" keeps the caller cache,
            // while "a" to "b" purges it.
            if (rev != null && rev != _authzRev) { profileChanged |= _authzRev != null; _authzRev = rev; }
        }
        if (profileChanged) { _callers.Purge(s.Key); PaPbxReads.ForgetScope(); }
        // Expiry is decided BEFORE the watch restart below: data that ended the grant ends the
        // live directory — a re-armed watch would keep fetching after the cleanup.
        if (CheckExpiry(s, line)) { Changed?.Invoke(); return; }
        fetch = false;
        lock (_lock)
        {
            if (caps.Has(Feature) && caps.Connected && line != null)
            {
                var current = _model.Current;
                // One read when there is no model, the PBX epoch moved, nothing is shown, or only
                // a disk copy is shown.
                fetch = current is null || current.Epoch != caps.Epoch || _dir is null || _dir.FromCache;
                // The watch follows _active alone; the read above runs whether or not the search
                // is open.
                if (_active) WatchLocked(line, s);
                else UnwatchLocked();
            }
            else if (caps.Reason == "revoked")
            {
                // A revoke drops the directory; any other loss keeps it as a cache.
                UnwatchLocked();
                _model.Clear();
                _dir = null;
            }
            else
            {
                UnwatchLocked();
                var cur = _dir;
                // A lost connection or feature keeps the shown directory, re-marked as cache.
                if (cur is { FromCache: false }) _dir = cur with { FromCache = true };
            }
            PublishLocked(caps);
        }
        Changed?.Invoke();
        if (fetch) FetchDirectoryAsync();
    }

    private Task FetchDirectoryAsync()
    {
        lock (_lock)
            return _fetch?.IsCompleted == false ? _fetch : _fetch = Task.Run(ReadPagesAsync);
    }

    /// <summary>Epoch-fixed cursor pagination with a 30-page ceiling: a stale_revision restarts
    /// from page one, at most three attempts in all — never a half-filled directory.</summary>
    private async Task ReadPagesAsync()
    {
        IPaDataLine? l; string? key;
        lock (_lock) { l = _line; key = _key; }
        if (l is null || key is null) return;
        var s = _scope();
        if (s is null || s.Key != key) return;
        for (int attempt = 0; attempt < MaxRestarts; attempt++)
        {
            // The epoch is re-read on every attempt, so a restart pages against the PBX's current
            // revision. Without an epoch there is no read at all.
            var epoch = l.Capabilities.Epoch;
            if (epoch is null) return;
            lock (_lock) _model.StartPaging(epoch);
            string? cursor = null;
            bool restart = false;
            for (int page = 0; page < MaxPages && !restart; page++)
            {
                var a = new JsonObject { ["limit"] = PageRows };
                if (cursor != null) a["cursor"] = cursor;
                var outcome = await CallAsync(l, "directory.page", a).ConfigureAwait(false);
                if (outcome is PaOutcome.Ok ok)
                {
                    PaDirectoryModel.Page step;
                    lock (_lock)
                    {
                        // The line or scope changed while the page was out, so the page is dropped
                        // rather than mixed into another connection's directory.
                        if (!ReferenceEquals(_line, l) || _key != key) return;
                        step = _model.OnPage(ok.Data, _now());
                    }
                    switch (step)
                    {
                        case PaDirectoryModel.Page.Next n: cursor = n.Cursor; break;
                        case PaDirectoryModel.Page.Done d: Accept(s, d.Snapshot, fromCache: false); return;
                        case PaDirectoryModel.Page.Restart: restart = true; break;
                        default:
                            _log("справочник АТС: страница не по контракту");
                            return;
                    }
                }
                else if (outcome is PaOutcome.Failed { Code: "stale_revision" })
                    restart = true;
                else if (outcome is PaOutcome.Failed { Code: "lease_expired" or "revoked" or "not_authorized" } pf)
                {
                    _log($"справочник АТС: отказ {pf.Code} — копия не показывается");
                    DropDirectory(s);
                    return;
                }
                else return; // NotSent/transport — next connection decides; the screen stays empty, not half-filled
            }
            // Leaving the page loop without a restart means all 30 pages were used without a Done;
            // the partial read is never accepted.
            if (!restart)
            {
                _log($"справочник АТС: больше {MaxPages} страниц — дочитать не удалось");
                return;
            }
            cursor = null; // restart only from page one — the page ceiling applies to the whole flow
        }
    }

    private void Accept(PaDataScope s, PaDirectoryModel.Snapshot snap, bool fromCache)
    {
        lock (_lock)
        {
            // A snapshot finished under an older scope is dropped.
            if (_key != s.Key) return;
            _dir = new(s.Key, s.LocationId, snap, fromCache);
            PublishLocked(_line?.Capabilities ?? new());
        }
        // Only live reads are written to disk. Re-accepting a disk copy does not rewrite it.
        if (!fromCache) _cache?.Put(DiskKey(s), PaDirectoryModel.Encode(snap));
        Changed?.Invoke();
    }

    /// <summary>Directory access refused: delete the cache in memory AND on disk.</summary>
    private void DropDirectory(PaDataScope s)
    {
        lock (_lock)
        {
            _model.Clear();
            // Cleared only when the shown directory belongs to this scope.
            if (_dir?.Key == s.Key) _dir = null;
            PublishLocked(_line?.Capabilities ?? new());
        }
        _cache?.Forget(DiskKey(s));
        Changed?.Invoke();
    }

    /// <summary>Restoration on a scope change: the disk copy is shown at once as a cache, only
    /// while data is live.</summary>
    private void RestoreFromCacheLocked(PaDataScope s)
    {
        if (!DataLive()) return;
        // A snapshot that fails to decode is turned into a FormatException instead of a null
        // entry.
        var cached = _cache?.Peek(DiskKey(s), e => PaDirectoryModel.Decode(e) ?? throw new FormatException("padir"));
        if (cached is not ({ } snap, var _)) return;
        _model.Restore(snap);
        _dir = new(s.Key, s.LocationId, snap, FromCache: true);
    }

    private void WatchLocked(IPaDataLine l, PaDataScope s)
    {
        if (ReferenceEquals(_watching, l)) return;
        // A watch with an empty topic set drops the subscription. The old line is released before
        // the new one is subscribed, so at most one line carries this listener under WatchKey.
        _watching?.Watch(WatchKey, new HashSet<string>(), _listener);
        _watching = l;
        l.Watch(WatchKey, Topics, _listener);
        _log("данные с АТС: подписка на «звонит у», справочник и журнал");
    }

    private void UnwatchLocked()
    {
        var l = _watching;
        if (l is null) return;
        l.Watch(WatchKey, new HashSet<string>(), _listener);
        _watching = null;
        _state = _state.WithWatch(null);
    }

    /// <summary>PA_WATCH status at the hub: recorded in the state; anything but active is logged.</summary>
    private void OnWatchStatus(string status)
    {
        lock (_lock)
        {
            _state = _state.WithWatch(status);
            if (status != "active") _log($"данные с АТС: подписка {status} — «звонит у» снова по ring@/облаку");
        }
        Changed?.Invoke();
    }

    /// <summary>PA_FRAME inside the adapter's loop: the directory hub is self-sufficient — its
    /// own watch, its own epoch, its own revisions. Frames count only for the current scope
    /// while data is live.</summary>
    internal void OnTopic(string topic, string? epoch, string? rev, JsonObject payload, bool snapshot)
    {
        var s = _scope();
        if (s is null) return;
        // Frames arriving after a scope change are ignored until the scope is adopted.
        lock (_lock) if (_key != s.Key) return;
        if (!DataLive()) return;
        if (topic == "ring.snapshot")
        {
            IPaDataLine? l; lock (_lock) l = _line;
            if (PaRing.ToPush(s.LocationId, rev, payload,
                l?.Capabilities.Has(PaDataHub.LiveExtrasFeature) ?? false, epoch) is { } push)
                RingFrame?.Invoke(push);
        }
        else if (topic == "directory.changed")
        {
            PaDirectoryModel.Delta result;
            PaDirectoryModel.Snapshot? snap;
            lock (_lock)
            {
                var at = _now();
                // A snapshot frame replaces the model; a delta applies to it. Either one is
                // checked against the epoch.
                result = snapshot ? _model.OnSnapshot(epoch, payload, at) : _model.OnDelta(epoch, payload, at);
                snap = _model.Current;
            }
            if (result == PaDirectoryModel.Delta.Applied && snap is not null) Accept(s, snap, false);
            else if (result == PaDirectoryModel.Delta.Refetch) FetchDirectoryAsync();
        }
        else if (topic == "calls.changed")
            Calllog?.OnPaChanged();
        else if (topic == "callbacks.changed")
            CallbacksChanged?.Invoke();
    }

    /// <summary>Directory topic set: only what switchboard modules use.</summary>
    public static readonly IReadOnlySet<string> Topics = new HashSet<string>(StringComparer.Ordinal)
    {
        "ring.snapshot", "directory.changed", "calls.changed", "callbacks.changed" };

    /// <summary>One signed lease, stored for the offline verdict: the deadlines are absolute
    /// instants, and an unchanged lease is not recorded twice.</summary>
    private void RecordLease(PaDataScope s, PaCapabilities caps)
    {
        if (_profile is null || s.Profile is not { } binding) return;
        var deadlines = caps.Deadlines;
        // Both the privileged and the data deadline must parse, or nothing is recorded; the phone
        // deadline is optional.
        if (PaTime.Ms(deadlines.GetValueOrDefault("privileged")) is not { } privileged
            || PaTime.Ms(deadlines.GetValueOrDefault("data")) is not { } data) return;
        var phone = PaTime.Ms(deadlines.GetValueOrDefault("phone"));
        // Any change in scope, authz revision or any of the three deadlines makes a new signature
        // and a new record. The phone deadline may be null.
        var sig = $"{s.Key}|{caps.AuthzRev}|{privileged}|{data}|{phone}";
        lock (_lock)
        {
            if (sig == _leaseSig) return;
            _leaseSig = sig;
        }
        // The recording instant comes from the profile's clock, not from _now.
        _profile.PaLease(binding, privileged, data, phone, DateTimeOffset.FromUnixTimeMilliseconds(_profile.NowMs()));
    }

    private bool DataLive()
    {
        if (_profile is null) return true;
        var g = _profile.Grant();
        // Data counts as live while the grant holds data, or while no signed data deadline exists.
        if (g.Data) return true;
        var dl = g.Deadlines?.Data;
        // No signed data deadline: nothing has expired.
        return dl == null;
    }

    /// <summary>Hub timer: hourly PA_HELLO refresh, caller-cache sweep, expiry check and
    /// republication.</summary>
    public void Tick()
    {
        var s = _scope();
        if (s is null) return;
        IPaDataLine? l; long now;
        lock (_lock) l = _line;
        now = _now();
        // _lastHelloAt starts at zero, so with a real Unix clock the first tick on a feature line
        // sends a hello.
        if (l != null && l.Capabilities.Has(Feature) && now - _lastHelloAt >= HelloRefreshMs)
        {
            _lastHelloAt = now;
            l.RefreshHello();
        }
        _callers.Sweep(now);
        CheckExpiry(s, l);
        lock (_lock) PublishLocked(l?.Capabilities ?? new());
        Changed?.Invoke();
    }

    /// <summary>Data lease expired on the phone's clock: the directory leaves the screen and the
    /// watch is released. A fresh hello goes out at most once per ten minutes, and the caches are
    /// wiped only if no new lease arrives within 8 s of it — once per scope.</summary>
    private bool CheckExpiry(PaDataScope s, IPaDataLine? l)
    {
        if (_profile is null) return false; // отвязка/гонка — чистый телефон
        var g = _profile.Grant();
        if (g.Data || g.Deadlines?.Data is null)
        {
            lock (_lock)
            {
                _purgedFor = null;
                // A lease that is back clears the expired flag and re-arms the one-time wipe for
                // the scope.
                if (_state.DataExpired) _state = _state with { DataExpired = false };
            }
            return false;
        }
        long now = _now();
        bool hello, purge;
        lock (_lock)
        {
            long since = now - _expiryHelloAt;
            hello = l != null && l.Capabilities.Has(Feature) && _purgedFor != s.Key
                && since >= ExpiryHelloGapMs;
            // A purge runs only on a pass that sends no hello, and only once at least 8 s have
            // passed since the last expiry hello. Example: hello at t=0 and the next tick at
            // t=60,000 gives since = 60,000, which is under the 10-minute gap and over the 8 s
            // wait, so that tick wipes. Without a line carrying the feature, no hello is ever sent
            // and the first check wipes at once.
            purge = !hello && _purgedFor != s.Key && since >= HelloWaitMs;
            if (hello) _expiryHelloAt = now;
            if (purge) _purgedFor = s.Key;
            // These run on every expired check, even one that neither says hello nor wipes, so
            // nothing expired stays shown or watched while the lease is out.
            UnwatchLocked();
            _dir = null;
            _state = _state with { DataExpired = true, Axis = "unavailable", DirectoryLive = false, AgeMs = null };
        }
        // The hello is sent outside the lock, after the state has already been marked expired.
        if (hello) l!.RefreshHello();
        if (!purge) return true;
        _log("срок данных без облака прошёл — справочник, журнал и карточки стёрты (ранее показанное не показываем)");
        Purge(s);
        return true;
    }

    /// <summary>Full purge for a scope: RAM directory, disk copies, PBX call log and caller cards.</summary>
    public void Purge(PaDataScope s)
    {
        lock (_lock)
        {
            UnwatchLocked();
            _model.Clear();
            if (_dir?.Key == s.Key) _dir = null;
        }
        _cache?.Forget(DiskKey(s));
        // The directory, PBX log and call-back caches of the same owner and location also leave
        // with this purge.
        _cache?.Forget(VelreVan.Cache.PhoneCache.DirectoryKey(s.OwnerId, s.LocationId));
        _cache?.Forget(VelreVan.Cache.PhoneCache.LogKey("mine", s.OwnerId, s.LocationId)); // the PBX log cache
        _cache?.Forget(VelreVan.Cache.PhoneCache.CallbacksKey(s.OwnerId, s.LocationId));
        Calllog?.Purge(); // push focus with the PBX time-line of this lock
        _callers.Purge(s.Key); // PA identity names leave with the same purge
        PaPbxReads.ForgetScope(); // past call.is_new flags must not survive into a possibly different profile
        Purged?.Invoke();
        Changed?.Invoke();
    }

    /// <summary>Publishes the directory state: key, axis, DirectoryLive, age and live extras.</summary>
    private void PublishLocked(PaCapabilities caps)
    {
        var view = _dir;
        bool live = view is { FromCache: false } && caps.Has(Feature) && caps.Connected;
        // Precedence: expired, then live, then any shown directory as cache, then unavailable if
        // the PBX offers the feature, else legacy.
        string axis = _state.DataExpired ? "unavailable"
            : live ? "live"
            : view != null ? "cache"
            : caps.Has(Feature) ? "unavailable" : "legacy";
        _state = _state with {
            Key = _key, Axis = axis, DirectoryLive = live,
            AgeMs = view is null ? null : Math.Max(0L, _now() - view.Snapshot.AtMs),
            LiveExtras = caps.Has(LiveExtrasFeature) && caps.Connected };
    }

    private static string DiskKey(PaDataScope s) => $"padir:{s.Sub}:{s.OwnerId}:{s.LocationId}";

    // ---- IPaReadPort ---------------------------------------------------------------------------

    /// <summary>Switchboard: line/feature/data/scope — the same condition every port call checks.</summary>
    public bool Live()
    {
        IPaDataLine? line; lock (_lock) line = _line;
        var caps = line?.Capabilities;
        return caps is not null && caps.Has(Feature) && caps.Connected && DataLive() && _scope() is not null;
    }

    /// <summary>calls.page raw — one page of the PBX call log, limit clamped to
    /// <see cref="PageRows"/>.</summary>
    public Task<PaOutcome> PageAsync(string? cursor, int limit)
    {
        IPaDataLine? l; lock (_lock) l = _line;
        if (l is null) return Task.FromResult<PaOutcome>(new PaOutcome.NotSent("not_connected"));
        // Example: a limit of 0 becomes 1, and 50 becomes 20.
        var a = new JsonObject { ["limit"] = Math.Clamp(limit, 1, PageRows) };
        if (cursor != null) a["cursor"] = cursor;
        return CallAsync(l, "calls.page", a);
    }

    /// <summary>The current line's capabilities, null without a line.</summary>
    public PaCapabilities? Capabilities { get { lock (_lock) return _line?.Capabilities; } }

    /// <summary>One PBX log entry. The scope is rechecked by key after the request; a scope
    /// change drops the answer.</summary>
    public async Task<PhonePbxLogEntry?> CallGetAsync(string callRef)
    {
        if (string.IsNullOrEmpty(callRef) || !Live()) return null;
        IPaDataLine? line; lock (_lock) line = _line;
        if (line is null) return null;
        var key = _scope()?.Key;
        var outcome = await CallAsync(line, "calls.get", new JsonObject { ["callRef"] = callRef }).ConfigureAwait(false);
        // The answer is dropped when the scope key changed during the request.
        if (_scope()?.Key != key) return null;
        if (outcome is PaOutcome.Ok ok
            && ok.Data["item"] is JsonObject o
            && PaJournalReader.Row(o) is { } r) return r;
        if (outcome is not PaOutcome.Ok)
            _log("calls.get: " + (outcome is PaOutcome.Failed f ? f.Code : outcome.GetType().Name));
        return null;
    }

    /// <summary>IPaJournalPort → calls.page with a query — only a proven channel (search
    /// capability + a query the PBX fits); everything else is an honest Refused, never an empty
    /// result. The reader runs at most 8 steps per read.</summary>
    public Task<PaJournalRead> QueryAsync(PaCallsQuery query, string? cursor, string? before = null, int want = 20)
    {
        IPaDataLine? l; lock (_lock) l = _line;
        if (l is null || !Live())
            return Task.FromResult<PaJournalRead>(new PaJournalRead.Refused("not_connected"));
        if (!l.Capabilities.Has("pa-calls-search-v1") || !query.FitsPbx)
            return Task.FromResult<PaJournalRead>(new PaJournalRead.Refused("unsupported"));
        return PaJournalReader.ReadAsync(
            a => CallAsync(l, "calls.page", a),
            query, cursor, before, want, 8);
    }

    /// <summary>Feature gate for a call: live line + feature + connected + data live + scope.</summary>
    public bool Has(string feature)
    {
        IPaDataLine? line; lock (_lock) line = _line;
        var caps = line?.Capabilities;
        return caps is not null && caps.Has(feature) && caps.Connected && DataLive() && _scope() is not null;
    }

    /// <summary>One request on the adapter's line under the scope key it was ordered at.</summary>
    public async Task<PaOutcome> CallAsync(string op, JsonObject a)
    {
        IPaDataLine? l; lock (_lock) l = _line;
        var key = _scope()?.Key;
        if (l is null || key is null) return new PaOutcome.NotSent("not_connected");
        var o = await CallAsync(l, op, a).ConfigureAwait(false);
        // A scope change during the request is reported as NotSent("connection_changed"), and the
        // reply is discarded.
        return _scope()?.Key == key ? o : new PaOutcome.NotSent("connection_changed");
    }

    public Task<PaCallerCard?> CallerAsync(string callRef)
        => string.IsNullOrEmpty(callRef)
            ? Task.FromResult<PaCallerCard?>(null)
            : LookupAsync(callRef, new JsonObject { ["callRef"] = callRef }, CallerFeature);

    /// <summary>Caller identity for an INVITE that has no <c>callRef</c> yet
    /// (<c>pa-caller-early-v1</c>), keyed by the SIP Call-ID.</summary>
    public Task<PaCallerCard?> CallerEarlyAsync(string sipCallId)
        => string.IsNullOrWhiteSpace(sipCallId) || sipCallId.Length > 256
            ? Task.FromResult<PaCallerCard?>(null)
            : LookupAsync(PaCallerReply.EarlyRef(sipCallId), new JsonObject { ["sipCallId"] = sipCallId },
                CallerEarlyFeature);

    /// <summary>caller.get by scope: the RAM cache is keyed by scope + authz revision + clock;
    /// failures are never cached.</summary>
    private async Task<PaCallerCard?> LookupAsync(string key, JsonObject args, string feature)
    {
        var s = _scope();
        if (s is null) return null;
        IPaDataLine? l; lock (_lock) l = _line;
        var caps = l?.Capabilities;
        // Only the line, the feature and the connection gate this path. The privileged grant is
        // checked below, after a cache hit has had its chance.
        if (l is null || caps is null || !caps.Has(feature) || !caps.Connected) return null;
        var (hit, card) = _callers.Get(s.Key, key, caps.AuthzRev, _now());
        if (hit) return card;
        // Outer belt: no fresh privileged grant — no read, cache neither.
        var profile = _profile;
        // Without a profile, no privileged check applies.
        if (profile != null && !profile.Allows(PaScope.Privileged)) return null;
        // The stamp is taken before the request and handed to Put. A card that Put refuses is not
        // returned.
        long stamp = _callers.Stamp(s.Key);
        string authz = caps.AuthzRev;
        var outcome = await CallAsync(l, "caller.get", args).ConfigureAwait(false);
        // Revoke/rebind changed the scope or authz revision while the request was out: no name
        // reaches the caller.
        if (_scope()?.Key != s.Key || l.Capabilities.AuthzRev != authz) return null;
        switch (outcome)
        {
            case PaOutcome.Ok ok:
                var reply = PaCallerReply.Parse(ok.Data);
                if (reply is null || reply.CallRef != key) return null; // foreign id is not our overlay
                if (reply.Revokes) { _callers.Purge(s.Key); return null; } // expired/closed — DELETE
                long t = _now(); // the clock of THE SAME reading
                // Также поверх кадрового потолка — не зависящего от PBX часа.
                long until = Math.Min(Math.Min(reply.ValidUntilMs ?? long.MaxValue, t + CallerMaxMs),
                    _profile?.Grant().Deadlines?.Privileged ?? long.MaxValue);
                // An unavailable status, or a limit already reached, is returned as null and not
                // cached.
                if (reply.Status == "unavailable" || until <= t) return null;
                var fresh = PaCallerCard.Of(reply, t, until);
                // A card is returned only if the cache accepted it under the stamp taken before
                // the request.
                return _callers.Put(s.Key, key, fresh, authz, until, stamp) ? fresh : null;
            case PaOutcome.Failed { Code: "lease_expired" or "revoked" or "not_authorized" }:
                _callers.Purge(s.Key); // identity names leave with the rights
                return null;
            default:
                return null; // per-command transport errors never poison the lock profile
        }
    }

    /// <summary>A cache-only look-up: a card already in RAM for this scope and authz revision,
    /// never a request.</summary>
    public PaCallerCard? PeekCaller(string key)
    {
        var s = _scope();
        if (s is null) return null;
        IPaDataLine? l; lock (_lock) l = _line;
        var (hit, card) = _callers.Get(s.Key, key, l?.Capabilities.AuthzRev, _now());
        return hit ? card : null;
    }

    /// <summary>Drops every cached caller card.</summary>
    public void PurgeCallers() => _callers.Purge();

    /// <summary>Number of cached caller cards.</summary>
    internal int CachedCallers => _callers.Count;

    /// <summary>Tests: drains an in-flight fetch without polling — never a delay.</summary>
    internal Task Idle { get { lock (_lock) return _fetch ?? Task.CompletedTask; } }

    /// <summary>One JSON-RPC request on a line as a task; a throwing send is a transport NotSent.</summary>
    private static Task<PaOutcome> CallAsync(IPaDataLine l, string op, JsonObject a)
    {
        // Continuations run asynchronously, so an awaiting caller never runs inline on the line's
        // reply callback.
        var tcs = new TaskCompletionSource<PaOutcome>(TaskCreationOptions.RunContinuationsAsynchronously);
        // TrySetResult keeps a second reply, or a throw after the reply, from failing.
        try { l.Request(op, a, o => tcs.TrySetResult(o)); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        { tcs.TrySetResult(new PaOutcome.NotSent("transport")); }
        return tcs.Task;
    }

    /// <summary>Topic listener on the watched line: frames and PA_WATCH status.</summary>
    private sealed class Listener(PaDataHub hub) : IPaTopicListener
    {
        public void OnFrame(string topic, string? epoch, string? seq, string? rev, JsonObject data, bool snapshot)
            => hub.OnTopic(topic, epoch, rev, data, snapshot);
        public void OnWatch(string status) => hub.OnWatchStatus(status);
    }
}
