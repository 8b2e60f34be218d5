using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip;
using Garvora.Voip.Intercom;
using Garvora.Voip.Rtc;
namespace VelreVan.Intercom;
/// <summary>A text line from the talk client. <paramref name="Who"/> is <c>me</c> or the peer id;
/// <paramref name="Translated"/> marks a translation, otherwise the original words.</summary>
public sealed record TalkText(string Who, bool Translated, int Seg, string Text, string Lang);
/// <summary>A peer signaling message over the tunnel (<paramref name="Candidate"/> an ICE candidate),
/// stamped with the peer connection generation <paramref name="MediaEpoch"/>.</summary>
public sealed record TalkSignal(string Peer, int MediaEpoch, string Signal, string? Sdp, JsonNode? Candidate);
/// <summary>
/// Talk client on the media page: mic streaming, peer connections and their signaling,
/// driven through the media factory's page messages.
/// </summary>
public sealed class TalkMedia : IDisposable
{
    private readonly RtcMediaFactory _media;
    private readonly Action<string> _log;
    private bool _lost;
    private int _gen;

    public TalkMedia(RtcMediaFactory media, Action<string>? log = null)
    {
        _media = media; _log = log ?? (_ => { });
        media.PageEvent += OnPageEvent;
        media.PageLost += OnPageLost;
        media.PageReady += OnPageReady;
    }

    public event Action<int, string>? TokenRequested;
    /// <summary>A peer message (local description or candidate) out to the host tunnel.</summary>
    public event Action<TalkSignal>? SignalOut;
    /// <summary>Text out to the UI — see <see cref="TalkText"/>.</summary>
    public event Action<TalkText>? Text;
    /// <summary>Pipeline phase into the UI — <c>(lang, phase, fail)</c>.</summary>
    public event Action<string, string, string?>? Phase;
    public event Action<string>? Mic;
    public event Action<bool>? Speaking;
    /// <summary>The per-peer data channel opening/closing, and whether that peer is talking.</summary>
    public event Action<string, bool>? Channel, PeerTalk;
    public event Action<IcomUsage>? Usage; public event Action? Restart;

    public bool Running { get; private set; }


    /// <summary>Start (or restart) the talk client on the media page; audio preprocessing rides in <c>cfg.audio</c>.</summary>
    public async Task<bool> StartAsync(string me, string lang, bool handsfree, string? session,
        string? denoise, bool? autoVolume)
    {
        // A stop() racing this start() advances the generation: discard the now-stale outcome (the
        // page may still report ok — its native start is independent of our cancellation — but
        // Running must stay false) instead of resurrecting what the user just ended.
        var gen = Interlocked.Increment(ref _gen);
        var ok = false;
        try
        {
            var cfg = new JsonObject { ["me"] = me, ["lang"] = lang, ["handsfree"] = handsfree, ["session"] = session };
            // The audio block is added only when at least one setting is given.
            if (denoise != null || autoVolume != null) cfg["audio"] = AudioJson(denoise, autoVolume);
            var r = await _media.InvokeAsync(new JsonObject { ["op"] = "icomTkStart", ["cfg"] = cfg }).ConfigureAwait(false);
            // Only a JSON true counts as success. Any other reply, including a truthy string or
            // number, is a failure.
            ok = r.ValueKind == JsonValueKind.True;
        }
        catch (Exception ex) when (ex is not OutOfMemoryException) { _log($"рация: запуск медиа — {ex.Message}"); }
        if (gen != Volatile.Read(ref _gen)) return false; // claimed by a newer stop()
        // Running is set only by the start call that still owns the current generation. A non-true
        // reply or a logged exception leaves it false.
        Running = ok;
        return ok;
    }
    /// <summary>stop the talk client on the media page.</summary>
    public void Stop()
    {
        // Advancing the generation makes any StartAsync still awaiting the page return false
        // without setting Running, so a stop that races a start always wins.
        Interlocked.Increment(ref _gen);
        Running = false; _lost = false;
        _media.Send(new JsonObject { ["op"] = "icomTkStop" });
    }
    /// <summary>complete peer set for the current generation <paramref name="mediaEpoch"/>, with the ICE servers to use.</summary>
    public void Peers(int mediaEpoch, IReadOnlyList<IceServer> ice,
        IReadOnlyList<(string Id, bool Offer)> peers)
    {
        var iceArr = new JsonArray();
        foreach (var s in ice)
        {
            var io = new JsonObject { ["urls"] = new JsonArray(s.Urls.Select(u => (JsonNode)JsonValue.Create(u)!).ToArray()) };
            if (s.Username != null) io["username"] = s.Username;
            if (s.Credential != null) io["credential"] = s.Credential;
            iceArr.Add(io);
        }
        var peerArr = new JsonArray();
        foreach (var (id, offer) in peers)
            peerArr.Add(new JsonObject { ["id"] = id, ["offer"] = offer });
        Send(new JsonObject
        {
            ["op"] = "icomTkPeers",
            ["mediaEpoch"] = mediaEpoch,
            ["ice"] = iceArr,
            ["peers"] = peerArr,
        });
    }

    /// <summary>a peer offer/answer/candidate arriving over the tunnel.</summary>
    public void Signal(TalkSignal s)
    {
        var o = new JsonObject { ["op"] = "icomTkSignal", ["from"] = s.Peer, ["mediaEpoch"] = s.MediaEpoch, ["signal"] = s.Signal };
        if (s.Sdp != null) o["sdp"] = s.Sdp;
        // A JsonNode can have only one parent, so the caller's node is cloned rather than
        // attached. This also leaves the caller's copy untouched.
        if (s.Candidate != null) o["candidate"] = s.Candidate.DeepClone();
        Send(o);
    }

    /// <summary>Push the routing plan: sessions, translated languages per id, and the original ids.</summary>
    public void Plan(TalkPlanResult p)
    {
        var tr = new JsonObject();
        foreach (var (id, lang) in p.Translated) tr[id] = lang;
        Send(new JsonObject
        {
            ["op"] = "icomTkPlan", ["sessions"] = new JsonArray(p.Sessions.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
            ["translated"] = tr, ["original"] = new JsonArray(p.Original.Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
        });
    }

    /// <summary>hand mode: are you talking now</summary>
    public void Ptt(bool on) => Send(new JsonObject { ["op"] = "icomTkPtt", ["on"] = on });
    /// <summary>floor token for the current generation; null clears it.</summary>
    public void Floor(string? floor, bool busy = false)
        => Send(new JsonObject { ["op"] = "icomTkFloor", ["floor"] = floor ?? "", ["busy"] = busy });
    public void Mode(bool handsfree) => Send(new JsonObject { ["op"] = "icomTkMode", ["handsfree"] = handsfree });
    public void Lang(string lang) => Send(new JsonObject { ["op"] = "icomTkLang", ["lang"] = lang });
    /// <summary>live audio-preprocessing change on the current session.</summary>
    /// <param name="volumeDb">Optional gain in dB.</param>
    public void Audio(string? denoise, bool? autoVolume, int? volumeDb = null)
    {
        var o = new JsonObject { ["op"] = "icomTkAudio", ["audio"] = AudioJson(denoise, autoVolume) };
        if (volumeDb is { } v) o["volumeDb"] = v;
        Send(o);
    }

    /// <summary>hand the token answer back to the media page — non-null = the token body; null with
    /// <paramref name="denied"/> = refused; null without = network failure.</summary>
    /// <param name="req">Echoes the <c>icomTkToken</c> request's <c>req</c>.</param>
    public void AnswerToken(int req, JsonNode? body, bool denied = false)
    {
        var o = new JsonObject { ["op"] = "icomTkToken", ["req"] = req };
        // Same cloning as in Signal. With no body, denied chooses between "denied" and "network".
        if (body != null) o["token"] = body.DeepClone(); else o["error"] = denied ? "denied" : "network";
        // Sent directly rather than through Send, so a token answer reaches the page even when
        // Running is false.
        _media.Send(o);
    }


    private void Send(JsonObject o)
    {
        // Everything but Stop and AnswerToken passes through here, so it is dropped while not
        // Running: before a successful start, after Stop, and after the page is lost until a
        // restart succeeds.
        if (Running) _media.Send(o);
    }

    private static JsonObject AudioJson(string? denoise, bool? autoVolume)
    {
        var a = new JsonObject();
        // Settings that are not given are left out rather than sent as null.
        if (denoise != null) a["denoise"] = denoise;
        if (autoVolume != null) a["autoVolume"] = autoVolume;
        return a;
    }

    private void OnPageEvent(string ev, JsonElement m)
    {
        switch (ev)
        {
            case "icomTkToken":
                if (Int(m, "req") is { } req)
                    TokenRequested?.Invoke(req, Str(m, "target") ?? "");
                break;
            case "icomTkSignal":
            {
                var to = Str(m, "to");
                // A signal without a target peer cannot be routed and is dropped. So is one
                // missing the epoch or the signal kind.
                if (to == null || to.Length == 0) break;
                if (Int(m, "mediaEpoch") is not { } signalEpoch) break;
                if (Str(m, "signal") is not { } kind) break;
                SignalOut?.Invoke(new TalkSignal(
                    to, signalEpoch, kind, Str(m, "sdp"),
                    m.TryGetProperty("candidate", out var c) ? JsonNode.Parse(c.GetRawText()) : null));
                break;
            }
            case "icomTkText":
                if (Str(m, "text") is { Length: > 0 } t)
                    Text?.Invoke(new TalkText(Str(m, "who") ?? "me", Str(m, "kind") == "dst", Int(m, "seg") ?? 0, t, Str(m, "lang")));
                break;
            case "icomTkPhase":
                Phase?.Invoke(Str(m, "lang") ?? "", Str(m, "phase") ?? "idle", Str(m, "fail"));
                break;
            case "icomTkMic":
                Mic?.Invoke(Str(m, "state") ?? "off");
                break;
            case "icomTkSpeaking":
                Speaking?.Invoke(m.TryGetProperty("on", out var sp) && sp.ValueKind == JsonValueKind.True);
                break;
            case "icomTkDc":
                if (Str(m, "id") is { } dcId)
                    Channel?.Invoke(dcId, m.TryGetProperty("open", out var dcOpen)
                        && dcOpen.ValueKind == JsonValueKind.True);
                break;
            case "icomTkPeerTalk":
                if (Str(m, "id") is { } ptId)
                    PeerTalk?.Invoke(ptId, m.TryGetProperty("on", out var ptOn)
                        && ptOn.ValueKind == JsonValueKind.True);
                break;
            case "icomTkUsage":
                if (m.TryGetProperty("body", out var body) && body.ValueKind == JsonValueKind.Object)
                    Usage?.Invoke(new IcomUsage(
                        Str(m, "session") ?? "tk", Dbl(body, "sentSec"), Dbl(body, "heardSec"),
                        Dbl(body, "recvSec"), (int)Dbl(body, "promptTokens"),
                        m.TryGetProperty("report", out var rep) ? Dbl(rep, "sentShare") : 0,
                        0));
                break;
            case "icomTkPc":
                _log($"рация: P2P {Str(m, "id")} {Str(m, "state")} (эпоха {Int(m, "mediaEpoch")})");
                break;
        }
    }

    private void OnPageLost(string why)
    {
        if (!Running) return;
        // _lost is set only when a running session is lost, so a page coming back only raises
        // Restart if a session was live when it went away.
        Running = false; _lost = true;
        _log("рация: страница медиа потеряна — " + why);
    }

    private void OnPageReady()
    {
        // A page that becomes ready without an earlier loss of a running session raises nothing.
        if (!_lost) return;
        _lost = false;
        Restart?.Invoke();
    }

    public void Dispose()
    {
        // The page is told to stop before the handlers are detached, so any in-flight start is
        // also discarded.
        Stop();
        _media.PageEvent -= OnPageEvent;
        _media.PageLost -= OnPageLost;
        _media.PageReady -= OnPageReady;
    }

    private static string? Str(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    /// <summary>
    /// Returns null for a missing key, a non-number, or a number that is not a 32-bit integer, for
    /// example 1.5 or 3e10.
    /// </summary>
    private static int? Int(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : null;
    /// <summary>
    /// Returns 0 for a missing key or a non-number, so absent usage fields read as zero.
    /// </summary>
    private static double Dbl(JsonElement o, string k) => o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number ? v.GetDouble() : 0;
}
