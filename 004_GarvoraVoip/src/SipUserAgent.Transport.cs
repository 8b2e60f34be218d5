using System.Text;

namespace Garvora.Voip;

/// <summary>SIP User Agent: the transport sink and keepalive, dialog responses and ACK waits, the
/// state a call reaches after an offer/answer exchange, re-INVITE, and push-wake preparation.</summary>
public sealed partial class SipUserAgent
{
    // Generation of a REGISTER whose answer no longer counts.
    private int _abortedRegGen;

    // ——— transport ———

    /// <summary>Callbacks of the connection opened under generation <paramref name="gen"/>: they hop
    /// onto the queue and reach the UA only while that connection is the one they belong to.</summary>
    private SipConnectionSink MakeSink(int gen) => new(
        OnMessage: m => Post(() =>
        {
            if (_probeRun is { } pr && pr.Gen == gen) { OnProbeMessage(m); return; }
            if (_retiring is { } ret && ret.Gen == gen) { OnRetiringMessage(m, ret.Conn); return; }
            if (_leavingPbx is var (_, lg) && lg == gen) { if (!m.IsRequest) OnResponse(m); return; }
            if (gen != _connGen) return;
            _lastRxAt = NowMs();
            // The connection opened but is not installed yet: kept until Connected replays it.
            if (_conn == null) { _earlyInbound.Add(m); return; }
            OnMessage(m);
        }),
        OnPong: () => Post(() => { if (gen == _connGen) _lastRxAt = NowMs(); }),
        OnClosed: e => Post(() =>
        {
            if (_probeRun is { } pr && pr.Gen == gen) { FinishProbe(gen, false); return; }
            if (_retiring is { } ret && ret.Gen == gen) { _retiring = null; return; }
            if (_leavingPbx is var (_, lg) && lg == gen) { _leavingPbx = null; return; }
            if (_prepared is { } p && p.Gen == gen) { _prepared = null; _adoptPreparedOnReady = false; return; }
            if (gen == _connGen && _conn != null) OnConnLost(e);
        }),
        OnAckTimeout: callId => Post(() =>
        {
            if (gen != _connGen || !_calls.TryGetValue(callId, out var c) || !c.AwaitingAck) return;
            _log("звонок " + c.Id + ": ACK не пришёл — снимаем вызов");
            EndCall(c, 408, "ack missing");
        }));

    /// <summary>CRLF keepalive every <see cref="Timing.KeepaliveMs"/> (else the account's
    /// <see cref="SipUaAccount.KeepaliveSec"/>); a stream silent for <see cref="Timing.IdleProbeMs"/> is probed
    /// with OPTIONS.</summary>
    private void StartKeepalive(SipUaAccount acc, ISipConnection c)
    {
        _keepaliveTimer?.Cancel();
        _keepaliveTimer = null;
        var every = _t.KeepaliveMs ?? acc.KeepaliveSec * 1000;
        if (every <= 0) return;
        _keepaliveTimer = Later(every, () =>
        {
            _keepaliveTimer = null;
            if (!ReferenceEquals(_conn, c)) return;
            try { c.Ping(); }
            catch (Exception e) { OnConnLost(e, ConnDropReason.WriteError); return; }
            if (_probeAt == 0 && NowMs() - _lastRxAt >= _t.IdleProbeMs) Probe(c);
            StartKeepalive(acc, c);
        });
    }

    private void Send(SipMessage m)
    {
        if (_conn is not { } c) return;
        try { c.Send(m); }
        catch (Exception e) { _log("send: " + e.Message); OnConnLost(e, ConnDropReason.WriteError); }
    }

    /// <summary>A response to <paramref name="req"/> inside its dialog, built the way
    /// <see cref="Reply"/> builds it, for the caller to finish and send.</summary>
    private SipMessage DialogResponse(SipMessage req, int code, string reason, string? toTag)
    {
        var resp = SipMessage.Response(code, reason);
        foreach (var v in req.HeaderAll("Via")) resp.Add("Via", v);
        if (req.Header("From") is { } from) resp.Add("From", from);
        if (req.Header("To") is { } to)
        {
            var toNA = NameAddr.Parse(to);
            resp.Add("To", toTag != null && toNA.Param("tag") == null ? toNA.WithTag(toTag).ToString() : to);
        }
        resp.Add("Call-ID", req.CallId);
        if (req.Header("CSeq") is { } cseq) resp.Add("CSeq", cseq);
        if (_account != null) resp.Add("User-Agent", _account.UserAgent);
        return resp;
    }

    // ——— call state after an exchange ———

    private void SetCallState(CallLeg c, VoipCallState s)
    {
        if (c.State == s || c.State == VoipCallState.Ended) return;
        c.State = s;
        Emit(new SipUaEvent.Call(c.Id, s));
    }

    private void CallConnected(CallLeg c)
    {
        c.RingWatch?.Cancel();
        c.RingWatch = null;
        SetCallState(c, VoipCallState.Connected);
        ArmIceConnectDeadline(c);
    }

    /// <summary>The incoming call is answered: our 200 goes out now and waits for its ACK. When the 200
    /// answers the INVITE's offer the exchange is over once it is sent.</summary>
    private void CallCert(CallLeg c)
    {
        c.AwaitingAck = true;
        CallConnected(c);
        Emit(new SipUaEvent.Connected(c.Id));
        var gen = c.NegGen;
        if (c.Invite is { Body.Length: > 0 }) Post(() => { if (gen == c.NegGen && c.State != VoipCallState.Ended) FinishNegotiation(c); });
    }

    /// <summary>The remote SDP of an 18x (early media) or of the 2xx was applied. While the INVITE
    /// transaction is still open the answer was provisional.</summary>
    private void OnRemoteSdpApplied(CallLeg c, Exception? e, Action then)
    {
        if (c.State == VoipCallState.Ended) return;
        if (e != null) { FailUndecodableAnswer(c, e); return; }
        var provisional = _clientTx.Values.Any(t => ReferenceEquals(t.Request, c.Invite));
        if (!provisional) CallConnected(c);
        else if (c.State is VoipCallState.Calling or VoipCallState.Ringing) SetCallState(c, VoipCallState.EarlyMedia);
        then();
    }

    /// <summary>No SDP answer could be made to the remote offer, or the remote answer was refused: the
    /// INVITE gets the negotiation's status (488 by default), a confirmed dialog a BYE, an outgoing
    /// attempt a CANCEL.</summary>
    private void FailUndecodableAnswer(CallLeg c, Exception e)
    {
        var (code, reason) = e is Rtp.RtpNegotiationException n ? (n.Status, n.Reason) : (488, "Not Acceptable Here");
        _log($"звонок {c.Id}: SDP не согласован ({code} {reason}): {e.Message}");
        Emit(new SipUaEvent.Error(c.Id, "SDP: " + e.Message));
        if (!c.Outgoing && c.State == VoipCallState.Incoming && c.Invite is { } inv) Reply(inv, code, reason, c.LocalTag);
        else if (c.Outgoing && _clientTx.Values.Any(t => ReferenceEquals(t.Request, c.Invite))) SendCancel(c);
        else SendBye(c);
        EndCall(c, code, "sdp");
    }

    /// <summary>Our 200 to a re-INVITE went out; without its ACK within the transaction timeout the
    /// call is ended.</summary>
    private void AwaitAck(CallLeg c, int gen)
    {
        c.AwaitingAck = true;
        if (!c.PendingOfferIn200) { FinishNegotiation(c); PushAudioState(c); }
        Later(_t.TxTimeoutMs, () =>
        {
            if (gen != c.NegGen || !c.AwaitingAck || c.State == VoipCallState.Ended) return;
            _log("звонок " + c.Id + ": ACK на re-INVITE не пришёл — снимаем вызов");
            EndCall(c, 408, "ack missing");
        });
    }

    /// <summary>Hold as the last exchange left it: ours from <see cref="CallLeg.LocalHold"/>, the
    /// remote's from our SDP answering a sendonly/inactive offer.</summary>
    private void PushAudioState(CallLeg c)
    {
        if (!LiveStates.Contains(c.State)) return;
        var remoteHeld = !c.LocalHold && c.LocalSdp is { } l
            && SipUri.Lines(l).Any(x => x.Trim() is "a=recvonly" or "a=inactive");
        SetCallState(c, c.LocalHold ? VoipCallState.HeldLocal : remoteHeld ? VoipCallState.HeldRemote : VoipCallState.Connected);
    }

    // ——— re-INVITE ———

    private SipMessage ReInviteRequest(CallLeg c, string sdp, bool hold, ISipConnection cn)
    {
        var m = DialogRequest(c, "INVITE", cn)
            .Add("Allow", Allow)
            .Add("Supported", "replaces");
        m.SetBody("application/sdp", sdp);
        return m;
    }

    private void OnReInviteResponse(CallLeg c, string sdp, bool hold, int attempt, bool userAction, int gen, bool iceRestart, SipMessage resp)
    {
        var code = resp.StatusCode;
        if (code < 200 || code is 401 or 407) return;
        if (gen != c.NegGen || c.State == VoipCallState.Ended)
        {
            if (code is >= 200 and <= 299) SendAck2xx(c, resp.CSeq.Number, null);
            return;
        }
        if (code is >= 200 and <= 299)
        {
            LearnDialog(c, resp);
            SendAck2xx(c, resp.CSeq.Number, null);
            if (resp.Body.Length == 0) { c.Media.RollbackAsync(); FinishNegotiation(c); return; }
            Then(c.Media.SetRemoteAnswerAsync(resp.BodyText, false), e =>
            {
                if (gen != c.NegGen || c.State == VoipCallState.Ended) return;
                if (e != null)
                {
                    Emit(new SipUaEvent.Error(c.Id, "re-INVITE: " + e.Message));
                    c.Media.RollbackAsync();
                    FinishNegotiation(c);
                    if (iceRestart) RestartExchangeFailed(c);
                    return;
                }
                c.LocalSdp = sdp;
                c.LocalHold = hold;
                FinishNegotiation(c);
                PushAudioState(c);
                if (iceRestart) ArmIceConnectDeadline(c);
            });
            return;
        }
        // 491: both sides offered at once — try again after a random pause (RFC 3261 §14.1).
        if (code == 491 && attempt < 3)
        {
            Later(Random.Shared.Next(_t.GlareMinMs, _t.GlareMaxMs + 1),
                () => SendReInvite(c, sdp, hold, attempt + 1, userAction, gen, iceRestart));
            return;
        }
        c.Media.RollbackAsync();
        FinishNegotiation(c);
        // 408/481: the dialog is gone.
        if (code is 408 or 481) { EndCall(c, code, resp.Reason); return; }
        if (userAction) Emit(new SipUaEvent.Error(c.Id, $"re-INVITE: {code} {resp.Reason}"));
        if (iceRestart) RestartExchangeFailed(c);
    }

    private void FetchStats(string callId, Action<MediaStats?> k)
    {
        if (!_calls.TryGetValue(callId, out var c) || c.State == VoipCallState.Ended) { k(null); return; }
        Then(c.Media.StatsAsync(), (MediaStats? st, Exception? e) => k(e == null ? st : null));
    }

    // ——— registration checks ———

    /// <summary>A 2xx to REGISTER that no challenge preceded is checked again later by registering anew.</summary>
    private void CheckSuspiciousGrant(SipUaAccount acc, int code, string? server)
    {
        if (!_regWanted || !ReferenceEquals(_account, acc) || _regState != SipUaRegistrationState.Registered) return;
        _log($"регистрация {code} без авторизации ({server ?? "-"}) — проверяем повторной регистрацией");
        SendRegister();
    }

    // ——— push wake ———

    private void QolTick() =>
        _log($"push-режим: путь {(_route is { } r ? SignalingPaths.Wire(r.Active) : "-")}, регистрация {_regState}");

    /// <summary>Opens the fallback path ahead of need while <paramref name="last"/> is the primary; the
    /// connection is kept in <c>_prepared</c> for a switch to adopt.</summary>
    private void PrepareAlternates(SignalingPath? last)
    {
        if (last is not { } l || SignalingPaths.IsFallback(l) || _prepared != null || _relay is not { } relay
            || _route?.Policy.Fallback is not { } spec) return;
        int gen = NewGen();
        _prepared = new Prepared(null!, gen);
        var sink = MakeSink(gen);
        _log("push-режим: догреваем резерв (" + spec.Cloud + ")");
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var conn = relay.Open(spec, sink, _log);
                Post(() =>
                {
                    if (_prepared is not { } p || p.Gen != gen) { conn.Close(); return; }
                    _prepared = p with { Conn = conn };
                    if (_adoptPreparedOnReady) AdoptPrepared();
                });
            }
            catch (Exception e)
            {
                Post(() => { if (_prepared is { } p && p.Gen == gen) { _prepared = null; _log("push-режим: резерв не открыт: " + e.Message); } });
            }
        });
    }
}
