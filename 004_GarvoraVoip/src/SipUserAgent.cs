/*
 * Keeps one signaling connection to the PBX for a SIP user agent and decides when to open, switch,
 * probe, drop and reopen it. Work from the public entry points, timers and finished transport
 * tasks goes through Post, Later or Then, so it runs on the agent's serial queue. Every connect
 * attempt gets a fresh generation number, and open results or timers that carry an older number
 * are discarded. Callers that need a connection queue a callback through WithConn, and
 * StartConnect or a failure drains that queue. Failures first ask the signaling route whether to
 * switch paths; otherwise they fall back to immediate or backed-off reconnection, which
 * re-registers or recovers live calls.
 */
using System.Linq;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

namespace Garvora.Voip;

/// <summary>
/// The SIP User Agent: one SIP AOR, many calls, outbound registration at <c>Domain</c>
/// over one persistent connection, with relay fallback and reconnection.
/// </summary>
public sealed partial class SipUserAgent : IDisposable
{
    // --------------------------------------------------------------------------------------------
    // Public surface
    // --------------------------------------------------------------------------------------------

    /// <summary>The <c>Allow</c> header value.</summary>
    public const string Allow = "INVITE, ACK, BYE, CANCEL, OPTIONS, REFER, NOTIFY, UPDATE, INFO, MESSAGE";

    private readonly IMediaFactory _mediaFactory;
    private readonly Action<string> _log;
    private readonly ISipConnector _connector;
    private readonly Timing _t;
    private readonly Func<DateTimeOffset> _now;
    private readonly SerialQueue _q;

    private Action<SipUaEvent>? _listener;
    private readonly Lock _listenerLock = new();
    private volatile bool _isShutdown;

    private SipUaAccount? _account;
    private ISipConnection? _conn;
    /// <summary>
    /// Bumped by every connect attempt and by DropConnection, so an open, budget timer or sink from
    /// an older attempt can tell it is stale by comparing its captured value.
    /// </summary>
    private int _connGen;            // token of the CURRENT connection
    /// <summary>
    /// True while an open is in flight, or while SwitchNow waits for a prepared connection, so
    /// WithConn does not start a second connect.
    /// </summary>
    private bool _connecting;
    private const string NoTransport = "No transport";
    private string _noTransportReason = NoTransport;
    /// <summary>
    /// Callbacks waiting for a connection; FlushWaiting calls each with the live connection or with
    /// null on failure.
    /// </summary>
    private readonly List<Action<ISipConnection?>> _waitingForConn = new();
    /// <summary>
    /// Messages that arrive before Connected runs; they are replayed only after the waiting
    /// callbacks have been flushed.
    /// </summary>
    private readonly List<SipMessage> _earlyInbound = new();
    private int _reconnectAttempt;
    private Cancelable? _reconnectTask;
    private Cancelable? _keepaliveTimer;
    private long _lastRxAt;          // ms
    private long _connUpAt;          // ms; when the current connection came up
    /// <summary>
    /// Holds the NowMs value at which the in-flight OPTIONS probe was sent, so a later probe's
    /// timeout cannot clear an earlier one.
    /// </summary>
    private long _probeAt;           // ms; 0 = no probe in flight
    private bool _recoverPending;
    private bool _recoverIceRestart;
    private int _networkGeneration;
    private readonly string _regCallId = Digest.Token(12);
    private readonly string _regFromTag = Digest.Token(6);
    private int _genCounter;

    /// <summary>
    /// Keyed by Via branch; DropConnection fails each unfinished entry with a 503 unless it rides
    /// on the connection held in _leavingPbx.
    /// </summary>
    private readonly Dictionary<string, ClientTx> _clientTx = new(); // branch → tx
    private readonly IRelayConnector? _relay;
    private readonly Func<int, int>? _routeJitter;
    private SignalingRoute? _route;
    private SignalingRouteMemory? _routeMemory;
    private string? _networkKey;
    private Cancelable? _budgetTask;
    private SipUserAgent.Prepared? _prepared;
    private bool _adoptPreparedOnReady;
    private Cancelable? _pushPrepareTask;
    private long _pushWakeAtMs;
    private SipUserAgent.Retiring? _retiring;
    private (ISipConnection Conn, int Gen)? _leavingPbx;
    private SipUserAgent.ProbeRun? _probeRun;
    private Cancelable? _routeTask;
    private long _lastCallEndedAt;
    private SignalingPath? _signalingPath;
    private SignalingPath _connPath = SignalingPath.DirectTcp;
    private SignalingPath _connActual = SignalingPath.DirectTcp;
    private readonly Lock _pathLock = new();
    private bool _networkAvailable = true;
    private SignalingRouteMemory? _lastMemory;

    private readonly Dictionary<string, CallLeg> _calls = new(); // Call-ID → leg
    private readonly List<string> _callOrder = new();            // creation order
    private int _regCseq;
    private Cancelable? _regTask;
    private bool _regWanted;
    private int _regGen;
    private long _credentialsSetAt;
    private SipUaEvent? _lastRegEvent;
    private volatile SipUaRegistrationState _regState;

    internal const string PbxCallIdHeader = "X-Garvora-Call-Id";

    /// <summary>
    /// Seam (tests only): whether <paramref name="ip"/> is the address of a live local interface
    /// at the moment it is asked.
    /// </summary>
    public Func<System.Net.IPAddress, bool> HasLocalAddress { get; set; } = HostHasAddress;

    private readonly Queue<OutMessage> _outMessages = new();
    private bool _outMessageBusy;
    public const int MessageQueueMax = 32;

    public const string PhoneUser = "svc";
    public const string PhoneContentType = "text/plain; charset=utf-8";
    public const string PhoneMediaType = "text/plain";
    public const string PhoneHeader = "X-Garvora-Phone";
    public const int PhoneRequestMax = 768;
    public const int PhoneFrameMax = 8192;
    public const string CalllogContentType = "application/x-garvora-calllog+json";
    public const string CalllogUser = "calllog";
    public const string RingContentType = "application/x-garvora-ring+json";
    public const string RingUser = "ring";
    public const int MessageBodyMax = 65536;

    public const int LineExpiresSec = 600;

    public SipUaRegistrationState RegistrationState => _regState;

    // MWI (RFC 3842): one SUBSCRIBE event:message-summary per additional line.
    public const string MwiEvent = "message-summary";
    private readonly Dictionary<string, LineSub> _lineSubs = new(StringComparer.Ordinal);

    private ISipConnection? _regConn;

    /// <param name="mediaFactory">The per-call media seam.</param>
    /// <param name="log">Diagnostic sink.</param>
    /// <param name="connector">Transport seam; <c>null</c> &rarr; <see cref="SocketSipConnector"/>.</param>
    /// <param name="timing">Test-injectability only; the defaults ship.</param>
    /// <param name="now">UTC clock seam (tests only).</param>
    /// <param name="relay">Relay connector for the fallback signaling path.</param>
    /// <param name="routeJitter">Route timer jitter seam.</param>
    public SipUserAgent(IMediaFactory mediaFactory, Action<string>? log = null, ISipConnector? connector = null,
        Timing? timing = null, Func<DateTimeOffset>? now = null, IRelayConnector? relay = null,
        Func<int, int>? routeJitter = null)
    {
        _relay = relay;
        _routeJitter = routeJitter;
        _mediaFactory = mediaFactory;
        // Missing seams get working defaults: a no-op log, a socket connector with a 10000 ms
        // argument, default timing and the UTC clock.
        _log = log ?? (_ => { });
        _connector = connector ?? new SocketSipConnector(10000);
        _t = timing ?? new Timing();
        _now = now ?? (() => DateTimeOffset.UtcNow);
        _q = new SerialQueue("garvora.sip-ua", e => _log($"ошибка очереди UA: {e}"));
    }

    public void SetListener(Action<SipUaEvent> l)
    {
        lock (_listenerLock) _listener = l;
    }

    private void Emit(SipUaEvent e)
    {
        Action<SipUaEvent>? listener;
        // The listener is read under the lock but invoked outside it, so a listener that calls
        // SetListener cannot deadlock.
        lock (_listenerLock) listener = _listener;
        listener?.Invoke(e);
    }

    /// <summary>
    /// Actions queued before shutdown but run after it are skipped.
    /// </summary>
    private void Post(Action a) => _q.Post(() => { if (!_isShutdown) a(); });

    private Cancelable? Later(int ms, Action a) =>
        _isShutdown ? null : _q.Later(ms, () => { if (!_isShutdown) a(); });

    /// <summary>
    /// Runs the continuation on the serial queue; on failure or cancellation the callback gets
    /// default(T) and the unwrapped exception, on success a null exception.
    /// </summary>
    private void Then<T>(Task<T> task, Action<T, Exception?> k) =>
        task.ContinueWith(t => Post(() =>
            k(t.IsCompletedSuccessfully ? t.Result : default!, t.IsCompletedSuccessfully ? null : Unwrap(t.Exception))),
            TaskScheduler.Default);

    private void Then(Task task, Action<Exception?> k) =>
        task.ContinueWith(t => Post(() =>
            k(t.IsCompletedSuccessfully ? null : Unwrap(t.Exception))),
            TaskScheduler.Default);

    private static Exception Unwrap(AggregateException? e)
    {
        // A single inner exception is passed on as is; several stay wrapped, and a null aggregate
        // (a cancelled task) becomes a TaskCanceledException.
        if (e?.InnerExceptions.Count == 1) return e.InnerExceptions[0];
        return e ?? (Exception)new TaskCanceledException();
    }

    /// <summary>
    /// Monotonic milliseconds, so wall-clock changes do not bend keepalive, probe or backoff
    /// intervals.
    /// </summary>
    private static long NowMs() => Environment.TickCount64;

    private bool HasLiveCalls => _calls.Values.Any(c => LiveStates.Contains(c.State));

    private List<CallLeg> OrderedCalls =>
        _callOrder.Select(id => _calls.GetValueOrDefault(id)).OfType<CallLeg>().ToList();

    private void WithConn(Action<ISipConnection?> block)
    {
        if (_conn is { } c)
        {
            // With a live connection the block runs at once, on the caller's turn of the queue.
            block(c);
            return;
        }
        _waitingForConn.Add(block);
        // Starts a connect only if none is running, so many waiters share one attempt.
        if (!_connecting) StartConnect();
    }

    private int NewGen() => ++_genCounter;

    private SignalingPath PathFor(SipUaAccount acc) => _route?.Active ?? PrimaryPath(acc);

    internal static SignalingPath PrimaryPath(SipUaAccount acc) =>
        acc.Transport == SipTransportKind.Tls ? SignalingPath.DirectTls : SignalingPath.DirectTcp;

    private void StartConnect()
    {
        var acc = _account;
        if (acc is null)
        {
            // Without an account nothing can connect, so every waiter is told at once with null.
            FlushWaiting(null);
            return;
        }
        _connecting = true;
        _connGen = NewGen();
        var gen = _connGen;
        var path = PathFor(acc);
        // The sink is bound to this generation, so events from a superseded connection can be
        // recognized.
        var sink = MakeSink(gen);
        _budgetTask?.Cancel();
        _budgetTask = null;

        // When the active route is a fallback path with a policy spec and a relay connector, the
        // relay is opened instead of the account's host and port.
        if (SignalingPaths.IsFallback(path) && _route?.Policy.Fallback is { } spec && _relay is { } relay)
        {
            _log("сигнализация: подключение через релей (" + spec.Cloud + ")");
            Open(() => relay.Open(spec, sink, _log));
            return;
        }

        // A connect budget is armed only when the route has a fallback path available right now,
        // so a slow direct connect can give way to it.
        if (_route is { } route && route.FallbackPathAt(WallMs()).HasValue)
        {
            var timers = route.Policy.Timers;
            var budget = timers.ConnectBudgetMs;
            // Shortly after a push wake the budget shrinks to leave time for registration: with a
            // budget of 8000, deadline 10000 and register target 4000, it becomes min(8000,
            // max(1000, 6000)) = 6000 ms, and it is never cut below 1000 ms.
            if (_pushWakeAtMs > 0 && NowMs() - _pushWakeAtMs < timers.PushWakeDeadlineMs)
                budget = Math.Min(budget, Math.Max(1000, timers.PushWakeDeadlineMs - timers.RegisterTargetMs));
            _budgetTask = Later(budget, () =>
            {
                // Ignored if a newer attempt started, the attempt already finished, or a
                // connection is up.
                if (gen != _connGen || !_connecting || _conn != null) return;
                _budgetTask = null;
                // Bumping the generation makes the still-running open close its socket when it
                // finally returns.
                _connGen = NewGen();
                // After a push wake with a prepared fallback and a live push deadline, the agent
                // switches straight to the fallback instead of counting the budget as a connect
                // failure.
                if (_prepared is not null && _pushWakeAtMs > 0
                    && _route is { } current && current.PushDeadline(WallMs()).HasValue)
                {
                    _connecting = false;
                    _log($"сигнализация: пробуждение — прямой путь не успел за {budget} мс, берём резерв");
                    SwitchNow(FallbackPathOrRelay, "push_deadline");
                    return;
                }
                ConnectFailed(new SipTransportException($"прямой путь: бюджет {budget} мс исчерпан",
                    SipTransportErrorKind.Timeout, null), path);
            });
        }

        Open(() => acc.Transport == SipTransportKind.Udp ? _connector.OpenUdp(acc.Host, acc.Port, sink, _log)
            : _connector.Open(acc.Host, acc.Port, acc.Transport == SipTransportKind.Tls, acc.TlsPinSha256, sink, _log));

        // The open can block, so it runs on the thread pool, and its result is posted back to the
        // queue to be checked against the generation.
        void Open(Func<ISipConnection> open) => ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var c = open();
                Post(() =>
                {
                    // A connection that finishes after being superseded is closed and never
                    // adopted.
                    if (gen != _connGen)
                    {
                        c.Close();
                        return;
                    }
                    Connected(c, path);
                });
            }
            catch (Exception e)
            {
                Post(() =>
                {
                    // Failures from superseded attempts are dropped silently.
                    if (gen == _connGen) ConnectFailed(e, path);
                });
            }
        });
    }

    /// <summary>
    /// Uses the policy's fallback path, or relay over WSS when no policy path is set.
    /// </summary>
    private SignalingPath FallbackPathOrRelay => _route?.Policy.FallbackPath ?? SignalingPath.RelayWss;

    /// <summary>
    /// A connection can report the path it really took, which may differ from the one requested.
    /// </summary>
    private static SignalingPath ActualPath(ISipConnection c, SignalingPath path) =>
        c is ISignalingPathInfo info ? info.Path : path;

    private void Connected(ISipConnection c, SignalingPath path)
    {
        _budgetTask?.Cancel();
        _budgetTask = null;
        _connecting = false;
        _conn = c;
        _connPath = path;
        _connActual = ActualPath(c, path);
        _route?.Connected(path);
        _noTransportReason = NoTransport;
        // The new connection counts as fresh traffic, so keepalive starts a full interval from
        // now.
        _lastRxAt = NowMs();
        _probeAt = 0;
        _connUpAt = _lastRxAt;
        // A prepared side connection from another generation is redundant once this one is up, so
        // it is closed.
        if (_prepared is { } prepared && prepared.Gen != _connGen)
        {
            _prepared = null;
            _adoptPreparedOnReady = false;
            prepared.Conn?.Close();
        }
        _pushPrepareTask?.Cancel();
        _pushPrepareTask = null;
        if (_account is { } acc) StartKeepalive(acc, c);
        var early = _earlyInbound.ToList();
        _earlyInbound.Clear();
        // Waiters run before the early inbound messages are replayed.
        FlushWaiting(c);
        foreach (var m in early) OnMessage(m);
    }

    private void ConnectFailed(Exception error, SignalingPath path)
    {
        _budgetTask?.Cancel();
        _budgetTask = null;
        _connecting = false;
        _log("соединение (" + SignalingPaths.Wire(path) + "): " + error.Message);
        var pinMismatch = error is SipTransportException { Kind: SipTransportErrorKind.TlsPinMismatch };
        // A pin mismatch is kept as a distinct reason; any other error resets it to the generic
        // text.
        _noTransportReason = pinMismatch ? "TLS certificate pin mismatch" : NoTransport;
        if (_retiring is not null)
        {
            // If a retiring connection exists, the failed attempt was a replacement, so the old
            // connection is restored instead of driving the route.
            RestoreRetiring(false);
            return;
        }
        if (_route is { } route)
        {
            // When the network is known to be down, the failure is reported as NoNetwork whatever
            // the exception said.
            var failure = _networkAvailable ? SignalingFailure.OfConnect(error) : SignalingFailure.NoNetwork;
            var (decision, switchEvent) = route.Failed(failure, path, WallMs(), HasLiveCalls, null);
            if (switchEvent is not null) EmitSwitch(switchEvent);
            if (decision is SignalingRoute.Decision.SwitchTo to)
            {
                _log($"сигнализация: {SignalingPaths.Wire(path)} → {SignalingPaths.Wire(to.Path)} ({to.Reason})");
                SwitchNow(to.Path, to.Reason);
                return;
            }
        }
        FlushWaiting(null);
        // Reconnection is scheduled only while registration is wanted or calls exist.
        if (_regWanted || _calls.Count > 0) ScheduleReconnect(error.Message);
    }

    private void SwitchNow(SignalingPath to, string reason)
    {
        _reconnectTask?.Cancel();
        _reconnectTask = null;
        // A path switch starts a new backoff series and is announced as attempt 1 with zero delay.
        _reconnectAttempt = 0;
        Emit(new SipUaEvent.Reconnecting(1, 0, reason));
        if (SignalingPaths.IsFallback(to) && _prepared is { } prepared)
        {
            if (prepared.Conn != null)
            {
                AdoptPrepared();
                return;
            }
            // The prepared connection is still opening, so adoption waits for it, and _connecting
            // blocks a parallel connect meanwhile.
            _adoptPreparedOnReady = true;
            _connecting = true;
            return;
        }
        // With nobody waiting, ReconnectNow re-registers or recovers calls, which pulls up the
        // connection; otherwise StartConnect serves the queued waiters directly.
        if (_waitingForConn.Count == 0)
        {
            ReconnectNow();
            return;
        }
        StartConnect();
    }

    private void FlushWaiting(ISipConnection? c)
    {
        // A snapshot is taken because callbacks may queue new waiters while the list is walked.
        var waiting = _waitingForConn.ToList();
        _waitingForConn.Clear();
        foreach (var w in waiting) w(c);
    }

    private void Probe(ISipConnection c)
    {
        var acc = _account;
        if (acc is null) return;
        var at = NowMs();
        _probeAt = at;
        // The request factory returns null if the connection changed before the send, so the
        // OPTIONS only goes out on the probed connection.
        SendRequest(cc => cc != c ? null : OptionsRequest(acc, cc), _ => { }, null);
        Later(_t.ProbeTimeoutMs, () =>
        {
            if (_probeAt == at) _probeAt = 0;
            // Any traffic since the probe was sent, not just its reply, proves the stream alive; a
            // replaced connection is ignored.
            if (_conn != c || _lastRxAt >= at) return;
            _log($"АТС молчит {(at - _lastRxAt) / 1000} с и не ответила на OPTIONS за {_t.ProbeTimeoutMs} мс — поток мёртв");
            c.Close();
            OnConnLost(new SipTransportException("probe timeout", SipTransportErrorKind.Generic, null),
                ConnDropReason.KeepaliveTimeout);
        });
    }

    private SipMessage OptionsRequest(SipUaAccount acc, ISipConnection c) =>
        SipMessage.Request("OPTIONS", "sip:" + acc.Domain)
            .Add("From", new NameAddr(acc.DisplayName, Aor(null)).WithTag(Digest.Token(6)).ToString())
            .Add("To", "<sip:" + acc.Domain + ">")
            .Add("Call-ID", Digest.Token(12))
            .Add("CSeq", "1 OPTIONS")
            .Add("Contact", "<" + ContactUri(c, null) + ">")
            .Add("Accept", "application/sdp");

    private void OnConnLost(Exception? e, ConnDropReason? reason = null)
    {
        _log("поток к АТС закрыт: " + (e?.Message ?? "EOF"));
        var path = _connPath;
        // The drop is reported before DropConnection because NoteDrop does nothing once _conn is
        // null; keepalive timeouts carry no exception detail.
        NoteDrop(reason ?? ConnDropReasons.Of(e),
            reason == ConnDropReason.KeepaliveTimeout ? null : ConnDropReasons.Detail(e));
        // Captured before DropConnection, which ends incoming calls and so changes the count.
        var hadLiveCalls = HasLiveCalls;
        DropConnection();
        // Calls still live after the drop are marked for recovery once a connection returns.
        if (HasLiveCalls) _recoverPending = true;
        if (_regWanted) SetReg(SipUaRegistrationState.Failed, 503, "transport");
        if (!_regWanted && !HasLiveCalls) return;
        var why = e?.Message ?? "closed";
        if (_route is { } route)
        {
            var failure = reason == ConnDropReason.KeepaliveTimeout
                ? SignalingFailure.KeepaliveTimeout
                : SignalingFailure.StreamLost;
            // A relay failure carried by the transport exception overrides the generic stream-lost
            // reason, and a known network outage overrides both.
            if (e is SipTransportException { RelayFailure: { } relayFailure }) failure = relayFailure;
            if (!_networkAvailable) failure = SignalingFailure.NoNetwork;
            var (decision, switchEvent) = route.Failed(failure, path, WallMs(), hadLiveCalls,
                (e as SipTransportException)?.RelayClose);
            if (switchEvent is not null) EmitSwitch(switchEvent);
            if (decision is SignalingRoute.Decision.SwitchTo to)
            {
                _log($"сигнализация: {SignalingPaths.Wire(path)} → {SignalingPaths.Wire(to.Path)} ({to.Reason})");
                SwitchNow(to.Path, to.Reason);
                return;
            }
        }
        // The first drop after a connection that stayed up at least StableConnMs reconnects with
        // no delay; flapping connections go through backoff.
        var stable = NowMs() - _connUpAt >= _t.StableConnMs;
        if (_reconnectAttempt == 0 && stable)
        {
            _reconnectAttempt++;
            Emit(new SipUaEvent.Reconnecting(_reconnectAttempt, 0, why));
            ReconnectNow();
            return;
        }
        ScheduleReconnect(why);
    }

    private bool LocalAddressAlive(ISipConnection c)
    {
        // IPv6 literals may come bracketed, so the brackets are stripped; an unparseable address
        // counts as not alive.
        if (!IPAddress.TryParse(c.LocalAddress.Trim('[', ']'), out var ip)) return false;
        try
        {
            return HasLocalAddress(ip);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // Interface enumeration can throw, and that is treated as the address being gone,
            // which forces a full reconnect.
            return false;
        }
    }

    /// <summary>
    /// Only interfaces that are operationally up are searched for a matching unicast address.
    /// </summary>
    private static bool HostHasAddress(IPAddress ip) =>
        NetworkInterface.GetAllNetworkInterfaces()
            .Where(n => n.OperationalStatus == OperationalStatus.Up)
            .SelectMany(n => n.GetIPProperties().UnicastAddresses)
            .Any(a => a.Address.Equals(ip));

    private void DropConnection()
    {
        LineSubsDown();
        // The new generation invalidates any in-flight open and any pending budget timer.
        _connGen = NewGen();
        _connecting = false;
        _conn?.Close();
        _conn = null;
        _earlyInbound.Clear();
        _keepaliveTimer?.Cancel();
        _keepaliveTimer = null;
        _budgetTask?.Cancel();
        _budgetTask = null;
        DropSideConnections();
        var leaving = _leavingPbx?.Conn;
        // Transactions sent over the leaving PBX connection are kept; all others are removed
        // before their callbacks run.
        var dropped = _clientTx.Where(kv => leaving == null || kv.Value.Via != leaving).ToList();
        foreach (var kv in dropped) _clientTx.Remove(kv.Key);
        foreach (var tx in dropped.Select(kv => kv.Value))
        {
            tx.Timer?.Cancel();
            // Transactions without a final response get a synthetic 503, so their callers finish.
            if (!tx.FinalSeen) tx.OnResponse(SipMessage.Response(503, "Transport closed"));
        }
        FlushWaiting(null);
        // Ringing incoming calls cannot survive a lost transport and are ended with 503.
        foreach (var call in OrderedCalls.Where(c => c.State == VoipCallState.Incoming))
            EndCall(call, 503, "transport lost");
    }

    private void DropSideConnections()
    {
        _pushPrepareTask?.Cancel();
        _pushPrepareTask = null;
        if (_prepared is { } prepared)
        {
            _prepared = null;
            prepared.Conn?.Close();
        }
        _adoptPreparedOnReady = false;
        if (_retiring is { } retiring)
        {
            _retiring = null;
            retiring.Conn.Close();
        }
        if (_probeRun is { } probeRun)
        {
            _probeRun = null;
            probeRun.Conn?.Close();
            probeRun.Timer?.Cancel();
        }
    }

    private void NoteDrop(ConnDropReason reason, string? detail = null)
    {
        if (_conn == null) return;
        // Uptime is capped at int.MaxValue milliseconds so the cast cannot overflow.
        var upMs = (int)Math.Min(int.MaxValue, NowMs() - _connUpAt);
        var liveCalls = _calls.Values.Count(c => LiveStates.Contains(c.State));
        Emit(new SipUaEvent.ConnectionDropped(new ConnDrop(reason, detail, upMs, liveCalls)));
    }

    private void ScheduleReconnect(string reason)
    {
        // At most one reconnect timer is pending; later calls while it waits do nothing.
        if (_reconnectTask != null) return;
        // Delay doubles per attempt up to a shift of 16 and is capped at ReconnectMaxMs; with base
        // 1000 and max 30000, attempt 3 gives 8000 and attempt 5 gives 30000.
        var baseMs = Math.Min((long)_t.ReconnectBaseMs << Math.Min(_reconnectAttempt, 16), (long)_t.ReconnectMaxMs);
        // Up to a quarter of the base is added as random jitter, so 8000 becomes 8000 to 10000 ms.
        var delay = (int)(baseMs + Random.Shared.NextInt64(0, Math.Max(0, baseMs / 4) + 1));
        _reconnectAttempt++;
        Emit(new SipUaEvent.Reconnecting(_reconnectAttempt, delay, reason));
        _reconnectTask = Later(delay, () =>
        {
            _reconnectTask = null;
            ReconnectNow();
        });
    }

    private void ReconnectNow()
    {
        _reconnectTask?.Cancel();
        _reconnectTask = null;
        // Registration takes priority over call recovery when both are wanted.
        if (_regWanted)
        {
            SendRegister(null);
            return;
        }
        if (HasLiveCalls)
            WithConn(c =>
            {
                // Recovery runs only if a connection was actually obtained.
                if (c != null) RecoverCalls();
            });
    }

    public void NetworkChanged(string? detail = null, string? key = null, bool keepIfSame = false) => Post(() =>
    {
        var previousKey = _networkKey;
        if (key != null) _networkKey = key;
        _networkAvailable = true;
        if (_account is null) return;
        // With keepIfSame, an unchanged network key and a stable connection whose local address is
        // still on an interface, only an OPTIONS probe is sent, and only if none is in flight.
        if (keepIfSame && key != null && key == previousKey
            && _conn is { } conn && !_connecting && _retiring is null && LocalAddressAlive(conn))
        {
            _log("сеть: путь прежний, адрес потока на месте — проверка потока OPTIONS вместо переподключения");
            if (_probeAt == 0) Probe(conn);
            return;
        }
        _networkGeneration++;
        var resumable = _conn as IResumableSipConnection;
        // A resumable relay connection carrying live calls is kept and resumed rather than
        // dropped.
        var resume = resumable != null && SignalingPaths.IsFallback(_connPath) && HasLiveCalls;
        if (_route?.NetworkChanged(_networkKey, WallMs(), resume) is { } switchEvent) EmitSwitch(switchEvent);
        if (resume && resumable != null)
        {
            _log("сеть сменилась — звонок на резерве: релейная сессия возобновляется, ICE restart звонков");
            resumable.NetworkChanged();
            _recoverPending = true;
            _recoverIceRestart = true;
            RecoverCalls();
            // Route timers are rescheduled after resuming so the fallback path is re-evaluated
            // later.
            ScheduleRouteTick(false);
            return;
        }
        _log("сеть сменилась — переподключение" + (HasLiveCalls ? " + ICE restart звонков" : ""));
        NoteDrop(ConnDropReason.NetworkChanged, detail);
        DropConnection();
        // Live calls are flagged for recovery with ICE restart because their media addresses may
        // have changed too.
        if (HasLiveCalls)
        {
            _recoverPending = true;
            _recoverIceRestart = true;
        }
        // A network change starts a fresh backoff series and reconnects at once.
        _reconnectAttempt = 0;
        ReconnectNow();
    });

    public void SetNetwork(string key, bool available) => Post(() =>
    {
        // Only records the network state for later route decisions; it neither drops nor reopens
        // the connection.
        _networkKey = key;
        _networkAvailable = available;
    });

    public void SetRouteMemory(SignalingRouteMemory m) => Post(() => _routeMemory = m);
}
