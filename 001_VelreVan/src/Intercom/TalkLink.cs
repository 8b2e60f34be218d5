/*
 * Keeps one staff socket open to a relay, reconnecting with growing delays, and signs in with an
 * id token. The relay must confirm the icomp1 extension; if it does not, the link refuses and
 * stops. After sign-in, talk commands go out as vc.talk frames through a priority queue. Each
 * cloud has its own number of in-flight slots, and commands have resends and a deadline; replies
 * are matched by requestId. A generation counter, guarded by one lock, ties socket callbacks and
 * commands to their connection, and any close fails every outstanding command. Incoming talk.*
 * messages are raised through Event.
 */
using System.Text;
using System.IO;
using System.Text.Json;
using System.Text.Json.Nodes;

using Garvora.Voip;
using Garvora.Voip.Cloud;
using Garvora.Voip.Intercom;

namespace VelreVan.Intercom;

/// <summary>
/// Сокет talk.* рабочего места: вход staff с расширением icomp1, очередь команд vc.talk
/// с ограничением числа команд в полёте, повторами и таймаутами. События talk.* уходят в Event.
/// </summary>
public sealed class TalkLink(TalkLinkConfig cfg, Func<CancellationToken, Task<string?>> idToken,
                             ICloudSocketFactory? sockets = null, TimeProvider? time = null, Action<string>? log = null) : IDisposable
{
    /// <summary>
    /// Sent in the auth frame and required back in the ext array of vc.auth.ok.
    /// </summary>
    public const string Ext = "icomp1";
    /// <summary>
    /// Used when the cloud is "yc"; every other cloud value, including an empty one, gets
    /// MaxInflightAws.
    /// </summary>
    public const int MaxInflightYc = 1;
    public const int MaxInflightAws = 16;
    /// <summary>
    /// Reconnect delays in milliseconds, indexed by _attempt and clamped to the last entry.
    /// </summary>
    static readonly int[] Backoff = [1000, 2000, 5000, 10000, 30000];

    readonly TalkLinkConfig _cfg = cfg;
    readonly Func<CancellationToken, Task<string?>> _idToken = idToken;
    readonly ICloudSocketFactory _sockets = sockets ?? new ClientWebSocketCloudSockets();
    readonly TimeProvider _time = time ?? TimeProvider.System;
    readonly Action<string> _log = log ?? ((string _) => { });
    readonly Lock _lock = new();

    ICloudSocket? _ws;
    /// <summary>
    /// Bumped by each Connect and Stop; callbacks and commands carrying an older value are ignored
    /// or failed.
    /// </summary>
    int _gen;
    int _attempt;
    /// <summary>
    /// Shared counter for the "t" command ids and "pg" ping ids; Pump increments it under the lock,
    /// Frame and the ping use Interlocked.
    /// </summary>
    int _req;
    bool _started;
    /// <summary>
    /// True only after vc.auth.ok confirmed the extension; SendAsync rejects commands until then.
    /// </summary>
    bool _authed;
    string _cloud = "";
    ITimer? _ping, _retry;

    /// <summary>
    /// One logical command that may be sent several times under new request ids; a reply to any of
    /// those ids completes it, and Done makes completion happen only once.
    /// </summary>
    sealed class Cmd(string op, string? talkId, JsonObject? fields, int gen, int retries)
    {
        public readonly string Op = op;
        public readonly string? TalkId = talkId;
        public readonly JsonObject? Fields = fields;
        public readonly int Gen = gen;
        /// <summary>
        /// "signal" commands rank after all others in the queue.
        /// </summary>
        public readonly int Prio = op == "signal" ? 1 : 0;
        public int RetriesLeft = retries;
        public readonly List<string> Ids = [];
        public bool Done;
        public ITimer? Deadline;
        public ITimer? RetryTimer;
        /// <summary>
        /// Continuations run asynchronously because Finish completes the task while holding _lock.
        /// </summary>
        public readonly TaskCompletionSource<JsonElement> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
    }

    readonly List<Cmd> _queue = [];
    /// <summary>
    /// Maps every sent request id to its command until Finish removes the ids.
    /// </summary>
    readonly Dictionary<string, Cmd> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Maps request ids to slot timers; a slot is freed by a reply or its timer, not by the command
    /// finishing.
    /// </summary>
    readonly Dictionary<string, ITimer> _inflight = new(StringComparer.Ordinal);

#pragma warning disable MA0160
    /// <summary>
    /// After this time a slot is released even without a reply; the command itself keeps waiting
    /// for its deadline.
    /// </summary>
    public static readonly TimeSpan SlotYc = TimeSpan.FromMilliseconds(2500);
    public static readonly TimeSpan SlotAws = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan RetryYc = TimeSpan.FromSeconds(2);
    public static readonly TimeSpan RetryAws = TimeSpan.FromSeconds(3);
    /// <summary>
    /// Default deadline, started once in SendAsync, so it covers queue wait and all resends.
    /// </summary>
    public static readonly TimeSpan CmdTimeout = TimeSpan.FromSeconds(8);
    public static readonly TimeSpan TurnWait = TimeSpan.FromSeconds(4);
#pragma warning restore MA0160

    /// <summary>
    /// Number of resends allowed after the first send; for example "join" may go out up to four
    /// times if the deadline allows.
    /// </summary>
    public static int RetriesOf(string op) => op switch
    {
        "join" or "mode" or "lang" or "ring" => 3,
        "turn" => 1,
        _ => 0,
    };

    public TalkLinkConfig Config => _cfg;
    public TalkLinkStatus Status { get; private set; }
    public string? Code { get; private set; }
    public event Action? Ready;
    public event Action<TalkLinkStatus>? StatusChanged;
    /// <summary>payload — копия разобранного сообщения.</summary>
    public event Action<string, System.Text.Json.JsonElement>? Event;

    /// <summary>cloud · inflight · queue.</summary>
    public (string Cloud, int Inflight, int Queue) Flow
    {
        // Done commands can stay in the queue until Pump drops them, so they are not counted.
        get { using (_lock.EnterScope()) return (_cloud, _inflight.Count, _queue.Count(c => !c.Done)); }
    }

    public void Start()
    {
        lock (_lock)
        {
            if (_started) return;
            _started = true;
            _attempt = 0;
        }
        Connect();
    }

    public void Stop()
    {
        ICloudSocket? ws;
        lock (_lock)
        {
            // A second Stop, or a Stop before Start, does nothing.
            if (!_started) return;
            _started = false;
            // Bumping _gen makes callbacks from the old socket, including its close, stale.
            ws = _ws; _ws = null; _gen++;
            StopTimers();
            FailFlow();
        }
        _authed = false;
        ws?.Close(1000, "stop");
        SetStatus(TalkLinkStatus.Off);
    }

    public void Dispose() => Stop();

    /// <summary>Ответ = vc.result/hv.result того же requestId; таймаут и обрыв — исключение.</summary>
    public Task<JsonElement> SendAsync(string op, string? talkId, JsonObject? fields = null, TimeSpan? timeout = null)
    {
        using var guard = _lock.EnterScope();
        if (_ws == null || !_authed)
            return Task.FromException<JsonElement>(new IOException("talk socket not ready"));
        var cmd = new Cmd(op, talkId, fields, _gen, RetriesOf(op));
        // Reading the exception marks a faulted task as observed even when the caller never awaits
        // it.
        cmd.Tcs.Task.ContinueWith(t => t.Exception, CancellationToken.None,
            TaskContinuationOptions.NotOnRanToCompletion | TaskContinuationOptions.NotOnCanceled | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        cmd.Deadline = _time.CreateTimer(_ => OnDeadline(cmd), null, timeout ?? CmdTimeout, Timeout.InfiniteTimeSpan);
        Enqueue(cmd, false);
        return cmd.Tcs.Task;
    }

    /// <summary>Fire-and-forget: ошибка уходит в журнал.</summary>
    public void Fire(string op, string? talkId, JsonObject? fields = null)
        => SendAsync(op, talkId, fields).ContinueWith(x
            => _log("рация: " + op + " — " + x.Exception?.InnerException?.GetType().Name),
            CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted, TaskScheduler.Default);

    public async Task<IReadOnlyList<IceServer>> TurnAsync(string talkId)
    {
        try
        {
            var r = await SendAsync("turn", talkId, timeout: TurnWait).ConfigureAwait(false);
            // An empty list comes back when the reply has a non-empty code or no talk object;
            // timeouts and socket errors also give an empty list, and other exceptions propagate.
            return Str(r, "code") is { Length: > 0 } || !r.TryGetProperty("talk", out var tk) ? [] : IcomLink.IceOf(tk);
        }
        catch (Exception e) when (e is TimeoutException or IOException) { return []; }
    }

    /// <summary>
    /// Caller holds _lock. Normal commands go in before the first signal, or at the very front when
    /// resent; signals go to the end, or before the first signal when resent. Example: [A0,B0,S1]
    /// with a new C0 gives [A0,B0,C0,S1], and a resent S2 gives [A0,B0,S2,S1].
    /// </summary>
    void Enqueue(Cmd cmd, bool front)
    {
        if (cmd.Done) return;
        int sig = _queue.FindIndex(c => c.Prio == 1);
        int i = sig < 0 ? _queue.Count : sig;
        _queue.Insert(cmd.Prio == 0 ? (front ? 0 : i) : (front ? i : _queue.Count), cmd);
        Pump();
    }

    bool IsYc => _cloud == "yc";

    /// <summary>
    /// Caller holds _lock; sends from the head of the queue while slots are free.
    /// </summary>
    void Pump()
    {
        int slots = IsYc ? MaxInflightYc : MaxInflightAws;
        while (_queue.Count > 0 && _inflight.Count < slots)
        {
            var cmd = _queue[0]; _queue.RemoveAt(0);
            if (cmd.Done) continue;
            var ws = _ws;
            // Commands queued for an older connection fail instead of going out on a new socket.
            if (ws == null || cmd.Gen != _gen) { Finish(cmd, null, new IOException("talk socket closed")); continue; }
            // Each send gets a fresh id; ids from earlier sends stay in _pending, so a late reply
            // to any copy still completes the command.
            var id = "t" + ++_req;
            ws.Send(Frame(cmd.Op, cmd.TalkId, cmd.Fields, id));
            cmd.Ids.Add(id);
            _pending[id] = cmd;
            _inflight[id] = _time.CreateTimer(_ => ReleaseSlot(id), null, IsYc ? SlotYc : SlotAws, Timeout.InfiniteTimeSpan);
            if (cmd.RetriesLeft > 0)
            {
                // Each send restarts the resend timer, so it counts from the latest send.
                cmd.RetryTimer?.Dispose();
                cmd.RetryTimer = _time.CreateTimer(_ => OnRetry(cmd), null, IsYc ? RetryYc : RetryAws, Timeout.InfiniteTimeSpan);
            }
        }
    }

    /// <summary>
    /// Runs from a slot timer; if the reply already freed the slot, nothing happens.
    /// </summary>
    void ReleaseSlot(string id)
    {
        using var guard = _lock.EnterScope();
        if (!_inflight.Remove(id, out var t)) return;
        t.Dispose();
        Pump();
    }

    void OnRetry(Cmd cmd)
    {
        using (_lock.EnterScope())
        {
            // A resend consumes one retry and is queued at the front of its priority band.
            if (cmd.Done || cmd.RetriesLeft <= 0 || cmd.Gen != _gen) return;
            cmd.RetriesLeft--;
            Enqueue(cmd, true);
        }
        _log("рация: повтор " + cmd.Op);
    }

    void OnDeadline(Cmd cmd)
    {
        using var guard = _lock.EnterScope();
        if (cmd.Done) return;
        Finish(cmd, null, new TimeoutException("talk " + cmd.Op));
    }

    /// <summary>
    /// Caller holds _lock. Queue entries and slots are left alone; Pump skips Done entries, and
    /// slots free on their own. With neither a reply nor an error, a generic IOException is set.
    /// </summary>
    void Finish(Cmd cmd, JsonElement? reply, Exception? fail)
    {
        if (cmd.Done) return;
        cmd.Done = true;
        cmd.Deadline?.Dispose(); cmd.RetryTimer?.Dispose();
        foreach (var id in cmd.Ids) _pending.Remove(id);
        if (reply != null) cmd.Tcs.TrySetResult(reply.Value);
        else cmd.Tcs.TrySetException(fail ?? new IOException("talk"));
    }

    void FailFlow()
    {
        // A set, because a command being resent can be both pending and queued.
        var all = new HashSet<Cmd>(_pending.Values);
        foreach (var c in _queue) all.Add(c);
        _queue.Clear();
        foreach (var t in _inflight.Values) t.Dispose();
        _inflight.Clear();
        foreach (var c in all) Finish(c, null, new IOException("talk socket closed"));
        _pending.Clear();
    }

    /// <summary>
    /// Extra fields are copied in after the base keys and can overwrite them; DeepClone is needed
    /// because a JsonNode can have only one parent. Without requestId, a new "t" id is drawn.
    /// </summary>
    public string Frame(string op, string? talkId, JsonObject? fields, string? requestId = null)
    {
        var talk = new JsonObject { ["op"] = op, ["locationId"] = _cfg.LocationId, ["talkId"] = talkId };
        if (fields != null) foreach (var (k, v) in fields) talk[k] = v?.DeepClone();
        return new JsonObject
        {
            ["action"] = "vc.talk",
            ["requestId"] = requestId ?? "t" + Interlocked.Increment(ref _req),
            ["talk"] = talk,
        }.ToJsonString();
    }

    public string AuthFrame(string idToken) => new JsonObject
    {
        ["action"] = "vc.auth", ["role"] = "staff", ["brand"] = _cfg.Brand,
        ["idToken"] = idToken, ["deviceId"] = _cfg.SocketId, ["app"] = "phone",
        ["locations"] = new JsonArray(_cfg.LocationId), ["foreground"] = false, ["onDuty"] = false,
        ["ext"] = new JsonArray(Ext),
    }.ToJsonString();

    // ─── сокет ───

    void Connect()
    {
        // Opens outside the lock. If Stop or another Connect changed _gen meanwhile, the new
        // socket is closed as stale.
        int gen;
        ICloudSocket ws;
        lock (_lock)
        {
            if (!_started) return;
            gen = ++_gen;
            _authed = false;
        }
        SetStatus(TalkLinkStatus.Connecting);
        try
        {
            // Every callback carries this gen, so events from a replaced socket are dropped.
            ws = _sockets.Open(_cfg.SocketUri(), new CloudSocketEvents(() => OnOpen(gen), t => OnText(gen, t), (c, r) => OnClose(gen, c, r)));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log("рация: сокет — " + e.Message);
            // A failure to open is retried with backoff, like a close.
            ScheduleRetry(gen);
            return;
        }
        lock (_lock)
        {
            if (gen != _gen) { ws.Close(1000, "stale"); return; }
            _ws = ws;
        }
    }

    /// <summary>
    /// Asks for the token without cancellation; an exception counts as no token.
    /// </summary>
    async Task OnOpen(int gen)
    {
        string? tok;
        try { tok = await _idToken(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is not OutOfMemoryException) { tok = null; }
        ICloudSocket? ws;
        lock (_lock)
        {
            if (gen != _gen) return;
            ws = _ws;
        }
        if (ws == null) return;
        if (tok is not { Length: > 0 })
        {
            ws.Close(1000, "no_token");
            // Calls OnClose directly so a reconnect is scheduled without waiting for the socket's
            // own close callback.
            OnClose(gen, 1000, "no_token");
            return;
        }
        ws.Send(AuthFrame(tok));
    }

    void OnClose(int gen, int code, string reason)
    {
        lock (_lock)
        {
            if (gen != _gen) return;
            _ws = null; _authed = false;
            StopTimers();
            FailFlow();
        }
        // A caps_required refusal ends the link without logging or reconnecting; OnAuthOk has
        // already cleared _started.
        if (Status == TalkLinkStatus.Refused && Code == "caps_required") return;
        _log($"рация: сокет закрыт {code} {reason}");
        SetStatus(TalkLinkStatus.Offline);
        ScheduleRetry(gen);
    }

    void ScheduleRetry(int gen)
    {
        lock (_lock)
        {
            if (!_started || gen != _gen) return;
            // Example: attempts 0, 1 and 2 wait 1000, 2000 and 5000 ms; attempt 4 and later wait
            // 30000 ms.
            int delay = Backoff[Math.Min(_attempt++, Backoff.Length - 1)];
            _retry?.Dispose();
            _retry = _time.CreateTimer(_ => Connect(), null, TimeSpan.FromMilliseconds(delay), Timeout.InfiniteTimeSpan);
        }
    }

    void StopTimers()
    {
        _ping?.Dispose(); _ping = null;
        _retry?.Dispose(); _retry = null;
    }

    internal void OnText(int gen, string text)
    {
        lock (_lock) { if (gen != _gen) return; }
        JsonElement m;
        // Clone detaches the element from the parsed document; text that is not JSON is dropped.
        try { m = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return; }
        if (m.ValueKind != JsonValueKind.Object) return;
        var t = Str(m, "t") ?? "";
        switch (t)
        {
            case "vc.auth.ok": OnAuthOk(gen, m); return;
            case "vc.auth.failed":
                _log("рация: вход отклонён " + Str(m, "code"));
                // The socket is not closed here; reconnecting waits for the close callback.
                Code = Str(m, "code") ?? "auth_failed";
                SetStatus(TalkLinkStatus.Refused);
                return;
            case "vc.result": case "hv.result": OnResult(m); return;
            case "vc.pong": case "vc.error": case "hv.error": return;
        }
        // Message types that are neither handled above nor start with "talk." are ignored.
        if (t.StartsWith("talk.", StringComparison.Ordinal)) Event?.Invoke(t, m);
    }

    void OnAuthOk(int gen, JsonElement m)
    {
        // Sign-in counts only if the ext array holds the exact string icomp1.
        bool caps = m.TryGetProperty("ext", out var ext) && ext.ValueKind == JsonValueKind.Array
            && ext.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == Ext);
        ICloudSocket? ws;
        lock (_lock)
        {
            if (gen != _gen) return;
            ws = _ws;
            _authed = caps; _attempt = 0;
            _cloud = Str(m, "cloud") ?? "";
            // A heartbeat below 5000 ms, or a missing one, falls back to 30000; for example 2000
            // gives 30000 and 15000 stays 15000.
            int hb = m.TryGetProperty("heartbeatMs", out var h) && h.ValueKind == JsonValueKind.Number && h.GetInt32() >= 5000 ? h.GetInt32() : 30000;
            _ping?.Dispose();
            if (caps) _ping = _time.CreateTimer(_ =>
            {
                ICloudSocket? w; lock (_lock) w = _ws;
                w?.Send(new JsonObject { ["action"] = "vc.ping", ["requestId"] = "pg" + Interlocked.Increment(ref _req) }.ToJsonString());
            }, null, TimeSpan.FromMilliseconds(hb), TimeSpan.FromMilliseconds(hb));
        }
        if (!caps)
        {
            _log("рация: релей не подтвердил icomp1");
            // Clearing _started blocks any reconnect; only a new Start resumes.
            lock (_lock) { _started = false; StopTimers(); }
            Code = "caps_required";
            SetStatus(TalkLinkStatus.Refused);
            ws?.Close(1000, "caps_required");
            return;
        }
        Code = null;
        SetStatus(TalkLinkStatus.Ready);
        Ready?.Invoke();
    }

    /// <summary>
    /// Only replies with action "talk" count. The slot is freed and the command completed by
    /// whichever of its ids matches, then the queue moves on.
    /// </summary>
    void OnResult(JsonElement m)
    {
        if (Str(m, "action") != "talk") return;
        var id = Str(m, "requestId") ?? "";
        lock (_lock)
        {
            if (_inflight.Remove(id, out var t)) t.Dispose();
            if (_pending.TryGetValue(id, out var cmd) && !cmd.Done) Finish(cmd, m, null);
            Pump();
        }
    }

    void SetStatus(TalkLinkStatus s)
    {
        // Listeners are told only of real changes, and are called outside _lock.
        if (Status == s) return;
        Status = s;
        StatusChanged?.Invoke(s);
    }

    internal int Generation { get { lock (_lock) return _gen; } }

    /// <summary>
    /// These return null when the key is missing, has the wrong JSON kind or does not fit the
    /// numeric type.
    /// </summary>
    internal static string? Str(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    internal static int? Int(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;
    internal static long? Long(JsonElement o, string k) => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt64(out var n) ? n : null;
}
