/*
 * Registers the account with the SIP server, runs its client transactions and moves signaling
 * between the direct path and a fallback path. The public entry points queue their work through
 * Post. SendRequest and Transmit file each outgoing request under the branch of its top Via, and
 * OnResponse matches replies to that entry, answering a 401 or 407 once with a digest retry. Once
 * a REGISTER succeeds, SignalingRegistered updates the SignalingRoute, closes any fallback
 * connection that was set aside, publishes the path and schedules RouteTick. RouteTick then runs
 * OPTIONS probes of the direct path and, when the route asks for it, returns to that path.
 * Generation counters (_regGen, the probe's Gen, _connGen) let late callbacks recognise that they
 * are stale and do nothing.
 */
using System.Net;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Text.Json.Serialization;

namespace Garvora.Voip;

/// <summary>SIP User Agent: регистрация, запросы и ответы, резерв сигнализации.</summary>
public sealed partial class SipUserAgent : IDisposable
{
    /// <summary>Текущий путь сигнализации.</summary>
    public SignalingPath? CurrentSignalingPath
    {
        // Taken under the same lock that PublishPath writes under, because this getter is public
        // and is not routed through Post.
        get { using (_pathLock.EnterScope()) return _signalingPath; }
    }

    // Публикация пути сигнализации: событие — только при смене пути или памяти маршрута.
    private void PublishPath(SignalingPath p, SignalingRouteMemory? memory)
    {
        // The check and the stores happen together under the lock. The event is raised after the
        // lock is released, so handlers run without holding _pathLock.
        bool changed;
        using (_pathLock.EnterScope())
        {
            changed = _signalingPath != p || _lastMemory != memory;
            _signalingPath = p;
            _lastMemory = memory;
        }
        if (changed) Emit(new SipUaEvent.SignalingPathChanged(p, memory));
    }

    // ——— резерв сигнализации: переключение, возврат, проба прямого пути ———

    private long WallMs() => _now().ToUnixTimeMilliseconds();

    /// <summary>
    /// Every route switch is both logged and raised as a SignalingSwitch event.
    /// </summary>
    private void EmitSwitch(TransportSwitchEvent ev)
    {
        _log($"сигнализация: переход {ev.Summary}");
        Emit(new SipUaEvent.SignalingSwitch(ev));
    }

    // Политика из учётки → маршрут. Смена на лету может вернуть на прямой путь.
    private void ApplySignalingPolicy(SipUaAccount acc)
    {
        // Without a relay the fallback is removed from the effective policy, so a route is never
        // built around a relay that does not exist.
        var eff = _relay != null ? acc.SignalingPolicy : acc.SignalingPolicy with { Fallback = null };
        var primary = PrimaryPath(acc);
        var r = _route;
        if (r == null)
        {
            // With no fallback path, no route object is created, and the code that reads _route
            // treats null as plain direct signaling.
            if (eff.FallbackPath == null) return;
            // The route is seeded with remembered route memory and the network key. On a network
            // where only the fallback has worked before, it can therefore start out on the
            // fallback, which the next statement logs.
            _route = new SignalingRoute(primary, eff, _routeMemory, _networkKey,
                WallMs(), _routeJitter);
            if (SignalingPaths.IsFallback(_route.Active))
                _log($"сигнализация: в этой сети работал только резерв — сразу "
                   + SignalingPaths.Wire(_route.Active));
            return;
        }
        // SetPolicy returning true means the new policy wants the direct path back. The tick is
        // scheduled with soon, so it is not delayed until the next probe.
        if (r.SetPolicy(eff, primary, WallMs()))
        {
            _log("сигнализация: политика сняла резерв — возврат на прямой путь вне звонка");
            ScheduleRouteTick(soon: true);
        }
    }

    // Возврат — только вне звонка и после окна спокойствия: звонок не должен
    // застать возврат (re-INVITE → переходные 408/491 → разрыв).
    private bool QuietForReturn(SignalingRoute r)
    {
        // A return is blocked while any call is not Ended. _lastCallEndedAt of 0 means no call has
        // ended yet, so there is no quiet window to wait out. Example: with ReturnQuietMs 30000
        // and the last call ended 10 s ago, the result is false.
        if (_calls.Values.Any(c => c.State != VoipCallState.Ended)) return false;
        return _lastCallEndedAt == 0
            || NowMs() - _lastCallEndedAt >= r.Policy.Timers.ReturnQuietMs;
    }

    /// <summary>
    /// At most one route timer exists: the previous one is always cancelled first. A new one is
    /// armed only while the route is on the fallback.
    /// </summary>
    private void ScheduleRouteTick(bool soon = false)
    {
        _routeTask?.Cancel();
        _routeTask = null;
        var r = _route;
        if (r is not { OnFallback: true }) return;

        // Example: when NextProbeAtMs is 45 s in the future and no return is wanted, wait is
        // 45000. A pending return or soon gives 0, and an overdue probe is clamped to 0.
        long wait = soon || r.ReturnWanted != null
            ? 0
            : r.NextProbeAtMs is { } at ? Math.Max(0, at - WallMs()) : 0;
        // With neither a probe nor a return pending, there is nothing to wake up for, and no timer
        // is armed.
        if (!soon && r.NextProbeAtMs == null && r.ReturnWanted == null) return; // решено, нечего ждать
        // не раньше окна спокойствия после звонка
        if (!QuietForReturn(r)) wait = Math.Max(wait, r.Policy.Timers.ReturnQuietMs);
        // While a call is live or recent, the whole ReturnQuietMs window is used as the minimum
        // delay, not the time left in it. The value is clamped because Later takes an int.
        _routeTask = Later((int)Math.Min(int.MaxValue, wait), () =>
        {
            // The handle is cleared before RouteTick runs, so that a reschedule from inside it
            // does not cancel the timer that is currently running.
            _routeTask = null;
            RouteTick();
        });
    }

    /// <summary>
    /// The route is left alone while registration is no longer wanted, while a parallel return
    /// registration (_retiring) is in progress, or while a probe is running.
    /// </summary>
    private void RouteTick()
    {
        var r = _route;
        // Идёт параллельная регистрация или проба — ни проба, ни возврат поверх неё
        if (r is not { OnFallback: true } || !_regWanted || _retiring != null || _probeRun != null)
            return;
        // The reschedule inside ScheduleRouteTick applies the quiet window, so the tick comes back
        // after that window instead of busy-looping.
        if (!QuietForReturn(r)) { ScheduleRouteTick(); return; }

        // A policy change, or having no connection at all, forces the hard switch. Otherwise the
        // direct path is registered on a second connection while the fallback keeps serving.
        if (r.ReturnWanted != null)
        {
            // политика сняла резерв или соединения нет — жёсткий переход,
            // иначе — параллельная регистрация прямого пути
            if (r.ReturnWanted == "policy_changed" || _conn == null) ReturnToPrimaryHard();
            else BeginReturn();
            return;
        }
        // проба — только с живого резервного соединения и в срок
        if (_conn is not { } live || !SignalingPaths.IsFallback(_connPath) || !r.ProbeDue(WallMs()))
        { ScheduleRouteTick(); return; }
        RunProbe();
    }

    // Теневая проба прямого пути: своя транзакция OPTIONS на отдельном соединении —
    // регистрация резервного пути при этом живёт.
    private void RunProbe()
    {
        // Each probe gets a fresh generation and its own sink, so messages and timers from an
        // earlier probe cannot settle this one.
        if (_account is not { } acc) return;
        int gen = NewGen();
        var sink = MakeSink(gen);
        var run = new ProbeRun(gen, Digest.Token(12));
        _probeRun = run;
        _log("сигнализация: проба прямого пути");
        // The timeout covers both the connect and the OPTIONS exchange. Example: with
        // ProbeTimeoutMs 5000 and no route, it is 5000 + 6000 = 11000 ms.
        run.Timer = Later(_t.ProbeTimeoutMs + (_route?.Policy.Timers.ConnectBudgetMs ?? 6000),
            () => FinishProbe(gen, false));
        // Открытие соединения синхронное — вне этого потока; обмен пробы — в своём потоке
        ThreadPool.QueueUserWorkItem(_ =>
        {
            try
            {
                var conn = _connector.Open(acc.Host, acc.Port,
                    acc.Transport == SipTransportKind.Tls, acc.TlsPinSha256, sink, _log);
                Post(() =>
                {
                    // The connection opened on the pool thread is closed if this probe has already
                    // finished or been replaced while the connect was in flight.
                    if (_probeRun is not { } pr || pr.Gen != gen) { conn.Close(); return; }
                    pr.Conn = conn;
                    // The OPTIONS is sent straight on the probe connection and not through
                    // Transmit, so no ClientTx is created. The reply is matched by OnProbeMessage
                    // through the probe's random Call-ID.
                    var req = OptionsRequest(acc, conn);
                    req.Set("Call-ID", pr.CallId);
                    req.Headers.Insert(0, ("Via", Via(conn)));
                    req.Add("Max-Forwards", "70");
                    req.Add("User-Agent", acc.UserAgent);
                    // A send failure or a failed Open settles the probe as failed at once instead
                    // of waiting for the timer.
                    try { conn.Send(req); } catch { FinishProbe(gen, false); }
                });
            }
            catch { Post(() => FinishProbe(gen, false)); }
        });
    }

    // Ответ (в любом статусе) на наш OPTIONS по Call-ID пробы — путь жив; без ответа —
    // по таймауту. На чужие ответы пробы не реагируем.
    private void OnProbeMessage(SipMessage m)
    {
        // Any status, including 4xx or 5xx, counts as success, because any reply shows that the
        // direct path carries SIP. Requests are ignored, and so are responses with a different
        // Call-ID.
        if (_probeRun is not { } pr || m.IsRequest || m.CallId != pr.CallId) return;
        FinishProbe(pr.Gen, true);
    }

    /// <summary>
    /// The response, the send failure and the timeout can all race to this point. The generation
    /// check lets only the first one count.
    /// </summary>
    private void FinishProbe(int gen, bool ok)
    {
        if (_probeRun is not { } pr || pr.Gen != gen) return;   // уже решено
        _probeRun = null;
        pr.Timer?.Cancel();
        pr.Conn?.Close();
        var r = _route;
        if (r == null) return;
        // ProbeResult counts consecutive successes and reports when enough have been collected.
        // The log shows progress, for example 2/3 against ProbeOkNeeded.
        bool return_ = r.ProbeResult(ok, WallMs());
        _log($"сигнализация: проба прямого пути — {(ok ? "жив" : "нет")} "
           + $"({r.ProbeOk}/{r.Policy.Timers.ProbeOkNeeded})");
        // Even after enough successful probes, the return waits for the quiet window. Otherwise
        // the next tick is scheduled.
        if (return_ && QuietForReturn(r)) BeginReturn();
        else ScheduleRouteTick();
    }

    // Возврат: резервное соединение откладывается (не закрывается), REGISTER идёт по
    // новому соединению к прямому пути; после регистрации резерв закрывается.
    private void BeginReturn()
    {
        if (_route is not { } r) return;
        // A parallel return needs a live connection that is a fallback, and no other return
        // already in progress.
        if (_conn is not { } fb || !SignalingPaths.IsFallback(_connPath) || _retiring != null) return;
        r.BeginReturn(WallMs());
        _log("сигнализация: возврат на прямой путь " + SignalingPaths.Wire(r.Primary));
        // The fallback is parked together with its generation and path, so RestoreRetiring can put
        // it back exactly as it was. Meanwhile OnRetiringMessage answers whatever still arrives on
        // it.
        _retiring = new Retiring(fb, _connGen, _connPath);
        // With _conn cleared, SendRegister has to obtain a new connection, and r.BeginReturn has
        // already made the direct path the active one. The keepalive of the parked fallback is
        // stopped.
        _conn = null;                    // REGISTER идёт на параллельный поток
        _keepaliveTimer?.Cancel();
        _keepaliveTimer = null;
        _connGen = NewGen();             // новое поколение соединения
        _reconnectAttempt = 0;
        SendRegister();
    }

    // Жёсткий переход на прямой путь: сброс текущего соединения и переподключение.
    private void ReturnToPrimaryHard()
    {
        if (_route is not { } r) return;
        // The route is switched to the direct path before the drop, so ReconnectNow connects to
        // the direct path and not back to the fallback.
        r.BeginReturn(WallMs());
        _log("сигнализация: переход на прямой путь " + SignalingPaths.Wire(r.Primary));
        DropConnection();
        _reconnectAttempt = 0;
        ReconnectNow();                          // текущий путь — прямой → Reconnect его
    }

    // Неудачный возврат: новое соединение закрыть, отложенный резерв вернуть в работу
    // вместе с ожидающими соединения запросами.
    private void RestoreRetiring(bool reRegister)
    {
        if (_retiring is not { } ret) return;
        _retiring = null;
        // Waiters are copied and cleared before the pending connection is closed, so that they
        // receive the restored fallback and not a failure.
        List<Action<ISipConnection?>> waiters = [.. _waitingForConn];   // снять ожидающих до закрытия
        _waitingForConn.Clear();
        _budgetTask?.Cancel();
        _budgetTask = null;
        var pending = _conn;
        _conn = null;
        // The unfinished connection to the direct path has not been adopted by anything, so it is
        // closed here.
        pending?.Close();                        // никем не принят — закрыть
        _connecting = false;
        // Generation, connection, path and actual path are restored together, so that callbacks
        // tagged with the fallback's generation count as current again.
        _connGen = ret.Gen;
        _conn = ret.Conn;
        _connPath = ret.Path;
        _connActual = ActualPath(ret.Conn, ret.Path);
        if (_route is { } r)
            if (r.ReturnFailed(ret.Path, WallMs()) is { } ev) EmitSwitch(ev);
        if (_account is { } a) StartKeepalive(a, ret.Conn);
        // Requests that were waiting for the new connection are handed the fallback connection
        // instead. A re-register is sent only if the caller asks for one.
        foreach (var w in waiters) w(ret.Conn);
        if (reRegister) SendRegister();
        ScheduleRouteTick();
    }

    // Запросы на откладываемом резервном соединении: OPTIONS — 200, прочее — 480;
    // ответы — в общую обработку.
    private void OnRetiringMessage(SipMessage m, ISipConnection c)
    {
        // Responses still go to normal matching, so transactions that started on the parked
        // fallback can complete.
        if (!m.IsRequest) { OnResponse(m); return; }
        // An ACK never gets a response. A request without From, To or CSeq cannot be answered and
        // is dropped.
        if (m.Method == "ACK"
            || m.Header("From") is not { } from || m.Header("To") is not { } to
            || m.Header("CSeq") is not { } cs)
            return;                       // ACK и неполные запросы — без ответа

        // OPTIONS gets 200 so that keepalive-style checks still succeed. Every other request gets
        // 480 while the connection is being retired.
        int status = m.Method == "OPTIONS" ? 200 : 480;
        string phrase = m.Method == "OPTIONS" ? "OK" : "Temporarily Unavailable";
        var resp = SipMessage.Response(status, phrase);
        // Via, From, To, Call-ID and CSeq are copied so the peer can match the response. A failed
        // send is ignored because the connection is on its way out.
        foreach (var v in m.HeaderAll("Via")) resp.Add("Via", v);
        resp.Add("From", from).Add("To", to).Add("Call-ID", m.CallId).Add("CSeq", cs);
        try { c.Send(resp); } catch { }
    }

    // Режим push: отложенная подготовка резерва по плану маршрута.
    private void ArmPushPrepare()
    {
        // Any earlier prepare timer is cancelled, so at most one prepare timer is pending.
        _pushPrepareTask?.Cancel();
        _pushPrepareTask = null;
        if (_route is not { } r) return;
        var (mode, prepareIn) = r.PushPlan(WallMs());
        // Nothing is armed when the route's push plan gives no prepare delay or when no relay is
        // configured.
        if (prepareIn == null || _relay == null) return;
        _pushPrepareTask = Later(prepareIn.Value, () =>
        {
            _pushPrepareTask = null;
            QolTick();
            if (_route is not { } rt) return;
            // Fallback alternates are prepared only if the route is still in VoipPush mode when
            // the timer fires. If the plan has left that mode by then, the fallback stays cold and
            // is only used lazily.
            if (rt.Mode() == SignalingMode.VoipPush)
            {
                if (rt.Last != null) PrepareAlternates(rt.Last);
                var (m, _) = rt.PushPlan(WallMs());
                if (m != SignalingMode.VoipPush)
                    _log("push-режим: чистое окно закрылось, резерв остаётся холодным — "
                       + "без догрева транспорт не создаётся, только ленивый fallback");
                return;
            }
        });
    }

    // Принятие подготовленного резерва как текущего соединения.
    private void AdoptPrepared()
    {
        // A connection must have been prepared; otherwise the call does nothing.
        if (_prepared is not { Conn: { } pc } pr) return;
        _prepared = null;
        _adoptPreparedOnReady = false;
        // The budget timer belongs to the connect that was in progress, which the prepared
        // connection replaces. If it were left running, it could end the adopted connection.
        _budgetTask?.Cancel();               // отсчёт чужого connect долой
        _budgetTask = null;
        // The prepared connection's own generation becomes current, so its sink's messages are
        // accepted.
        _connGen = pr.Gen;
        _log("сигнализация: берём подготовленный резерв");
        Connected(pc, FallbackPathOrRelay);
    }

    private void SignalingRegistered()
    {
        if (_conn is { } rc) NoteRegisteredConn(rc);
        // Without a route there is no fallback logic: the actual path is published with no route
        // memory.
        if (_route is not { } r)
        {
            PublishPath(_connActual, null);
            return;
        }
        // The route records which path registered and may report a switch, for example the return
        // to the direct path completing.
        if (r.Registered(_connPath, WallMs()) is { } ev) EmitSwitch(ev);
        // Прямой путь зарегистрирован — отложенный резерв закрывается
        if (_retiring is { } ret)
        {
            _retiring = null;
            _log("сигнализация: прямой путь зарегистрирован — резерв закрыт");
            ret.Conn.Close();
        }
        PublishPath(_connActual, r.Memory);
        // ScheduleRouteTick arms a timer only if the route is still on the fallback, for further
        // probes or a return.
        ScheduleRouteTick();
    }

    private string ContactUri(ISipConnection c, string? user = null) =>
        $"sip:{user ?? _account!.Username}@{HostPort(c)};transport={c.Proto.ToLowerInvariant()}";

    /// <summary>
    /// Every call builds a new branch with the z9hG4bK prefix that RFC 3261 requires. rport asks
    /// the server to reply to the source port it actually saw.
    /// </summary>
    private string Via(ISipConnection c) =>
        $"SIP/2.0/{c.Proto} {HostPort(c)};branch=z9hG4bK{Digest.Token(8)};rport";

    /// <summary>
    /// A LocalPort of 0 or less leaves the port out, giving just the address.
    /// </summary>
    private static string HostPort(ISipConnection c) =>
        c.LocalPort > 0 ? $"{c.LocalAddress}:{c.LocalPort}" : c.LocalAddress;

    private string Aor(string? user = null) => "sip:" + (user ?? _account!.Username) + "@" + _account!.Domain;

    /// <summary>
    /// A bare user such as "200" becomes sip:200@domain. Targets that start with sip: or sips: are
    /// used as they are.
    /// </summary>
    private string TargetUri(string target) =>
        target.StartsWith("sip:", StringComparison.Ordinal) || target.StartsWith("sips:", StringComparison.Ordinal) ? target : Aor(target);

    // ——— основные утилиты ———

    private void SendRequest(Func<ISipConnection, SipMessage?> build, Action<SipMessage> onResponse, SipUaAccount? authAcc = null)
    {
        WithConn(c =>
        {
            // With no connection, the caller still receives a final response: a synthesised 503
            // carrying _noTransportReason. If the builder returns null, the request is dropped and
            // no callback is ever made.
            if (c == null) { onResponse(SipMessage.Response(503, _noTransportReason)); return; }
            var req = build(c);
            if (req == null) return;
            Transmit(c, req, onResponse, authAcc);
        });
    }

    private void Transmit(ISipConnection c, SipMessage req, Action<SipMessage> onResponse, SipUaAccount? authAcc = null)
    {
        // Any existing Via is replaced with a fresh one for this connection. A resent request
        // therefore gets a new branch and a new transaction entry.
        req.Remove("Via");
        req.Headers.Insert(0, ("Via", Via(c)));
        if (req.Header("Max-Forwards") == null) req.Add("Max-Forwards", "70");
        if (req.Header("User-Agent") == null)
        {
            var pAcc = authAcc ?? _account;
            if (pAcc != null) req.Add("User-Agent", pAcc.UserAgent);
        }
        var tx = new ClientTx(req, onResponse, authAcc) { Via = c };
        // The transaction is stored under the top Via branch, which is also the key OnResponse
        // uses to look it up.
        var branch = req.TopViaBranch ?? "";
        _clientTx[branch] = tx;
        // When the timer fires, the caller receives a synthetic 408 only if the transaction is
        // still registered and no final response has been seen.
        tx.Timer = Later(_t.TxTimeoutMs, () =>
        {
            if (!_clientTx.Remove(branch)) return;
            if (tx.FinalSeen) return;
            onResponse(SipMessage.Response(408, "Timeout"));
        });
        try { c.Send(req); }
        catch (Exception e)
        {
            _log("send: " + e.Message);
            // A write error on the current connection goes to connection-loss handling.
            if (ReferenceEquals(_conn, c)) OnConnLost(e, ConnDropReason.WriteError);
            // запись в уже сменённое старое сетевое соединение не затрагивает новую
            // привязку, но транзакция не должна остаться без финала
            else if (_clientTx.Remove(branch))
            {
                tx.Timer?.Cancel();
                onResponse(SipMessage.Response(503, "Transport closed"));
            }
        }
    }

    private void OnResponse(SipMessage resp)
    {
        var branch = resp.TopViaBranch;
        // Responses are matched by branch and also by CSeq method. A CANCEL and its INVITE share a
        // branch, and the method keeps them apart.
        if (branch == null || !_clientTx.TryGetValue(branch, out var tx)) return;
        if (!resp.CSeq.Method.Equals(tx.Request.Method ?? "", StringComparison.OrdinalIgnoreCase)) return;
        int code = resp.StatusCode;
        // Provisional responses are delivered but leave the transaction open. A final response
        // removes it and cancels its timer.
        bool final = code >= 200;
        string method = tx.Request.Method ?? "";
        if (final)
        {
            tx.FinalSeen = true;
            tx.Timer?.Cancel();
            _clientTx.Remove(branch);
            // A final INVITE failure at 300 or above is ACKed here, inside the transaction.
            if (method == "INVITE" && code >= 300) SendAckNon2xx(tx.Request, resp);
            // A 401 or 407 is answered at most once per request. If no retry can be built, the
            // challenge itself is passed to the caller.
            if ((code == 401 || code == 407) && !tx.AuthTried)
            {
                var retry = WithAuth(tx.Request, resp, tx.AuthAcc);
                if (retry == null) tx.OnResponse(resp);
                else
                {
                    // повтор запроса с уходящего соединения — на нём же
                    if (_leavingPbx is var (lc, _) && ReferenceEquals(tx.Via, lc))
                        Transmit(lc, retry, r => tx.OnResponse(r), tx.AuthAcc);
                    else SendRequest(_ => retry, r => tx.OnResponse(r), tx.AuthAcc);
                    // The retry's transaction is marked AuthTried, so a second challenge reaches
                    // the caller and does not cause another retry.
                    var nb = retry.TopViaBranch;
                    if (nb != null && _clientTx.TryGetValue(nb, out var retryTx))
                        retryTx.AuthTried = true;
                }
                return;
            }
        }
        tx.OnResponse(resp);
    }

    private SipMessage? WithAuth(SipMessage req, SipMessage resp, SipUaAccount? authAcc = null)
    {
        var acc = authAcc ?? _account;
        if (acc == null || req.Method is not {} method || req.RequestUri is not {} uri) return null;
        string challengeHeader, authHeader;
        // Any status other than 407 uses the server header pair. 407 uses the proxy pair.
        if (resp.StatusCode != 407) { challengeHeader = "WWW-Authenticate"; authHeader = "Authorization"; }
        else { challengeHeader = "Proxy-Authenticate"; authHeader = "Proxy-Authorization"; }
        string? ch = resp.Header(challengeHeader);
        if (ch == null) return null;
        var retry = SipMessage.Request(method, uri);
        // Заголовки повтора — в исходном порядке, без Via и прежней авторизации
        foreach (var h in req.Headers)
            if (!h.Name.Equals("Via", StringComparison.OrdinalIgnoreCase) &&
                !h.Name.Equals(authHeader, StringComparison.OrdinalIgnoreCase))
                retry.Headers.Add(h);
        retry.Body = req.Body;
        var (seq, seqMethod) = req.CSeq;
        int btSeq;
        // REGISTER takes the next number from the shared _regCseq, so CSeq keeps rising under the
        // single registration Call-ID.
        if (method == "REGISTER") btSeq = ++_regCseq;
        else if (_calls.TryGetValue(req.CallId, out var call))
        {
            // входящий звонок: INVITE продолжает номер исходного запроса, прочее — локальный счётчик
            btSeq = !call.Outgoing && method == "INVITE" ? seq + 1 : ++call.LocalCseq;
        }
        else btSeq = seq + 1;
        retry.Set("CSeq", $"{btSeq} {seqMethod}");
        // The digest uses AuthUsername when it is set, and Username otherwise. A challenge that
        // cannot be parsed is logged and gives null, so the challenge is passed to the caller.
        try { retry.Add(authHeader, Digest.Authorization(Digest.ParseChallenge(ch), method, uri,
                                               acc.AuthUsername ?? acc.Username, acc.Password, ha1: acc.Ha1)); }
        catch (Exception e) { _log("digest: " + e.Message); return null; }
        // повтор INVITE становится текущим запросом звонка
        if (method == "INVITE" && _calls.TryGetValue(req.CallId, out var fci) && ReferenceEquals(fci.Invite, req)) fci.Invite = retry;
        return retry;
    }

    private void SendAckNon2xx(SipMessage invite, SipMessage resp)
    {
        // The ACK reuses the INVITE's top Via, and with it the branch, because an ACK to a non-2xx
        // belongs to the INVITE transaction. The To header comes from the response so that it
        // carries the remote tag.
        if (invite.HeaderAll("Via").FirstOrDefault() is not { } via || invite.Header("From") is not {} from || resp.Header("To") is not {} to) return;
        var ack = SipMessage.Request("ACK", invite.RequestUri ?? "")
            .Add("Via", via).Add("Max-Forwards", "70")
            .Add("From", from).Add("To", to).Add("Call-ID", invite.CallId)
            .Add("CSeq", $"{invite.CSeq.Number} ACK");
        // ACK к не-2xx — с теми же Route, что у INVITE
        foreach (var r in invite.HeaderAll("Route")) ack.Add("Route", r);
        // The ACK is not sent through Transmit and has no transaction. Send errors are ignored.
        try { _conn?.Send(ack); } catch { }
    }

    // ——— РЕГИСТРАЦИЯ ———

    public void Register(SipUaAccount account)
    {
        Post(() =>
        {
            var prev = _account;
            // Обновление только ICE-серверами и политикой — без перерегистрации: применяем на лету.
            if (_account is { } cur && _regWanted && account.SameIgnoringIce(cur) && account != cur)
            {
                _account = account;
                _log($"обновлены ICE ({account.IceServers.Count}) и политика (медиа {account.MediaPolicy.Id}, сигнализация {account.SignalingPolicy.Id}) — без перерегистрации");
                if (!cur.IceServers.SequenceEqual(account.IceServers) || cur.MediaPolicy != account.MediaPolicy) IceUpdated(account);
                // смена политики на лету — решение маршрута по ней, без перерегистрации
                if (cur.SignalingPolicy != account.SignalingPolicy) ApplySignalingPolicy(account);
                return;
            }
            // pathChanged means the transport endpoint changed: host, port, transport or TLS pin.
            bool pathChanged = _account is { } curP && curP != account && (curP.Host != account.Host
                || curP.Port != account.Port || curP.Transport != account.Transport || curP.TlsPinSha256 != account.TlsPinSha256);
            // On the first Register, _account is null and the comparison is true, so
            // _credentialsSetAt is set.
            if (_account?.Username != account.Username || _account?.Password != account.Password || _account?.AuthUsername != account.AuthUsername)
                _credentialsSetAt = NowMs();
            // Смена AoR при действующей регистрации: старую привязку снимаем на прежнем соединении
            ISipConnection? leaving = null;
            // Changing the AoR while registered needs the old binding removed. The state is set to
            // Unregistered directly, without SetReg, so no event is raised.
            if (_account is { } curU && _regWanted && _regState == SipUaRegistrationState.Registered
                && _conn is var cc && cc != null && !SameAor(curU, account))
            {
                leaving = cc;
                _regState = SipUaRegistrationState.Unregistered;   // без ложного события
                // When the endpoint also changes, the old connection is parked in _leavingPbx,
                // closing any connection parked there before, and detached from _conn. That way it
                // is still open for the de-REGISTER.
                if (pathChanged) { _leavingPbx?.Item1.Close(); _leavingPbx = (cc, _connGen); _conn = null; }
            }
            _account = account;
            _regWanted = true;
            ApplySignalingPolicy(account);
            if (prev != null && !prev.IceServers.SequenceEqual(account.IceServers)) IceUpdated(account);
            // A changed endpoint drops the current connection, and SendRegister then has to
            // connect anew.
            if (pathChanged)
            {
                NoteDrop(ConnDropReason.AccountChanged);
                DropConnection();
            }
            // The de-REGISTER uses the previous account, while the new REGISTER follows on
            // whichever connection SendRequest provides.
            if (prev != null && leaving != null) DeregisterLeaving(prev, leaving);
            _reconnectAttempt = 0;
            SendRegister();
        });
    }

    /// <summary>
    /// The user part is compared with case, the domain without case.
    /// </summary>
    internal static bool SameAor(SipUaAccount a, SipUaAccount b) =>
        a.Username == b.Username && string.Equals(a.Domain, b.Domain, StringComparison.OrdinalIgnoreCase);

    // De-REGISTER старой учётки: контакт привязан к своему AoR — без этого вызовы
    // продолжали бы приходить пользователю A поверх ветки пользователя B на тот же
    // контакт.
    private void DeregisterLeaving(SipUaAccount acc, ISipConnection c)
    {
        _log("смена учётки: снимаем привязку " + acc.Username + " (REGISTER Expires: 0)");
        // Passing the old account makes Transmit and any digest retry use the old credentials.
        // Because the transaction records the leaving connection, OnResponse keeps a retry on that
        // connection.
        Transmit(c, RegisterRequest(acc, c, 0), r =>
        {
            if (r.StatusCode < 200) return;
            _log($"de-REGISTER {acc.Username}: {r.StatusCode}");
            // The parked connection is closed on any final response, as long as it is still the
            // one parked.
            if (_leavingPbx is var (leaving, _) && ReferenceEquals(leaving, c))
            {
                _leavingPbx = null;
                c.Close();
            }
        }, acc);
    }

    public void Unregister()
    {
        Post(() =>
        {
            _regWanted = false;
            _regTask?.Cancel(); _regTask = null;
            _reconnectTask?.Cancel(); _reconnectTask = null;
            _routeTask?.Cancel(); _routeTask = null;
            DropSideConnections();     // все побочные соединения
            // An Expires: 0 REGISTER is sent only when registered on a live connection. Otherwise
            // _regGen is bumped, so responses to REGISTERs still in flight are treated as stale.
            if (_conn != null && _regState == SipUaRegistrationState.Registered) SendRegister(0);
            else { _regGen++; SetReg(SipUaRegistrationState.Unregistered); }
        });
    }

    public void RefreshRegistration()
    {
        Post(() =>
        {
            if (!_regWanted) return;
            _reconnectAttempt = 0;
            // A refresh is carried out as an immediate reconnect with the attempt counter reset.
            ReconnectNow();
        });
    }

    public static int RefreshAfterSec(int granted)
    {
        // The margin is granted/4 clamped to 30..120 s, and the result is at least granted/2 and
        // at least 10. Examples: 3600 → 3480; 60 → 30; 0 → 10.
        int margin = Math.Min(Math.Max(granted / 4, 30), 120);
        return Math.Max(Math.Max(granted - margin, granted / 2), 10);
    }

    /// <summary>Новое соединение и REGISTER — пробуждение приложения/сети.
    /// При активном звонке соединение не пересоздаётся: REGISTER идёт по текущему.</summary>
    public void RegisterOnFreshConnection()
    {
        Post(() =>
        {
            if (!_regWanted || _account == null) return;
            _reconnectAttempt = 0;
            // A live call keeps its connection, and only the REGISTER is repeated on it.
            if (_calls.Values.Any(c => c.State != VoipCallState.Ended))
            {
                _log("пробуждение: на потоке есть звонок — поток жив, REGISTER по нему");
                ReconnectNow();
                return;
            }
            _log("пробуждение: новый поток к АТС и REGISTER (новый контакт)"
               + (_route is { } rw ? " путём " + SignalingPaths.Wire(rw.Active) : ""));
            // Without calls, the connection is dropped and rebuilt, which also gives a new
            // Contact. Any probe timer goes with the old connection.
            NoteDrop(ConnDropReason.PushWake);
            DropConnection();
            _routeTask?.Cancel(); _routeTask = null;   // проба сносится с потоком
            _pushWakeAtMs = NowMs();
            ReconnectNow();
            ArmPushPrepare();
        });
    }

    private void SetReg(SipUaRegistrationState s, int? code = null, string? reason = null)
    {
        _regState = s;
        SipUaEvent.Registration ev = new(s, code, reason);
        // Records compare by value, so a Failed event identical to the previous event is not
        // raised again. _regState is updated in any case.
        if (ev == _lastRegEvent && s == SipUaRegistrationState.Failed) return;
        _lastRegEvent = ev;
        Emit(ev);
    }

    private void SendRegister(int? expires = null)
    {
        if (_account is not { } acc) return;
        int exp = expires ?? acc.ExpiresSec;
        // The state moves to Registering only for a real registration from a state other than
        // Registered. Refreshes therefore do not leave Registered, and an Expires: 0 REGISTER
        // never shows Registering.
        if (exp > 0 && _regState != SipUaRegistrationState.Registered)
            SetReg(SipUaRegistrationState.Registering);
        _regTask?.Cancel(); _regTask = null;
        // Every send takes a new generation. The response closures compare their captured gen
        // against _regGen and _abortedRegGen.
        int gen = ++_regGen;
        // sentOn is shared by this send's closures and limits the challenge handling here to one
        // auth retry per generation.
        int? sentOn = null;              // поколение, для которого уже отправлен повтор с авторизацией
        SendRequest(_ => RegisterRequest(acc, _conn!, exp), resp =>
        {
            // Только ответ текущей генерации меняет состояние; ответ оборванной попытки — устаревший.
            if (gen != _regGen || gen == _abortedRegGen)
            {
                StaleRegisterResponse(acc, exp, resp, _conn);
                return;
            }
            int code = resp.StatusCode;
            if (code < 200) return;
            if (code >= 200 && code <= 299)
            {
                if (exp == 0) { SetReg(SipUaRegistrationState.Unregistered); return; }
                SetReg(SipUaRegistrationState.Registered, code);
                SignalingRegistered();
                _reconnectAttempt = 0;
                _pushWakeAtMs = 0;
                // Example: granted 600 s → RefreshAfterSec 480; with ExpiresThresholdPercent 90
                // that is 432000 ms. 1000L keeps the product from overflowing an int.
                _regTask = Later((int)(RefreshAfterSec(GrantedExpires(resp, exp)) * 1000L * _t.ExpiresThresholdPercent / 100), () =>
                {
                    if (_regWanted) { _reconnectAttempt = 0; ReconnectNow(); }
                });
                // When a 2xx carries no WWW-Authenticate header, a recheck is scheduled after
                // SuspiciousGrantRecheckSec, given the code and the Server header.
                bool bare = resp.Header("WWW-Authenticate") == null;
                string line = $"зарегистрировано ({code})";
                if (bare)
                {
                    line += $" — без подтверждения авторизации; повторная регистрация для "
                        + $"последующих событий напоминается";
                    Later(_t.SuspiciousGrantRecheckSec * 1000,
                        () => CheckSuspiciousGrant(acc, code, resp.Header("Server")));
                }
                _log(line);
            }
            else if (code == 401 || code == 407)
            {
                // A 401 or 407 arrives here when OnResponse did not retry it. Without a
                // WWW-Authenticate header, or on a second challenge in the same generation,
                // registration fails.
                if (resp.Header("WWW-Authenticate") == null) { SetReg(SipUaRegistrationState.Failed, code, resp.Reason); return; }
                if (sentOn == _regGen) { SetReg(SipUaRegistrationState.Failed, code, resp.Reason); return; }
                sentOn = _regGen;
                // The retry is a newly built REGISTER, with its own CSeq increment, answering the
                // current challenge. Its success re-arms the refresh timer in the same way as the
                // direct 2xx.
                SendRequest(_ => WithAuth(RegisterRequest(acc, _conn!, exp), resp), r =>
                {
                    if (gen != _regGen || gen == _abortedRegGen) { StaleRegisterResponse(acc, exp, r, _conn); return; }
                    int c2 = r.StatusCode;
                    if (c2 >= 200 && c2 <= 299)
                    {
                        SetReg(expires == 0 ? SipUaRegistrationState.Unregistered : SipUaRegistrationState.Registered, c2);
                        if (expires != 0)
                        {
                            SignalingRegistered();
                            _regTask = Later((int)(RefreshAfterSec(GrantedExpires(r, exp)) * 1000L * _t.ExpiresThresholdPercent / 100), () =>
                            {
                                if (_regWanted) { _reconnectAttempt = 0; ReconnectNow(); }
                            });
                        }
                    }
                    else if (c2 >= 300) SetReg(SipUaRegistrationState.Failed, c2, r.Reason);
                }, acc);
            }
            else SetReg(SipUaRegistrationState.Failed, code, resp.Reason);
        });
    }

    private SipMessage RegisterRequest(SipUaAccount acc, ISipConnection c, int exp)
    {
        // Each build takes the next CSeq. Call-ID and From tag stay fixed across registrations, so
        // the registrar sees a single registration sequence.
        _regCseq++;
        var to = new NameAddr(acc.DisplayName, "sip:" + acc.Username + "@" + acc.Domain);
        // The Request-URI is the bare domain. To has no tag and Contact points at this
        // connection's local address.
        var m = SipMessage.Request("REGISTER", "sip:" + acc.Domain)
            .Add("From", new NameAddr(acc.DisplayName, "sip:" + acc.Username + "@" + acc.Domain).WithTag(_regFromTag).ToString())
            .Add("To", to.ToString())
            .Add("Call-ID", _regCallId)
            .Add("CSeq", $"{_regCseq} REGISTER")
            .Add("Contact", "<" + ContactUri(c, acc.Username) + ">")
            .Add("Expires", exp.ToString())
            .Add("Allow", Allow)
            .Add("Supported", "replaces");
        return m;
    }

    internal static int GrantedExpires(SipMessage resp, int exp)
    {
        // The first Contact with a numeric expires parameter wins, then the Expires header, and
        // finally the requested value. Example: Contact ;expires=300 with Expires: 600 gives 300.
        var fromContact = resp.HeaderAll("Contact").Select(ct => SipMessage.ParamOf(ct, "expires"))
            .Select(v => int.TryParse(v, out var i) ? (int?)i : null).FirstOrDefault(v => v != null);
        return fromContact ?? (int.TryParse(resp.Header("Expires")?.Trim(), out var g) ? g : exp);
    }

    // Ответ на отменённый/заменённый REGISTER: статус не трогаем. Если сервер его принял,
    // а учётка уже другая — снимаем выданную привязку.
    private void StaleRegisterResponse(SipUaAccount acc, int exp, SipMessage resp, ISipConnection? c)
    {
        int code = resp.StatusCode;
        if (code < 200) return;
        _log($"REGISTER {code} {acc.Username}: ответ на отменённую/заменённую регистрацию — статус не меняем");
        // A binding is removed only for a 2xx that granted a positive expiry to a real
        // registration on a known connection.
        if (code < 200 || code > 299 || exp == 0 || c == null || GrantedExpires(resp, exp) <= 0) return;
        // If registration is still wanted for the same username and domain, the binding is still
        // valid and is kept.
        if (_regWanted && _account is { } cur && cur.Username == acc.Username && cur.Domain == acc.Domain) return;
        // Снять можно только привязку того соединения, где она выдана, и оно должно быть живо
        if (!ReferenceEquals(c, _conn))
        {
            _log("привязку " + acc.Username + " не снять: поток уже закрыт — истечёт сама");
            return;
        }
        // Если соединение сменили до отправки — запрос не строится
        _log("снимаем привязку " + acc.Username + ", выданную после отмены (REGISTER Expires: 0)");
        SendRequest(c2 =>
        {
            // If the connection has changed by the time the request is built, null is returned and
            // no request and no callback follow.
            if (!ReferenceEquals(c2, c)) return null;   // пересборка между сборкой и вызовом
            return RegisterRequest(acc, c2, 0);
        }, r =>
        {
            if (r.StatusCode >= 200) _log($"de-REGISTER {acc.Username}: {r.StatusCode}");
        }, acc);
    }

    // Запланировано ли обновление регистрации.
    internal bool RegistrationRefreshPending
    {
        get
        {
            bool pending = false;
            // The value is read after Drain, so it depends on Drain having run the posted check
            // first.
            Post(() => pending = _regTask is { IsCancelled: false });
            Drain();
            return pending;
        }
    }

    // ——— входящие ———

    // Восстановление звонков после переподключения: re-INVITE, при смене сети — с ICE restart.
    private void RecoverCalls()
    {
        // The ICE-restart flag is read and both recovery flags are cleared before the loop, so the
        // next recovery begins with clean flags.
        bool ice = _recoverIceRestart;
        _recoverPending = false;
        _recoverIceRestart = false;
        foreach (var c in OrderedCalls.Where(c => LiveStates.Contains(c.State)))
        {
            // уже идёт другой re-INVITE — восстановим после него
            if (c.Negotiating) { c.RecoverAfterReinvite = true; continue; }
            // An ICE restart happens after a network change or when one is pending for the call.
            // The trigger defaults to network, and the pending reason is cleared because it is
            // used here.
            bool restart = ice || c.PendingIceRestart != null;
            var trigger = c.PendingIceRestart ?? "network";
            c.PendingIceRestart = null;
            _log("восстановление звонка " + c.Id + (restart ? " (ICE restart)" : ""));
            // учёт попытки сборки ICE — только когда реально строим
            if (restart) NoteIceRestart(c, trigger);
            // The re-INVITE keeps the call's current local hold state.
            StartReinvite(c, c.LocalHold, restart, false);
        }
    }
}
