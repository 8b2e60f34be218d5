/*
 * Carries SIP messages over a cloud relay WebSocket as JSON frames and keeps one logical session
 * alive across socket loss. Control runs from a grant request (ConnectSocket, GrantArrived) to
 * OpenSocket. Socket events are then posted back to the serial queue, where OnSocketOpen sends
 * "open" or "resume" and OnSocketText dispatches "opened", "frame", "resumed", "suspended" and
 * "close". All mutable state is touched only on _q, and public calls from the stack thread go
 * through Sync. Each socket carries a generation number, so events from a replaced socket are
 * dropped. Outgoing frames are numbered and kept in RelayOutbox for replay after "resumed", while
 * incoming frames pass through RelayInbox, which orders them by seq.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace Garvora.Voip;

/// <summary>
/// SIP через облачный релей. Сессия переживает потерю сокета: демон удерживает
/// её и отвечает `resumed` (поколение +1), клиент переотправляет
/// неподтверждённое, и для звонка это прозрачно.
///
/// Порядок: допуск → сокет → "open"/"resume". Запуск ждёт, пока сессия
/// откроется, — до REGISTER.
///
/// Потокобезопасность: всё состояние меняется только на очереди соединения;
/// сокет и таймеры пишут в неё сообщениями.
/// </summary>
internal sealed class RelaySipConnection : IResumableSipConnection
{
    /// <summary>
    /// Serial queue that owns every field below; socket callbacks and timers post into it instead
    /// of touching state directly.
    /// </summary>
    private readonly SerialQueue _q = new("garvora.sip-relay");
    private readonly SignalingFallbackSpec _spec;
    // Аргумент — нужен ли свежий допуск (после отказа в рукопожатии).
    private readonly Func<bool, Task<RelayGrantResult>> _grant;
    private readonly IRelaySocketFactory _sockets;
    private readonly SipConnectionSink _sink;
    private readonly Action<string> _log;
    private readonly RelaySessionTiming _timing;
    private readonly Func<DateTimeOffset> _now;
    /// <summary>
    /// Sent in every outgoing frame; incoming frames that carry a different non-empty session id
    /// are ignored.
    /// </summary>
    private readonly string _sessionId = "ph_" + Digest.Token(10);

    internal enum Phase { Opening, Open, Resuming, Closed }

    /// <summary>
    /// Opening lasts until "opened" or a start failure, the live session moves between Open and
    /// Resuming, and handlers check for Closed and return early.
    /// </summary>
    private Phase _phase = Phase.Opening;
    private IRelaySocket? _socket;
    // Поколение сокета: WebSocket отдаёт закрытие ПОСЛЕ того как его сменили
    // новым, и без этого счёта оно роняло бы уже возобновившуюся сессию.
    private int _socketGen;
    /// <summary>
    /// Set only by the current socket's OnOpen and cleared when that socket ends or is dropped;
    /// both writes and reuse of the socket for "resume" depend on it.
    /// </summary>
    private bool _socketOpen;
    /// <summary>
    /// Taken from the daemon's "opened" reply. When false, frames carry no seq, nothing is kept for
    /// replay, and losing the socket while Open is fatal.
    /// </summary>
    private bool _resumable;
    /// <summary>
    /// Session generation: sent in "resume" and replaced from "resumed", or incremented by one if
    /// the reply omits it.
    /// </summary>
    private int _gen;
    /// <summary>
    /// How long the daemon holds a suspended session. It starts from timing and is overridden by a
    /// positive HoldSec in "opened" or "resumed"; ScheduleResume gives up when the elapsed time
    /// plus the next delay exceeds it.
    /// </summary>
    private int _holdSec;
    private string _resumeToken = "";
    /// <summary>
    /// Holds unacknowledged outgoing frames, bounded by the frame count and byte total from timing.
    /// </summary>
    private readonly RelayOutbox _outbox;
    /// <summary>
    /// Orders incoming frames by seq and tracks the acknowledged position that is sent back in
    /// "resume".
    /// </summary>
    private readonly RelayInbox _inbox = new();
    private Cancelable? _reorderTask;
    /// <summary>
    /// Start of the current resume; the hold budget is measured from this moment.
    /// </summary>
    private DateTimeOffset? _resumeSince;
    private int _resumeAttempt;
    private Cancelable? _resumeTask;
    /// <summary>
    /// True while a "resume" frame has no reply yet; the ResumeReplyMs timer retries only while it
    /// is still set.
    /// </summary>
    private bool _awaitingResumed;
    /// <summary>
    /// Set by Start and signalled once, by FinishStart or Close; _startError carries the outcome
    /// back to the waiting thread.
    /// </summary>
    private ManualResetEventSlim? _startDone;
    private SipTransportException? _startError;
    /// <summary>
    /// Number of successful resumes; it is read only through Snapshot.
    /// </summary>
    private int _resumes;

    /// <summary>
    /// Random host under the reserved .invalid domain with port 0, since no local socket address is
    /// reported for the relay.
    /// </summary>
    public string LocalAddress { get; } = Digest.Token(12).ToLowerInvariant() + ".invalid";
    public int LocalPort => 0;
    public string Proto => "WS";
    /// <summary>Причина закрытия, понятная пользователю (для плашки телефона).</summary>
    public string? LastClose { get; private set; }

    public RelaySipConnection(
        SignalingFallbackSpec spec,
        Func<bool, Task<RelayGrantResult>> grant,
        IRelaySocketFactory sockets,
        SipConnectionSink sink,
        Action<string> log,
        RelaySessionTiming timing,
        Func<DateTimeOffset> now)
    {
        _spec = spec;
        _grant = grant;
        _sockets = sockets;
        _sink = sink;
        _log = log;
        _timing = timing;
        _now = now;
        _holdSec = timing.HoldSec;
        _outbox = new RelayOutbox(timing.QueueFrames, timing.QueueBytes);
    }

    // MARK: SipConnection (синхронно, из потока стека)

    private T Sync<T>(Func<T> f)
    {
        // Runs f on the connection queue, blocks the caller until it finishes and rethrows
        // whatever f threw. On the queue itself, or after the queue is disposed, f runs inline,
        // because a posted job would either wait on itself or never run.
        if (_q.IsCurrent || _q.IsDisposed) return f();
        T result = default!;
        Exception? error = null;
        using var done = new ManualResetEventSlim();
        _q.Post(() =>
        {
            try { result = f(); }
            catch (Exception e) { error = e; }
            finally { done.Set(); }
        });
        // Очередь не должна была встать: сигналинг ждёт ответ на REGISTER.
        if (!done.Wait(TimeSpan.FromSeconds(10))) throw new SipTransportException("релей: очередь соединения не ответила");
        if (error != null) throw error;
        return result;
    }

    /// <summary>
    /// Action form that reuses the generic path with a dummy int result.
    /// </summary>
    private void Sync(Action a) => Sync<int>(() => { a(); return 0; });

    public void Start()
    {
        // Сигналинг ждёт здесь: сессия релея должна быть открыта до REGISTER,
        // иначе первый пакет встал бы в буфер и потерялся при отказе.
        var done = new ManualResetEventSlim();
        // _startDone is stored before ConnectSocket is posted, so any FinishStart triggered by
        // that connect finds it.
        Sync(() => _startDone = done);
        _q.Post(() => ConnectSocket(false));
        // On timeout, start is failed with ConnectTimeout. If "opened" got there first,
        // FinishStart finds _startDone already null, and the timeout error is discarded.
        if (!done.Wait(_timing.OpenTimeoutMs))
            Sync(() => FinishStart(SipTransportException.Relay($"релей: нет ответа за {_timing.OpenTimeoutMs} мс", SignalingFailure.ConnectTimeout)));
        // Read on the queue; null means the session opened. Any error closes the connection before
        // it is thrown to the signalling thread.
        var error = Sync(() => _startError);
        if (error != null) { Close(); throw error; }
    }

    /// <summary>Один раз: запуск сигналинга разблокируется результатом (или ошибкой).</summary>
    private void FinishStart(SipTransportException? error)
    {
        // Acts only on the first call, because clearing _startDone turns later calls into no-ops.
        // Success moves the phase to Open; failure closes it and drops the socket.
        var done = _startDone;
        if (done == null) return;
        _startDone = null;
        _startError = error;
        if (error == null) _phase = Phase.Open;
        else { _phase = Phase.Closed; DropSocket(); }
        done.Set();
    }

    // MARK: сокет и допуск

    private void ConnectSocket(bool fresh)
    {
        // DropSocket bumps the generation, then a new one is taken for this attempt. The grant
        // reply is posted back with it, so a grant that arrives after another reconnect or a close
        // is ignored.
        DropSocket();
        int sg = ++_socketGen;
        _grant(fresh).ContinueWith(t =>
        {
            // A faulted or cancelled grant task becomes an Unavailable failure. The continuation
            // runs off the queue and touches state only through the post.
            var r = t.IsCompletedSuccessfully ? t.Result : RelayGrantResult.Fail(RelayGrantFailure.Unavailable("grant"));
            _q.Post(() => GrantArrived(sg, r));
        }, TaskScheduler.Default);
    }

    private void GrantArrived(int sg, RelayGrantResult r)
    {
        // A grant failure and a cloud mismatch both go through SocketFailed with this sg, so the
        // phase decides whether start fails or another resume is scheduled.
        if (sg != _socketGen || _phase == Phase.Closed) return;
        if (r.Grant is not { } grant)
        {
            var failure = r.Failure ?? RelayGrantFailure.Unavailable("grant");
            _log($"релей: допуск не получен ({failure})");
            SocketFailed(sg, failure.SignalingFailure, false);
            return;
        }
        if (grant.Cloud != _spec.Cloud)
        {
            _log($"релей: допуск облака {grant.Cloud} ≠ {_spec.Cloud}");
            SocketFailed(sg, SignalingFailure.Refused("relay_url"), false);
            return;
        }
        OpenSocket(sg, grant);
    }

    private void OpenSocket(int sg, RelayGrant grant)
    {
        var baseUrl = grant.Url.StartsWith("wss://", StringComparison.Ordinal) ? grant.Url : _spec.Url;
        if (!Uri.TryCreate(baseUrl.Trim('/') + "?type=phone-sip", UriKind.Absolute, out var uri))
        { SocketFailed(sg, SignalingFailure.Refused("relay_url"), false); return; }
        // Every socket event is posted to the queue tagged with sg, so callbacks from a replaced
        // socket are discarded.
        var events = new RelaySocketEvents(
            OnOpen: () => _q.Post(() => OnSocketOpen(sg)),
            OnText: t => _q.Post(() => OnSocketText(sg, t)),
            OnEnd: e => _q.Post(() => OnSocketEnd(sg, e)));
        _socketOpen = false;
        // An exception from the factory counts as a connect failure, handled like any other socket
        // failure.
        try { _socket = _sockets.Open(uri, grant.Token, events); }
        catch (Exception e)
        {
            _log($"релей: сокет не открыт ({e.GetType().Name})");
            SocketFailed(sg, SignalingFailure.ConnectFailed, false);
        }
    }

    /// <summary>
    /// Only the current socket counts. In Open nothing is sent, because the session is already
    /// established.
    /// </summary>
    private void OnSocketOpen(int sg)
    {
        if (sg != _socketGen || _phase == Phase.Closed) return;
        _socketOpen = true;
        switch (_phase)
        {
            case Phase.Opening:
                // A fresh session always asks to be resumable; resuming sends the resume frame
                // instead.
                SendWire(RelayWireFrame.Out("open", sessionId: _sessionId, resumable: true));
                break;
            case Phase.Resuming:
                SendResume();
                break;
        }
    }

    /// <summary>
    /// The socket reference is cleared first, so DropSocket inside SocketFailed has nothing left to
    /// close.
    /// </summary>
    private void OnSocketEnd(int sg, RelaySocketEnd end)
    {
        if (sg != _socketGen || _phase == Phase.Closed) return;
        _socket = null;
        _socketOpen = false;
        if (end is RelaySocketEnd.Rejected rejected)
        {
            _log("релей: рукопожатие отвергнуто" + (rejected.Status.HasValue ? $" ({rejected.Status.Value})" : ""));
            // 401/403 до 101 — ключ не принят, а не сетевой сбой.
            var auth = rejected.Status is 401 or 403;
            // The rejected flag reaches ScheduleResume, so a resume after 401/403 asks the grant
            // callback for a fresh grant.
            SocketFailed(sg, auth ? SignalingFailure.AuthRejected : SignalingFailure.ConnectFailed, auth);
            return;
        }
        SocketFailed(sg, SignalingFailure.StreamLost, false);
    }

    private void SocketFailed(int sg, SignalingFailure f, bool rejected)
    {
        // Every path drops the socket, which bumps the generation, so later events for this sg are
        // ignored. Opening fails start; Open either resumes or, if the session is not resumable,
        // closes as network; Resuming schedules another attempt; Closed does nothing.
        if (sg != _socketGen) return; // чужое поколение (уже переоткрыто)
        DropSocket();
        switch (_phase)
        {
            case Phase.Opening:
                FinishStart(SipTransportException.Relay("релей: " + f, f));
                break;
            case Phase.Open:
                if (!_resumable) Fatal("network", SignalingFailure.StreamLost);
                else EnterResuming("сокет релея закрыт");
                break;
            case Phase.Resuming:
                ScheduleResume(rejected);
                break;
        }
    }

    private void OnSocketText(int sg, string text)
    {
        if (sg != _socketGen || _phase == Phase.Closed) return;
        // Text that fails to parse is dropped without a log.
        if (RelayWireFrame.Parse(text) is not { } f) return;
        if (f.SessionId is { Length: > 0 } id && id != _sessionId) return; // чужая/старая сессия
        switch (f.Op)
        {
            case "opened":
                if (_phase != Phase.Opening) return;
                // Missing fields default to non-resumable, an empty token and generation 0.
                _resumable = f.Resumable ?? false;
                _resumeToken = f.ResumeToken ?? "";
                _gen = f.Gen ?? 0;
                if (f.HoldSec is { } hs && hs > 0) _holdSec = hs;
                _log("релей: сессия открыта" + (_resumable ? $" (возобновляемая, {_holdSec} с)" : " (без возобновления — демон старый)"));
                FinishStart(null);
                break;
            case "frame":
                if (f.Payload is not { } payload) return;
                // Без возобновления seq не учитывается: кадр отдаётся сразу.
                foreach (var text2 in _inbox.Receive(_resumable ? f.Seq : null, payload)) Deliver(text2);
                // Runs after every frame, so the reorder timer tracks whether a gap is still open.
                ArmReorder();
                break;
            case "resumed":
                if (_phase == Phase.Resuming) OnResumed(f);
                break;
            case "suspended":
                // Open and resumable resumes over the same socket; Resuming clears the pending
                // reply and retries; Open but not resumable closes as PbxOffline.
                if (_phase is not (Phase.Open or Phase.Resuming)) break;
                _log("релей: сессия удержана (" + (f.Error ?? "-") + ")");
                if (_phase == Phase.Open && _resumable) EnterResuming(f.Error ?? "suspended", keepSocket: true);
                else if (_phase == Phase.Resuming) { _awaitingResumed = false; ScheduleResume(false); }
                else Fatal(TransportContract.RelayCloseReason(f.Error, false), SignalingFailure.PbxOffline);
                break;
            case "close":
                OnClose(f);
                break;
        }
    }

    private void OnClose(RelayWireFrame f)
    {
        // Codes are trimmed and lowercased before matching. For example " Revoked " becomes
        // "revoked", which maps to AuthRejected while opening.
        var code = (f.Error ?? "").Trim().ToLowerInvariant();
        if (_phase == Phase.Opening)
        {
            var failure = TransportContract.RelayPbxOfflineErrors.Contains(code) || code is "edge reconnected" or "session lost"
                ? SignalingFailure.PbxOffline
                : code is "revoked" or "auth" ? SignalingFailure.AuthRejected
                : code is "feature missing" or "feature_missing" ? SignalingFailure.Refused("feature_missing")
                : SignalingFailure.ConnectFailed;
            FinishStart(SipTransportException.Relay("релей: " + (code == "" ? "close" : code), failure, TransportContract.RelayCloseReason(code, false)));
        }
        else if (_phase is not (Phase.Open or Phase.Resuming))
        {
            // Only Closed reaches this branch, since Opening is handled above.
            return;
        }
        else if (_resumable && TransportContract.RelayPbxOfflineErrors.Contains(code))
        {
            // Демон удержал сессию: АТС упала — возобновляемся по тому же контракту.
            if (_phase == Phase.Open) EnterResuming(code, keepSocket: true);
            else { _awaitingResumed = false; ScheduleResume(false); }
        }
        else
        {
            // Any other code ends the session; the reason also depends on whether the session was
            // resuming.
            var reason = TransportContract.RelayCloseReason(code, _phase == Phase.Resuming);
            Fatal(reason, reason is "revoked" or "auth" ? SignalingFailure.AuthRejected
                : reason == "pbx_offline" ? SignalingFailure.PbxOffline : SignalingFailure.StreamLost);
        }
    }

    private void Deliver(string text)
    {
        SipMessage msg;
        // Text that is not valid SIP is logged and dropped, so the sink receives only parsed
        // messages.
        try { msg = SipMessage.Parse(text); }
        catch (Exception e) { _log("релей: битое SIP-сообщение: " + e.Message); return; }
        _sink.OnMessage(msg);
    }

    private void ArmReorder()
    {
        // With no gap, any pending timer is cancelled; otherwise only one timer runs at a time.
        if (!_inbox.HasGap) { _reorderTask?.Cancel(); _reorderTask = null; return; }
        if (_reorderTask != null) return;
        _reorderTask = _q.Later(_timing.ReorderWaitMs, () =>
        {
            _reorderTask = null;
            if (_phase == Phase.Closed) return;
            // After ReorderWaitMs the gap is given up: the held frames are delivered and the check
            // re-arms for any later gap.
            var released = _inbox.SkipGap();
            if (released.Count > 0) _log("релей: пропуск в кадрах АТС — отдаём дальше");
            foreach (var text in released) Deliver(text);
            ArmReorder();
        });
    }

    // MARK: возобновление

    private void EnterResuming(string reason, bool keepSocket = false)
    {
        // Runs only from Open. It restarts the hold clock and attempt counter, and keepSocket
        // leaves a live socket in place so "resume" can go over it.
        if (_phase != Phase.Open) return;
        _log($"релей: {reason} — возобновление сессии (до {_holdSec} с)");
        _phase = Phase.Resuming;
        _resumeSince = _now();
        _resumeAttempt = 0;
        _awaitingResumed = false;
        if (!keepSocket) DropSocket();
        ScheduleResume(false, first: true);
    }

    private void ScheduleResume(bool freshGrant, bool first = false)
    {
        if (_phase != Phase.Resuming) return;
        _resumeTask?.Cancel();
        // An empty RetryMs falls back to a single 1000 ms step.
        IReadOnlyList<int> retry = _timing.RetryMs.Count > 0 ? _timing.RetryMs : new[] { 1000 };
        // Первая попытка — сразу, если сокета нет: телефон мог сменить сеть
        // мгновение назад. Последующие попытки — по расписанию.
        var delay = first && _socket == null ? 0 : retry[Math.Min(_resumeAttempt, retry.Count - 1)];
        _resumeAttempt++;
        // Checked before waiting. With a hold of 30 s, 28.5 s elapsed and a 2000 ms delay, 30 500
        // > 30 000, so the session closes as hold_expired at once.
        if (_resumeSince is { } since && (_now() - since).TotalMilliseconds + delay > _holdSec * 1000.0)
        { Fatal("hold_expired", SignalingFailure.StreamLost); return; }
        _resumeTask = _q.Later(delay, () =>
        {
            if (_phase != Phase.Resuming) return;
            _resumeTask = null;
            // Reuses an open socket; otherwise it reconnects, with a fresh grant after a 401/403
            // rejection.
            if (_socket != null && _socketOpen) SendResume();
            else ConnectSocket(freshGrant);
        });
    }

    private void SendResume()
    {
        if (_phase != Phase.Resuming) return;
        _awaitingResumed = true;
        // Carries the token, the generation and the inbox ack position, so the daemon knows what
        // to replay.
        SendWire(RelayWireFrame.Out("resume", sessionId: _sessionId, resumeToken: _resumeToken, gen: _gen, ack: _inbox.Ack));
        var sg = _socketGen;
        _q.Later(_timing.ResumeReplyMs, () =>
        {
            // A reply, a new socket or leaving Resuming turns this timer into a no-op.
            if (_phase != Phase.Resuming || !_awaitingResumed || sg != _socketGen) return;
            _awaitingResumed = false;
            ScheduleResume(false); // `resumed` потерялся — пробуем снова
        });
    }

    private void OnResumed(RelayWireFrame f)
    {
        _awaitingResumed = false;
        _resumeTask?.Cancel();
        _resumeTask = null;
        // Resend gets the daemon's ack and returns the frames to replay; a null result is treated
        // as a gap and closes the session.
        if (_outbox.Resend(ack: f.Ack ?? 0) is not { } resend)
        { Fatal("resume_gap", SignalingFailure.StreamLost); return; }
        _resumeToken = f.ResumeToken ?? _resumeToken;
        _gen = f.Gen ?? _gen + 1;
        if (f.HoldSec is { } hs && hs > 0) _holdSec = hs;
        _phase = Phase.Open;
        _resumes++;
        _log($"релей: сессия возобновлена (поколение {_gen}, переотправка {resend.Count})");
        // Replayed frames keep their original seq numbers.
        foreach (var item in resend)
            SendWire(RelayWireFrame.Out("frame", sessionId: _sessionId, payload: item.Text, seq: item.Seq));
        _outbox.MarkSent(_outbox.NextSeq);
    }

    /// <summary>Сменилась сеть: не ждать обрыва — возобновить сразу.</summary>
    public void NetworkChanged()
    {
        // Posted, so it returns at once; it is ignored unless the session is Open and resumable.
        _q.Post(() => { if (_phase == Phase.Open && _resumable) EnterResuming("сеть сменилась"); });
    }

    private void Fatal(string reason, SignalingFailure failure)
    {
        // Runs once: it cancels both timers, drops the socket and tells the sink, passing the
        // reason on as the close reason.
        if (_phase == Phase.Closed) return;
        _log("релей: сессия закрыта (" + reason + ")");
        LastClose = reason;
        _phase = Phase.Closed;
        _resumeTask?.Cancel();
        _resumeTask = null;
        _reorderTask?.Cancel();
        _reorderTask = null;
        DropSocket();
        _sink.OnClosed(SipTransportException.Relay("релей: " + reason, failure, reason));
    }

    // MARK: отправка сигналинга и сопровождение

    public void Send(SipMessage msg)
    {
        // Строка собирается на потоке отправителя.
        var text = msg.ToString();
        Sync(() =>
        {
            // Sending is refused until start has finished and after close.
            if (_phase is Phase.Closed or Phase.Opening) throw new SipTransportException("транспорт закрыт");
            // The size limit covers the whole JSON envelope, measured with NextSeq + 1 as the seq
            // when the session is resumable.
            var size = System.Text.Encoding.UTF8.GetByteCount(RelayWireFrame.Out("frame", sessionId: _sessionId, payload: text, seq: _resumable ? _outbox.NextSeq + 1 : null).Json());
            if (size > TransportContract.RelayFrameMaxBytes) throw new SipTransportException($"кадр {size} Б больше {TransportContract.RelayFrameMaxBytes} Б");
            var write = _phase == Phase.Open && _socketOpen;
            if (!_resumable)
            {
                // Демон не умеет переотправку: кадры только через открытый сокет.
                SendWire(RelayWireFrame.Out("frame", sessionId: _sessionId, payload: text));
                return;
            }
            // While Resuming, writeAllowed is false, so the frame is only queued and goes out in
            // the replay after "resumed". On overflow, Fatal is posted to run after this job and
            // the caller gets an exception.
            if (_outbox.Add(text, writeAllowed: write) is not { } seq)
            { _q.Post(() => Fatal("resume_gap", SignalingFailure.StreamLost)); throw new SipTransportException("очередь релея переполнена"); }
            if (write) SendWire(RelayWireFrame.Out("frame", sessionId: _sessionId, payload: text, seq: seq));
        });
    }

    public void Ping()
    {
        // Posted with no result; skipped while no socket is open.
        _q.Post(() => { if (_socketOpen) _socket?.Ping(); });
    }

    public void Close()
    {
        try
        {
            // "close" is sent only from Open with a live socket. A Start that is still waiting is
            // released with an error.
            Sync(() =>
            {
                if (_phase == Phase.Closed) return;
                if (_socketOpen && _phase == Phase.Open)
                    SendWire(RelayWireFrame.Out("close", sessionId: _sessionId));
                _phase = Phase.Closed;
                _resumeTask?.Cancel();
                _resumeTask = null;
                _reorderTask?.Cancel();
                _reorderTask = null;
                DropSocket();
                var startDone = _startDone;
                if (startDone != null)
                {
                    _startDone = null;
                    _startError = new SipTransportException("релей: закрыто");
                    startDone.Set();
                }
            });
        }
        catch (SipTransportException) { }
        // A queue stall in Sync is swallowed above. The queue is disposed last, after which Sync
        // runs its work inline.
        _q.Dispose();
    }

    /// <summary>
    /// Does nothing when there is no socket.
    /// </summary>
    private void SendWire(RelayWireFrame f) => _socket?.Send(f.Json());

    private void DropSocket()
    {
        _socketGen++; // любое закрытие прежних WebSocket'ов дальше — чужое поколение
        _socketOpen = false;
        // The field is cleared before Close, so no handler sees a socket that is closing.
        var s = _socket;
        _socket = null;
        s?.Close();
    }

    // MARK: проба

    /// <summary>Состояние для тестов. Читается на очереди, чтобы не застать
    /// сессию между операцией и её выполнением.</summary>
    internal (Phase Phase, bool Resumable, int Gen, ulong Ack, ulong NextSeq, int Resumes) Snapshot =>
        Sync(() => (_phase, _resumable, _gen, _inbox.Ack, _outbox.NextSeq, _resumes));
}
