/*
 * Runs one voice line's WebSocket session to the PBX and carries agent requests, topic watches and
 * file streams over it. A connect attempt gets a ticket through session.open on the line RPC,
 * opens the socket and sends an auth frame, and only then lets queued work out. Each request
 * becomes a Pending entry keyed by id in _pending; _control is the send order of ids, drained by
 * Pump only while Open. On connection loss, user requests wait for the next session, internal ones
 * are dropped, and mutations that already left have their outcome looked up by op.get. The _gen
 * counter turns callbacks from a superseded ticket attempt or socket into no-ops, and all state is
 * touched only inside work posted to _loop.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Voip;

/// <summary>
/// Один экземпляр на голосовую линию.
/// Весь обмен с сокетом — на одном потоке (<see cref="IPaLoop"/>); наружу вызов
/// возвращается мгновенно, результат — колбэком на том же потоке.
/// </summary>
public sealed class PaPhoneSession : IDisposable
{
    public const string Subprotocol = "garvora.phone.v1";
    public const string Path = "/phone";

    /// <summary>
    /// Read again on every Kick, RecoverViaSip and ServerNowMs call, so a null at any of those
    /// moments counts as no line.
    /// </summary>
    private readonly Func<PaRpc?> _line;
    private readonly Func<PbxWssEndpoint?> _endpoint;
    private readonly IPbxSocketFactory _sockets;
    private readonly IPaLoop _loop;
    private readonly Action<string> _log;
    private readonly string _client;
    private readonly PaPhoneSessionTiming _t;
    private readonly Func<long, long> _jitter;

    private IPbxSocket? _socket;
    /// <summary>
    /// Each Kick and Teardown bumps it; ticket and socket callbacks capture the value at creation
    /// and do nothing once it has moved on.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Set by Start and cleared by Stop; Submit, Kick, Backoff, Renew, Resume and the ticket
    /// callback all check it.
    /// </summary>
    private bool _wanted;
    /// <summary>
    /// Index into the backoff ladder; reset to 0 by Start, Resume, a successful open and a 1000
    /// close.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// One slot shared by the backoff wait and the renew timer; whichever is scheduled disposes the
    /// previous one.
    /// </summary>
    private IDisposable? _timer;
    /// <summary>
    /// The 100 ms re-run of Pump, scheduled only while uploads remain.
    /// </summary>
    private IDisposable? _pump;

    /// <summary>
    /// Request ids map to live entries; handlers compare the stored entry by reference, so a late
    /// callback for a finished or replaced entry is ignored.
    /// </summary>
    private readonly Dictionary<string, Pending> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Holds only ids; an id whose entry has left _pending is skipped by Pump.
    /// </summary>
    private readonly LinkedList<string> _control = new();

    public PaPhoneSession(
        Func<PaRpc?> line,
        Func<PbxWssEndpoint?> endpoint,
        IPbxSocketFactory sockets,
        IPaLoop? loop = null,
        Action<string>? log = null,
        string client = "windows",
        PaPhoneSessionTiming? timing = null,
        Func<long, long>? jitter = null)
    {
        _line = line;
        _endpoint = endpoint;
        _sockets = sockets;
        _loop = loop ?? new PaLoop();
        _log = log ?? (_ => { });
        _client = client;
        _t = timing ?? new PaPhoneSessionTiming();
        // Default jitter returns about ms/2 up to ms: for ms = 2000 it is 1000 + GetInt32(1001),
        // giving 1000..2000.
        _jitter = jitter ?? (ms => ms / 2 + RandomNumberGenerator.GetInt32((int)Math.Max(1, ms / 2) + 1));
    }

    // ---- состояние ----

    public PaPhoneSessionState State { get; private set; } = PaPhoneSessionState.Idle;
    /// <summary>Код причины последнего состояния: unavailable | no_endpoint | pin_mismatch | forbidden | revoked | ….</summary>
    public string? Reason { get; private set; }
    /// <summary>Сколько раз сессия успела открыться.</summary>
    public int Opens { get; private set; }

    public event Action<PaPhoneSessionState>? StateChanged;

    public void Start() => _loop.Post(() =>
    {
        _wanted = true;
        // Only Idle or Stopped start a new attempt; in Waiting, Ticket, Connecting or Open the
        // running cycle goes on and only _wanted changes.
        if (State is PaPhoneSessionState.Idle or PaPhoneSessionState.Stopped)
        {
            _attempt = 0;
            Kick();
        }
    });

    /// <summary>Выключатель: закрыть сессию и завершить ожидающие запросы.</summary>
    public void Stop() => _loop.Post(() =>
    {
        // Teardown runs first so Requeue sorts the entries, then FailAll reports outcomes; with
        // _wanted false later Submits get not_connected.
        _wanted = false;
        Teardown("stop", 1000);
        FailAll();
        SetState(PaPhoneSessionState.Idle, null);
    });

    /// <summary>Сменилась конфигурация/аккаунт/эндпоинт: пересоздать.</summary>
    public void Resume(string why) => _loop.Post(() =>
    {
        // Ignored when the session is not wanted; otherwise the socket is closed with 1001 and a
        // fresh attempt starts at the first backoff step.
        if (!_wanted) return;
        _log($"/phone: пересоздание сессии ({why})");
        Teardown(why, 1001);
        _attempt = 0;
        Kick();
    });

    /// <summary>
    /// Only posts Stop, so the teardown happens later on the loop, not inside Dispose.
    /// </summary>
    public void Dispose() => Stop();

    // ---- обмен ----

    /// <summary>
    /// Запрос агента. Исходы — только PaOutcome: NotSent (нет связи/переполнение),
    /// Ok, Failed (отказ АТС), Unknown (мутация ушла, а связь оборвалась до ответа).
    /// Дедлайн наружу не торчит: опрос проводится внутри сессии.
    /// </summary>
    public void Request(string op, JsonObject? a, Action<PaOutcome> cb,
        string? baseRev = null, string? adminRev = null)
        => Submit(op, a, cb, baseRev, adminRev, onData: null);

    /// <summary>
    /// Скачать объект. Байты — в приёмник по мере прихода; терминальный исход — колбэком.
    /// </summary>
    public void Download(string fileRef, long offset, IPaDownloadSink sink, Action<PaOutcome> cb)
    {
        // The offset is sent only when positive, so 0 asks for the whole object.
        var args = new JsonObject { ["ref"] = fileRef };
        if (offset > 0) args["offset"] = offset;
        Submit("file.open", args, cb, null, null, data =>
        {
            // Runs after a successful file.open reply; a positive credit from the mux is granted
            // to the PBX at once.
            if (Streams.CanOpen && Streams.Opened(data, offset, sink) is { } credit)
            {
                if (credit > 0) SendCredit("file.credit",
                    new JsonObject { ["streamId"] = PaJson.Long(data["streamId"]), ["bytes"] = credit });
                return;
            }
            // When the mux cannot take the stream, any streamId in the reply gets file.cancel and
            // the sink is completed as failed.
            var bad = PaJson.Long(data["streamId"]);
            if (bad is { } b) SendCredit("file.cancel", new JsonObject { ["streamId"] = b });
            sink.Complete(false, "bad_open");
        });
    }

    /// <summary>Пользователь ушёл (закрыл страницу и т.п.): поток сбрасывается, АТС получает file.cancel.</summary>
    public void CancelDownload(uint streamId) => _loop.Post(() =>
    {
        // Unknown or non-download ids are ignored, so no file.cancel goes out for them.
        if (!Streams.HasDownload(streamId)) return;
        Streams.Drop(streamId, "cancelled");
        SendCredit("file.cancel", new JsonObject { ["streamId"] = (long)streamId });
    });

    /// <summary>Выгрузить диагностику (до 1 MiB) потоком diag.put.</summary>
    public void UploadDiag(string kind, byte[] bytes, Action<PaOutcome> cb)
    {
        // Limit is 1,048,576 bytes; exactly that size is accepted.
        if (bytes.Length > 1024 * 1024) { cb(new PaOutcome.NotSent("too_large")); return; }
        // Lowercase hex SHA-256 of the whole payload, sent with the size in the diag.put request.
        var digest = Convert.ToHexStringLower(SHA256.HashData(bytes));
        var args = new JsonObject { ["kind"] = kind, ["size"] = bytes.Length, ["sha256"] = digest };
        Submit("diag.put", args, cb, null, null, data =>
        {
            // A missing credit means the full CreditWindow; values are clamped to 0..CreditWindow,
            // so -5 becomes 0.
            var credit = (int)Math.Clamp(PaJson.Long(data["credit"]) ?? PaBinary.CreditWindow, 0, PaBinary.CreditWindow);
            // Only stream ids 1..uint.MaxValue start an upload; otherwise nothing is sent, though
            // the caller still receives Ok.
            if (PaJson.Long(data["streamId"]) is { } s && s is > 0 and <= uint.MaxValue)
                if (Streams.StartUpload((uint)s, bytes, credit)) Pump();
        });
    }

    /// <summary>Выдать потоку выгрузки дополнительное окно.</summary>
    public void GrantUpload(uint streamId, int bytes) => _loop.Post(() =>
    {
        // Pump follows at once so chunks the new grant allows go out.
        Streams.Grant(streamId, bytes);
        Pump();
    });

    /// <summary>Потоки скачивания и выгрузки этой сессии.</summary>
    public PaStreamMux Streams { get; } = new();

    // ---- watch ----

    private readonly Dictionary<string, (HashSet<string> Topics, IPaTopicListener Listener)> _watchers = new(StringComparer.Ordinal);
    /// <summary>
    /// Topic set sent in the last watch.set, used to skip a resend of an unchanged set.
    /// </summary>
    private HashSet<string> _watchSent = [];

    /// <summary>Подключить слушателя набора топиков; пустой набор — отключить в обмене.</summary>
    public void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener)
        => _loop.Post(() =>
        {
            // The topics are copied, so the caller may change its set afterwards without effect.
            if (topics.Count == 0) _watchers.Remove(key);
            else _watchers[key] = (new HashSet<string>(topics, StringComparer.Ordinal), listener);
            SyncWatch();
        });

    /// <summary>
    /// Created on the first SyncWatch while Open and kept across reconnects; Requeue only resets
    /// its in-flight work.
    /// </summary>
    private PaReducer? _reducer;
    /// <summary>
    /// True only after a successful watch.set reply; OnEv drops events while it is false.
    /// </summary>
    private bool _watchActive;

    private void SyncWatch(bool force = false)
    {
        if (State != PaPhoneSessionState.Open) return;
        // Union of every listener's topics; names PaWire.IsTopic rejects are dropped without
        // notice.
        var needed = _watchers.Values.SelectMany(w => w.Topics).Where(PaWire.IsTopic)
            .ToHashSet(StringComparer.Ordinal);
        // Does nothing unless Open; Opened calls it with force, so watches registered offline are
        // sent once a session opens.
        var r = _reducer ??= new PaReducer(needed, _loop.NowMs(), 30000);
        r.SetWatched(needed);
        // With no valid topics, watch.drop goes out only if the PBX currently holds an active
        // watch.
        if (needed.Count == 0)
        {
            if (_watchActive) SendInternal("watch.drop", new JsonObject(), PK.Watch);
            _watchActive = false;
            return;
        }
        // Отданный набор не меняли — повторно watch.set не слать.
        if (!force && _watchActive && r.Topics.Keys.ToHashSet(StringComparer.Ordinal).SetEquals(_watchSent)) return;
        // Records the reducer's tracked keys, which are what watch.set below sends.
        _watchSent = [.. r.Topics.Keys];
        var cursors = new JsonObject();
        foreach (var (t, c) in r.Topics)
            if (c.Epoch is { } e && c.Seq is { } s) cursors[t] = new JsonObject { ["epoch"] = e, ["seq"] = s };
        // Requests a 300-second lease on the watch.
        var a = new JsonObject { ["topics"] = new JsonArray([.. r.Topics.Keys.Select(t => (JsonNode?)t)]), ["leaseSec"] = 300 };
        if (cursors.Count > 0) a["cursors"] = cursors;
        SendInternal("watch.set", a, PK.Watch);
    }

    /// <summary>
    /// Internal requests get read-style ids and no callback; a frame that fails validation is
    /// dropped with only the log from Frame.
    /// </summary>
    private void SendInternal(string op, JsonObject a, PK kind, string? topic = null)
    {
        var id = NextReadId();
        var body = Frame(id, op, a, null, null);
        if (body is null) return;
        var p = new Pending(id, op, body, false, null, kind, topic);
        _pending[id] = p;
        Enqueue(p);
        Pump();
    }

    /// <summary>
    /// Only state.get actions are acted on here; the reducer's other actions are ignored.
    /// </summary>
    private void RunActions(List<PaReducer.Action> acts)
    {
        foreach (var act in acts)
            if (act.Act == "state.get")
                SendInternal("state.get", new JsonObject { ["topic"] = act.Topic }, PK.StateGet, act.Topic);
    }

    /// <summary>
    /// Apply actions go to each distinct listener of the topic; state.get actions send a snapshot
    /// request.
    /// </summary>
    private void Deliver(List<PaReducer.Action> acts, string topic, string? epoch, string? seq, string? rev, JsonObject? data)
    {
        foreach (var act in acts)
        {
            if (act.Act == "apply")
            {
                // A frame counts as a snapshot when the reducer says so or the topic is listed in
                // PaWire.SnapshotTopics.
                var snapshot = act.Why == "snapshot" || PaWire.SnapshotTopics.Contains(topic);
                // Distinct keeps a listener registered under several keys from getting one frame
                // twice.
                foreach (var listener in _watchers.Values.Where(w => w.Topics.Contains(topic))
                             .Select(w => w.Listener).Distinct().ToList())
                {
                    // An empty rev is passed as null; a throwing listener is logged by exception
                    // type and the rest still run.
                    try { listener.OnFrame(topic, epoch, seq, string.IsNullOrEmpty(rev) ? null : rev, data, snapshot); }
                    catch (Exception e) { _log($"/phone: слушатель {topic}: {e.GetType().Name}"); }
                }
                continue;
            }
            if (act.Act == "state.get")
                SendInternal("state.get", new JsonObject { ["topic"] = act.Topic }, PK.StateGet, act.Topic);
        }
    }

    /// <summary>
    /// Sends a watch status ("active" or "refused:code") to every distinct listener, isolating
    /// their exceptions.
    /// </summary>
    private void Notify(string status)
    {
        foreach (var listener in _watchers.Values.Select(w => w.Listener).Distinct().ToList())
        {
            try { listener.OnWatch(status); }
            catch (Exception e) { _log($"/phone: слушатель: {e.GetType().Name}"); }
        }
    }

    // ---- внутренности ----

    private enum PK { User, Watch, StateGet, OpGet, Credit }

    /// <summary>
    /// One request's lifetime: Sent tells whether its frame left on the current socket, SentAtMs
    /// feeds the deadline check, Resends counts read retries.
    /// </summary>
    private sealed class Pending(
        string id, string op, string body, bool mutating,
        Action<PaOutcome>? cb, PK kind, string? topic = null)
    {
        public readonly string Id = id;
        public readonly string Op = op;
        public readonly string Body = body;
        public readonly bool Mutating = mutating;
        public readonly Action<PaOutcome>? Cb = cb;
        public readonly PK Kind = kind;
        public readonly string? Topic = topic;
        public bool Sent;
        public long SentAtMs;
        public int Resends;
        public IDisposable? Timer;
        public Pending? Target;                 // PK.OpGet: чей исход выясняется
        public Action<JsonObject?>? OnData;     // PK.User: данные успешного ответа
    }

    /// <summary>Наружу уходят только PaOutcome: NotSent / Ok / Failed / Unknown.</summary>
    private void Submit(string op, JsonObject? a, Action<PaOutcome> cb,
        string? baseRev, string? adminRev, Action<JsonObject?>? onData)
    {
        // Arguments are cloned on the caller's thread before posting, so the caller may reuse its
        // object; null becomes an empty object.
        var args = a?.DeepClone() as JsonObject ?? new JsonObject();
        _loop.Post(() =>
        {
            // Checks run in order: session wanted, op allowed, queue space, frame valid, size.
            if (!_wanted) { cb(new PaOutcome.NotSent("not_connected")); return; }
            // hello and session.open are refused even when PaWire.Ops lists them.
            if (!PaWire.Ops.Contains(op) || op is "hello" or "session.open")
            {
                cb(new PaOutcome.NotSent("unsupported_op")); return;
            }
            // At most 16 user requests may be outstanding, counting those waiting and those in
            // flight.
            if (_pending.Values.Count(p => p.Kind == PK.User) >= 16)
            { cb(new PaOutcome.NotSent("queue_full")); return; }
            var mutating = PaWire.Mutating.Contains(op);
            // Mutations get a UUIDv7 from server time so op.get can find them by id later; reads
            // get local w-prefixed ids.
            var id = mutating ? PaWire.NewUuidv7(ServerNowMs()) : NextReadId();
            var body = Frame(id, op, args, baseRev, adminRev);
            if (body is null) { cb(new PaOutcome.NotSent("bad_request")); return; }
            // The limit counts UTF-8 bytes of the full frame, 65536 at most.
            if (System.Text.Encoding.UTF8.GetByteCount(body) > 65536)
            { cb(new PaOutcome.NotSent("too_large")); return; }
            var p = new Pending(id, op, body, mutating, cb, PK.User) { OnData = onData };
            _pending[id] = p;
            // If Open, the request is queued now; otherwise it stays in _pending and Opened queues
            // it.
            if (State == PaPhoneSessionState.Open) { Enqueue(p); Pump(); return; }
            // Only these three reasons fail a request at once; Idle or Stopped with any other
            // reason, e.g. forbidden, leaves it waiting.
            if (State is PaPhoneSessionState.Idle or PaPhoneSessionState.Stopped
                && Reason is "unavailable" or "no_endpoint" or "pin_mismatch")
                Finish(p, new PaOutcome.NotSent(Reason));
            // иначе ждём: откроется сессия — запрос уйдёт.
        });
    }

    // ---- носитель: цикл переподключения ----

    private void SetState(PaPhoneSessionState s, string? reason)
    {
        // Reason is updated even when the state is unchanged; StateChanged fires only on a real
        // change and its exceptions are logged.
        Reason = reason;
        if (State == s) return;
        State = s;
        try { StateChanged?.Invoke(s); } catch (Exception e) { _log($"/phone: слушатель состояния: {e.GetType().Name}"); }
    }

    /// <summary>Одна попытка подключения: новый nonce, новый билет.</summary>
    private void Kick()
    {
        // No-op when unwanted, when a socket exists, or while a ticket or connect is already under
        // way.
        if (!_wanted || _socket is not null || State is PaPhoneSessionState.Ticket or PaPhoneSessionState.Connecting)
            return;
        _timer?.Dispose();
        _timer = null;
        var rpc = _line();
        // A missing line or one without the pa-wss-v1 capability leaves the session Idle with no
        // retry scheduled.
        if (rpc is null || !rpc.Capabilities.Has("pa-wss-v1"))
        { SetState(PaPhoneSessionState.Idle, "unavailable"); return; }
        var ep = _endpoint();
        if (ep is null) { SetState(PaPhoneSessionState.Idle, "no_endpoint"); return; }
        // The new generation is captured by the ticket callback and handed on to Connect.
        var gen = ++_gen;
        var nonce = Nonce();
        SetState(PaPhoneSessionState.Ticket, null);
        rpc.Request("session.open", new JsonObject { ["client"] = _client, ["nonce"] = nonce }, o => _loop.Post(() =>
        {
            // A reply from a superseded attempt or after Stop is dropped.
            if (gen != _gen || !_wanted) return;
            switch (o)
            {
                // A valid ticket connects; an Ok of the wrong shape backs off; forbidden, revoked
                // and policy_required stop with no retry; other failures back off with the
                // server's delay; legacy means unavailable.
                case PaOutcome.Ok ok when TicketOf(ok.Data, ep) is { } ticket:
                    Connect(gen, ep, ticket, nonce); break;
                case PaOutcome.Ok:                                              // не та форма — бэкофф
                    Backoff("bad_ticket"); break;
                case PaOutcome.Failed f when f.Code is "forbidden" or "revoked" or "policy_required":
                    SetState(PaPhoneSessionState.Stopped, f.Code); break;
                case PaOutcome.Failed f:
                    Backoff(f.Code, f.RetryAfterMs); break;
                case PaOutcome.NotSent { Reason: "legacy" }:
                    SetState(PaPhoneSessionState.Idle, "unavailable"); break;
                default: Backoff("ticket"); break;
            }
        }));
    }

    private static string? TicketOf(JsonObject d, PbxWssEndpoint ep)
    {
        var t = PaWire.Str(d, "ticket");
        // Ticket must be 32 to 128 characters of A-Z, a-z, 0-9, '_' or '-'; a 31-character ticket
        // is refused.
        if (t is null || !System.Text.RegularExpressions.Regex.IsMatch(t, "^[A-Za-z0-9_-]{32,128}$")) return null;
        if (PaWire.Str(d, "subprotocol") != Subprotocol) return null;
        var url = PaWire.Str(d, "url");                                         // выводим не строкой из ответа:
        // The url field is optional; when present it must match the locally built URL, ignoring
        // case.
        if (url is not null && !string.Equals(url, $"wss://{ep.Host}{Path}", StringComparison.OrdinalIgnoreCase))
            return null;                                                        // злой ответ путь не переносит
        return t;
    }

    private void Connect(int gen, PbxWssEndpoint ep, string ticket, string nonce)
    {
        SetState(PaPhoneSessionState.Connecting, null);
        // Every socket event is posted to the loop and ignored if the generation has moved on.
        _socket = _sockets.Open(ep, Path, Subprotocol, new PbxSocketEvents(
            OnOpen: () => _loop.Post(() => { if (gen == _gen) Opened(ticket, nonce); }),
            OnText: text => _loop.Post(() => { if (gen == _gen) OnText(text); }),
            OnBinary: b => _loop.Post(() => { if (gen == _gen) OnBinary(b); }),
            OnEnd: e => _loop.Post(() => { if (gen == _gen) Ended(e); })));
    }

    /// <summary>Первым кадром — auth; затем в очередь неотправленное и заново подписка на топики.</summary>
    private void Opened(string ticket, string nonce)
    {
        // The auth frame carries the ticket and the same nonce sent with session.open, and must go
        // before any request.
        var auth = new JsonObject { ["p"] = "garvora.phone", ["v"] = 1, ["k"] = "auth", ["ticket"] = ticket, ["nonce"] = nonce }
            .ToJsonString(PaWire.Json);
        // An auth frame over 2048 UTF-8 bytes closes with 1008 and schedules a retry.
        if (System.Text.Encoding.UTF8.GetByteCount(auth) > 2048)
        { Teardown("auth_size", 1008); Backoff("auth_size"); return; }
        _socket!.SendText(auth);
        // Opens counts successful opens; _attempt resets so the next failure starts at the bottom
        // of the ladder.
        Opens++;
        _attempt = 0;
        SetState(PaPhoneSessionState.Open, null);
        _timer?.Dispose();
        // Renew fires RenewLeadMs before SessionMaxMs, never sooner than 1 s; e.g. 600000 and
        // 60000 give 540000 ms.
        _timer = _loop.Later(Math.Max(1000, _t.SessionMaxMs - _t.RenewLeadMs), Renew);
        // Watch entries are left out because SyncWatch(force) below resends the watch set itself.
        foreach (var p in _pending.Values.Where(p => !p.Sent && p.Kind != PK.Watch).ToList()) Enqueue(p);
        // Mutations that already left have their outcome looked up by id instead of being resent.
        foreach (var p in _pending.Values.Where(p => p.Kind == PK.User && p.Mutating && p.Sent).ToList()) Enqueue(MakeOpGet(p));
        _watchActive = false;                                                   // поток АТС новый — seed с нуля
        // Forced so watch.set goes out even when the topic set matches the last one sent.
        SyncWatch(force: true);
        Pump();
    }

    /// <summary>Плановое пересоздание сессии до истечения её срока.</summary>
    private void Renew()
    {
        // Only an open, wanted session renews; the close with 1000 is followed by a fresh ticket.
        if (!_wanted || State != PaPhoneSessionState.Open) return;
        Teardown("renew", 1000);
        Kick();
    }

    private void Ended(PbxSocketEnd e)
    {
        // The socket is cleared and entries requeued before the end reason picks the next state.
        _socket = null;
        Requeue();
        switch (e)
        {
            // A pin mismatch stops the session with no retry.
            case PbxSocketEnd.Rejected { PinMismatch: true } r:
                _log($"/phone: сертификат АТС не совпал с пином — сессии нет ({r.Detail})");
                SetState(PaPhoneSessionState.Stopped, "pin_mismatch");
                break;
            // A rejected handshake with a status backs off as "http_" plus the code, e.g.
            // http_503; without one as "connect".
            case PbxSocketEnd.Rejected r:
                Backoff(r.Status is { } status
                    ? "http_" + status.ToString(System.Globalization.CultureInfo.InvariantCulture)
                    : "connect"); break;
            // A normal close reconnects at once, starting from the first backoff step.
            case PbxSocketEnd.Closed { Code: 1000 }:                            // плановое «до свидания»
                _attempt = 0;
                Kick();
                break;
            case PbxSocketEnd.Closed { Code: 1008 } c:                          // АТС отказала в сессии: повтор тем
                _log($"/phone: АТС закрыла сессию ({c.Reason ?? "policy"})");   // же билетом даст то же самое
                SetState(PaPhoneSessionState.Stopped, c.Reason ?? "policy");
                break;
            // Any other close backs off with its reason, or "network" when none is given.
            case PbxSocketEnd.Closed c:
                Backoff(c.Reason ?? "network"); break;
        }
    }

    private void Backoff(string why, long? retryAfterMs = null)
    {
        _socket?.Close(1000, null);
        _socket = null;
        // Stop may have run meanwhile; then the session goes Idle with the reason and no timer.
        if (!_wanted) { SetState(PaPhoneSessionState.Idle, why); return; }
        var ladder = _t.BackoffMs;
        // The ladder index is capped at its last step: ladder [1000, 2000, 5000] with _attempt 7
        // uses 5000, jittered to 2500..5000; a server RetryAfterMs skips the jitter.
        var wait = retryAfterMs ?? _jitter(ladder[Math.Min(_attempt, ladder.Count - 1)]);
        _attempt++;
        SetState(PaPhoneSessionState.Waiting, why);
        _timer?.Dispose();
        // The wait is clamped to 0.5–300 s, so a 100 ms RetryAfterMs becomes 500 ms.
        _timer = _loop.Later(Math.Clamp(wait, 500, 300_000), () =>
        {
            _timer = null;
            // Start, Resume or Stop may have changed the state during the wait; only a
            // still-waiting session retries.
            if (State == PaPhoneSessionState.Waiting) Kick();
        });
    }

    private void Teardown(string why, int code)
    {
        _gen++;                                                                 // собранное по старому не дойдёт
        // Both the renew/backoff timer and the upload re-pump are cancelled.
        _timer?.Dispose();
        _timer = null;
        _pump?.Dispose();
        _pump = null;
        // Колбэки старого сокета гасятся поколением.
        _socket?.Close(code, why);
        _socket = null;
        Requeue();
        // Waiting, Stopped and Idle keep their state and reason; only active states drop to Idle.
        if (State is PaPhoneSessionState.Ticket or PaPhoneSessionState.Connecting or PaPhoneSessionState.Open)
            SetState(PaPhoneSessionState.Idle, why);
    }

    /// <summary>Связь потеряна: служебные запросы снимаются, пользовательские ждут новой сессии; ушедшие мутации выясняются по SIP.</summary>
    private void Requeue()
    {
        // Control ids and the watch are tied to the old socket; streams end with session_closed.
        _control.Clear();
        _watchActive = false;
        Streams.DropAll("session_closed");
        _reducer?.ResetInFlight();
        foreach (var p in _pending.Values.ToList())
        {
            p.Timer?.Dispose();
            p.Timer = null;
            // Internal entries are dropped: Opened rebuilds watches, and lookups and credits
            // belong to the old session.
            if (p.Kind != PK.User) { _pending.Remove(p.Id); continue; }
            // Mutations that already left are not resent; their outcome is looked up.
            if (p.Mutating && p.Sent) { RecoverViaSip(p); continue; }
            // Unsent or read requests are marked unsent, so Opened queues them again, including
            // reads that had left.
            p.Sent = false;
        }
    }

    /// <summary>Мутация ушла, а связь оборвалась: исход выясняется через op.get по линии.</summary>
    private void RecoverViaSip(Pending p)
    {
        // Sent is cleared first. With no connected line it is set again so the mutation stays
        // marked as sent and its outcome is looked up once the session opens.
        p.Sent = false;
        var rpc = _line();
        if (rpc is null || !rpc.Capabilities.Connected) { p.Sent = true; return; }
        p.Sent = true;
        // The lookup goes over the line RPC by the mutation's id, so it can run while the socket
        // is down.
        rpc.OpGet(p.Id, o => _loop.Post(() =>
        {
            // Finish, a deadline or a later reconnect may already have settled this entry.
            if (!_pending.TryGetValue(p.Id, out var cur) || !ReferenceEquals(cur, p)) return;
            switch (o)
            {
                case PaOutcome.Ok { Data: var d } when PaWire.ValidOpRecord(d)
                    && PaWire.Str(d["id"]) == p.Id:
                    OpGetStep(p, found: true, PaWire.Str(d["state"]), null, d); break;
                case PaOutcome.Failed f:
                    OpGetStep(p, found: false, null, f.Code, null); break;
                // Neither a record nor a refusal: the lookup moves to op.get on the socket if it
                // is open now.
                default: p.Sent = false;
                    if (State == PaPhoneSessionState.Open)
                    {
                        Enqueue(MakeOpGet(p));
                        Pump();
                    }
                    break;
            }
        }));
    }

    private void FailAll()
    {
        // Sent mutations may have run, so they report Unknown; everything else reports NotSent
        // cancelled; internal entries vanish.
        foreach (var p in _pending.Values.ToList())
        {
            if (p.Kind != PK.User) { _pending.Remove(p.Id); continue; }
            Finish(p, p.Mutating && p.Sent
                ? new PaOutcome.Unknown("closed")
                : new PaOutcome.NotSent("cancelled"));
        }
        _control.Clear();
    }

    /// <summary>
    /// Credit and cancel frames are fire-and-forget: Send removes them from _pending, and while not
    /// Open they wait only until Requeue drops them.
    /// </summary>
    private void SendCredit(string op, JsonObject a)
    {
        var id = NextReadId();
        var body = Frame(id, op, a, null, null);
        if (body is null) return;
        var rec = new Pending(id, op, body, false, null, PK.Credit);
        _pending[id] = rec;
        if (State == PaPhoneSessionState.Open) { Enqueue(rec); Pump(); }
    }

    private string? Frame(string id, string op, JsonObject a, string? baseRev, string? adminRev)
    {
        // Envelope shared by every outgoing request; baseRev and adminRev are added only when
        // given.
        var o = new JsonObject { ["p"] = "garvora.phone", ["v"] = 1, ["k"] = "req", ["id"] = id, ["op"] = op, ["a"] = a };
        if (baseRev is not null) o["baseRev"] = baseRev;
        if (adminRev is not null) o["adminRev"] = adminRev;
        // The built frame is parsed with the client-to-server grammar; a failing frame returns
        // null and logs its reason.
        var body = o.ToJsonString(PaWire.Json);
        // Кадр проверяем той же грамматикой до отправки.
        if (PaWire.Parse(System.Text.Encoding.UTF8.GetBytes(body), PaTransport.Wss, PaDir.C2S) is PaParsed.Bad bad)
        { _log($"/phone: {op} не собран ({bad.Reason})"); return null; }
        return body;
    }

    /// <summary>Время сервера для id мутаций: от линии, иначе локальное.</summary>
    private long ServerNowMs() => _line()?.ServerWallMs ?? _loop.WallMs();

    private int _idSeq;
    /// <summary>
    /// Random per-session prefix with '-' and '_' mapped to 'x' and 'y'; read ids look like "w" +
    /// prefix + 1, 2, 3….
    /// </summary>
    private readonly string _idPrefix = Digest.Token(4).ToLowerInvariant().Replace('-', 'x').Replace('_', 'y');
    private string NextReadId() => "w" + _idPrefix + (++_idSeq).ToString(System.Globalization.CultureInfo.InvariantCulture);

    /// <summary>
    /// 16 random bytes as unpadded URL-safe Base64, 22 characters.
    /// </summary>
    private static string Nonce() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(16))
        .TrimEnd('=').Replace('+', '-').Replace('/', '_');

    // ---- входящие кадры ----

    private void OnText(string text)
    {
        // Only res and ev frames are handled; frames failing the server-to-client grammar are
        // logged by code and dropped.
        switch (PaWire.Parse(System.Text.Encoding.UTF8.GetBytes(text), PaTransport.Wss, PaDir.S2C))
        {
            case PaParsed.Ok { Frame: var f }:
                if (PaWire.Str(f["k"]) == "res") OnRes(f);
                else if (PaWire.Str(f["k"]) == "ev") OnEv(f);
                break;
            case PaParsed.Bad bad:
                _log($"/phone: кадр АТС отвергнут ({bad.Code})");
                break;
        }
    }

    private void OnRes(JsonObject f)
    {
        // Replies to unknown ids (finished, timed out, or credits) are ignored; the deadline timer
        // stops first.
        if (!_pending.TryGetValue(PaWire.Str(f["id"])!, out var p)) return;
        p.Timer?.Dispose();
        // The parser has already accepted the frame, so ok is read as present.
        var ok = f["ok"]!.GetValue<bool>();
        var data = f["data"] as JsonObject;
        var err = f["err"] as JsonObject;
        switch (p.Kind)
        {
            case PK.User:
                // A success without data still yields Ok with an empty object.
                Finish(p, ok ? new PaOutcome.Ok(data ?? new JsonObject()) : FailedOf(err));
                return;
            // The lookup counts only if its target is still the same pending entry and the
            // record's id is the target's id; otherwise it is not found with the error code or
            // not_found.
            case PK.OpGet:
                _pending.Remove(p.Id);
                if (p.Target is not { } target || !_pending.TryGetValue(target.Id, out var cur) || !ReferenceEquals(cur, target))
                    return;
                if (ok && data is not null && PaWire.ValidOpRecord(data) && PaWire.Str(data["id"]) == target.Id)
                    OpGetStep(target, found: true, PaWire.Str(data["state"]), null, data);
                else
                    OpGetStep(target, found: false, null, PaWire.Str(err, "code") ?? "not_found", null);
                return;
            case PK.Watch:
                _pending.Remove(p.Id);
                // watch.drop never leaves the watch active, even when it succeeds.
                _watchActive = ok && p.Op != "watch.drop";
                Notify(ok ? "active" : "refused:" + PaWire.NormalizeErr(PaWire.Str(err, "code")));
                // After a successful watch, topics with unknown state are resynced through
                // state.get.
                if (ok && _reducer is { } reducer) RunActions(reducer.ResyncUnknown("watch"));
                return;
            case PK.StateGet:
                _pending.Remove(p.Id);
                if (p.Topic is not { } topic || _reducer is not { } red) return;
                // The snapshot is accepted only if topic matches and epoch, seq and snapshot have
                // the expected forms; otherwise the reducer is told the request was lost.
                if (ok && data is not null && PaWire.Str(data["topic"]) == topic
                    && PaWire.Str(data["epoch"]) is { } epoch && PaWire.Epoch.IsMatch(epoch)
                    && PaWire.Str(data["seq"]) is { } seq && PaWire.Counter.IsMatch(seq)
                    && data["snapshot"] is JsonObject snap)
                {
                    Deliver(red.StateGot(_loop.NowMs(), topic, epoch, seq), topic, epoch, seq, PaWire.Str(data["rev"]), snap);
                    return;
                }
                red.StateGetLost(_loop.NowMs(), topic);
                return;
            default:
                _pending.Remove(p.Id);
                return;
        }
    }

    private void OnEv(JsonObject f)
    {
        // Events are dropped without a reducer or while no watch is active.
        if (_reducer is not { } r || !_watchActive) return;
        var topic = PaWire.Str(f["topic"]);
        var epoch = PaWire.Str(f["epoch"]);
        var seq = PaWire.Str(f["seq"]);
        var data = (JsonObject?)f["data"];
        // The reducer decides per event whether to apply it or fetch a snapshot.
        Deliver(r.Ev(_loop.NowMs(), topic, epoch, seq, data), topic!, epoch, seq, PaWire.Str(f["rev"]), data);
    }

    private void OnBinary(byte[] frame)
    {
        // The mux reads the binary frame and says whether to ignore it, cancel its stream, or
        // grant more credit.
        var (streamId, credit, cancel, ignore) = Streams.OnBinary(frame);
        if (ignore) return;
        if (cancel)
        {
            SendCredit("file.cancel", new JsonObject { ["streamId"] = (long)streamId });
            return;
        }
        if (credit > 0)
            SendCredit("file.credit", new JsonObject { ["streamId"] = (long)streamId, ["bytes"] = credit });
    }

    private static PaOutcome.Failed FailedOf(JsonObject? err)
    {
        var code = PaWire.NormalizeErr(PaWire.Str(err, "code"));
        var rev = PaWire.Str(err, "currentRev");
        // retryAfterMs is read as a number and truncated: 1500.7 gives 1500.
        long? retryAfterMs = err?["retryAfterMs"] is JsonValue v && v.TryGetValue<double>(out var ms) ? (long)ms : null;
        return new PaOutcome.Failed(code, string.IsNullOrEmpty(rev) ? null : rev, retryAfterMs, err?["details"] as JsonObject);
    }

    // ---- очередь исходящих ----

    private void Enqueue(Pending p)
    {
        // An id already waiting is not queued twice.
        if (_control.Contains(p.Id)) return;                                    // уже на отправку
        // Body.Length counts UTF-16 characters of the frames waiting in _control.
        var buffered = _control.Sum(id => _pending.TryGetValue(id, out var q) ? q.Body.Length : 0);
        // Overflow on QueueFrames or QueueBytes fails a user request with queue_full and drops an
        // internal one.
        if (_control.Count >= _t.QueueFrames
            || buffered + p.Body.Length > _t.QueueBytes)
        {
            if (p.Kind == PK.User) Finish(p, new PaOutcome.NotSent("queue_full")); else _pending.Remove(p.Id);
            return;
        }
        _control.AddLast(p.Id);
    }

    /// <summary>
    /// Token bucket for upload bytes: last refill time and bytes currently allowed.
    /// </summary>
    private long _uploadAllowanceAt;
    private long _uploadAllowance;

    private void Pump()
    {
        // Nothing goes out unless Open with a live socket; queued work waits for the next Pump.
        if (State != PaPhoneSessionState.Open || _socket is not { } s) return;
        while (true)
        {
            var sent = false;
            // Each pass sends at most one control frame and one upload chunk, so uploads never
            // starve requests; the loop ends when a pass sends nothing.
            if (_control.First is { } head)
            {
                _control.RemoveFirst();
                // An id whose entry is already gone is skipped.
                if (!_pending.TryGetValue(head.Value, out var p)) continue;
                Send(s, p);
                sent = true;
            }
            // A chunk goes out only when the bucket holds the 32780 asked for, or one second's
            // allowance if that is less.
            if (Streams.Uploads > 0 && UploadAllowed(32780))
                if (Streams.NextChunk() is (_, var chunk, _))
                {
                    _uploadAllowance -= chunk.Length;
                    s.SendBinary(chunk);
                    sent = true;
                }
            if (!sent) break;
        }
        // While uploads remain, Pump re-runs every 100 ms to spend the refilled allowance.
        if (Streams.Uploads > 0 && _pump is null)
            _pump = _loop.Later(100, () => { _pump = null; this.Pump(); });
    }

    private bool UploadAllowed(int need)
    {
        // Refill is elapsed ms × rate / 1000, capped at one second's worth: at 100000 B/s, 200 ms
        // adds 20000.
        var now = _loop.NowMs();
        _uploadAllowance = Math.Min(_t.UploadBytesPerSec,
            _uploadAllowance + (now - _uploadAllowanceAt) * _t.UploadBytesPerSec / 1000);
        _uploadAllowanceAt = now;
        // Capping the need at the rate lets a chunk pass even when the per-second rate is below
        // the asked amount.
        return _uploadAllowance >= Math.Min(need, _t.UploadBytesPerSec);
    }

    private void Send(IPbxSocket s, Pending p)
    {
        p.Sent = true;
        p.SentAtMs = _loop.NowMs();
        p.Timer?.Dispose();
        // Mutations get 5 s before the deadline check, other requests 3 s.
        var limit = p.Mutating ? 5000 : 3000;
        // Credits expect no tracked reply, so they leave _pending the moment they are sent.
        if (p.Kind == PK.Credit) _pending.Remove(p.Id);
        else p.Timer = _loop.Later(limit, () => OnDeadline(p));
        s.SendText(p.Body);
    }

    /// <summary>Истёк срок ответа: ждать, выяснить исход через op.get, повторить чтение или сдаться.</summary>
    private void OnDeadline(Pending p)
    {
        // A deadline for an entry already settled or replaced does nothing.
        if (!_pending.TryGetValue(p.Id, out var cur) || !ReferenceEquals(cur, p)) return;
        var now = _loop.NowMs();
        switch (PaRecovery.Deadline(p.Op, p.Mutating, p.Id, p.SentAtMs, now))
        {
            // Wait re-checks every 500 ms.
            case PaRecovery.Step.Wait:
                p.Timer = _loop.Later(500, () => OnDeadline(p));
                return;
            case PaRecovery.Step.OpGet:
                Enqueue(MakeOpGet(p));
                Pump();
                return;
            // Only user reads are resent, up to ReadResends times.
            case PaRecovery.Step.Resend when p.Kind == PK.User && p.Resends < _t.ReadResends:
                p.Resends++;
                Enqueue(p);
                Pump();
                return;
            // When out of options, a user request fails with no_response; an internal one is
            // dropped, and a lost state.get is reported to the reducer.
            default:
                if (p.Kind == PK.User) { Finish(p, new PaOutcome.NotSent("no_response")); return; }
                _pending.Remove(p.Id);
                if (p.Kind == PK.StateGet && p.Topic is { } t) _reducer?.StateGetLost(_loop.NowMs(), t);
                return;
        }
    }

    private Pending MakeOpGet(Pending target)
    {
        // The lookup is registered in _pending but not queued; each caller enqueues and pumps it.
        var id = NextReadId();
        var body = Frame(id, "op.get", new JsonObject { ["id"] = target.Id }, null, null)!;
        var p = new Pending(id, "op.get", body, false, null, PK.OpGet) { Target = target };
        _pending[id] = p;
        return p;
    }

    private void OpGetStep(Pending t, bool found, string? state, string? code, JsonObject? rec)
    {
        // PaRecovery turns the lookup result into the next step for the mutation.
        switch (PaRecovery.OpGet(t.Op, t.Id, ServerNowMs(), found, state, code))
        {
            case PaRecovery.Step.Done:                                          // запись = исход
                // The record's state picks the outcome: failed uses its err, superseded_by_policy
                // becomes policy_changed, anything else is Ok with the record.
                Finish(t, PaWire.Str(rec!["state"]) switch
                {
                    "failed" => FailedOf(rec!["err"] as JsonObject),
                    "superseded_by_policy" => new PaOutcome.Failed("policy_changed"),
                    _ => new PaOutcome.Ok(rec!),
                });
                return;
            case PaRecovery.Step.Indeterminate:
                Finish(t, new PaOutcome.Unknown("indeterminate"));
                return;
            case PaRecovery.Step.Resend:                                        // not_started: мутация не случилась
                // The mutation never started, so it is sent again, now or when the next session
                // opens.
                t.Sent = false;
                if (State == PaPhoneSessionState.Open) { Enqueue(t); Pump(); }
                return;
            // GiveUp fails the request with the code PaRecovery chose.
            case PaRecovery.Step.GiveUp give:
                Finish(t, new PaOutcome.Failed(give.Code));
                return;
        }
    }

    /// <summary>Гонка с истечением: первый исход побеждает.</summary>
    private void Finish(Pending p, PaOutcome o)
    {
        // Only the first outcome counts: the entry must still be the stored one, and it is removed
        // from _pending and _control before any callback runs.
        if (!_pending.TryGetValue(p.Id, out var cur) || !ReferenceEquals(cur, p)) return;
        _pending.Remove(p.Id);
        _control.Remove(p.Id);
        p.Timer?.Dispose();
        // On Ok, OnData runs before the caller's callback, and exceptions from either are logged
        // without stopping the other.
        if (o is PaOutcome.Ok ok) try { p.OnData?.Invoke(ok.Data); } catch (Exception e)
                { _log($"/phone: {p.Op}: {e.GetType().Name}"); }
        if (p.Cb is { } cb) try { cb(o); } catch (Exception e) { _log($"/phone: обработчик {p.Op}: {e.GetType().Name}"); }
    }
}
