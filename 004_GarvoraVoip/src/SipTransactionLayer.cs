using System;
using System.Collections.Generic;

namespace Garvora.Voip;

/// <summary>
/// RFC 3261 INVITE / RFC 6026 client+server transactions (finite state machines);
/// <see cref="Reliable"/> disables the retransmissions and the waiting states.
/// </summary>
public sealed class SipTransactionLayer
{
    enum St { Calling, Trying, Proceeding, Accepted, Completed, Confirmed, Terminated }

    sealed class ClientTx
    {
        public readonly string Key; public readonly SipMessage Req; public readonly bool Invite;
        public St St; public ITxTimer? Retransmit, Timeout, End; public SipMessage? Ack;
        public ClientTx(string key, SipMessage req, bool invite)
        { Key = key; Req = req; Invite = invite; St = invite ? St.Calling : St.Trying; }
        public void CancelAll() { Retransmit?.Cancel(); Timeout?.Cancel(); End?.Cancel(); }
    }

    sealed class ServerTx
    {
        public readonly string Key; public readonly SipMessage Req; public readonly bool Invite;
        public St St; public SipMessage? Last;
        public ITxTimer? Retransmit, Timeout, End;
        public string? AckKey; // For INVITE, when we wait for the ACK in Accepted mode.
        public ServerTx(string key, SipMessage req, bool invite)
        { Key = key; Req = req; Invite = invite; St = invite ? St.Proceeding : St.Trying; }
        public void CancelAll() { Retransmit?.Cancel(); Timeout?.Cancel(); End?.Cancel(); }
    }

    bool Reliable;
    readonly Dictionary<string, ClientTx> _clients = new(); // KEY_OF → tx
    readonly Dictionary<string, ServerTx> _servers = new();
    // ACK of a 2xx sent ourselves. Key = Call-ID|CSeq|to-tag: after forking, several 2xx for the
    // same branch, each to-tag has its own ACK.
    readonly Dictionary<string, SipMessage> _acks2xx = new();
    // Sent 2xx awaiting its ACK, key Call-ID|CSeq: retransmitted from T1 on.
    readonly Dictionary<string, ServerTx> _pending2xx = new();
    volatile bool _closed;

    public SipTransactionLayer(bool reliable, ITxScheduler? sched = null, SipTimers? timers = null, Action<string>? trace = null)
    {
        Reliable = reliable;
        _sched = sched ?? SystemTxScheduler.Instance;
        _t = timers ?? new SipTimers();
        _trace = trace ?? (_ => { });
    }

    readonly ITxScheduler _sched;
    readonly SipTimers _t;
    readonly Action<string> _trace;
    readonly object _lock = new();

    public Action<SipMessage> Wire { get; set; } = _ => { };   // Towards the transport.
    public Action<SipMessage> Up { get; set; } = _ => { };     // Towards the TU.
    /// <summary>ACK timeout of a sent 2xx: the call never got its ACK — the TU should close it.</summary>
    public Action<string> OnAckTimeout { get; set; } = _ => { };

    // ---- Outbound ----------------------------------------------------------

    /// <summary>Entry point for the TU: sends a request (new client transaction) or a response.</summary>
    public void Send(SipMessage msg)
    {
        lock (_lock)
        {
            if (msg.IsRequest)
            {
                // ACK: outside any client transaction, sent directly (RFC 3261 §13.2.2.4).
                if (msg.Method == "ACK") { SendAck(msg); return; }
                StartClient(msg);
            }
            else Respond(msg);
        }
    }

    /// <summary>
    /// Branch "b1" with method "invite" gives "b1|INVITE". A null branch gives "|INVITE", so
    /// branchless requests of one method share a key.
    /// </summary>
    static string KeyOf(string? branch, string? method) => branch + "|" + method?.ToUpperInvariant();

    /// <summary>Tears the layer down: cancels every pending timer and forgets the transactions.
    /// Nothing must fire afterwards.</summary>
    public void Close()
    {
        lock (_lock)
        {
            // A timer that is already dispatched checks this flag under the lock, so it does
            // nothing after Close.
            _closed = true;
            foreach (var tx in _clients.Values) tx.CancelAll();
            foreach (var tx in _servers.Values) tx.CancelAll();
            _clients.Clear(); _servers.Clear(); _acks2xx.Clear(); _pending2xx.Clear();
        }
    }

    /// <summary>
    /// Counts all four maps, including memorised ACKs and pending 2xx entries.
    /// </summary>
    public int Size { get { lock (_lock) return _clients.Count + _servers.Count + _acks2xx.Count + _pending2xx.Count; } }

    /// <summary>Timer guarded by the <see cref="_closed"/> flag: a body firing after close does nothing.</summary>
    ITxTimer Schedule(long ms, Action body) => _sched.Schedule(ms, () =>
    {
        // Timer callbacks run on pool threads. Taking the same lock as Send and Receive serialises
        // them with message handling.
        lock (_lock) { if (!_closed) body(); }
    });

    void StartClient(SipMessage req)
    {
        var invite = req.Method == "INVITE";
        var key = KeyOf(req.TopViaBranch, req.Method);
        // Reusing a branch and method discards the earlier transaction. Its timers are cancelled,
        // and any callback already dispatched fails its reference check.
        if (_clients.Remove(key, out var existing)) existing.CancelAll();
        var tx = new ClientTx(key, req, invite);
        _clients[key] = tx;
        Wire(req);
        _trace("send:request");
        _trace($"state:{tx.St}");
        if (!Reliable) ArmClientRetransmit(tx, _t.T1);
        // Timer B (INVITE) / F (other methods): 64*T1.
        tx.Timeout = Schedule(_t.B, () =>
        {
            // A newer transaction under the same key replaces this one. Its stale timers must then
            // neither time out nor terminate the replacement.
            if (!_clients.TryGetValue(key, out var cur) || !ReferenceEquals(cur, tx)) return;
            // An INVITE in Proceeding is not timed out here, because its first 1xx has already
            // cancelled this timer. A non-INVITE in Proceeding still expires.
            if (tx.St is St.Calling or St.Trying
                || (!invite && tx.St == St.Proceeding))
            { _trace(invite ? "timeout:B" : "timeout:F"); Terminate(tx); }
        });
    }

    void ArmClientRetransmit(ClientTx tx, long delay)
    {
        tx.Retransmit = Schedule(delay, () =>
        {
            if (!_clients.TryGetValue(tx.Key, out var cur) || !ReferenceEquals(cur, tx)) return;
            bool keep = tx.Invite ? tx.St == St.Calling
                        : tx.St is St.Trying or St.Proceeding;
            if (!keep) return;
            Wire(tx.Req);
            _trace("retransmit:request");
            // With defaults, INVITE waits 500, 1000, 2000, 4000, 8000 ms and so on. Non-INVITE in
            // Trying waits 500, 1000, 2000, 4000, 4000 ms. Non-INVITE in Proceeding stays at 4000
            // ms.
            long next = tx.Invite ? delay * 2 // INVITE (Calling): doubles without a cap.
                : tx.St == St.Proceeding ? _t.T2
                : Math.Min(delay * 2, _t.T2);
            ArmClientRetransmit(tx, next);
        });
    }

    void Terminate(ClientTx tx)
    {
        tx.CancelAll();
        tx.St = St.Terminated;
        if (_clients.TryGetValue(tx.Key, out var cur) && ReferenceEquals(cur, tx)) _clients.Remove(tx.Key);
        _trace("state:Terminated");
    }

    void Terminate(ServerTx tx)
    {
        tx.CancelAll();
        tx.St = St.Terminated;
        if (_servers.TryGetValue(tx.Key, out var cur) && ReferenceEquals(cur, tx)) _servers.Remove(tx.Key);
        // If it was an INVITE waiting for its ACK (Accepted), the 2xx wait ends here.
        var akey = tx.AckKey;
        // Removes the pending entry only when it still belongs to this transaction.
        if (akey is not null && _pending2xx.TryGetValue(akey, out var p) && ReferenceEquals(p, tx))
            _pending2xx.Remove(akey);
        _trace("state:Terminated");
    }

    void SetState(ClientTx tx, St st) { if (tx.St != st) { tx.St = st; _trace($"state:{st}"); } }
    void SetState(ServerTx tx, St st) { if (tx.St != st) { tx.St = st; _trace($"state:{st}"); } }

    ITxTimer? After(long ms, Action block)
    {
        // A zero delay runs the block synchronously, inside the caller's lock, and returns null.
        // Termination then happens before the caller returns, and tx.End stays null.
        if (ms <= 0) { block(); return null; }
        return Schedule(ms, block);
    }

    // ---- ACK of a 2xx (outbound, RFC 3261 §13.2.2.4) ----------------------
    // Memorised under Call-ID|CSeq(num)|to-tag so that 2xx retransmissions (and each to-tag of a forked
    // call) get the same ACK again. Purged after 64*T1.

    void SendAck(SipMessage ack)
    {
        var client = _clients.GetValueOrDefault(KeyOf(ack.TopViaBranch, "INVITE"));
        if (client is not null && client.St == St.Completed) return; // ACK of a non-2xx: the client transaction already sent it
        var key = $"{ack.CallId}|{ack.CSeq.Number}|{ack.ToTag ?? ""}";
        _acks2xx[key] = ack;
        // This uses the raw scheduler, so the lock is taken here. The reference check keeps a
        // newer ACK that was memorised under the same key.
        _sched.Schedule(_t.B, () =>
        {
            lock (_lock) { if (_acks2xx.TryGetValue(key, out var cur) && ReferenceEquals(cur, ack)) _acks2xx.Remove(key); }
        });
        Wire(ack);
    }

    // ---- Outbound response -------------------------------------------------

    void Respond(SipMessage resp)
    {
        // Responses carry no method line, so the CSeq method rebuilds the same key that OnRequest
        // built from the request method.
        var key = KeyOf(resp.TopViaBranch, resp.CSeq.Method);
        if (!_servers.TryGetValue(key, out var tx) || tx.St == St.Terminated)
        { Wire(resp); return; } // Stateless/out-of-transaction response: forwarded as is.
        var code = resp.StatusCode;
        if (code < 200)
        {
            // 1xx: skipped when a final response has already been sent: never downgrade.
            if (tx.St is St.Trying or St.Proceeding)
            { tx.Last = resp; Wire(resp); _trace($"send:{code}"); if (!tx.Invite) SetState(tx, St.Proceeding); }
        }
        else if (tx.Invite && code < 300)
        {
            // INVITE 2xx: Accepted, retransmitted here until the ACK arrives; without ACK after 64*T1
            // the transaction ends and the TU is told.
            if (tx.St != St.Proceeding) { Wire(resp); return; } // already finalised: never downgrade
            tx.Last = resp; Wire(resp); _trace($"send:{code}"); SetState(tx, St.Accepted);
            // Waiting for the ACK: retransmit from T1 on (a lost 2xx would otherwise never be ACKed).
            var akey = $"{resp.CallId}|{resp.CSeq.Number}";
            tx.AckKey = akey;
            // Unlike the 3xx–6xx path, this retransmission is armed whatever the value of
            // Reliable.
            _pending2xx[akey] = tx;
            ArmServerRetransmit(tx, _t.T1);
            tx.Timeout = Schedule(_t.B, () =>
            {
                if (tx.St != St.Accepted) return;
                // When the entry is missing or belongs to another transaction, the ACK handler in
                // OnRequest has already removed it.
                if (_pending2xx.TryGetValue(akey, out var p) && ReferenceEquals(p, tx))
                {
                    _pending2xx.Remove(akey); tx.Retransmit?.Cancel();
                    _trace("ackTimeout"); Terminate(tx);
                    OnAckTimeout(resp.CallId!); // The ACK never came: the call must be closed.
                }
                else Terminate(tx); // ACK received: the transaction simply ends.
            });
        }
        else if (tx.Invite)
        {
            // INVITE 3xx–6xx: retransmitted (unreliable transport only) until the ACK, doubling from T1 up to T2.
            if (tx.St != St.Proceeding) { Wire(resp); return; } // already finalised: never downgrade
            tx.Last = resp; Wire(resp); _trace($"send:{code}"); SetState(tx, St.Completed);
            if (!Reliable) ArmServerRetransmit(tx, _t.T1);
            tx.Timeout = Schedule(_t.B, () =>
            { if (tx.St != St.Completed) return; _trace("ackTimeout"); Terminate(tx); });
        }
        else
        {
            // Non-INVITE: the final response is resent on each request retransmission.
            if (tx.St == St.Completed) { Wire(resp); return; } // Already sent: forwarded without changing the transaction.
            tx.Last = resp; Wire(resp); _trace($"send:{code}"); SetState(tx, St.Completed);
            // Reliable transport: immediate termination; unreliable: Timer J = 64*T1.
            tx.End = After(Reliable ? 0 : _t.B, () => { if (tx.St == St.Completed) Terminate(tx); });
        }
    }

    void ArmServerRetransmit(ServerTx tx, long delay)
    {
        tx.Retransmit = Schedule(delay, () =>
        {
            // Retransmission stops once the transaction is replaced or leaves Completed. It also
            // stops once an ACK has removed the pending 2xx entry. With defaults it waits 500,
            // 1000, 2000, 4000, 4000 ms.
            if (!_servers.TryGetValue(tx.Key, out var cur) || !ReferenceEquals(cur, tx)) return;
            bool pend2xx = tx.St == St.Accepted && tx.AckKey is not null
                           && _pending2xx.TryGetValue(tx.AckKey, out var p2) && ReferenceEquals(p2, tx);
            if (tx.St != St.Completed && !pend2xx) return;
            if (tx.Last is not { } last) return;
            Wire(last);
            _trace($"retransmit:{last.StatusCode}");
            ArmServerRetransmit(tx, Math.Min(delay * 2, _t.T2));
        });
    }

    // ---- Inbound -----------------------------------------------------------

    public void Receive(SipMessage msg)
    {
        lock (_lock)
        {
            if (_closed) return;
            if (msg.IsRequest) OnRequest(msg); else OnResponse(msg);
        }
    }

    void OnResponse(SipMessage resp)
    {
        var key = KeyOf(resp.TopViaBranch, resp.CSeq.Method);
        // This happens, for instance, after the transaction has terminated while a 2xx is still
        // being retransmitted.
        if (!_clients.TryGetValue(key, out var tx))
        {
            // Without a client transaction: a 2xx whose ACK is memorised gets that ACK again,
            // everything else goes up to the TU.
            Core2xx(resp);
            return;
        }
        var code = resp.StatusCode;
        switch (tx.St)
        {
            case St.Calling:
            case St.Trying:
            case St.Proceeding:
                if (code < 200)
                {
                    Up(resp);
                    _trace($"tu:{code}");
                    // First 1xx: Proceeding; for INVITE the retransmission and Timer B stop.
                    if (tx.St != St.Proceeding) { SetState(tx, St.Proceeding); if (tx.Invite) { tx.Retransmit?.Cancel(); tx.Timeout?.Cancel(); } }
                }
                else if (tx.Invite && code < 300)
                {
                    // RFC 6026: 2xx goes to the TU, the transaction waits in Accepted for 64*T1.
                    tx.Retransmit?.Cancel(); tx.Timeout?.Cancel();
                    Up(resp); _trace($"tu:{code}");
                    SetState(tx, St.Accepted);
                    // With defaults, 64*T1 is 32 000 ms.
                    tx.End = After(_t.B, () => { if (tx.St == St.Accepted) Terminate(tx); });
                }
                else if (tx.Invite)
                {
                    // 3xx–6xx: the client transaction sends the ACK itself (RFC 3261 §17.1.1.3).
                    tx.Retransmit?.Cancel(); tx.Timeout?.Cancel();
                    Up(resp); _trace($"tu:{code}");
                    // The ACK is built once and kept, so each retransmitted final response gets
                    // the identical ACK.
                    var ack = AckFor(tx.Req!, resp);
                    tx.Ack = ack; Wire(ack); _trace("send:ack");
                    SetState(tx, St.Completed);
                    tx.End = After(Reliable ? 0 : _t.B, () => { if (tx.St == St.Completed) Terminate(tx); });
                }
                else
                {
                    // Non-INVITE final response: Completed, Timer K = T4 (0 on reliable transport).
                    tx.Retransmit?.Cancel(); tx.Timeout?.Cancel();
                    Up(resp); _trace($"tu:{code}");
                    SetState(tx, St.Completed);
                    tx.End = After(Reliable ? 0 : _t.T4, () => { if (tx.St == St.Completed) Terminate(tx); });
                }
                break;

            case St.Accepted: // 2xx retransmission: forwarded up again so the TU re-sends the ACK (RFC 6026).
                // Core2xx resends the ACK the TU already sent for this to-tag. When there is none,
                // the 2xx goes up.
                if (code is >= 200 and <= 299) { _trace($"tu:{code}"); Core2xx(resp); }
                else _trace($"absorb:{code}"); // any other response after a 2xx is absorbed
                break;

            case St.Completed:
                // A non-INVITE, or a 2xx arriving here, is absorbed without any resend.
                if (tx.Invite && code >= 300)
                {
                    if (tx.Ack is { } a) Wire(a);
                    _trace("resend:ack");
                }
                else _trace($"absorb:{code}");
                break;
        }
    }

    /// <summary>Response handed to the TU side: a 2xx to an INVITE whose ACK was already sent for this
    /// to-tag is answered by resending that ACK; everything else goes up to the TU.</summary>
    void Core2xx(SipMessage resp)
    {
        if (resp.StatusCode is >= 200 and <= 299 && resp.CSeq.Method.Equals("INVITE", StringComparison.OrdinalIgnoreCase)
            && _acks2xx.TryGetValue($"{resp.CallId}|{resp.CSeq.Number}|{resp.ToTag ?? ""}", out var ack))
        { Wire(ack); return; } // ACK already memorised for this to-tag.
        Up(resp);
    }

    void OnRequest(SipMessage req)
    {
        var method = req.Method!;
        // ACK: absorbed by an INVITE server transaction in Completed/Confirmed, otherwise passed to the TU.
        if (method == "ACK")
        {
            // Only an ACK whose branch equals the INVITE's reaches this transaction. AckFor copies
            // the INVITE's top Via for exactly that reason. Any other ACK is matched by
            // Call-ID|CSeq below.
            if (_servers.TryGetValue(KeyOf(req.TopViaBranch, "INVITE"), out var stx))
            {
                if (stx.St == St.Completed) // 3xx–6xx trajectory
                {
                    stx.Retransmit?.Cancel(); stx.Timeout?.Cancel();
                    SetState(stx, St.Confirmed);
                    stx.End = After(Reliable ? 0 : _t.T4, () => { if (stx.St == St.Confirmed) Terminate(stx); });
                    return;
                }
                if (stx.St == St.Confirmed) return; // ACK retransmission for a 3xx–6xx trajectory: absorbed
                // Accepted (2xx trajectory): falls through to the TU.
            }
            // ACK of a sent 2xx: its retransmission stops, the ACK itself passes to the TU.
            if (_pending2xx.Remove($"{req.CallId}|{req.CSeq.Number}", out var p)) p.Retransmit?.Cancel();
            Up(req); _trace("tu:ack");
            return;
        }
        var key = KeyOf(req.TopViaBranch, method);
        if (_servers.TryGetValue(key, out var tx))
        {
            switch (tx.St)
            {
                case St.Accepted:
                case St.Confirmed:
                    // Only INVITE transactions reach Accepted or Confirmed.
                    _trace("absorb:request"); // Retransmitted INVITE after the final response: absorbed.
                    break;
                default:
                {
                    // Last is null only for a non-INVITE that has not been answered yet. Such a
                    // retransmission is absorbed silently.
                    if (tx.Last is { } last) Wire(last); // provisional/final retransmission
                    _trace(tx.Last is { } l2 ? $"resend:{l2.StatusCode}" : "absorb:request");
                    break;
                }
            }
            return;
        }
        // The constructor starts an INVITE in Proceeding and a non-INVITE in Trying.
        var st = new ServerTx(key, req, method == "INVITE");
        _servers[key] = st;
        _trace($"state:{st.St}");
        if (st.Invite)
        {
            // INVITE: automatic 100 Trying (RFC 3261 §17.2.1), not passed up to the TU; then Timer C (> 3 min).
            var trying = Trying(req);
            st.Last = trying; Wire(trying); _trace("send:100");
            // With defaults, this is 6 × 32 000 = 192 000 ms, or 3.2 minutes.
            st.End = Schedule(_t.B * 6, () => { if (st.St == St.Proceeding) Terminate(st); }); // Timer C ≥ 3 min
        }
        else
            // Non-INVITE: Trying; a server transaction left without a response lapses after 64*T1.
            st.End = Schedule(_t.B, () => { if (st.St is St.Trying or St.Proceeding) Terminate(st); });
        // The TU sees the request only after the 100 has been wired.
        Up(req); _trace("tu:request");
    }

    /// <summary>Builds the ACK of a final response to an INVITE (RFC 3261 §17.1.1.3): Request-URI, top Via,
    /// From, Call-ID and Route of the INVITE, To of <c>resp</c> (tag of the leg that answered), CSeq
    /// number of the INVITE with method ACK.</summary>
    public static SipMessage AckFor(SipMessage invite, SipMessage resp)
    {
        var ack = SipMessage.Request("ACK", invite.RequestUri!);
        ack.Add("Via", invite.HeaderAll("Via")[0]);
        ack.Add("Max-Forwards", "70");
        ack.Add("From", invite.Header("From")!);
        // The response's To carries the answering leg's tag. The INVITE's To has none.
        ack.Add("To", resp.Header("To") ?? invite.Header("To")!);
        ack.Add("Call-ID", invite.CallId!);
        ack.Add("CSeq", $"{invite.CSeq.Number} ACK");
        foreach (var r in invite.HeaderAll("Route")) ack.Add("Route", r);
        return ack;
    }

    /// <summary>Automatic 100 Trying (RFC 3261 §17.2.1): Via, From, To, Call-ID and CSeq copied from the
    /// request, no To tag added, Timestamp copied when present (RFC 3261 §8.2.6.1).</summary>
    public static SipMessage Trying(SipMessage req)
    {
        var t = SipMessage.Response(100, "Trying");
        foreach (var v in req.HeaderAll("Via")) t.Add("Via", v);
        t.Add("From", req.Header("From") ?? "");
        t.Add("To", req.Header("To") ?? "");
        t.Add("Call-ID", req.CallId!);
        // The CSeq is copied verbatim, so the number and method match the request.
        t.Add("CSeq", req.Header("CSeq") ?? "");
        if (req.Header("Timestamp") is { } ts) t.Add("Timestamp", ts);
        return t;
    }
}
