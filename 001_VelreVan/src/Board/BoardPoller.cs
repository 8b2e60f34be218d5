/*
 * Keeps a board view current by polling a cloud source on a timed loop and merging frames pushed
 * by an optional local device source, preferring live local data. Bind, Hold and Retry call
 * Restart, which starts the loop only while there is at least one holder and both ids are set.
 * Each Stop or Restart bumps a generation counter so that callbacks from an earlier local session
 * are dropped. Shared state sits behind _gate and feeds a BoardReducer, whose epoch lets replies
 * from an older binding be discarded; Changed is raised outside the lock.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using VelreVan.Api;

namespace VelreVan.Board;

public sealed class BoardPoller {
    /// <summary>
    /// Interval between loop ticks; the other intervals are only checked once per tick.
    /// </summary>
    public const long StateEveryMs = 4000;
    public const long TodayEveryMs = 15000;
    /// <summary>
    /// Watch calls are made only while local data is not live.
    /// </summary>
    public const long WatchEveryMs = 20000;
    /// <summary>
    /// While local data is live, full cloud state is read only this often, instead of on every
    /// tick.
    /// </summary>
    public const long LocalCloudEveryMs = 60000;
    /// <summary>
    /// A cloud today read this recent outranks a local today frame whose coverage is incomplete.
    /// </summary>
    public const long CloudTodayFreshMs = 45000;

    readonly IBoardSource _source;
    readonly PaBoardSource? _local;
    readonly Func<long> _now;
    readonly Func<long, CancellationToken, Task> _delay;
    /// <summary>
    /// Runs the local sink callbacks; the default runs them inline on the caller's thread.
    /// </summary>
    readonly Action<Action> _post;
    readonly Lock _gate = new();
    readonly BoardReducer _reducer;

    CancellationTokenSource? _cts;
    int _holders;
    string? _ownerId;
    string? _locationId;
    /// <summary>
    /// Generation of the current local session; each LocalSink keeps the value it was created with,
    /// so callbacks from a stopped session fail the comparison.
    /// </summary>
    int _localGen;
    PaBoardLocalState _localState;
    BoardSnapshot? _localSnap;
    PaBoardSnapshotFrame? _localFrame;
    long _localProduced;
    long? _localSnapAt;
    PaBoardTodayFrame? _localToday;
    long? _cloudTodayAt;
    /// <summary>
    /// Server clock minus local clock, taken from the last cloud today reply and added to local
    /// snapshot times.
    /// </summary>
    long? _cloudSkew;
    string? _todaySource;
    bool _cloudUp;

    public BoardPoller(IBoardSource source, Func<long>? now = null,
                       Func<long, CancellationToken, Task>? delay = null,
                       PaBoardSource? local = null, Action<Action>? post = null) {
        _source = source;
        _local = local;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _delay = delay ?? ((ms, ct) => Task.Delay(TimeSpan.FromMilliseconds(ms), ct));
        _post = post ?? (a => a());
        _reducer = new BoardReducer(60000);
        _localState = new PaBoardLocalState(false, false, null);
        Loop = Task.CompletedTask;
    }

    public event Action? Changed;

    public Task Loop { get; private set; }

    public string? OwnerId => _ownerId;
    public string? LocationId => _locationId;

    public BoardView View {
        get {
            lock (_gate) { return _reducer.View(_now()); }
        }
    }

    public PaBoardLocal Local {
        get {
            lock (_gate) {
                long at = _now();
                bool live = LocalLive(at);
                bool cont = _localFrame != null && live;
                // The source is "pbx" when a live local frame exists, "cloud" when the reducer
                // holds any snapshot, and otherwise null.
                string? src = cont ? "pbx" : _reducer.View(at).Snapshot != null ? "cloud" : null;
                return new(_localState.Equipped, live, src,
                    _localFrame?.Complete ?? true,
                    _localFrame?.Omitted,
                    _todaySource,
                    _todaySource == "pbx" ? _localToday?.Coverage : null,
                    MinOf(_localFrame?.ValidUntilMs, _localToday?.ValidUntilMs),
                    _localState.Reason);
            }
        }
    }

    const long LocalStaleMs = 60000;

    /// <summary>
    /// Earliest of two optional times: (5, 3) gives 3, (5, null) gives 5, and two nulls give null.
    /// </summary>
    static long? MinOf(long? a, long? b) => a is { } x && b is { } y ? Math.Min(x, y) : a ?? b;

    public void Bind(string? ownerId, string? locationId) {
        // Rebinding the same pair does nothing, so the loop is not restarted.
        if (ownerId == _ownerId && locationId == _locationId) return;
        _ownerId = ownerId;
        _locationId = locationId;
        lock (_gate) {
            // The reducer is scoped to the location only when an owner is bound.
            _reducer.Reset(ownerId is null ? null : locationId);
            ForgetLocal();
            _cloudSkew = null;
        }
        Restart();
        Changed?.Invoke();
    }

    /// <summary>
    /// The first holder starts the loop. Each returned Release undoes its hold at most once.
    /// </summary>
    public IDisposable Hold() {
        _holders++;
        lock (_gate) _reducer.SetHeld(true);
        if (_holders == 1) Restart();
        return new Release(this);
    }

    public void Retry() {
        lock (_gate) _reducer.ClearDenied();
        Restart();
        Changed?.Invoke();
    }

    void Unhold() {
        // Only the last release stops the loop; the clamp keeps the count from going negative.
        if (--_holders > 0) return;
        _holders = 0;
        lock (_gate) _reducer.SetHeld(false);
        Stop();
        Changed?.Invoke();
    }

    #region Loop

    void Stop() {
        _cts?.Cancel();
        _cts = null;
        // The generation bump makes callbacks still queued from the old local session stale.
        lock (_gate) _localGen++;
        _local?.Stop();
    }

    void Restart() {
        Stop();
        if (_holders == 0 || _ownerId == null || _locationId == null) return;
        var cts = new CancellationTokenSource();
        _cts = cts;
        long epoch; int gen;
        // Epoch and generation are captured together, so this run and its sink belong to the same
        // binding.
        lock (_gate) { epoch = _reducer.Epoch; gen = ++_localGen; }
        _local?.Start(new LocalSink(this, gen));
        Loop = RunAsync(_ownerId, _locationId, epoch, cts.Token);
    }

    bool Denied { get { lock (_gate) return _reducer.Denied; } }

    async Task RunAsync(string ownerId, string locationId, long epoch, CancellationToken ct) {
        try {
            // All timers start at zero, so the first tick performs every read.
            long nextWatch = 0, nextToday = 0, nextFull = 0;
            while (!ct.IsCancellationRequested && !Denied) {
                long now = _now(); bool localLive, localDone;
                lock (_gate) {
                    localLive = LocalLive(now);
                    localDone = localLive && _localToday?.Coverage?.Complete == true;
                }

                if (!localLive && now >= nextWatch) {
                    nextWatch = now + WatchEveryMs;
                    try { await _source.WatchAsync(ownerId, locationId, ct); } catch (PhoneApiException) {}
                }

                // Without live local data the state is read on every tick. With it, a read happens
                // once per 60 s and refreshes the cloud link.
                if (!localLive || now >= nextFull) {
                    nextFull = _now() + LocalCloudEveryMs;
                    if (!await ReadAsync(epoch,
                            () => _source.StateAsync(ownerId, locationId, ct),
                            (st, n) => ApplyCloudState(epoch, st, n), ct)) break;
                }

                // Cloud today is skipped once local today coverage is complete.
                if (_now() >= nextToday && !localDone) {
                    nextToday = _now() + TodayEveryMs;
                    if (!await ReadAsync(epoch,
                            () => _source.TodayAsync(ownerId, locationId, ct),
                            (t, n) => ApplyCloudToday(epoch, t, n), ct)) break;
                }

                await _delay(StateEveryMs, ct);
            }
        } catch (OperationCanceledException) {}
    }

    /// <summary>
    /// Returns false to end the loop when the read was cancelled, belongs to an old epoch, or the
    /// device was denied. The return value of apply is ignored.
    /// </summary>
    async Task<bool> ReadAsync<T>(long epoch, Func<Task<T>> read, Func<T, long, bool> apply,
                                  CancellationToken ct) {
        try {
            var v = await read();
            lock (_gate) {
                if (ct.IsCancellationRequested || epoch != _reducer.Epoch) return false;
                apply(v, _now());
                _cloudUp = true;
                _reducer.Link(true);
            }
            Changed?.Invoke();
            return true;
        } catch (PhoneApiException e) when (!ct.IsCancellationRequested) {
            lock (_gate) {
                if (epoch != _reducer.Epoch) return false;
                // 404 gives "not_found". A 403 with an empty code gives "http_403".
                if (e.Status is 401 or 403 or 404) {
                    _reducer.Deny(e.Status == 404 ? "not_found" : e.Code.Length > 0 ? e.Code : "http_" + e.Status);
                    ForgetLocal(); // a refused device disables both paths
                } else {
                    // Other failures keep the loop running; the link stays up only if local data
                    // is live.
                    _reducer.Failed(epoch, e.Offline ? "network" : e.Code);
                    _cloudUp = false;
                    _reducer.Link(LocalLive(_now()));
                }
            }
            Changed?.Invoke();
            return !Denied;
        }
    }

    #endregion

    #region Source composition

    // Cloud state never overwrites a live local frame or its timestamp.
    bool ApplyCloudState(long epoch, BoardState st, long at) {
        // The cloud body is kept, but its snapshot and timestamp are swapped for the local ones.
        if (LocalLive(at) && _localSnap is { } snap)
            st = st with { Snapshot = snap, ProducedAtMs = _localProduced };
        return _reducer.ApplyState(epoch, st, at);
    }

    // Caller holds the gate (inside ReadAsync).
    // Records cloud cadence for local rate-limiting, then yields to a live local frame.
    bool ApplyCloudToday(long epoch, BoardToday t, long at) {
        // For example, a server time of 10500 read at local 10000 gives a skew of 500.
        if (t.ServerNowMs is { } sn) _cloudSkew = sn - at;
        _cloudTodayAt = at;
        // The cadence is still recorded even when the local frame wins.
        if (LocalLive(at) && _localToday?.Coverage?.Complete == true) return false;
        if (!_reducer.ApplyToday(epoch, t, t.ServerNowMs, at)) return false;
        _todaySource = "cloud";
        return true;
    }

    /// <summary>
    /// Live requires an equipped device and a snapshot no older than 60 s. A snapshot at 10000 is
    /// still live at 70000 and stale at 70001.
    /// </summary>
    bool LocalLive(long at) => _localState.Equipped && _localSnapAt is { } a && at - a <= LocalStaleMs;

    /// <summary>
    /// Device state and clock skew are kept; only the received frames and their times are cleared.
    /// </summary>
    void ForgetLocal() {
        _localSnap = null; _localFrame = null; _localProduced = 0; _localSnapAt = null;
        _localToday = null; _cloudTodayAt = null; _todaySource = null;
    }

    void SetLink() => _reducer.Link(_cloudUp || LocalLive(_now()));

    void LocalSnapshot(int gen, PaBoardSnapshotFrame f) {
        lock (_gate) {
            if (gen != _localGen || _reducer.Denied) return;
            long at = _now();
            // Produced times follow the server clock but must strictly increase. At 2000 with skew
            // 300 and a previous value of 2500, the result is max(2300, 2501) = 2501.
            long produced = Math.Max(at + _cloudSkew.GetValueOrDefault(), _localProduced + 1);
            if (!_reducer.ApplySnapshot(f.Snapshot, produced, at)) return;
            _localSnap = f.Snapshot; _localFrame = f; _localProduced = produced; _localSnapAt = at;
            SetLink();
        }
        Changed?.Invoke();
    }

    void LocalToday(int gen, PaBoardTodayFrame f) {
        lock (_gate) {
            if (gen != _localGen || _reducer.Denied) return;
            long at = _now();
            _localToday = f;
            // The frame is stored even when it yields to a fresh cloud read, so Local still
            // reports it.
            if (f.Coverage?.Complete != true && _cloudTodayAt is { } c && at - c <= CloudTodayFreshMs) return;
            if (!_reducer.ApplyTodayFrame(f.Today)) return;
            _todaySource = "pbx";
        }
        Changed?.Invoke();
    }

    void LocalState(int gen, PaBoardLocalState s) {
        lock (_gate) {
            // Device state is accepted even while denied, so Local can report why.
            if (gen != _localGen) return;
            _localState = s; SetLink();
        }
        Changed?.Invoke();
    }

    // Revocation: drop the device path and let the cloud loop speak.
    // Restart must run outside the gate (it cancels + starts the cloud loop).
    void LocalRevoked(int gen, string reason) {
        lock (_gate) {
            if (gen != _localGen) return;
            ForgetLocal();
            // When denied, the reducer and loop stay as they are. Otherwise Reset starts a new
            // epoch, so cloud replies already in flight are discarded.
            if (_reducer.Denied) return;
            _reducer.Reset(_locationId);
        }
        Restart();
        Changed?.Invoke();
    }

    #endregion

    /// <summary>
    /// Makes dispose idempotent, so a double dispose cannot release someone else's hold.
    /// </summary>
    sealed class Release : IDisposable {
        readonly BoardPoller _poller;
        bool _done;

        public Release(BoardPoller p) { _poller = p; }

        public void Dispose() {
            if (_done) return;
            _done = true;
            _poller.Unhold();
        }
    }

    /// <summary>
    /// Tags every callback with its session generation and routes it through _post before it
    /// reaches the poller.
    /// </summary>
    sealed class LocalSink : IPaBoardSink {
        readonly BoardPoller _poller;
        readonly int _gen;

        public LocalSink(BoardPoller p, int gen) { _poller = p; _gen = gen; }

        public void OnSnapshot(PaBoardSnapshotFrame f) => _poller._post(() => _poller.LocalSnapshot(_gen, f));
        public void OnToday(PaBoardTodayFrame f) => _poller._post(() => _poller.LocalToday(_gen, f));
        public void OnLocalState(PaBoardLocalState s) => _poller._post(() => _poller.LocalState(_gen, s));
        public void OnLocalRevoked(string reason) => _poller._post(() => _poller.LocalRevoked(_gen, reason));
    }
}
