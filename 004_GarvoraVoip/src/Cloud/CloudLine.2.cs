/*
 * Runs a cloud line session inside a page reached through RtcMediaFactory. Commands go out as JSON
 * objects with an "op" field, and page events come back through OnPageEvent. Start stores the
 * configuration under the lock, then SendStart closes bridged sockets and asks the page to start;
 * if the page does not reply true, Start clears the configuration again. Page-side WebSockets are
 * bridged to native sockets kept in _bridged by a page-chosen id, and their open, message and
 * close traffic goes back through Deliver. Page snapshots replace Snapshot and raise Changed,
 * while page loss closes bridges and marks the line offline until page readiness restarts it.
 */
using System.Collections.Concurrent;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Rtc;

namespace Garvora.Voip.Cloud;

/// <summary>
/// Менеджер облачной линии: сессия облачной линии в DOM-лобби,
/// WebSocket-мост (DOM → нативный сокет) и снимок состояния.
/// Команды протокола (lobby.js): cloudStart, cloudStop, cloudAnswer,
/// cloudDecline, cloudHangup, cloudMute, cloudPresence, cloudNet, cloudToken,
/// cloudWs (мост WS). События: cloud { snap }, cloudWs, cloudToken { req }.
/// </summary>
public sealed class CloudLine : IDisposable
{
    private readonly RtcMediaFactory _media;
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly ICloudSocketFactory _sockets;
    private readonly Action<string> _log;

    /// <summary>
    /// Native sockets keyed by the id the page chose for each bridged WebSocket. Entries leave on a
    /// page close, on a socket-reported close, or in CloseBridges, so the dictionary is concurrent.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICloudSocket> _bridged = new(StringComparer.Ordinal);
    private readonly Lock _lock = new();

    /// <summary>
    /// Null while the line is off; Config, Start, Stop and OnPageReady read or write it under
    /// _lock.
    /// </summary>
    private CloudLineConfig? _cfg;
    /// <summary>
    /// Presence and network kind are remembered so every cloudStart carries the latest values,
    /// including a restart after a page reload.
    /// </summary>
    private bool _onDuty;
    private bool _foreground = true;
    private string _netKind = "";
    private bool _disposed;

    /// <summary>Последний известный снимок облачной линии.</summary>
    public CloudLineSnapshot Snapshot { get; private set; } = CloudLineSnapshot.Off;

    /// <summary>Вызывается при каждом новом снимке облачной линии.</summary>
    public event Action<CloudLineSnapshot>? Changed;

    /// <param name="media">Фабрика мостов к странице.</param>
    /// <param name="idToken">ID-токен текущего пользователя.</param>
    public CloudLine(RtcMediaFactory media,
        Func<CancellationToken, Task<string>> idToken,
        ICloudSocketFactory? sockets = null,
        Action<string>? log = null)
    {
        _media = media;
        _idToken = idToken;
        _sockets = sockets ?? new ClientWebSocketCloudSockets(10000, 65536);
        _log = log ?? (_ => { });

        // These subscriptions stay until Dispose removes them; every page event, readiness and
        // loss notification is routed through the handlers below.
        _media.PageEvent += OnPageEvent;
        _media.PageReady += OnPageReady;
        _media.PageLost += OnPageLost;
    }

    /// <summary>Текущая конфигурация облачной линии; <c>null</c> — линия
    /// выключена.</summary>
    public CloudLineConfig? Config
    {
        get { using (_lock.EnterScope()) return _cfg; }
    }

    /// <summary>
    /// Запустить (или перезапустить с новой конфигурацией) облачную линию:
    /// команда странице → дождаться её ответа. При неудаче линия отключена.
    /// </summary>
    public async Task<bool> Start(CloudLineConfig cfg)
    {
        // The config is swapped under the lock. A config equal by SameAs returns true without
        // resending anything, and a disposed line refuses to start.
        lock (_lock)
        {
            if (_disposed) return false;
            if (cfg.SameAs(_cfg)) return true;
            _cfg = cfg;
        }

        _log($"облачная линия: запуск ({cfg.Brand}, точек {cfg.Locations.Count})");
        // On failure _cfg is cleared only if it still holds this cfg, so a newer Start that
        // replaced it meanwhile is not undone.
        if (await SendStart(cfg).ConfigureAwait(false)) return true;

        // Страница не подтвердила старт: линия выключена.
        lock (_lock) { if (ReferenceEquals(_cfg, cfg)) _cfg = null; }
        return false;
    }

    private async Task<bool> SendStart(CloudLineConfig cfg)
    {
        // Сессию разбираем в любом случае и собираем заново по новой конфигурации.
        CloseBridges("restart");

        // Sends the whole configuration plus current presence and network kind. Success needs the
        // page's reply to be exactly JSON true; any other value or an exception counts as failure.
        var msg = new JsonObject
        {
            ["op"] = "cloudStart",
            ["cfg"] = new JsonObject
            {
                ["wsUrl"] = cfg.WsUrl,
                ["brand"] = cfg.Brand,
                ["deviceId"] = cfg.DeviceId,
                ["locations"] = Arr(cfg.Locations),
                ["probeStun"] = Arr(cfg.ProbeStun),
                ["foreground"] = _foreground,
                ["onDuty"] = _onDuty,
                ["netKind"] = _netKind,
            },
        };

        try
        {
            var ack = await _media.InvokeAsync(msg).ConfigureAwait(false);
            return ack.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("облачная линия: запуск — " + ex.Message);
            return false;
        }
    }

    /// <summary>Выключить облачную линию.</summary>
    public void Stop()
    {
        // Stop returns early when already off, so calling it twice, or from Dispose after Stop,
        // sends cloudStop only once.
        lock (_lock)
        {
            if (_cfg is null) return;
            _cfg = null;
        }

        _log("облачная линия: стоп");
        // The snapshot is reset to Off locally without waiting for the page. OnPageReady will not
        // restart the line afterwards because _cfg is already null.
        _media.Send(new JsonObject { ["op"] = "cloudStop" });
        CloseBridges("stop");
        // Состояние обнуляем на клиенте.
        SetSnapshot(CloudLineSnapshot.Off);
    }

    /// <summary>Ответить на входящий облачный звонок.</summary>
    /// <returns><c>true</c> — страница подтвердила ответ.</returns>
    public async Task<bool> AnswerAsync(string callId)
    {
        try
        {
            // Only a reply of JSON true counts as answered; an invoke that throws is logged and
            // reported as false.
            var ack = await _media.InvokeAsync(new JsonObject
            {
                ["op"] = "cloudAnswer",
                ["callId"] = callId,
            }).ConfigureAwait(false);
            return ack.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"облачная линия: ответ {callId} — {ex.Message}");
            return false;
        }
    }

    /// <summary>
    /// Decline, Hangup and SetMuted send their commands without awaiting a reply; their outcome is
    /// not reported back by these methods.
    /// </summary>
    public void Decline(string callId)
    {
        _media.Send(new JsonObject { ["op"] = "cloudDecline", ["callId"] = callId });
    }

    public void Hangup()
    {
        _media.Send(new JsonObject { ["op"] = "cloudHangup" });
    }

    public void SetMuted(bool on)
    {
        _media.Send(new JsonObject { ["op"] = "cloudMute", ["on"] = on });
    }

    public void SetPresence(bool foreground, bool onDuty)
    {
        // Stored under the lock so a later SendStart includes them in the start configuration.
        lock (_lock) { _foreground = foreground; _onDuty = onDuty; }
        _media.Send(new JsonObject
        {
            ["op"] = "cloudPresence",
            ["foreground"] = foreground,
            ["onDuty"] = onDuty,
        });
    }

    public void NetworkChanged(string netKind)
    {
        // Normalized by NetKindOf before storing and sending, e.g. "Wi-Fi" becomes "wifi", "LTE"
        // becomes "cellular" and "unknown" becomes "".
        lock (_lock) { _netKind = NetKindOf(netKind); }
        _media.Send(new JsonObject { ["op"] = "cloudNet", ["netKind"] = _netKind });
    }

    // ---- входящее от страницы --------------------------------------------

    private void OnPageEvent(string ev, JsonElement m)
    {
        // Unknown event names are ignored, and a cloud event without a snap property leaves the
        // snapshot unchanged.
        switch (ev)
        {
            case "cloud":
                if (m.TryGetProperty("snap", out var snap))
                {
                    SetSnapshot(CloudLineSnapshot.Parse(snap));
                }
                break;
            case "cloudWs":
                OnBridge(m);
                break;
            case "cloudToken":
                // The request id is echoed back as a number, and a missing or non-numeric req
                // becomes 0. The returned task is not awaited, so this handler returns at once.
                _ = AnswerToken(m.TryGetProperty("req", out var r) && r.ValueKind == JsonValueKind.Number
                    ? r.GetDouble() : 0);
                break;
        }
    }

    private void OnBridge(JsonElement m)
    {
        var id = CloudLineSnapshot.Str(m, "id");
        if (id is null) return;

        // Messages without an id, or with a kind other than open, send or close, are dropped.
        switch (CloudLineSnapshot.Str(m, "kind"))
        {
            case "open":
            case "send":
            case "close":
                break;
            default:
                return;
        }

        if (CloudLineSnapshot.Str(m, "kind") == "open")
        {
            if (Config is null)
            {
                Deliver(id, "close", code: 1008, reason: "bad_url");
                return;
            }
            var url = CloudLineSnapshot.Str(m, "url");
            if (url is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                || uri.Scheme != "wss")
            {
                Deliver(id, "close", code: 1008, reason: "bad_url");
                return;
            }

            try
            {
                // The callbacks relay socket open, text messages and close to the page under the
                // same id. A socket-side close also drops the id from _bridged.
                var sock = _sockets.Open(uri, new CloudSocketEvents(
                    () => Deliver(id, "open"),
                    text => Deliver(id, "message", data: text),
                    (code, reason) =>
                    {
                        _bridged.TryRemove(id, out _);
                        Deliver(id, "close", code, reason);
                    }));
                _bridged[id] = sock;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log("облачная линия: сокет — " + ex.Message);
                // A throwing Open is reported to the page as close 1006 with reason
                // connect_failed, so the page side receives a close for this id.
                Deliver(id, "close", code: 1006, reason: "connect_failed");
            }
            return;
        }

        if (CloudLineSnapshot.Str(m, "kind") == "send")
        {
            // Sends for an unknown id, e.g. after the socket closed, and messages without data are
            // dropped silently.
            if (_bridged.TryGetValue(id, out var sock))
            {
                var data = CloudLineSnapshot.Str(m, "data");
                if (data is not null) sock.Send(data);
            }
            return;
        }

        // close со стороны страницы.
        if (_bridged.TryRemove(id, out var socket))
        {
            // On a page-initiated close the id was removed first. The code defaults to 1000 when
            // missing, and a value like 4000.7 is truncated to 4000.
            var code = m.TryGetProperty("code", out var c) && c.ValueKind == JsonValueKind.Number
                ? (int)c.GetDouble() : 1000;
            socket.Close(code, CloudLineSnapshot.Str(m, "reason") ?? "");
        }
    }

    /// <summary>Событие облачного сокета — странице.</summary>
    private void Deliver(string id, string kind, int? code = null, string? reason = null,
        string? data = null)
    {
        // Optional fields are added only when given, so an open event carries just op, id and
        // kind.
        var m = new JsonObject { ["op"] = "cloudWs", ["id"] = id, ["kind"] = kind };
        if (code is not null) m["code"] = code.Value;
        if (reason is not null) m["reason"] = reason;
        if (data is not null) m["data"] = data;
        _media.Send(m);
    }

    /// <summary>Запрос ID-токена от страницы. Отказ или таймаут — ответ
    /// без токена.</summary>
    private async Task AnswerToken(double req)
    {
        string? token = null;
        try
        {
            // The token fetch gets 12 seconds. On timeout or failure the reply is still sent, with
            // a null token.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            token = await _idToken(cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("облачная линия: токен — " + ex.Message);
        }
        _media.Send(new JsonObject { ["op"] = "cloudToken", ["req"] = req, ["token"] = token });
    }

    private void OnPageReady()
    {
        // Перезагрузка страницы: конфигурация известна — линия поднимается
        // заново, как при первом старте.
        CloudLineConfig? cfg;
        // A restart happens only when a configuration exists and the last snapshot is not Off.
        // SendStart's result is not awaited, and unlike Start it does not clear _cfg when it
        // fails.
        lock (_lock) { cfg = _cfg; }
        if (cfg is not null && Snapshot.Status != CloudLineStatus.Off)
        {
            _ = SendStart(cfg);
        }
    }

    private void OnPageLost(string why)
    {
        // Bridged sockets are closed because the page that owned them is gone. A configured line
        // keeps its other snapshot fields but drops active and incoming calls and reads Offline
        // with reason page_lost.
        CloseBridges("page_lost");
        if (Config is not null)
        {
            // Отдаём факт потери связи; линию поднимет событие готовности страницы.
            SetSnapshot(Snapshot with
            {
                Status = CloudLineStatus.Offline,
                Reason = "page_lost",
                Active = null,
                Incoming = [],
            });
        }
    }

    private void CloseBridges(string why)
    {
        // Keys are copied into a list before removal. TryRemove covers a socket callback having
        // removed the id meanwhile, and close errors are swallowed so one failing socket does not
        // stop the rest.
        foreach (var id in _bridged.Keys.ToList())
        {
            if (_bridged.TryRemove(id, out var sock))
            {
                try { sock.Close(1000, why); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { }
            }
        }
    }

    private void SetSnapshot(CloudLineSnapshot s)
    {
        // Snapshot is replaced before subscribers run, so a handler reading it sees the new value.
        // A handler exception is logged, not propagated into the page event path.
        Snapshot = s;
        try { Changed?.Invoke(s); }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("облачная линия: подписчик — " + ex.Message);
        }
    }

    /// <summary>Привести тип сети к значению протокола lobby.js.</summary>
    public static string NetKindOf(string? kind) => (kind ?? "").Trim().ToLowerInvariant() switch
    {
        "unknown" or "none" or "" => "",
        "wifi" or "wlan" or "wi-fi" or "wireless" => "wifi",
        "wired" or "ethernet" or "lan" => "ethernet",
        "wwan" or "cellular" or "lte" or "mobile" or "5g" => "cellular",
        _ => "other",
    };

    /// <summary>
    /// Copies the strings, in order, into a new JsonArray with one JsonValue each.
    /// </summary>
    private static JsonArray Arr(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

    public void Dispose()
    {
        // _disposed is set under the lock before Stop runs, so a second Dispose returns early and
        // any later Start returns false.
        lock (_lock)
        {
            if (_disposed) return;
            _disposed = true;
        }
        Stop();
        _media.PageEvent -= OnPageEvent;
        _media.PageReady -= OnPageReady;
        _media.PageLost -= OnPageLost;
    }
}
