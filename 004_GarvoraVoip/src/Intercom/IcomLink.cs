/*
 * Keeps one intercom websocket alive while started: it opens the socket, authenticates with
 * vc.auth, joins, then sends vc.icom commands through a priority queue that limits in-flight
 * requests per cloud and resends selected ops. Each socket gets a new generation number in _gen,
 * and callbacks, timers and commands that carry an older generation are ignored or failed, which
 * fences off replaced sockets after Stop, Reconnect or a refusal. A vc.result reply completes the
 * pending command by requestId and may apply the returned icom snapshot, while pushed icom.*
 * events change State only if their pairEpoch and rev are not older than the current ones. A timer
 * re-sends join as a line check, and two misses in a row replace the socket, with reconnect delays
 * taken from a fixed backoff table. State changes go out through Changed, and signalling and
 * language traffic through their own events.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Voip.Cloud;

namespace Garvora.Voip.Intercom
{
    /// <summary>
    /// Сокет постоянного интеркома: вход vc.auth с ext icom1/icomll1, команды vc.icom
    /// (join|mode|talk|lang|turn|signal|leave) через очередь со слотами и повторами,
    /// push icom.* с отсечкой устаревшего по rev и pairEpoch. Периодическая проверка
    /// линии повторным join; после двух неудач — переподключение.
    /// </summary>
    public sealed class IcomLink : IDisposable
    {
        /// <summary>
        /// Both names go into the auth frame's ext array; the relay must echo Ext in vc.auth.ok or
        /// the link refuses itself with caps_required, while ExtLl only enables language offers
        /// when both sides carry it.
        /// </summary>
        public const string Ext = "icom1";
        public const string ExtLl = "icomll1";

        /// <summary>
        /// In-flight caps used by Pump: when the auth reply reports cloud "yc" only one request may
        /// hold a slot at a time, otherwise up to 16.
        /// </summary>
        public const int MaxInflightYc = 1;
        public const int MaxInflightAws = 16;
        /// <summary>
        /// После двух подряд неудачных проверок линии — переподключение.
        /// </summary>
        public const int LineCheckFails = 2;
        /// <summary>Число повторов команды.</summary>
        public static int RetriesOf(string op) => op switch
        {
            "join" or "mode" or "lang" => 3,
            "turn" => 1,
            _ => 0,
        };

        /// <summary>
        /// A slot is freed by the matching vc.result or when this timer fires, so a lost reply
        /// holds up the queue for at most 2.5 s on yc or 8 s elsewhere.
        /// </summary>
        public static readonly TimeSpan SlotYc = TimeSpan.FromMilliseconds(2500);
        public static readonly TimeSpan SlotAws = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Delay before resending an op that has retries left. On yc with one slot, a join sent at
        /// 0 s retries at 2 s but waits for the 2.5 s slot to expire, so attempts go out at 0, 2.5,
        /// 5 and 7.5 s before the 8 s deadline.
        /// </summary>
        public static readonly TimeSpan RetryYc = TimeSpan.FromSeconds(2);
        public static readonly TimeSpan RetryAws = TimeSpan.FromSeconds(3);
        /// <summary>
        /// Deadline counted from enqueue, so queue wait and every retry share it.
        /// </summary>
        public static readonly TimeSpan CmdTimeout = TimeSpan.FromSeconds(8);
        /// <summary>
        /// Period of the line-check timer started on auth; each tick tries a check join through
        /// CheckLine.
        /// </summary>
        public static readonly TimeSpan LineCheckEvery = TimeSpan.FromSeconds(20);
        /// <summary>Ожидание ответа turn — короче обычного таймаута команды.</summary>
        public static readonly TimeSpan TurnWait = TimeSpan.FromSeconds(4);

        /// <summary>Поток сокета: облако, inflight и очередь команд.</summary>
        public (string Cloud, int Inflight, int Backlog) Flow
        {
            // Backlog counts queued commands not yet done; finished commands can sit in the queue
            // until Pump drops them.
            get { lock (_lock) return (_cloud, _inflight.Count, _queue.Count(c => !c.Done)); }
        }

        readonly IcomConfig _cfg;
        /// <summary>
        /// Awaited on each socket open; a null, empty or throwing result closes that socket as
        /// no_token and schedules a reconnect.
        /// </summary>
        readonly Func<CancellationToken, Task<string>> _idToken;
        readonly ICloudSocketFactory _sockets;
        readonly TimeProvider _time;
        readonly Action<string> _log;
        /// <summary>
        /// Guards the mutable fields, queue maps and State writes; Set raises Changed only after
        /// releasing it.
        /// </summary>
        readonly Lock _lock = new();

        ICloudSocket? _ws;
        /// <summary>
        /// Callbacks and commands keep the _gen they were created with and are dropped or failed
        /// once it moves on. _attempt indexes Backoff, and _req numbers request ids.
        /// </summary>
        int _gen, _attempt, _req;
        string _cloud = "";
        bool _started, _authed;
        /// <summary>
        /// _ping sends vc.ping at the heartbeat interval, _check drives line checks, and _retry
        /// holds the pending connect; StopTimers disposes all three.
        /// </summary>
        ITimer? _ping, _retry, _check;
        /// <summary>
        /// The line-check join still waiting for an answer; no new check starts until it is Done.
        /// </summary>
        IcomCmd? _checkCmd;
        /// <summary>
        /// Consecutive missed checks; reset by auth, by a successful join reply, and on reaching
        /// LineCheckFails.
        /// </summary>
        int _checkFails;
        /// <summary>
        /// Mode a point asked for; null for other roles and after Stop, a refused join or
        /// icom.ended. After a successful join it is re-sent if the snapshot differs.
        /// </summary>
        bool? _wantMode;

        /// <summary>
        /// One logical command across all its resends: Ids collects every requestId it went out
        /// under, so a reply to any attempt completes it, and Done makes Finish, Pump and the
        /// timers ignore it afterwards.
        /// </summary>
        sealed class IcomCmd
        {
            public readonly string Op;
            public readonly JsonObject? Fields;
            public readonly int Gen;
            public readonly int Prio;
            public bool Check;
            public int RetriesLeft;
            public readonly List<string> Ids = [];
            public bool Done;
            public long SentAt;
            public ITimer? Deadline, RetryTimer;
            /// <summary>
            /// Awaiting callers resume asynchronously, not inline on the thread running Finish,
            /// which usually holds _lock.
            /// </summary>
            public readonly TaskCompletionSource<JsonElement> Tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);

            public IcomCmd(string op, JsonObject? fields, int gen, int retries)
            {
                Op = op; Fields = fields; Gen = gen;
                // signal gets priority 1 and queues behind every priority-0 command.
                Prio = op == "signal" ? 1 : 0;
                RetriesLeft = retries;
            }
        }
        /// <summary>
        /// Commands waiting to be sent: priority-0 commands first, then the signal block.
        /// </summary>
        readonly List<IcomCmd> _queue = [];
        /// <summary>
        /// Maps each requestId already sent to its command until Finish removes it.
        /// </summary>
        readonly Dictionary<string, IcomCmd> _pending = new(StringComparer.Ordinal);
        /// <summary>
        /// RequestIds that currently hold a send slot, with the timer that frees the slot.
        /// </summary>
        readonly Dictionary<string, ITimer> _inflight = new(StringComparer.Ordinal);

        bool IsYc => _cloud == "yc";

        /// <summary>
        /// Callers hold _lock. Retries (front) go to index 0, other priority-0 commands just before
        /// the first signal, signals to the tail. E.g. with [mode, signal A], a new talk lands at
        /// 1, a retried join at 0 and a new signal B at 2.
        /// </summary>
        void Enqueue(IcomCmd cmd, bool front)
        {
            if (cmd.Done) return;
            var first = _queue.FindIndex(c => c.Prio == 1);
            var signalAt = first < 0 ? _queue.Count : first;
            var at = cmd.Prio == 0 ? (front ? 0 : signalAt) : (front ? signalAt : _queue.Count);
            _queue.Insert(at, cmd);
            Pump();
        }

        /// <summary>
        /// Callers hold _lock. Sends from the head while slots remain; a command with no socket or
        /// a stale generation is failed instead. Each send takes a fresh requestId, holds a slot
        /// until the reply or slot timer, and re-arms the retry timer while retries remain.
        /// </summary>
        void Pump()
        {
            var cap = IsYc ? MaxInflightYc : MaxInflightAws;
            while (_queue.Count > 0 && _inflight.Count < cap)
            {
                var cmd = _queue[0];
                _queue.RemoveAt(0);
                // Commands finished while queued, such as by their deadline, are dropped here
                // rather than removed in Finish.
                if (cmd.Done) continue;
                var ws = _ws;
                if (ws == null || cmd.Gen != _gen) { Finish(cmd, null, new IOException("icom socket closed")); continue; }
                var id = "i" + ++_req;
                ws.Send(Frame(cmd.Op, cmd.Fields, id));
                cmd.Ids.Add(id);
                // Keeps the first send time so Finish measures latency across all attempts.
                if (cmd.SentAt == 0) cmd.SentAt = _time.GetTimestamp();
                _pending[id] = cmd;
                // The slot timer only lets the queue move on; the command stays pending until a
                // reply or its deadline.
                _inflight[id] = _time.CreateTimer(_ => ReleaseSlot(id), null, IsYc ? SlotYc : SlotAws, Timeout.InfiniteTimeSpan);
                if (cmd.RetriesLeft > 0)
                {
                    cmd.RetryTimer?.Dispose();
                    cmd.RetryTimer = _time.CreateTimer(_ => OnRetry(cmd), null, IsYc ? RetryYc : RetryAws, Timeout.InfiniteTimeSpan);
                }
            }
        }

        /// <summary>
        /// Returns early if the reply already freed this slot, so a late timer does not pump twice.
        /// </summary>
        void ReleaseSlot(string id)
        {
            lock (_lock)
            {
                if (!_inflight.Remove(id, out var t)) return;
                t.Dispose();
                Pump();
            }
        }

        /// <summary>
        /// Re-queues at the front without extending the deadline; it stops once the command is
        /// done, out of retries or from an older generation.
        /// </summary>
        void OnRetry(IcomCmd cmd)
        {
            lock (_lock)
            {
                if (cmd.Done || cmd.RetriesLeft <= 0 || cmd.Gen != _gen) return;
                cmd.RetriesLeft--;
                Enqueue(cmd, true);
            }
            _log("интерком: повтор " + cmd.Op);
        }

        /// <summary>
        /// Fails the command with TimeoutException. A current-generation join that times out counts
        /// as a miss if it was a line check; otherwise the first join after auth is taken as a dead
        /// line and the socket is replaced.
        /// </summary>
        void OnDeadline(IcomCmd cmd)
        {
            int gen;
            lock (_lock)
            {
                if (cmd.Done) return;
                Finish(cmd, null, new TimeoutException("icom " + cmd.Op));
                gen = _gen;
            }
            if (cmd.Op == "join" && cmd.Gen == gen)
            {
                if (cmd.Check) CheckMissed(gen, "timeout");
                else { LineProbe?.Invoke(IcomLineProbe.Missed); Reconnect(gen, "join_timeout"); }
            }
        }

        /// <summary>
        /// Completes a command once: cancels its timers and drops all its requestIds from _pending,
        /// so later replies take the unmatched path. A reply wins over fail; with neither, a
        /// generic IOException is used.
        /// </summary>
        void Finish(IcomCmd cmd, JsonElement? reply, Exception? fail)
        {
            if (cmd.Done) return;
            cmd.Done = true;
            cmd.Deadline?.Dispose(); cmd.RetryTimer?.Dispose();
            foreach (var id in cmd.Ids) _pending.Remove(id);
            // Logs when a command needed a resend or took over 1.5 s from its first send.
            if (cmd.Ids.Count > 1 || (cmd.SentAt != 0 && _time.GetElapsedTime(cmd.SentAt) > TimeSpan.FromMilliseconds(1500)))
                _log($"интерком: медленно {cmd.Op} — попыток {cmd.Ids.Count}, {(cmd.SentAt != 0 ? (int)_time.GetElapsedTime(cmd.SentAt).TotalMilliseconds : 0)} мс" + (fail == null ? "" : ", " + fail.GetType().Name));
            if (reply.HasValue) cmd.Tcs.TrySetResult(reply.Value);
            else cmd.Tcs.TrySetException(fail ?? new IOException("icom"));
        }

        /// <summary>
        /// Callers hold _lock. A retried command can be both pending and queued, so the set
        /// finishes it once; all slots are released before the commands fail with IOException.
        /// </summary>
        void FailFlow()
        {
            var set = new HashSet<IcomCmd>(_pending.Values);
            foreach (var c in _queue) set.Add(c);
            _queue.Clear();
            foreach (var t in _inflight.Values) t.Dispose();
            _inflight.Clear();
            foreach (var c in set) Finish(c, null, new IOException("icom socket closed"));
            _pending.Clear();
        }

        /// <summary>
        /// Raised by Set after State changes, with the new snapshot.
        /// </summary>
        public event Action<IcomLinkState>? Changed;
        /// <summary>Проба линии: join открыт (Opened), проверка прошла (Local) или нет ответа (Missed).</summary>
        public event Action<IcomLineProbe>? LineProbe;
        /// <summary>
        /// Raised for each icom.signal push that passes the epoch and rev checks.
        /// </summary>
        public event Action<IcomSignal>? Signal;
        public event Action<IcomLangOffer>? LangOffer;
        public event Action<string, bool>? LangAnswer;
        /// <summary>
        /// Replaced only through Set; updates are built with with-expressions from the current
        /// snapshot.
        /// </summary>
        public IcomLinkState State { get; private set; } = IcomLinkState.Off;

        /// <summary>
        /// Defaults to a ClientWebSocket-based factory, the system clock and a log that discards
        /// messages.
        /// </summary>
        public IcomLink(IcomConfig cfg, Func<CancellationToken, Task<string>> idToken, ICloudSocketFactory? sockets = null, TimeProvider? time = null, Action<string>? log = null)
        {
            _cfg = cfg;
            _idToken = idToken;
            _sockets = sockets ?? new ClientWebSocketCloudSockets(10000, 65536);
            _time = time ?? TimeProvider.System;
            _log = log ?? (_ => { });
        }

        public IcomConfig Config => _cfg;

        /// <summary>
        /// Repeat calls do nothing; resets backoff and opens the first socket.
        /// </summary>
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

        /// <summary>
        /// Bumps the generation under the lock so the old socket's callbacks are ignored, sends
        /// leave if authenticated, closes with 1000, fails waiting commands and reports Off. The
        /// link stays idle until Start or Reconnect.
        /// </summary>
        public void Stop()
        {
            ICloudSocket? ws;
            lock (_lock)
            {
                if (!_started) return;
                _started = false;
                _wantMode = null;
                ws = _ws; _ws = null; _gen++;
                StopTimers();
            }
            if (ws != null && _authed) ws.Send(Frame("leave", null));
            ws?.Close(1000, "leave");
            _authed = false;
            FailWaiting();
            Set(State with { Status = IcomLinkStatus.Off, PeerPresent = false, PeerTalk = false });
        }

        public void Dispose() => Stop();

        /// <summary>Режим интеркома этого телефона: вкл/выкл.</summary>
        public void SetMode(bool on)
        {
            // Only a point records the wanted mode, even when the command cannot be sent, so the
            // next successful join restores it.
            lock (_lock) { if (_cfg.Role == IcomRole.Point) _wantMode = on; }
            // Ответ mode применяется через ApplyView; устаревший rev отсекается.
            var cmd = Op("mode", new JsonObject { ["on"] = on });
            // A failure is only logged; the caller is not told.
            if (cmd != null) _ = LogFailure(cmd);
        }

        /// <summary>Желаемый режим точки — восстанавливается после повторного join.</summary>
        public bool? WantMode { get { lock (_lock) return _wantMode; } }

        /// <summary>
        /// Only timeouts and IOException are caught and logged.
        /// </summary>
        async Task LogFailure(IcomCmd cmd)
        {
            try { await cmd.Tcs.Task.ConfigureAwait(false); }
            catch (Exception e) when (e is TimeoutException or IOException)
            { _log($"интерком: {cmd.Op} без ответа ({cmd.Ids.Count} попыт.) — {e.GetType().Name}"); }
        }

        /// <summary>
        /// Sends lang and updates State locally without waiting, even when Op returns null. picked
        /// and by_staff set the guest language, clear removes it, staff sets the staff language,
        /// and detected applies only if the guest language was not picked or set by staff; other
        /// sources are sent but not applied.
        /// </summary>
        public void SetLang(string lang, string source)
        {
            var o = new JsonObject { ["langSource"] = source };
            // clear never carries a lang, and an empty lang is left out.
            if (source != "clear" && !string.IsNullOrEmpty(lang)) o["lang"] = lang;
            Op("lang", o);
            if (source is "picked" or "by_staff")
                Set(State with { GuestLang = lang, GuestLangSource = source });
            else if (source == "clear")
                Set(State with { GuestLang = null, GuestLangSource = null });
            else if (source == "staff")
                Set(State with { StaffLang = lang });
            else if (source == "detected" && State.GuestLangSource is not ("picked" or "by_staff"))
                Set(State with { GuestLang = lang, GuestLangSource = source });
        }

        public void Talk(bool on)
        {
            // Turning talk on is ignored while mode is off; turning it off is sent whatever the
            // mode.
            if (on && !State.Mode) return;
            Op("talk", new JsonObject { ["on"] = on });
        }

        public void SendSignal(int mediaEpoch, string signal, string? sdp, JsonNode? candidate)
        {
            var o = new JsonObject { ["mediaEpoch"] = mediaEpoch, ["signal"] = signal };
            if (!string.IsNullOrEmpty(sdp)) o["sdp"] = sdp;
            // Cloned because a JsonNode can have only one parent, so the caller's node stays
            // usable.
            if (candidate != null) o["candidate"] = candidate.DeepClone();
            Op("signal", o);
        }

        /// <summary>TURN-серверы через сокет интеркома; при сбое или отказе — пустой список.</summary>
        public async Task<IReadOnlyList<IceServer>> TurnAsync(CancellationToken ct = default)
        {
            // turn gets one retry and a 4 s deadline; a failure, cancellation, error code or
            // missing icom body yields an empty list.
            var cmd = Op("turn", null, TurnWait);
            if (cmd == null) return Array.Empty<IceServer>();
            JsonElement r;
            // ct only abandons the wait; the command stays queued or pending until it completes or
            // times out.
            try { r = await cmd.Tcs.Task.WaitAsync(ct).ConfigureAwait(false); }
            catch (Exception e) when (e is TimeoutException or OperationCanceledException or IOException) { return Array.Empty<IceServer>(); }
            if ((Str(r, "code") ?? "") != "" || !r.TryGetProperty("icom", out var b)) return Array.Empty<IceServer>();
            return IceOf(b);
        }

        /// <summary>Разбор iceServers (и общего expiresAt) из ответа turn.</summary>
        public static IReadOnlyList<IceServer> IceOf(JsonElement b)
        {
            var list = new List<IceServer>();
            if (!b.TryGetProperty("iceServers", out var arr) || arr.ValueKind != JsonValueKind.Array) return list;
            // expiresAt above 1e11 is read as milliseconds, otherwise as seconds: 2000000 becomes
            // 2000000000 ms, while 200000000000 is kept.
            DateTimeOffset? exp = b.TryGetProperty("expiresAt", out var e) && e.ValueKind == JsonValueKind.Number
                ? DateTimeOffset.FromUnixTimeMilliseconds(e.GetInt64() > 1e11 ? e.GetInt64() : e.GetInt64() * 1000) : (DateTimeOffset?)null;
            foreach (var s in arr.EnumerateArray())
            {
                // Entries without urls or with no string urls are skipped; a single string becomes
                // a one-item list, and every server shares one expiry.
                if (s.ValueKind != JsonValueKind.Object || !s.TryGetProperty("urls", out var u)) continue;
                var urls = u.ValueKind == JsonValueKind.String ? new List<string> { u.GetString()! }
                    : u.ValueKind == JsonValueKind.Array ? u.EnumerateArray().Where(x => x.ValueKind == JsonValueKind.String).Select(x => x.GetString()!).ToList()
                    : new List<string>();
                if (urls.Count > 0) list.Add(new IceServer(urls, Str(s, "username"), Str(s, "credential"), exp));
            }
            return list;
        }

        /// <summary>
        /// Команда icom в сокет: одна очередь, signal — позади остальных команд;
        /// число слотов inflight зависит от облака. Без входа (или без join для не-join) — null.
        /// </summary>
        IcomCmd? Op(string op, JsonObject? fields, TimeSpan? timeout = null, bool check = false)
        {
            lock (_lock)
            {
                // Returns null without a socket, before auth, or for any op but join while not
                // Joined.
                if (_ws == null || !_authed || (op != "join" && State.Status != IcomLinkStatus.Joined)) return null;
                // A line check gets exactly one retry whatever the op.
                var cmd = new IcomCmd(op, fields, _gen, check ? 1 : RetriesOf(op)) { Check = check };
                // Observes a faulted Tcs so callers that discard the command leave no unobserved
                // exception.
                _ = cmd.Tcs.Task.ContinueWith(t => t.Exception, CancellationToken.None, TaskContinuationOptions.OnlyOnFaulted | TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
                // The deadline starts at enqueue, before the command is sent.
                cmd.Deadline = _time.CreateTimer(_ => OnDeadline(cmd), null, timeout ?? CmdTimeout, Timeout.InfiniteTimeSpan);
                Enqueue(cmd, false);
                return cmd;
            }
        }

        /// <summary>Кадр vc.icom: поля icom с locationId и deviceId; для join точки — ещё secret.</summary>
        public string Frame(string op, JsonObject? fields, string? requestId = null)
        {
            // Fields are deep-cloned in, so the same JsonObject can be framed again on a retry; a
            // field with the same key overrides op, locationId, deviceId or secret.
            var icom = new JsonObject { ["op"] = op, ["locationId"] = _cfg.LocationId, ["deviceId"] = _cfg.PairDeviceId };
            if (op == "join" && _cfg.Role == IcomRole.Point && !string.IsNullOrEmpty(_cfg.Secret))
                icom["secret"] = _cfg.Secret!;
            if (fields != null)
                foreach (var (k, v) in fields) icom[k] = v?.DeepClone();
            // Without a requestId, one is drawn from the counter queued sends use; Stop's leave
            // frame takes this path.
            return new JsonObject { ["action"] = "vc.icom", ["requestId"] = requestId ?? "i" + Interlocked.Increment(ref _req), ["icom"] = icom }.ToJsonString();
        }

        /// <summary>
        /// Authenticates as staff for the one configured location, in background and off duty,
        /// advertising both extensions.
        /// </summary>
        public string AuthFrame(string idToken) => new JsonObject
        {
            ["action"] = "vc.auth", ["role"] = "staff", ["brand"] = _cfg.Brand, ["idToken"] = idToken,
            ["deviceId"] = _cfg.SocketId, ["app"] = "phone",
            ["locations"] = new JsonArray(_cfg.LocationId), ["foreground"] = false, ["onDuty"] = false,
            ["ext"] = new JsonArray((JsonNode)Ext, (JsonNode)ExtLl),
        }.ToJsonString();

        /// <summary>
        /// Starts a new generation before opening so callbacks from earlier sockets are ignored. A
        /// throwing open schedules a backoff retry; if the generation moved on during the open, the
        /// new socket is closed as stale.
        /// </summary>
        void Connect()
        {
            int gen;
            lock (_lock)
            {
                if (!_started) return;
                gen = ++_gen;
                _authed = false;
            }
            Set(State with { Status = IcomLinkStatus.Connecting });
            ICloudSocket ws;
            try
            {
                // Each callback captures gen, so events from a replaced socket are ignored.
                ws = _sockets.Open(_cfg.SocketUri(), new CloudSocketEvents(
                    () => _ = OnOpen(gen),
                    t => OnText(gen, t),
                    (c, r) => OnClose(gen, c, r)));
            }
            catch (Exception e) when (e is not OutOfMemoryException)
            { _log("интерком: сокет — " + e.Message); ScheduleRetry(gen); return; }
            lock (_lock)
            {
                if (gen != _gen) { ws.Close(1000, "stale"); return; }
                _ws = ws;
            }
        }

        /// <summary>
        /// Fetches a token without cancellation, then re-checks the generation because the link may
        /// have stopped or reconnected while waiting.
        /// </summary>
        async Task OnOpen(int gen)
        {
            string? token;
            try { token = await _idToken(CancellationToken.None).ConfigureAwait(false); }
            catch (Exception e) when (e is not OutOfMemoryException) { token = null; }
            ICloudSocket? ws;
            lock (_lock) { if (gen != _gen) return; ws = _ws; }
            if (ws == null) return;
            // OnClose is called directly so the link goes Offline and schedules a retry.
            if (string.IsNullOrEmpty(token)) { ws.Close(1000, "no_token"); OnClose(gen, 1000, "no_token"); return; }
            ws.Send(AuthFrame(token));
        }

        /// <summary>
        /// Handles only the current socket's close: clears it, fails waiting commands and, unless
        /// the link has Ended, reports Offline and schedules the next attempt.
        /// </summary>
        void OnClose(int gen, int code, string reason)
        {
            lock (_lock)
            {
                if (gen != _gen) return;
                _ws = null; _authed = false;
                StopTimers();
            }
            FailWaiting();
            if (State.Status == IcomLinkStatus.Ended) return;
            _log($"интерком: сокет закрыт {code} {reason}");
            Set(State with { Status = IcomLinkStatus.Offline, PeerPresent = false, PeerTalk = false });
            ScheduleRetry(gen);
        }

        /// <summary>
        /// Delay grows with consecutive attempts: 1 s, 2 s, 5 s, 10 s, then 30 s for each later
        /// one; _attempt resets on auth success, Start and manual Reconnect.
        /// </summary>
        void ScheduleRetry(int gen)
        {
            lock (_lock)
            {
                if (!_started || gen != _gen) return;
                var delay = Backoff[Math.Min(_attempt++, Backoff.Length - 1)];
                _retry?.Dispose();
                _retry = _time.CreateTimer(_ => Connect(), null, TimeSpan.FromMilliseconds(delay), Timeout.InfiniteTimeSpan);
            }
        }

        static readonly int[] Backoff = [1000, 2000, 5000, 10000, 30000];

        /// <summary>
        /// Callers hold _lock. Clearing _checkCmd lets the next connection start line checks
        /// afresh.
        /// </summary>
        void StopTimers()
        {
            _ping?.Dispose(); _ping = null;
            _check?.Dispose(); _check = null; _checkCmd = null;
            _retry?.Dispose(); _retry = null;
        }
        /// <summary>
        /// Takes the lock for callers that do not already hold it.
        /// </summary>
        void FailWaiting() { lock (_lock) FailFlow(); }

        /// <summary>Переподключение по запросу: не запущен — старт, иначе новый сокет.</summary>
        public void Reconnect()
        {
            int gen;
            bool started;
            // A manual reconnect restarts backoff from 1 s.
            lock (_lock) { started = _started; gen = _gen; _attempt = 0; }
            if (!started) { Start(); return; }
            Reconnect(gen, "user");
        }

        /// <summary>Проверка линии: повторный join с одним повтором; пока прошлая проверка ждёт — новой нет.</summary>
        public void CheckLine() { int gen; lock (_lock) gen = _gen; CheckLine(gen); }

        /// <summary>
        /// The gen captured by the check timer stops ticks from an old connection probing a new
        /// one.
        /// </summary>
        void CheckLine(int gen)
        {
            lock (_lock)
            {
                if (gen != _gen || !_authed || State.Status != IcomLinkStatus.Joined) return;
                if (_checkCmd is { Done: false }) return;
                _checkCmd = Op("join", null, check: true);
            }
        }

        /// <summary>
        /// Each miss raises LineProbe.Missed; the second consecutive miss resets the counter and
        /// replaces the socket. E.g. first miss gives count 1 and logs waiting; the next gives 2,
        /// reaching LineCheckFails.
        /// </summary>
        void CheckMissed(int gen, string why)
        {
            bool limited;
            lock (_lock) { if (gen != _gen) return; limited = ++_checkFails >= LineCheckFails; if (limited) _checkFails = 0; }
            _log("интерком: проверка линии — " + why + (limited ? "" : " (ещё жду)"));
            LineProbe?.Invoke(IcomLineProbe.Missed);
            if (limited) Reconnect(gen, "line_check");
        }

        /// <summary>
        /// Acts only while started and on the current gen, so several triggers for one connection
        /// reconnect once. Under the lock it bumps the generation, stops timers and fails commands,
        /// then closes the old socket and connects after a backoff delay.
        /// </summary>
        void Reconnect(int gen, string why)
        {
            ICloudSocket? ws;
            int num;
            lock (_lock)
            {
                if (!_started || gen != _gen) return;
                ws = _ws; _ws = null; _authed = false;
                _gen++; num = _gen;
                StopTimers();
                FailFlow();
            }
            _log("интерком: " + why + " — переподключение");
            ws?.Close(1000, why);
            Set(State with { Status = IcomLinkStatus.Offline, PeerPresent = false, PeerTalk = false });
            ScheduleRetry(num);
        }

        /// <summary>
        /// Drops frames from replaced sockets and frames that are not JSON objects, then dispatches
        /// on the t field.
        /// </summary>
        internal void OnText(int gen, string text)
        {
            lock (_lock) { if (gen != _gen) return; }
            JsonElement m;
            // Clone lets the element outlive its parsed document.
            try { m = JsonDocument.Parse(text).RootElement.Clone(); } catch (JsonException) { return; }
            if (m.ValueKind != JsonValueKind.Object) return;
            switch (Str(m, "t") ?? "")
            {
                case "vc.auth.ok": OnAuthOk(gen, m); break;
                case "vc.auth.failed":
                    _log("интерком: вход отклонён " + Str(m, "code"));
                    // Reports Refused with the server code, or auth_failed when none is given.
                    Set(State with { Status = IcomLinkStatus.Refused, Code = Str(m, "code") ?? "auth_failed" });
                    break;
                case "vc.result": case "hv.result": OnResult(m); break;
                // Pongs and errors are ignored.
                case "vc.pong": case "vc.error": case "hv.error": break;
                default:
                    if ((Str(m, "t") ?? "").StartsWith("icom.", StringComparison.Ordinal)) OnEvent(Str(m, "t")!, m);
                    break;
            }
        }

        /// <summary>
        /// Marks the link authenticated, records the cloud that sets the in-flight cap, starts ping
        /// and line-check timers, then sends the first join. If Ext is not confirmed, the link
        /// stops itself and reports Refused with caps_required.
        /// </summary>
        void OnAuthOk(int gen, JsonElement m)
        {
            var ext = m.TryGetProperty("ext", out var e) && e.ValueKind == JsonValueKind.Array
                && e.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == Ext);
            // icomll1 counts only together with icom1.
            var ll = ext && e.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == ExtLl);
            ICloudSocket? ws;
            lock (_lock)
            {
                if (gen != _gen) return;
                ws = _ws; _authed = true; _attempt = 0;
                _cloud = Str(m, "cloud") ?? "";
                // A heartbeat that is missing or below 5000 ms falls back to 30000 ms: 3000 gives
                // 30000, while 15000 stays 15000.
                var hb = m.TryGetProperty("heartbeatMs", out var h) && h.ValueKind == JsonValueKind.Number && h.GetInt32() >= 5000 ? h.GetInt32() : 30000;
                _ping?.Dispose();
                _ping = _time.CreateTimer(_ => { ICloudSocket? w; lock (_lock) w = _ws; w?.Send(new JsonObject { ["action"] = "vc.ping", ["requestId"] = "pg" + Interlocked.Increment(ref _req) }.ToJsonString()); }, null, TimeSpan.FromMilliseconds(hb), TimeSpan.FromMilliseconds(hb));
                _check?.Dispose();
                _check = _time.CreateTimer(_ => CheckLine(gen), null, LineCheckEvery, LineCheckEvery);
                _checkFails = 0;
            }
            if (!ext)
            {
                _log("интерком: релей не подтвердил icom1");
                lock (_lock) { _started = false; _ws = null; _authed = false; _gen++; StopTimers(); }
                Set(State with { Status = IcomLinkStatus.Refused, Code = "caps_required" });
                ws?.Close(1000, "caps_required");
                return;
            }
            // PeerLl can remain true only if this side also has icomll1.
            Set(State with { Ll = ll, PeerLl = ll && State.PeerLl });
            Op("join", null);
        }

        /// <summary>
        /// Null when peerExt is absent, so callers keep their previous value.
        /// </summary>
        static bool? PeerExtLl(JsonElement o)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty("peerExt", out var pe) && pe.ValueKind == JsonValueKind.Array
                ? pe.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == ExtLl)
                : (bool?)null;

        /// <summary>Предложение языка — только когда обе стороны объявили icomll1.</summary>
        public bool SendLangOffer(string id, string kind, string lang, string? from)
        {
            var st = State;
            if (!st.Ll || !st.PeerLl) return false;
            var offer = new JsonObject { ["id"] = id, ["kind"] = kind, ["lang"] = lang };
            if (!string.IsNullOrEmpty(from)) offer["from"] = from;
            // Returns whether the command was queued, not whether the peer received it.
            return Op("lang.offer", new JsonObject { ["offer"] = offer }) != null;
        }

        public bool SendLangAnswer(string id, bool accept)
        {
            var st = State;
            if (!st.Ll || !st.PeerLl) return false;
            return Op("lang.answer", new JsonObject { ["offer"] = new JsonObject { ["id"] = id, ["accept"] = accept } }) != null;
        }

        /// <summary>
        /// Matches a reply to a pending command by requestId, freeing its slot and pumping the
        /// queue. Unmatched replies, such as late answers to timed-out commands, still apply a
        /// successful mode or lang snapshot under the rev check. A check join from an older
        /// generation is treated as unmatched.
        /// </summary>
        void OnResult(JsonElement m)
        {
            if (Str(m, "action") != "icom") return;
            var op = Str(m, "op") ?? "";
            var code = Str(m, "code") ?? "";
            var rid = Str(m, "requestId") ?? "";
            bool matched;
            int gen;
            bool check = false;
            JsonElement icom = default;
            lock (_lock)
            {
                gen = _gen;
                // The slot is freed even for an unknown requestId, since each send holds one.
                if (_inflight.Remove(rid, out var t)) t.Dispose();
                matched = _pending.TryGetValue(rid, out var cmd) && !cmd.Done;
                if (matched)
                {
                    check = cmd!.Check;
                    Finish(cmd, m, null);
                    if (check && cmd.Gen != gen) matched = false;
                }
                Pump();
            }
            if (!matched)
            {
                if (code.Length == 0 && m.TryGetProperty("icom", out icom) && op is "mode" or "lang") ApplyView(icom, false);
                return;
            }
            if (op == "join")
            {
                // A check failing with any code but not_paired or forbidden counts as a miss;
                // those two fall through and end the link like a refused first join.
                if (check && code.Length > 0 && code is not ("not_paired" or "forbidden")) { CheckMissed(gen, code); return; }
                if (code.Length > 0)
                {
                    _log("интерком: join — " + code);
                    // Only auth_unavailable keeps the link started and retries with backoff; any
                    // other code stops it and forgets the wanted mode.
                    lock (_lock) { _started = code == "auth_unavailable"; if (!_started) { _wantMode = null; _check?.Dispose(); _check = null; } }
                    Set(State with { Status = code == "auth_unavailable" ? IcomLinkStatus.AuthUnavailable : IcomLinkStatus.Refused, Code = code, PeerPresent = false });
                    ICloudSocket? old; int g;
                    lock (_lock) { old = _ws; _ws = null; _authed = false; g = ++_gen; StopTimers(); FailFlow(); }
                    old?.Close(1000, code);
                    if (code == "auth_unavailable") ScheduleRetry(g);
                    return;
                }
                lock (_lock) _checkFails = 0;
                LineProbe?.Invoke(check ? IcomLineProbe.Checked : IcomLineProbe.Joined);
                // A check join keeps PeerTalk; a fresh join clears it.
                if (m.TryGetProperty("icom", out var b)) ApplyView(b, joined: true, keepTalk: check);
                bool? want;
                lock (_lock) want = _cfg.Role == IcomRole.Point ? _wantMode : null;
                // Restores the point's wanted mode when the snapshot disagrees, e.g. wanted on but
                // joined with mode false sends mode on.
                if (want is { } w && State.Mode != w) { _log("интерком: восстанавливаю режим " + (w ? "вкл" : "выкл")); SetMode(w); }
            }
            else if (code == "not_joined")
                Op("join", null); // join отвязан — заходим заново
            else if (code.Length == 0 && m.TryGetProperty("icom", out icom) && op is "mode" or "lang")
                ApplyView(icom, false);
        }

        /// <summary>Снимок icom: вне join снимок с меньшим rev отбрасывается.</summary>
        void ApplyView(JsonElement b, bool joined, bool keepTalk = false)
        {
            // Join snapshots apply whatever their rev and reset omitted code, ended reason and
            // languages; other snapshots keep omitted fields. E.g. with State.Rev 7, a mode reply
            // at rev 5 is dropped and one at rev 7 or 8 applies.
            var s = State;
            var rev = Int(b, "rev") ?? s.Rev;
            if (!joined && rev < s.Rev) return;
            var point = _cfg.Role == IcomRole.Point ? "point" : "staff";
            // Presence comes from the key named after this device's role, then from peer, else
            // stays unchanged.
            var peer = b.TryGetProperty(point, out var bp) && bp.ValueKind is JsonValueKind.True or JsonValueKind.False ? bp.GetBoolean()
                : b.TryGetProperty("peer", out var bx) && bx.ValueKind is JsonValueKind.True or JsonValueKind.False ? bx.GetBoolean() : s.PeerPresent;
            Set(s with
            {
                Status = joined ? IcomLinkStatus.Joined : s.Status,
                Code = joined ? null : s.Code, EndedReason = joined ? null : s.EndedReason,
                PairState = Str(b, "state") ?? s.PairState,
                PairEpoch = Int(b, "pairEpoch") ?? s.PairEpoch,
                MediaEpoch = Int(b, "mediaEpoch") ?? s.MediaEpoch,
                Rev = rev,
                Mode = b.TryGetProperty("mode", out var bm) && bm.ValueKind is JsonValueKind.True or JsonValueKind.False ? bm.GetBoolean() : s.Mode,
                GuestLang = b.TryGetProperty("guestLang", out var bg) ? Str(b, "guestLang") : (joined ? null : s.GuestLang),
                GuestLangSource = b.TryGetProperty("guestLangSource", out var bs) ? Str(b, "guestLangSource") : (joined ? null : s.GuestLangSource),
                StaffLang = b.TryGetProperty("staffLang", out var bl) ? Str(b, "staffLang") : (joined ? null : s.StaffLang),
                PeerTalk = (!joined || keepTalk) && s.PeerTalk && peer,
                PeerPresent = peer,
                Label = Str(b, "label") ?? s.Label,
                PeerLl = s.Ll ? PeerExtLl(b) ?? (peer && s.PeerLl) : false,
            });
        }

        /// <summary>
        /// Ignores events for another device. icom.ended from the current or a newer pairEpoch
        /// stops the link; other events are dropped when their pairEpoch or rev is older, with
        /// missing values defaulting to the current ones so they pass.
        /// </summary>
        void OnEvent(string t, JsonElement m)
        {
            var etEpoch = Int(m, "pairEpoch") ?? State.PairEpoch;
            var etRev = Int(m, "rev") ?? State.Rev;
            var etDev = Str(m, "deviceId");
            if (etDev != null && etDev != _cfg.PairDeviceId) return;

            if (t == "icom.ended")
            {
                if (etEpoch < State.PairEpoch) return; // конец старого pairEpoch — не снимаем
                var reason = Str(m, "reason") ?? "stopped";
                _log("интерком: снят — " + reason);
                ICloudSocket? ws;
                // Stopping and bumping the generation makes the following close ignored, so no
                // reconnect happens.
                lock (_lock) { _started = false; _wantMode = null; ws = _ws; _ws = null; _gen++; StopTimers(); FailFlow(); }
                ws?.Close(1000, "ended");
                Set(State with { Status = IcomLinkStatus.Ended, EndedReason = reason, PeerPresent = false, PeerTalk = false, Mode = false });
                return;
            }
            if (etEpoch < State.PairEpoch || etRev < State.Rev) return;
            var me = Int(m, "mediaEpoch") ?? State.MediaEpoch;
            switch (t)
            {
                case "icom.peer":
                {
                    // A missing present counts as false; when the peer leaves, talk and PeerLl are
                    // cleared.
                    var peer = m.TryGetProperty("present", out var pr) && pr.ValueKind == JsonValueKind.True;
                    Set(State with { PairEpoch = etEpoch, MediaEpoch = me, Rev = etRev, PeerPresent = peer,
                        PeerTalk = peer && State.PeerTalk, Mode = m.TryGetProperty("mode", out var bm) && bm.ValueKind is JsonValueKind.True or JsonValueKind.False ? bm.GetBoolean() : State.Mode,
                        PeerLl = State.Ll && peer ? (PeerExtLl(m) ?? State.PeerLl) : false,
                        PairState = Str(m, "state") ?? State.PairState });
                    break;
                }
                case "icom.lang.offer":
                {
                    if (!m.TryGetProperty("offer", out var o) || Str(o, "id") is not { Length: > 0 } oid) break;
                    var kind = Str(o, "kind");
                    // Offers with no id, an unknown kind or no lang are dropped.
                    if (kind is not ("switch" or "same")) break;
                    if (Str(o, "lang") is not { } lang) break;
                    LangOffer?.Invoke(new IcomLangOffer(oid, kind, lang, Str(o, "from"), etEpoch));
                    break;
                }
                case "icom.lang.answer":
                {
                    if (!m.TryGetProperty("offer", out var o) || Str(o, "id") is not { Length: > 0 } oid) break;
                    LangAnswer?.Invoke(oid, o.TryGetProperty("accept", out var a) && a.ValueKind == JsonValueKind.True);
                    break;
                }
                case "icom.mode":
                {
                    // Any mode change clears PeerTalk.
                    Set(State with { PairEpoch = etEpoch, MediaEpoch = me, Rev = etRev, Mode = m.TryGetProperty("on", out var bm) && bm.ValueKind == JsonValueKind.True, PeerTalk = false });
                    break;
                }
                case "icom.lang":
                    Set(State with { PairEpoch = etEpoch, MediaEpoch = me, Rev = etRev,
                        GuestLang = m.TryGetProperty("guestLang", out var bg) ? Str(m, "guestLang") : State.GuestLang,
                        GuestLangSource = m.TryGetProperty("guestLangSource", out var bs) ? Str(m, "guestLangSource") : State.GuestLangSource,
                        StaffLang = m.TryGetProperty("staffLang", out var bl) ? Str(m, "staffLang") : State.StaffLang });
                    break;
                case "icom.talk":
                    // Changes only PeerTalk, leaving epochs and rev as they are.
                    Set(State with { PeerTalk = m.TryGetProperty("on", out var bt) && bt.ValueKind == JsonValueKind.True });
                    break;
                case "icom.signal":
                    if (Str(m, "signal") is not { } sig) break;
                    // A newer mediaEpoch advances State and marks the peer present; signals with
                    // an older mediaEpoch are still forwarded.
                    if (me > State.MediaEpoch) Set(State with { MediaEpoch = me, PeerPresent = true });
                    JsonNode? cand = null;
                    // Re-parsed into a JsonNode that does not depend on the message element.
                    if (m.TryGetProperty("candidate", out var c)) cand = JsonNode.Parse(c.GetRawText());
                    Signal?.Invoke(new IcomSignal(me, sig, Str(m, "sdp"), cand));
                    break;
            }
        }

        /// <summary>
        /// Skips the event when the new state equals the current one by value.
        /// </summary>
        void Set(IcomLinkState s)
        {
            lock (_lock) { if (s == State) return; State = s; }
            Changed?.Invoke(s);
        }

        /// <summary>
        /// Current generation, read under the lock.
        /// </summary>
        internal int Generation { get { lock (_lock) return _gen; } }

        /// <summary>
        /// Null for non-objects, missing keys and non-string values.
        /// </summary>
        static string? Str(JsonElement o, string k)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
        /// <summary>
        /// Null as well for numbers that are not integers fitting an int.
        /// </summary>
        static int? Int(JsonElement o, string k)
            => o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : (int?)null;

        // Язык на проводе: 2–3 строчные буквы и необязательный суффикс из 2–4 букв.
        static readonly Regex LangRe = new(@"^[a-z]{2,3}(-[A-Za-z]{2,4})?$");
        /// <summary>
        /// Null and empty are rejected; en and pt-BR pass, EN and en_US do not.
        /// </summary>
        public static bool IsWireLang(string? lang) => lang is { Length: > 0 } && LangRe.IsMatch(lang);
    }
}
