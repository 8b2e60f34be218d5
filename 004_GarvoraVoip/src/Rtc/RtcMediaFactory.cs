/*
 * Bridges C# callers to a WebRTC media page inside an IRtcHost by posting JSON strings and parsing
 * JSON replies. Commands that expect an answer go through Call, which stamps a numeric "r" on the
 * command and parks a TaskCompletionSource in _pending until OnMessage sees a reply with the same
 * "r". Fire-and-forget commands go through Fire. Messages carrying "ev" go either to the factory's
 * events or, by their "s" id, to the RtcMediaSession that Create registered in _sessions. HostLost
 * fails all waiting requests and notifies sessions.
 */
using System.Collections.Concurrent;
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Garvora.Voip.Rtc;

/// <summary>
/// Медиа WebRTC поверх любого <see cref="IRtcHost"/>. Одна страница на фабрику,
/// сессии мультиплексируются по id.
/// </summary>
public sealed class RtcMediaFactory : IMediaFactory, IDisposable
{
    /// <summary>Метки мест вставки вшитых бандлов в страницу.</summary>
    public const string CloudMarker = "<!--garvora:cloud-->";
    public const string IntercomMarker = "<!--garvora:intercom-->";

    /// <summary>
    /// The page resource is required and throws if absent, while each bundle is optional. A missing
    /// bundle leaves its marker in place as an inert HTML comment. An ordinal Replace swaps every
    /// occurrence of the marker, not just the first.
    /// </summary>
    public static string PageHtml()
    {
        var html = Resource("Garvora.Voip.Rtc.voip-media.html");
        var cloud = CloudBundle();
        if (cloud is not null)
            html = html.Replace(CloudMarker, "<script>\n" + cloud + "\n</script>", StringComparison.Ordinal);
        var intercom = IntercomBundle();
        if (intercom is not null)
            html = html.Replace(IntercomMarker, "<script>\n" + intercom + "\n</script>", StringComparison.Ordinal);
        return html;
    }

    /// <summary>Вшитый бандл внутренней связи (voip-intercom.g.js) или null, если не собран.</summary>
    public static string? IntercomBundle()
    {
        // GetManifestResourceStream returns null when no resource has this name, which is what
        // makes the bundle optional.
        using var s = typeof(RtcMediaFactory).Assembly.GetManifestResourceStream("Garvora.Voip.Rtc.voip-intercom.g.js");
        if (s is null) return null;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    /// <summary>Вшитый бандл облачных звонков (voip-cloud.g.js) или null, если не собран.</summary>
    public static string? CloudBundle()
    {
        using var s = typeof(RtcMediaFactory).Assembly.GetManifestResourceStream("Garvora.Voip.Rtc.voip-cloud.g.js");
        if (s is null) return null;
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    static string Resource(string name)
    {
        using var s = typeof(RtcMediaFactory).Assembly.GetManifestResourceStream(name)
                      ?? throw new InvalidOperationException(name + " не встроен");
        using var r = new StreamReader(s);
        return r.ReadToEnd();
    }

    readonly IRtcHost _host;
    readonly Action<string> _log;
    /// <summary>
    /// Keyed by the request number from _nextReq. An entry leaves on its reply, on a failed post in
    /// Call, or in HostLost.
    /// </summary>
    readonly ConcurrentDictionary<int, TaskCompletionSource<JsonElement>> _pending = new();
    readonly ConcurrentDictionary<string, RtcMediaSession> _sessions = new();
    /// <summary>
    /// Completes once, on the first "ready" event; later TrySetResult calls are ignored, while
    /// PageReady fires on every one.
    /// </summary>
    readonly TaskCompletionSource _ready = new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Both counters are bumped with Interlocked.Increment, so the first request is 1 and the first
    /// session id is "m1".
    /// </summary>
    int _nextReq, _nextSession;

    public RtcMediaFactory(IRtcHost host, Action<string>? log = null)
    {
        _host = host;
        // A no-op logger, so _log can be called without null checks.
        _log = log ?? (_ => { });
        _host.Message += OnMessage;
    }

    /// <summary>Готовность страницы (пришло событие ready).</summary>
    public Task Ready => _ready.Task;

    /// <summary>Событие страницы, не относящееся ни к одной известной сессии.</summary>
    public event Action<string, JsonElement>? PageEvent;

    public event Action? PageReady;

    public event Action<string>? PageLost;

    public Task<JsonElement> InvokeAsync(JsonObject cmd) => Call(cmd);

    public void Send(JsonObject cmd) => Fire(cmd);

    /// <summary>Страница потеряла микрофон.</summary>
    public event Action<string>? MicrophoneUnavailable;

    /// <summary>Устройства поменялись в ОС.</summary>
    public event Action? DevicesChanged;

    public IMediaSession Create(IReadOnlyList<IceServer> iceServers, bool video, bool relayOnly, MediaCallbacks callbacks)
    {
        var id = "m" + Interlocked.Increment(ref _nextSession).ToString();
        var session = new RtcMediaSession(this, id, iceServers.Count > 0, video, callbacks);
        // The session is registered before the create command is posted, so events the page sends
        // for this id reach the session rather than PageEvent.
        _sessions[id] = session;
        Fire(new JsonObject
        {
            ["op"] = "create", ["s"] = id, ["ice"] = IceJson(iceServers),
            ["video"] = video, ["relay"] = relayOnly,
        });
        return session;
    }

    public async Task<IReadOnlyList<AudioDevice>> DevicesAsync()
    {
        var v = await Call(new JsonObject { ["op"] = "devices" }).ConfigureAwait(false);
        var list = new List<AudioDevice>();
        // A non-array reply, including the default element left by a reply without "v", gives an
        // empty list. An item lacking kind, id or label makes GetProperty throw.
        if (v.ValueKind != JsonValueKind.Array) return list;
        foreach (var item in v.EnumerateArray())
            // group — ключ физического устройства
            list.Add(new AudioDevice(
                item.GetProperty("kind").GetString() ?? "",
                item.GetProperty("id").GetString() ?? "",
                item.GetProperty("label").GetString() ?? "",
                item.TryGetProperty("group", out var g) ? g.GetString() : null));
        return list;
    }

    /// <summary>Сменить оба устройства (id "" — по умолчанию).</summary>
    public Task SelectDevicesAsync(string? input, string? output)
        => Call(new JsonObject { ["op"] = "setDevices", ["input"] = input ?? "", ["output"] = output ?? "" });

    public async Task<bool> WarmUpAsync()
    {
        var v = await Call(new JsonObject { ["op"] = "warmup" }).ConfigureAwait(false);
        // Only a literal JSON true counts as success; any other value gives false.
        return v.ValueKind == JsonValueKind.True;
    }

    public async Task<(int? Ms, string? Protocol, string? Error)> ProbeRelayAsync(IReadOnlyList<IceServer> servers, int waitMs)
    {
        var v = await Call(new JsonObject { ["op"] = "turnProbe", ["ice"] = IceJson(servers), ["waitMs"] = waitMs }).ConfigureAwait(false);
        // Fields that are missing or have the wrong type come back as null.
        return (Int(v, "ms"), Str(v, "protocol"), Str(v, "error"));
    }

    public async Task<RelayMediaTally> ProbeRelayMediaAsync(IReadOnlyList<IceServer> servers,
        int budgetMs, int packets, int intervalMs)
    {
        var v = await Call(new JsonObject
        {
            ["op"] = "relayMediaProbe", ["ice"] = IceJson(servers),
            ["budgetMs"] = budgetMs, ["packets"] = packets, ["intervalMs"] = intervalMs,
        }).ConfigureAwait(false);
        // Non-string or empty protocol entries are dropped. RTTs are rounded (12.6 becomes 13) and
        // codes are truncated by the cast (3.9 becomes 3).
        var protocols = Items(v, "protocols")
            .Select(x => x.ValueKind == JsonValueKind.String ? x.GetString() ?? "" : "")
            .Where(x => x.Length > 0).ToList();
        var rtts = Items(v, "rtts")
            .Where(x => x.ValueKind == JsonValueKind.Number).Select(x => (int)Math.Round(x.GetDouble())).ToList();
        var codes = Items(v, "codes")
            .Where(x => x.ValueKind == JsonValueKind.Number).Select(x => (int)x.GetDouble()).ToList();
        return new RelayMediaTally(IsTrue(v, "relayA"), IsTrue(v, "relayB"), IsTrue(v, "open"), IsTrue(v, "failed"),
            protocols, Int(v, "sent") ?? 0, Int(v, "atB") ?? 0, rtts, codes, Str(v, "error"));
    }

    public async Task BeepAsync(int ms)
    {
        // Every failure except OutOfMemoryException is swallowed, so the task completes even when
        // the page is gone or rejects the beep.
        try { await Call(new JsonObject { ["op"] = "beep", ["ms"] = ms }).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { } // ошибки гудка не пробрасываются
    }

    public async Task<(bool Created, int Val, int Peak, string? Error)> MicLevelAsync(int ms)
    {
        var v = await Call(new JsonObject { ["op"] = "micLevel", ["ms"] = ms }).ConfigureAwait(false);
        // Created is true only when "opened" is JSON true; level and peak fall back to 0.
        return (v.ValueKind == JsonValueKind.Object && v.TryGetProperty("opened", out var o) && o.ValueKind == JsonValueKind.True,
            Int(v, "level") ?? 0, Int(v, "peak") ?? 0, Str(v, "error"));
    }

    /// <summary>
    /// Math.Round uses banker's rounding, so 2.5 gives 2 and 3.5 gives 4; non-numbers and
    /// non-objects give null.
    /// </summary>
    static int? Int(JsonElement v, string name)
        => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.Number
            ? (int)Math.Round(p.GetDouble()) : null;

    static string? Str(JsonElement v, string name)
        => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(name, out var p) && p.ValueKind == JsonValueKind.String ? p.GetString() : null;

    internal static JsonArray IceJson(IReadOnlyList<IceServer> list)
    {
        var a = new JsonArray();
        foreach (var s in list)
        {
            // Each server becomes an object whose "urls" holds every URL. Username and credential
            // are added only when non-null.
            var o = new JsonObject { ["urls"] = new JsonArray(s.Urls.Select(u => (JsonNode?)JsonValue.Create(u)).ToArray()) };
            if (s.Username is not null) o["username"] = s.Username;
            if (s.Credential is not null) o["credential"] = s.Credential;
            a.Add(o);
        }
        return a;
    }

    internal void Fire(JsonObject cmd)
    {
        // Post errors are only logged, so the caller is never told the command was lost.
        try { _host.Post(cmd.ToJsonString()); }
        catch (Exception ex) { _log($"rtc: post {cmd["op"]}: {ex.Message}"); }
    }

    internal Task<JsonElement> Call(JsonObject cmd)
    {
        // The TaskCompletionSource is stored before posting, so a reply that arrives at once still
        // finds it. RunContinuationsAsynchronously keeps awaiting code from running inside
        // OnMessage on the host's thread.
        var req = Interlocked.Increment(ref _nextReq);
        var tcs = new TaskCompletionSource<JsonElement>(TaskCreationOptions.RunContinuationsAsynchronously);
        _pending[req] = tcs;
        // This mutates the caller's object and overwrites any "r" it already had.
        cmd["r"] = req;
        // A failed post removes the entry and faults the task, so Call reports the failure through
        // the task and never throws.
        try { _host.Post(cmd.ToJsonString()); }
        catch (Exception ex)
        {
            _pending.TryRemove(req, out _);
            tcs.TrySetException(new VoipException("страница медиа недоступна: " + ex.Message));
        }
        return tcs.Task;
    }

    internal void Forget(string id) => _sessions.TryRemove(id, out _);

    void OnMessage(string json)
    {
        JsonElement root;
        // Unparsable text is dropped silently. A JSON string whose content is itself JSON is
        // parsed a second time.
        try { root = JsonDocument.Parse(json).RootElement; }
        catch (JsonException) { return; }
        // Сообщение может прийти JSON-строкой с JSON внутри — разворачиваем
        if (root.ValueKind == JsonValueKind.String)
            try { root = JsonDocument.Parse(root.GetString()!).RootElement; }
            catch (JsonException) { return; }
        // Arrays, numbers and other non-object roots are ignored.
        if (root.ValueKind != JsonValueKind.Object) return;

        if (root.TryGetProperty("r", out var rr) && rr.ValueKind == JsonValueKind.Number)
        {
            // A reply whose "r" is no longer pending, for example one already failed by HostLost,
            // is ignored.
            if (!_pending.TryRemove(rr.GetInt32(), out var tcs)) return;
            // Only "ok": true succeeds. "v" is cloned so it outlives the parsed document, and a
            // missing "v" yields a default JsonElement. Any other reply fails with the text of
            // "err" or with "media error".
            if (root.TryGetProperty("ok", out var ok) && ok.ValueKind == JsonValueKind.True)
                tcs.TrySetResult(root.TryGetProperty("v", out var v) ? v.Clone() : default);
            else
                tcs.TrySetException(new VoipException(root.TryGetProperty("err", out var e) ? e.ToString() : "media error"));
            return;
        }

        // Messages with neither a numeric "r" nor an "ev" are dropped.
        if (!root.TryGetProperty("ev", out var evp)) return;
        switch (evp.GetString())
        {
            case "ready":
                _ready.TrySetResult();
                PageReady?.Invoke();
                break;
            case "log":
                _log("rtc: " + (root.TryGetProperty("text", out var t) ? t.GetString() : ""));
                break;
            case "mic":
                MicrophoneUnavailable?.Invoke(root.TryGetProperty("error", out var me) ? me.GetString() ?? "" : "");
                break;
            case "devicechange":
                DevicesChanged?.Invoke();
                break;
            default:
                // Events with an "s" naming a live session go to that session with the uncloned
                // root. Otherwise a non-empty event name is raised on PageEvent with a cloned
                // root.
                if (root.TryGetProperty("s", out var sv) && sv.GetString() is { } sid &&
                    _sessions.TryGetValue(sid, out var ses))
                    ses.OnEvent(evp.GetString()!, root);
                else if (evp.GetString() is { Length: > 0 } ev)
                    PageEvent?.Invoke(ev, root.Clone());
                break;
        }
    }

    public void HostLost(string why)
    {
        // TryRemove guards against a reply completing the same entry concurrently. Sessions are
        // notified but stay in _sessions until Forget is called, and Ready is not reset.
        foreach (var k in _pending.Keys)
            if (_pending.TryRemove(k, out var tcs)) tcs.TrySetException(new VoipException("страница медиа: " + why));
        foreach (var s in _sessions.Values) s.OnHostLost();
        PageLost?.Invoke(why);
    }

    public void Dispose()
    {
        // Only unsubscribes from the host. Pending tasks and sessions are left as they are.
        _host.Message -= OnMessage;
    }

    /// <summary>
    /// Returns an empty list when the element is not an object, the property is missing or it is
    /// not an array.
    /// </summary>
    internal static List<JsonElement> Items(JsonElement v, string name)
      => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(name, out var arr)
          && arr.ValueKind == JsonValueKind.Array
          ? arr.EnumerateArray().ToList() : new List<JsonElement>();

    internal static bool IsTrue(JsonElement v, string name)
      => v.ValueKind == JsonValueKind.Object && v.TryGetProperty(name, out var p)
          && p.ValueKind == JsonValueKind.True;
}
