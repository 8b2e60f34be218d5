/*
 * Handles the media side of calls on the SIP agent: ICE-state tracking, ICE restart series with an
 * attempt and time budget, a one-time fallback to relay-only TURNS, path and switch metrics, user
 * call controls, ending calls, shutdown, and parsing of custom headers. Media state arrives in
 * OnMediaState, which arms timers that lead to RequestIceRestart. That method either defers the
 * restart, sends a re-INVITE, or hands off to GiveUpIce, which may call SwitchToTurns and start a
 * fresh series. All per-call state lives on CallLeg fields, and the public entry points reach it
 * through Post.
 */
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json.Nodes;

namespace Garvora.Voip;

public sealed partial class SipUserAgent : IDisposable
{
    /// <summary>
    /// Call states in which media is expected to flow. Restarts, deadlines and retries act only
    /// while the call is in one of these.
    /// </summary>
    private static readonly HashSet<VoipCallState> LiveStates =
        [VoipCallState.Connected, VoipCallState.HeldLocal, VoipCallState.HeldRemote];

    /// <summary>
    /// Emits no BOM and throws on malformed byte sequences instead of substituting replacement
    /// characters.
    /// </summary>
    private static readonly UTF8Encoding StrictUtf8 = new(false, throwOnInvalidBytes: true);

    public static readonly IReadOnlySet<int> LineUnsupportedCodes =
        new HashSet<int> { 403, 404, 405, 488, 489, 501 };

    private void RequestIceRestart(CallLeg c, string reason)
    {
        // Calls that are ringing, ended or otherwise not live never restart ICE.
        if (!LiveStates.Contains(c.State)) return;
        if (c.Negotiating)
        {
            // While an offer/answer exchange is running, the reason is parked. A counted reason
            // already parked is kept; an uncounted one is overwritten by the newer reason.
            if (c.PendingIceRestart == null || !CountedRestart(c.PendingIceRestart)) c.PendingIceRestart = reason;
            _log($"звонок {c.Id}: путь медиа упал ({reason}) во время обмена — ICE restart после него");
            return;
        }
        // Only counted reasons use up the budget. The series clock starts at the first counted
        // attempt. With a maximum of 3, attempts go 1, 2, 3, and the fourth counted request gives
        // up; so does any request made after the budget window has passed.
        if (CountedRestart(reason))
        {
            var now = NowMs();
            if (c.IceSeriesAt == 0) c.IceSeriesAt = now;
            if (c.IceAttempts >= _t.IceRestartMaxAttempts || now - c.IceSeriesAt > _t.IceRestartBudgetMs)
            {
                GiveUpIce(c, reason);
                return;
            }
            c.IceAttempts++;
        }
        // The attempt has already been counted at this point, so a restart deferred for a missing
        // PBX connection still uses up budget.
        if (_conn == null)
        {
            _log($"звонок {c.Id}: путь медиа упал ({reason}), потока к АТС нет — ICE restart после его подъёма");
            c.PendingIceRestart = reason;
            _recoverPending = true;
            return;
        }
        NoteIceRestart(c, reason);
        // The restart is sent as a re-INVITE that keeps the current local hold state.
        StartReinvite(c, c.LocalHold, true, false);
    }

    /// <summary>
    /// IceRestarts is a lifetime total and is never reset with the series. Uncounted reasons report
    /// attempt 0.
    /// </summary>
    private void NoteIceRestart(CallLeg c, string reason)
    {
        c.IceRestarts++;
        var attempt = CountedRestart(reason) ? c.IceAttempts : 0;
        _log("звонок " + c.Id + ": ICE restart (" + reason + (attempt > 0 ? $", попытка {attempt}" : "") + ")");
        Emit(new SipUaEvent.Metric(c.Id, new CallMetric.IceRestart(attempt, reason)));
    }

    /// <summary>
    /// Runs at most once per series through IceGaveUp. If the TURNS fallback takes over, the call
    /// is not marked as given up and the new series continues.
    /// </summary>
    private void GiveUpIce(CallLeg c, string reason)
    {
        if (c.IceGaveUp) return;
        if (SwitchToTurns(c, reason)) return;
        c.IceGaveUp = true;
        FinishMediaSwitch(c, "failed");
        _log($"звонок {c.Id}: ICE restart исчерпан ({c.IceAttempts} попыток; {reason})");
        Emit(new SipUaEvent.Metric(c.Id, new CallMetric.IceRestartGaveUp(c.IceAttempts, reason)));
        // Only a call whose media never connected is torn down with BYE and 488. A call that once
        // had audio stays up without media.
        if (!c.EverConnected)
        {
            _log("звонок " + c.Id + ": звук так и не пошёл — завершаем с причиной ice_no_path");
            SendBye(c);
            EndCall(c, 488, "media: ice_no_path");
        }
    }

    /// <summary>
    /// Allowed once per call, and only when the account policy permits it and usable TURNS 443
    /// servers exist. Returns false so that GiveUpIce finishes giving up.
    /// </summary>
    private bool SwitchToTurns(CallLeg c, string trigger)
    {
        if (c.TurnsOnly) return false;
        var account = _account;
        if (account == null || !account.MediaPolicy.TurnsOnlyFallback) return false;
        var servers = TurnsOnly.Servers(UsableIce(account, true));
        if (servers == null)
        {
            _log("звонок " + c.Id + ": медиарезерв разрешён, но годного TURNS 443 нет — серия исчерпана");
            return false;
        }
        if (!c.Media.SetIceServers(servers, true))
        {
            _log("звонок " + c.Id + ": медиа не умеет «только ретранслятор» — серия исчерпана");
            return false;
        }
        // The reason is computed before TurnsOnly is set, from the last gather report.
        var why = MediaSwitchReason(c.LastGather, trigger);
        c.TurnsOnly = true;
        var from = c.MediaPath is { } path ? MediaPaths.Wire(path) : null;
        // The switch is recorded with result "failed" and a start time. FinishMediaSwitch later
        // overwrites the result and measures recovery from that start time.
        c.MediaSwitch = (new CallMetric.MediaSwitch(from, MediaPaths.Wire(MediaPath.TurnTls), why, "failed", null, account.MediaPolicy.Id), NowMs());
        _log($"звонок {c.Id}: серия ICE restart исчерпана ({c.IceAttempts} попыток, {trigger}) — переводим звук на TURNS 443 ({why})");
        // The series counters reset and the stability timer is cancelled, so the relay-only
        // restart starts with a fresh budget.
        c.IceAttempts = 0;
        c.IceSeriesAt = 0;
        c.IceStableTask?.Cancel(); c.IceStableTask = null;
        RequestIceRestart(c, "turns_only");
        return true;
    }

    /// <summary>
    /// Reports "udp_blocked" when servers were configured, no server-reflexive candidate appeared,
    /// relay candidates did, and no relay used UDP. Example: srflx 0, relay 2, protocols {tcp}
    /// gives udp_blocked; protocols {udp, tcp} falls through to the trigger.
    /// </summary>
    internal static string MediaSwitchReason(GatherReport? g, string trigger)
    {
        if (g != null && g.ServersConfigured
            && g.Candidates.GetValueOrDefault("srflx") == 0
            && g.Candidates.GetValueOrDefault("relay") > 0
            && g.RelayProtocols.Count > 0
            && !g.RelayProtocols.Contains("udp"))
            return "udp_blocked";
        return trigger == "disconnected" ? "ice_disconnected" : "ice_failed";
    }

    private void FinishMediaSwitch(CallLeg c, string result, MediaPath? path = null)
    {
        // Without a pending switch this does nothing. Clearing the switch first means each switch
        // is reported only once.
        if (c.MediaSwitch is not (var sw, var startedAt)) return;
        c.MediaSwitch = null;
        // The destination falls back to the planned one when no actual path is known. Recovery
        // time is filled in only for "ok".
        var m = sw with
        {
            Result = result,
            To = (path is { } p ? MediaPaths.Wire(p) : null) ?? sw.To,
            RecoveryMs = result == "ok" ? (int)(NowMs() - startedAt) : null,
        };
        _log($"звонок {c.Id}: медиарезерв — {m.From ?? "?"} → {m.To} ({m.Reason}) {m.Result}");
        Emit(new SipUaEvent.Metric(c.Id, m));
    }

    /// <summary>
    /// Retries after a delay unless the call has left the live states or ICE has recovered
    /// meanwhile.
    /// </summary>
    private void RestartExchangeFailed(CallLeg c) => Later(_t.IceRestartRetryMs, () =>
    {
        if (!LiveStates.Contains(c.State) || c.IceState is "connected" or "completed") return;
        RequestIceRestart(c, "no_connect");
    });

    private void ArmIceConnectDeadline(CallLeg c)
    {
        // Arming replaces any earlier deadline. An already connected ICE state needs no deadline.
        c.IceConnectTask?.Cancel(); c.IceConnectTask = null;
        if (c.IceState is "connected" or "completed") return;
        c.IceConnectTask = Later(_t.IceConnectDeadlineMs, () =>
        {
            c.IceConnectTask = null;
            if (!LiveStates.Contains(c.State) || c.IceState is "connected" or "completed") return;
            _log($"звонок {c.Id}: ICE не сошёлся за {_t.IceConnectDeadlineMs} мс после обмена ({c.IceState ?? "-"})");
            RequestIceRestart(c, "no_connect");
        });
    }

    /// <summary>
    /// These controls run on the agent's queue through Post. Unknown call ids are ignored without
    /// an error.
    /// </summary>
    public void Mute(string callId, bool on) => Post(() => { if (_calls.TryGetValue(callId, out var c)) c.Media.SetMuted(on); });

    public void SetVideoEnabled(string callId, bool on) =>
        Post(() => { if (_calls.TryGetValue(callId, out var c) && c.Video) c.Media.SetVideoEnabled(on); });

    public void SendDtmf(string callId, string tones) => Post(() =>
    {
        if (!_calls.TryGetValue(callId, out var c)) return;
        // If the media rejects the tones, the only feedback is an Error event.
        if (!c.Media.InsertDtmf(tones, 120, 80))
            Emit(new SipUaEvent.Error(callId, "DTMF не принят медиа (нет telephone-event в SDP?)"));
    });

    public void TransferBlind(string callId, string target) =>
        Post(() => { if (_calls.TryGetValue(callId, out var c)) SendRefer(c, "<" + TargetUri(target) + ">"); });

    public void TransferAttended(string callId, string consultCallId) =>
        Post(() =>
        {
            if (!_calls.TryGetValue(callId, out var c)) return;
            if (!_calls.TryGetValue(consultCallId, out var consult))
            {
                Emit(new SipUaEvent.Error(callId, "нет консультации " + consultCallId));
                return;
            }
            SendRefer(c, AttendedReferTo(consult.RemoteUri.Uri, consult.Id, consult.RemoteTag, consult.LocalTag));
        });

    /// <summary>
    /// Only one REFER may be in flight per call. A 2xx leaves the flag set. Responses of 1xx, 401
    /// and 407 leave it untouched, and other final codes of 300 or more clear it so a new transfer
    /// can be tried.
    /// </summary>
    private void SendRefer(CallLeg c, string referTo)
    {
        if (c.ReferInFlight) { Emit(new SipUaEvent.Error(c.Id, "перевод уже идёт")); return; }
        c.ReferInFlight = true;
        SendRequest(cn =>
            DialogRequest(c, "REFER", cn)
                .Add("Refer-To", referTo)
                .Add("Referred-By", "<" + Aor(null) + ">"),
            resp =>
            {
                var code = resp.StatusCode;
                if (code >= 200 && code <= 299) Emit(new SipUaEvent.Transfer(c.Id, code, resp.Reason, false));
                else if (code >= 300 && code != 401 && code != 407)
                {
                    c.ReferInFlight = false;
                    Emit(new SipUaEvent.Transfer(c.Id, code, resp.Reason, false));
                }
            }, null);
    }

    public Task<MediaStats?> StatsAsync(string callId)
    {
        // If the agent is already shut down, the task completes with null at once. TrySetResult
        // makes a later result from the queue a no-op.
        var tcs = new TaskCompletionSource<MediaStats?>(TaskCreationOptions.RunContinuationsAsynchronously);
        Post(() => FetchStats(callId, st => tcs.TrySetResult(st)));
        if (_isShutdown) tcs.TrySetResult(null);
        return tcs.Task;
    }

    public Task<IMediaSession?> MediaAsync(string callId)
    {
        var tcs = new TaskCompletionSource<IMediaSession?>(TaskCreationOptions.RunContinuationsAsynchronously);
        // Calls that have ended yield null even while they are still kept in _calls.
        Post(() => tcs.TrySetResult(_calls.TryGetValue(callId, out var c) && c.State != VoipCallState.Ended ? c.Media : null));
        if (_isShutdown) tcs.TrySetResult(null);
        return tcs.Task;
    }

    private void OnMediaState(string callId, string st)
    {
        if (!_calls.TryGetValue(callId, out var c) || c.State == VoipCallState.Ended) return;
        c.IceState = st;
        Emit(new SipUaEvent.Media(callId, st));
        // On connect, the disconnect and connect-deadline timers are cancelled and the path is
        // reported. If a restart series is active, a stability timer starts; once connection has
        // held for IceStableResetMs, the series and the given-up flag reset.
        if (st is "connected" or "completed")
        {
            c.EverConnected = true;
            c.IceDiscTask?.Cancel(); c.IceDiscTask = null;
            c.IceConnectTask?.Cancel(); c.IceConnectTask = null;
            NotePathOnConnect(c);
            if (c.IceSeriesAt != 0 && c.IceStableTask == null)
                c.IceStableTask = Later(_t.IceStableResetMs, () =>
                {
                    c.IceStableTask = null;
                    if (c.IceState is not ("connected" or "completed")) return;
                    _log($"звонок {c.Id}: {_t.IceStableResetMs / 1000} с на связи — серия ICE restart сброшена");
                    c.IceAttempts = 0; c.IceSeriesAt = 0; c.IceGaveUp = false;
                });
        }
        else if (st is "disconnected")
        {
            c.IceStableTask?.Cancel(); c.IceStableTask = null;
            // A disconnect gets a grace period, and the restart fires only if the state is still
            // "disconnected" when the timer runs.
            if (LiveStates.Contains(c.State) && c.IceDiscTask == null)
                c.IceDiscTask = Later(_t.IceDisconnectGraceMs, () =>
                {
                    c.IceDiscTask = null;
                    if (c.IceState == "disconnected") RequestIceRestart(c, "disconnected");
                });
        }
        else if (st == "failed")
        {
            c.IceStableTask?.Cancel(); c.IceStableTask = null;
            c.IceDiscTask?.Cancel(); c.IceDiscTask = null;
            // A failed state restarts at once, with no grace period.
            RequestIceRestart(c, "failed");
        }
        else if (st is "checking" or "new") { c.IceStableTask?.Cancel(); c.IceStableTask = null; }
    }

    /// <summary>Метрика пути — на состоянии «на связи»: к этому моменту выбранная
    /// пара есть всегда (до этого ssrc/кодек могут быть ещё не выбраны), а
    /// переподключения и ICE restart выбор пары сменят — и метрика поедет.</summary>
    private void NotePathOnConnect(CallLeg c) => this.Then(
        c.Media.StatsAsync(),
        (st, _) =>
        {
            // Stats come back asynchronously, so the call may have ended or dropped in the
            // meantime. The first report counts as a change even if the path equals the stored
            // one. A null path is stored but is never reported.
            if (st == null || c.State == VoipCallState.Ended || c.IceState is not ("connected" or "completed")) return;
            var changed = !(c.PathReported && c.MediaPath == st.MediaPath);
            c.MediaPath = st.MediaPath;
            if (changed && st.MediaPath != null)
            {
                c.PathReported = true;
                Emit(new SipUaEvent.Metric(c.Id, new CallMetric.MediaPathChanged(st.MediaPath, c.TurnsOnly)));
            }
            // A pending TURNS switch completes as "ok" with the path actually used.
            if (c.MediaSwitch != null) FinishMediaSwitch(c, "ok", st.MediaPath);
        });

    private void EndCall(CallLeg c, int? code, string reason)
    {
        // Ending is idempotent. A pending media switch is reported as "aborted", and every
        // per-call timer is cancelled.
        if (c.State == VoipCallState.Ended) return;
        FinishMediaSwitch(c, "aborted");
        c.State = VoipCallState.Ended;
        c.NegGen++;
        c.Negotiating = false;
        c.TurnWait = false;
        c.AfterTurn = null;
        c.PendingOfferIn200 = false;
        foreach (var task in new[] { c.IceDiscTask, c.IceStableTask, c.IceConnectTask, c.TurnTask, c.RingWatch })
            task?.Cancel();
        c.Media.Close();
        _lastCallEndedAt = NowMs();
        Emit(new SipUaEvent.Call(c.Id, VoipCallState.Ended, code, reason));
        // The ended leg stays in _calls for EndedLingerMs, so lookups still see the Ended state
        // before it is removed.
        Later(_t.EndedLingerMs, () =>
        {
            _calls.Remove(c.Id);
            _callOrder.Remove(c.Id);
        });
    }

    /// <summary>
    /// Works in two phases. The posted step ends calls (sending BYE only for live ones) and
    /// unregisters. After ShutdownLingerMs, the second step tears down timers, connections, line
    /// subscriptions and client transactions.
    /// </summary>
    public void Shutdown()
    {
        Post(() =>
        {
            foreach (var c in OrderedCalls.Where(c => c.State != VoipCallState.Ended).ToList())
            {
                if (LiveStates.Contains(c.State)) SendBye(c);
                EndCall(c, null, "shutdown");
            }
            _reconnectTask?.Cancel(); _reconnectTask = null;
            // An expiry of 0 removes the registration. When not registered, bumping _regGen is the
            // only action here.
            if (_regWanted && _regState == SipUaRegistrationState.Registered)
            {
                _regWanted = false;
                SendRegister(0);
            }
            else { _regGen++; }
            _regWanted = false;
        });
        _q.Later(_t.ShutdownLingerMs, () =>
        {
            // The _isShutdown check makes the teardown run at most once, and it is skipped if
            // Dispose already ran.
            if (_isShutdown) return;
            _isShutdown = true;
            _regTask?.Cancel();
            _keepaliveTimer?.Cancel(); _keepaliveTimer = null;
            _routeTask?.Cancel(); _routeTask = null;
            _budgetTask?.Cancel(); _budgetTask = null;
            DropSideConnections();
            foreach (var ls in _lineSubs.Values) { ls.Task?.Cancel(); ls.Task = null; }
            _lineSubs.Clear();
            _conn?.Close(); _conn = null;
            if (_leavingPbx is (var lc, _)) { _leavingPbx = null; lc.Close(); }
            foreach (var tx in _clientTx.Values) tx.Timer?.Cancel();
            _clientTx.Clear();
        });
    }

    public void Drain() => _q.Drain();

    /// <summary>
    /// Closes the connections immediately, without BYE or unregister, and sets _isShutdown so the
    /// delayed teardown step does nothing.
    /// </summary>
    public void Dispose()
    {
        _isShutdown = true;
        _conn?.Close();
        if (_leavingPbx is (var lc, _)) lc.Close();
        _q.Dispose();
    }

    /// <summary>
    /// Идентификатор звонка в записях АТС из заголовка ответа, если годится.
    /// </summary>
    internal static string? PbxCallId(SipMessage m)
    {
        var v = m.Header(PbxCallIdHeader)?.Trim();
        // The value must be trimmed, 1–128 characters long, start with an ASCII letter or digit,
        // and contain only those characters plus ". - _ :". "abc-1:2" passes; "-abc" returns null.
        if (string.IsNullOrEmpty(v) || v.Length > 128 || !char.IsAsciiLetterOrDigit(v[0])) return null;
        return v.All(static ch => char.IsAsciiLetterOrDigit(ch) || ".-_:".Contains(ch)) ? v : null;
    }

    internal static string? RingHeader(SipMessage m)
    {
        var v = m.Header("X-Garvora-Ring")?.Trim();
        if (string.IsNullOrEmpty(v) || v.Length > 256) return null;
        // Only printable ASCII from space to tilde is allowed, up to 256 characters.
        return v.All(static ch => ch is >= ' ' and <= '~') ? v : null;
    }

    internal static string? RingKeyHeader(SipMessage m)
    {
        var v = m.Header("X-Garvora-Ring-Key")?.Trim();
        // Must be 8 to 40 ASCII letters or digits; anything else is rejected.
        if (v is not { Length: >= 8 and <= 40 } || !v.All(char.IsAsciiLetterOrDigit)) return null;
        return v;
    }

    internal static string? LineHeader(SipMessage m)
    {
        var v = m.Header("X-Garvora-Line")?.Trim();
        // Only the length is checked here; any characters are accepted.
        return v is { Length: > 0 and <= 512 } ? v : null;
    }

    internal static string? ShortHeader(SipMessage m, string name)
    {
        var v = m.Header(name)?.Trim();
        return v is { Length: > 0 and <= 64 } ? v : null;
    }

    internal static string? TranslateAutoHeader(SipMessage m)
    {
        var v = m.Header("X-Garvora-Translate-Auto")?.Trim();
        // Over-long values are cut to 64 characters instead of rejected.
        return string.IsNullOrEmpty(v) ? null : v.Length <= 64 ? v : v[..64];
    }

    /// <summary>Любой a=sendonly/a=inactive или c=IN IP4 0.0.0.0
    /// в SDP считается удержанием.</summary>
    public static bool SdpDirectionHeld(string sdp)
    {
        // Lines must match exactly after trimming. Only the IPv4 null address counts, and
        // a=recvonly does not count as held.
        var lines = SipUri.Lines(sdp).Select(l => l.Trim()).ToList();
        return lines.Any(l => l is "a=sendonly" or "a=inactive") || lines.Contains("c=IN IP4 0.0.0.0");
    }

    /// <summary>
    /// Builds a Refer-To with an escaped Replaces header made from the consult dialog. A null
    /// remote tag becomes the literal text "null" in to-tag.
    /// </summary>
    public static string AttendedReferTo(string targetUri, string consultCallId, string remoteTag, string localTag)
        => $"<{targetUri}?Replaces={SipUri.EscapeUriHeader($"{consultCallId};to-tag={remoteTag ?? "null"};from-tag={localTag}")}>";
}
