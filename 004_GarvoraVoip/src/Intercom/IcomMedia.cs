using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Rtc;

namespace Garvora.Voip.Intercom;

/// <summary>
/// Медиа интерком-звонка: WebRTC, распознавание и отправка речи — в странице.
/// Раннер получает события страницы и отвечает на запрос токена (<see cref="AnswerToken"/>).
/// </summary>
public sealed class IcomMedia : IDisposable
{
    private readonly RtcMediaFactory _media;
    private readonly Action<string> _log;
    /// <summary>
    /// Generation counter. StartAsync and Stop both increment it, and a start counts only if it is
    /// still the latest when the page answers.
    /// </summary>
    private int _gen;
    private bool _lost;

    public IcomMedia(RtcMediaFactory media, Action<string>? log = null)
    {
        _media = media;
        _log = log ?? (_ => { });
        _media.PageEvent += OnPageEvent;
        _media.PageLost += OnPageLost;
        _media.PageReady += OnPageReady;
    }

    #region События страницы

    /// <summary>Запрошен токен: ответ — <c>icomToken</c> (<see cref="AnswerToken"/>).</summary>
    public event Action<int, string>? TokenRequested;

    /// <summary>Сигнал страницы для пира: эпоха, вид сигнала, sdp, кандидат.</summary>
    public event Action<int, string, string?, JsonNode?>? SignalOut;

    /// <summary>Речь: непустой текст; <c>who</c> — свой или peer.</summary>
    public event Action<IcomText>? Text;

    /// <summary>Опознан язык речи.</summary>
    public event Action<string>? Detected;

    /// <summary>Фаза медиа (по умолчанию idle); <c>fail</c> = причина отказа медиа.</summary>
    public event Action<string, string?>? Phase;

    /// <summary>Состояние микрофона (по умолчанию <c>off</c>).</summary>
    public event Action<string>? Mic;

    /// <summary>Код причины отказа микрофона.</summary>
    public event Action<string>? MicError;

    /// <summary>Готовая реплика: сегмент, язык, число слов, эхо.</summary>
    public event Action<IcomReply>? Reply;

    /// <summary>Оригинал реплики: свой или собеседника, сегмент.</summary>
    public event Action<bool, int>? Original;

    /// <summary>Канал данных: открыт или закрыт.</summary>
    public event Action<bool>? Channel;

    /// <summary>Речь собеседника: идёт или нет.</summary>
    public event Action<bool>? PeerTalk;

    /// <summary>Состояние микрофона точки.</summary>
    public event Action<string?>? PointMic;

    /// <summary>Речь оператора: идёт или нет.</summary>
    public event Action<bool>? Speaking;

    /// <summary>Итог расхода звонка.</summary>
    public event Action<IcomUsage>? Usage;

    /// <summary>Состав входа (по умолчанию all); farHint — подсказка о дальнем конце.</summary>
    public event Action<string, bool>? Listen;

    /// <summary>Страница выгружена и загружена заново после потери: звонок нужно поднять снова.</summary>
    public event Action? Restart;

    #endregion

    /// <summary>Медиа запущено.</summary>
    public bool Running { get; private set; }

    /// <summary>Последний стоп: его можно дождаться до выгрузки страницы.</summary>
    public Task LastStop { get; private set; } = Task.CompletedTask;

    /// <summary>Старт медиа: роль, цель, сессия и необязательные настройки звука и входа.</summary>
    public async Task<bool> StartAsync(IcomRole role, string target, string session,
                                       string? denoise = null, bool? autoVolume = null,
                                       string? listenMode = null, string? listenZone = null)
    {
        var gen = Interlocked.Increment(ref _gen);
        var ok = false;
        try
        {
            var cfg = new JsonObject
            {
                ["role"] = role == IcomRole.Point ? "point" : "staff",
                ["target"] = target, ["session"] = session,
            };
            // The audio block is sent only when at least one setting is given, and null fields are
            // left out of it.
            if (denoise is not null || autoVolume is not null)
                cfg["audio"] = AudioJson(denoise, autoVolume);
            if (listenMode is not null || listenZone is not null)
                cfg["listen"] = ListenJson(listenMode, listenZone);
            var j = await _media.InvokeAsync(new JsonObject { ["op"] = "icomStart", ["cfg"] = cfg }).ConfigureAwait(false);
            // Only a JSON true counts as started. False, a string, null or any other value leaves
            // ok false.
            ok = j.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("интерком: запуск медиа — " + ex.Message);
        }
        // If Stop or a newer StartAsync ran during the await, the counter has moved on. This call
        // then returns false and leaves Running alone, so a late success can't mark a stopped call
        // as running.
        if (gen != Volatile.Read(ref _gen)) return false; // стоп пришёл, пока стартовала страница
        Running = ok;
        return ok;
    }

    /// <summary>Смена настроек звука на ходу.</summary>
    public async Task SetAudioAsync(string? denoise, bool? autoVolume, int? volumeDb = null)
    {
        // Ignored until a start has succeeded. Touch, Retarget, Talk and PeerTalking send
        // regardless of Running.
        if (!Running) return;
        try
        {
            var body = new JsonObject { ["op"] = "icomAudio", ["audio"] = AudioJson(denoise, autoVolume) };
            // Sent as a sibling of audio, so it is included even when AudioJson is empty.
            if (volumeDb is { } v) body["volumeDb"] = v;
            await _media.InvokeAsync(body).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("интерком: звук — " + ex.Message);
        }
    }

    /// <summary>Смена состава входа.</summary>
    public void SetListen(string? mode, string? zone)
    {
        if (Running) _media.Send(new JsonObject { ["op"] = "icomListen", ["listen"] = ListenJson(mode, zone) });
    }

    /// <summary>Отметка активности в страницу.</summary>
    public void Touch() => _media.Send(new JsonObject { ["op"] = "icomTouch" });

    /// <summary>Состав входа для страницы.</summary>
    private static JsonObject ListenJson(string? mode, string? zone)
    {
        var o = new JsonObject();
        if (mode is not null) o["mode"] = mode;
        if (zone is not null) o["zone"] = zone;
        return o;
    }

    /// <summary>Настройки звука для страницы.</summary>
    private static JsonObject AudioJson(string? denoise, bool? autoVolume)
    {
        var o = new JsonObject();
        if (denoise is not null) o["denoise"] = denoise;
        if (autoVolume is not null) o["autoVolume"] = autoVolume.Value;
        return o;
    }

    /// <summary>Стоп медиа.</summary>
    public void Stop()
    {
        // Running is cleared right away, before the page confirms the stop, so SetAudioAsync and
        // SetListen stop sending at once.
        Interlocked.Increment(ref _gen); // незавершённый старт больше не засчитается
        Running = false; _lost = false;
        // Each Stop replaces LastStop. Only the latest stop can be awaited, not earlier ones.
        LastStop = StopCoreAsync();
    }

    /// <summary>Стоп медиа в странице; ошибка только пишется в лог.</summary>
    private async Task StopCoreAsync()
    {
        try
        {
            await _media.InvokeAsync(new JsonObject { ["op"] = "icomStop" }).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("интерком: стоп медиа — " + ex.Message);
        }
    }

    /// <summary>Смена целевого языка.</summary>
    public void Retarget(string lang) => _media.Send(new JsonObject { ["op"] = "icomTarget", ["target"] = lang });

    /// <summary>Свой микрофон: включить или выключить.</summary>
    public void Talk(bool on) => _media.Send(new JsonObject { ["op"] = "icomTalk", ["on"] = on });

    /// <summary>Собеседник говорит или замолчал.</summary>
    public void PeerTalking(bool on) => _media.Send(new JsonObject { ["op"] = "icomPeerTalk", ["on"] = on });

    /// <summary>P2P-окружение: наличие пира, эпоха медиа и ICE-серверы.</summary>
    public void Peer(bool present, int mediaEpoch, IReadOnlyList<IceServer> ice)
    {
        var arr = new JsonArray();
        foreach (var s in ice)
        {
            // Each URL is wrapped as a JsonNode so that the JsonArray params constructor accepts
            // them.
            var node = new JsonObject { ["urls"] = new JsonArray(s.Urls.Select(u => (JsonNode?)JsonValue.Create(u)).ToArray()) };
            if (s.Username is not null) node["username"] = s.Username;
            if (s.Credential is not null) node["credential"] = s.Credential;
            arr.Add(node);
        }

        _media.Send(new JsonObject { ["op"] = "icomPeer", ["present"] = present, ["mediaEpoch"] = mediaEpoch, ["ice"] = arr });
    }

    /// <summary>Сигнал от пира — в страницу.</summary>
    public void Signal(IcomSignal s)
    {
        var o = new JsonObject { ["op"] = "icomSignal", ["mediaEpoch"] = s.MediaEpoch, ["signal"] = s.Signal };
        if (s.Sdp is not null) o["sdp"] = s.Sdp;
        // A JsonNode can belong to only one parent. Adding the caller's node directly would throw
        // if it is already attached elsewhere, and would take it from the caller.
        if (s.Candidate is not null) o["candidate"] = s.Candidate.DeepClone(); // узел может уже иметь родителя
        _media.Send(o);
    }

    #region Протокол раннера

    /// <summary>Ответ на icomToken: тело токена или ошибка (<paramref name="denied"/> — отказ, иначе сеть).</summary>
    public void AnswerToken(int req, JsonNode? tokenBody, bool denied = false)
    {
        var o = new JsonObject { ["op"] = "icomToken", ["req"] = req };
        // Cloned for the same reason as the candidate. Without a token, "denied" or "network"
        // tells the page why.
        if (tokenBody is not null) o["token"] = tokenBody.DeepClone();
        else o["error"] = denied ? "denied" : "network";
        _media.Send(o);
    }

    #endregion

    #region Входящие события страницы

    private void OnPageEvent(string ev, JsonElement m)
    {
        // Unknown events are ignored.
        switch (ev)
        {
            case "icomToken":
                // A request without an integer req is ignored, since it could not be answered. A
                // missing target becomes "".
                if (Int(m, "req") is { } rq) TokenRequested?.Invoke(rq, Str(m, "target") ?? "");
                break;
            case "icomSignal":
                // A signal without an integer epoch or a string kind is dropped.
                if (Int(m, "mediaEpoch") is { } se && Str(m, "signal") is { } sg)
                    SignalOut?.Invoke(se, sg, Str(m, "sdp"),
                        m.TryGetProperty("candidate", out var cd) ? JsonNode.Parse(cd.GetRawText()) : null);
                break;
            case "icomText":
                // Empty or missing text is dropped.
                if (Str(m, "text") is { Length: > 0 } t)
                    Text?.Invoke(new IcomText(Str(m, "who") != "peer", Str(m, "kind") == "dst", Int(m, "seg") ?? 0, t, Str(m, "lang")));
                break;
            case "icomReply":
                Reply?.Invoke(new IcomReply(Int(m, "seg") ?? 0, Str(m, "lang"), Int(m, "words") ?? 0,
                    m.TryGetProperty("echo", out var ec) && ec.ValueKind == JsonValueKind.True));
                break;
            case "icomOriginal":
                Original?.Invoke(Str(m, "who") != "peer", Int(m, "seg") ?? 0);
                break;
            case "icomDetected":
                if (Str(m, "lang") is { Length: > 0 } dl) Detected?.Invoke(dl);
                break;
            case "icomPhase":
                Phase?.Invoke(Str(m, "phase") ?? "idle", Str(m, "fail"));
                break;
            case "icomMic":
                Mic?.Invoke(Str(m, "state") ?? "off");
                if (Str(m, "error") is { Length: > 0 } err) MicError?.Invoke(err);
                break;
            case "icomDc":
                Channel?.Invoke(m.TryGetProperty("open", out var dc) && dc.ValueKind == JsonValueKind.True);
                break;
            case "icomPeerTalk":
                PeerTalk?.Invoke(m.TryGetProperty("on", out var pt) && pt.ValueKind == JsonValueKind.True);
                break;
            case "icomPointMic":
                PointMic?.Invoke(Str(m, "state"));
                break;
            case "icomSpeaking":
                Speaking?.Invoke(m.TryGetProperty("on", out var sp) && sp.ValueKind == JsonValueKind.True);
                break;
            case "icomUsage":
                // Usage is reported only when body is an object. Missing fields become 0 and a
                // missing session becomes "s1". promptTokens is truncated, for example 12.9 → 12.
                if (m.TryGetProperty("body", out var ub) && ub.ValueKind == JsonValueKind.Object)
                    Usage?.Invoke(new IcomUsage(Str(m, "session") ?? "s1", Dbl(ub, "sentSec"), Dbl(ub, "heardSec"),
                        Dbl(ub, "recvSec"), (int)Dbl(ub, "promptTokens"),
                        m.TryGetProperty("report", out var rep) ? Dbl(rep, "sentShare") : 0,
                        Dbl(ub, "recvVoicedSec")));
                break;
            case "icomListen":
                Listen?.Invoke(Str(m, "state") ?? "all", m.TryGetProperty("farHint", out var fh) && fh.ValueKind == JsonValueKind.True);
                break;
            case "icomPc":
                // P2P state is only logged and is not passed on as an event.
                _log($"интерком: P2P {Str(m, "state")} (эпоха {Int(m, "mediaEpoch")})");
                break;
        }
    }

    private void OnPageLost(string why)
    {
        // After Stop, Running is already false, so an unload that follows is not treated as a loss
        // and never triggers Restart.
        if (!Running) return; // звонок уже свернут — выгрузка ожидаема, ничего чинить не нужно
        Running = false;
        _lost = true;
        _log("интерком: страница медиа потеряна — " + why);
    }

    private void OnPageReady()
    {
        // _lost is set only by a loss during a running call. A first load, or a reload after a
        // deliberate stop, raises nothing.
        if (!_lost) return; // первая загрузка — запуск за раннером
        _lost = false;
        Restart?.Invoke(); // страница загружена заново после потери
    }

    #endregion

    public void Dispose()
    {
        // Stop goes out before the handlers are detached. Its completion is in LastStop, which can
        // be awaited before the page is unloaded.
        Stop();
        _media.PageEvent -= OnPageEvent;
        _media.PageLost -= OnPageLost;
        _media.PageReady -= OnPageReady;
    }

    #region Разбор протокола

    private static string? Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Returns null for non-numbers and for numbers that don't fit Int32, such as 3.5 or 1e10.
    /// </summary>
    private static int? Int(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;

    /// <summary>
    /// Returns 0 when the key is missing or is not a number.
    /// </summary>
    private static double Dbl(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;

    #endregion
}
