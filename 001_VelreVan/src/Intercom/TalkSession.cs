/*
 * Tracks one intercom talk channel on the phone. It joins over the TalkLink request channel, then
 * folds server snapshots (ApplyView) and incremental events (OnEvent) into state guarded by _lock,
 * and drives the TalkMedia worker with mode, floor, peer set and translation plan. A one-second
 * timer, key presses and speaking changes call FloorTick, which asks TalkPeer.FloorWant whether to
 * take or release the floor; a take only counts once the server confirms it. Media events (token
 * requests, outgoing signals, text, phases, mic, usage, restart) come back through handlers that
 * update the same state, and each change ends in Publish, which rebuilds an immutable TalkView and
 * raises Changed only when it differs.
 */
using System.Text.Json;
using Garvora.Voip;
using Garvora.Voip.Intercom;
using VelreVan.Api;

namespace VelreVan.Intercom;

/// <summary>
/// One talk (intercom) channel as this phone sees it: joining, the floor (push-to-talk or
/// hands-free), the peer mesh, the translation plan and the transcript feed.
/// </summary>
public sealed class TalkSession : IDisposable
{
    /// <summary>How often the floor is re-evaluated while joined.</summary>
    public static readonly TimeSpan FloorTickEvery = TimeSpan.FromSeconds(1);

    private readonly PhoneApi _api;
    private readonly IntercomPlace _place;
    private readonly TalkLink _link;
    private readonly TalkMedia _media;
    /// <summary>
    /// Read once per media start to supply the denoise and auto-volume settings; the default
    /// returns null, so both are passed as null.
    /// </summary>
    private readonly Func<IntercomPolicy?> _policy;
    private readonly TimeProvider _time;
    private readonly Action<string> _log;

    /// <summary>
    /// Guards the mutable state below; calls into _media and _link are made after leaving it, not
    /// while holding it.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Transcript lines, appended by OnText and copied into every view.
    /// </summary>
    private readonly TalkFeed _feed = new();
    /// <summary>
    /// Members by id, seeded from the channel and merged from each snapshot so known fields survive
    /// partial updates.
    /// </summary>
    private readonly Dictionary<string, TalkMember> _members = new(StringComparer.Ordinal);
    /// <summary>
    /// Languages reported by the server per member; Snapshot and the plan prefer these over the
    /// member record's Lang.
    /// </summary>
    private readonly Dictionary<string, string> _langs = new(StringComparer.Ordinal);
    private readonly HashSet<string> _present = new(StringComparer.Ordinal);
    private readonly HashSet<string> _declined = new(StringComparer.Ordinal);
    private TalkChannel _channel;
    private string? _me;
    /// <summary>
    /// Highest revision applied; events with a smaller positive rev are dropped.
    /// </summary>
    private long _rev;
    /// <summary>
    /// Media epoch used for signalling and peer pushes; events only ever raise it, while a snapshot
    /// may set it.
    /// </summary>
    private int _mediaEpoch;
    private bool _handsfree;
    /// <summary>
    /// Id of the member holding the floor, or null when nobody does.
    /// </summary>
    private string? _floor;
    /// <summary>
    /// True only after the server confirmed this phone's floor request.
    /// </summary>
    private bool _held;
    /// <summary>
    /// Time of the last On decision, fed back into FloorWant on every tick; cleared on release.
    /// </summary>
    private long? _lastOnAt;
    private bool _ptt, _speaking;
    private bool _joined, _joining, _left;
    private string? _ended, _error;
    private string _session = NewSession();
    private string? _myLang;
    /// <summary>
    /// Set when the token service refuses with a rights error; from then on the plan sends everyone
    /// the original audio.
    /// </summary>
    private bool _noRight;
    /// <summary>
    /// Dedupe keys for SyncMesh and SyncPlan; -1 and "" never match a real value, so resetting them
    /// forces the next sync to push.
    /// </summary>
    private int _peersEpoch = -1;
    private string _peersKey = "";
    private string _planKey = "";
    /// <summary>
    /// TURN servers cached per media epoch, so one fetch serves every peer change within an epoch.
    /// </summary>
    private readonly Dictionary<int, IReadOnlyList<IceServer>> _turn = [];
    private TalkMicState _mic;
    /// <summary>
    /// Languages whose stream is still connecting; a non-empty set shows the view as connecting.
    /// </summary>
    private readonly HashSet<string> _phases = new(StringComparer.Ordinal);
    private bool _mediaOn;
    /// <summary>
    /// Bumped on every start and stop so an in-flight StartMediaAsync can tell it was superseded.
    /// </summary>
    private int _mediaGen;
    /// <summary>
    /// Epoch of the last token issued, used for usage accounting when positive.
    /// </summary>
    private int _tokenEpoch;
    private ITimer? _tick;
    private bool _disposed;

    public TalkSession(PhoneApi api, IntercomPlace place, TalkLink link, TalkMedia media,
        TalkChannel channel, string? myLang, Func<IntercomPolicy?>? policy = null, TimeProvider? time = null,
        Action<string>? log = null)
    {
        _api = api;
        _place = place;
        _link = link;
        _media = media;
        _channel = channel;
        _policy = policy ?? (() => null);
        _time = time ?? TimeProvider.System;
        _log = log ?? (_ => { });
        _me = channel.Member;
        _myLang = myLang;
        // Channel members seed the table; when no language was passed, my own member record
        // supplies it.
        foreach (TalkMember m in channel.Members) _members[m.Id] = m;
        if (_me != null && _members.TryGetValue(_me, out TalkMember? mine) && _myLang == null)
            _myLang = mine.Lang;
        // View is filled before any handler is attached, so it is never null.
        View = Snapshot();

        _link.Event += OnEvent;
        _link.Ready += OnReady;
        _media.TokenRequested += OnTokenRequested;
        _media.SignalOut += OnSignalOut;
        _media.Text += OnText;
        _media.Phase += OnPhase;
        _media.Mic += OnMic;
        _media.Speaking += OnSpeaking;
        _media.Usage += OnUsage;
        _media.Restart += OnRestart;
    }

    public string TalkId => _channel.TalkId;
    public TalkChannel Channel => _channel;
    public TalkView View { get; private set; }
    public event Action<TalkView>? Changed;

    public async Task<bool> JoinAsync()
    {
        using (_lock.EnterScope())
        {
            // A join already in flight or a session that has ended refuses a new join; clearing
            // _left lets a later reconnect rejoin.
            if (_joining || _ended != null) return false;
            _joining = true;
            _left = false;
        }

        try
        {
            JsonElement reply;
            try
            {
                reply = await _link.SendAsync("join", TalkId).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is TimeoutException or IOException)
            {
                // With no answer, the error depends on the link: a refused link yields its own
                // error key, anything else the generic one.
                _log($"рация: join без ответа — {ex.GetType().Name}");
                using (_lock.EnterScope())
                    _error = _link.Status == TalkLinkStatus.Refused ? TalkKeys.ErrorKey(_link.Code) : "CtrTkErrGeneric";
                Publish();
                return false;
            }

            string code = TalkLink.Str(reply, "code") ?? "";
            if (code.Length > 0)
            {
                _log($"рация: join — {code}");
                // Only talk_gone and forbidden end the session; any other code just shows an error
                // and leaves the session joinable again.
                if (code is "talk_gone" or "forbidden") EndLocal(code == "talk_gone" ? "talk_gone" : "forbidden");
                else using (_lock.EnterScope()) _error = TalkKeys.ErrorKey(code);
                Publish();
                return false;
            }

            // joined: true skips the revision check, marks the session joined and clears any
            // error.
            if (reply.TryGetProperty("talk", out JsonElement talk)) ApplyView(talk, joined: true);

            // свой язык — на сервер, только если отличается от серверного
            string? offerLang = null;
            using (_lock.EnterScope())
                if (_me != null && _myLang is { Length: > 0 } my && IcomLink.IsWireLang(my)
                    && (_langs.GetValueOrDefault(_me) ?? "") != my) offerLang = my;
            if (offerLang != null) _ = SendLangAsync(offerLang);
            // Join reports true even if media fails to start; that failure shows only as an error
            // in the view. The floor timer starts after media.
            await StartMediaAsync().ConfigureAwait(false);
            StartTick();
            return true;
        }
        finally
        {
            // Runs on every path, including the early returns, so a failed join never blocks the
            // next one.
            using (_lock.EnterScope()) _joining = false;
        }
    }

    /// <summary>Leaves the channel; stops it on the server unless it is a group channel
    /// someone else created.</summary>
    public async Task EndAsync()
    {
        // A non-group channel, or a group this phone created, is stopped on the server as well.
        bool stop = !_channel.Group || _channel.Creator;   // участник чужой группы канал не снимает
        // Leave is announced only while joined; _left is set before the stop call so a reconnect
        // during it does not rejoin.
        if (_joined) _link.Fire("leave", TalkId);
        using (_lock.EnterScope()) _left = true;
        if (stop)
            try { await _api.TalkStopAsync(_place.OwnerId, _place.LocationId, TalkId).ConfigureAwait(false); }
            catch (PhoneApiException e) { _log($"рация: stop — {e.Status} {e.Code}"); }
        // Ends locally whether or not the stop request failed.
        EndLocal("left");
    }

    /// <summary>Rings the others in. False when the server refuses; "no_peer" leaves no error.</summary>
    public async Task<bool> RingAsync()
    {
        try
        {
            JsonElement reply = await _link.SendAsync("ring", TalkId).ConfigureAwait(false);
            string code = TalkLink.Str(reply, "code") ?? "";
            if (code.Length == 0)
            {
                // A successful ring invites everyone again, so earlier refusals are forgotten.
                using (_lock.EnterScope()) _declined.Clear();
                if (reply.TryGetProperty("talk", out JsonElement t)) ApplyView(t, joined: false);
                Publish();
                return true;
            }
            // no_peer still returns false but shows no error.
            using (_lock.EnterScope()) _error = code == "no_peer" ? null : TalkKeys.ErrorKey(code);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            using (_lock.EnterScope()) _error = "CtrTkErrGeneric";
        }
        Publish();
        return false;
    }

    public async Task SetModeAsync(bool handsfree)
    {
        if (_channel.Group && handsfree) return;     // a conference is always PTT — the server refuses too
        try
        {
            JsonElement reply = await _link.SendAsync("mode", TalkId,
                new System.Text.Json.Nodes.JsonObject { ["on"] = handsfree }).ConfigureAwait(false);
            string code = TalkLink.Str(reply, "code") ?? "";
            if (code.Length == 0)
            {
                // The reply's snapshot decides the mode when present; otherwise the requested mode
                // is assumed accepted.
                if (reply.TryGetProperty("talk", out JsonElement t)) ApplyView(t, false);
                else using (_lock.EnterScope()) _handsfree = handsfree;
            }
            else using (_lock.EnterScope()) _error = code == "ptt_only" ? null : TalkKeys.ErrorKey(code);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException)
        {
            _log($"рация: mode — {ex.GetType().Name}");
        }
        // Media is told the current mode even after a refusal or timeout, so it always matches
        // _handsfree.
        _media.Mode(_handsfree);
        Recompute();
    }

    public void SetLang(string lang)
    {
        // Languages the wire format does not accept are ignored; otherwise local state, the media
        // worker and the server are all updated.
        if (!Garvora.Voip.Intercom.IcomLink.IsWireLang(lang)) return;
        using (_lock.EnterScope()) _myLang = lang;
        _media.Lang(lang);
        _ = SendLangAsync(lang);
        Recompute();
    }

    private async Task SendLangAsync(string lang)
    {
        try
        {
            JsonElement reply = await _link.SendAsync("lang", TalkId,
                new System.Text.Json.Nodes.JsonObject { ["lang"] = lang }).ConfigureAwait(false);
            // The reply's snapshot is applied only when the server returned no error code.
            if ((TalkLink.Str(reply, "code") ?? "").Length == 0
                && reply.TryGetProperty("talk", out JsonElement t)) ApplyView(t, false);
        }
        catch (Exception ex) when (ex is TimeoutException or IOException) { _log($"рация: lang — {ex.GetType().Name}"); }
        Recompute();
    }

    public void Ptt(bool down)
    {
        // Ignored in hands-free mode and when the key state did not change.
        using (_lock.EnterScope()) { if (_ptt == down || _handsfree) return; _ptt = down; }
        _media.Ptt(down);
        // Evaluates the floor at once instead of waiting up to a second for the timer.
        FloorTick();
        Recompute();
    }

    private void StartTick()
    {
        using (_lock.EnterScope())
        {
            // Disposing the old timer keeps a rejoin from stacking timers; the first tick fires
            // one interval after start.
            _tick?.Dispose();
            _tick = _time.CreateTimer(_ => FloorTick(), null, FloorTickEvery, FloorTickEvery);
        }
    }

    private long NowMs() => _time.GetUtcNow().ToUnixTimeMilliseconds();

    /// <summary>Decides whether to take, keep or release the floor and acts on it; runs on
    /// every tick, key change and speaking change.</summary>
    internal void FloorTick()
    {
        TalkFloorAction act;
        long now = NowMs();
        using (_lock.EnterScope())
        {
            // Does nothing before the join completes or after the session ended.
            if (!_joined || _ended != null) return;
            act = TalkPeer.FloorWant(new TalkFloorInput(now, _handsfree ? TalkMode.Handsfree : TalkMode.Ptt,
                _ptt, _speaking, _held, _lastOnAt));
            if (act == TalkFloorAction.On) _lastOnAt = now;
            if (act == TalkFloorAction.Off)
            {
                // A release drops the confirmed hold and clears the local floor only if it was
                // mine.
                _held = false;
                _lastOnAt = null;
                if (_floor == _me) _floor = null;
            }
        }
        // пол свой лишь после ответа сервера (TakeFloorAsync)
        if (act == TalkFloorAction.On) _ = TakeFloorAsync();
        else if (act == TalkFloorAction.Off)
        {
            // The release is sent without waiting for a reply, and media is told nobody holds the
            // floor.
            _link.Fire("talk", TalkId, new System.Text.Json.Nodes.JsonObject { ["on"] = false });
            _media.Floor(null, false);
            Recompute();
        }
    }

    private async Task TakeFloorAsync()
    {
        JsonElement reply;
        try { reply = await _link.SendAsync("talk", TalkId, new System.Text.Json.Nodes.JsonObject { ["on"] = true }).ConfigureAwait(false); }
        catch (Exception ex) when (ex is TimeoutException or IOException) { return; }   // FloorTick повторит (floor всё ещё ≠ me)
        string code = TalkLink.Str(reply, "code") ?? "";
        bool busy = false;
        string? floor;
        using (_lock.EnterScope())
        {
            // Success: the floor is mine and confirmed.
            if (code.Length == 0) { _held = true; _floor = _me; }
            else if (code == "floor_busy")
            {
                _held = false;
                busy = true;
                // Busy: the holder comes from the reply's snapshot when present, otherwise the
                // known holder stays.
                _floor = reply.TryGetProperty("talk", out JsonElement t) ? TalkLink.Str(t, "floor") ?? _floor : _floor;
            }
            else _held = false;
            floor = _floor;
        }
        // Media gets the holder and the busy flag outside the lock.
        _media.Floor(floor, busy);
        // пока ждали ответа, ключ отпустили (или речь стихла) — отпускаем сразу, не дожидаясь тика
        if (code.Length == 0 && !(_handsfree ? _speaking : _ptt)) FloorTick();
        Recompute();
    }

    private void OnReady()
    {
        // после переподключения сервер канал забыл — входим заново, если сессия ещё идёт;
        // join в полёте (_joining) второй не запустит
        bool rejoin;
        using (_lock.EnterScope())
        {
            rejoin = (_joined || _mediaOn) && !_left && _ended == null && !_disposed;
            // Cleared until the rejoin's snapshot sets it again; a held floor is lost with the
            // connection.
            _joined = false;
            _held = false;
        }
        if (rejoin) _ = JoinAsync();
        else Recompute();
    }

    private void OnEvent(string t, JsonElement m)
    {
        // Events for other channels are ignored; signals bypass the revision and state handling
        // below.
        if (TalkLink.Str(m, "talkId") != TalkId) return;
        // A missing reason ends the session as "stopped".
        if (t == "talk.ended") { string r = TalkLink.Str(m, "reason") ?? "stopped"; _log($"рация: канал снят — {r}"); EndLocal(r); return; }
        if (t == "talk.signal")
        {
            string? from = TalkLink.Str(m, "from");
            string? signal = TalkLink.Str(m, "signal");
            if (from == null || signal == null) return;
            // A signal without an epoch is tagged with the current one.
            int epoch = TalkLink.Int(m, "mediaEpoch") ?? _mediaEpoch;
            // The candidate is copied into a standalone JsonNode via its raw text.
            var candidate = m.TryGetProperty("candidate", out JsonElement c)
                ? System.Text.Json.Nodes.JsonNode.Parse(c.GetRawText()) : null;
            _media.Signal(new TalkSignal(from, epoch, signal, TalkLink.Str(m, "sdp"), candidate));
            return;
        }
        // A missing rev reads as 0 and skips the check. Example: with _rev 12, an event with rev
        // 10 is dropped, rev 15 applies and sets _rev to 15, and rev 0 applies without changing
        // it.
        long r2 = TalkLink.Long(m, "rev") ?? 0;
        string? floorTo = null;
        bool touchFloor = false, modeChanged = false;
        using (_lock.EnterScope())
        {
            if (r2 > 0 && r2 < _rev) return;               // назад — нельзя
            if (r2 > 0) _rev = r2;
            if (TalkLink.Int(m, "mediaEpoch") is int e && e > _mediaEpoch) _mediaEpoch = e;
            switch (t)
            {
                // A peer that arrives loses any refusal mark and fills in its label only if none
                // is known yet.
                case "talk.peer" when TalkLink.Str(m, "member") is { } id:
                    if (m.TryGetProperty("present", out JsonElement pr) && pr.ValueKind == JsonValueKind.True)
                    {
                        _present.Add(id); _declined.Remove(id);      // пришёл — отказ недействителен
                        if (TalkLink.Str(m, "label") is { Length: > 0 } l && _members.TryGetValue(id, out TalkMember? ex0) && ex0.Label == null)
                            _members[id] = ex0 with { Label = l };
                    }
                    else { _present.Remove(id); if (TalkLink.Str(m, "reason") == "declined") _declined.Add(id); }
                    // A peer event may also carry the channel mode; only a real boolean that
                    // differs from the current mode changes it.
                    if (m.TryGetProperty("handsfree", out JsonElement hfp)
                        && hfp.ValueKind is JsonValueKind.True or JsonValueKind.False && hfp.GetBoolean() is { } hfOn
                        && hfOn != _handsfree)
                    { _handsfree = hfOn; modeChanged = true; }
                    break;
                case "talk.mode":
                    bool on = m.TryGetProperty("handsfree", out JsonElement h) && h.ValueKind == JsonValueKind.True;
                    modeChanged = on != _handsfree; _handsfree = on;
                    // Switching to hands-free drops the push-to-talk key state.
                    if (on) _ptt = false;
                    break;
                case "talk.lang" when TalkLink.Str(m, "from") is { } who && TalkLink.Str(m, "lang") is { Length: > 0 } lang:
                    _langs[who] = lang;
                    break;
                case "talk.floor":
                    // An empty or missing floor means nobody holds it; a floor held by someone
                    // else ends my hold.
                    _floor = TalkLink.Str(m, "floor") is { Length: > 0 } f ? f : null;
                    if (_floor != _me) _held = false;
                    floorTo = _floor; touchFloor = true;
                    break;
            }
        }

        // Media is notified outside the lock; SyncMesh runs on every event and pushes only when
        // its keys changed.
        if (touchFloor) _media.Floor(floorTo, false);
        if (modeChanged) _media.Mode(_handsfree);
        SyncMesh();
        Recompute();
    }

    private void ApplyView(JsonElement t, bool joined)
    {
        bool modeChanged = false;
        using (_lock.EnterScope())
        {
            // A snapshot without rev keeps the current revision.
            long rev = TalkLink.Long(t, "rev") ?? _rev;
            if (!joined && rev < _rev) return;             // снимок старее уже известного — не применяем
            _rev = rev;

            // The snapshot can name my member id, replacing the one from the channel.
            if (TalkLink.Str(t, "member") is { Length: > 0 } me) _me = me;
            _mediaEpoch = TalkLink.Int(t, "mediaEpoch") ?? _mediaEpoch;
            // A missing handsfree field reads as push-to-talk.
            bool hf = t.TryGetProperty("handsfree", out JsonElement h) && h.ValueKind == JsonValueKind.True;
            modeChanged = hf != _handsfree;
            _handsfree = hf;

            // Presence is replaced wholesale, but only when the snapshot carries the array.
            if (t.TryGetProperty("present", out JsonElement present) && present.ValueKind == JsonValueKind.Array)
            {
                _present.Clear();
                foreach (JsonElement x in present.EnumerateArray())
                    if (x.ValueKind == JsonValueKind.String) _present.Add(x.GetString()!);
            }
            foreach (TalkMember member in TalkMember.ListOf(t))
            {
                // Known members are merged: each non-null field from the snapshot wins, null ones
                // keep the old value.
                _members[member.Id] = _members.TryGetValue(member.Id, out TalkMember? e) ? e with
                {
                    Ext = member.Ext ?? e.Ext, Label = member.Label ?? e.Label, Lang = member.Lang ?? e.Lang
                } : member;
                if (member.Lang is { Length: > 0 } ml) _langs[member.Id] = ml;
            }
            // On join, or whenever the field is present, the refusal list is replaced; a join
            // without the field clears it.
            if (joined || t.TryGetProperty("declined", out _))
            {
                _declined.Clear();
                if (t.TryGetProperty("declined", out JsonElement decl) && decl.ValueKind == JsonValueKind.Array)
                    foreach (JsonElement x in decl.EnumerateArray())
                        if (x.ValueKind == JsonValueKind.String) _declined.Add(x.GetString()!);
            }
            // The floor is always overwritten by the snapshot; absent means nobody holds it.
            _floor = TalkLink.Str(t, "floor") is { Length: > 0 } f ? f : null;
            if (_floor != _me) _held = false;
            if (joined) { _joined = true; _error = null; }
            // The server's language for me is adopted only when no local choice exists.
            if (_myLang == null && _me != null && _langs.GetValueOrDefault(_me) is { } mine) _myLang = mine;
        }

        if (modeChanged) _media.Mode(_handsfree);
        _media.Floor(_floor, false);
        SyncMesh();
        Recompute();
    }

    // ----- mesh ------------------------------------------------------------

    /// <summary>The present peers other than me, sorted by member number.</summary>
    private List<string> Others()
    {
        // Sorting by member number makes the joined list a stable dedupe key.
        lock (_lock) return _present.Where(x => x != _me).OrderBy(TalkPeer.MemberNo).ToList();
    }

    /// <summary>Pushes the peer set to the media worker whenever the media epoch or the present
    /// peers change, then the translation plan.</summary>
    private void SyncMesh()
    {
        // Pushes nothing until media is running, the join completed and my id is known.
        if (!_mediaOn || !_joined) return;
        string? me = _me;
        if (me == null) return;
        List<string> others = Others();
        int epoch = _mediaEpoch;
        // The peer key is the sorted ids joined by commas, for example "m2,m3".
        string key = string.Join(",", others);
        bool changed;
        using (_lock.EnterScope())
        {
            changed = epoch != _peersEpoch || key != _peersKey;
            _peersEpoch = epoch;
            _peersKey = key;
        }

        if (changed)
        {
            // With no peers an empty set goes out immediately, without fetching TURN.
            if (others.Count == 0) _media.Peers(epoch, Array.Empty<IceServer>(), Array.Empty<(string, bool)>());
            else _ = Task.Run(async () =>
            {
            // ICE servers are the STUN server for the place's cloud plus TURN servers fetched for
            // this epoch; the fetch runs off the calling thread.
            var ice = new List<IceServer>
            {
                new(IcomConfig.StunOf(_place.Cloud)),
            };
            IReadOnlyList<IceServer>? cached;
            using (_lock.EnterScope()) _turn.TryGetValue(epoch, out cached);
            if (cached == null)
            {
                try { cached = await _link.TurnAsync(TalkId).ConfigureAwait(false); }
                catch (Exception ex) when (ex is not OutOfMemoryException)
                {
                    _log($"рация: turn — {ex.GetType().Name}");
                    // A failed fetch clears the key, so a later sync pushes this peer set again.
                    using (_lock.EnterScope())
                        if (_peersEpoch == epoch && _peersKey == key) { _peersEpoch = -1; _peersKey = ""; }
                    return;
                }
                using (_lock.EnterScope()) _turn[epoch] = cached;
            }
            ice.AddRange(cached);
            using (_lock.EnterScope())
            {
                if (_peersEpoch != epoch || _peersKey != key) return;  // сменилось за ожиданием TURN
            }
            TalkMedia media = _media;
            // Each peer is paired with whether this phone makes the offer, as TalkPeer.IOffer
            // decides.
            media.Peers(epoch, ice, others.Select(id => (id, TalkPeer.IOffer(me, id))).ToList());
            });
        }
        // The plan is recomputed on every call, even when peers did not change; SyncPlan dedupes
        // it.
        SyncPlan(others);
    }

    private void SyncPlan(IReadOnlyList<string> others)
    {
        TalkPlanResult plan;
        using (_lock.EnterScope())
        {
            // Without the right to translate there are no sessions and every peer gets the
            // original audio.
            plan = _noRight
                ? new TalkPlanResult(Array.Empty<string>(), new Dictionary<string, string>(), others.ToArray(), Array.Empty<string>())
                : TalkPeer.Plan(_myLang, others.Select(id => new TalkListener(id,
                    _langs.GetValueOrDefault(id) ?? _members.GetValueOrDefault(id)?.Lang))
                  .ToList(), 4);
            // The key joins sessions, translations sorted by member and original listeners with
            // "|", so an unchanged plan gives an unchanged key.
            string key = string.Join(",", plan.Sessions) + "|" +
                string.Join(",", plan.Translated.OrderBy(x => x.Key, StringComparer.Ordinal).Select(x => x.Key + "=" + x.Value)) + "|" +
                string.Join(",", plan.Original);
            if (key == _planKey) return;                       // дёргать перевод на каждый heartbeat незачем
            _planKey = key;
        }
        _media.Plan(plan);
    }

    /// <summary>The translation plan for the peers present now.</summary>
    public TalkPlanResult CurrentPlan()
    {
        // Computes the same plan as SyncPlan but neither dedupes nor pushes it.
        List<string> others = Others();
        lock (_lock)
            return _noRight
            ? new TalkPlanResult(Array.Empty<string>(), new Dictionary<string, string>(), others.ToArray(), Array.Empty<string>())
            : TalkPeer.Plan(_myLang, others.Select(id => new TalkListener(id,
                _langs.GetValueOrDefault(id) ?? _members.GetValueOrDefault(id)?.Lang)).ToList(), 4);
    }

    private void OnSignalOut(TalkSignal s)
    {
        // Outgoing signals are relayed through the link without waiting for a reply; sdp is
        // included only when non-empty.
        System.Text.Json.Nodes.JsonObject body = new()
        {
            ["mediaEpoch"] = s.MediaEpoch,
            ["to"] = s.Peer,
            ["signal"] = s.Signal,
        };
        if (s.Sdp is { Length: > 0 }) body["sdp"] = s.Sdp;
        // Cloned because a JsonNode can be attached to only one parent.
        if (s.Candidate != null) body["candidate"] = s.Candidate.DeepClone();
        _link.Fire("signal", TalkId, body);
    }

    // ----- media -----------------------------------------------------------

    private async Task StartMediaAsync()
    {
        // With media already on, this only resyncs peers and plan.
        if (_mediaOn) { SyncMesh(); return; }
        _mediaOn = true;
        int gen = Interlocked.Increment(ref _mediaGen);
        // Each start gets a fresh session id, and the keys are reset so the first sync pushes
        // everything.
        _session = NewSession();
        using (_lock.EnterScope()) { _peersEpoch = -1; _peersKey = ""; _planKey = ""; }
        IntercomPolicy? policy = _policy();
        // "m1" stands in when my member id is still unknown.
        bool ok = await _media.StartAsync(_me ?? "m1", _myLang, _handsfree, _session,
            policy?.Denoise, policy?.AutoVolume).ConfigureAwait(false);
        if (gen != Volatile.Read(ref _mediaGen)) return;   // уже не та сессия (остановлена во время запуска)
        if (!ok)
        {
            // A failed start clears the flag so a later start can retry, and shows the generic
            // error.
            _mediaOn = false;
            using (_lock.EnterScope()) _error = "CtrTkErrGeneric";
            Publish();
            return;
        }
        // The new media worker learns the current floor before peers and plan are pushed.
        _media.Floor(_floor, false);
        SyncMesh();
        Recompute();
    }

    private void StopMedia()
    {
        if (!_mediaOn) return;
        _mediaOn = false;
        // инкремент до Stop: запуск в полёте увидит, что сессия уже не его
        Interlocked.Increment(ref _mediaGen);
        _media.Stop();
        // The mic shows idle once media is off, and the keys are reset so a restart pushes again.
        using (_lock.EnterScope()) { _mic = TalkMicState.Idle; _peersEpoch = -1; _peersKey = ""; _planKey = ""; }
    }

    /// <summary>Медиа-воркер перезапустился — если медиа было включено, стартуем заново
    /// с новой сессией.</summary>
    private void OnRestart()
    {
        if (!_mediaOn) return;
        // The flag is cleared first so StartMediaAsync does not take its already-on path.
        _mediaOn = false;
        _ = StartMediaAsync();
    }

    /// <summary>
    /// async void: every failure is caught here and answered, so the media request always gets a
    /// reply.
    /// </summary>
    private async void OnTokenRequested(int req, string target)
    {
        try
        {
            TalkToken tok = await _api.TalkTokenAsync(_place.OwnerId, _place.LocationId, TalkId, target, _place.UiLang).ConfigureAwait(false);
            // Only a positive epoch replaces the one used for usage accounting.
            if (tok.Epoch > 0) _tokenEpoch = tok.Epoch;
            _media.AnswerToken(req, tok.Body, false);
        }
        catch (PhoneApiException e)
        {
            _log($"рация: токен {target} — {e.Status} {e.Code}");
            string? reason = e.Body is JsonElement b ? IntercomDevice.Str(b, "reason") : null;
            // Balance and cap refusals are shown as errors.
            if (reason is "no_balance" or "cap_reached")
                using (_lock.EnterScope()) _error = TalkKeys.ErrorKey(reason);
            // A 403 with no reason or with role, person or intercom_off marks the phone as lacking
            // the right, answers with the flag true and replans to original audio only.
            if (e.Status == 403 && reason is null or "role" or "person" or "intercom_off")
            {
                using (_lock.EnterScope()) _noRight = true;
                _media.AnswerToken(req, null, true);
                SyncPlan(Others());
            }
            else _media.AnswerToken(req, null, e.Status is 403 or 409);
            Recompute();
        }
        catch (Exception ex) when (ex is not OutOfMemoryException)
        {
            _log($"рация: токен — {ex.Message}");
            // Non-API failures answer with the flag false.
            _media.AnswerToken(req, null, false);
        }
    }

    private async void OnUsage(IcomUsage u)
    {
        // учёт — в эпоху последнего выданного токена, иначе в эпоху канала
        try { await _api.TalkUsageAsync(_place.OwnerId, _place.LocationId, TalkId, _tokenEpoch > 0 ? _tokenEpoch : Math.Max(1, _channel.Epoch), u).ConfigureAwait(false); }
        catch (PhoneApiException e) { _log($"рация: учёт — {e.Status} {e.Code}"); }
    }

    // ----- feed / state ----------------------------------------------------

    private void OnText(TalkText t)
    {
        using (_lock.EnterScope()) _feed.Add(t.Who, t.Translated, t.Seg, t.Text, t.Lang);
        Recompute();
    }

    private void OnPhase(string lang, string phase, string? fail)
    {
        // какие языковые потоки ещё подключаются
        using (_lock.EnterScope())
        {
            // Token, connecting and reconnectWait count as still connecting; any other phase
            // removes the language.
            if (phase is "token" or "connecting" or "reconnectWait") _phases.Add(lang); else _phases.Remove(lang);
            if (fail is "no_balance" or "cap_reached") _error = TalkKeys.ErrorKey(fail);
        }
        Recompute();
    }

    private void OnMic(string state)
    {
        // The raw state string is mapped by TalkPeer.MicOf.
        using (_lock.EnterScope()) _mic = TalkPeer.MicOf(state);
        Recompute();
    }

    private void OnSpeaking(bool on)
    {
        using (_lock.EnterScope()) _speaking = on;
        // In hands-free mode speaking drives the floor, so this may take or release it.
        FloorTick();
    }

    private void EndLocal(string reason)
    {
        using (_lock.EnterScope())
        {
            // Only the first reason is kept; later calls return without touching anything.
            if (_ended != null) return;
            _ended = reason;
            _joined = false;
            _held = false;
            // The timer is disposed under the lock so no tick starts after the session ended.
            _tick?.Dispose();
            _tick = null;
        }
        StopMedia();
        Recompute();
    }

    private TalkView Snapshot()
    {
        lock (_lock)
        {
            // Members are listed by member number; presence ranks online over declined over
            // offline, and the name falls back from label to extension to id.
            List<TalkMemberView> members = _members.Values.OrderBy(m => TalkPeer.MemberNo(m.Id)).Select(m =>
            {
                TalkPresence st = _present.Contains(m.Id) ? TalkPresence.OnLine
                    : _declined.Contains(m.Id) ? TalkPresence.Declined : TalkPresence.OffLine;
                return new TalkMemberView(m.Id, (m.Label is { Length: > 0 } l ? l : m.Ext) ?? m.Id, m.Ext,
                    _langs.GetValueOrDefault(m.Id) ?? m.Lang, st, m.Id == _me, _floor == m.Id);
            }).ToList();
            List<TalkMemberView> online = members.Where(x => !x.Me && x.State == TalkPresence.OnLine).ToList();
            // все, кто на связи, говорят на моём языке
            string? my = _myLang;
            // True only when at least one other member is online and every online member's
            // language has the same TalkPeer.LangBase as mine.
            bool sameLang = online.Count > 0 && my is { Length: > 0 }
                && online.All(x => x.Lang is { Length: > 0 } xl && TalkPeer.LangBase(xl) == TalkPeer.LangBase(my));
            // The floor holder's name is shown only when it is someone else.
            var oneLineFloor = members.FirstOrDefault(x => x.Id == _floor && !x.Me)?.Name;
            // The view shows connecting while joining or while any stream connects, unless ended;
            // the mic reads idle while media is off, and alone means joined with nobody else
            // online.
            return new TalkView(TalkId, _channel.Group, _channel.GroupName, _me, _channel.Creator,
                _joined, (_joining || _phases.Count > 0) && _ended == null, members, _floor, oneLineFloor, _handsfree,
                _mediaOn ? _mic : TalkMicState.Idle, _ptt, _myLang, _noRight, sameLang, _joined && online.Count == 0, _ended, _error, _feed.Lines.ToArray());
        }
    }

    private void Recompute() => Publish();

    private void Publish()
    {
        TalkView v;
        // Comparison and assignment happen under the lock; Changed is raised outside it.
        using (_lock.EnterScope()) { v = Snapshot(); if (Same(v, View)) return; View = v; }
        Changed?.Invoke(v);
    }

    private static bool Same(TalkView a, TalkView b) =>
        // record equality compares the lists by reference — compare them by content
        (a with { Members = b.Members, Feed = b.Feed }) == b
        && a.Members.SequenceEqual(b.Members) && a.Feed.SequenceEqual(b.Feed);

    /// <summary>"tk" + the last 7 digits of the time in ms + 5 random hex chars.</summary>
    private static string NewSession()
    {
        // A 13-digit millisecond value keeps its last 7 digits, giving a 14-character id: "tk", 7
        // digits, 5 hex characters.
        string t = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(System.Globalization.CultureInfo.InvariantCulture);
        t = t[^Math.Min(t.Length, 7)..];
        return "tk" + t + Guid.NewGuid().ToString("N")[..5];
    }

    public void Dispose()
    {
        // Only the first call acts.
        if (_disposed) return;
        bool wasJoined;
        using (_lock.EnterScope())
        {
            _disposed = true;
            // Leave is sent only for a session still live, not one already ended or left.
            wasJoined = _joined && _ended == null && !_left;
        }
        if (wasJoined) _link.Fire("leave", TalkId);
        // Ends locally before unsubscribing, so the final state is still published.
        EndLocal("left");
        _link.Event -= OnEvent;
        _link.Ready -= OnReady;
        _media.TokenRequested -= OnTokenRequested;
        _media.SignalOut -= OnSignalOut;
        _media.Text -= OnText;
        _media.Phase -= OnPhase;
        _media.Mic -= OnMic;
        _media.Speaking -= OnSpeaking;
        _media.Usage -= OnUsage;
        _media.Restart -= OnRestart;
    }
}
