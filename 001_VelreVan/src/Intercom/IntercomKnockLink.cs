/*
 * Keeps one cloud relay socket subscribed to a single location and turns its knock frames into
 * Frame events. Start opens the socket through the factory. On open, a fresh token is fetched and
 * the staff auth frame is sent. A vc.auth.ok reply that confirms icomk1 marks the link Ready and
 * starts a ping timer, while a close schedules a reconnect with growing backoff. A generation
 * counter, bumped on each connect, stop and extension refusal, tags every socket's callbacks so
 * that events from a superseded socket do nothing. Fields shared by callbacks and timers are read
 * and written under _lock, but events and SetStatus run outside it.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Cloud;

namespace VelreVan.Intercom;

/// <summary>
/// Дверной звонок через облачный релей: подписка на точку через общий сокет,
/// icom-кадры звонка → Frame. Вход выполняется с ролью staff.
/// </summary>
public sealed class IntercomKnockLink : IDisposable
{
    private readonly IntercomKnockLinkConfig _cfg;
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly ICloudSocketFactory _sockets;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;
    private ICloudSocket? _ws;
    /// <summary>
    /// Generation of the current attempt; callbacks compare their captured value against it and
    /// return early on mismatch.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Index into Backoff for the next retry; reset by Start and by each successful auth.
    /// </summary>
    private int _attempt;
    /// <summary>
    /// Source of ping request ids, incremented atomically from the ping timer.
    /// </summary>
    private int _req;
    private bool _started;
    private ITimer? _ping;
    private ITimer? _retry;
    private readonly Lock _lock = new();

    /// <summary>
    /// Retry delays in ms. Attempts 0 to 4 wait 1, 2, 5, 10 and 30 s; every later attempt stays at
    /// 30 s because the index is clamped to the last entry.
    /// </summary>
    private static readonly int[] Backoff = { 1000, 2000, 5000, 10000, 30000 };

    public IntercomKnockLinkConfig Config { get => _cfg; }
    public IntercomKnockLinkStatus Status { get; private set; }
    /// Причина отказа входа (auth_failed, caps_required, …) — код,
    /// пришедший от релея.
    public string? Code { get; private set; }

    /// Подписка активна.
    public event Action? Ready;
    public event Action<IntercomKnockLinkStatus>? StatusChanged;
    public event Action<IntercomKnockFrame>? Frame;

    /// idToken → свежий idToken staff-сессии; токен в лог не пишется.
    public IntercomKnockLink(IntercomKnockLinkConfig cfg,
        Func<CancellationToken, Task<string>> idToken,
        ICloudSocketFactory? sockets = null, TimeProvider? time = null,
        Action<string>? log = null)
    {
        _cfg = cfg; _idToken = idToken;
        _sockets = sockets ?? new ClientWebSocketCloudSockets(10000, 65536);
        _time = time ?? TimeProvider.System;
        _log = log ?? (_ => { });
    }

    /// Идемпотентно: подписка уже идёт — повторный старт без побочек.
    public void Start()
    {
        lock (_lock)
        {
            if (_started) return;
            _started = true; _attempt = 0;
        }
        Connect();
    }
    public void Stop()
    {
        ICloudSocket? ws;
        lock (_lock)
        {
            // The generation bump below invalidates every callback and pending retry of the socket
            // being closed.
            if (!_started && _ws is null) return;
            _started = false; ws = _ws; _ws = null; _gen++;
            StopTimers();
        }
        // The close runs after the lock is released; its OnClose sees a stale generation and
        // neither sets Offline nor retries, so Off stays.
        ws?.Close(1000, "stop");
        SetStatus(IntercomKnockLinkStatus.Off);
    }
    public void Dispose() => Stop();

    /// Кадр входа: точка + role=staff; доступ решает релей.
    public string AuthFrame(string idToken)
    {
        JsonObject obj = new()
        {
            ["action"] = "vc.auth",
            ["role"] = "staff",
            ["brand"] = _cfg.Brand,
            ["idToken"] = idToken,
            // Стабильный id сокета.
            ["deviceId"] = _cfg.SocketId,
            ["app"] = "phone",
            ["locations"] = new JsonArray(_cfg.LocationId),
            // Фоновая сессия не забирает P2P-вызовы.
            ["foreground"] = false,
            ["onDuty"] = false,
            // Требуемое расширение: без его подтверждения подписка не поднимается.
            ["ext"] = new JsonArray("icomk1"),
        };
        return obj.ToJsonString();
    }

    private void Connect()
    {
        int gen;
        lock (_lock)
        {
            if (!_started) return;
            // Each attempt gets a new generation, captured by the callbacks created below.
            gen = ++_gen;
        }
        SetStatus(IntercomKnockLinkStatus.Connecting);
        ICloudSocket ws;
        try
        {
            // OnOpen is fire-and-forget; its task is discarded, so it handles token failures
            // itself.
            ws = _sockets.Open(_cfg.SocketUri(), new CloudSocketEvents(
                OnOpen: () => _ = OnOpen(gen),
                OnText: t => OnText(gen, t),
                OnClose: (c, r) => OnClose(gen, c, r)));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            // A failed open is logged and retried like a close; OutOfMemoryException is left to
            // propagate.
            _log("запросы посетителей: сокет — " + e.Message);
            ScheduleRetry(gen);
            return;
        }
        lock (_lock)
        {
            // If Stop or another Connect ran while opening, this socket is already outdated and is
            // closed instead of stored.
            if (gen != _gen) { ws.Close(1000, "stale"); return; }
            _ws = ws;
        }
    }

    private async Task OnOpen(int gen)
    {
        string? token;
        // Token errors become null and take the no_token path below.
        try { token = await _idToken(CancellationToken.None).ConfigureAwait(false); }
        catch (Exception e) when (e is not OutOfMemoryException) { token = null; }
        ICloudSocket? ws;
        // The generation is rechecked after the await, because the token fetch may outlast a Stop
        // or reconnect.
        lock (_lock) { if (gen != _gen) return; ws = _ws; }
        if (ws is null) return;
        if (token is null || token.Length == 0)
        {
            ws.Close(1000, "no_token");
            // OnClose is called directly with this generation, so the link goes Offline and
            // schedules a retry.
            OnClose(gen, 1000, "no_token");
            return;
        }
        ws.Send(AuthFrame(token));
    }

    private void OnClose(int gen, int code, string reason)
    {
        lock (_lock)
        {
            if (gen != _gen) return;
            _ws = null;
            StopTimers();
        }
        // caps_required — релей без нужного расширения: ретраи не помогут.
        if (Status == IntercomKnockLinkStatus.Refused && Code == "caps_required") return;
        _log($"запросы посетителей: сокет закрыт {code} {reason}");
        SetStatus(IntercomKnockLinkStatus.Offline);
        ScheduleRetry(gen);
    }

    private void ScheduleRetry(int gen)
    {
        lock (_lock)
        {
            if (!_started || gen != _gen) return;
            // Example: with _attempt 6 the index is min(6, 4) = 4, giving 30000 ms, while _attempt
            // keeps growing.
            int delay = Backoff[Math.Min(_attempt++, Backoff.Length - 1)];
            _retry?.Dispose();
            // A one-shot timer (infinite period); Connect rechecks _started before opening.
            _retry = _time.CreateTimer(_ => Connect(), null,
                TimeSpan.FromMilliseconds(delay), Timeout.InfiniteTimeSpan);
        }
    }

    private void StopTimers()
    {
        _ping?.Dispose(); _ping = null;
        _retry?.Dispose(); _retry = null;
    }

    internal void OnText(int gen, string text)
    {
        // Frames of an outdated socket are dropped before parsing.
        lock (_lock) { if (gen != _gen) return; }
        JsonElement root;
        // Clone detaches the element from the parsed document; text that is not JSON is ignored.
        try { root = JsonDocument.Parse(text).RootElement.Clone(); }
        catch (JsonException) { return; }
        if (root.ValueKind != JsonValueKind.Object) return;
        string t = IntercomDevice.Str(root, "t") ?? "";
        switch (t)
        {
            case "vc.auth.ok":
                OnAuthOk(gen, root);
                break;
            case "vc.auth.failed":
                _log("запросы посетителей: вход отклонён " + IntercomDevice.Str(root, "code"));
                // A missing code is stored as auth_failed. The socket is not closed here, so a
                // retry follows only when it closes.
                Code = IntercomDevice.Str(root, "code") ?? "auth_failed";
                SetStatus(IntercomKnockLinkStatus.Refused);
                break;
            case "icom.knock":
            case "icom.knock.closed":
            {
                IntercomKnockFrame? f = IntercomKnockFrame.Parse(root);
                if (f is null) break;
                // Чужой locationId не примем.
                if (f.LocationId.Length > 0 && f.LocationId != _cfg.LocationId) break;
                Frame?.Invoke(f);
                break;
            }
        }
    }

    /// Подтверждение ext: без icomk1 подписка не поднимается.
    private void OnAuthOk(int gen, JsonElement m)
    {
        // True only when the reply's ext array contains the string icomk1.
        bool ext = m.TryGetProperty("ext", out JsonElement e) && e.ValueKind == JsonValueKind.Array
            && e.EnumerateArray().Any(x => x.ValueKind == JsonValueKind.String && x.GetString() == "icomk1");
        ICloudSocket? ws;
        lock (_lock)
        {
            if (gen != _gen) return;
            ws = _ws;
            _attempt = 0;
            // heartbeatMs is used only when it is a number of at least 5000; otherwise 30000.
            // Example: 2000 gives 30000, and 15000 gives 15000.
            int beat = m.TryGetProperty("heartbeatMs", out JsonElement h)
                       && h.ValueKind == JsonValueKind.Number && h.GetInt32() >= 5000
                ? h.GetInt32() : 30000;
            _ping?.Dispose(); _ping = null;
            // Keepalive поверх низкоуровневого WS-ping.
            if (ext)
                _ping = _time.CreateTimer(_ =>
                {
                    // Each tick reads the current socket under the lock and sends nothing if there
                    // is none.
                    ICloudSocket? s; lock (_lock) { s = _ws; }
                    s?.Send(new JsonObject
                    {
                        ["action"] = "vc.ping",
                        ["requestId"] = "kp" + Interlocked.Increment(ref _req),
                    }.ToJsonString());
                }, null,
                    TimeSpan.FromMilliseconds(beat), TimeSpan.FromMilliseconds(beat));
        }
        if (!ext)
        {
            _log("запросы посетителей: релей не подтвердил icomk1");
            lock (_lock)
            {
                // Clearing _started and bumping the generation makes the close below stale, so no
                // retry is scheduled.
                _started = false; _ws = null; _gen++;
                StopTimers();
            }
            Code = "caps_required";
            SetStatus(IntercomKnockLinkStatus.Refused);
            ws?.Close(1000, "caps_required");
            return;
        }
        // Cleared on success so an earlier refusal reason does not linger.
        Code = null;
        SetStatus(IntercomKnockLinkStatus.Ready);
        Ready?.Invoke();
    }

    private void SetStatus(IntercomKnockLinkStatus s)
    {
        // StatusChanged fires only on an actual change.
        if (Status == s) return;
        Status = s;
        StatusChanged?.Invoke(s);
    }
    internal int Generation { get { lock (_lock) return _gen; } }
}
