/*
 * Keeps one cloud socket open for a paired intercom. It connects, authenticates with an id token,
 * and checks that the relay confirms the icom1 extension. It then joins the pair and pings on a
 * timer. Outgoing commands become IcomCmd records in a priority queue, and Pump sends them only
 * while an in-flight slot is free; a reply matched by requestId completes the command's task,
 * while deadlines, retries and slot release run on timers from the injected TimeProvider. Each
 * socket and command carries the generation held in _gen, so callbacks and commands from an older
 * socket are dropped or failed. Replies and icom.* events are folded into an immutable
 * IcomLinkState through Set, and signalling messages go out through the Signal event.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Garvora.Voip.Cloud;

namespace Garvora.Voip.Intercom;

/// <summary>
/// Гостевой интерком: канал управления парой через облачный сокет. Команды уходят кадрами
/// vc.icom, состояние пары приходит ответами и событиями icom.*.
/// </summary>
public sealed partial class IcomLink : IDisposable
{
    /// <summary>
    /// Requested in the auth frame and required back in the ext array of auth.ok; if the relay
    /// omits it, the link stops with code caps_required.
    /// </summary>
    public const string Ext = "icom1";

    /// <summary>Дедлайн команды по умолчанию.</summary>
    public static readonly TimeSpan CmdTimeout = TimeSpan.FromSeconds(8);

    /// <summary>Паузы переподключения, мс: 1с, 2с, 5с, 10с, 30с.</summary>
    private static readonly int[] Backoff = { 1000, 2000, 5000, 10000, 30000 };

    /// <summary>Сколько держится слот в полёте на YC.</summary>
    public static readonly TimeSpan SlotYc = TimeSpan.FromMilliseconds(2500);

    /// <summary>Сколько держится слот в полёте на AWS.</summary>
    public static readonly TimeSpan SlotAws = TimeSpan.FromSeconds(8);

    /// <summary>Пауза перед повтором команды релею.</summary>
    public static readonly TimeSpan RetryYc = TimeSpan.FromSeconds(2);
    /// <summary>
    /// AWS counterpart of RetryYc; Pump picks between them by the cloud name reported in auth.ok.
    /// </summary>
    public static readonly TimeSpan RetryAws = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Passed to Op as the turn deadline in place of CmdTimeout, so TurnAsync gives up after four
    /// seconds rather than eight.
    /// </summary>
    public static readonly TimeSpan TurnWait = TimeSpan.FromSeconds(4);

    /// <summary>В полёте одновременно: YC=1, AWS=16.</summary>
    public const int MaxInflightYc = 1;
    /// <summary>
    /// Pump reads the cap on every pass; until auth.ok sets _cloud it is empty, IsYc is false and
    /// the AWS limit applies.
    /// </summary>
    public const int MaxInflightAws = 16;

    /// <summary>
    /// Guards the queue, the pending and slot maps, the socket reference, the generation, the flags
    /// and the timers; Enqueue, Pump, Finish and FailFlow take no lock of their own and are called
    /// with it held.
    /// </summary>
    private readonly Lock _lock = new();
    private readonly IcomConfig _cfg;
    /// <summary>
    /// Called once per opened socket; a thrown error or an empty token makes OnOpen close the
    /// socket with no_token instead of sending auth.
    /// </summary>
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly ICloudSocketFactory _sockets;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;

    /// <summary>
    /// Cleared before the socket is closed in Stop, Reconnect and the shutdown paths, so late
    /// callbacks and the ping timer find no socket.
    /// </summary>
    private ICloudSocket? _ws;
    /// <summary>
    /// Bumped by each Connect and each teardown; socket callbacks capture the value at open time
    /// and each IcomCmd records it, so anything carrying an older number is ignored or failed.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Index into Backoff, reset by Start and by each auth.ok; six failures in a row wait 1000,
    /// 2000, 5000, 10000, 30000 and again 30000 ms.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// One counter for all request ids: commands get an i prefix, pings a pg prefix.
    /// </summary>
    private int _req;
    private bool _started;
    /// <summary>
    /// True only between auth.ok and the next teardown; Op refuses every command while it is false.
    /// </summary>
    private bool _authed;
    private ITimer? _ping;
    private ITimer? _retry;
    /// <summary>
    /// Cloud name from auth.ok; the value yc selects the tighter slot, retry and in-flight limits.
    /// </summary>
    private string _cloud = "";

    /// <summary>Команда в очереди. i-команды (join, mode, lang, turn, talk) идут перед хвостом
    /// signal; signal встаёт в конец очереди, внутри signal — FIFO.</summary>
    private sealed class IcomCmd
    {
        public readonly string Op;
        public readonly JsonObject? Fields;
        public readonly int Gen;
        public readonly int Prio;          // 0 i-команда, 1 signal
        /// <summary>
        /// Starts at RetriesOf(op) and is decremented by OnRetry each time the command is queued
        /// again.
        /// </summary>
        public int RetriesLeft;
        public readonly List<string> Ids = new();   // requestId всех отправленных попыток
        /// <summary>
        /// Set once by Finish; a finished command can still sit in the queue, where Pump skips it
        /// instead of sending it.
        /// </summary>
        public bool Done;
        public long SentAt;                // таймстамп ПЕРВОЙ отправки — диагностика слота
        /// <summary>
        /// Fails the whole command with TimeoutException, however many attempts are in flight.
        /// </summary>
        public ITimer? Deadline;
        /// <summary>
        /// Re-armed on every send while retries remain, so each attempt gets its own pause before
        /// the next one.
        /// </summary>
        public ITimer? RetryTimer;
        /// <summary>
        /// Asynchronous continuations keep awaiting code from running inline inside Finish, which
        /// is usually called with _lock held.
        /// </summary>
        public readonly TaskCompletionSource<JsonElement> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

        public IcomCmd(string op, JsonObject? fields, int gen, int retries)
        {
            Op = op; Fields = fields; Gen = gen;
            // Only signal commands go to the tail group in Enqueue; every other op counts as an
            // i-command.
            Prio = op == "signal" ? 1 : 0;
            RetriesLeft = retries;
        }
    }

    /// <summary>
    /// Commands waiting for a slot: the i-commands first, then the signals in arrival order.
    /// </summary>
    private readonly List<IcomCmd> _queue = new();
    /// <summary>
    /// Maps every requestId sent for a command, retries included, to that command, so a reply to
    /// any attempt completes it.
    /// </summary>
    private readonly Dictionary<string, IcomCmd> _pending = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ITimer> _inflight = new(StringComparer.Ordinal); // requestId→таймер слота
    /// <summary>
    /// Mode asked for by a Point client; it is re-sent after a join whose view disagrees, and
    /// cleared by Stop and icom.ended.
    /// </summary>
    private bool? _wantMode;
    private bool IsYc => _cloud == "yc";

    /// <summary>Число повторов команды релею.</summary>
    public static int RetriesOf(string op) => op switch
    {
        "join" or "mode" or "lang" => 3,
        "turn" => 1,
        _ => 0, // render / talk / signal
    };

    /// <summary>Состояние потока команд: облако, команд в полёте, команд в очереди.</summary>
    public (string Ctl, int Inf, int Docked) Flow
    {
        // Counts only commands not yet Done, because finished ones can stay in the queue until
        // Pump removes them.
        get { lock (_lock) return (_cloud, _inflight.Count, _queue.Count(c => !c.Done)); }
    }

    /// <summary>
    /// Replaced only through Set, which raises Changed only when the new value differs.
    /// </summary>
    public IcomLinkState State { get; private set; } = IcomLinkState.Off;
    public event Action<IcomLinkState>? Changed;
    public event Action<IcomSignal>? Signal;

    public IcomLink(IcomConfig cfg, Func<CancellationToken, Task<string>> idToken,
        ICloudSocketFactory? sockets = null, TimeProvider? time = null, Action<string>? log = null)
    {
        _cfg = cfg;
        _idToken = idToken;
        _sockets = sockets ?? new ClientWebSocketCloudSockets(10000, 65536);
        // All timers and elapsed-time checks in the class go through this provider.
        _time = time ?? TimeProvider.System;
        _log = log ?? (_ => { });
    }

    public IcomConfig Config => _cfg;
    public void Start()
    {
        // A second Start while already started does nothing; a fresh start resets the backoff
        // index.
        lock (_lock) { if (_started) return; _started = true; _attempt = 0; }
        Connect();
    }

    public void Stop()
    {
        ICloudSocket? ws;
        lock (_lock)
        {
            if (!_started) return;
            _started = false;
            _wantMode = null; // клиент снял просьбу о режиме — иначе join восстановит её
            ws = _ws;
            _ws = null;
            // Bumping the generation turns callbacks of the closed socket and all queued commands
            // stale.
            _gen++;
            StopTimers();
        }
        // подтверждённый вход снимается явным leave
        if (ws != null && _authed) ws.Send(Frame("leave", null));
        // Closing happens after the socket was detached, so the resulting OnClose fails the
        // generation check and schedules no retry.
        ws?.Close(1000, "leave");
        _authed = false;
        // Fails every queued and pending command at once with IOException instead of waiting for
        // its deadline.
        FailWaiting();
        Set(State with { Status = IcomLinkStatus.Off, PeerPresent = false, PeerTalk = false });
    }

    public void Dispose() => Stop();

    // ─── команды ───

    /// <summary>Режим запоминается только для роли Point и восстанавливается после join.</summary>
    public void SetMode(bool on)
    {
        lock (_lock) if (_cfg.Role == IcomRole.Point) _wantMode = on;
        // Op returns null when not joined, and LogFailure then returns at once; a Point client's
        // wish is still kept for the next join.
        LogFailure(Op("mode", new JsonObject { ["on"] = on }));
    }

    public bool? WantMode { get { lock (_lock) return _wantMode; } }

    /// <summary>Команда без приёмника должна быть наблюдаема: отказ по таймауту или обрыву пишется в лог.</summary>
    private async Task LogFailure(IcomCmd? cmd)
    {
        if (cmd == null) return;
        try { await cmd.Tcs.Task.ConfigureAwait(false); }
        catch (Exception e) when (e is TimeoutException or IOException)
        { _log($"интерком: {cmd.Op} без ответа ({cmd.Ids.Count} попыт.) — {e.GetType().Name}"); }
    }

    /// <summary>Submit a new explicit state. Null/empty language payload must be allowed so staff can clear.</summary>
    public void SetLang(string? lang, string source)
    {
        var fields = new JsonObject { ["langSource"] = source };
        // For source clear, or for an empty language, the lang key is left out of the frame.
        if (source != "clear" && !string.IsNullOrEmpty(lang)) fields["lang"] = lang;
        _ = Op("lang", fields);

        // Local state is updated even when Op sent nothing; a detected language never overrides a
        // picked or staff-set one, so picked de followed by detected fr stays de.
        if (source is "picked" or "by_staff") Set(State with { GuestLang = lang, GuestLangSource = source });
        else if (source == "clear") Set(State with { GuestLang = null, GuestLangSource = null });
        else if (source == "staff") Set(State with { StaffLang = lang });
        else if (source == "detected" && State.GuestLangSource is not ("picked" or "by_staff"))
            Set(State with { GuestLang = lang, GuestLangSource = source });
    }

    public void Talk(bool on)
    {
        // Turning talk on is dropped locally unless the pair's mode is on; turning it off is
        // always sent.
        if (on && !State.Mode) return;
        _ = Op("talk", new JsonObject { ["on"] = on });
    }

    public void SendSignal(int mediaEpoch, string signal, string? sdp, JsonNode? candidate)
    {
        var f = new JsonObject { ["mediaEpoch"] = mediaEpoch, ["signal"] = signal };
        if (!string.IsNullOrEmpty(sdp)) f["sdp"] = sdp;
        if (candidate != null) f["candidate"] = candidate.DeepClone(); // не делить родителя со снимком
        _ = Op("signal", f);
    }

    /// <summary>Запрос TURN-серверов. Любой отказ → пустой список.</summary>
    public async Task<IReadOnlyList<IceServer>> TurnAsync(CancellationToken ct = default)
    {
        // команда не ушла (нет сокета или входа) — сразу пустой список
        var cmd = Op("turn", null, TurnWait);
        if (cmd == null) return Array.Empty<IceServer>();
        try
        {
            // WaitAsync lets the caller cancel early, while the command's own deadline stays
            // TurnWait.
            var m = await cmd.Tcs.Task.WaitAsync(ct).ConfigureAwait(false);
            // A reply that carries any error code is treated as a refusal and yields no servers.
            if (Str(m, "code") is { Length: > 0 }) return Array.Empty<IceServer>();
            return m.TryGetProperty("icom", out var v) ? IceOf(v) : Array.Empty<IceServer>();
        }
        catch (Exception e) when (e is TimeoutException or OperationCanceledException or IOException)
        { return Array.Empty<IceServer>(); }
    }

    /// <summary>
    /// Reads iceServers from the icom object of a turn reply; a missing or non-array list gives an
    /// empty result.
    /// </summary>
    public static IReadOnlyList<IceServer> IceOf(JsonElement b)
    {
        var res = new List<IceServer>();
        if (!b.TryGetProperty("iceServers", out var arr) || arr.ValueKind != JsonValueKind.Array) return res;
        // Values above 1e11 are taken as milliseconds, smaller ones as seconds: 1700000000 becomes
        // 1700000000000 ms, while 1700000000000 is used as is.
        DateTimeOffset? exp = b.TryGetProperty("expiresAt", out var ea) && ea.ValueKind == JsonValueKind.Number
            ? DateTimeOffset.FromUnixTimeMilliseconds(ea.GetInt64() > 1e11 ? ea.GetInt64() : ea.GetInt64() * 1000)
            : null;
        foreach (var s in arr.EnumerateArray())
        {
            // Entries that are not objects or lack urls are skipped.
            if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("urls", out var urls)) continue;
            // urls may be one string or an array; non-string array items are dropped.
            var list = urls.ValueKind == JsonValueKind.String ? new List<string> { urls.GetString()! }
                : urls.ValueKind == JsonValueKind.Array ? urls.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                : new List<string>();
            // Servers left with no URL are omitted; every server shares the one expiry read above.
            if (list.Count > 0) res.Add(new IceServer(list, Str(s, "username"), Str(s, "credential"), exp));
        }
        return res;
    }

    private IcomCmd? Op(string op, JsonObject? fields, TimeSpan? timeout = null)
    {
        IcomCmd? cmd;
        lock (_lock)
        {
            // No socket, no auth, or not joined (join itself excepted) means nothing is queued and
            // the caller gets null.
            if (_ws == null || !_authed || (op != "join" && State.Status != IcomLinkStatus.Joined)) return null;
            cmd = new IcomCmd(op, fields, _gen, RetriesOf(op));
            // Reading t.Exception marks a failed task as observed, so an unawaited command that
            // fails raises no unobserved-task exception.
            _ = cmd.Tcs.Task.ContinueWith(t => t.Exception, CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously | TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled,
                TaskScheduler.Default);
            // The deadline starts before queuing, so time spent waiting for a slot counts against
            // the timeout.
            cmd.Deadline = _time.CreateTimer(_ => OnDeadline(cmd), null, timeout ?? CmdTimeout, Timeout.InfiniteTimeSpan);
            Enqueue(cmd);
        }
        return cmd;
    }

    private void Enqueue(IcomCmd cmd, bool front = false)
    {
        if (cmd.Done) return;
        // i-команды перед хвостом signal, signal — в хвост очереди.
        // front (повтор): для i — в голову; для signal — перед первым signal
        var sig = _queue.FindIndex(c => c.Prio == 1);
        var at = sig < 0 ? _queue.Count : sig;
        // With queue [A, B, S1, S2], sig is 2: a new i-command goes to index 2, an i retry to 0, a
        // new signal to 4 and a signal retry to 2, ahead of S1.
        var idx = cmd.Prio == 0 ? (front ? 0 : at) : (front ? at : _queue.Count);
        _queue.Insert(idx, cmd);
        Pump();
    }

    /// <summary>Отправляет из очереди, пока есть свободный слот в полёте. Слот снимается
    /// ответом или таймером через SlotYc/SlotAws.</summary>
    private void Pump()
    {
        // One slot on yc against sixteen elsewhere; a slot is freed by a reply or by its slot
        // timer.
        var cap = IsYc ? MaxInflightYc : MaxInflightAws;
        while (_queue.Count > 0 && _inflight.Count < cap)
        {
            var cmd = _queue[0];
            _queue.RemoveAt(0);
            if (cmd.Done) continue;
            var ws = _ws;
            // A command from an older generation, or one met with no socket, fails with
            // IOException instead of being sent.
            if (ws == null || cmd.Gen != _gen) { Finish(cmd, null, new IOException("icom socket closed")); continue; }

            // Each attempt gets a fresh requestId; earlier ids stay in _pending, so a late reply
            // to the first attempt still completes the command.
            var id = "i" + ++_req;
            ws.Send(Frame(cmd.Op, cmd.Fields, id));
            cmd.Ids.Add(id);
            // Only the first send sets SentAt, so the slow-command log measures from the first
            // attempt.
            if (cmd.SentAt == 0) cmd.SentAt = _time.GetTimestamp();
            _pending[id] = cmd;
            // The slot timer frees the slot even if no reply arrives, so a lost reply cannot stall
            // the queue.
            _inflight[id] = _time.CreateTimer(_ => ReleaseSlot(id), null, IsYc ? SlotYc : SlotAws, Timeout.InfiniteTimeSpan);
            // Only ops with retries left get a retry timer; render, talk and signal are sent once.
            if (cmd.RetriesLeft > 0)
            {
                cmd.RetryTimer?.Dispose();
                cmd.RetryTimer = _time.CreateTimer(_ => OnRetry(cmd), null, IsYc ? RetryYc : RetryAws, Timeout.InfiniteTimeSpan);
            }
        }
    }

    private void ReleaseSlot(string id)
    {
        lock (_lock)
        {
            // A slot already freed by its reply is not freed a second time, so Pump is not run
            // again.
            if (!_inflight.Remove(id, out var t)) return;
            t.Dispose();
            Pump();
        }
    }

    /// <summary>Повтор команды релею: снова ставится в очередь впереди своей группы.</summary>
    private void OnRetry(IcomCmd cmd)
    {
        lock (_lock)
        {
            // A retry for a finished, exhausted or stale command is dropped.
            if (cmd.Done || cmd.RetriesLeft <= 0 || cmd.Gen != _gen) return;
            cmd.RetriesLeft--;
            Enqueue(cmd, front: true);
        }
        _log($"интерком: повтор {cmd.Op}");
    }

    private void OnDeadline(IcomCmd cmd)
    {
        int gen;
        // The generation is read under the lock so that Reconnect acts only if no teardown came in
        // between.
        lock (_lock) { if (cmd.Done) return; Finish(cmd, null, new TimeoutException($"icom {cmd.Op}")); gen = _gen; }
        // join без ответа в срок: закрыть сокет и начать заново
        if (cmd.Op == "join" && cmd.Gen == gen) Reconnect(gen, "join_timeout");
    }

    private void Finish(IcomCmd cmd, JsonElement? reply, Exception? fail)
    {
        if (cmd.Done) return;
        cmd.Done = true;
        cmd.Deadline?.Dispose();
        cmd.RetryTimer?.Dispose();
        // Once the ids are removed, later replies find no match; OnResult still applies their mode
        // or lang view. Slot timers are left to expire.
        foreach (var id in cmd.Ids) _pending.Remove(id);
        // медленные и повторённые команды — в лог; быстрая команда не трогается
        if (cmd.Ids.Count > 1 || (cmd.SentAt != 0 && _time.GetElapsedTime(cmd.SentAt) > TimeSpan.FromMilliseconds(1500)))
            _log($"интерком: медленно {cmd.Op} — попыток {cmd.Ids.Count}, {(cmd.SentAt != 0 ? (int)_time.GetElapsedTime(cmd.SentAt).TotalMilliseconds : 0)} мс{(fail == null ? "" : ", " + fail.GetType().Name)}");
        // A reply wins; with neither a reply nor an error, a generic IOException is used.
        if (reply != null) cmd.Tcs.TrySetResult(reply.Value);
        else cmd.Tcs.TrySetException(fail ?? new IOException("icom"));
    }

    /// <summary>Сокет ушёл: всё ждущее немедленно в ошибку, без таймаута.</summary>
    private void FailFlow()
    {
        // The set merges commands that are both pending and queued again for a retry, so each is
        // finished once.
        var all = new HashSet<IcomCmd>(_pending.Values);
        foreach (var c in _queue) all.Add(c);
        _queue.Clear();
        // All slots are dropped with their timers, so the next socket starts with a free capacity.
        foreach (var t in _inflight.Values) t.Dispose();
        _inflight.Clear();
        foreach (var c in all) Finish(c, null, new IOException("icom socket closed"));
        _pending.Clear();
    }

    // ─── кадры ───

    public string Frame(string op, JsonObject? fields, string? requestId = null)
    {
        var icom = new JsonObject { ["op"] = op, ["locationId"] = _cfg.LocationId, ["deviceId"] = _cfg.PairDeviceId };
        // The secret is added only to a join from a Point client, and only when it is not empty.
        if (op == "join" && _cfg.Role == IcomRole.Point && _cfg.Secret is { Length: > 0 } s) icom["secret"] = s;
        // A JsonNode can have only one parent, so values are cloned and the same Fields object can
        // be reused for each retry.
        if (fields != null) foreach (var (k, v) in fields) icom[k] = v?.DeepClone();
        // Without an explicit id the counter is bumped with Interlocked, since Frame is public and
        // Stop calls it outside the lock.
        return new JsonObject
        {
            ["action"] = "vc.icom",
            ["requestId"] = requestId ?? "i" + Interlocked.Increment(ref _req),
            ["icom"] = icom,
        }.ToJsonString();
    }

    public string AuthFrame(string idToken) => new JsonObject
    {
        ["action"] = "vc.auth",
        ["role"] = "staff",
        ["brand"] = _cfg.Brand,
        ["idToken"] = idToken,
        ["deviceId"] = _cfg.SocketId,
        ["app"] = "phone",
        ["locations"] = new JsonArray(_cfg.LocationId),
        ["foreground"] = false,
        ["onDuty"] = false,
        ["ext"] = new JsonArray(Ext),
    }.ToJsonString();

    // ─── сокет ───

    private void Connect()
    {
        int gen;
        ICloudSocket ws;
        // A new generation is claimed before opening, so the callbacks below are bound to this
        // socket only.
        lock (_lock) { if (!_started) return; gen = ++_gen; _authed = false; }
        Set(State with { Status = IcomLinkStatus.Connecting });
        // Each callback captures gen, and every handler compares it with _gen before acting.
        try { ws = _sockets.Open(_cfg.SocketUri(), new CloudSocketEvents(() => OnOpen(gen), t => OnText(gen, t), (c, r) => OnClose(gen, c, r))); }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log("интерком: сокет — " + e.Message);
            // A failed open goes straight to the backoff timer without any socket callback.
            ScheduleRetry(gen);
            return;
        }
        lock (_lock)
        {
            // If Stop or another connect bumped the generation while Open ran, the new socket is
            // closed as stale.
            if (gen != _gen) { ws.Close(1000, "stale"); return; }
            _ws = ws;
        }
    }

    /// <summary>Сокет открыт: получить idToken и отправить кадр auth; без токена сокет закрывается.</summary>
    private async Task OnOpen(int gen)
    {
        string? token;
        try { token = await _idToken(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is not OutOfMemoryException) { token = null; }
        ICloudSocket? ws;
        // Checked again after the await, because the token fetch may outlast the socket or the
        // whole link.
        lock (_lock) { if (gen != _gen) return; ws = _ws; }
        if (ws == null)
            return;
        if (token == null || token.Length == 0)
        {
            ws.Close(1000, "no_token");
            return;
        }
        ws.Send(AuthFrame(token));
    }

    private void OnClose(int gen, int code, string reason)
    {
        // A close of an older socket is ignored; for the current one the ping and retry timers
        // stop before the commands are failed.
        lock (_lock) { if (gen != _gen) return; _ws = null; _authed = false; StopTimers(); }
        FailWaiting();
        if (State.Status == IcomLinkStatus.Ended) return; // окончание уже зафиксировано — не в Offline
        _log($"интерком: сокет закрыт {code} {reason}");
        Set(State with { Status = IcomLinkStatus.Offline, PeerPresent = false, PeerTalk = false });
        // Backoff runs only while started and only for this generation.
        ScheduleRetry(gen);
    }

    private void ScheduleRetry(int gen)
    {
        lock (_lock)
        {
            if (!_started || gen != _gen) return;
            // Math.Min keeps the index at the last entry, so the delay never exceeds 30 s.
            var d = Backoff[Math.Min(_attempt++, Backoff.Length - 1)];
            // The previous timer is disposed, so at most one reconnect is pending at a time.
            _retry?.Dispose();
            _retry = _time.CreateTimer(_ => Connect(), null, TimeSpan.FromMilliseconds(d), Timeout.InfiniteTimeSpan);
        }
    }

    private void StopTimers() { _ping?.Dispose(); _ping = null; _retry?.Dispose(); _retry = null; }

    private void FailWaiting()
    {
        lock (_lock) FailFlow();
    }

    /// <summary>Закрыть сокет и начать заново: продолжать писать на сокет без входа бессмысленно.</summary>
    private void Reconnect(int gen, string why)
    {
        ICloudSocket? ws;
        int newGen;
        lock (_lock)
        {
            if (!_started || gen != _gen) return;
            // A new generation makes every callback and command of the old socket stale.
            ws = _ws; _ws = null; _authed = false; _gen++; newGen = _gen;
            StopTimers();
            FailFlow();
        }
        _log($"интерком: {why} — переподключение");
        ws?.Close(1000, why);
        Set(State with { Status = IcomLinkStatus.Offline, PeerPresent = false, PeerTalk = false });
        // Passing newGen lets the generation check in ScheduleRetry succeed.
        ScheduleRetry(newGen);
    }

    // ─── входящие ───

    internal void OnText(int gen, string text)
    {
        // Text from an older socket is dropped before any parsing.
        lock (_lock) { if (gen != _gen) return; }
        JsonElement m;
        // Clone keeps the element valid after the document is disposed.
        try { using var d = JsonDocument.Parse(text); m = d.RootElement.Clone(); }
        catch (JsonException) { return; }
        if (m.ValueKind != JsonValueKind.Object) return;
        switch (Str(m, "t") ?? "")
        {
            case "vc.auth.ok": OnAuthOk(gen, m); break;
            // A failed login only sets Refused with the code; it neither closes the socket nor
            // schedules a retry.
            case "vc.auth.failed": _log("интерком: вход отклонён " + Str(m, "code")); Set(State with { Status = IcomLinkStatus.Refused, Code = Str(m, "code") ?? "auth_failed" }); break;
            case "vc.result":
            case "hv.result": OnResult(m); break;
            case "vc.pong":
            case "vc.error":
            case "hv.error": break;
            default:
                // Any other type starting with icom. is treated as a pair event; unknown types are
                // ignored.
                if (Str(m, "t") is { } t && t.StartsWith("icom.", StringComparison.Ordinal)) OnEvent(t, m);
                break;
        }
    }

    private void OnAuthOk(int gen, JsonElement m)
    {
        // ext в auth.ok обязан содержать 'icom1'; без него — стоп с кодом caps_required
        bool hasIcom = m.TryGetProperty("ext", out var ext) && ext.ValueKind == JsonValueKind.Array
            && ext.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == Ext);
        ICloudSocket? ws;
        lock (_lock)
        {
            if (gen != _gen) return;
            ws = _ws;
            _authed = true;
            _attempt = 0;
            // Saved before the caps check, so Pump already uses the right limits for the join.
            _cloud = Str(m, "cloud") ?? "";
            // heartbeat: период heartbeatMs из auth.ok (не меньше 5с), иначе 30с
            var every = m.TryGetProperty("heartbeatMs", out var hb) && hb.ValueKind == JsonValueKind.Number && hb.GetInt32() >= 5000 ? hb.GetInt32() : 30000;
            _ping?.Dispose();
            // The ping reads _ws on each tick, so after a teardown it sends nothing.
            _ping = _time.CreateTimer(_ => { ICloudSocket? w; lock (_lock) w = _ws; w?.Send(new JsonObject { ["action"] = "vc.ping", ["requestId"] = "pg" + Interlocked.Increment(ref _req) }.ToJsonString()); },
                null, TimeSpan.FromMilliseconds(every), TimeSpan.FromMilliseconds(every));
        }
        if (!hasIcom)
        {
            _log("интерком: релей не подтвердил icom1");
            // With _started false and a new generation, the close that follows schedules no
            // reconnect.
            lock (_lock) { _started = false; _ws = null; _authed = false; _gen++; StopTimers(); }
            Set(State with { Status = IcomLinkStatus.Refused, Code = "caps_required" });
            ws?.Close(1000, "caps_required");
            return;
        }
        // Join is the only command Op allows before Joined; OnResult handles its reply.
        Op("join", null);
    }

    private void OnResult(JsonElement m)
    {
        // Results for other actions are not for the intercom and are ignored.
        if (Str(m, "action") != "icom") return;
        var op = Str(m, "op") ?? "";
        var code = Str(m, "code") ?? "";
        var rid = Str(m, "requestId") ?? "";

        bool matched;
        JsonElement viewR = default;
        lock (_lock)
        {
            // The reply frees its slot even if the command already finished.
            if (_inflight.Remove(rid, out var slot)) slot.Dispose(); // ответ получен — слот свободен
            matched = _pending.TryGetValue(rid, out var cmd) && !cmd.Done;
            if (matched) Finish(cmd!, m, null);
            // Pump runs because a slot may have just been freed.
            Pump();
        }

        if (!matched)
        {
            // ответ на уже завершённую команду: состояние mode/lang всё равно применяется
            if (code.Length == 0 && m.TryGetProperty("icom", out viewR) && (op is "mode" or "lang"))
                ApplyView(viewR, joined: false);
            return;
        }

        if (op == "join")
        {
            if (code.Length > 0)
            {
                _log("интерком: join — " + code);
                // auth_unavailable: ждём и переподключаемся со штатной паузой; иначе — стоп
                ICloudSocket? ws;
                int gen;
                lock (_lock)
                {
                    // Only auth_unavailable leaves the link started, so ScheduleRetry passes its
                    // check; every other code stops it for good.
                    _started = code == "auth_unavailable";
                    ws = _ws; _ws = null; _authed = false; gen = ++_gen;
                    StopTimers();
                    FailFlow();
                }
                ws?.Close(1000, code);
                // auth_unavailable shows Error while waiting to retry; every other code shows
                // Refused.
                Set(State with { Status = code == "auth_unavailable" ? IcomLinkStatus.Error : IcomLinkStatus.Refused, Code = code, PeerPresent = false });
                if (code == "auth_unavailable")
                    ScheduleRetry(gen);
                return;
            }
            if (m.TryGetProperty("icom", out var view)) ApplyView(view, joined: true);
            // после входа восстановить запрошенный режим, если он расходится с наблюдаемым
            bool? w;
            lock (_lock) w = _cfg.Role == IcomRole.Point ? _wantMode : null;
            // The mode is re-sent only when the joined view disagrees with the wish.
            if (w is { } want && State.Mode != want)
            {
                _log("интерком: восстанавливаю режим " + (want ? "вкл" : "выкл"));
                SetMode(want);
            }
        }
        else if (code == "not_joined")
        {
            // The failed command is already completed with this error reply; only the join is sent
            // again.
            Op("join", null);
        }
        else if (code.Length == 0 && m.TryGetProperty("icom", out var viewO))
        {
            if (op is "mode" or "lang") ApplyView(viewO, joined: false);
        }
    }

    /// <summary>Применяет снимок состояния пары. Вне join принимается только rev не старше
    /// наблюдаемого; отсутствующий lang-ключ при join очищает значение.</summary>
    private void ApplyView(JsonElement v, bool joined)
    {
        var s = State;
        var rev = Int(v, "rev") ?? s.Rev;
        // With a state rev of 7, a view with rev 6 is ignored unless it comes from join; join
        // views always apply.
        if (!joined && rev < s.Rev) return;

        // присутствие партнёра: поле своей роли, иначе peer, иначе прежнее наблюдение
        var role = _cfg.Role == IcomRole.Point ? "point" : "staff";
        // The field for the client's own role wins, then peer, then the earlier value.
        bool peer = (v.TryGetProperty(role, out var mine) && mine.ValueKind is JsonValueKind.True or JsonValueKind.False) ? mine.GetBoolean()
                  : v.TryGetProperty("peer", out var phy) && phy.ValueKind is JsonValueKind.True or JsonValueKind.False ? phy.GetBoolean()
                  : s.PeerPresent;
        // A join view clears Code, EndedReason and PeerTalk, and nulls any lang key it lacks;
        // other views keep earlier values for missing keys.
        Set(s with
        {
            Status = joined ? IcomLinkStatus.Joined : s.Status,
            Code = joined ? null : s.Code,
            EndedReason = joined ? null : s.EndedReason,
            PairState = Str(v, "state") ?? s.PairState,
            PeerPresent = peer,
            PairEpoch = Int(v, "pairEpoch") ?? s.PairEpoch,
            MediaEpoch = Int(v, "mediaEpoch") ?? s.MediaEpoch,
            Rev = rev,
            Mode = v.TryGetProperty("mode", out var md) && md.ValueKind is JsonValueKind.True or JsonValueKind.False ? md.GetBoolean() : s.Mode,
            GuestLang = v.TryGetProperty("guestLang", out _) ? Str(v, "guestLang") : (joined ? null : s.GuestLang),
            GuestLangSource = v.TryGetProperty("guestLangSource", out _) ? Str(v, "guestLangSource") : (joined ? null : s.GuestLangSource),
            StaffLang = v.TryGetProperty("staffLang", out _) ? Str(v, "staffLang") : (joined ? null : s.StaffLang),
            PeerTalk = joined ? false : s.PeerTalk,
            Label = Str(v, "label") ?? s.Label,
        });
    }

    private void OnEvent(string t, JsonElement m)
    {
        var s = State;
        // Missing epochs or revs default to the current values, so such events pass the checks
        // below.
        var pairEpoch = Int(m, "pairEpoch") ?? s.PairEpoch;
        var rev = Int(m, "rev") ?? s.Rev;
        // событие чужого устройства не принимается
        if (Str(m, "deviceId") is { } d && d != _cfg.PairDeviceId) return;

        // icom.ended — без проверки rev: принимается, если pairEpoch не старше наблюдаемого
        if (t == "icom.ended")
        {
            // An ended event from an older pair epoch is ignored; an equal or newer one ends the
            // link.
            if (pairEpoch < s.PairEpoch) return;
            var reason = Str(m, "reason") ?? "stopped";
            _log($"интерком: снят — {reason}");
            ICloudSocket? w;
            lock (_lock)
            {
                _started = false; // больше не подключаться
                _wantMode = null;
                w = _ws; _ws = null; _gen++;
                StopTimers();
                FailFlow(); // ждущее — сразу
            }
            w?.Close(1000, "ended");
            // Ended is set after the socket is detached, so the OnClose that follows returns early
            // and does not report Offline.
            Set(s with { Status = IcomLinkStatus.Ended, EndedReason = reason, PeerPresent = false, PeerTalk = false, Mode = false });
            return;
        }

        // With pair epoch 3 and rev 10 in the state, an event with epoch 3 and rev 9 is dropped.
        if (pairEpoch < s.PairEpoch || rev < s.Rev) return;
        var mediaEpoch = Int(m, "mediaEpoch") ?? s.MediaEpoch;
        if (t == "icom.peer")
        {
            // A missing present field counts as absent, and PeerTalk survives only while the peer
            // is still present.
            var present = m.TryGetProperty("present", out var pr) && pr.ValueKind == JsonValueKind.True;
            Set(s with { PairEpoch = pairEpoch, MediaEpoch = mediaEpoch, Rev = rev,
                PeerPresent = present, PeerTalk = present && s.PeerTalk,
                PairState = Str(m, "state") ?? s.PairState,
                Mode = m.TryGetProperty("mode", out var mdP) && mdP.ValueKind is JsonValueKind.True or JsonValueKind.False ? mdP.GetBoolean() : s.Mode });
        }
        else if (t == "icom.mode")
            Set(s with { PairEpoch = pairEpoch, MediaEpoch = mediaEpoch, Rev = rev, Mode = m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True, PeerTalk = false });
        else if (t == "icom.lang")
            Set(s with { PairEpoch = pairEpoch, MediaEpoch = mediaEpoch, Rev = rev,
                GuestLang = m.TryGetProperty("guestLang", out _) ? Str(m, "guestLang") : s.GuestLang,
                GuestLangSource = m.TryGetProperty("guestLangSource", out _) ? Str(m, "guestLangSource") : s.GuestLangSource,
                StaffLang = m.TryGetProperty("staffLang", out _) ? Str(m, "staffLang") : s.StaffLang });
        else if (t == "icom.talk")
            Set(s with { PeerTalk = m.TryGetProperty("on", out var on) && on.ValueKind == JsonValueKind.True });
        else if (t == "icom.signal")
        {
            // An event without a signal string is dropped whole.
            if (Str(m, "signal") is not { } sig) return;
            // signal с более новой эпохи свидетельствует о присутствии партнёра
            if (mediaEpoch > s.MediaEpoch)
                Set(s with { MediaEpoch = mediaEpoch, PeerPresent = true });
            // The candidate is parsed again from raw text into its own JsonNode for the
            // subscriber.
            var cand = m.TryGetProperty("candidate", out var c) ? JsonNode.Parse(c.GetRawText()) : null;
            // The signal is raised even when its media epoch is older than the state's; only the
            // presence update needs a newer one.
            Signal?.Invoke(new IcomSignal(mediaEpoch, sig, Str(m, "sdp"), cand));
        }
    }

    private void Set(IcomLinkState s)
    {
        // Equal states are not stored again, so Changed fires only on a real change.
        lock (_lock) { if (s == State) return; State = s; }
        // Changed is raised outside the lock, so handlers can call back into the link.
        Changed?.Invoke(s);
    }

    internal int Generation { get { lock (_lock) return _gen; } }

    /// <summary>
    /// Yields null when the key is missing or its value is not a string.
    /// </summary>
    private static string? Str(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    /// <summary>
    /// Yields null for non-numbers and for numbers that do not fit an int, such as 3000000000.
    /// </summary>
    private static int? Int(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var i) ? i : null;

    /// <summary>Код языка для передачи: вида BCP-47 (язык и необязательный регион).</summary>
    [GeneratedRegex("^[a-z]{2,3}(-[A-Za-z]{2,4})?$")]
    private static partial Regex LangRe();
    /// <summary>
    /// en and pt-BR pass; EN, en_US and empty or null values fail.
    /// </summary>
    public static bool IsWireLang(string? lang) => lang is { Length: > 0 } && LangRe().IsMatch(lang);
}
