/*
 * Bridges an intercom session between .NET and the media page behind RtcMediaFactory. Public
 * methods turn calls into JSON ops such as "icomStart", "icomTalk" and "icomPeer" and send them to
 * the page, while OnPageEvent parses the page's messages back into typed events. Token and P2P
 * signalling round-trip through the caller: the page raises TokenRequested or SignalOut, and the
 * caller replies with AnswerToken or hands the peer's signals to Signal. Running is set from
 * StartAsync's reply and cleared by Stop or by page loss. A loss while running arms a single
 * Restart for the next PageReady.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading.Tasks;
using Garvora.Voip.Rtc;

namespace Garvora.Voip.Intercom;

/// <summary>Интерком-текст: своя реплика — Mine, перевод — Translated.</summary>
public sealed record IcomText(bool Mine, bool Translated, int Seg, string Text, string? Lang);

/// <summary>
/// Счётчик сессии интеркома: сек отправлено/услышано/получено, промпт-токены
/// и доля отправленного.
/// </summary>
public sealed record IcomUsage(string Session, double SentSec, double HeardSec,
    double RecvSec, int PromptTokens, double SentShare);

/// <summary>
/// Межъязыковой интерком поверх <see cref="RtcMediaFactory"/> (mf.js): старт
/// медиа-ядра, push-to-translate, ICE, P2P-сигнализация и token-прокси — JSON
/// на страницу и обратно. После восстановления потерянной страницы
/// поднимается <see cref="Restart"/>.
/// </summary>
public sealed class IcomMedia : IDisposable
{
    public event Action<int, string>? TokenRequested;               // req, target
    public event Action<int, string, string?, JsonNode?>? SignalOut; // epoch, signal, sdp, candidate
    public event Action<IcomText>? Text;
    public event Action<string>? Detected;                           // язык речи встречного
    public event Action<string, string?>? Phase;                     // фаза, кратковременный fail
    public event Action<string>? Mic;                                // off|on|permission
    public event Action<bool>? Channel;                              // DataChannel открыт
    public event Action<bool>? PeerTalk;                             // встречный включил перевод
    public event Action<bool>? Speaking;                             // встречный реально говорит
    public event Action<IcomUsage>? Usage;
    public event Action? Restart;                                    // страница восстановилась — пересогласовать P2P

    private readonly RtcMediaFactory _media;
    private readonly Action<string> _log;
    /// <summary>
    /// Set only when the page is lost while Running. OnPageReady clears it, so Restart fires once
    /// per loss and never on an ordinary first ready.
    /// </summary>
    private bool _lost; // страница потеряна во время работы — ждём восстановления

    public IcomMedia(RtcMediaFactory media, Action<string>? log = null)
    {
        _media = media;
        // A no-op logger lets every path call _log without a null check.
        _log = log ?? (_ => { });
        // These three subscriptions stay in place until Dispose removes them.
        _media.PageEvent += OnPageEvent;
        _media.PageLost += OnPageLost;
        _media.PageReady += OnPageReady;
    }

    public bool Running { get; private set; }

    /// <summary>Запуск медиа-ядра интеркома. false — фабрика/страница не готова.</summary>
    public async Task<bool> StartAsync(IcomRole role, string target, string session)
    {
        try
        {
            var res = await _media.InvokeAsync(new JsonObject
            {
                ["op"] = "icomStart",
                ["cfg"] = new JsonObject
                {
                    ["role"] = role == IcomRole.Point ? "point" : "staff",
                    ["target"] = target,
                    ["session"] = session,
                },
            }).ConfigureAwait(false);
            // Only a JSON true counts as started; false, null or any other reply leaves Running
            // false.
            Running = res.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log("интерком: запуск медиа — " + ex.Message);
            Running = false;
        }
        return Running;
    }

    public void Stop()
    {
        // Repeated calls are harmless. After a failed start or a page loss, Running is already
        // false, so no icomStop is sent.
        if (!Running) return;
        Running = false;
        _media.Send(new JsonObject { ["op"] = "icomStop" });
    }

    /// <summary>Смена исходящего языка без переподключения.</summary>
    public void Retarget(string lang) =>
        _media.Send(new JsonObject { ["op"] = "icomTarget", ["target"] = lang });

    /// <summary>Включение/выключение перевода (push-to-translate).</summary>
    public void Talk(bool on) =>
        _media.Send(new JsonObject { ["op"] = "icomTalk", ["on"] = on });

    /// <summary>P2P-индикатор «говорит» встречной стороне.</summary>
    public void PeerTalking(bool on) =>
        _media.Send(new JsonObject { ["op"] = "icomPeerTalk", ["on"] = on });

    /// <summary>Присутствие встречного и ICE-серверы (от сервера).</summary>
    public void Peer(bool present, int mediaEpoch, IReadOnlyList<IceServer> ice)
    {
        var arr = new JsonArray();
        foreach (var s in ice)
        {
            // Each server's URL list becomes a JSON array of strings. Username and credential are
            // left out when null.
            var o = new JsonObject { ["urls"] = new JsonArray(s.Urls.Select(u => (JsonNode?)JsonValue.Create(u)).ToArray()) };
            if (s.Username != null) o["username"] = s.Username;
            if (s.Credential != null) o["credential"] = s.Credential;
            arr.Add(o);
        }
        _media.Send(new JsonObject
        {
            ["op"] = "icomPeer", ["present"] = present, ["mediaEpoch"] = mediaEpoch, ["ice"] = arr,
        });
    }

    /// <summary>Входящий P2P-знак от встречного.</summary>
    public void Signal(IcomSignal s)
    {
        var o = new JsonObject { ["op"] = "icomSignal", ["mediaEpoch"] = s.MediaEpoch, ["signal"] = s.Signal };
        if (s.Sdp != null) o["sdp"] = s.Sdp;
        // DeepClone is needed because a JsonNode can have only one parent, and attaching a node
        // that already has one throws.
        if (s.Candidate != null) o["candidate"] = s.Candidate.DeepClone();
        _media.Send(o);
    }

    /// <summary>Ответ на token-прокси: тело сервера либо ошибка (network|denied).</summary>
    public void AnswerToken(int req, JsonNode? tokenBody, bool denied = false)
    {
        var o = new JsonObject { ["op"] = "icomToken", ["req"] = req };
        // When a body is present, denied is ignored. Without a body, the error is "denied" if
        // denied is true and "network" otherwise.
        if (tokenBody != null) o["token"] = tokenBody.DeepClone();
        else o["error"] = denied ? "denied" : "network";
        _media.Send(o);
    }

    private void OnPageEvent(string ev, JsonElement m)
    {
        switch (ev)
        {
            case "icomToken":
                // Messages without an Int32 req are dropped, and a missing target becomes an empty
                // string.
                if (Int(m, "req") is int req)
                    TokenRequested?.Invoke(req, Str(m, "target") ?? "");
                break;
            case "icomSignal":
                if (Int(m, "mediaEpoch") is int ep && Str(m, "signal") is { } sig)
                    SignalOut?.Invoke(ep, sig, Str(m, "sdp"),
                        m.TryGetProperty("candidate", out var c) ? JsonNode.Parse(c.GetRawText()) : null);
                break;
            case "icomText":
                // Missing or empty text is dropped. Mine is true for any who other than "peer",
                // including a missing one, and Translated only when kind is "dst". A missing seg
                // becomes 0.
                if (Str(m, "text") is { Length: > 0 } t)
                    Text?.Invoke(new IcomText(
                        Str(m, "who") != "peer", Str(m, "kind") == "dst",
                        Int(m, "seg") ?? 0, t, Str(m, "lang")));
                break;
            case "icomDetected":
                if (Str(m, "lang") is { Length: > 0 } lg)
                    Detected?.Invoke(lg);
                break;
            case "icomPhase":
                // A missing phase reads as "idle", and fail stays null unless the page sent a
                // string.
                Phase?.Invoke(Str(m, "phase") ?? "idle", Str(m, "fail"));
                break;
            case "icomMic":
                Mic?.Invoke(Str(m, "state") ?? "off");
                break;
            case "icomDc":
                // Only a JSON true means open; a missing or non-boolean value reports false. The
                // same rule applies to the two cases below.
                Channel?.Invoke(m.TryGetProperty("open", out var o) && o.ValueKind == JsonValueKind.True);
                break;
            case "icomPeerTalk":
                PeerTalk?.Invoke(m.TryGetProperty("on", out var pt) && pt.ValueKind == JsonValueKind.True);
                break;
            case "icomSpeaking":
                Speaking?.Invoke(m.TryGetProperty("on", out var sp) && sp.ValueKind == JsonValueKind.True);
                break;
            case "icomUsage":
                // Usage is raised only when body is an object. Missing numbers read as 0, and
                // promptTokens is truncated by the cast, so 12.9 becomes 12. sentShare comes from
                // report and is 0 without it; a missing session becomes "s1".
                if (m.TryGetProperty("body", out var b) && b.ValueKind == JsonValueKind.Object)
                    Usage?.Invoke(new IcomUsage(
                        Str(m, "session") ?? "s1",
                        Dbl(b, "sentSec"), Dbl(b, "heardSec"), Dbl(b, "recvSec"),
                        (int)Dbl(b, "promptTokens"),
                        m.TryGetProperty("report", out var rep) ? Dbl(rep, "sentShare") : 0));
                break;
            case "icomPc":
                // A missing or non-integer epoch makes Int return null, which prints as empty
                // text.
                _log($"интерком: P2P {Str(m, "state")} (эпоха {Int(m, "mediaEpoch")})");
                break;
        }
    }

    private void OnPageLost(string why)
    {
        // A loss while not running is ignored, so no Restart follows it.
        if (!Running) return;
        Running = false;
        _lost = true;
        _log("интерком: страница медиа потеряна — " + why);
    }

    private void OnPageReady()
    {
        if (!_lost) return;
        _lost = false;
        Restart?.Invoke();
    }

    public void Dispose()
    {
        // Stop runs first, while the factory is still reachable, and only then are the page
        // handlers detached.
        Stop();
        _media.PageEvent -= OnPageEvent;
        _media.PageLost -= OnPageLost;
        _media.PageReady -= OnPageReady;
    }

    /// <summary>
    /// A missing key or a non-string value yields null, letting callers supply defaults with ??.
    /// </summary>
    private static string? Str(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Only numbers that fit an Int32 pass, so 3.5 or 3e10 yield null.
    /// </summary>
    private static int? Int(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var n) ? n : null;

    /// <summary>
    /// A missing key or a non-number value yields 0 instead of failing.
    /// </summary>
    private static double Dbl(JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
