/*
 * Keeps the dialog-event line subscriptions (SUBSCRIBE/NOTIFY) and runs incoming calls, answering,
 * rejecting, redirecting, ring timeouts, in-dialog re-INVITE/UPDATE/ACK/CANCEL/NOTIFY, hangup and
 * hold. Line subscriptions live in _lineSubs by key and follow the registration: RestartLineSubs
 * opens them on the registration connection, and LineSubsDown stops them when the registration is
 * lost. Each LineSub carries a Gen counter, and each call leg a NegGen counter. Bumping either one
 * makes any response or async media result still in flight stale, so its callback does nothing.
 * The Negotiating flag allows only one SDP exchange per call at a time, and FinishNegotiation
 * clears it and runs any deferred ICE restart. Public entry points go through Post before they
 * touch _calls.
 */
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace Garvora.Voip;

/// <summary>One SIP endpoint: REGISTER to a PBX, send/receive audio calls.</summary>
public sealed partial class SipUserAgent : IDisposable
{
    // ===== наблюдение за состояниями линии: SUBSCRIBE + NOTIFY (dialog, RFC 6665) =====

    /// <summary>Поставить подписку линии с начала: новый Call-ID и From-tag, CSeq с 1.</summary>
    private void StartLineSub(LineSub s)
    {
        // The old timer is cancelled and the subscription marked inactive first, so a restart
        // never leaves an earlier refresh or retry timer running. A subscription marked
        // Unsupported stays stopped, because this method returns at once for it.
        s.Task?.Cancel(); s.Task = null; s.Active = false;
        if (s.Unsupported || !LineReady()) return;       // без регистрации не подписываемся — поднимется в RestartLineSubs
        // Bumping the generation makes SendLineSubscribe ignore any response still in flight for
        // the previous dialog.
        s.Gen++;
        // A fresh Call-ID and From-tag start a new dialog. The remote tag, target and route set
        // are learned again from the first 2xx or NOTIFY.
        s.CallId = Digest.Token(12); s.LocalTag = Digest.Token(6);
        s.RemoteTag = null; s.RemoteTarget = null; s.RouteSet = new List<string>();
        s.Cseq = 1;
        SendLineSubscribe(s, LineExpiresSec);
    }

    /// <summary>Refresh of a line subscription: same dialog (Call-ID, From-tag), the next CSeq (RFC 6665 §4.4.1).
    /// 481 (the dialog is unknown to the watcher) means the subscription itself has lapsed — it's put back with a new dialog.</summary>
    private void RefreshLineSub(LineSub s)
    {
        // Only the LineSub object currently stored under its key may refresh. A replaced or
        // removed one is ignored.
        if (!_lineSubs.TryGetValue(s.Key, out var cur) || !ReferenceEquals(cur, s)) return;
        // Without an active dialog there is no remote tag to refresh against, so the subscription
        // is opened from scratch.
        if (!s.Active || s.RemoteTag == null) { StartLineSub(s); return; }
        if (!LineReady()) return;                        // нет регистрации — доплетётся с переподпиской в RestartLineSubs
        // Refreshes stay in the same dialog with a higher CSeq. For example, the initial SUBSCRIBE
        // has CSeq 1 and the first refresh has CSeq 2.
        s.Cseq++; SendLineSubscribe(s, LineExpiresSec);
    }

    /// <summary>Drop a line subscription from our side: cancel the timers, and if we have a dialog and a connection
    /// — send our own SUBSCRIBE with Expires: 0 (RFC 6665 §4.1.2.3). The answer is not waited for.</summary>
    private void StopLineSub(LineSub s, bool unsubscribe)
    {
        s.Task?.Cancel(); s.Task = null;
        if (unsubscribe && s.Active && s.RemoteTag != null && LineReady())
        {
            s.Cseq++;
            // The new generation also guards this callback: Active is cleared only if no
            // StartLineSub ran in the meantime.
            var gen = ++s.Gen;                           // new generation: answers to earlier
            SendRequest(                                 // subscription requests no longer count
                c => ReferenceEquals(c, _conn) ? LineSubscribeRequest(s, 0, c) : null,
                _ => { if (gen == s.Gen) s.Active = false; },
                null);
        }
        else s.Gen++;
        s.Active = false;
    }

    /// <summary>
    /// Before the dialog exists, the Request-URI is the watched target and To has no tag. After the
    /// first 2xx, the request goes to the remote Contact with the remote tag and the learned Route
    /// set.
    /// </summary>
    private SipMessage LineSubscribeRequest(LineSub s, int expires, ISipConnection c)
    {
        var acc = _account;
        var peer = TargetUri(s.Target);
        var r = SipMessage.Request("SUBSCRIBE", s.RemoteTarget ?? peer)
            .Add("From", new NameAddr(acc.DisplayName, Aor()).WithTag(s.LocalTag).ToString())
            .Add("To", s.RemoteTag != null ? $"<{peer}>;tag={s.RemoteTag}" : $"<{peer}>")
            .Add("Call-ID", s.CallId)
            .Add("CSeq", $"{s.Cseq} SUBSCRIBE");
        // Route headers go out in the stored order, which SendLineSubscribe has already reversed
        // from Record-Route.
        foreach (var rt in s.RouteSet) r.Add("Route", rt);
        return r.Add("Contact", $"<{ContactUri(c)}>")
            .Add("Event", s.Event)
            .Add("Accept", LineWatch.Accept(s.Event))
            .Add("Expires", expires.ToString())
            .Add("Allow", Allow);
    }

    /// <summary>Send and track a line subscription: the initial one (dialog initiation) and a refresh — the same request.</summary>
    private void SendLineSubscribe(LineSub s, int expires)
    {
        // The generation is captured at send time. Both the request builder and the response
        // handler compare it with the current one, so a restart in between voids this request.
        var gen = s.Gen;
        SendRequest(
            c => gen == s.Gen
                && _lineSubs.TryGetValue(s.Key, out var cur) && ReferenceEquals(cur, s)
                && ReferenceEquals(_conn, c)  // the subscription lives on the current connection only
                ? LineSubscribeRequest(s, expires, c)
                : null,
            resp =>
            {
                var code = resp.StatusCode;
                // Provisional responses are ignored, and so are responses for an older generation
                // or a subscription that has been replaced.
                if (code < 200 || gen != s.Gen || !_lineSubs.TryGetValue(s.Key, out var cur) || !ReferenceEquals(cur, s)) return;
                // Max keeps the local CSeq at least as high as the one echoed back, so the next
                // refresh is numbered above it.
                s.Cseq = Math.Max(s.Cseq, resp.CSeq.Number);
                if (code is >= 200 and <= 299)
                {
                    // Dialog state is taken only from the first 2xx, and later refreshes keep it.
                    // A NOTIFY may already have set the remote tag, and in that case this block is
                    // skipped.
                    if (s.RemoteTag == null)
                    {
                        s.RemoteTag = resp.ToTag;
                        var contact = resp.Header("Contact") is { } hc
                            ? SipMessage.SplitCommaList("Contact", hc).FirstOrDefault()
                            : null;
                        s.RemoteTarget = contact != null ? NameAddr.Parse(contact).Uri : null;
                        // The UAC route set is the Record-Route list reversed. For example, "<p1>,
                        // <p2>" becomes the routes p2, p1.
                        s.RouteSet = resp.HeaderAll("Record-Route")
                            .SelectMany(v => SipMessage.SplitCommaList("Record-Route", v)).Reverse().ToList();
                    }
                    // The Expires granted by the watcher wins. If it is missing or unparsable, the
                    // requested value is assumed.
                    var granted = int.TryParse(resp.Header("Expires")?.Trim(), out var e) ? e : expires;
                    if (granted <= 0) { LineRetry(s, "expires=0"); return; }    // подписка только что кончилась — не выдаваем за действующую
                    s.Active = true;
                    s.Failures = 0;
                    // The refresh timer is derived from the granted time, so a shortened grant is
                    // refreshed sooner.
                    s.Task = Later(RefreshAfterSec(granted) * 1000, () => RefreshLineSub(s));
                    return;
                }
                if (code == 481)                                                // АТС не узнала диалог — подписываемся заново
                {
                    StartLineSub(s);
                    return;
                }
                // After this, StartLineSub returns at once for this subscription, even when
                // RestartLineSubs runs.
                if (LineUnsupportedCodes.Contains(code))                        // не умеет и повтор не поможет
                {
                    s.Unsupported = true;
                    _log.Invoke($"подписка {s.Event} на {s.Target}: АТС ответила {code} — статуса с АТС не будет");
                    Emit(new SipUaEvent.LineState(s.Target, s.Event, "unsupported"));
                    return;
                }
                // Any other final code, such as 403 or 503, goes to the backoff retry.
                LineRetry(s, code.ToString());
            },
            null);
    }

    private void LineRetry(LineSub s, string why)
    {
        s.Active = false;
        s.Task?.Cancel();
        Emit(new SipUaEvent.LineState(s.Target, s.Event, null));    // state unknown until the subscription is back
        // Exponential backoff: the base is shifted left by the number of failures, at most 6
        // times, and capped at the maximum. With a base of 1000 ms, 0 failures wait 1000 ms and 3
        // failures wait 8000 ms. From 6 failures on, the wait stays at 64 times the base unless
        // the cap is lower. The long cast keeps the shift from overflowing before the cap applies.
        var wait = (int)Math.Min((long)_t.LineRetryBaseMs << Math.Min(s.Failures, 6), _t.LineRetryMaxMs);
        s.Failures++;
        _log.Invoke($"подписка {s.Event} на {s.Target} не держится ({why}) — снова через {wait / 1000} с");
        // When the timer fires, the retry happens only if the subscription is still the one stored
        // under its key.
        s.Task = Later(wait, () => { if (_lineSubs.TryGetValue(s.Key, out var cur) && ReferenceEquals(cur, s)) StartLineSub(s); });
    }

    /// <summary>NOTIFY with a message summary (RFC 3842) outside our subscriptions: accepted only while registered and for our domain.</summary>
    private void OnMwiNotify(SipMessage m)
    {
        // The summary is parsed before the registration check so that its account host can be
        // compared with our domain.
        var sum = MwiSummary.Parse(m.BodyText);
        string host = null;
        if (sum?.Account is { } who)
        {
            // Only the host is kept, without a port. An address that cannot be parsed becomes an
            // empty host, which never matches the domain and so gets a 481.
            try { host = SipUri.HostPort(who).Split(':', 2)[0]; }
            catch (Exception) { host = ""; }                 // неразборчивый адрес — не наш домен
        }
        var acc = _account;
        if (acc == null || _regState != SipUaRegistrationState.Registered)
        {
            Reply(m, 481, "Subscription Does Not Exist");    // the line is unregistered — we have no subscription
            return;
        }
        if (sum == null) { Reply(m, 400, "Bad Request"); return; }
        // A null host means the summary named no account, and such a NOTIFY is accepted without
        // the domain check.
        if (host != null && !string.Equals(acc.Domain, host, StringComparison.OrdinalIgnoreCase))
        { Reply(m, 481, "Subscription Does Not Exist"); return; }
        Reply(m, 200, "OK");
        Emit(new SipUaEvent.Mwi(sum.Waiting, sum.NewCount, sum.OldCount));
    }

    private void OnLineNotify(LineSub s, SipMessage m)
    {
        // A NOTIFY can arrive before the 2xx to SUBSCRIBE. The notifier's From tag is then the
        // remote tag of the dialog.
        if (s.RemoteTag == null) s.RemoteTag = m.FromTag;
        var state = m.Header("Subscription-State")?.Trim() ?? "";
        // The body is parsed even on a terminating NOTIFY, so its final state is still reported
        // before the subscription ends.
        var line = LineWatch.Parse(s.Event, m.BodyText);
        if (line != null) Emit(new SipUaEvent.LineState(s.Target, s.Event, line.State, line.Direction, line.Peer));
        if (!state.StartsWith("terminated", StringComparison.OrdinalIgnoreCase)) return;
        var reason = SipMessage.ParamOf(state, "reason")?.ToLowerInvariant();
        // For these two reasons the subscription is marked Unsupported and no retry is scheduled.
        if (reason is "noresource" or "rejected")                       // the PBX won't serve this subscription: retrying doesn't help
        { s.Active = false; s.Unsupported = true; s.Task?.Cancel(); s.Task = null;
            Emit(new SipUaEvent.LineState(s.Target, s.Event, "unsupported")); return; }
        // Clearing the remote tag means the retry's StartLineSub opens a new dialog, not a
        // refresh.
        s.RemoteTag = null;                                             // the dialog's gone — retrying starts a new one
        LineRetry(s, "terminated" + (reason == null ? "" : $";{reason}"));
    }

    /// <summary>Registration came back (including after a failover to another transport): subscriptions — on the new connection. Earlier failures don't delay the new attempts.</summary>
    private void RestartLineSubs()
    {
        // Resetting Failures makes the backoff after a new registration start again from the base
        // delay.
        foreach (var s in _lineSubs.Values) { s.Failures = 0; StartLineSub(s); }
    }

    /// <summary>Registration is gone: every subscription is stopped, and consumers stop “waiting for the next notification”.</summary>
    private void LineSubsDown()
    {
        foreach (var s in _lineSubs.Values)
        {
            // The generation bump voids responses in flight. Only subscriptions that were active
            // report an unknown state, so consumers are not told twice.
            s.Task?.Cancel(); s.Task = null; s.Gen++;
            if (s.Active) Emit(new SipUaEvent.LineState(s.Target, s.Event, null));
            s.Active = false;
        }
    }
    /// <summary>The registration now runs over a different connection: report it and renew the line subscriptions on it.</summary>
    private void NoteRegisteredConn(ISipConnection c)
    {
        // A null connection, or the one already recorded, changes nothing and restarts no
        // subscriptions.
        if (c == null || ReferenceEquals(c, _regConn)) return;
        _regConn = c;
        Emit(new SipUaEvent.RegisteredNewConnection(SignalingPaths.Wire(_connActual)));
        RestartLineSubs();      // the subscriptions ride the registration connection — a new one means new SUBSCRIBEs on it
    }

    // ---------- входящие ----------

    private void Reply(SipMessage req, int code, string reason, string toTag = null, Action<SipMessage> extra = null)
    {
        // Replies always go out on the current connection. If there is none, the reply is dropped
        // without a log entry.
        var c = _conn;
        if (c == null) return;
        var from = req.Header("From"); var to = req.Header("To"); var cseq = req.Header("CSeq");
        // A request without From, To or CSeq cannot be answered in a well-formed way, so it gets
        // no reply.
        if (from == null || to == null || cseq == null) return;
        var resp = SipMessage.Response(code, reason);
        // Every Via is copied in its received order, so the response follows the request's path
        // back.
        foreach (var v in req.HeaderAll("Via")) resp.Add("Via", v);
        resp.Add("From", from);
        var toNA = NameAddr.Parse(to);
        // The local tag is added only if the request's To has no tag yet. For example, "<sip:a@b>"
        // becomes "<sip:a@b>;tag=X", while an in-dialog To is echoed unchanged.
        resp.Add("To", toTag != null && toNA.Param("tag") == null ? toNA.WithTag(toTag).ToString() : to);
        resp.Add("Call-ID", req.CallId);
        resp.Add("CSeq", cseq);
        if (_account != null) resp.Add("User-Agent", _account.UserAgent);
        extra?.Invoke(resp);
        // A send failure is only logged. The caller carries on as if the reply had been sent.
        try { c.Send(resp); } catch (Exception ex) { _log.Invoke("reply: " + ex.Message); }
    }

    private void OnNewInvite(SipMessage m)
    {
        var acc = _account;
        if (acc == null) { Reply(m, 480, "Temporarily Unavailable"); return; }
        // An initial INVITE never carries a To tag. One that does but matches no call gets 481.
        if (m.ToTag != null) { Reply(m, 481, "Call/Transaction Does Not Exist"); return; }   // эхо-диалог, которого нет
        var from = m.Header("From"); var to = m.Header("To");
        if (from == null || to == null) return;
        // Video counts as offered only when some m=video line has a non-zero port. "m=video 0 "
        // marks a disabled stream.
        var video = m.Body.Length > 0 && SipUri.Lines(m.BodyText).Any(l => l.StartsWith("m=video", StringComparison.Ordinal) && !l.StartsWith("m=video 0 ", StringComparison.Ordinal));
        var (mIce, mTurnsOnly) = NewMediaIce(acc);
        var media = _mediaFactory.Create(mIce, video, mTurnsOnly, MediaCallbacksFor(m.CallId));
        var fromNA = NameAddr.Parse(from);
        var contact = m.HeaderAll("Contact").FirstOrDefault();
        // The leg is built from the INVITE. The remote tag and URI come from From, the target
        // comes from the first Contact (or the From URI if there is none), and the route set is
        // Record-Route in received order, as a UAS keeps it.
        var call = new CallLeg(m.CallId, false, media, video) { TurnsOnly = mTurnsOnly,
            RemoteTag = fromNA.Param("tag"), RemoteUri = fromNA.WithoutParams(), LocalUri = NameAddr.Parse(to).WithoutTag(),
            RouteSet = m.HeaderAll("Record-Route"),
            RemoteTarget = contact != null ? NameAddr.Parse(contact).Uri : fromNA.Uri,
            RemoteCseq = m.CSeq.Number, Invite = m };
        AddCall(call);
        Reply(m, 100, "Trying");
        // 180 carries our local tag, which creates the early dialog, and a Contact when a
        // connection exists.
        Reply(m, 180, "Ringing", call.LocalTag, r => { if (_conn is { } c) r.Add("Contact", $"<{ContactUri(c)}>"); });
        call.RingAt = NowMs();
        // Ring supervision starts here. RingWatchTick enforces the ring limit and probes the
        // connection.
        call.RingWatch = Later(_t.RingingProbeMs, () => RingWatchTick(call));
        // P-Asserted-Identity is preferred. Without it, the From display name and URI are used.
        var ident = IdentityOf(m) ?? (fromNA.Uri, fromNA.Display);
        Emit(new SipUaEvent.Incoming(call.Id, ident.uri, ident.display, PbxCallId(m), PbxRing.Parse(RingHeader(m)), RingKeyHeader(m), LineHeader(m), PbxAutoAnswer.Of(m, acc.Domain), ShortHeader(m, "X-Garvora-Line-Number"), ShortHeader(m, "X-Garvora-Line-Id"), TranslateAutoHeader(m), ShortHeader(m, "X-Garvora-Free-Phone")));
        // If Answer was called before the media was ready, the callback passed here answers then,
        // provided the leg is still Incoming.
        MediaCreated(call, acc, mIce, () =>
        {
            if (call.AnswerRequested && call.State == VoipCallState.Incoming) DoAnswer(call);
        });
    }

    public void Answer(string callId, bool video = false, IReadOnlyList<(string Key, string Value)> headers = null)
        => Post(() =>
        {
            // Unknown, outgoing or no-longer-ringing calls are ignored, and so is a second Answer
            // call.
            if (!_calls.TryGetValue(callId, out var c) || c.Invite == null || c.Outgoing || c.State != VoipCallState.Incoming
                || c.AnswerRequested) return;
            c.AnswerRequested = true;
            c.AnswerVideo = video;
            c.AnswerHeaders = headers;
            // AnswerRequested stays set, so the media-ready callback in OnNewInvite, which checks
            // it, can answer once credentials arrive.
            if (c.TurnWait) { _log.Invoke($"ответ {c.Id}: ждём свежие креды TURN"); return; }
            DoAnswer(c);
        });

    private void DoAnswer(CallLeg c)
    {
        var inv      = c.Invite;
        // The Negotiating guard stops a deferred answer and a direct one from both producing a
        // 200.
        if (inv == null || c.Negotiating) return;
        c.Media.SetVideoEnabled(c.AnswerVideo && c.Video);
        bool hasOffer = inv.Body.Length > 0;
        c.Negotiating = true;
        // Any later negotiation bumps NegGen, so this result is treated as stale and rolled back.
        int gen = ++c.NegGen;
        if (hasOffer)
        {
            Then(c.Media.CreateAnswerAsync(inv.BodyText, false), (sdp, e) =>
            {
                if (gen != c.NegGen || c.State == VoipCallState.Ended) { c.Media.RollbackAsync(); return; }
                if (e != null) { FailUndecodableAnswer(c, e); return; }
                c.LocalSdp = sdp;
                CallCert(c);
                // The 200 carries our local tag, our Contact, Allow, any headers the app supplied
                // to Answer, and the SDP answer.
                var r200 = DialogResponse(inv, 200, "OK", c.LocalTag);
                r200.Add("Contact", $"<{ContactUri(_conn)}>");
                r200.Add("Allow", Allow);
                foreach (var (name, value) in c.AnswerHeaders ?? []) r200.Add(name, value);
                r200.Add("Content-Type", "application/sdp");
                r200.Body = Encoding.UTF8.GetBytes(sdp);
                Send(r200);
                var ansGen = gen;
                // After TxTimeoutMs, a call that is still waiting for ACK in this negotiation
                // generation is ended with 408.
                Later(_t.TxTimeoutMs, () => { if (ansGen != c.NegGen || c.State == VoipCallState.Ended) return; if (ansGen == c.NegGen && c.AwaitingAck) { _log.Invoke("звонок " + c.Id + ": ACK не пришёл — снимаем вызов"); EndCall(c, 408, "ack missing"); } });
            });
        }
        else
        {
            // Предложения в приглашении не было: начинаем согласование медиа здесь с предложения.
            Then(c.Media.CreateOfferAsync(hold: false, iceRestart: false), (sdp, e) =>
            {
                // The INVITE had no offer, so our offer goes in the 200 and the peer's answer is
                // expected in the ACK.
                if (gen != c.NegGen || c.State == VoipCallState.Ended) { c.Media.RollbackAsync(); return; }
                if (e != null) { FailUndecodableAnswer(c, e); return; }
                c.LocalSdp = sdp;
                CallCert(c);
                var r200 = DialogResponse(inv, 200, "OK", c.LocalTag);
                r200.Add("Contact", $"<{ContactUri(_conn)}>");
                r200.Add("Allow", Allow);
                foreach (var (name, value) in c.AnswerHeaders ?? []) r200.Add(name, value);
                r200.Add("Content-Type", "application/sdp");
                r200.Body = Encoding.UTF8.GetBytes(sdp);
                Send(r200);
                // The answer to this offer must come in the ACK, and AwaitAckAnswer arms that
                // wait.
                AwaitAckAnswer(c, gen);
            });
        }
    }

    /// <summary>
    /// OnAck consumes PendingOfferIn200. If no ACK comes within TxTimeoutMs, the offer is rolled
    /// back and negotiation finished, but the call is not ended.
    /// </summary>
    private void AwaitAckAnswer(CallLeg c, int gen) { c.PendingOfferIn200 = true; Later(_t.TxTimeoutMs, () => {
        if (gen != c.NegGen || !c.PendingOfferIn200 || c.State == VoipCallState.Ended) return;
        _log.Invoke("звонок " + c.Id + ": ACK с ответом на наш оффер не пришёл — откат");
        c.PendingOfferIn200 = false; c.Media.RollbackAsync(); FinishNegotiation(c);
    }); }

    public void Reject(string callId, bool busy = false)
        => Post(() =>
        {
            if (!_calls.TryGetValue(callId, out var c) || c.Outgoing || c.State != VoipCallState.Incoming || c.Invite is not { } inv) return;
            // With busy the reply is 486, otherwise 603. The end reason given to EndCall follows
            // the same choice.
            var (code, reason) = busy ? (486, "Busy Here") : (603, "Decline");
            Reply(inv, code, reason, c.LocalTag);
            EndCall(c, code, busy ? "busy" : "declined");
        });

    public void Redirect(string callId, string target)
        => Post(() =>
        {
            if (!_calls.TryGetValue(callId, out var c) || c.Outgoing || c.State != VoipCallState.Incoming || c.Invite is not { } inv) return;
            var contact = TargetUri(target);
            // The 302 names the redirect target in Contact, and the call ends locally at once.
            Reply(inv, 302, "Moved Temporarily", c.LocalTag, r => r.Add("Contact", $"<{contact}>"));
            _log.Invoke($"звонок {c.Id}: отдан без ответа (302) на {contact}");
            EndCall(c, 302, "redirected");
        });

    /// <summary>Периодическая проверка звонящего входящего: без запроса ответа дольше <see cref="Timing.IncomingMaxRingMs"/>
    /// он снимается с 480; пока звонит — соединение пробуется, если от АТС давно ничего не приходило.</summary>
    private void RingWatchTick(CallLeg c)
    {
        // The handle is cleared first. A tick that finds the call gone or replaced does not
        // reschedule.
        c.RingWatch = null;
        // Вызов мог уже закончиться (CANCEL) — тогда больше не тикаем.
        if (c.State != VoipCallState.Incoming || !_calls.TryGetValue(c.Id, out var cur) || !ReferenceEquals(cur, c)) return;
        var now = NowMs();
        // The ring limit applies only until the app has asked to answer.
        if (!c.AnswerRequested && now - c.RingAt >= _t.IncomingMaxRingMs)
        {
            _log.Invoke($"входящий {c.Id} звонит {(now - c.RingAt) / 1000} с, отмены от АТС нет — снимаем сами");
            if (c.Invite is { } ri) Reply(ri, 480, "Temporarily Unavailable", c.LocalTag);
            EndCall(c, 480, "ring_timeout");
            return;
        }
        // The connection is probed only when _probeAt is 0 and nothing has been received for a
        // whole probe interval.
        if (_conn is { } conn && _probeAt == 0 && now - _lastRxAt >= _t.RingingProbeMs) Probe(conn);
        // После запроса ответа лимит звонка больше не действует.
        var left = c.AnswerRequested ? long.MaxValue : _t.IncomingMaxRingMs - (now - c.RingAt);
        // The next tick comes at the smaller of the probe interval and the time left to the limit.
        // For example, with a 15000 ms probe, a 60000 ms limit and 50000 ms already rung, the next
        // tick is in 10000 ms, exactly at the limit. After an answer request, left is
        // long.MaxValue, so the probe interval is used.
        c.RingWatch = Later((int)Math.Min(_t.RingingProbeMs, left), () => RingWatchTick(c));
    }

    /// <summary>Снять звонящий входящий по решению приложения: 487 Request Terminated на приглашение и конец вызова
    /// с заданной причиной.</summary>
    public void DropRinging(string callId, string reason)
        => Post(() =>
        {
            if (!_calls.TryGetValue(callId, out var c) || c.Outgoing || c.State != VoipCallState.Incoming || c.Invite == null) return;
            // The 487 answers the original INVITE transaction, with our local tag.
            Reply(c.Invite, 487, "Request Terminated", c.LocalTag);
            EndCall(c, 487, reason);
        });

    private void OnReInvite(CallLeg c, SipMessage m)
    {
        bool upd = m.Method == "UPDATE";  // UPDATE — обмен SDP внутри диалога, как re-INVITE, но без ACK
        // A re-INVITE whose CSeq is not above the last one gets 500. For example, with a last CSeq
        // of 5, a re-INVITE with CSeq 5 is refused. UPDATE is exempt from this check.
        if (m.CSeq.Number <= c.RemoteCseq && !upd) { Reply(m, 500, "Server Internal Error"); return; }   // повтор или устаревший CSeq
        c.RemoteCseq = m.CSeq.Number;
        // A Contact in the request refreshes the remote target for later in-dialog requests.
        if (m.HeaderAll("Contact").FirstOrDefault() is { } mc) c.RemoteTarget = NameAddr.Parse(mc).Uri;
        if (IdentityOf(m) is { } id) Emit(new SipUaEvent.RemoteIdentity(c.Id, id.uri, id.display));
        // An UPDATE without SDP only refreshes the dialog and is answered at once, without
        // touching the media.
        if (upd && m.Body.Length == 0) { Reply(m, 200, "OK", extra: r => { if (_conn != null) r.Add("Contact", $"<{ContactUri(_conn)}>"); }); return; }   // UPDATE без SDP
        // Only one SDP exchange may run at a time. A crossing request gets 491 so the peer retries
        // later.
        if (c.Negotiating) { Reply(m, 491, "Request Pending"); return; }
        c.Negotiating = true;
        int gen = ++c.NegGen;
        // A re-INVITE without SDP asks us to offer. The offer goes in the 200 and the answer is
        // expected in the ACK.
        if (m.Body.Length == 0)
        {
            Then(c.Media.CreateOfferAsync(c.LocalHold, false), (sdp, e) =>
            {
                if (gen != c.NegGen || c.State == VoipCallState.Ended) { c.Media.RollbackAsync(); return; }
                // If building the offer fails, the media is rolled back, the request gets 488 and
                // negotiation finishes, so the call stays on its previous SDP.
                if (e != null) { Emit(new SipUaEvent.Error(c.Id, "re-INVITE: " + e.Message)); c.Media.RollbackAsync(); Reply(m, 488, "Not Acceptable Here"); FinishNegotiation(c); return; }
                c.LocalSdp = sdp;
                var r = DialogResponse(m, 200, "OK", null);
                r.Add("Contact", $"<{ContactUri(_conn)}>");
                r.Add("Content-Type", "application/sdp");
                r.Add("Allow", Allow);
                r.Body = Encoding.UTF8.GetBytes(sdp);
                Send(r);
                c.PendingOfferIn200 = true;
                AwaitAck(c, gen);  // ответ на наш оффер придёт в ACK
            });
        }
        else
        {
            var remoteHold = SdpDirectionHeld(m.BodyText);
            Then(c.Media.CreateAnswerAsync(m.BodyText, c.LocalHold), (sdp, e) =>
            {
                if (gen != c.NegGen || c.State == VoipCallState.Ended) { c.Media.RollbackAsync(); return; }
                if (e != null) { Emit(new SipUaEvent.Error(c.Id, "re-INVITE: " + e.Message)); c.Media.RollbackAsync(); Reply(m, 488, "Not Acceptable Here"); FinishNegotiation(c); return; }
                c.LocalSdp = sdp;
                var r = DialogResponse(m, 200, "OK", null);
                r.Add("Contact", $"<{ContactUri(_conn)}>");
                r.Add("Content-Type", "application/sdp");
                r.Add("Allow", Allow);
                r.Body = Encoding.UTF8.GetBytes(sdp);
                Send(r);
                // An UPDATE has no ACK, so the exchange completes as soon as the 200 is sent.
                if (upd)
                {
                    // на UPDATE ACK не приходит — обмен закончен сразу
                    FinishNegotiation(c);
                    PushAudioState(c);
                }
                else AwaitAck(c, gen);
            });
        }
    }

    private void OnAck(CallLeg c, SipMessage m)
    {
        // Any ACK clears AwaitingAck, which stops the missing-ACK timer in DoAnswer from ending
        // the call.
        c.AwaitingAck = false;
        // Only an ACK that answers our offer in a 200 carries SDP that matters.
        if (!c.PendingOfferIn200) return;
        c.PendingOfferIn200 = false;
        int gen = c.NegGen;
        // An ACK without a body leaves our offer unanswered, so the media is rolled back to its
        // last agreed state.
        if (m.Body.Length == 0) { _log.Invoke("ACK без ответа на наш оффер в 200 — откат"); c.Media.RollbackAsync(); FinishNegotiation(c); return; }
        Then(c.Media.SetRemoteAnswerAsync(m.BodyText, false), e =>
        {
            // A result from a negotiation that was superseded, or that arrives after the call
            // ended, is dropped.
            if (gen != c.NegGen || c.State == VoipCallState.Ended) return;
            if (e != null) { _log.Invoke("SDP в ACK: " + e.Message + " — откат"); c.Media.RollbackAsync(); }
            FinishNegotiation(c);
        });
    }

    /// <summary>CANCEL: 200 на саму отмену (481, если вызова нет); звонящему входящему — 487 на приглашение и конец
    /// вызова. Причина «ответили на другом устройстве» отмечается отдельно.</summary>
    private void OnCancel(SipMessage m)
    {
        // The CANCEL itself is answered before the INVITE, as its own transaction.
        if (!_calls.TryGetValue(m.CallId, out var c)) { Reply(m, 481, "Call/Transaction Does Not Exist"); return; }
        Reply(m, 200, "OK");
        if (c.State == VoipCallState.Incoming && c.Invite is { } inv)
        {
            Reply(inv, 487, "Request Terminated", c.LocalTag);
            // A Reason header saying the call was answered elsewhere gives a distinct end reason.
            EndCall(c, 487, SipEndReason.AnsweredElsewhere(m.HeaderAll("Reason")) ? "CANCEL answered elsewhere" : "CANCEL");
        }
    }

    /// <summary>NOTIFY: вне звонка — по подписке линии (или MWI без подписки); в звонке — ход перевода (Event: refer).</summary>
    private void OnNotify(CallLeg c, SipMessage m)
    {
        if (c == null)                                                  // вне звонка — подписка линии или MWI
        {
            // Only the event name is kept, trimmed and lowercased. For example, "Dialog;id=3"
            // becomes "dialog".
            var ev = (m.Header("Event") ?? "").Split(';', 2)[0].Trim().ToLowerInvariant();
            // A subscription is matched by Call-ID and event. A message-summary NOTIFY without a
            // matching subscription goes to OnMwiNotify, and anything else gets 481.
            if (!_lineSubs.Values.Any(x => x.CallId == m.CallId && x.Event == ev))
            { if (ev == MwiEvent) { OnMwiNotify(m); return; } Reply(m, 481, "Subscription Does Not Exist"); return; }
            Reply(m, 200, "OK");
            OnLineNotify(_lineSubs.Values.First(x => x.CallId == m.CallId && x.Event == ev), m);
            return;
        }
        Reply(m, 200, "OK");
        // Every in-call NOTIFY gets 200, but only refer events are looked at further.
        if (!(m.Header("Event") ?? "").Trim().ToLowerInvariant().StartsWith("refer", StringComparison.Ordinal)) return;
        // The body is a sipfrag whose status line gives the transfer progress. For example,
        // "SIP/2.0 200 OK" gives code 200 and reason "OK".
        var line = SipUri.Lines(m.BodyText).FirstOrDefault(l => l.StartsWith("SIP/2.0", StringComparison.Ordinal));
        if (line == null) return;
        var parts = line.Split(' ', 3);
        if (parts.Length < 2 || !int.TryParse(parts[1], out var code)) return;
        Emit(new SipUaEvent.Transfer(c.Id, code, parts.Length > 2 ? parts[2] : null, true));
        // A 2xx means the transfer succeeded, so our leg sends BYE and ends. A final failure only
        // clears ReferInFlight, and 1xx keeps it set.
        if (code is >= 200 and <= 299)              // перевод состоялся — наш участок звонка закрываем
        { c.ReferInFlight = false; if (c.State != VoipCallState.Ended) { SendBye(c); EndCall(c, null, "transferred"); } }
        else if (code >= 300) c.ReferInFlight = false;
    }

    /// <summary>Личность собеседника из P-Asserted-Identity (первая запись), если заголовок есть.</summary>
    private static (string uri, string display)? IdentityOf(SipMessage m)
    {
        if (m.Header("P-Asserted-Identity") is not { } p) return null;
        // Only the first entry of a comma-separated header is used.
        var v = SipMessage.SplitCommaList("Contact", p).FirstOrDefault();
        if (v == null) return null;
        var na = NameAddr.Parse(v);
        return (na.Uri, na.Display);
    }

    // ---------- снятие и удержание ----------

    public void Hangup(string callId)
        => Post(() =>
        {
            if (!_calls.TryGetValue(callId, out var c)) return;
            switch (c.State)
            {
                case VoipCallState.Calling:
                case VoipCallState.Ringing:
                case VoipCallState.EarlyMedia:
                    // CANCEL goes out only if the INVITE was actually sent. The call ends locally
                    // with 487 either way.
                    if (c.InviteSent) SendCancel(c);
                    EndCall(c, 487, "cancelled");
                    return;
                case VoipCallState.Incoming:
                    // A ringing incoming call that is hung up is refused with 486.
                    if (c.Invite is { } inv) Reply(inv, 486, "Busy Here", c.LocalTag);
                    EndCall(c, 486, "declined");
                    return;
                case VoipCallState.Ended:
                    return;
                default:
                    // Every other live state has an established dialog, so it is closed with BYE.
                    SendBye(c);
                    EndCall(c, null, "local hangup");
                    return;
            }
        });

    private void SendCancel(CallLeg c)
    {
        var inv = c.Invite;
        if (inv == null) return;
        // The CANCEL reuses the INVITE's top Via, From, To, Call-ID and CSeq number, with the
        // method CANCEL, so it matches that INVITE transaction (RFC 3261 §9.1).
        var via = inv.HeaderAll("Via").FirstOrDefault();
        var from = inv.Header("From"); var to = inv.Header("To");
        if (via == null || from == null || to == null) return;
        var cancel = SipMessage.Request("CANCEL", inv.RequestUri ?? "")
            .Add("Via", via)
            .Add("Max-Forwards", "70")
            .Add("From", from)
            .Add("To", to)
            .Add("Call-ID", inv.CallId)
            .Add("CSeq", $"{inv.CSeq.Number} CANCEL");
        foreach (var rt in inv.HeaderAll("Route")) cancel.Add("Route", rt);
        // Send errors are swallowed on purpose.
        try { _conn?.Send(cancel); } catch { }    // отмена — без гарантий: вызов снимается в любом случае
    }

    private void SendBye(CallLeg c)
    {
        // Without a remote tag there is no dialog to send BYE in, so nothing is sent.
        if (c.RemoteTag == null) return;
        SendRequest(cn => DialogRequest(c, "BYE", cn, null), _ => { }, null);
    }

    public void Hold(string callId, bool on)
        => Post(() =>
        {
            // Only calls in LiveStates can be put on or taken off hold.
            if (!_calls.TryGetValue(callId, out var c) || !LiveStates.Contains(c.State)) return;
            if (c.Negotiating) { Emit(new SipUaEvent.Error(callId, "re-INVITE уже идёт")); return; }
            // userAction marks the re-INVITE as asked for by the app, not as network recovery.
            StartReinvite(c, on, false, true);
        });

    private void StartReinvite(CallLeg c, bool hold, bool iceRestart, bool userAction)
    {
        // Negotiating is set unconditionally here, so callers must check it first, as Hold does.
        c.Negotiating = true;
        int gen = ++c.NegGen;
        Then(c.Media.CreateOfferAsync(hold, iceRestart), (sdp, e) =>
        {
            // A stale offer is only logged and not rolled back here.
            if (gen != c.NegGen || c.State == VoipCallState.Ended)
            {
                _log.Invoke($"звонок {c.Id}: оффер поколения {gen} опоздал — отброшен");
                return;
            }
            if (e != null)
            {
                Emit(new SipUaEvent.Error(c.Id, "re-INVITE: " + e.Message));
                c.Media.RollbackAsync();
                FinishNegotiation(c);
                // A failed ICE-restart offer is also reported through RestartExchangeFailed.
                if (iceRestart) RestartExchangeFailed(c);
                return;
            }
            SendReInvite(c, sdp, hold, 0, userAction, gen, iceRestart);
        });
    }

    private void SendReInvite(CallLeg c, string sdp, bool hold, int attempt, bool userAction, int gen, bool iceRestart)
    {
        // A superseded generation sends nothing. An ended call also clears Negotiating.
        if (gen != c.NegGen) return;
        if (c.State == VoipCallState.Ended) { c.Negotiating = false; return; }
        SendRequest(
            cn => ReInviteRequest(c, sdp, hold, cn),
            resp => OnReInviteResponse(c, sdp, hold, attempt, userAction, gen, iceRestart, resp),
            null);
    }

    private void FinishNegotiation(CallLeg c)
    {
        // The flag is cleared first, so the recovery started below can open a new exchange.
        c.Negotiating = false;
        if (c.State == VoipCallState.Ended) return;
        // With no connection, a pending recovery becomes a deferred ICE restart. _recoverPending
        // is set so it can run once a connection returns.
        if (_conn == null && LiveStates.Contains(c.State))
        {
            // соединения нет — восстановление ждёт нового соединения
            if (c.RecoverAfterReinvite || c.PendingIceRestart != null)
            {
                c.RecoverAfterReinvite = false;
                // ??= keeps an earlier restart reason and only fills in "network" when none is
                // recorded.
                c.PendingIceRestart ??= "network";
                _recoverPending = true;
            }
            return;
        }
        if (c.RecoverAfterReinvite)
        {
            c.RecoverAfterReinvite = false;
            c.PendingIceRestart = null;
            NoteIceRestart(c, "network");
            // Recovery restarts ICE with the current local hold state, and userAction is false.
            StartReinvite(c, c.LocalHold, true, false);
            return;
        }
        if (c.PendingIceRestart is { } why)
        {
            c.PendingIceRestart = null;
            _log.Invoke($"звонок {c.Id}: обмен закончен — выполняем отложенный ICE restart ({why})");
            RequestIceRestart(c, why);
        }
    }

    /// <summary>
    /// Returns true for any reason except "network" and "turn_rotate".
    /// </summary>
    private static bool CountedRestart(string reason) => reason != "network" && reason != "turn_rotate";
}
