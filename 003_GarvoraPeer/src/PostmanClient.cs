/*
 * Keeps one authenticated session with the postman server and reconnects it when it drops. Start
 * posts Connect to the executor. Connect opens a socket tagged with a generation number and sends
 * hello when it opens. OnText answers the challenge with a signed auth, with proof-of-work solved
 * on Io, and on "ok" goes online, starts pings, pushes the allow list and flushes queued puts. Put
 * callbacks wait in _putCb keyed by message id, and turn requests wait in FIFO _turnQ. OnClosed
 * and OnErr fail those callbacks, set the state and schedule retries with backoff.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Garvora.Voip.Cloud;

namespace Garvora.Peer;

/// <summary>Клиент почтальона: hello/auth+PoW → online, put, turn, pair.window, allow/revoke, доставки.
/// Переподключение с backoff; неподтверждённые put отправляются повторно после успешного auth.
/// Все колбэки — с того же исполнителя ([IP2pExec]); сеть асинхронна, состояние — однопоточно.</summary>
public sealed class PostmanClient(
    string url, string aud, IP2pIdentity me,
    ICloudSocketFactory sockets, IP2pExec exec, PostmanClient.IHost host,
    string platform = "windows", string ver = "1",
    bool guest = false,
    Action<string>? log = null)
{
    /// <summary>
    /// Exceptions thrown by OnDeliver, OnState and OnStun are swallowed, except
    /// OutOfMemoryException. AllowList, PushToken and AcceptStrangers are called without a guard.
    /// </summary>
    public interface IHost
    {
        void OnDeliver(byte[] env);                       // доставленный запечатанный конверт
        void OnState(string state, string? code);         // online / offline / err-код
        IReadOnlyList<string> AllowList();                // пары, которым дано право «постучать»
        PushToken? PushToken();
        bool AcceptStrangers(); // позволено ли постороннему входить
        void OnStun(IReadOnlyList<string> urls);          // STUN/TURN-список почтальона
    }

    private readonly Action<string> _log = log ?? (_ => { });

    public string State { get; private set; } = "offline";   // offline/connecting/online
    public IReadOnlyList<string> Stun { get; private set; } = Array.Empty<string>();

    private ICloudSocket? _sock;
    /// <summary>
    /// Raised by Connect, Reconnect and the auth-error branch of OnErr. Socket event closures
    /// capture the value and drop events whose number no longer matches.
    /// </summary>
    private int _gen;                                   // инкремент при реконнекте (поздние колбэки отбрасываются)
    private bool _running;
    /// <summary>
    /// Starts at 1000 and doubles on each close that did not happen while online, capped at 30000
    /// (1000, 2000, 4000 … 16000, 30000). It is reset to 1000 on "ok", and a retryAfter in an err
    /// frame can raise it to 3,600,000.
    /// </summary>
    private long _backoffMs = 1000;
    /// <summary>
    /// Hold the Action returned by exec.Schedule, and the code invokes it before replacing the
    /// timer or tearing down.
    /// </summary>
    private Action? _pingTimer;
    private Action? _retryTimer;
    /// <summary>
    /// Holds puts made while not online, at most 32, and sends them in order after the next "ok".
    /// OnClosed leaves their callbacks in _putCb.
    /// </summary>
    private List<(string Id, string Json)> _pending = [];        // неподтверждённые put
    private readonly Dictionary<string, Action<string?, string?>> _putCb = new(StringComparer.Ordinal);
    /// <summary>
    /// Replies carry no callId, so each turn.ok or turn error resolves the oldest waiting request.
    /// </summary>
    private readonly LinkedList<(string CallId, Action<(TurnCreds Self, TurnCreds Peer)?, string?> Cb)> _turnQ = new();   // FIFO

    // ─────────────── публичный API (сеть — в Io, ответы — в Post) ───────────────

    public void Start()
    {
        exec.Post(() =>
        {
            // A second Start while running does nothing.
            if (_running) return;
            _running = true;
            Connect();
        });
    }

    public void Stop(bool revoke = false)
    {
        exec.Post(() =>
        {
            _running = false;
            _retryTimer?.Invoke(); _pingTimer?.Invoke();
            var s = _sock;
            if (s != null)
            {
                // bye is sent only if auth already completed.
                if (State == "online") s.Send(Pm1.Encode("bye", ("revoke", revoke ? true : null)));
                s.Close(1000, "bye");
            }
            _sock = null;
            SetState("offline", null);
            // Unlike OnClosed, this also fails and drops queued puts.
            FailAll("offline");
        });
    }

    /// <summary>Отправить put; cb(reach,err) — подтверждение почтальона (НЕ доставки!).</summary>
    public void Put(byte[] env, Action<string?, string?>? cb = null)
    {
        exec.Post(() =>
        {
            cb ??= (_, _) => { };
            // An unreadable header fails at once, and nothing is queued or timed.
            if (Envelope.HeaderOrNull(env) is not { } hd) { cb(null, "bad_envelope"); return; }
            var id = P2pBytes.B64u(hd.MsgId);
            var json = Pm1.Encode("put", ("env", P2pBytes.B64u(env)));
            // A second put with the same msgId replaces the earlier callback, and the earlier one
            // is never called.
            _putCb[id] = cb;
            // Fires after 10 s whatever the state. If put.ok, an err or a close already removed
            // the callback, it does nothing.
            exec.Schedule(10_000, () => { if (_putCb.Remove(id, out var x)) x(null, "timeout"); });
            if (State == "online" && _sock is { } s) { s.Send(json); return; }
            // When the queue is full, the put fails at once with "offline".
            if (_pending.Count >= 32) { if (_putCb.Remove(id, out var x)) x(null, "offline"); return; }
            _pending.Add((id, json));
        });
    }

    /// <summary>TURN-креды для звонка: требует online.</summary>
    public void Turn(string callId, Action<(TurnCreds Self, TurnCreds Peer)?, string?> cb)
    {
        exec.Post(() =>
        {
            if (State != "online" || _sock == null) { cb(null, "offline"); return; }
            // The node is kept so the timeout can tell whether a reply already removed it
            // (node.List becomes null).
            var node = _turnQ.AddLast((callId, cb));
            _sock.Send(Pm1.Encode("turn", ("callId", callId)));
            exec.Schedule(8000, () => { if (node.List != null) { _turnQ.Remove(node); cb(null, "timeout"); } });
        });
    }

    /// <summary>Окно pair.window: хэш hash, срок ttl секунд. Молча no-op, если не онлайн.</summary>
    public void PairWindow(byte[] hash, int ttl)
    {
        exec.Post(() => { if (State == "online") _sock?.Send(Pm1.Encode("pairwin", ("h", P2pBytes.B64u(hash)), ("ttl", (long)ttl))); });
    }

    /// <summary>Отправить текущий список разрешений «постучать» на почтальон: add — список хоста, remove — переданный.
    /// Пустые списки не отправляются; add/remove обрезаются до 60 за отправку. Молча no-op, если не онлайн.</summary>
    public void SyncAllow(IReadOnlyList<string>? remove = null)
    {
        exec.Post(() =>
        {
            if (State != "online" || _sock == null) return;
            var add = host.AllowList().Take(60).ToList();
            var rem = (remove ?? Array.Empty<string>()).Take(60).ToList();
            _sock.Send(Pm1.Encode("allow", ("add", add.Count > 0 ? (object)add : null), ("remove", rem.Count > 0 ? (object)rem : null)));
        });
    }

    /// <summary>Принудительный реконнект (например, при смене сети). Идемпотентно: новый gen поздние колбэки старого
    /// сокета отбрасывает (как в Stop).</summary>
    public void Reconnect()
    {
        // Unlike OnClosed, this leaves put callbacks and the backoff untouched. It fails only
        // waiting turn requests.
        exec.Post(() =>
        {
            if (!_running) return;                       // ручной Stop — автоматику не возобновляем
            // The old socket's OnClose is then dropped, so OnClosed does not run a second time for
            // it.
            _gen++;                                     // поздние колбэки старого сокета — отбросятся
            _sock?.Close(1000, "reconnect");
            _sock = null; _pingTimer?.Invoke(); _pingTimer = null;
            while (_turnQ.First is { } n) { _turnQ.RemoveFirst(); n.Value.Cb(null, "offline"); }
            SetState("offline", null);                  // UI видит разрыв СРАЗУ, не через pong-таймаут
            ScheduleRetry(0);                           // немедленная попытка
        });
    }

    // ─────────────── соединение (всё — на исполнителе) ───────────────

    private void SetState(string s, string? code)
    {
        // A repeat of the same state is still passed to the host when it carries an error code.
        if (State == s && code == null) return;
        State = s;
        try { host.OnState(s, code); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private void Connect()
    {
        if (!_running) return;
        // Captured by every handler of this socket.
        var my = ++_gen;
        SetState("connecting", null);
        ICloudSocket? opened = null;
        try
        {
            opened = sockets.Open(new Uri(url), new CloudSocketEvents(
                OnOpen: () => exec.Post(() =>
                {
                    // A socket opened for an older generation, or after Stop, is closed straight
                    // away.
                    if (my != _gen || !_running) { opened?.Close(1000, "stale"); return; }
                    // hello goes through _sock, which Connect assigns after Open returns.
                    _sock?.Send(Pm1.Encode("hello",
                        ("v", 1L), ("signPub", P2pBytes.B64u(me.SignPub)), ("dhPub", P2pBytes.B64u(me.DhPub)),
                        ("app", PJson.Obj(("platform", platform), ("ver", ver))),
                        ("guest", guest ? true : null)));
                }),
                OnText: text => exec.Post(() => { if (my == _gen) OnText(text); }),
                OnClose: (_, _) => exec.Post(() => { if (my == _gen) OnClosed(); })));
            _sock = opened;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            // A failed Open is handled like a close, so it leads to a retry with backoff.
            _log($"p2p почтальон: нет соединения ({ex.GetType().Name})");
            OnClosed();
        }
    }

    private void OnClosed()
    {
        _sock = null; _pingTimer?.Invoke(); _pingTimer = null;
        // A drop from online retries after 1 s. Otherwise it waits the current backoff and then
        // doubles it: with 4000, the retry comes in 4000 ms and the backoff becomes 8000.
        var wasOnline = State == "online";
        SetState("offline", null);
        // Puts still in _pending keep their callbacks for resending. Puts already sent fail with
        // "offline". ToList copies the entries so removal during the loop is allowed.
        foreach (var (id, cb) in _putCb.ToList())
            if (_pending.All(p => p.Id != id)) { _putCb.Remove(id); cb(null, "offline"); }
        while (_turnQ.First is { } n) { _turnQ.RemoveFirst(); n.Value.Cb(null, "offline"); }
        if (_running) { ScheduleRetry(wasOnline ? 1000 : _backoffMs); _backoffMs = Math.Min(_backoffMs * 2, 30_000); }
    }

    private void ScheduleRetry(long ms)
    {
        _retryTimer?.Invoke();
        // The retry is skipped if Stop ran or a socket already exists.
        _retryTimer = exec.Schedule(ms, () => { if (_running && _sock == null) Connect(); });
    }

    private void FailAll(string code)
    {
        foreach (var cb in _putCb.Values.ToList()) cb(null, code);
        _putCb.Clear(); _pending.Clear();
        while (_turnQ.First is { } n) { _turnQ.RemoveFirst(); n.Value.Cb(null, code); }
    }

    private void OnText(string text)
    {
        var (f, err) = Pm1.Parse(text, 's');
        // Rejected frames are only logged.
        if (f == null) { _log($"p2p почтальон: кадр отвергнут ({err})"); return; }
        if (_sock is not { } s) return;
        switch ((string)f["t"]!)
        {
            case "challenge":
            {
                var nonce = P2pBytes.Unb64u((string)f["nonce"]!);
                // Closing here comes back through OnClose to OnClosed, which schedules a retry.
                if ((string)f["aud"]! != aud) { _log("p2p почтальон: чужой aud — отказ"); s.Close(1000, "aud"); return; }
                // Difficulty is read only when the challenge has a pow object. Without one, no
                // proof is sent.
                var bits = f.GetValueOrDefault("pow") is Dictionary<string, object?> pw ? (int?)SchemaKit.Int(pw.GetValueOrDefault("bits")) : null;
                // Signing and host queries run on the executor. Only the proof-of-work search
                // moves to Io.
                var sig = Pm1.SignAuth(me, aud, nonce, guest); PushToken? push = guest ? null : host.PushToken();
                bool? strangers = guest ? null : host.AcceptStrangers();
                exec.Io(() =>
                {
                    var pow = bits is { } b ? Pm1.PowSolve(nonce, me.SignPub, b) : null;
                    exec.Post(() =>
                    {
                        // If the socket was replaced while solving, the result is dropped.
                        if (_sock != s) return;
                        s.Send(Pm1.Encode("auth", ("sig", P2pBytes.B64u(sig)),
                            ("pow", pow == null ? null : P2pBytes.B64u(pow)),
                            ("push", push == null ? null : PJson.Obj(("provider", push.Provider), ("token", push.Token), ("env", push.Env))),
                            ("strangers", strangers)));
                    });
                });
                break;
            }
            case "ok":
            {
                _backoffMs = 1000;
                Stun = f.GetValueOrDefault("stun") is List<object?> sl ? sl.OfType<string>().ToList() : [];
                try { host.OnStun(Stun); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
                SetState("online", null);
                // hb is in seconds, defaults to 300 and is clamped to 10..600, then turned into
                // ms. A ping goes out at 90% of it: hb 300 gives a ping every 270000 ms. Ping
                // reschedules itself only while s is still the current socket.
                var hb = SchemaKit.Int(f.GetValueOrDefault("hb")) ?? 300;
                hb = Math.Clamp(hb, 10, 600) * 1000;
                _pingTimer?.Invoke();
                void Ping() { _pingTimer = exec.Schedule(hb * 9 / 10, () => { if (_sock == s) { s.Send(Pm1.Encode("ping")); Ping(); } }); }
                Ping();
                // Guests do not send an allow list.
                if (!guest)
                {
                    var allow = host.AllowList().Take(60).ToList();
                    if (allow is { Count: > 0 }) s.Send(Pm1.Encode("allow", ("add", allow)));   // add-только
                }
                // The queue is swapped out before sending. Callbacks stay in _putCb until put.ok,
                // err or the timeout.
                var batch = _pending; _pending = [];
                foreach (var (id, json) in batch) s.Send(json);                            // неотправленные put
                break;
            }
            case "put.ok":
                // Ids no longer waiting, for example after a timeout, are ignored.
                if (_putCb.Remove((string)f["msgId"]!, out var pcb)) pcb((string?)f["reach"], null);
                break;
            case "dlv":
            {
                // The ack goes out even if the host threw, but only when the header parses.
                var env = P2pBytes.Unb64u((string)f["env"]!);
                var hd = Envelope.HeaderOrNull(env);
                try { host.OnDeliver(env); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
                // ack — после передачи конверта хосту
                if (hd != null) s.Send(Pm1.Encode("ack", ("msgId", P2pBytes.B64u(hd.MsgId))));
                break;
            }
            case "turn.ok":
            {
                var self = TurnCreds.Of(f["self"]); var peer = TurnCreds.Of(f["peer"]);
                // A turn.ok with no waiting request is dropped. Missing or malformed creds fail
                // the oldest request with "bad_frame".
                if (_turnQ.First is { } n)
                {
                    _turnQ.RemoveFirst();
                    if (self != null && peer != null) n.Value.Cb((self, peer), null);
                    else n.Value.Cb(null, "bad_frame");
                }
                break;
            }
            case "err":
                OnErr(f);
                break;
            // pong, allow.ok — бездействие
        }
    }

    private void OnErr(Dictionary<string, object?> f)
    {
        // A matching put ref is checked first, then the "turn_off" ref, and only then the code.
        var code = (string)f["code"]!;
        var refId = f.GetValueOrDefault("ref") as string;
        _log($"p2p почтальон: err {code}");
        var retry = SchemaKit.Int(f.GetValueOrDefault("retryAfter"));
        if (refId != null && _putCb.Remove(refId, out var cb)) { cb(null, code); return; }
        if (refId == "turn_off" && _turnQ.First is { } n) { _turnQ.RemoveFirst(); n.Value.Cb(null, "turn_off"); return; }
        switch (code)
        {
            case "turn_quota": case "turn_budget":
                if (_turnQ.First is { } n2) { _turnQ.RemoveFirst(); n2.Value.Cb(null, code); }
                break;
            // Auth-stage failures report their code. banned and contour_disabled also stop
            // retries. retryAfter is in seconds and clamped to 1 s..1 h, so 120 becomes 120000 ms.
            // OnClosed is called directly because the generation bump drops the socket's own close
            // event. Since State is already offline, the retry waits _backoffMs and then doubles
            // it.
            case "bad_sig": case "bad_pow": case "challenge_expired": case "banned":
            case "contour_disabled": case "not_registered":
                SetState("offline", code);
                if (code is "banned" or "contour_disabled") _running = false;   // автоповтора НЕ будет
                if (retry is { } r1) _backoffMs = Math.Clamp(r1 * 1000, 1000, 3_600_000);
                { var s = _sock; _sock = null; _gen++; s?.Close(1000, code); }   // поздний колбэк закрытия → OnClosed отбросит (другой gen)
                OnClosed();
                break;
            case "rate_limited":
                // Only the next retry delay changes. The connection stays open.
                if (retry is { } r2) _backoffMs = Math.Clamp(r2 * 1000, 1000, 3_600_000);
                break;
        }
    }
}
