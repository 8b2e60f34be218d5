/*
 * Runs the call and messaging side of a SIP user agent: it places outgoing calls, keeps each
 * call's TURN credentials fresh, handles INVITE responses and incoming requests, queues outgoing
 * MESSAGE requests and keeps line subscriptions in step. Public entry points only hand work to
 * Post, and the posted code then reads and writes the shared state: _calls, _callOrder,
 * _outMessages, _outMessageBusy and _lineSubs. An outgoing call goes StartCall → NewMediaIce →
 * MediaCreated (which may wait for fresh TURN credentials) → CreateOfferAsync → SendInvite →
 * OnInviteResponse. IceUpdated, ScheduleTurnRotation and RotateTurn keep ICE servers current while
 * the call lives.
 */
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;

namespace Garvora.Voip;

public sealed partial class SipUserAgent : IDisposable
{
    /// <summary>
    /// Исходящий звонок: медиа создаётся по <b>текущим</b> кредам, а при протухших ждём свежих
    /// (бюджет <see cref="Timing.TurnWaitMs"/>, затем — как есть). Без учётки — событие ошибки «нет учётки».
    /// </summary>
    /// <param name="target">Номер или URI.</param>
    /// <param name="video">Звонок с видео.</param>
    /// <param name="headers">Дополнительные заголовки INVITE; пустые имена, имена с «:» и CR/LF отбрасываются.</param>
    public string Call(string target, bool video = false, IReadOnlyList<(string, string)>? headers = null)
    {
        // The id doubles as the SIP Call-ID (SendInvite puts c.Id there), and it is returned
        // before any work runs, so the caller can match later events carrying this id.
        var id = Digest.Token(12) + "@garvora";
        // Drops headers with an empty name, a ':' in the name, or CR/LF in either name or value,
        // because CR or LF would split the header into extra lines of the INVITE. Filtering
        // happens on the caller's side, before Post.
        var extra = (headers ?? []).Where(h => h.Item1.Length > 0 && !(h.Item1 + h.Item2).Any(ch => ch is '\r' or '\n') && !h.Item1.Contains(':')).ToList();
        Post(() => StartCall(id, target, video, extra));
        return id;
    }

    void StartCall(string id, string target, bool video, List<(string, string)> extra)
    {
        var acc = _account;
        // Nothing is registered and no leg is created, so only the error event with the call id
        // reports the failure.
        if (acc is null) { Emit(new SipUaEvent.Error(id, "нет учётки")); return; }
        // turnsOnly is stored on the leg because ApplyIce later uses it to decide how fresh server
        // sets are narrowed for this call.
        var (ice, turnsOnly) = NewMediaIce(acc);
        var media = _mediaFactory.Create(ice, video, turnsOnly, MediaCallbacksFor(id));
        var c = new CallLeg(id, true, media, video) { TurnsOnly = turnsOnly, InviteHeaders = extra };
        c.LocalUri = new NameAddr(acc.DisplayName, Aor());
        c.RemoteUri = new NameAddr(null, TargetUri(target));
        c.RemoteTarget = c.RemoteUri.Uri;
        // Registered before anything else happens, so the media callbacks (which look calls up in
        // _calls by id) and incoming responses can find the leg.
        AddCall(c);
        Emit(new SipUaEvent.Call(id, VoipCallState.Calling));
        MediaCreated(c, acc, ice, () =>
        {
            // The negotiation generation is captured before the asynchronous offer; if it has
            // moved on by the time the SDP arrives, or the call ended, the offer is dropped rather
            // than sent.
            var gen = c.NegGen;
            Then(media.CreateOfferAsync(false, false), (string? sdp, Exception? e) =>
            {
                if (c.State == VoipCallState.Ended || gen != c.NegGen) return;
                if (e is not null) { EndCall(c, null, "media: " + e.Message); return; }
                SendInvite(c, sdp!);
            });
        });
    }

    // ------------------------------------------------------------------ ICE / TURN rotation

    /// <summary>Годные креды учётки на текущий момент; о протухших пишем в лог, если не <paramref name="quiet"/>.</summary>
    IReadOnlyList<IceServer> UsableIce(SipUaAccount acc, bool quiet = false)
    {
        // IceServerList.Usable filters against the injected clock _now, so the same account can
        // give a smaller set later as credentials expire.
        var ice = IceServerList.Usable(acc.IceServers, _now());
        // The log counts the dropped entries, e.g. 3 configured and 1 usable logs 2.
        if (ice.Count != acc.IceServers.Count && !quiet)
            _log($"креды TURN протухли ({acc.IceServers.Count - ice.Count}) — в медиа без них, просим свежие");
        return ice;
    }

    /// <summary>Набор для нового звонка: в политике turns_only — только TURNS 443, если такой есть в наборе.</summary>
    (IReadOnlyList<IceServer> Ice, bool TurnsOnly) NewMediaIce(SipUaAccount acc)
    {
        var ice = UsableIce(acc);
        if (acc.MediaPolicy.TurnsOnlyMode)
        {
            var turns = TurnsOnly.Servers(ice);
            // Falls back to the full usable set with TurnsOnly false when no TURNS 443 entry
            // survives, so the call still gets media instead of failing.
            if (turns is not null) return (turns, true);
            _log("политика медиа turns_only, а годного TURNS 443 в наборе нет — обычный ICE");
        }
        return (ice, false);
    }

    /// <summary>Применяет свежий набор к медиа звонка; в режиме «только TURNS 443» без такого сервера звонок остаётся на прежних кредах.</summary>
    bool ApplyIce(CallLeg c, IReadOnlyList<IceServer> ice)
    {
        // Calls not in turns-only mode take the whole set; turns-only calls only ever receive the
        // narrowed TURNS list.
        if (!c.TurnsOnly) return c.Media.SetIceServers(ice);
        var turns = TurnsOnly.Servers(ice);
        if (turns is null)
        {
            _log($"звонок {c.Id}: в свежем наборе нет TURNS 443 — звонок остаётся на прежних кредах TURNS");
            // Returning false tells callers not to move TurnExpiresAt or reschedule, since the
            // call keeps its old credentials.
            return false;
        }
        return c.Media.SetIceServers(turns, true);
    }

    /// <summary>Креды TURN у учётки есть, но ни одна не годна. Учётка без TURN — ничто не протухает.</summary>
    bool TurnStale(SipUaAccount acc)
    {
        var now = _now();
        var turn = acc.IceServers.Where(s => s.Kind == IceServerKind.Turn).ToList();
        // Stale means at least one TURN entry exists and none has an expiry in the future. For
        // example, one entry expired a minute ago and one still valid for five minutes gives
        // false. An entry whose Username yields no expiry also counts as not valid here.
        return turn.Count > 0 && !turn.Any(s => s.Username?.Expiry() is { } exp && exp > now);
    }

    /// <summary>Ближайший срок годности TURN-кредов набора; <c>null</c>, если сроков нет.</summary>
    static DateTimeOffset? TurnExpiry(IReadOnlyList<IceServer> ice)
    {
        // Only TURN entries with a parsable expiry take part; with none of them the result is
        // null, which leaves ScheduleTurnRotation with nothing to schedule.
        var earliest = ice.Where(s => s.Kind == IceServerKind.Turn)
                      .Select(s => s.Username?.Expiry()).Where(e => e is not null).Min();
        return earliest == default ? null : earliest;
    }

    /// <summary>Медиа создано: планируем ротацию; при протухших кредах просим свежие и ждём не дольше <see cref="Timing.TurnWaitMs"/>.</summary>
    void MediaCreated(CallLeg c, SipUaAccount acc, IReadOnlyList<IceServer> ice, Action then)
    {
        // Rotation is scheduled even when the call is about to wait for fresh credentials, so a
        // long call still gets its rotation timer.
        c.TurnExpiresAt = TurnExpiry(ice);
        ScheduleTurnRotation(c);
        // With usable credentials the continuation (creating the offer) runs at once; otherwise it
        // is parked in AfterTurn until EndTurnWait.
        if (!TurnStale(acc)) { then(); return; }
        c.TurnWait = true;
        c.AfterTurn = then;
        _log($"звонок {c.Id}: креды TURN протухли — просим свежие и ждём до {_t.TurnWaitMs} мс");
        Emit(new SipUaEvent.TurnRefreshNeeded("call"));
        // The timeout and a credential arrival in IceUpdated both end up in EndTurnWait; whichever
        // comes first wins, and the other finds TurnWait already false.
        Later(_t.TurnWaitMs, () => EndTurnWait(c, false));
    }

    void EndTurnWait(CallLeg c, bool recovered)
    {
        // The TurnWait guard makes this run once per wait, so the parked continuation cannot start
        // twice.
        if (!c.TurnWait) return;
        c.TurnWait = false;
        if (!recovered) _log($"звонок {c.Id}: свежие креды TURN не пришли за {_t.TurnWaitMs} мс — медиа без ретранслятора");
        Emit(new SipUaEvent.Metric(c.Id, new CallMetric.TurnExpiredAtCall(recovered)));
        var then = c.AfterTurn;
        // AfterTurn is cleared before it is invoked so that a later call to this method has
        // nothing left to run.
        c.AfterTurn = null;
        // An ended call still records the metric but never builds its offer.
        if (c.State != VoipCallState.Ended && then is not null) then();
    }

    void ScheduleTurnRotation(CallLeg c)
    {
        // Any earlier timer is cancelled first, so each leg has at most one pending rotation.
        c.TurnTask?.Cancel();
        c.TurnTask = null;
        if (c.TurnExpiresAt is not { } exp) return;
        // Fires TurnRotateLeadMs before expiry. For example, with expiry 600 000 ms away and a
        // lead of 60 000 ms the timer waits 540 000 ms; if expiry is already inside the lead, the
        // delay is clamped to 0 and it fires at once.
        var delay = Math.Max(0, (int)(exp - _now()).TotalMilliseconds - _t.TurnRotateLeadMs);
        c.TurnTask = Later(delay, () =>
        {
            c.TurnTask = null;
            if (c.State == VoipCallState.Ended || _account is not { } acc) return;
            // The flag stays set until a rotation is actually applied, so a later IceUpdated can
            // finish the job with an ICE restart.
            c.TurnRotateWanted = true;
            // Rotates only if the account already holds credentials that outlive the call's
            // current ones; otherwise it asks for fresh ones and waits for IceUpdated.
            if (TurnExpiry(UsableIce(acc, quiet: true)) is { } next && next > exp) RotateTurn(c, acc);
            else
            {
                _log($"звонок {c.Id}: креды TURN звонка протухают через {(int)(exp - _now()).TotalSeconds} с — просим свежие");
                Emit(new SipUaEvent.TurnRefreshNeeded("call_expiring"));
            }
        });
    }

    void RotateTurn(CallLeg c, SipUaAccount acc)
    {
        var ice = UsableIce(acc, quiet: true);
        var applied = ApplyIce(c, ice);
        if (applied) c.TurnExpiresAt = TurnExpiry(ice);
        var restart = c.TurnRotateWanted;
        // TurnRotateWanted is cleared only once new servers were applied; a failed apply keeps it
        // set for the next credential update.
        c.TurnRotateWanted = restart && !applied;
        if (applied) ScheduleTurnRotation(c);
        // An ICE restart is considered only for timer-driven rotations that applied new servers on
        // a call that is still live; quiet updates from IceUpdated do not restart.
        if (!restart || !applied || !LiveStates.Contains(c.State)) return;
        // ICE restart нужен, только если путь идёт через ретранслятор.
        Then(c.Media.StatsAsync(), (MediaStats? st, Exception? _) =>
        {
            if (!LiveStates.Contains(c.State)) return;
            // Only a relay candidate path depends on the old TURN credentials, so host or srflx
            // paths keep running without renegotiation.
            if (st?.SelectedLocalType == "relay")
            {
                _log($"звонок {c.Id}: путь через ретранслятор, креды обновлены — ICE restart до протухания старых");
                RequestIceRestart(c, "turn_rotate");
            }
            else
                _log($"звонок {c.Id}: креды TURN обновлены, путь не через ретранслятор ({st?.SelectedLocalType ?? "?"}) — без restart");
        });
    }

    /// <summary>Пришли свежие креды: ждавшие звонки продолжают, остальные ротируются или обновляют набор.</summary>
    void IceUpdated(SipUaAccount acc)
    {
        var ice = UsableIce(acc, quiet: true);
        var exp = TurnExpiry(ice);
        // Calls are visited in creation order (OrderedCalls), skipping ended ones.
        foreach (var c in OrderedCalls.Where(c => c.State != VoipCallState.Ended))
        {
            if (c.TurnWait)
            {
                // A waiting call is released only once the account has a usable TURN entry again;
                // otherwise it keeps waiting for its timeout.
                if (!TurnStale(acc))
                {
                    if (ApplyIce(c, ice))
                    {
                        c.TurnExpiresAt = exp;
                        ScheduleTurnRotation(c);
                    }
                    _log($"звонок {c.Id}: свежие креды TURN пришли — медиа с ретранслятором");
                    // The wait ends as recovered even when ApplyIce refused the set, e.g. a
                    // turns-only call without TURNS 443.
                    EndTurnWait(c, true);
                }
            }
            else
            {
                // A pending rotation goes through RotateTurn, which can trigger an ICE restart; a
                // leg with no known expiry compares against MinValue, so any dated set counts as
                // newer.
                if (c.TurnRotateWanted && exp is { } nexp && nexp > (c.TurnExpiresAt ?? DateTimeOffset.MinValue))
                {
                    RotateTurn(c, acc);
                    continue;
                }
                // Otherwise newer credentials are applied quietly, and TurnExpiresAt moves only if
                // the media accepted them.
                if (exp is { } dexp && dexp > (c.TurnExpiresAt ?? DateTimeOffset.MinValue) && ApplyIce(c, ice))
                {
                    c.TurnExpiresAt = exp;
                    ScheduleTurnRotation(c);
                }
            }
        }
    }
    // ------------------------------------------------------------------ call legs

    void AddCall(CallLeg c)
    {
        // _callOrder gets each id only once; re-adding the same id replaces the leg but keeps its
        // original position.
        if (!_calls.ContainsKey(c.Id)) _callOrder.Add(c.Id);
        _calls[c.Id] = c;
    }

    /// <summary>Колбэки медиа конкретного звонка: состояние соединения, видео и отчёт о сборе ICE (событие <see cref="SipUaEvent.Metric"/>).</summary>
    MediaCallbacks MediaCallbacksFor(string callId) => new(
        st => Post(() => OnMediaState(callId, st)),
        active => Post(() => { if (_calls.TryGetValue(callId, out var c) && c.State != VoipCallState.Ended) Emit(new SipUaEvent.Video(callId, active)); }),
        report => Post(() =>
        {
            // Gather reports for unknown or ended calls are dropped, and LastGather keeps only the
            // latest report.
            if (!_calls.TryGetValue(callId, out var c) || c.State == VoipCallState.Ended) return;
            c.LastGather = report;
            _log($"звонок {callId}: сбор ICE {report.Summary}{(report.IceRestart ? " (restart)" : "")}");
            Emit(new SipUaEvent.Metric(callId, new CallMetric.Gather(report)));
        }));

    void SendInvite(CallLeg c, string sdp)
    {
        SendRequest(
            conn =>
            {
                // An ended call gets no request built: the builder returns null instead.
                if (c.State == VoipCallState.Ended) return null!;
                // CSeq advances each time the builder runs, so a rebuilt INVITE never reuses an
                // earlier number.
                c.LocalCseq += 1;
                var inv = SipMessage.Request("INVITE", c.RemoteTarget)
                    .Add("From", c.LocalUri!.WithTag(c.LocalTag!).ToString())
                    .Add("To", c.RemoteUri!.ToString())
                    .Add("Call-ID", c.Id)
                    .Add("CSeq", $"{c.LocalCseq} INVITE")
                    .Add("Contact", "<" + ContactUri(conn) + ">")
                    .Add("Allow", Allow)
                    .Add("Supported", "replaces");
                // The filtered caller headers are added after the standard ones and before the SDP
                // body.
                foreach (var kv in c.InviteHeaders) inv.Add(kv.Item1, kv.Item2);
                inv.SetBody("application/sdp", sdp);
                // The built request is kept on the leg, and InviteSent marks that an INVITE went
                // out.
                c.Invite = inv;
                c.InviteSent = true;
                return inv;
            },
            resp => OnInviteResponse(c, resp));
    }

    void OnInviteResponse(CallLeg c, SipMessage resp)
    {
        var code = resp.StatusCode;
        // 401 and 407 are left alone here; they are not treated as final failures.
        if (code is 401 or 407) return;
        if (c.State == VoipCallState.Ended)
        {
            // звонок уже завершён, а пришёл 2xx — диалог всё же завёлся: ACK + BYE.
            if (code is >= 200 and <= 299) { LearnDialog(c, resp); SendAck2xx(c, resp.CSeq.Item1, null); SendBye(c); }
            return;
        }
        // Only 180–189 count as ringing; 100–179 and 190–199 fall through every branch and are
        // ignored.
        if (code is >= 180 and <= 189)
        {
            LearnDialog(c, resp);
            // Only the first 18x body is taken as early SDP, applied as a provisional answer;
            // later bodies are ignored.
            if (resp.Body.Length > 0 && c.EarlySdp is null)
            {
                var early = resp.BodyText; c.EarlySdp = early;
                Then(c.Media.SetRemoteAnswerAsync(early, true), e => OnRemoteSdpApplied(c, e, () =>
                {
                    if (c.State == VoipCallState.EarlyMedia) Emit(new SipUaEvent.Connected(c.Id, Early: true));
                }));
            }
            else if (c.State == VoipCallState.Calling)
            {
                // The Ringing event fires only on the Calling → Ringing move, so repeated 180s
                // without a body emit nothing.
                c.State = VoipCallState.Ringing;
                Emit(new SipUaEvent.Call(c.Id, VoipCallState.Ringing, code, resp.Reason));
            }
        }
        else if (code is >= 200 and <= 299)
        {
            LearnDialog(c, resp);
            // The ACK goes out before the answer is applied, with the CSeq number from the
            // response.
            SendAck2xx(c, resp.CSeq.Item1, null);
            if (IdentityOf(resp) is { } who)
                Emit(new SipUaEvent.RemoteIdentity(c.Id, who.Item1, who.Item2));
            // A 200 with no body falls back to the early SDP from 18x; only when neither exists is
            // the call hung up with 488.
            var sdp = resp.Body.Length > 0 ? resp.BodyText : c.EarlySdp;
            if (sdp is null)
            {
                _log("200 без SDP на наш оффер");
                SendBye(c);
                EndCall(c, 488, "no SDP");
                return;
            }
            Then(c.Media.SetRemoteAnswerAsync(sdp, false), e => OnRemoteSdpApplied(c, e, () =>
            {
                if (!LiveStates.Contains(c.State)) return;
                Emit(new SipUaEvent.Connected(c.Id));
            }));
        }
        else if (code >= 300)
        {
            // Every final response from 300 up ends the call with its code and reason.
            EndCall(c, code, resp.Reason);
        }
    }

    /// <summary>Tag To и Contact из 18x/2xx — target последующих запросов диалога; маршрут — Record-Route (RFC 3261 §12.1.2).</summary>
    static void LearnDialog(CallLeg c, SipMessage resp)
    {
        if (resp.ToTag is { } tag) c.RemoteTag = tag;
        // Only the first Contact value becomes the remote target for later in-dialog requests.
        if (resp.HeaderAll("Contact").FirstOrDefault() is { } contact) c.RemoteTarget = NameAddr.Parse(contact).Uri;
        var rr = resp.HeaderAll("Record-Route");
        if (rr.Count > 0)
        {
            rr.Reverse();                                // с точки зрения UAC маршрут = Record-Route задом наперёд
            // An empty Record-Route leaves the earlier route set in place, so a later 2xx without
            // the header does not erase the routes learned from an 18x.
            c.RouteSet = rr;
        }
        // The remote URI is stored without its tag; DialogRequest adds RemoteTag back when it
        // builds each request.
        if (resp.Header("To") is { } to) c.RemoteUri = NameAddr.Parse(to).WithoutTag();
    }

    /// <summary>ACK на 2xx с CSeq подтверждаемого INVITE.</summary>
    void SendAck2xx(CallLeg c, int cseq, string? sdp)
    {
        // Without a connection the ACK is skipped silently.
        if (_conn is not { } cn) return;
        var ack = DialogRequest(c, "ACK", cn, cseq);
        if (sdp is not null) ack.SetBody("application/sdp", sdp);
        // DialogRequest adds no Via, so the ACK gets one placed first among its headers.
        ack.Headers.Insert(0, ("Via", Via(cn)));
        // Send failures are only logged; the call state is not changed.
        try { cn.Send(ack); } catch (Exception e) { _log("ACK: " + e.Message); }
    }

    SipMessage DialogRequest(CallLeg c, string method, ISipConnection cn, int? cseq = null)
    {
        var m = SipMessage.Request(method, c.RemoteTarget)
            .Add("Max-Forwards", "70")
            .Add("From", c.LocalUri!.WithTag(c.LocalTag!).ToString())
            .Add("To", (c.RemoteTag is { } tag ? c.RemoteUri!.WithTag(tag) : c.RemoteUri!).ToString())
            .Add("Call-ID", c.Id)
            .Add("CSeq", $"{cseq ?? ++c.LocalCseq} {method}");
        foreach (var r in c.RouteSet) m.Add("Route", r);
        // Only INVITE, UPDATE and REFER carry a Contact.
        if (method is "INVITE" or "UPDATE" or "REFER")
            m.Add("Contact", "<" + ContactUri(cn) + ">");
        return m;
    }

    // ------------------------------------------------------------------ входящие запросы
    void OnMessage(SipMessage m)
    {
        if (!m.IsRequest) { OnResponse(m); return; }
        // Calls are looked up by Call-ID; null means no dialog, and each method handles that case
        // its own way.
        var call = _calls.GetValueOrDefault(m.CallId!);
        switch (m.Method)
        {
            case "INVITE": if (call is not null) OnReInvite(call, m); else OnNewInvite(m); break;
            case "ACK":
                if (call is not null) OnAck(call, m);
                break;
            // BYE for an unknown Call-ID gets 481; a known call is answered 200 before it is
            // ended.
            case "BYE": if (call is not null) { Reply(m, 200, "OK"); EndCall(call, null, "BYE"); } else Reply(m, 481, "Call/Transaction Does Not Exist"); break;
            case "CANCEL": OnCancel(m); break;
            case "OPTIONS": Reply(m, 200, "OK", null, r => { r.Add("Allow", Allow); r.Add("Accept", "application/sdp"); }); break;
            case "NOTIFY": OnNotify(call, m); break;
            case "UPDATE": if (call is not null) OnReInvite(call, m); else Reply(m, 481, "Call/Transaction Does Not Exist"); break;
            case "INFO":
                Reply(m, 200, "OK"); break;
            case "MESSAGE":
                // MESSAGE inside a call is only acknowledged; only out-of-dialog MESSAGE is
                // inspected.
                if (call is not null) Reply(m, 200, "OK"); else OnOutOfDialogMessage(m); break;
            // REFER is always declined, whether or not a dialog exists.
            case "REFER": Reply(m, 603, "Declined"); break;
            default: Reply(m, 405, "Method Not Allowed", null, r => r.Add("Allow", Allow)); break;
        }
    }

    /// <summary>Кадры вне диалога (RFC 3428): phone-RPC (<see cref="PhoneMediaType"/>), календарь и «идёт вызов» — последние два только от своих AOR.</summary>
    void OnOutOfDialogMessage(SipMessage m)
    {
        // Parameters are cut off and case folded, so "Application/X; charset=utf-8" becomes
        // "application/x"; a missing header gives an empty type.
        var mt = (m.Header("Content-Type") ?? "").Split(';', 2)[0].Trim().ToLowerInvariant();
        // Phone frames branch off before the sender check below, because OnPhoneMessage does its
        // own.
        if (mt == PhoneMediaType) { OnPhoneMessage(m); return; }
        var isRing = mt == RingContentType;
        if (mt != CalllogContentType && !isRing)
        {
            Reply(m, 415, "Unsupported Media Type", Digest.Token(6),
                r => r.Add("Accept", CalllogContentType + ", " + RingContentType + ", text/plain"));
            // The rejected type goes into the event as "-" when empty and is cut to 64 characters
            // when longer.
            Emit(new SipUaEvent.MessageRejected(415, mt.Length == 00 ? "-" : mt.Length <= 64 ? mt : mt[..64]));
            return;
        }
        string? from = null;
        // A From that fails to parse leaves from null, which can never match and so gets 403.
        try { if (m.Header("From") is { } f) from = SipUri.User(NameAddr.Parse(f).Uri); } catch { /* битый From — отказ ниже */ }
        // Ring frames must come from RingUser, call-log frames from CalllogUser, compared without
        // regard to case.
        if (!string.Equals(isRing ? RingUser : CalllogUser, from, StringComparison.OrdinalIgnoreCase))
        {
            Reply(m, 403, "Forbidden", Digest.Token(6)); Emit(new SipUaEvent.MessageRejected(403, "from")); return;
        }
        var bodyIn = CalllogBodyText(m.Body);
        // The rejection reason separates oversize bodies from other failures of CalllogBodyText.
        if (bodyIn is null) { Reply(m, 400, "Bad Request", Digest.Token(6)); Emit(new SipUaEvent.MessageRejected(400, m.Body.Length > MessageBodyMax ? "too_large" : "body")); return; }
        Reply(m, 200, "OK", Digest.Token(6));
        Emit(isRing ? new SipUaEvent.PbxRinging(bodyIn) : new SipUaEvent.PbxCalllog(bodyIn));
    }

    void OnPhoneMessage(SipMessage m)
    {
        string? user = null, host = null;
        try
        {
            if (m.Header("From") is { } f)
            {
                var uri = NameAddr.Parse(f).Uri;
                user = SipUri.User(uri);
                // The port is cut off at the first ':' so only the host is compared with the
                // account domain.
                host = SipUri.HostPort(uri).Split(':')[0];
            }
        }
        catch { /* битый From — отказ ниже */ }
        // Checks run in order: sender user, then account domain, then registration; the first
        // failure names the reason sent in the 403 event.
        string? deny = user is not null && string.Equals(PhoneUser, user, StringComparison.OrdinalIgnoreCase)
            ? _account is { } acc && string.Equals(acc.Domain, host, StringComparison.OrdinalIgnoreCase)
                ? _regState == SipUaRegistrationState.Registered ? null : "pa_registration"
                : "pa_domain"
            : "pa_from";
        if (deny is not null)
        {
            Reply(m, 403, "Forbidden", Digest.Token(6)); Emit(new SipUaEvent.MessageRejected(403, deny)); return;
        }
        var body = PhoneBodyText(m.Body);
        if (body is null) { Reply(m, 400, "Bad Request", Digest.Token(6)); Emit(new SipUaEvent.MessageRejected(400, m.Body.Length > PhoneFrameMax ? "pa_too_large" : "pa_body")); return; }
        Reply(m, 200, "OK", Digest.Token(6));
        Emit(new SipUaEvent.PbxPhone(body));
    }

    /// <summary>Проверка тела phone-RPC до отправки: 400 — пусто, BOM, NUL или непарные суррогаты; 413 — больше <see cref="PhoneRequestMax"/> байт UTF-8; иначе <c>null</c>.</summary>
    public static int? PhoneRequestProblem(string body)
    {
        // Checked before the surrogate scan, so an empty body, a leading BOM or any NUL gives 400
        // without further work.
        if (body.Length == 0 || body[0] == 0xFEFF || body.Contains('\0')) return 400;
        for (var i = 0; i < body.Length; i++)
        {
            char ch = body[i];
            if (char.IsHighSurrogate(ch))
            {
                // A high surrogate must be followed by a low one; the pair is then skipped as one
                // step. A body ending in a lone high surrogate, or starting with a lone low one,
                // gives 400.
                if (i + 1 >= body.Length || !char.IsLowSurrogate(body[i + 1])) return 400;
                i++;
            }
            else if (char.IsLowSurrogate(ch)) return 400;
        }
        // The limit counts UTF-8 bytes, not chars: a four-byte emoji is two chars but four bytes
        // toward PhoneRequestMax.
        return Encoding.UTF8.GetByteCount(body) <= PhoneRequestMax ? null : 413;
    }

    /// <summary>Телефонный кадр: непустой, ≤ <see cref="PhoneFrameMax"/>, без BOM и NUL, строгий UTF-8; иначе <c>null</c>.</summary>
    public static string? PhoneBodyText(byte[] body)
    {
        if (body.Length == 0 || body.Length > PhoneFrameMax) return null;
        // The BOM is checked as the three bytes EF BB BF, so it is refused before decoding.
        if (body.Length >= 3 && body[0] == 0xEF && body[1] == 0xBB && body[2] == 0xBF) return null;
        if (Array.IndexOf(body, (byte)0) >= 0) return null;
        // Decoding errors surface as DecoderFallbackException and turn into null; unlike call-log
        // bodies, the text is returned untrimmed.
        try { return StrictUtf8.GetString(body); }
        catch (DecoderFallbackException) { return null; }
    }

    /// <summary>Тело кадра календаря или «идёт вызов»: непустое, ≤ <see cref="MessageBodyMax"/>, строгий UTF-8, JSON-объект после обрезки пробелов; иначе <c>null</c>.</summary>
    public static string? CalllogBodyText(byte[] body)
    {
        if (body.Length == 0 || body.Length > MessageBodyMax) return null;
        string text;
        try { text = StrictUtf8.GetString(body); }
        catch (DecoderFallbackException) { return null; }
        var trimmed = text.Trim();
        // Only the outer braces are checked, with no JSON parse: " {} " yields "{}", while "[]" or
        // a lone "{" yields null.
        if (trimmed.Length < 2 || trimmed[0] != '{' || trimmed[^1] != '}') return null;
        return trimmed;
    }

    // ------------------------------------------------------------------ исходящие MESSAGE
    //
    // Исходящие MESSAGE идут строго по одному: следующий — только после финального ответа на предыдущий.

    /// <summary>
    /// Исходящий MESSAGE; <paramref name="done"/> получает итоговый код (503 — нет регистрации или очередь полна).
    /// </summary>
    public void SendMessage(string target, string contentType, string body, Action<int> done)
    {
        // Plain messages carry no extra headers; checks and queueing all happen inside Post.
        Post(() => EnqueueMessage(target, contentType, body, [], done));
    }

    /// <summary>
    /// Запрос phone-RPC к АТС с маркером <see cref="PhoneHeader"/>; негодное тело отвергается локально кодом из <see cref="PhoneRequestProblem"/>.
    /// </summary>
    public void SendPhoneRpc(string body, Action<int> done)
    {
        Post(() =>
        {
            // An invalid body is refused with 400 or 413 without being queued or sent.
            if (PhoneRequestProblem(body) is { } refuse)
            {
                _log($"garvora.phone: запрос не отправлен ({refuse}, {Encoding.UTF8.GetByteCount(body)} байт)");
                SafeDone(done, refuse);
                return;
            }
            // Phone RPC always goes to PhoneUser with the marker header set to "1".
            EnqueueMessage(PhoneUser, PhoneContentType, body, [(PhoneHeader, "1")], done);
        });
    }

    /// <summary>
    /// Ставит MESSAGE в очередь (не больше <see cref="MessageQueueMax"/>) и запускает отправку.
    /// </summary>
    void EnqueueMessage(string target, string contentType, string body, IReadOnlyList<(string, string)> headers, Action<int> done)
    {
        if (_account is not { } acc || _conn is null || _regState != SipUaRegistrationState.Registered)
        { SafeDone(done, 503); return; }
        // The length is checked before enqueuing, so at most MessageQueueMax messages wait at
        // once; overflow gets 503 at once.
        if (_outMessages.Count >= MessageQueueMax)
        {
            _log($"MESSAGE: очередь полна ({MessageQueueMax}) — отказ 503");
            SafeDone(done, 503); return;
        }
        _outMessages.Enqueue(new OutMessage(acc, target, contentType, body, headers, done));
        PumpMessages();
    }

    void PumpMessages()
    {
        // The loop pulls entries until one is sent: stale entries fail with 503 and the loop moves
        // on, while a sent one sets _outMessageBusy and stops it.
        while (!_outMessageBusy && _outMessages.TryDequeue(out var s))
        {
            // учётка сменилась или регистрации нет — отказ.
            if (_account is not { } acc || _conn is null || _regState != SipUaRegistrationState.Registered || !SameCredentials(acc, s.Acc))
            { SafeDone(s.Done, 503); continue; }
            _outMessageBusy = true;
            var uri = TargetUri(s.Target);
            var fromTag = Digest.Token(6);                        // свой From-tag на каждый запрос
            // Each MESSAGE is a separate transaction with its own Call-ID and From-tag, so CSeq
            // can stay at 1.
            var callId = Digest.Token(12);
            var finished = false;
            SendRequest(
                _ => { var m = SipMessage.Request("MESSAGE", uri)
                         .Add("From", new NameAddr(acc.DisplayName, "sip:" + acc.Username + "@" + acc.Domain).WithTag(fromTag).ToString())
                         .Add("To", "<" + uri + ">")
                         .Add("Call-ID", callId)
                         .Add("CSeq", "1 MESSAGE");
                       foreach (var h in s.Headers) m.Add(h.Item1, h.Item2);
                       m.SetBody(s.ContentType, s.Body);
                       return m; },
                resp => { if (resp.StatusCode < 200 || finished) return; finished = true;
                          // The busy flag is cleared before the next pump, so the following queued
                          // message can go out.
                          _outMessageBusy = false; SafeDone(s.Done, resp.StatusCode); PumpMessages(); });
        }
    }

    static bool SameCredentials(SipUaAccount a, SipUaAccount b) =>
        SameAor(a, b) && a.AuthUsername == b.AuthUsername && a.Password == b.Password;

    void SafeDone(Action<int> done, int code)
    {
        // A throwing callback is only logged, so it cannot break PumpMessages or the loop that
        // called it.
        try { done(code); }
        catch (Exception e) { _log($"sendMessage done: {e.Message}"); }
    }

    // ------------------------------------------------------------------ наблюдение за линиями

    /// <summary>
    /// Набор наблюдаемых линий (не больше 60): лишние подписки снимаются, недостающие — заводятся по каждому событию.
    /// </summary>
    public void WatchLines(IEnumerable<string> targets)
    {
        // Targets are checked, de-duplicated and capped at 60 on the caller's side; Distinct runs
        // before Take, so the cap counts distinct targets.
        var want = targets.Where(LineWatch.IsTarget).Distinct(StringComparer.Ordinal).Take(60).ToHashSet(StringComparer.Ordinal);
        Post(() =>
        {
            // ToList takes a snapshot of subscriptions to drop before _lineSubs is changed in the
            // loop.
            foreach (var existing in _lineSubs.Values.Where(r => !want.Contains(r.Target)).ToList())
            { _lineSubs.Remove(existing.Key); StopLineSub(existing, unsubscribe: true); }
            foreach (var target in want)
                foreach (var evt in LineWatch.Events)
                {
                    // Every target gets one record per event in LineWatch.Events; TryAdd skips
                    // keys already present, so existing subscriptions are not restarted.
                    var rec = new LineSub(target, evt);
                    if (_lineSubs.TryAdd(rec.Key, rec)) StartLineSub(rec);
                }
        });
    }

    /// <summary>
    /// Same three conditions EnqueueMessage needs: an account, a connection and Registered state.
    /// </summary>
    bool LineReady() => _account is not null && _conn is not null && _regState == SipUaRegistrationState.Registered;
}
