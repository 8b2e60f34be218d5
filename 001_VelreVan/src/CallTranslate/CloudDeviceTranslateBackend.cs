/*
 * Connects one cloud call's translation engine, which runs on the phone line through
 * ICloudTranslatePort, to the ITranslateBackend contract. The constructor subscribes to the port's
 * view pushes and installs token and usage callbacks that forward to the server API only for this
 * call's id. GetAsync merges the latest pushed view with a server snapshot cached for ServerTtlMs.
 * SetAsync and AnswerOfferAsync drive the port and return a predicted status built by the same
 * StatusOf mapping. _view, _server and _serverAtMs are shared between the port callback and the
 * async methods under _lock.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.UiModel;
using Garvora.Voip.Cloud;

namespace VelreVan.CallTranslate;

/// <summary>THE per-call translate backend for devices holding the account SIP image on
/// the edge: the phone hosts the engine ON THE CALL'S LINE (line-scoped port); the call
/// id is the cloud call id. Token and usage requests for that call go to the server; the
/// server snapshot is cached for <see cref="ServerTtlMs"/>.</summary>
public sealed class CloudDeviceTranslateBackend : ITranslateBackend, IDisposable {
    private readonly PhoneApi _api;
    private readonly string _ownerId;
    private readonly string _locationId;
    private readonly string _callId;
    private readonly ICloudTranslatePort _port;
    private readonly Func<long> _now;
    /// <summary>
    /// Each method copies _view and _server into locals under this lock, then works only on the
    /// copies.
    /// </summary>
    private readonly Lock _lock = new();
    private JsonElement? _server;
    private long _serverAtMs;

    /// <summary>
    /// Worked example: a snapshot stored at 1_000_000 ms is reused through 1_029_999; at 1_030_000
    /// the age equals the TTL, fails the strict less-than, and is fetched again.
    /// </summary>
    public const int ServerTtlMs = 30_000;
    private JsonElement? _view;

    public CloudDeviceTranslateBackend(PhoneApi api, string ownerId, string locationId,
        string cloudCallId, ICloudTranslatePort port, Func<long>? nowMs = null) {
        // The clock is injectable; the default is Unix time in milliseconds.
        _now = nowMs ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _api = api;
        _ownerId = ownerId;
        _locationId = locationId;
        _callId = cloudCallId;
        _port = port;
        // Dispose removes this same handler, so the port keeps no reference to a disposed backend.
        port.ViewChanged += OnView;
        // For a foreign call id, the token callback answers 403 with no body and sends no request.
        // UiTag is read each time the callback runs, so later assignments take effect.
        port.Token = (callId, target, _, ct) => callId == _callId
            ? api.MyTranslateDeviceTokenAsync(ownerId, locationId, callId, target, UiTag, ct)
            : Task.FromResult<(int, JsonObject?)>((403, null));
        // The continuation reads t.Exception, which observes a faulted post so it does not go
        // unobserved.
        port.Usage = (callId, body) => {
            // Fire and forget; the continuation observes any fault.
            if (callId == _callId)
                _ = api.MyTranslateDeviceUsageAsync(ownerId, locationId, callId, body, default)
                    .ContinueWith(t => t.Exception, TaskScheduler.Default);
        };
    }

    public event Action? Updated;
    public string? LastPhrase { get; private set; }
    public string? UiTag { get; set; }

    private void OnView(string callId, JsonElement view) {
        if (callId != _callId) return;
        lock (_lock) _view = view;
        // A view without a received line that has a 'dst' keeps the previous phrase rather than
        // clearing it.
        LastPhrase = LastPhraseOf(view) ?? LastPhrase;
        Updated?.Invoke();
    }

    public async Task<TranslateStatus> GetAsync(string callRef, string? uiTag, CancellationToken ct) {
        JsonElement? view, server;
        // The cached snapshot counts only while younger than the TTL. The fetch below runs outside
        // the lock, so the lock is never held across an await.
        lock (_lock) { server = _server is { } s && _now() - _serverAtMs < ServerTtlMs ? _server : null; view = _view; }
        if (server is null) {
            var fresh = await _api.MyTranslateDeviceAsync(_ownerId, _locationId, _callId, uiTag, ct).ConfigureAwait(false);
            lock (_lock) { _server = fresh; _serverAtMs = _now(); }
            server = fresh;
        }
        return StatusOf(server, view, _callId);
    }

    public async Task<TranslateStatus> SetAsync(string callRef, bool on, string? staffLang, string? guestLang, string? uiTag, CancellationToken ct) {
        JsonElement? server, view;
        lock (_lock) { server = _server; view = _view; }
        // Passing a null view makes StatusOf report Off with no offer, while any cached server
        // facts still supply availability.
        if (!on) { _port.Stop(); return StatusOf(server, null, _callId); }
        // Staff language precedence is the argument, then the view's myLang, then the server's
        // staffLang.
        var my = staffLang ?? (view is { } v ? PhoneJson.Str(v, "myLang") : null)
                ?? (server is { } s ? PhoneJson.Str(s, "staffLang") : null);
        // Worked example: null keeps the view's current pin, "auto" clears the pin (null), and
        // "fr" pins "fr".
        var peer = guestLang switch { null => view is { } w ? PhoneJson.Str(w, "peerChosen") : null, "auto" => null, _ => guestLang };
        // The edge can refuse to (re)start; its outcome text is surfaced as the error.
        var outcome = await _port.StartAsync(_callId, my, peer).ConfigureAwait(false);
        // Any outcome other than exactly "ok" becomes a 409 translate_unavailable that carries the
        // edge's text.
        if (outcome != "ok") throw new PhoneApiException(409, "translate_unavailable", outcome);
        var d = StatusOf(server, view, _callId);
        // Optimistic desired state: a Live call stays Live, a stale reason is cleared, a peer
        // pin is now chosen; the real frames overwrite.
        return d with {
            State = d.State == PhoneTranslateState.Live ? PhoneTranslateState.Live : PhoneTranslateState.Starting,
            StaffLang = my ?? d.StaffLang,
            GuestLang = peer ?? "auto",
            DetectedGuestLang = peer == null ? d.DetectedGuestLang : null,
            GuestLangClass = peer != null ? "human" : d.GuestLangClass == "human" ? "auto" : d.GuestLangClass,
            StopReasonId = null
        };
    }

    public Task<TranslateStatus> AnswerOfferAsync(string callRef, string offerId, bool accept, CancellationToken ct) {
        JsonElement? server, view;
        lock (_lock) { server = _server; view = _view; }
        var offer = view is { } v ? PhoneJson.Obj(v, "offer") : null;
        // A missing view, a missing offer or a different id all yield offer_gone without touching
        // the port.
        if ((offer is { } o ? PhoneJson.Str(o, "id") : null) != offerId)
            return Task.FromException<TranslateStatus>(new PhoneApiException(409, "offer_gone", "offer_gone"));
        _port.AnswerOffer(offerId, accept);
        var d = StatusOf(server, view, _callId) with { Offer = null };
        // Accepting an offer of kind "same" predicts Stopping with reason same_accepted.
        if (accept && (offer is { } k ? PhoneJson.Str(k, "kind") : null) == "same")
            d = d with { State = PhoneTranslateState.Stopping, StopReasonId = "same_accepted" };
        return Task.FromResult(d);
    }

    public void Dispose() {
        _port.ViewChanged -= OnView;
        _port.Stop();
    }

    /// <summary>THE cloud-call view → snapshot mapping (pure): the phone's control view gives
    /// the state and languages; server facts give availability and the reason.</summary>
    public static TranslateStatus StatusOf(JsonElement? server, JsonElement? view, string callId) {
        var on = view is { } vw && PhoneJson.Bool(vw, "on") == true;
        var phase = (view is { } w ? PhoneJson.Str(w, "phase") : null) ?? "off";
        // Worked example: off with phase "failed" gives Error; on with "waiting_lang" gives Live;
        // on with any unlisted phase gives Starting.
        var state = !on ? (phase == "failed" ? PhoneTranslateState.Error : PhoneTranslateState.Off)
            : phase switch {
                "live" or "waiting_lang" or "same_lang" => PhoneTranslateState.Live,
                "failed" => PhoneTranslateState.Error,
                _ => PhoneTranslateState.Starting
            };
        var peerChosen = view is { } v ? PhoneJson.Str(v, "peerChosen") : null;
        // With no server snapshot, avail is null, so Available below is false.
        var avail = server is { } s ? PhoneJson.Bool(s, "available") == true : (bool?)null;
        var reason = server is { } s2 ? PhoneJson.Str(s2, "reason") : null;
        // Offer appears only while on and StopReasonId only while off. A detected language is
        // reported only when no peer language is pinned.
        return new TranslateStatus(Available: avail == true, ReasonId: reason, CallRef: callId, State: state,
            StaffLang: (view is { } v1 ? PhoneJson.Str(v1, "myLang") : null)
                ?? (server is { } s1 ? PhoneJson.Str(s1, "staffLang") : null),
            GuestLang: peerChosen ?? "auto",
            DetectedGuestLang: peerChosen == null ? (view is { } v2 ? PhoneJson.Str(v2, "detected") : null) : null,
            GuestLangClass: peerChosen != null ? "human" : view is { } v3 ? PhoneJson.Str(v3, "peerClass") ?? "auto" : "auto",
            Offer: on ? view is { } v4 ? TranslateOffer.Parse(PhoneJson.Obj(v4, "offer")) : null : null,
            StopReasonId: on ? null : view is { } v5 ? PhoneJson.Str(v5, "stopReason") : null,
            SameLang: on && phase == "same_lang");
    }

    /// <summary>Newest guest transcript text from a cloud view: the last received line's 'dst'.</summary>
    public static string? LastPhraseOf(JsonElement view) {
        // Worked example: lines [rx "Hi", tx "Yo", rx "Bye"] yield "Bye"; a missing or non-array
        // 'lines' yields null.
        if (PhoneJson.Prop(view, "lines") is not { ValueKind: JsonValueKind.Array } lines) return null;
        string? last = null;
        foreach (var line in lines.EnumerateArray())
            if (PhoneJson.Str(line, "dir") == "rx" && PhoneJson.Str(line, "dst") is { } dst) last = dst;
        return last;
    }
}

/// <summary>
/// Forwards each port member to the CloudLine. Token and Usage are set-only and overwrite the
/// line's single callback slot, so a later backend on the same line replaces an earlier one's
/// callbacks.
/// </summary>
public sealed class CloudLineTranslatePort(CloudLine line) : ICloudTranslatePort {
    public Task<string> StartAsync(string callId, string? myLang, string? peerLang) => line.StartTranslateAsync(callId, myLang, peerLang);
    public void Stop() => line.StopTranslate();
    public event Action<string, JsonElement>? ViewChanged {
        add => line.TranslateChanged += value;
        remove => line.TranslateChanged -= value;
    }
    public Func<string, string, string, CancellationToken, Task<(int, JsonObject?)>>? Token {
        set => line.TranslateToken = value;
    }
    public Action<string, JsonObject>? Usage {
        set => line.TranslateUsage = value;
    }
    public void SetLang(string? myLang, string? peerLang, bool setMy, bool setPeer) => line.SetTranslateLang(myLang, peerLang, setMy, setPeer);
    public void AnswerOffer(string id, bool accept) => line.AnswerTranslateOffer(id, accept);
}
