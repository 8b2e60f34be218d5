/*
 * Runs a phone's calls and SIP lines: it registers the main line from the connector's account,
 * keeps one agent per other place as a side line, mirrors cloud calls and records a passport with
 * a stats meter for each SIP call. Every agent event is posted through the dispatch delegate and
 * routed to the main or the side handlers, which update immutable call views in a dictionary and
 * raise Changed. Ended calls move to a capped Recent list, and their passports go to the report
 * outbox. Link state from the exchange rewrites the SIP account (TLS pins, local ICE, a direct WSS
 * fallback) before each registration, and local ICE is refreshed on a timer. The constructor only
 * wires listeners and the link; Start or Register must run before the main line registers, and
 * Dispose stops the agents, the side lines and the link.
 */
using System.Collections.Concurrent;
using System.Text.Json.Nodes;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Check;
using VelreVan.DeskPhones;
using VelreVan.Device;
using VelreVan.Diag;
using VelreVan.Handoff;
using VelreVan.SelfServe;
using Garvora.Voip;
using Garvora.Voip.Cloud;

namespace VelreVan.Calls;

public sealed partial class PhoneEngine : IDisposable, ICallAudioFocus
{
    /// <summary>
    /// Values stored in a call view's MediaIssue by OnStats. When the meter reports both
    /// conditions, no inbound RTP wins over a silent microphone.
    /// </summary>
    public const string IssueNoRtpIn = "no_rtp_in";
    public const string IssueMicSilent = "mic_silent";
    public const int ReconnectToneMs = 180;
    /// <summary>
    /// Cap on remembered push hints. RememberPushLine evicts the oldest exchange call id first, so
    /// storing a 17th distinct id removes the first one.
    /// </summary>
    private const int PushLinesMax = 16;
    /// <summary>
    /// Ended calls are inserted at the front of Recent, and every entry past the 50th is cut.
    /// </summary>
    public const int RecentLimit = 50;
    /// <summary>
    /// Capability names that Pa must advertise before CanDeflect or CanDeflectAny allow a ringing
    /// call to be redirected.
    /// </summary>
    public const string PaDeflectFeature = "pa-deflect-v1";
    public const string PaDeflectAnyFeature = "pa-deflect-any-v1";

    // ---------- паспорт звонка ----------

    private readonly PhoneCallOptions _opt;
    /// <summary>
    /// Tracking record for each call id, holding the passport and its stats meter. Track creates it
    /// when a call is dialed or arrives, and ForgetCalls clears all of them.
    /// </summary>
    private readonly Dictionary<string, CallRec> _recs = new(StringComparer.Ordinal);
    private CancellationTokenSource? _statsCts;
    /// <summary>
    /// Connected tracked calls with their monotonic connect time. UpdateLive rebuilds it, and the
    /// stats loop reads it off the dispatcher, so the array is replaced whole and never changed in
    /// place.
    /// </summary>
    private (string Line, long Since)[] _live = [];
    /// <summary>
    /// Last media path reported by any call, with wall-clock ms. It is persisted through SaveMedia
    /// and restored in the constructor.
    /// </summary>
    private (MediaPath Path, long At)? _lastMedia;

    /// <summary>
    /// Main line agent. It is not readonly because SwapMain replaces it with a side line's agent
    /// when the view place moves to that line.
    /// </summary>
    private SipUserAgent _ua;
    private readonly PhoneDeviceConnector _connector;
    private readonly string _userAgent;
    /// <summary>
    /// Posts work onto the engine's owning context; call and line state is touched inside it.
    /// Without one, actions run inline.
    /// </summary>
    private readonly Action<Action> _dispatch;
    private readonly Action<string> _log;
    private readonly Func<DateTimeOffset> _now;
    private bool _forceTurnsOnly;
    private readonly PhoneSignalingOptions _signaling;
    /// <summary>
    /// The network and the stored route are pushed into the main agent only on the first Register
    /// that has an account.
    /// </summary>
    private bool _routeLoaded;
    /// <summary>
    /// Set while there is no usable account. SyncLines then raises no side lines, and link or ICE
    /// updates stop calling Register.
    /// </summary>
    private bool _lineDropped;
    /// <summary>
    /// True after the main line has left Registered. The next Registered event announces the line
    /// to Pa again.
    /// </summary>
    private bool _paLost;
    private bool _paHelloOnReg;
    /// <summary>
    /// Switch journal, decoded from storage on the first read of SignalingSwitches and replaced on
    /// each append.
    /// </summary>
    private IReadOnlyList<TransportSwitchEvent>? _switches;
    private readonly Func<PhoneDeviceAccount, SipUserAgent>? _lineFactory;
    private string? _mainKey;
    private PhoneDeviceAccount? _mainAccount;
    private SipUaAccount? _mainVoip;
    /// <summary>
    /// True while the newest main account is held back because applying it would drop active main
    /// calls (see BreaksCalls).
    /// </summary>
    private bool _mainDeferred;
    private bool _disposed;
    private PaLinkState? _link;
    private PaPhoneSession? _phoneSession;
    private IReadOnlyList<IceServer>? _localIce;
    private Timer? _iceTimer;
    /// <summary>
    /// Prevents overlapping ice.get requests; it is cleared in the request's callback.
    /// </summary>
    private bool _iceInFlight;
    /// <summary>
    /// Cloud and location key last bound to the link. A different key discards the local ICE
    /// learned for the previous one.
    /// </summary>
    private string? _linkAccountKey;
    /// <summary>
    /// Suppresses LinkChanged while ApplyLink changes the link state itself, so Register does not
    /// re-enter itself.
    /// </summary>
    private bool _applyingLink;
    private readonly LinkTopics _linkTopics;

    /// <summary>
    /// Push hints keyed by exchange call id, with insertion order kept in the queue below for
    /// eviction.
    /// </summary>
    private readonly Dictionary<string, PushLine> _pushLines = new(StringComparer.Ordinal);
    private readonly Queue<string> _pushLineOrder = new();
    /// <summary>
    /// End reasons from cloud ghosts, keyed by prefixed id. SyncCloud uses each one when that call
    /// leaves the snapshot, and clears the whole map once it passes 64 entries.
    /// </summary>
    private readonly Dictionary<string, string> _cloudGone = new(StringComparer.Ordinal);
    /// <summary>
    /// Live calls by id, both SIP and cloud. Views are records, replaced through Patch or
    /// with-expressions and never changed in place.
    /// </summary>
    private readonly Dictionary<string, PhoneCallView> _calls = new(StringComparer.Ordinal);
    private readonly List<PhoneCallView> _recent = new();
    /// <summary>
    /// Side lines keyed by place key. The map below assigns calls to them; a call missing from it
    /// belongs to the main agent.
    /// </summary>
    private readonly Dictionary<string, SideLine> _side = new(StringComparer.Ordinal);
    private readonly Dictionary<string, SideLine> _callSide = new(StringComparer.Ordinal);
    /// <summary>
    /// Lines already removed from _side but not yet disposed. Route still hands their events to
    /// OnSideEvent during SideDisposeDelay.
    /// </summary>
    private readonly HashSet<SideLine> _dropping = new();
    /// <summary>
    /// Keyed by agent reference, whatever equality the agent type may define, so each agent
    /// instance maps to the account it registers.
    /// </summary>
    private readonly ConcurrentDictionary<SipUserAgent, PhoneDeviceAccount> _uaAccount =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Monitor mode chosen per call by RelabelMonitor. It overrides the mode parsed from the caller
    /// name in MonitorLabeled.
    /// </summary>
    private readonly Dictionary<string, PhoneSsMonitorMode> _monitorModes = new(StringComparer.Ordinal);

    /// <summary>
    /// How long DropSide keeps an unregistered side agent alive before it disposes it.
    /// </summary>
    internal static readonly TimeSpan SideDisposeDelay = TimeSpan.FromSeconds(3);

    public event Action? MediaReconnectBeep;
    public event Action<PhoneCallView>? Ghost;

    public (MediaPath Path, long At)? LastMediaPath => _lastMedia;

    /// <summary>
    /// Yields (0, 0) when no TURN journal is configured.
    /// </summary>
    public (int, int) TurnAtCall24h => _opt.TurnJournal?.Day(_now().ToUnixTimeMilliseconds()) ?? (0, 0);

    public WakeTraces WakeTraces => _opt.Traces;

    private long Mono() => _opt.Mono();

    private CallRec? Rec(string id) => _recs.GetValueOrDefault(id);

    /// <summary>
    /// Null for ids that were never tracked or were cleared by ForgetCalls. Otherwise it combines
    /// the meter's estimate and worst loss with the last stats sample.
    /// </summary>
    public CallQualityNow? QualityOf(string id)
    {
        var r = Rec(id);
        return r == null ? null : new CallQualityNow(
            r.Meter.Estimate(),
            r.Meter.WorstLossPct,
            r.LastStats?.MediaPath,
            r.LastStats?.Codec,
            LiveQualityFigures.Of(r.Meter.Last, r.LastStats));
    }

    /// <summary>
    /// A side line's call takes the connection id and path from that line; any other call uses the
    /// main account, falling back to the connector's account. The signaling path is stamped only
    /// while the line is registered, so a path from a lost registration is not recorded.
    /// </summary>
    private CallPassport NewPassport(string dir, SideLine? side = null)
    {
        if (side != null)
            return new CallPassport(dir, side.Account?.ConnectionId, _now().ToUnixTimeMilliseconds(), Mono())
            {
                Signaling = side.Path is { } p && side.State == SipUaRegistrationState.Registered
                    ? SignalingPaths.Wire(p)
                    : null,
            };

        return new CallPassport(dir, (_mainAccount ?? _connector.Account)?.ConnectionId,
            _now().ToUnixTimeMilliseconds(), Mono())
        {
            Signaling = SignalingPath is { } q && Line.Registered ? SignalingPaths.Wire(q) : null,
        };
    }

    private void TrackOutgoing(string id, string callRef, SideLine? side = null, string? target = null)
    {
        var p = NewPassport("out", side);
        p.CallRef = callRef;
        // Flags the passport when the dialed target passes the test-target check against "*43".
        p.Check = CallPassport.IsCallTestTarget(target, "*43");
        p.SipCallId = CallPassport.SipCallIdOf(id);
        // An outgoing call's invite moment is the moment its passport is created.
        p.InviteAt = p.StartAt;
        Track(id, p);
    }

    /// <summary>
    /// Creates an incoming passport that starts ringing at creation. If a wake trace exists for the
    /// exchange call id, it is linked, its unset invite and shown times are filled from this
    /// passport, and its attempt number is copied.
    /// </summary>
    private void TrackIncoming(PhoneCallView v, SideLine? side = null)
    {
        var p = NewPassport("in", side);
        p.CallId = v.PbxCallId;
        p.SipCallId = CallPassport.SipCallIdOf(v.Id);
        p.InviteAt = p.StartAt;
        p.RingAt = p.StartAt;
        if (_opt.Traces.Get(v.PbxCallId) is { } w)
        {
            w.InviteAt ??= p.StartAt;
            w.ShownAt ??= p.StartAt;
            p.Wake = w;
            p.Attempt = w.Att;
        }

        Track(v.Id, p);
    }

    /// <summary>
    /// An outgoing call is identified by its generated call ref and an incoming one by the
    /// exchange's call id. Unknown or inactive calls yield null.
    /// </summary>
    public string? PaCallRef(string id)
    {
        if (!_calls.TryGetValue(id, out var v) || !v.IsActive) return null;
        return v.Outgoing ? Rec(id)?.Passport.CallRef : v.PbxCallId;
    }

    /// <summary>
    /// The SIP Call-ID of a call that still rings: the agent's call id is its Call-ID. Cloud calls have
    /// none, and an answered call is no longer early.
    /// </summary>
    public string? EarlySipCallIdOf(string callId) =>
        !IsCloud(callId) && _calls.TryGetValue(callId, out var v) && v.IsRinging ? callId : null;

    /// <summary>
    /// Prefers the talking call whose exchange id matches. Without a match it answers only when
    /// exactly one call is talking, so two talking calls and an unmatched id give null.
    /// </summary>
    public string? PaCallRefFor(string? serverCallId)
    {
        var talking = _calls.Values.Where(c => c.IsTalking).ToList();
        if (serverCallId is not null && talking.Find(c => c.PbxCallId == serverCallId) is { } byId)
            return PaCallRef(byId.Id);
        return talking.Count == 1 ? PaCallRef(talking[0].Id) : null;
    }

    /// <summary>
    /// Each call gets a new meter, attached to the passport. Tracking the same id again replaces
    /// its earlier record.
    /// </summary>
    private void Track(string id, CallPassport p)
    {
        var meter = new CallStatsMeter(3000);
        p.Meter = meter;
        _recs[id] = new CallRec(meter, p);
    }

    /// <summary>
    /// Handles a trace that turns up after its call was tracked. It links the trace to the first
    /// record with the same exchange call id that has no trace yet, back-filling the trace's times,
    /// and stops after that one record.
    /// </summary>
    public void AttachWake(string pbxCallId)
    {
        if (_opt.Traces.Get(pbxCallId) is not { } w) return;
        foreach (var r in _recs.Values)
        {
            if (r.Passport.Wake != null || r.Passport.CallId != pbxCallId) continue;
            w.InviteAt ??= r.Passport.InviteAt;
            w.ShownAt ??= r.Passport.RingAt ?? r.Passport.InviteAt;
            r.Passport.Wake = w;
            r.Passport.Attempt ??= w.Att;
            return;
        }
    }

    /// <summary>
    /// Stores line hints from a push and copies them into matching active calls that lack any of
    /// them. Existing values always win, because each field is merged with ??.
    /// </summary>
    public void RememberPushLine(string pbxCallId, string? line, string? number = null, string? id = null,
        string? freePhone = null)
    {
        var l = CallLine.Clean(line);
        var n = CallLine.ParseNumber(number);
        var i = CallLine.ParseId(id);
        var fp = FreePhoneClaim.Parse(freePhone);
        // When nothing in the push parses, nothing is stored.
        if (l is null && n is null && i is null && fp is null) return;
        // Only a new id joins the order queue, so refreshing an existing id does not make it
        // younger for eviction.
        if (!_pushLines.ContainsKey(pbxCallId)) _pushLineOrder.Enqueue(pbxCallId);
        _pushLines[pbxCallId] = new PushLine(l, n, i, fp);
        while (_pushLineOrder.Count > PushLinesMax) _pushLines.Remove(_pushLineOrder.Dequeue());
        // Materialised with ToList because Patch writes into _calls while the loop runs.
        foreach (var v in _calls.Values.Where(c => c.PbxCallId == pbxCallId && c.IsActive
                     && (c.Line == null || c.LineNumber == null || c.LineId == null || c.FreePhone == null)).ToList())
            Patch(v.Id, x =>
            {
                var y = x with { LineNumber = x.LineNumber ?? n, LineId = x.LineId ?? i, FreePhone = x.FreePhone ?? fp };
                // The label is applied only to a call without one. The name is then stripped of
                // the label tag and dropped if what remains equals the number.
                return x.Line is not null || l is not { } lbl ? y : y with
                {
                    Line = lbl,
                    Name = CallLine.StripTag(x.Name, lbl) is { } rest && rest != x.Number ? rest : null,
                };
            });
    }

    private PushLine? PushLineOf(string? pbxCallId) =>
        pbxCallId is not null && _pushLines.TryGetValue(pbxCallId, out var p) ? p : null;

    /// <summary>
    /// Builds a finished incoming passport from a wake trace alone, starting at the push's wall and
    /// monotonic times, and offers it right away.
    /// </summary>
    public void OfferAttempt(WakeTrace w)
    {
        var p = new CallPassport("in", w.ConnectionId, w.PushWallMs, w.PushAt)
        {
            CallId = w.CallId,
            Attempt = w.Att,
            Wake = w,
        };
        p.Finish(_now().ToUnixTimeMilliseconds(), Mono());
        Offer(p);
    }

    private void WakeStage(Action<WakeTrace> stage)
    {
        foreach (var w in _opt.Traces.Pending()) stage(w);
    }

    private void NoteAnswerTap(string id)
    {
        // ??= keeps the first answer tap when the user taps again.
        if (Rec(id) is { } r) r.AnswerTapAt ??= Mono();
    }

    private void NoteByUser(string id)
    {
        if (Rec(id) is { } r) r.ByUser = true;
    }

    private void NoteNetworkChange()
    {
        // Only passports without an end reason count a change.
        foreach (var r in _recs.Values.Where(r => r.Passport.EndReason == null))
            r.Passport.NetChanges++;
    }

    private void NoteSignalingDrop(SideLine? side)
    {
        foreach (var r in RecsOn(side).Where(r => r.Passport.EndReason == null))
            r.Passport.SigDrops++;
    }

    private void NoteSignalingSwitch()
    {
        foreach (var r in RecsOn(null).Where(r => r.Passport.EndReason == null))
            r.Passport.SigSwitches++;
    }

    /// Звонки на линии этого места (null — на основной).
    private IEnumerable<CallRec> RecsOn(SideLine? side) =>
        _recs.Where(kv => ReferenceEquals(_callSide.GetValueOrDefault(kv.Key), side)).Select(kv => kv.Value);

    /// <summary>
    /// Connected is applied once per record. The first one sets the connect time, starts the meter
    /// and computes tap-to-200: a tap at 1000 and connect at 1450 gives 450. Later Connected
    /// events, such as after hold, change nothing here.
    /// </summary>
    private void NoteCallState(string id, VoipCallState state)
    {
        if (Rec(id) is not { } r) return;
        var now = Mono();
        switch (state)
        {
            case VoipCallState.Ringing:
            case VoipCallState.EarlyMedia:
                r.Passport.RingAt ??= now;
                break;
            case VoipCallState.Connected:
                if (r.ConnectedAt == null)
                {
                    r.ConnectedAt = now;
                    r.Meter.Connected(now);
                    r.Passport.Connected = true;
                    r.Passport.NetStart = _opt.NetKind();
                    r.Passport.Aec = "sw";
                    r.Passport.Ns = "sw";
                    if (r.AnswerTapAt is { } tap) r.Passport.AnswerTapTo200Ms = now - tap;
                    // The first connect of a call may start the stats loop.
                    UpdateLive();
                }

                break;
        }
    }

    // ---------- сигнал «звука нет» ----------

    private void OnMedia(SipUaEvent.Media e)
    {
        // Follows the ICE state of a tracked call. Checking marks the search start; disconnected
        // or failed after connect opens an outage and flags reconnecting once, which beeps once;
        // connected or completed closes the outage.
        var r = Rec(e.CallId);
        if (r == null || !_calls.TryGetValue(e.CallId, out var v)) return;
        var at = Mono();
        switch (e.State)
        {
            case "checking":
                r.IceCheckingAt ??= at;
                return;
            case "disconnected" or "failed":
                // ICE failures before the first connect are not counted as outages.
                if (r.ConnectedAt == null) return;
                r.Passport.DisconnectedSince ??= at;
                if (!v.MediaReconnecting)
                {
                    _log($"звонок {e.CallId}: путь звука пропал ({e.State}) — восстанавливаем связь");
                    Patch(e.CallId, c => c with { MediaReconnecting = true });
                    MediaReconnectBeep?.Invoke();
                }

                return;
            case "connected" or "completed":
                break;
            default:
                return;
        }

        // --- connected/completed ---
        r.Passport.IceConnectMs ??= r.IceCheckingAt is { } searching ? at - searching : null;
        if (r.IceRestartPending) // рестарт дошёл до connected — отскок удачный
        {
            r.IceRestartPending = false;
            r.Passport.IceRestartsOk++;
        }

        // Accumulates the outage: disconnected at 5000 and back at 6200 adds 1200 ms. Math.Max
        // keeps a backwards reading from subtracting time.
        if (r.Passport.DisconnectedSince is { } since)
            r.Passport.DisconnectedMs += Math.Max(0, at - since);
        r.Passport.DisconnectedSince = null;
        if (v.MediaReconnecting)
        {
            _log($"звонок {e.CallId}: путь звука восстановлен");
            Patch(e.CallId, c => c with { MediaReconnecting = false });
        }
    }

    private void OnMetric(SipUaEvent.Metric e)
    {
        // The record may be missing, so each case decides whether it still applies without a
        // passport.
        var p = Rec(e.CallId)?.Passport;
        switch (e.Value)
        {
            case CallMetric.Gather g:
                _log($"звонок {e.CallId}: сбор ICE {g.Report.Summary}");
                // Gather time and candidates come only from the first gather that is not an ICE
                // restart.
                if (p != null && !g.Report.IceRestart && p.GatherMs == null)
                {
                    p.GatherMs = g.Report.GatherMs;
                    p.Cand = g.Report.Candidates;
                }

                return;
            // Marks the restart pending. OnMedia counts it as successful at the next connected or
            // completed.
            case CallMetric.IceRestart:
                if (p == null) break;
                p.IceRestarts++;
                _recs[e.CallId].IceRestartPending = true;
                return;
            case CallMetric.TurnExpiredAtCall x:
                _log($"звонок {e.CallId}: креды TURN были протухшими "
                     + (x.Recovered ? "(свежие успели)" : "(без ретранслятора)"));
                _opt.TurnJournal?.Record(x.Recovered, _now().ToUnixTimeMilliseconds());
                return;
            // The media path is kept engine-wide, not per call, and is persisted so LastMediaPath
            // survives restarts.
            case CallMetric.MediaPathChanged m:
                if (m.Path is not { } path) break;
                _log(
                    $"звонок {e.CallId}: путь звука {MediaPaths.Wire(path)}{(m.TurnsOnly ? ", только TURNS" : "")}");
                _lastMedia = (path, _now().ToUnixTimeMilliseconds());
                _opt.SaveMedia(EncodeMedia(_lastMedia.Value));
                Changed?.Invoke();
                return;
            case CallMetric.MediaSwitch s:
                _log(
                    $"звонок {e.CallId}: переход звука {s.From ?? "—"} → {s.To} ({s.Reason}): {s.Result}");
                if (p != null) p.MediaSwitches++;
                // Media switches share the signaling journal under the media layer, with
                // generation and attempt fixed at 0.
                TransportSwitchEvent sw = new(
                    PolicyId: s.PolicyId ?? "", Layer: TransportReport.LayerMedia,
                    From: s.From, To: s.To, Reason: s.Reason,
                    NetworkGeneration: 0, Attempt: 0, Result: s.Result, RecoveryMs: s.RecoveryMs,
                    CallAffected: true, RelayClose: null, At: _now().ToUnixTimeMilliseconds());
                // SignalingSwitches loads the stored journal first if it has not been read yet, so
                // appending never loses the stored entries.
                _switches = TransportReport.Append(SignalingSwitches, sw, sw.At);
                _signaling.SaveSwitches(TransportReport.Encode(_switches));
                SignalingSwitched?.Invoke(sw); // тот же канал, что журнал пути сигнализации
                return;
        }
    }

    /// <summary>
    /// Feeds one sample to the meter. Either the local hold flag or a held state counts as held. It
    /// logs and patches only when the derived issue changes, so repeated samples with the same
    /// issue raise no Changed.
    /// </summary>
    internal void OnStats(string id, MediaStats s, long atMs)
    {
        var r = Rec(id);
        if (r == null || !_calls.TryGetValue(id, out var v)) return;
        var held = v.HeldLocal || v.State is VoipCallState.HeldLocal or VoipCallState.HeldRemote;
        r.Meter.Sample(atMs, s, v.Muted, held);
        r.LastStats = s;
        var issue = r.Meter.NoRtpIn ? IssueNoRtpIn : r.Meter.MicSilent ? IssueMicSilent : null;
        if (issue == v.MediaIssue) return;
        _log($"звонок {id}: сигнал о звуке {v.MediaIssue ?? "—"} → {issue ?? "—"}");
        Patch(id, c => c with { MediaIssue = issue });
    }

    /// <summary>
    /// Rebuilds the live snapshot from records that connected and still have a view. With none, it
    /// cancels the loop; otherwise it starts one only when polling is enabled and no loop is
    /// running.
    /// </summary>
    private void UpdateLive()
    {
        _live = _recs
            .Where(kv => kv.Value.ConnectedAt != null && _calls.ContainsKey(kv.Key))
            .Select(kv => (Line: kv.Key, Since: kv.Value.ConnectedAt!.Value))
            .ToArray();
        if (_live.Length == 0)
        {
            StopStats();
            return;
        }

        if (_opt.PollStats && _statsCts == null)
        {
            var cts = _statsCts = new CancellationTokenSource();
            _ = StatsLoopAsync(cts.Token);
        }
    }

    private void StopStats()
    {
        _statsCts?.Cancel();
        _statsCts = null;
    }

    /// <summary>
    /// Runs until its token is cancelled and posts each sample back through _dispatch, because
    /// OnStats touches dispatcher-owned state.
    /// </summary>
    private async Task StatsLoopAsync(CancellationToken ct)
    {
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // Темп — от самого свежего разговора.
                var serial = _live;
                // The wait is the smallest interval over the live calls, each derived from how
                // long that call has been connected. An empty snapshot waits 1 s.
                var now = Mono();
                await Task.Delay(TimeSpan.FromMilliseconds(serial.Length == 0
                    ? 1000L
                    : serial.Min(l => CallStatsMeter.PollIntervalMs(now - l.Since))), ct).ConfigureAwait(false);
                // Iterates a copy, because the dispatcher may swap _live while a stats request is
                // awaited.
                foreach (var (id, _) in _live.ToArray())
                {
                    var stats = await UaOf(id).StatsAsync(id).ConfigureAwait(false);
                    if (stats == null || ct.IsCancellationRequested) continue;
                    var mono = Mono();
                    _dispatch(() => OnStats(id, stats, mono));
                }
            }
        }
        catch (OperationCanceledException)
        {
        }
        catch (Exception e) // петля не должна молча помереть
        {
            _dispatch(() =>
            {
                _log($"статистика звонка: {e.GetType().Name}");
                // Clearing the token before UpdateLive lets it start a new loop if connected calls
                // remain.
                _statsCts = null;
                UpdateLive();
            });
        }
    }

    /// <summary>
    /// Watches for a connected call that the server no longer reports, using the ghost thresholds.
    /// </summary>
    private readonly CallGhost.ServerWatch _ghost = new(CallGhost.ServerQuietMs, CallGhost.ServerMinTalkMs);

    /// <summary>
    /// Feeds the watch the first talk candidate, its connected duration (0 without a record) and
    /// its inbound rate. On a positive verdict it overrides the end reason, raises Ghost and hangs
    /// up. It returns false when there is no candidate or no record.
    /// </summary>
    public bool CheckGhost(bool serverFresh, bool serverTalking)
    {
        var at = Mono();
        var v = _calls.Values.FirstOrDefault(IsTalkCandidate);
        var r = v == null ? null : Rec(v.Id);
        if (!_ghost.Observe(at, v?.Id, r?.ConnectedAt is { } c ? at - c : 0, serverFresh, serverTalking,
                r?.Meter.InboundKbps) || v is null || r is null)
            return false;
        _log("call.ghost server: АТС > 20 с не видит разговора, звука нет — кладу трубку "
             + $"(dir={(v.Outgoing ? "out" : "in")})");
        r.EndOverride = ("network", "signaling_lost");
        Ghost?.Invoke(v);
        UaOf(v.Id).Hangup(v.Id);
        return true;
    }

    public bool DropStaleRinging(string id, string reason)
    {
        // Only an incoming call that is still ringing can be dropped.
        if (!_calls.TryGetValue(id, out var v) || v.Outgoing || !v.IsRinging) return false;
        UaOf(id).DropRinging(id, reason);
        return true;
    }

    // ---------- прочее ----------

    private void Offer(CallPassport p)
    {
        // A passport without a remote key, or with neither a call id nor a call ref, is logged and
        // discarded. Without an outbox it is discarded silently, and only IO and access errors
        // from the outbox are caught.
        if (p.RemoteKey is not { } key)
        {
            _log($"паспорт звонка {p.LegId}: учётка неизвестна — не отправляем");
            return;
        }

        if (p.CallId == null && p.CallRef == null)
        {
            _log($"паспорт звонка {p.LegId} ({p.Dir}): нет callId/callRef (соединение без push) — не отправляем");
            return;
        }

        var outbox = _opt.Outbox;
        if (outbox == null) return;
        _log($"паспорт звонка {p.LegId} ({p.Dir}, {p.EndReason ?? p.Wake?.Outcome}) — в очередь");
        try
        {
            outbox.Offer(p, CallReportOutbox.BootOf(_now().ToUnixTimeMilliseconds(), Mono()));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            _log($"паспорт звонка не лёг в очередь: {e.Message}");
        }
    }

    /// <summary>Забыть чужое.</summary>
    private void ForgetCalls()
    {
        // After the records are gone, UpdateLive finds no live call and stops the stats loop.
        _recs.Clear();
        _opt.Traces.Clear();
        UpdateLive();
    }

    /// <summary>
    /// Format "path|ms", read back by DecodeMedia.
    /// </summary>
    private static string EncodeMedia((MediaPath Path, long At) m) =>
        $"{MediaPaths.Wire(m.Path)}|{m.At}";

    /// <summary>
    /// Accepts exactly two parts with numeric ms and a known path name: "direct|42" gives (Direct,
    /// 42), while "relay|42" or "direct" give null.
    /// </summary>
    private static (MediaPath Path, long At)? DecodeMedia(string? raw)
    {
        var p = raw?.Split('|');
        if (p is not { Length: 2 } || !long.TryParse(p[1], out var at)) return null;
        var path = p[0] switch
        {
            "direct" => MediaPath.Direct,
            "turn_udp" => MediaPath.TurnUdp,
            "turn_tcp" => MediaPath.TurnTcp,
            "turn_tls" => MediaPath.TurnTls,
            _ => (MediaPath?)null,
        };
        return path is { } mp ? (mp, at) : null;
    }

    // ==================== Cloud-линия ====================

    /// Префикс id звонка из облака.
    public const string CloudIdPrefix = "cloud:";
    /// <summary>
    /// Cloud line currently attached. Its calls appear in _calls under prefixed ids.
    /// </summary>
    private CloudLine? _cloud;
    public CloudLine? Cloud => _cloud;

    /// <summary>
    /// Null until the cloud line has a configuration.
    /// </summary>
    public CloudLineSnapshot? CloudSnapshot => _cloud?.Config is null ? null : _cloud.Snapshot;
    public static bool IsCloud(string id) => id.StartsWith(CloudIdPrefix, StringComparison.Ordinal);
    /// <summary>
    /// Expects an id that IsCloud has already accepted.
    /// </summary>
    private static string CloudCallIdOf(string id) => id[CloudIdPrefix.Length..];

    /// <summary>
    /// Attaching the same line again does nothing. A new line takes over the handler from the old
    /// one, and its first snapshot is synced through the dispatcher.
    /// </summary>
    public void AttachCloud(CloudLine line)
    {
        if (ReferenceEquals(_cloud, line)) return;
        if (_cloud != null) _cloud.Changed -= OnCloudChanged;
        _cloud = line;
        line.Changed += OnCloudChanged;
        _dispatch(() => SyncCloud(line.Snapshot));
    }

    private void OnCloudChanged(CloudLineSnapshot s) => _dispatch(() => SyncCloud(s));

    /// <summary>
    /// Mirrors one snapshot: incoming and active cloud calls become or update views, and prefixed
    /// views missing from the snapshot move to Recent with an end reason.
    /// </summary>
    internal void SyncCloud(CloudLineSnapshot s)
    {
        var changed = false;
        var live = new HashSet<string>(StringComparer.Ordinal);
        var badge = s.Badge;
        foreach (var c in s.Incoming.Concat(s.Active is { } a ? [a] : Array.Empty<CloudCallInfo>()))
        {
            var id = CloudIdPrefix + c.CallId;
            live.Add(id);
            // A call counts as this device's when the snapshot marks it so and it has not ended;
            // calls owned elsewhere always show as Incoming.
            var mine = c.Mine && c.Phase != CloudCallPhase.Ended;
            var state = !mine ? VoipCallState.Incoming
                : c.Phase == CloudCallPhase.Active ? VoipCallState.Connected
                : VoipCallState.Incoming;
            // Answering covers the answering phase and, for own calls, connecting.
            var answering = c.Phase == CloudCallPhase.Answering
                            || (mine && c.Phase == CloudCallPhase.Connecting);
            if (!_calls.TryGetValue(id, out var v))
            {
                v = new PhoneCallView(id, false, c.CallerExt ?? "", c.CallerName, state,
                    _now(), state == VoipCallState.Connected ? _now() : null,
                    Muted: mine && s.Muted, HeldLocal: false, Source: "cloud", Answering: answering,
                    PbxCallId: c.CallId, CloudOrigin: c.Origin, CloudPath: mine ? badge : CloudPathBadge.Hidden);
                _calls[id] = v;
                changed = true;
                // A new unanswered call claims audio and publishes Changed before IncomingCall, so
                // listeners already find it in Calls. The changed flag is reset so Changed is not
                // raised twice.
                if (state == VoipCallState.Incoming && !answering)
                {
                    ClaimCallAudio(id);
                    Changed?.Invoke();
                    changed = false;
                    IncomingCall?.Invoke(v);
                }
            }
            else
            {
                var next = v with
                {
                    State = state, Answering = answering,
                    ConnectedAt = v.ConnectedAt ?? (state == VoipCallState.Connected ? _now() : null),
                    Muted = mine ? s.Muted : v.Muted,
                    Name = c.CallerName ?? v.Name,
                    CloudOrigin = c.Origin ?? v.CloudOrigin,
                    CloudPath = mine ? badge : CloudPathBadge.Hidden,
                };
                // Record equality skips unchanged views, so a snapshot that changes nothing raises
                // no Changed.
                if (next != v)
                {
                    _calls[id] = next;
                    changed = true;
                }
            }
        }

        foreach (var g in s.Ghosts)
            _cloudGone[CloudIdPrefix + g.CallId] = g.EndReason ?? "ended";
        foreach (var k in _calls.Keys.Where(k => IsCloud(k) && !live.Contains(k)).ToList())
        {
            var v = _calls[k];
            _calls.Remove(k);
            // The ghost's reason wins; otherwise a talking call ends as staff_hangup and any other
            // as ended. answered_elsewhere is rendered as a CANCEL reason, the rest as "cloud: "
            // plus the reason.
            var reason = _cloudGone.Remove(k, out var g) ? g : v.IsTalking ? "staff_hangup" : "ended";
            var end = reason == "answered_elsewhere" ? "CANCEL answered elsewhere" : "cloud: " + reason;
            _recent.Insert(0, v with
            {
                State = VoipCallState.Ended, EndReason = end, Answering = false, CloudPath = CloudPathBadge.Hidden,
            });
            if (_recent.Count > RecentLimit) _recent.RemoveRange(RecentLimit, _recent.Count - RecentLimit);
            changed = true;
        }

        if (_cloudGone.Count > 64) _cloudGone.Clear();

        if (changed) Changed?.Invoke();
        // Raised on every snapshot, even when no view changed.
        CloudChanged?.Invoke();
    }

    public event Action? CloudChanged;

    /// <summary>Ответ/отклонение/заканчивание — для звонка облака идёт через модуль
    /// облака, PBX его не видит. Возвращает false для id не-облака.</summary>
    private bool CloudAct(string id, Action<CloudLine, string> act)
    {
        if (!IsCloud(id)) return false;
        // Without an attached cloud line the action is skipped, yet true is returned, so a cloud
        // id never falls through to the SIP path.
        if (_cloud is { } line) act(line, CloudCallIdOf(id));
        return true;
    }

    /// <summary>
    /// Marks the view as answering at once, then answers off the dispatcher. A failure is only
    /// logged, and Answering stays until a later snapshot resets it.
    /// </summary>
    private void CloudAnswer(CloudLine line, string callId)
    {
        var id = CloudIdPrefix + callId;
        Patch(id, x => x with { Answering = true });
        _ = Task.Run(async () =>
        {
            if (!await line.AnswerAsync(callId).ConfigureAwait(false))
                _log($"облачный звонок {callId}: ответить не удалось");
        });
    }

    // ==================== Линия и звонки ====================

    public PhoneLineState Line { get; private set; } =
        new(SipUaRegistrationState.Unregistered, null, null, false, false, false);

    /// <summary>
    /// Missing collaborators get defaults: inline dispatch, a no-op log and the UTC clock. The Pa
    /// lambda reads _ua at send time, so RPCs follow SwapMain. Listen runs last, after every field
    /// is set.
    /// </summary>
    public PhoneEngine(SipUserAgent ua, PhoneDeviceConnector connector, string userAgent,
        Action<Action>? dispatch = null, Action<string>? log = null, Func<DateTimeOffset>? now = null,
        PhoneSignalingOptions? signaling = null, PhoneCallOptions? calls = null, Func<IPaLoop>? paLoop = null,
        PhoneLinkOptions? link = null, Func<PhoneDeviceAccount, SipUserAgent>? lines = null)
    {
        _lineFactory = lines;
        _signaling = signaling ?? new PhoneSignalingOptions();
        _opt = calls ?? new PhoneCallOptions();
        _lastMedia = DecodeMedia(_opt.LoadMedia());
        _ua = ua;
        _connector = connector;
        _userAgent = userAgent;
        _dispatch = dispatch ?? (a => a());
        _log = log ?? (_ => { });
        _now = now ?? (() => DateTimeOffset.UtcNow);
        Pa = new PaRpcAdapter((body, done) => _ua.SendPhoneRpc(body, done), _log, paLoop);
        _linkTopics = new LinkTopics(this);
        InitLink(link);
        Listen(_ua);
    }

    public PaRpcAdapter Pa { get; }

    public SipUaEvent.Mwi? LastMwi { get; private set; }

    public event Action<SipUaEvent.Mwi>? MwiChanged;
    public event Action? Changed;
    public event Action<PhoneCallView>? IncomingCall;

    /// <summary>
    /// True while any call, SIP or cloud, is active.
    /// </summary>
    public bool CallAudioBusy => _calls.Values.Any(c => c.IsActive);

    public event Action<string>? CallAudioClaimed;

    /// <summary>
    /// Listener exceptions are logged and swallowed, so dialing and incoming-call handling
    /// continue.
    /// </summary>
    private void ClaimCallAudio(string id)
    {
        try
        {
            CallAudioClaimed?.Invoke(id);
        }
        catch (Exception e)
        {
            _log($"фокус звука: слушатель: {e.GetType().Name}");
        }
    }

    public event Action<string, int>? TransferProgress;

    public SignalingPath? SignalingPath { get; private set; }
    public TransportSwitchEvent? LastSignalingSwitch { get; private set; }
    public long? SignalingSinceMs { get; private set; }

    /// <summary>
    /// Decoded lazily; later appends replace the cached list.
    /// </summary>
    public IReadOnlyList<TransportSwitchEvent> SignalingSwitches =>
        _switches ??= TransportReport.Decode(_signaling.LoadSwitches());

    public string? SignalingPolicyId =>
        _connector.Account?.Transport.SignalingPolicy(_signaling.AccountCloud()).Id;

    public event Action<TransportSwitchEvent>? SignalingSwitched;
    public event Action<string>? CalllogMessage;
    public event Action? RegisteredOnNewConnection;
    public event Action<string>? PbxRingingMessage;
    public event Action<SipUaEvent.LineState>? LineStateChanged;

    public void WatchLines(IEnumerable<string> targets) => _ua.WatchLines(targets);

    public event Action<int, string>? CalllogRejected;

    public void SendCalllogRequest(string body, Action<int> done) =>
        _ua.SendMessage("calllog", "text/plain", body, done);

    /// <summary>
    /// True only while registered over a fallback signaling path.
    /// </summary>
    public bool SignalingViaRelay =>
        SignalingPath is { } p && SignalingPaths.IsFallback(p) && Line.Registered;

    public PhoneDeviceConnector Connector => _connector;

    /// <summary>
    /// Ringing calls come first, then the rest from oldest to newest.
    /// </summary>
    public IReadOnlyList<PhoneCallView> Calls =>
        _calls.Values.OrderByDescending(c => c.IsRinging).ThenBy(c => c.StartedAt).ToList();

    public IReadOnlyList<PhoneCallView> Recent => _recent;

    public bool ForceTurnsOnly
    {
        get => _forceTurnsOnly;
        // Re-registers only on an actual change of the flag.
        set
        {
            if (_forceTurnsOnly == value) return;
            _forceTurnsOnly = value;
            Register();
        }
    }

    public void Start() => Register();

    /// <summary>
    /// Applies the connector's current account to the main line: it tears down without an account,
    /// swaps in an existing side line for the account, and registers the link-adjusted account
    /// unless that would drop main calls. Side lines are synced at the end either way.
    /// </summary>
    public void Register()
    {
        var account = _connector.Account;
        // Without a usable account the main agent unregisters, Pa and the link are reset, and
        // SyncLines drops every side line except local ones, because _lineDropped is set.
        if (account == null || _connector.Revoked)
        {
            _lineDropped = true;
            _mainKey = null;
            _mainVoip = null;
            _mainDeferred = false;
            _uaAccount.TryRemove(_ua, out _);
            _ua.Unregister();
            SetLine(new PhoneLineState(SipUaRegistrationState.Unregistered, null, null, false, false,
                _connector.Revoked));
            _paLost = false;
            LastMwi = null;
            Pa.OnLineGone();
            LinkDropped();
            SyncLines();
            return;
        }

        if (!_routeLoaded)
        {
            _routeLoaded = true;
            var net = _signaling.Network();
            _ua.SetNetwork(net.Key, net.Available);
            if (_signaling.LoadRoute() is { } route) _ua.SetRouteMemory(route);
        }

        var key = PhoneDeviceConnector.LineKey(account);
        // When the account is already raised as a live side line, that line becomes main rather
        // than a second agent registering the same account.
        if (_mainKey != key && _side.TryGetValue(key, out var side) && !side.Dropped) SwapMain(side, account);
        _lineDropped = false;
        WakeStage(t => t.FgsAt ??= Mono());
        var voip = ApplyLink(account, account.ToVoip(_userAgent, _forceTurnsOnly, _signaling.AccountCloud()));
        // A change that breaks calls while a main call is active is held back: for example, a new
        // port during a call keeps the old registration until a later Register runs with no main
        // call.
        if (_mainKey == key && BreaksCalls(_mainVoip, voip) && MainHasCalls)
        {
            if (!_mainDeferred) _log("перерегистрация линии места просмотра отложена до конца разговора");
            _mainDeferred = true;
        }
        else
        {
            _mainDeferred = false;
            _mainVoip = voip;
            _ua.Register(voip);
        }

        _mainKey = key;
        _mainAccount = account;
        _uaAccount[_ua] = account;
        SyncLines();
    }

    /// <summary>
    /// Register then runs on the dispatcher and applies whatever account the connector holds after
    /// disconnecting.
    /// </summary>
    public async Task DisconnectAsync(CancellationToken ct = default)
    {
        await _connector.DisconnectAsync(ct).ConfigureAwait(false);
        _link?.Forget();
        _dispatch(Register);
    }

    /// <summary>
    /// A change to the main account leads to a full Register, which also syncs side lines.
    /// Otherwise side lines are synced only when a line factory exists and their maintenance
    /// reported a change.
    /// </summary>
    public async Task MaintainAsync(CancellationToken ct = default)
    {
        var changed = await _connector.VerifyAsync(ct).ConfigureAwait(false);
        changed |= await _connector.RefreshTransportIfDueAsync(false, ct).ConfigureAwait(false);
        var others = _lineFactory != null && await _connector.MaintainOthersAsync(true, ct).ConfigureAwait(false);
        if (changed) _dispatch(Register);
        else if (others) _dispatch(SyncLines);
    }

    /// <summary>
    /// Refreshes every agent, waits 300 ms, then polls every 200 ms until the main line leaves
    /// Unregistered or Registering or the wait elapses. It returns Line as it stands, which may
    /// still be registering. Cancellation throws.
    /// </summary>
    public async Task<PhoneLineState> ReregisterAsync(TimeSpan wait, CancellationToken ct = default)
    {
        if (_connector.Account == null) return Line;
        _ua.RefreshRegistration();
        foreach (var l in _side.Values) l.Ua.RefreshRegistration();
        var until = DateTimeOffset.UtcNow + wait;
        await Task.Delay(300, ct);
        while (DateTimeOffset.UtcNow < until
               && Line.State is SipUaRegistrationState.Unregistered or SipUaRegistrationState.Registering)
            await Task.Delay(200, ct);
        return Line;
    }

    /// <summary>
    /// Counts the change on open passports. Address-only changes skip the cloud line and the link.
    /// Without a network the main agent is told so and the link is not notified.
    /// </summary>
    public void NetworkChanged(string? detail = null, bool addressOnly = false)
    {
        var net = _signaling.Network();
        NoteNetworkChange();
        if (!addressOnly) _cloud?.NetworkChanged(_opt.NetKind());
        SideNetworkChanged(detail, net, addressOnly);
        if (!net.Available)
        {
            _ua.SetNetwork(null, false);
            return;
        }

        _ua.NetworkChanged(detail, net.Key, addressOnly);
        if (!addressOnly) LinkNetworkChanged(detail);
    }

    /// <summary>
    /// Re-registers on a fresh connection the line whose connection id the push named: a matching
    /// live side line, or else the main line.
    /// </summary>
    public void WakeRegister(string? connectionId = null)
    {
        if (_connector.Account == null || _connector.Revoked) return;
        WakeStage(t => t.FgsAt ??= Mono());
        if (!string.IsNullOrEmpty(connectionId) && connectionId != _connector.Account.ConnectionId
            && _side.Values.FirstOrDefault(l => !l.Dropped && l.Account?.ConnectionId == connectionId) is { } side)
        {
            side.Ua.RegisterOnFreshConnection();
            return;
        }

        _ua.RegisterOnFreshConnection();
    }

    public string? Dial(string raw, string? displayName = null, string? source = null,
        IReadOnlyList<(string, string)>? headers = null, string? place = null)
    {
        // Returns the new call id, or null when the target does not parse, no line can carry it,
        // or the place is unknown or dropped.
        var target = CallRequestParser.DialTarget(raw);
        // With no company place, only a call placed on one of the own lines goes out.
        if (target == null || (_connector.Account == null && (place == null || !_localLines.ContainsKey(place)))) return null;
        SideLine? side = null;
        // A null place, or the main key, uses the main agent.
        if (place != null && place != _mainKey && (!_side.TryGetValue(place, out side) || side.Dropped))
            return null;
        var callRef = CallPassport.NewCallRef();
        // The call-ref header is appended after any caller headers, and the same ref is stored in
        // the passport.
        var id = (side?.Ua ?? _ua).Call(target, false,
            [.. headers ?? Array.Empty<(string, string)>(), ("X-Garvora-Call-Ref", callRef)]);
        _calls[id] = new PhoneCallView(id, true, target, displayName, VoipCallState.Calling, _now(), null,
            Source: source, Place: side?.Account?.LocationName);
        if (side != null) _callSide[id] = side;
        TrackOutgoing(id, callRef, side, target);
        ClaimCallAudio(id);
        Changed?.Invoke();
        return id;
    }

    public void Answer(string id, AutoAnswerDecision? auto = null)
    {
        // Cloud and peer calls are handled elsewhere. For SIP, the tap time is noted and a ringing
        // view shows Answering before the agent answers.
        if (CloudAct(id, CloudAnswer) || PeerAct(id, (p, c) => p.Answer(c))) return;
        NoteAnswerTap(id);
        if (_calls.TryGetValue(id, out var v) && v.IsRinging) Patch(id, x => x with { Answering = true });
        UaOf(id).Answer(id, false, AnswerHeaders(auto));
    }

    /// <summary>
    /// An answer header is added only when the decision carries one.
    /// </summary>
    public static IReadOnlyList<(string, string)>? AnswerHeaders(AutoAnswerDecision? auto) =>
        auto?.AnswerHeader is { } header ? [("X-Garvora-Answer", header)] : null;

    public void Reject(string id, bool busy = false)
    {
        // A SIP reject is marked as user-initiated in the passport.
        if (CloudAct(id, (l, c) => l.Decline(c)) || PeerAct(id, (p, c) => p.Decline(c))) return;
        NoteByUser(id);
        UaOf(id).Reject(id, busy);
    }

    /// <summary>
    /// Declines the ringing call on every device of the line, whether the push asked for it or the user did:
    /// 603 Decline is SIP's global refusal, so the exchange stops ringing the other devices too.
    /// </summary>
    public void DeclineAll(string id, bool fromPush) => Reject(id, false);

    public void Hangup(string id)
    {
        // A ringing cloud call is declined; otherwise the line's current cloud call is hung up,
        // since that hangup takes no id.
        if (CloudAct(id, (l, c) =>
            {
                if (_calls.TryGetValue(id, out var v) && v.IsRinging) l.Decline(c);
                else l.Hangup();
            }) || PeerAct(id, (p, c) => p.Hangup(c)))
            return;
        NoteByUser(id);
        UaOf(id).Hangup(id);
    }

    public void Hold(string id, bool on)
    {
        if (IsCloud(id) || PeerAct(id, (p, c) => p.Hold(c, on))) return;
        // Holds are counted only on the change from not held to held.
        if (on && _calls.TryGetValue(id, out var v) && !v.HeldLocal && Rec(id) is { } r) r.Passport.Holds++;
        UaOf(id).Hold(id, on);
        Patch(id, c => c with { HeldLocal = on });
    }

    /// <summary>
    /// Null unless the call rings. The policy is also told whether another established (active, not
    /// ringing) call exists.
    /// </summary>
    public AutoAnswerDecision? AutoAnswerFor(string id, AutoAnswerSettings settings)
    {
        if (!_calls.TryGetValue(id, out var v) || !v.IsRinging) return null;
        return AutoAnswerPolicy.Decide(settings, v.AutoAnswer, v.Monitor,
            _calls.Values.Any(c => c.Id != id && c.IsActive && !c.IsRinging));
    }

    /// <summary>
    /// Without an answer header, the call's own auto-answer kind is recorded when present;
    /// otherwise "auto" is.
    /// </summary>
    public void MarkAutoAnswered(string id, AutoAnswerDecision decision) =>
        Patch(id, c => c with
        {
            AutoAnswered = decision.AnswerHeader == null && c.AutoAnswer?.Kind is { } kind ? kind : "auto",
        });

    public void Mute(string id, bool on)
    {
        // For cloud or peer calls only the view is patched. For SIP, mutes are counted on the
        // change to muted.
        if (CloudAct(id, (l, _) => l.SetMuted(on)) || PeerAct(id, (p, c) => p.SetMuted(c, on)))
        {
            Patch(id, c => c with { Muted = on });
            return;
        }

        if (on && _calls.TryGetValue(id, out var v) && !v.Muted && Rec(id) is { } r) r.Passport.Mutes++;
        UaOf(id).Mute(id, on);
        Patch(id, c => c with { Muted = on });
    }

    public void SendDtmf(string id, string tones)
    {
        // DTMF is not sent for cloud calls.
        if (!IsCloud(id)) UaOf(id).SendDtmf(id, tones);
    }

    public bool TransferBlind(string id, string target)
    {
        // Fails for cloud calls and for targets that do not parse.
        if (IsCloud(id) || CallRequestParser.DialTarget(target) is not { } to) return false;
        UaOf(id).TransferBlind(id, to);
        return true;
    }

    /// <summary>
    /// Only a ringing SIP call on the main line, and only when Pa advertises the deflect
    /// capability.
    /// </summary>
    public bool CanDeflect(string id) =>
        _calls.TryGetValue(id, out var v) && v.IsRinging && !IsCloud(id) && !_callSide.ContainsKey(id)
        && Pa.Capabilities.Has(PaDeflectFeature);

    public bool CanDeflectAny(string id) => CanDeflect(id) && Pa.Capabilities.Has(PaDeflectAnyFeature);

    public bool Deflect(string id, string target)
    {
        if (!CanDeflect(id) || CallRequestParser.DialTarget(target) is not { } to) return false;
        NoteByUser(id);
        UaOf(id).Redirect(id, to);
        return true;
    }

    public bool TransferAttended(string id, string consultId)
    {
        // Both legs must be SIP calls on the same agent; otherwise nothing is sent.
        if (IsCloud(id) || IsCloud(consultId) || !ReferenceEquals(UaOf(id), UaOf(consultId)))
        {
            _log($"перевод с консультацией {id} → {consultId}: звонки разных мест — не отправлен");
            return false;
        }

        UaOf(id).TransferAttended(id, consultId);
        return true;
    }

    public Task<MediaStats?> StatsAsync(string id)
    {
        if (IsCloud(id)) return Task.FromResult<MediaStats?>(null);
        return UaOf(id).StatsAsync(id);
    }

    /// <summary>
    /// SIP calls go straight to their agent, skipping NoteByUser, so their passports are not marked
    /// as ended by the user.
    /// </summary>
    public void HangupAll()
    {
        foreach (var id in _calls.Keys.ToList())
        {
            if (IsCloud(id)) Hangup(id);
            else UaOf(id).Hangup(id);
        }
    }

    /// <summary>
    /// Raises Changed only if a call or a recent entry was still visible.
    /// </summary>
    public void ForgetPerson()
    {
        HangupAll();
        _cloud?.Stop();
        ForgetCalls();
        if (_calls.Count == 0 && _recent.Count == 0) return;
        _calls.Clear();
        _recent.Clear();
        Changed?.Invoke();
    }

    /// <summary>
    /// Pa hears of a loss on every non-registered state, but of registration only after a loss, so
    /// routine re-registrations do not announce the line again.
    /// </summary>
    private void PaRegistration(SipUaEvent.Registration r)
    {
        _paHelloOnReg = false;
        switch (r.State)
        {
            case SipUaRegistrationState.Registered:
                if (!_paLost) return;
                PaRegistered();
                _paHelloOnReg = true;
                return;
            case SipUaRegistrationState.Unregistered or SipUaRegistrationState.Failed
                or SipUaRegistrationState.None:
                _paLost = true;
                Pa.OnConnectionLost();
                return;
        }
    }

    /// <summary>
    /// The address joins the trimmed username and domain: username " 101 " and domain "d" give
    /// "101@d", with "d" as the domain.
    /// </summary>
    private void PaRegistered()
    {
        _paLost = false;
        if ((_mainAccount ?? _connector.Account)?.Credentials is not { } cred) return;
        var domain = cred.SipDomain.Trim();
        Pa.OnRegistered(cred.SipUsername.Trim() + "@" + domain, domain);
    }

    /// <summary>
    /// A pin mismatch is recognised by its exact reason text and triggers the connector's pin
    /// handling. Failures with 401, 403 or 404 trigger account verification. Either one calls
    /// Register again when the connector reports a change.
    /// </summary>
    private void OnRegistration(SipUaEvent.Registration r)
    {
        var pinMismatch = r.Reason == "TLS certificate pin mismatch";
        SetLine(new PhoneLineState(r.State, r.Code, r.Reason, false, pinMismatch, _connector.Revoked));
        if (r.State == SipUaRegistrationState.Registered) WakeStage(t => t.RegisterOkAt ??= Mono());
        if (r.State != SipUaRegistrationState.Failed) return;
        if (pinMismatch)
        {
            _ = Background(() => _connector.TlsPinRejectedAsync(default));
            return;
        }

        if (r.Code is 401 or 403 or 404) _ = Background(() => _connector.VerifyAsync(default));
    }

    private void OnCall(SipUaEvent.Call c)
    {
        // Events for calls without a view are ignored.
        if (!_calls.TryGetValue(c.CallId, out var v)) return;
        if (c.State == VoipCallState.Ended)
        {
            // The ended view goes to the front of Recent with the SIP code and reason.
            EndTracked(c, v);
            _calls.Remove(c.CallId);
            _recent.Insert(0, v with { State = VoipCallState.Ended, EndCode = c.Code, EndReason = c.Reason });
            if (_recent.Count > RecentLimit) _recent.RemoveRange(RecentLimit, _recent.Count - RecentLimit);
            Changed?.Invoke();
            return;
        }

        // HeldLocal is set by the HeldLocal state and kept through other states until Connected
        // clears it. The connect time is set once, at the first Connected.
        _calls[c.CallId] = v with
        {
            State = c.State,
            ConnectedAt = v.ConnectedAt ?? (c.State == VoipCallState.Connected ? _now() : null),
            HeldLocal = c.State == VoipCallState.HeldLocal || (v.HeldLocal && c.State != VoipCallState.Connected),
        };
        NoteCallState(c.CallId, c.State);
        Changed?.Invoke();
    }

    private async Task RefreshUrgentAsync()
    {
        try
        {
            // An urgent transport refresh re-registers only when it changed the account.
            if (await _connector.RefreshTransportIfDueAsync(true, default).ConfigureAwait(false))
                _dispatch(Register);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log($"освежение TURN: {e.GetType().Name}");
        }
    }

    /// <summary>
    /// Runs connector work off the dispatcher and posts Register when the work reports a change.
    /// Failures other than cancellation are logged.
    /// </summary>
    private async Task Background(Func<Task<bool>> work)
    {
        try
        {
            if (await work().ConfigureAwait(false)) _dispatch(Register);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log($"фон соединения: {e.GetType().Name}");
        }
    }

    /// <summary>
    /// Does nothing for an unknown id, but raises Changed on every call even if the view did not
    /// change.
    /// </summary>
    private void Patch(string id, Func<PhoneCallView, PhoneCallView> f)
    {
        if (!_calls.TryGetValue(id, out var v)) return;
        _calls[id] = f(v);
        Changed?.Invoke();
    }

    /// <summary>
    /// Record equality means an identical state raises no Changed.
    /// </summary>
    private void SetLine(PhoneLineState s)
    {
        if (s == Line) return;
        Line = s;
        Changed?.Invoke();
    }

    /// <summary>
    /// Reduces a SIP or tel URI to a bare number and trims the display name:
    /// "&lt;sip:+1%20555@h;x=y&gt;" gives "+1 555", and the name "\"Ann\"" gives Ann. A name that
    /// is empty or equal to the number gives null. Undecodable escapes are kept as they are.
    /// </summary>
    public static (string Number, string? Name) Party(string uri, string? name)
    {
        var s = uri.Trim().Trim('<', '>');
        var colon = s.IndexOf(':');
        if (colon >= 0 && s[..colon] is "sip" or "sips" or "tel") s = s[(colon + 1)..];
        var at = s.IndexOf('@');
        if (at >= 0) s = s[..at];
        var semi = s.IndexOf(';');
        if (semi >= 0) s = s[..semi];
        try
        {
            s = Uri.UnescapeDataString(s);
        }
        catch (UriFormatException)
        {
        }

        var n = name?.Trim().Trim('"');
        return (s, string.IsNullOrEmpty(n) || n == s ? null : n);
    }

    public void Dispose()
    {
        StopStats();
        // Set before the listener is removed, so events already queued for the dispatcher are
        // ignored by Route.
        _disposed = true;
        _ua.SetListener(null);
        _ua.Dispose();
        DisposeLines();
        DisposeLink();
        Pa.Dispose();
    }

    /// <summary>
    /// Null for untracked calls. The meter pulls echo-probe media and RTP figures for this call on
    /// demand.
    /// </summary>
    public IEchoLoopMeter? EchoLoopMeter(string callId, Action<string> log)
    {
        if (Rec(callId) == null) return null;
        return new PageEchoLoopMeter(
            async () => await UaOf(callId).MediaAsync(callId) as IEchoProbeMedia,
            () => LoopRtpAsync(callId),
            () => _now().ToUnixTimeMilliseconds(),
            log,
            null);
    }

    /// <summary>
    /// Uses fresh stats, falling back to the last sample when none arrive or the call errors. Loss
    /// from counters: 5 lost and 95 received give 5%, with negative loss clamped to 0. The codec
    /// keeps the text after the first '/', so "audio/opus" gives "opus". The path falls back to the
    /// engine-wide last path.
    /// </summary>
    private async Task<EchoLoopRtp?> LoopRtpAsync(string callId)
    {
        var r = Rec(callId);
        if (r == null) return null;
        MediaStats? s;
        try
        {
            s = await UaOf(callId).StatsAsync(callId) ?? r.LastStats;
        }
        catch (Exception e) when (e is VoipException or InvalidOperationException)
        {
            s = r.LastStats;
        }

        var rx = r.Meter.Rx();
        var tx = r.Meter.Tx();
        double? loss = null;
        if (s is { PacketsLost: { } lost, PacketsReceived: { } received } && Math.Max(0, lost) + received > 0)
            loss = Math.Max(0, lost) * 100d / (Math.Max(0, lost) + received);
        var path = s?.MediaPath is { } mp ? MediaPaths.Wire(mp) : null;
        path ??= LastMediaPath is { } last ? MediaPaths.Wire(last.Path) : null;
        return new EchoLoopRtp(
            loss ?? rx?.LossP50,
            tx?.FractionLostAvg,
            rx?.JitterAvgMs ?? s?.JitterMs,
            tx?.RttAvgMs ?? s?.RttMs,
            rx?.JbDelayMs,
            rx?.ConcealedPct,
            s?.Codec is { } codec ? codec[(codec.IndexOf('/') + 1)..] : null,
            path);
    }

    // ==================== Линии мест ====================

    public event Action<PhoneDeviceAccount, string>? PlaceCalllogMessage;

    /// <summary>
    /// Each connector line with its registration state: the main line's state, a side line's state,
    /// or Unregistered when no agent exists for it.
    /// </summary>
    public IReadOnlyList<PhonePlaceLine> Places => _connector.Lines.Select(a =>
    {
        var key = PhoneDeviceConnector.LineKey(a);
        var isView = _connector.Account is { } view && PhoneDeviceConnector.LineKey(view) == key;
        var state = key == _mainKey ? Line.State
            : _side.TryGetValue(key, out var side) ? side.State
            : SipUaRegistrationState.Unregistered;
        return new PhonePlaceLine(a.LocationId, a.LocationName, a.Extension, isView, state,
            _connector.IsRevoked(a), key);
    }).ToList();

    public bool HasActiveCalls => _calls.Values.Any(c => c.IsActive);

    /// <summary>
    /// Active calls carried by the main agent, that is, calls without a side mapping.
    /// </summary>
    private bool MainHasCalls => _calls.Values.Any(c => c.IsActive && !_callSide.ContainsKey(c.Id));

    private bool SideHasCalls(SideLine l) =>
        _callSide.Any(kv => kv.Value == l && _calls.TryGetValue(kv.Key, out var v) && v.IsActive);

    /// <summary>
    /// Calls without a side mapping use the main agent.
    /// </summary>
    private SipUserAgent UaOf(string callId) =>
        _callSide.TryGetValue(callId, out var side) ? side.Ua : _ua;

    public string? PlaceOf(string callId)
    {
        if (!_calls.ContainsKey(callId)) return null;
        // A call without a side mapping reports the main key.
        return _callSide.TryGetValue(callId, out var side) ? side.Key : _mainKey;
    }

    public PhoneDeviceAccount? AccountOf(SipUserAgent ua) =>
        _uaAccount.TryGetValue(ua, out var account) ? account : null;

    public bool IsViewEngine(SipUserAgent ua) => ReferenceEquals(ua, _ua);

    /// <summary>
    /// Always allowed without main calls. With main calls, only a place already raised as a live,
    /// non-revoked side line qualifies, because SwapMain then keeps those calls on the old agent.
    /// </summary>
    public bool CanSwitchViewTo(string place)
    {
        if (!MainHasCalls) return true;
        return _connector.Find(place) is { } a
               && _side.TryGetValue(PhoneDeviceConnector.LineKey(a), out var side)
               && !side.Dropped
               && !_connector.IsRevoked(a);
    }

    /// <summary>
    /// Each agent's events are dispatched with that agent captured, so Route can tell which line
    /// sent them.
    /// </summary>
    private void Listen(SipUserAgent ua) =>
        ua.SetListener(e => _dispatch(() => Route(ua, e)));

    /// <summary>
    /// Events go to the main handler, or to the side handler of a current or dropping line. An
    /// incoming call from any other agent is rejected, and any other event from it is ignored.
    /// </summary>
    private void Route(SipUserAgent ua, SipUaEvent e)
    {
        if (_disposed) return;
        if (ReferenceEquals(ua, _ua))
        {
            OnEvent(e);
            return;
        }

        if (_side.Values.Concat(_dropping).FirstOrDefault(l => ReferenceEquals(l.Ua, ua)) is { } side)
        {
            OnSideEvent(side, e);
            return;
        }

        if (e is SipUaEvent.Incoming incoming) ua.Reject(incoming.CallId, false);
    }

    /// <summary>
    /// True only when there was an earlier account and identity, endpoint, transport or pin
    /// differs. Domain and host compare case-insensitively, and ICE servers are not compared, so a
    /// change to ICE alone never breaks calls.
    /// </summary>
    internal static bool BreaksCalls(SipUaAccount? old, SipUaAccount next) =>
        old != null
        && (old.Username != next.Username
            || !string.Equals(old.Domain, next.Domain, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(old.Host, next.Host, StringComparison.OrdinalIgnoreCase)
            || old.Port != next.Port
            || old.Transport != next.Transport
            || old.TlsPinSha256 != next.TlsPinSha256);

    /// <summary>
    /// Makes a side line the main line and the old main a side line, without re-registering either.
    /// Calls of the new main lose their side mapping, and the old main's calls map to the old line
    /// with its place name. Line state and path come from the side line; Pa and the link are reset
    /// and announced again if the line is registered.
    /// </summary>
    private void SwapMain(SideLine next, PhoneDeviceAccount view)
    {
        var oldUa = _ua;
        var oldKey = _mainKey ?? "";
        var old = new SideLine(oldKey, oldUa)
        {
            Account = _connector.LineOf(oldKey) ?? _mainAccount,
            Voip = _mainVoip,
            State = Line.State,
            Code = Line.Code,
            Path = SignalingPath,
            Deferred = _mainDeferred,
        };
        _side.Remove(next.Key);
        _side[oldKey] = old;
        var moved = _calls.Keys.Where(id => !_callSide.ContainsKey(id)).ToList();
        foreach (var id in _callSide.Where(kv => kv.Value == next).Select(kv => kv.Key).ToList())
        {
            _callSide.Remove(id);
            if (_calls.TryGetValue(id, out var v)) _calls[id] = v with { Place = null };
        }

        foreach (var id in moved)
        {
            _callSide[id] = old;
            if (_calls.TryGetValue(id, out var v)) _calls[id] = v with { Place = old.Account?.LocationName };
        }

        _ua = next.Ua;
        _uaAccount[next.Ua] = view;
        if (old.Account is { } oldAccount) _uaAccount[oldUa] = oldAccount;
        else _uaAccount.TryRemove(oldUa, out _);
        _mainKey = next.Key;
        _mainAccount = view;
        _mainVoip = next.Voip;
        _mainDeferred = next.Deferred;
        _log($"место просмотра {view.LocationId}: его линия стала основной, место {old.Account?.LocationId ?? oldKey} — своей линией"
             + (moved.Count > 0 ? $" (звонков на нём {moved.Count})" : ""));
        // The watched-lines subscription belongs to the main agent, so the old one stops watching.
        oldUa.WatchLines(Array.Empty<string>());
        Pa.OnLineGone();
        LastMwi = null;
        LinkDropped();
        SignalingPath = next.Path;
        SignalingSinceMs = next.Path.HasValue ? _now().ToUnixTimeMilliseconds() : null;
        // Assigned directly, not through SetLine, so a single Changed is raised at the end.
        Line = new PhoneLineState(next.State, next.Code, null, false, false, _connector.Revoked);
        _paLost = next.State != SipUaRegistrationState.Registered;
        if (next.State == SipUaRegistrationState.Registered)
        {
            PaRegistered();
            RegisteredOnNewConnection?.Invoke();
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Reconciles side lines with the connector's lines other than main. It drops lines no longer
    /// listed, keeping local ones, raises agents for new lines, and registers changed accounts
    /// unless that would drop a side line's calls.
    /// </summary>
    private void SyncLines()
    {
        var others = _lineFactory == null || _lineDropped
            ? new List<PhoneDeviceAccount>()
            : _connector.Lines
                .Where(o => PhoneDeviceConnector.LineKey(o) != _mainKey && !_connector.IsRevoked(o))
                .ToList();
        var keys = others.Select(PhoneDeviceConnector.LineKey).ToHashSet(StringComparer.Ordinal);
        var changed = false;
        foreach (var l in _side.Values.Where(l => !keys.Contains(l.Key) && !_localLines.ContainsKey(l.Key)).ToList())
        {
            DropSide(l);
            changed = true;
        }

        foreach (var a in others)
        {
            var key = PhoneDeviceConnector.LineKey(a);
            if (!_side.TryGetValue(key, out var l))
            {
                // A new agent gets a listener and the current network before it registers.
                l = new SideLine(key, _lineFactory!(a));
                Listen(l.Ua);
                var net = _signaling.Network();
                l.Ua.SetNetwork(net.Key, net.Available);
                _side[key] = l;
                _log($"линия места {a.LocationId}: поднята");
                changed = true;
            }

            l.Account = a;
            _uaAccount[l.Ua] = a;
            var voip = a.ToVoip(_userAgent, _forceTurnsOnly, _signaling.AccountCloud());
            // Record equality skips registration when the account is unchanged.
            if (voip == l.Voip) continue;
            if (BreaksCalls(l.Voip, voip) && SideHasCalls(l))
            {
                if (!l.Deferred) _log($"линия места {a.LocationId}: перерегистрация отложена до конца разговора");
                l.Deferred = true;
            }
            else
            {
                l.Deferred = false;
                l.Voip = voip;
                l.Ua.Register(voip);
            }
        }

        if (changed) Changed?.Invoke();
    }

    /// <summary>
    /// Removes the line at once, hangs up its calls and unregisters. It stays in _dropping for
    /// SideDisposeDelay so its final events still reach OnSideEvent, and its disposal is posted
    /// back through _dispatch.
    /// </summary>
    private void DropSide(SideLine l)
    {
        _side.Remove(l.Key);
        l.Dropped = true;
        _dropping.Add(l);
        _uaAccount.TryRemove(l.Ua, out _);
        foreach (var id in _callSide.Where(kv => kv.Value == l).Select(kv => kv.Key).ToList())
            l.Ua.Hangup(id);
        l.Ua.Unregister();
        _log($"линия места {l.Account?.LocationId ?? l.Key}: снята");
        Task.Delay(SideDisposeDelay).ContinueWith(_ => _dispatch(() =>
        {
            _dropping.Remove(l);
            l.Ua.SetListener(null);
            l.Ua.Dispose();
        }), TaskScheduler.Default);
    }

    internal void OnSideEventForTest(string locationId, SipUaEvent e)
    {
        // Finds the side line by location id and feeds it the event as if its agent had sent it.
        if (_side.Values.FirstOrDefault(l => l.Account?.LocationId == locationId) is { } side)
            OnSideEvent(side, e);
    }

    private void SideNetworkChanged(string? detail, PhoneNetwork net, bool addressOnly)
    {
        // Without a network each side agent is told so; otherwise the change is forwarded,
        // address-only flag included.
        foreach (var l in _side.Values)
        {
            if (!net.Available) l.Ua.SetNetwork(null, false);
            else l.Ua.NetworkChanged(detail, net.Key, addressOnly);
        }
    }

    /// <summary>
    /// Like Background, but a reported change resyncs side lines instead of re-registering.
    /// </summary>
    private async Task BackgroundLines(Func<Task<bool>> work)
    {
        try
        {
            if (await work().ConfigureAwait(false)) _dispatch(SyncLines);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _log($"фон линий мест: {e.GetType().Name}");
        }
    }

    private void DisposeLines()
    {
        // Current and dropping agents alike are detached and disposed, and call mappings are
        // cleared.
        foreach (var l in _side.Values.Concat(_dropping))
        {
            l.Ua.SetListener(null);
            l.Ua.Dispose();
        }

        _side.Clear();
        _dropping.Clear();
        _callSide.Clear();
    }

    // ==================== Прямой канал к АТС ====================

    public PaLinkState? Link => _link;
    public PaPhoneSession? PhoneSession => _phoneSession;
    public IReadOnlyList<IceServer>? LocalIce => _localIce;

    /// <summary>
    /// Without link state no link features run. Link changes re-register through the dispatcher. A
    /// phone session exists only when sockets are given and uses Pa's line only while capabilities
    /// report Pa. device.changed is watched on the current Pa line and on each replacement.
    /// </summary>
    private void InitLink(PhoneLinkOptions? o)
    {
        if (o?.State is not { } state) return;
        _link = state;
        state.Changed += () => _dispatch(LinkChanged);
        if (o.Sockets is { } sockets)
            _phoneSession = new PaPhoneSession(
                () => Pa.Capabilities.State == PaCapabilities.Kind.Pa ? Pa.Line : null,
                () => state.Endpoint("pa-wss-v1", _connector.Account?.Credentials.RegistrarHost),
                sockets, null, _log, "windows", null, null);
        Pa.CapabilitiesChanged += c => _dispatch(() => LinkCapabilities(c));
        var topics = new HashSet<string> { "device.changed" };
        Pa.LineChanged += line => line.Watch("pa-link", topics, _linkTopics);
        Pa.Line.Watch("pa-link", topics, _linkTopics);
    }

    /// <summary>
    /// Returns the account unchanged without a link. The flag stays set for the whole adjustment,
    /// even when it throws.
    /// </summary>
    internal SipUaAccount ApplyLink(PhoneDeviceAccount a, SipUaAccount acc)
    {
        if (_link is not { } link) return acc;
        _applyingLink = true;
        try
        {
            return ApplyLinkCore(link, a, acc);
        }
        finally
        {
            _applyingLink = false;
        }
    }

    /// <summary>
    /// Binds the link to "cloud/location", for example "c1/L7", with a default cloud name when none
    /// is set; a new key drops local ICE. Link pins for the TLS port join the existing pin, local
    /// ICE is merged in, and a direct WSS fallback is added only when the policy has no fallback.
    /// </summary>
    private SipUaAccount ApplyLinkCore(PaLinkState link, PhoneDeviceAccount a, SipUaAccount acc)
    {
        var cloud = _signaling.AccountCloud() ?? "aws";
        var key = cloud + "/" + a.LocationId;
        if (_linkAccountKey != key)
        {
            _linkAccountKey = key;
            _localIce = null;
        }

        link.Bind(key);
        if (a.Transport.PbxDirect is { } direct)
            link.OfferBootstrap(direct.IdentityKey, direct.TransportManifest, direct.SipPath != null);
        if (acc.Transport == SipTransportKind.Tls && link.PinSet(acc.Port) is { } pins)
            acc = acc with { TlsPinSha256 = TlsPin.Join([acc.TlsPinSha256, .. pins.Split(',')]) };
        if (_localIce is { Count: > 0 } ice)
            acc = acc with { IceServers = PaIce.Merge(ice, acc.IceServers, _now()) };
        if (acc.SignalingPolicy.Fallback == null && link.Endpoint("pa-sipws-v1", acc.Host) is { } endpoint)
            acc = acc with
            {
                SignalingPolicy = new SignalingPolicy("pa-direct",
                    new SignalingFallbackSpec("direct_wss", $"wss://{endpoint.Host}/sip", cloud),
                    acc.SignalingPolicy.Timers),
            };
        return acc;
    }

    private void LinkChanged()
    {
        // Ignored while the link is being applied, while the line is down, or without an account.
        if (_applyingLink || _lineDropped || _connector.Account == null) return;
        Register();
    }

    /// <summary>
    /// Acts only with a link and Pa capabilities. It records features, fetches ICE and device data
    /// when advertised, and resumes an idle or stopped session.
    /// </summary>
    private void LinkCapabilities(PaCapabilities c)
    {
        if (_link is not { } link || c.State != PaCapabilities.Kind.Pa) return;
        link.NoteFeatures(c.Features);
        if (c.Has("pa-turn-v1")) RefreshLocalIce();
        if (c.Has("pa-rpc-v1")) RequestDeviceData();
        if (_phoneSession is { State: PaPhoneSessionState.Idle or PaPhoneSessionState.Stopped })
            _phoneSession.Resume("hello");
    }

    private void RequestDeviceData()
    {
        if (Pa.Capabilities.State != PaCapabilities.Kind.Pa) return;
        // Only a successful reply is used, and it is handled through the dispatcher.
        Pa.Line.Request("device.get", null, o =>
        {
            if (o is PaOutcome.Ok ok) _dispatch(() => OfferDeviceData(ok.Data));
        }, null, null, null);
    }

    internal void OfferDeviceData(JsonObject data)
    {
        if (_link is not { } link) return;
        // Looks for the manifest under transportManifest, then manifest, then transport.manifest.
        // A rejected manifest is only logged.
        var manifest = PaWire.Str(data, "transportManifest")
                       ?? PaWire.Str(data, "manifest")
                       ?? (data["transport"] is JsonObject transport ? PaWire.Str(transport, "manifest") : null);
        if (manifest == null) return;
        if (link.OfferManifest(manifest) is { } why)
            _log($"прямой канал: device.get — манифест не принят ({why})");
    }

    private void RefreshLocalIce()
    {
        // Skipped while a request is in flight or when Pa lacks the TURN capability.
        if (_iceInFlight || Pa.Capabilities is not { State: PaCapabilities.Kind.Pa } caps
                         || !caps.Has("pa-turn-v1"))
            return;
        _iceInFlight = true;
        Pa.Line.Request("ice.get", null, o => _dispatch(() =>
        {
            _iceInFlight = false;
            // A failed or rejected reply retries in 60 s.
            if (o is not PaOutcome.Ok ok || !AcceptLocalIce(ok.Data)) ScheduleIce(60000);
        }), null, null, null);
    }

    /// <summary>
    /// On valid data it stores the servers, schedules the next refresh (90000 ms logs as 90 s) and
    /// re-registers so ApplyLink merges them in.
    /// </summary>
    internal bool AcceptLocalIce(JsonObject data)
    {
        if (PaIce.Parse(data, _now()) is not { } ice) return false;
        _localIce = ice;
        var refreshMs = PaIce.RefreshInMs(ice, _now());
        ScheduleIce(refreshMs);
        _log($"локальный TURN: {ice.Count} записей, освежение через {refreshMs / 1000} с");
        if (!_lineDropped && _connector.Account != null) Register();
        return true;
    }

    /// <summary>
    /// One-shot timer that replaces any earlier one; its callback runs through the dispatcher.
    /// </summary>
    private void ScheduleIce(long ms)
    {
        _iceTimer?.Dispose();
        _iceTimer = new Timer(_ => _dispatch(RefreshLocalIce), null, ms, Timeout.Infinite);
    }

    private void LinkNetworkChanged(string? why)
    {
        _phoneSession?.Resume(why ?? "network");
        // After a network change, ICE is fetched early once the scheduled refresh is within 30 s.
        if (_localIce is { } ice && PaIce.RefreshInMs(ice, _now()) <= 30000) RefreshLocalIce();
    }

    /// <summary>
    /// Local ICE and its timer belong to the line that held them, so both are discarded and the
    /// session is stopped.
    /// </summary>
    private void LinkDropped()
    {
        _localIce = null;
        _iceTimer?.Dispose();
        _iceTimer = null;
        _phoneSession?.Stop();
    }

    private void DisposeLink()
    {
        _iceTimer?.Dispose();
        _phoneSession?.Dispose();
    }

    // ==================== Подписи мониторинга ====================

    public Func<string, string>? MonitorTexts { get; set; }

    /// <summary>
    /// Returns the name unchanged without texts or a parsable mode. Otherwise it labels the call
    /// with its stored mode, or with the parsed one.
    /// </summary>
    private string? MonitorLabeled(string callId, string? name)
    {
        if (MonitorTexts is not { } texts || MonitorText.ModeOfCallerName(name) is not { } mode) return name;
        return MonitorText.Label(_monitorModes.GetValueOrDefault(callId, mode), texts);
    }

    /// <summary>
    /// Only a call whose current name reads as a monitor label can be relabeled. Modes of calls
    /// that are gone are pruned first.
    /// </summary>
    public bool RelabelMonitor(string callId, PhoneSsMonitorMode mode)
    {
        var texts = MonitorTexts;
        if (texts == null || !_calls.TryGetValue(callId, out var v)
                          || MonitorText.ModeOfDisplayName(v.Name, texts) == null)
            return false;
        foreach (var k in _monitorModes.Keys.Where(k => !_calls.ContainsKey(k)).ToList())
            _monitorModes.Remove(k);
        _monitorModes[callId] = mode;
        Patch(callId, x => x with { Name = MonitorText.Label(mode, texts) });
        return true;
    }

    /// <summary>
    /// Mutable tracking for one call. Its times are monotonic ms, ByUser marks a user-initiated
    /// end, and EndOverride replaces the end reason after a ghost hangup.
    /// </summary>
    private sealed class CallRec(CallStatsMeter meter, CallPassport passport)
    {
        public long? ConnectedAt;
        public long? AnswerTapAt;
        public long? IceCheckingAt;
        public bool IceRestartPending;
        public bool ByUser;
        public (string Reason, string Detail)? EndOverride;
        public MediaStats? LastStats;
        public CallStatsMeter Meter { get; } = meter;
        public CallPassport Passport { get; } = passport;
    }

    /// <summary>
    /// Hints from one push; any of them may be missing.
    /// </summary>
    private sealed record PushLine(string? Label, string? Number, string? Id, string? FreePhone = null);

    /// <summary>
    /// Agent of one non-main place with its last known account, registration and path. Deferred
    /// mirrors _mainDeferred, and Dropped is set once DropSide runs.
    /// </summary>
    private sealed class SideLine(string key, SipUserAgent ua)
    {
        public string Key { get; } = key;
        public SipUserAgent Ua { get; } = ua;
        public PhoneDeviceAccount? Account { get; set; }
        public SipUaAccount? Voip { get; set; }
        public SipUaRegistrationState State { get; set; }
        public int? Code { get; set; }
        public bool Dropped { get; set; }
        public SignalingPath? Path { get; set; }
        public bool Deferred { get; set; }
    }

    /// <summary>
    /// Forwards device.changed frames from Pa to OfferDeviceData through the engine's dispatcher.
    /// </summary>
    private sealed class LinkTopics(PhoneEngine engine) : IPaTopicListener
    {
        public void OnFrame(string topic, string epoch, string seq, string rev, JsonObject data, bool snapshot)
        {
            if (topic == "device.changed") engine._dispatch(() => engine.OfferDeviceData(data));
        }
    }
}
