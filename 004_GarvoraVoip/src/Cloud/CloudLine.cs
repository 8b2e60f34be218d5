/*
 * Links a cloud calling line in the host to a page reached through RtcMediaFactory. Commands go
 * out as JSON messages keyed by "op", through Send or InvokeAsync, and page events come back
 * through OnPageEvent. The page asks the host for ID tokens, translation tokens and wss sockets.
 * The host answers each token request by sending a message with the same op that echoes the
 * numeric req; socket traffic is relayed through Deliver, keyed by the page's socket id. Config,
 * presence and network kind are kept so that Start and a page reload through OnPageReady can send
 * them again, and Snapshot holds the page's last reported state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Voip.Rtc;

namespace Garvora.Voip.Cloud;

/// <summary>
/// Облачная линия. Протокол облака ведёт страница, а сборка даёт ей сокеты моста (<c>wss://</c>),
/// ID-токен и токен перевода, передаёт команды линии и хранит последний снимок её состояния
/// (<see cref="Snapshot"/>).
/// </summary>
public sealed class CloudLine : IDisposable
{
    private readonly RtcMediaFactory _media;
    /// <summary>
    /// Called once per cloudToken request with a 12-second cancellation token; a null result
    /// reaches the page as a null token.
    /// </summary>
    private readonly Func<CancellationToken, Task<string?>> _idToken;
    private readonly ICloudSocketFactory _sockets;
    /// <summary>
    /// Guards _cfg, _foreground, _onDuty and _disposed; Snapshot and _bridged are not accessed
    /// under it.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Open bridge sockets keyed by the id the page chose, compared ordinally; an entry is removed
    /// when either side closes it or when CloseBridges runs.
    /// </summary>
    private readonly ConcurrentDictionary<string, ICloudSocket> _bridged = new(StringComparer.Ordinal);
    private readonly Action<string> _log;
    private CloudLineConfig? _cfg;
    /// <summary>
    /// Starts as true and is copied into every cloudStart, so a restart carries the latest
    /// presence.
    /// </summary>
    private bool _foreground = true;
    private bool _onDuty;
    /// <summary>
    /// Holds only values produced by NetKindOf, where an empty string means unknown.
    /// </summary>
    private string _netKind = "";
    private bool _disposed;

    public CloudLineSnapshot Snapshot { get; private set; } = CloudLineSnapshot.Off;

    /// <summary>Линия поверх медиа-фабрики страницы: <paramref name="idToken"/> добывает ID-токен,
    /// <paramref name="sockets"/> открывает сокеты моста.</summary>
    public CloudLine(RtcMediaFactory media, Func<CancellationToken, Task<string?>> idToken,
        ICloudSocketFactory? sockets = null, Action<string>? log = null)
    {
        _media = media;
        _idToken = idToken;
        _sockets = sockets ?? new ClientWebSocketCloudSockets(10000, 65536);
        // A no-op logger means the log calls below never need a null check.
        _log = log ?? (_ => { });

        // These three handlers are removed again in Dispose.
        _media.PageEvent += OnPageEvent;
        _media.PageReady += OnPageReady;
        _media.PageLost += OnPageLost;
    }

    public CloudLineConfig? Config { get { lock (_lock) { return _cfg; } } }

    public event Action<CloudLineSnapshot>? Changed;
    /// <summary>
    /// Фабрика токена облачного перевода: аргументы — <c>callId</c>, <c>targetLang</c>, <c>dir</c>;
    /// ответ — статус и тело. Не-2xx, пустое тело или сбой — страница получает <c>ok:false</c>.
    /// </summary>
    public Func<string, string, string, CancellationToken, Task<(int status, JsonObject? body)>>? TranslateToken { get; set; }

    /// <summary>
    /// Учёт облачного перевода: страница шлёт <c>cloudTranslateUsage</c> {callId, body};
    /// тело-объект передаётся сюда.
    /// </summary>
    public Action<string, JsonObject?>? TranslateUsage { get; set; }
    /// <summary>
    /// Вид облачного перевода для звонка (событие страницы <c>cloudTranslate</c>).
    /// </summary>
    public event Action<string, JsonElement>? TranslateChanged;

    /// <summary>Запуск облачного перевода: возвращает строку-ответ страницы, а при сбое или
    /// ответе другого типа — <c>unavailable</c>.</summary>
    public async Task<string> StartTranslateAsync(string callId, string myLang, string peerLang)
    {
        var live = new JsonObject
        {
            ["op"] = "cloudTranslateStart",
            ["callId"] = callId,
            ["myLang"] = myLang,
            ["peerLang"] = peerLang
        };
        // A JSON string reply is returned as is; a reply of any other kind, or an exception other
        // than OutOfMemoryException, gives "unavailable".
        try { var r = await _media.InvokeAsync(live).ConfigureAwait(false); return r.ValueKind == JsonValueKind.String ? r.GetString() ?? "unavailable" : "unavailable"; }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log($"облачная линия: перевод — {ex.Message}"); return "unavailable"; }
    }

    /// <summary>Остановка облачного перевода.</summary>
    public void StopTranslate()
    {
        _media.Send(new JsonObject { ["op"] = "cloudTranslateStop" });
    }

    /// <summary>Смена языка перевода на лету: шлются только выбранные стороны —
    /// <paramref name="myLang"/> при <paramref name="setMy"/>, <paramref name="peerLang"/> при
    /// <paramref name="setPeer"/>.</summary>
    public void SetTranslateLang(string myLang, string peerLang, bool setMy, bool setPeer)
    {
        var live = new JsonObject { ["op"] = "cloudTranslateLang" };
        // For example, setMy true and setPeer false sends only op and myLang, so the page keeps
        // its current peer language.
        if (setMy) live["myLang"] = myLang;
        if (setPeer) live["peerLang"] = peerLang;
        _media.Send(live);
    }

    /// <summary>Ответ на предложение перевода: <paramref name="accept"/> — принять или отклонить.</summary>
    public void AnswerTranslateOffer(string id, bool accept)
    {
        _media.Send(new JsonObject { ["op"] = "cloudTranslateOffer", ["id"] = id, ["accept"] = accept });
    }

    /// <summary>Начать работу под данной конфигурацией (идемпотентно по <c>SameAs</c>);
    /// возвращает false, если страница запуск не подтвердила.</summary>
    public async Task<bool> Start(CloudLineConfig cfg)
    {
        // Because the check and the assignment share one lock, a second call with an equal config
        // returns true at once, even while the first call is still waiting for the page.
        lock (_lock)
        {
            if (_disposed) return false;
            if (cfg.SameAs(_cfg)) return true;
            _cfg = cfg;
        }
        _log($"облачная линия: запуск ({cfg.Brand}, точек {cfg.Locations.Count})");
        if (await SendStart(cfg).ConfigureAwait(false)) return true;
        // _cfg is cleared only if it still holds this cfg, so a newer Start that replaced it is
        // left alone, and a retry with the same config is not cut short by SameAs.
        lock (_lock) { if (ReferenceEquals(_cfg, cfg)) _cfg = null; }
        return false;
    }

    private async Task<bool> SendStart(CloudLineConfig cfg)
    {
        // Bridges opened under the previous start are closed with reason "restart" before the page
        // receives the new config.
        CloseBridges("restart");
        var live = new JsonObject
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
                ["netKind"] = _netKind
            }
        };
        try
        {
            var r = await _media.InvokeAsync(live).ConfigureAwait(false);
            // Only a JSON true from the page counts as confirmation; false, null or a string all
            // count as failure.
            return r.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"облачная линия: запуск — {ex.Message}");
            return false;
        }
    }

    public void Stop()
    {
        // With no config this returns early, so a repeated Stop, or a Dispose after Stop, sends no
        // second cloudStop.
        lock (_lock) { if (_cfg == null) return; _cfg = null; }
        _log("облачная линия: стоп");
        _media.Send(new JsonObject { ["op"] = "cloudStop" });
        CloseBridges("stop");
        // The snapshot is reset to Off locally, without waiting for the page to report.
        SetSnapshot(CloudLineSnapshot.Off);
    }

    public async Task<bool> AnswerAsync(string callId)
    {
        try
        {
            var r = await _media.InvokeAsync(new JsonObject
            {
                ["op"] = "cloudAnswer",
                ["callId"] = callId
            }).ConfigureAwait(false);
            return r.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"облачная линия: ответ {callId} — {ex.Message}");
            return false;
        }
    }

    public void Decline(string callId) => _media.Send(new JsonObject { ["op"] = "cloudDecline", ["callId"] = callId });
    public void Hangup() => _media.Send(new JsonObject { ["op"] = "cloudHangup" });
    public void SetMuted(bool on) => _media.Send(new JsonObject { ["op"] = "cloudMute", ["on"] = on });

    public void SetPresence(bool foreground, bool onDuty)
    {
        // The values are also stored, so the next cloudStart repeats them.
        lock (_lock) { _foreground = foreground; _onDuty = onDuty; }
        _media.Send(new JsonObject { ["op"] = "cloudPresence", ["foreground"] = foreground, ["onDuty"] = onDuty });
    }

    public void NetworkChanged(string netKind)
    {
        // For example, " Wi-Fi " is trimmed and lowered to "wifi" before it is stored and sent.
        lock (_lock) { _netKind = NetKindOf(netKind); }
        _media.Send(new JsonObject { ["op"] = "cloudNet", ["netKind"] = _netKind });
    }

    private void OnPageEvent(string ev, JsonElement m)
    {
        switch (ev)
        {
            case "cloud":
                // A cloud event without a snap property leaves the snapshot unchanged.
                if (m.TryGetProperty("snap", out var snap)) SetSnapshot(CloudLineSnapshot.Parse(snap));
                break;
            case "cloudWs":
                OnBridge(m);
                break;
            case "cloudToken":
                // Fire-and-forget: a missing or non-numeric req becomes 0, and the page matches
                // the reply by that req.
                _ = AnswerToken(m.TryGetProperty("req", out var req) && req.ValueKind == JsonValueKind.Number ? req.GetDouble() : 0);
                break;
            case "cloudTranslateToken":
                _ = AnswerTranslateToken(m);
                break;
            case "cloudTranslateUsage":
            {
                // Usage reaches TranslateUsage only when callId is a string and body is a JSON
                // object; the body is copied into a JsonObject from its raw text, and exceptions
                // from the handler are logged.
                var callId = CloudLineSnapshot.Str(m, "callId");
                // тело не объект — учёта нет
                if (callId != null && m.TryGetProperty("body", out var b)
                    && b.ValueKind == JsonValueKind.Object
                    && JsonNode.Parse(b.GetRawText()) is JsonObject jo)
                {
                    try { TranslateUsage?.Invoke(callId, jo); }
                    catch (Exception ex) when (ex is not OutOfMemoryException) { _log($"облачная линия: учёт перевода — {ex.Message}"); }
                }
                break;
            }
            case "cloudTranslate":
            {
                var callId = CloudLineSnapshot.Str(m, "callId");
                // The view is cloned so that handlers can keep it after this event returns.
                if (callId != null && m.TryGetProperty("view", out var view))
                    TranslateChanged?.Invoke(callId, view.Clone());
                break;
            }
        }
    }

    private async Task AnswerTranslateToken(JsonElement m)
    {
        // As on the ID-token path, req falls back to 0 when it is absent or not a number.
        var req = m.TryGetProperty("req", out var r) && r.ValueKind == JsonValueKind.Number ? r.GetDouble() : 0;
        var callId = CloudLineSnapshot.Str(m, "callId") ?? "";
        var targetLang = CloudLineSnapshot.Str(m, "targetLang") ?? "";
        var dir = CloudLineSnapshot.Str(m, "dir") ?? "";
        (int status, JsonObject? body) got = (0, null);
        var factory = TranslateToken;
        // Without a factory, a callId or a targetLang, got stays (0, null) and the page gets
        // ok:false with status 0; an empty dir is still passed through.
        if (factory != null && callId.Length > 0 && targetLang.Length > 0)
        {
            try
            {
                // The factory gets 15 seconds; a timeout or any failure is logged and leaves
                // status 0.
                using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(15));
                got = await factory(callId, targetLang, dir, cts.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                _log($"облачная линия: токен перевода — {ex.Message}");
            }
        }
        // For example, status 200 with a body gives ok true, while 204 with a null body, or 500,
        // gives ok false. The status is always sent, but the body only when ok.
        var ok = got.status is >= 200 and < 300 && got.body != null;
        _media.Send(new JsonObject
        {
            ["op"] = "cloudTranslateToken",
            ["req"] = req,
            ["ok"] = ok,
            ["status"] = got.status,
            ["body"] = ok ? got.body : null
        });
    }

    private void OnBridge(JsonElement m)
    {
        var id = CloudLineSnapshot.Str(m, "id");
        if (id is null) return;
        switch (CloudLineSnapshot.Str(m, "kind"))
        {
            case "open":
                string? url;
                if (Config == null || (url = CloudLineSnapshot.Str(m, "url")) is null
                    || !Uri.TryCreate(url, UriKind.Absolute, out var uri)
                    || uri.Scheme != Uri.UriSchemeWss)
                {
                    Deliver(id, "close", 1008, "bad_url");
                    break;
                }
                try
                {
                    // The callbacks relay socket activity to the page. OnClose removes the entry
                    // before telling the page, so a later send with that id finds nothing.
                    var sock = _sockets.Open(uri, new CloudSocketEvents(
                        OnOpen: () => Deliver(id, "open"),
                        OnText: text => Deliver(id, "message", data: text),
                        OnClose: (code, reason) =>
                        {
                            _bridged.TryRemove(id, out _);
                            Deliver(id, "close", code, reason);
                        }));
                    _bridged[id] = sock;
                }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _log($"облачная линия: сокет — {ex.Message}");
                    // If Open throws, the page sees a close with code 1006 and reason
                    // "connect_failed".
                    Deliver(id, "close", 1006, "connect_failed");
                }
                break;
            case "send":
                // A send to an unknown id, or with data that is not a string, is dropped without
                // notice.
                if (_bridged.TryGetValue(id, out var s) && CloudLineSnapshot.Str(m, "data") is { } data) s.Send(data);
                break;
            case "close":
                if (_bridged.TryRemove(id, out var c))
                {
                    // The code defaults to 1000, and the cast truncates fractions; for example,
                    // 4000.7 becomes 4000.
                    var code = m.TryGetProperty("code", out var cv) && cv.ValueKind == JsonValueKind.Number ? (int)cv.GetDouble() : 1000;
                    c.Close(code, CloudLineSnapshot.Str(m, "reason") ?? "");
                }
                break;
        }
    }

    private void Deliver(string id, string kind, int? code = null, string? reason = null, string? data = null)
    {
        // Optional fields are added only when non-null, so an "open" carries just op, id and kind.
        var m = new JsonObject { ["op"] = "cloudWs", ["id"] = id, ["kind"] = kind };
        if (code != null) m["code"] = code.Value;
        if (reason != null) m["reason"] = reason;
        if (data != null) m["data"] = data;
        _media.Send(m);
    }

    private async Task AnswerToken(double req)
    {
        string? token = null;
        try
        {
            // The token lookup is capped at 12 seconds; on failure token stays null and is still
            // sent, so the page gets an answer.
            using var cts = new CancellationTokenSource(TimeSpan.FromSeconds(12));
            token = await _idToken(cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log($"облачная линия: токен — {ex.Message}"); }
        _media.Send(new JsonObject { ["op"] = "cloudToken", ["req"] = req, ["token"] = token });
    }

    private void OnPageReady()
    {
        CloudLineConfig? cfg;
        lock (_lock) { cfg = _cfg; }
        // After the page reloads, start is sent again only if a config exists and the snapshot is
        // not Off; the result is not awaited.
        if (cfg != null && Snapshot.Status != CloudLineStatus.Off) _ = SendStart(cfg);
    }

    private void OnPageLost(string why)
    {
        // The config is kept, so OnPageReady can restart the line. The snapshot becomes Offline
        // with reason "page_lost", and the active call and incoming list are cleared while the
        // other fields are kept.
        CloseBridges("page_lost");
        if (Config != null)
            SetSnapshot(Snapshot with { Status = CloudLineStatus.Offline, Reason = "page_lost", Active = null, Incoming = Array.Empty<CloudCallInfo>() });
    }

    private void CloseBridges(string why)
    {
        // Keys are copied before the loop, and only a successful TryRemove closes a socket. Close
        // exceptions are swallowed, so one failing socket does not stop the rest from closing.
        foreach (var id in _bridged.Keys.ToList())
            if (_bridged.TryRemove(id, out var s))
                try { s.Close(1000, why); } catch (Exception ex) when (ex is not OutOfMemoryException) { }
    }

    private void SetSnapshot(CloudLineSnapshot s)
    {
        // Snapshot is assigned before Changed fires, and a throwing subscriber is logged without
        // undoing the change.
        Snapshot = s;
        try { Changed?.Invoke(s); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log($"облачная линия: подписчик — {ex.Message}"); }
    }

    /// <summary>
    /// Examples: null or "none" gives "", "WLAN" gives "wifi", "LAN" gives "ethernet", "5G" gives
    /// "cellular", and "bluetooth" gives "other".
    /// </summary>
    public static string NetKindOf(string? kind) => (kind ?? "").Trim().ToLowerInvariant() switch
    {
        "unknown" or "none" or "" => "",
        "wifi" or "wlan" or "wi-fi" or "wireless" => "wifi",
        "wired" or "ethernet" or "lan" => "ethernet",
        "wwan" or "cellular" or "lte" or "mobile" or "5g" => "cellular",
        _ => "other"
    };

    /// <summary>
    /// Wraps each string as a JSON string value inside a new JsonArray.
    /// </summary>
    private static JsonArray Arr(IEnumerable<string> xs) => new(xs.Select(x => (JsonNode?)JsonValue.Create(x)).ToArray());

    public void Dispose()
    {
        // The flag is set once under the lock, so Dispose runs only once and a later Start returns
        // false.
        lock (_lock) { if (_disposed) return; _disposed = true; }
        // Stop runs before the handlers are removed, so cloudStop still reaches the page and the
        // bridges are closed.
        Stop();
        _media.PageEvent -= OnPageEvent;
        _media.PageReady -= OnPageReady;
        _media.PageLost -= OnPageLost;
    }
}
