using Garvora.Voip;
using VelreVan.DeskPhones;
using VelreVan.Diag;

namespace VelreVan.Calls;

/// <summary>
/// The engine's side of the agents' events: the main line's and each place line's registration,
/// calls, transfers, media and PBX messages.
/// </summary>
public sealed partial class PhoneEngine
{
    private void OnEvent(SipUaEvent e)
    {
        switch (e)
        {
            case SipUaEvent.Registration r:
                // Both run, in this order, and only for the main line. A place line's registration
                // goes through OnSideEvent.
                OnRegistration(r);
                PaRegistration(r);
                return;
            case SipUaEvent.Reconnecting:
                // Only sets the flag. Clearing it is left to the later registration handling.
                SetLine(Line with { Reconnecting = true });
                return;
            case SipUaEvent.Mwi m:
                LastMwi = m;
                MwiChanged?.Invoke(m);
                return;
            case SipUaEvent.LineState l:
                LineStateChanged?.Invoke(l);
                return;
            case SipUaEvent.PbxCalllog c:
                CalllogMessage?.Invoke(c.Body);
                return;
            case SipUaEvent.PbxRinging p:
                PbxRingingMessage?.Invoke(p.Body);
                return;
            case SipUaEvent.PbxPhone p:
                Pa.OnInbound(p.Body);
                return;
            case SipUaEvent.MessageRejected m:
                CalllogRejected?.Invoke(m.Code, m.Detail);
                return;
            case SipUaEvent.SignalingPathChanged s:
                SignalingPath = s.Path;
                SignalingSinceMs = _now().ToUnixTimeMilliseconds();
                Changed?.Invoke();
                return;
            case SipUaEvent.SignalingSwitch s:
                LastSignalingSwitch = s.Event;
                // The switch list is appended and saved before listeners are told, so a handler
                // sees it already stored.
                _switches = TransportReport.Append(SignalingSwitches, s.Event, s.Event.At);
                _signaling.SaveSwitches(TransportReport.Encode(_switches));
                NoteSignalingSwitch();
                SignalingSwitched?.Invoke(s.Event);
                return;
            case SipUaEvent.RegisteredNewConnection:
                RegisteredOnNewConnection?.Invoke();
                return;
            case SipUaEvent.ConnectionDropped:
                NoteSignalingDrop(null);
                return;
            case SipUaEvent.TurnRefreshNeeded:
                // Started without awaiting, so event handling does not wait for the refresh.
                _ = RefreshUrgentAsync();
                return;
        }

        // Any event not handled above is treated as a call event on the main line (side null).
        OnCallEvent(null, e);
    }

    private void OnSideEvent(SideLine side, SipUaEvent e)
    {
        // OnLocalEvent goes first. When it returns true, the event is consumed and nothing below
        // runs.
        if (OnLocalEvent(side, e)) return;
        switch (e)
        {
            case SipUaEvent.Registration r:
                side.State = r.State;
                side.Code = r.Code;
                // Only the place line's own state changes. The main Line is not touched.
                Changed?.Invoke();
                return;
            case SipUaEvent.SignalingPathChanged s:
                side.Path = s.Path;
                return;
            case SipUaEvent.PbxCalllog c:
                // A place line without an account drops its call log message.
                if (side.Account is { } account) PlaceCalllogMessage?.Invoke(account, c.Body);
                return;
            case SipUaEvent.ConnectionDropped:
                NoteSignalingDrop(side);
                return;
        }

        // Main-line-only events such as Mwi or PbxPhone that arrive here reach OnCallEvent, which
        // has no case for them, so they are dropped.
        OnCallEvent(side, e);
    }

    /// <summary>Call events are the same on every line; only an offer remembers its line.</summary>
    private void OnCallEvent(SideLine? side, SipUaEvent e)
    {
        switch (e)
        {
            case SipUaEvent.Incoming i:
                OnIncoming(side, i);
                return;
            case SipUaEvent.Call c:
                OnCall(c);
                return;
            case SipUaEvent.Transfer t:
                TransferProgress?.Invoke(t.CallId, t.Code);
                return;
            case SipUaEvent.Media m:
                OnMedia(m);
                return;
            case SipUaEvent.Metric m:
                OnMetric(m);
                return;
            case SipUaEvent.RemoteIdentity r:
                // A null Uri keeps the known number, and a null name keeps the known name. Each
                // field updates on its own.
                var (number, name) = Party(r.Uri ?? "", r.Name);
                Patch(r.CallId, x => x with
                {
                    Number = r.Uri is null ? x.Number : number,
                    Name = name ?? x.Name,
                });
                return;
            case SipUaEvent.Error err:
                _log($"звонок {err.CallId}: {err.Message}");
                return;
        }
    }

    private void OnIncoming(SideLine? side, SipUaEvent.Incoming i)
    {
        var (number, name) = Party(i.From, i.FromName);
        var push = PushLineOf(i.PbxCallId);
        // Each field prefers what the invite carries and falls back to the remembered push line.
        var line = CallLine.Clean(i.Line) ?? push?.Label;
        var v = new PhoneCallView(i.CallId, false, number, name, VoipCallState.Ringing, _now(),
            PbxCallId: i.PbxCallId, RingKey: i.RingKey, Ring: i.Ring, Line: line,
            Place: side?.Account?.LocationName, AutoAnswer: i.AutoAnswer,
            LineNumber: CallLine.ParseNumber(i.LineNumber) ?? push?.Number,
            LineId: CallLine.ParseId(i.LineId) ?? push?.Id, TranslateAuto: i.TranslateAuto,
            FreePhone: FreePhoneClaim.Parse(i.FreePhone) ?? push?.FreePhone);
        // A line tag is stripped from the shown name, as RememberPushLine does for a late tag.
        if (line is not null)
            v = v with { Name = CallLine.StripTag(name, line) is { } rest && rest != number ? rest : null };
        // A second Incoming with the same call id replaces the earlier view.
        _calls[i.CallId] = v;
        // Only place-line calls are mapped. A call with no entry in _callSide belongs to the main
        // line.
        if (side != null) _callSide[i.CallId] = side;
        TrackIncoming(v, side);
        // ??= keeps the first invite time if one is already set.
        WakeStage(t => t.InviteAt ??= Mono());
        IncomingCall?.Invoke(v);
        Changed?.Invoke();
    }

    /// <summary>Closes the call's passport with how it ended and hands it to the outbox.</summary>
    private void EndTracked(SipUaEvent.Call c, PhoneCallView v)
    {
        // The line mapping is dropped even when the call has no record.
        _callSide.Remove(c.CallId);
        if (Rec(c.CallId) is not { } r) return;
        _recs.Remove(c.CallId);
        var p = r.Passport;
        var (by, reason) = r.EndOverride
            ?? CallPassport.EndOf(c.Code, c.Reason, r.ByUser, v.Outgoing, r.ConnectedAt != null);
        p.EndByValue = by;
        p.EndReason = reason;
        p.EndCode = c.Code;
        p.NetEnd = _opt.NetKind();
        // Takes both wall-clock and monotonic time, so the passport's duration does not depend on
        // clock changes.
        p.Finish(_now().ToUnixTimeMilliseconds(), Mono());
        UpdateLive();
        // The live state is updated before the passport is handed to the outbox.
        Offer(p);
    }

    /// <summary>The call the ghost watch looks at: talking here, not held by us, not a cloud call.</summary>
    private static bool IsTalkCandidate(PhoneCallView v) => v.IsTalking && !v.HeldLocal && !IsCloud(v.Id);
}
