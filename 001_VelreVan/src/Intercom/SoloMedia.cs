using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Garvora.Voip.Rtc;

namespace VelreVan.Intercom;

/// Foreground client of page/voip_solo.js: the only place that knows HOW to
/// drive it (the channel), never WHAT to decide — calibration, planning, and
/// state logic live in Core. The owner (AppModel) calls the verbs and pumps
/// the events, exactly like VoipAgent/VoipRelay.
public sealed class SoloMedia : IDisposable
{
    private readonly RtcMediaFactory _media;
    private readonly Action<string> _log;
    /// <summary>
    /// Generation counter shared by StartAsync and Stop. A start applies its result only if no
    /// later Start or Stop bumped it while the page call was in flight.
    /// </summary>
    private int _gen;

    /// ONE host token demand ("me" = colleague mode / "call-<id>" = point-mode
    /// Me-leg: the owner's own key when signed in, anonymous guest otherwise;
    /// "point" = facing guest-leg: guests authorise themselves in the browser,
    /// null body = failed/refused; answer via AnswerToken).
    public event Action<int, string, string>? TokenRequested;
    /// A leg's usage/rate-limit packet (Running false → final: leg closed).
    public event Action<SoloUsage>? Usage;
    /// Rotation changed sides / panel regions applied.
    public event Action<SoloView>? View;
    /// Fault seam: per-leg play start failure — who told us: "me"/"guest".
    public event Action<string, string>? MicError;
    /// The media page vanished (frame recycled) while the session was running:
    /// the owner must WARN and keep retrying (never
    /// silently dead). Raised on loss; Dispose/Stop are explicit, not reported.
    public event Action<string>? Lost;
    /// <summary>
    /// Gates every verb sent through Send. It is also cleared by a view reporting On false and by
    /// page loss, not only by Stop.
    /// </summary>
    public bool Running { get; private set; }

    public SoloMedia(RtcMediaFactory media, Action<string>? log = null)
    {
        _media = media;
        _log = log ?? (_ => { });
        _media.PageEvent += OnPageEvent;
        _media.PageLost += OnPageLost;
    }

    /// Fresh probe: a worker this machine's WebView2 can't hold → MVP means
    /// the plain call (single-track client), not degradation (owner).
    public async Task<SoloProbe> ProbeAsync(SoloDeviceChoice dev)
    {
        try
        {
            JsonElement r = await _media.InvokeAsync(new JsonObject {
                ["op"] = "icomSoloProbe", ["dev"] = DevJson(dev) }).ConfigureAwait(false);
            // A missing or non-boolean field reads as false, and a missing or non-string error
            // reads as null.
            return new SoloProbe(Bool(r, "dualCapture"), Bool(r, "dualOutput"), Str(r, "error"));
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log("наушники: проба — " + e.Message);
            // A dead page is reported as a probe with neither capability and error "page", so
            // callers need no separate failure path.
            return new SoloProbe(false, false, "page");
        }
    }

    /// The pure capability matrix, evaluated in the page.
    /// Null on a dead page, same as a failed probe.
    public async Task<SoloPlan?> PlanAsync(SoloCaps caps, string talk)
    {
        try
        {
            JsonElement r = await _media.InvokeAsync(new JsonObject {
                ["op"] = "icomSoloPlan", ["caps"] = CapsJson(caps), ["talk"] = talk }).ConfigureAwait(false);
            return SoloPlan.Parse(r);
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
            _log("наушники: план — " + e.Message);
            return null;
        }
    }

    /// Each start bumps the same generation as Stop, so only the latest
    /// start may mark the session running.
    public async Task<bool> StartAsync(string myLang, string peerChosen, string pointDefault,
        string talk, bool guestFacing, IEnumerable<string> languages, SoloCaps caps, SoloDeviceChoice dev)
    {
        // Captured before the await; compared after it to detect a newer Start or Stop.
        int gen = Interlocked.Increment(ref _gen);
        bool ok = false;
        try
        {
            var cfg = new JsonObject {
                ["myLang"] = myLang, ["peerChosen"] = peerChosen, ["pointDefault"] = pointDefault,
                ["talk"] = talk, ["guestFacing"] = guestFacing,
                ["languages"] = new JsonArray(languages.Select(l => (JsonNode)JsonValue.Create(l)!).ToArray()),
                ["caps"] = CapsJson(caps), ["dev"] = DevJson(dev) };
            JsonElement r = await _media.InvokeAsync(new JsonObject { ["op"] = "icomSoloStart", ["cfg"] = cfg })
                .ConfigureAwait(false);
            // Only a literal JSON true counts as started. Any other reply, or an exception, leaves
            // ok false.
            ok = r.ValueKind == JsonValueKind.True;
        }
        catch (Exception e) when (e is not OutOfMemoryException) { _log("наушники: запуск медиа — " + e.Message); }
        // A late refresh answer must not resurrect a run the seat stopped.
        if (gen != Volatile.Read(ref _gen)) return false;
        // A failed latest start also clears Running, not just a successful one setting it.
        Running = ok;
        return ok;
    }

    public void Stop()
    {
        // Bumped before sending, so a StartAsync still awaiting sees the change and returns false.
        Interlocked.Increment(ref _gen);
        Running = false;
        // Sent directly rather than through Send, so the stop reaches the page even when Running
        // is already false.
        _media.Send(new JsonObject { ["op"] = "icomSoloStop" });
    }

    public void Caps(SoloCaps caps, SoloDeviceChoice? dev)
    {
        var m = new JsonObject { ["op"] = "icomSoloCaps", ["caps"] = CapsJson(caps) };
        if (dev != null) m["dev"] = DevJson(dev);
        // Dropped silently while not running.
        Send(m);
    }
    public void Ptt(bool down) => Send(new JsonObject { ["op"] = "icomSoloPtt", ["down"] = down });
    /// The controller flips the languages live ("me" = swap; or an
    /// explicit pair — the colleague's picker fail-closed to point mode).
    public void Talk(string want) => Send(new JsonObject { ["op"] = "icomSoloTalk", ["want"] = want });
    public void MyLang(string lang) => Send(new JsonObject { ["op"] = "icomSoloMyLang", ["lang"] = lang });
    public void PeerLang(string lang) => Send(new JsonObject { ["op"] = "icomSoloPeerLang", ["lang"] = lang });
    public void Offer(string id, bool accept) =>
        Send(new JsonObject { ["op"] = "icomSoloOffer", ["id"] = id, ["accept"] = accept });
    /// Close the last greeting after the automatic retirement window.
    public void Dismiss() => Send(new JsonObject { ["op"] = "icomSoloDismiss" });
    public void Facing(bool on) => Send(new JsonObject { ["op"] = "icomSoloFacing", ["on"] = on });

    public void AnswerToken(int req, JsonNode? body, bool denied = false)
    {
        var m = new JsonObject { ["op"] = "icomSoloToken", ["req"] = req };
        // A JsonNode can have only one parent, so the body is cloned before being attached to this
        // message.
        if (body != null) m["token"] = body.DeepClone();
        else m["error"] = denied ? "denied" : "network";
        // Bypasses the Running gate, so a request raised while StartAsync is still awaiting can
        // still be answered.
        _media.Send(m);
    }

    private void Send(JsonObject o) { if (Running) _media.Send(o); }

    internal static JsonObject CapsJson(SoloCaps c) => new()
    {
        ["headset"] = c.Headset, ["headsetMic"] = c.HeadsetMic,
        ["dualCapture"] = c.DualCapture, ["dualOutput"] = c.DualOutput };

    /// <summary>
    /// Null ids go out as empty strings, which select the system default.
    /// </summary>
    internal static JsonObject DevJson(SoloDeviceChoice d) => new()
    {
        ["meIn"] = d.MeIn ?? "", ["meOut"] = d.MeOut ?? "",
        ["guestIn"] = d.GuestIn ?? "", ["guestOut"] = d.GuestOut ?? "" };

    private void OnPageEvent(string ev, JsonElement m)
    {
        switch (ev)
        {
            case "icomSoloToken":
                // A request without an integer req cannot be answered by AnswerToken, so it is
                // dropped. Target defaults to "" and dir to "me".
                if (m.TryGetProperty("req", out JsonElement rq) && rq.TryGetInt32(out int rid))
                    TokenRequested?.Invoke(rid, Str(m, "target") ?? "", Str(m, "dir") ?? "me");
                break;
            case "icomSoloUsage":
                if (m.TryGetProperty("body", out JsonElement ub)
                    && SoloUsage.Parse(ub) is { } u) Usage?.Invoke(u);
                break;
            case "icomSoloView":
                if (m.TryGetProperty("view", out JsonElement v))
                {
                    // An absent panels property is passed on as a default (Undefined) element.
                    JsonElement panels = m.TryGetProperty("panels", out JsonElement pn) ? pn : default;
                    if (SoloView.Parse(v, panels) is { } so)
                    {
                        // A stopped view ends the run locally, so later verbs are dropped and a
                        // subsequent page loss raises no Lost.
                        if (!so.On) Running = false;
                        View?.Invoke(so);
                    }
                }
                break;
            case "icomSoloMic":
                MicError?.Invoke(Str(m, "who") ?? "me", Str(m, "error") ?? "mic");
                break;
            case "icomSoloLost":
                // The leg died page-side: reported as an ended mic on that leg.
                MicError?.Invoke(Str(m, "who") ?? "me", "ended");
                break;
        }
    }

    private void OnPageLost(string why)
    {
        // Losing the page after Stop, or after a stopped view, stays silent.
        if (!Running) return;
        Running = false;
        _log("наушники: страница медиа потеряна — " + why);
        Lost?.Invoke(why);
    }

    public void Dispose()
    {
        // An idle instance sends nothing on dispose.
        if (Running) Stop();
        _media.PageEvent -= OnPageEvent;
        _media.PageLost -= OnPageLost;
    }

    /// <summary>
    /// Null for a non-object, a missing key or a non-string value.
    /// </summary>
    private static string? Str(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out JsonElement v)
        && v.ValueKind == JsonValueKind.String ? v.GetString() : null;
    private static bool Bool(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out JsonElement v)
        && v.ValueKind == JsonValueKind.True;
}

/// The chosen audio devices per side; null or empty = the system default.
public sealed record SoloDeviceChoice(string? MeIn, string? MeOut, string? GuestIn, string? GuestOut);
