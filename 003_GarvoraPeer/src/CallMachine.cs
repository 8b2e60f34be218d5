/*
 * Runs a per-peer call signalling state machine: each Step takes one timestamped event (local
 * dial, user action, media report, received message or clock tick) and returns the messages, media
 * commands and UI updates it produced. Live calls sit in Calls keyed by call id. An ended call is
 * removed from Calls and leaves a tombstone in Tombs until its expiry time. While the tombstone
 * lasts, late messages for that id are dropped, except that a repeated ring can be answered again
 * with a stored reply. Tombstones can be saved with ExportTombs and restored with ImportTombs.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Garvora.Peer;

public sealed class CallMachine
{
    /// <summary>
    /// Until is an expiry time on the same clock as event At; Resend, when set, is the reply sent
    /// again if the same peer rings with this call id while the tombstone lasts.
    /// </summary>
    public sealed record Tomb(long Until, string Peer, Dictionary<string, object>? Resend);

    /// <summary>
    /// Role is "out" for the caller and "in" for the callee; Gen counts media negotiations, and 0
    /// means no media has been started yet.
    /// </summary>
    public sealed class Call
    {
        public Call(string callId, string peer, string role, string st, long t0, int gen)
        {
            CallId = callId;
            Peer = peer;
            Role = role;
            St = st;
            T0 = t0;
            Gen = gen;
        }

        public string CallId { get; }
        public string Peer { get; }
        public string Role { get; }
        public string St { get; set; }
        public long T0 { get; }
        public int Gen { get; set; }
        public long MediaDeadline { get; set; }
        public bool LocalHold { get; set; }
        public bool RemoteHold { get; set; }
        public string? Reason { get; set; }
    }

    public CallMachine(string me)
    {
        Me = me;
        Calls = new Dictionary<string, Call>(StringComparer.Ordinal);
        Tombs = new Dictionary<string, Tomb>(StringComparer.Ordinal);
        _out = new List<CallOut>();
    }

    public string Me { get; }
    public Dictionary<string, Call> Calls { get; }
    public Dictionary<string, Tomb> Tombs { get; }

    /// <summary>
    /// Replaced at the start of every Step, so each returned list belongs to the caller and holds
    /// only that step's output.
    /// </summary>
    private List<CallOut> _out;
    /// <summary>
    /// Time of the event being handled; every deadline and tombstone expiry is computed from it.
    /// </summary>
    private long _at;

    private static bool Live(Call? c) => c is not null && c.St != "ended";

    private void Send(string to, params (string, object)[] kv) => _out.Add(new CallOut.Send(to, PJson.Obj(kv)));

    private void Ui(Call c, string? reason = null, bool? stranger = null, bool? remoteHold = null, bool? localHold = null) =>
        _out.Add(new CallOut.Ui(c.CallId, c.St, reason, stranger, remoteHold, localHold));

    /// <summary>
    /// Overwrites any existing tombstone for the id, restarting its lifetime at _at + Pp1.TombSec.
    /// </summary>
    private void SetTomb(string callId, string peer, Dictionary<string, object>? resend) =>
        Tombs[callId] = new Tomb(_at + Pp1.TombSec, peer, resend);

    /// <summary>
    /// Media is stopped only when Gen &gt; 0, because no media session exists before the first
    /// offer. The UI gets a final "ended" state with the reason.
    /// </summary>
    private void End(Call c, string reason, Dictionary<string, object>? resend = null)
    {
        if (c.Gen > 0)
            _out.Add(new CallOut.Media(c.CallId, "stop", c.Gen));
        c.St = "ended";
        c.Reason = reason;
        SetTomb(c.CallId, c.Peer, resend);
        Calls.Remove(c.CallId);
        Ui(c, reason);
    }

    private static Dictionary<string, object> DeclineMsg(string id) =>
        PJson.Obj(("t", "decline"), ("callId", id), ("reason", "user"));

    /// <summary>
    /// Outputs accumulate in call order within one step, so a Send always comes before the End that
    /// follows it.
    /// </summary>
    public List<CallOut> Step(CallEvent ev)
    {
        _out = new List<CallOut>();
        _at = ev.At;
        switch (ev)
        {
            case CallEvent.Dial d:
                // The caller starts at Gen 0; Gen becomes 1 only when the peer accepts.
                var c = new Call(d.CallId, d.To, "out", "calling", _at, 0);
                Calls[d.CallId] = c;
                Send(d.To, ("t", "ring"), ("callId", d.CallId), ("v", 1L));
                Ui(c);
                break;

            case CallEvent.User u:
                User(u);
                break;

            case CallEvent.MediaEv m:
                Media(m);
                break;

            case CallEvent.Recv r:
                Recv(r);
                break;

            case CallEvent.Tick:
                // Keys are copied to a list before removal so the dictionary is not changed while
                // it is being enumerated; a tombstone whose Until equals _at is already expired.
                foreach (var id in Tombs.Where(t => t.Value.Until <= _at).Select(t => t.Key).ToList())
                    Tombs.Remove(id);
                // Snapshot, since End removes calls from Calls inside the loop.
                foreach (var c2 in Calls.Values.ToList())
                {
                    // For example, with T0 = 100 an outgoing call still ringing is cancelled at
                    // the first tick where _at >= 100 + RingSec. The callee waits RingGraceSec
                    // longer, which leaves room for the caller's own timeout to fire first.
                    if (c2.Role == "out" && c2.St is "calling" or "alerting" && _at >= c2.T0 + Pp1.RingSec)
                    {
                        Send(c2.Peer, ("t", "cancel"), ("callId", c2.CallId));
                        End(c2, "no_answer");
                    }
                    else if (c2.Role == "in" && c2.St == "incoming" && _at >= c2.T0 + Pp1.RingSec + Pp1.RingGraceSec)
                        End(c2, "missed");
                    else if (c2.St is "connecting" or "reconnecting" && _at >= c2.MediaDeadline)
                    {
                        Send(c2.Peer, ("t", "bye"), ("callId", c2.CallId), ("reason", "media_failed"));
                        End(c2, "media_failed");
                    }
                }
                break;
        }
        return _out;
    }

    private void User(CallEvent.User ev)
    {
        // Unknown or ended call ids are ignored, as are actions whose state guard below does not
        // match.
        if (!Calls.TryGetValue(ev.CallId, out var c) || !Live(c))
            return;
        switch (ev.Action)
        {
            case "answer" when c is { Role: "in", St: "incoming" }:
                c.St = "connecting";
                c.MediaDeadline = _at + Pp1.MediaSec;
                Send(c.Peer, ("t", "accept"), ("callId", c.CallId));
                Ui(c);
                break;
            case "decline" when c is { Role: "in", St: "incoming" }:
                Send(c.Peer, ("t", "decline"), ("callId", c.CallId), ("reason", "user"));
                // Stores the decline message as the tombstone's resend, so a repeated ring for
                // this id gets the decline again.
                End(c, "declined_local", DeclineMsg(c.CallId));
                break;
            case "hangup":
                // The message sent depends on how far the call got: cancel before answer, decline
                // for an unanswered incoming call, and bye once connecting or later.
                switch (c.St)
                {
                    case "calling" or "alerting":
                        Send(c.Peer, ("t", "cancel"), ("callId", c.CallId));
                        End(c, "cancelled");
                        break;
                    case "incoming":
                        Send(c.Peer, ("t", "decline"), ("callId", c.CallId), ("reason", "user"));
                        End(c, "declined_local", DeclineMsg(c.CallId));
                        break;
                    default:
                        Send(c.Peer, ("t", "bye"), ("callId", c.CallId), ("reason", "hangup"));
                        End(c, "hangup");
                        break;
                }
                break;
            case "hold" or "unhold":
                var onHold = ev.Action == "hold";
                // Acts only when the hold flag would actually change, so a repeated hold sends
                // nothing.
                if (c.St is "active" or "reconnecting" && c.LocalHold != onHold)
                {
                    c.LocalHold = onHold;
                    Send(c.Peer, ("t", "hold"), ("callId", c.CallId), ("on", onHold));
                    Ui(c, localHold: onHold);
                }
                break;
        }
    }

    private void Media(CallEvent.MediaEv ev)
    {
        if (!Calls.TryGetValue(ev.CallId, out var c) || !Live(c)) return;
        // Reports from an older media generation are dropped, so a late result from a replaced
        // negotiation cannot change the call.
        if (ev.Gen != c.Gen) return;
        if (ev.Media == "connected" && c.St is "connecting" or "reconnecting")
        {
            c.St = "active";
            Ui(c);
        }
        else if (ev.Media == "failed")
        {
            Send(c.Peer, ("t", "bye"), ("callId", c.CallId), ("reason", "media_failed"));
            End(c, "media_failed");
        }
        else if (ev.Media == "lost" && c.St == "active")
        {
            c.St = "reconnecting";
            c.MediaDeadline = _at + Pp1.MediaSec;
            // Only the caller makes offers. It re-offers with the next generation while below
            // Pp1.MaxGen; at the cap it sends nothing, and the new MediaDeadline ends the call on
            // a later tick. The callee instead asks the caller to renegotiate.
            if (c.Role == "out")
            {
                if (c.Gen < Pp1.MaxGen)
                {
                    c.Gen++;
                    _out.Add(new CallOut.Media(c.CallId, "offer", c.Gen));
                    Send(c.Peer, ("t", "offer"), ("callId", c.CallId), ("gen", (long)c.Gen));
                }
            }
            else
                Send(c.Peer, ("t", "reneg"), ("callId", c.CallId), ("why", "network"));
            Ui(c);
        }
    }

    private void Recv(CallEvent.Recv ev)
    {
        var from = ev.From;
        var msg = ev.Msg;
        // Messages without a string callId are dropped.
        if (msg.GetValueOrDefault("callId") is not string callId)
            return;
        var t = msg.GetValueOrDefault("t") as string;
        // A tombstoned id swallows every message, but a ring from the same peer gets the stored
        // reply.
        if (Tombs.TryGetValue(callId, out var tomb))
        {
            if (t == "ring" && tomb.Peer == from && tomb.Resend is not null)
                _out.Add(new CallOut.Send(from, tomb.Resend));
            return;
        }
        Calls.TryGetValue(callId, out var c2);
        // A message about a known call is accepted only from that call's peer.
        if (c2 is not null && c2.Peer != from)
            return;
        // Apart from ring, every message needs an existing live call, so c2 is non-null in the
        // cases below.
        if (t != "ring" && (c2 is null || !Live(c2)))
            return;
        // When SchemaKit.Int yields no value, gen stays null, so the gen-guarded cases below
        // compare false and do not match.
        var gen = t == "ring" ? null : SchemaKit.Int(msg.GetValueOrDefault("gen")) is { } h ? (int)h : (int?)null;
        switch (t)
        {
            case "ring":
                if (c2 is not null)
                {
                    if (c2 is { Role: "in", St: "incoming" })
                        Send(from, ("t", "ringing"), ("callId", callId));
                    break;
                }
                // An outgoing call to the same peer that is still ringing means both sides dialled
                // each other at once.
                var live = Calls.Values.Where(Live).ToList();
                var pending = live.FirstOrDefault(x => x.Role == "out" && x.Peer == from && x.St is "calling" or "alerting");
                if (pending is not null)
                {
                    // Glare rule: if Me sorts before the caller's id, this side keeps its own call
                    // and ignores the ring. Otherwise it drops its call and accepts the incoming
                    // one.
                    if (string.CompareOrdinal(Me, from) < 0) break;
                    Send(from, ("t", "cancel"), ("callId", pending.CallId));
                    Calls.Remove(pending.CallId);
                    SetTomb(pending.CallId, from, null);
                    // Ended by hand: Gen is still 0 while calling or alerting, so there is no
                    // media to stop, and the tombstone has no resend.
                    _out.Add(new CallOut.Ui(pending.CallId, "ended", "glare_replaced", null, null, null));
                    // Goes straight to connecting with ringing and accept sent together, skipping
                    // the incoming state.
                    var nc = new Call(callId, from, "in", "connecting", _at, 0) { MediaDeadline = _at + Pp1.MediaSec };
                    Calls[callId] = nc;
                    Send(from, ("t", "ringing"), ("callId", callId));
                    Send(from, ("t", "accept"), ("callId", callId));
                    Ui(nc);
                    break;
                }
                // Any other live call makes this side busy. The busy reply is kept as the
                // tombstone's resend for repeated rings.
                if (live.Count > 0)
                {
                    Send(from, ("t", "busy"), ("callId", callId));
                    SetTomb(callId, from, PJson.Obj(("t", "busy"), ("callId", callId)));
                    break;
                }
                var inc = new Call(callId, from, "in", "incoming", _at, 0);
                Calls[callId] = inc;
                Send(from, ("t", "ringing"), ("callId", callId));
                // The stranger flag is set to true only for unknown callers; otherwise it is left
                // null.
                Ui(inc, stranger: !ev.Known ? true : null);
                break;

            case "ringing" when c2 is { Role: "out", St: "calling" }:
                c2.St = "alerting";
                Ui(c2);
                break;

            case "accept" when c2 is { Role: "out", St: "calling" or "alerting" }:
                c2.St = "connecting";
                // The first negotiation is always generation 1, started by the caller's offer.
                c2.Gen = 1;
                c2.MediaDeadline = _at + Pp1.MediaSec;
                _out.Add(new CallOut.Media(callId, "offer", 1));
                Send(from, ("t", "offer"), ("callId", callId), ("gen", 1L));
                Ui(c2);
                break;

            case "decline" when c2 is { Role: "out", St: not "active" }:
                End(c2, "declined");
                break;
            case "busy" when c2 is { Role: "out", St: "calling" or "alerting" }:
                End(c2, "busy");
                break;
            case "cancel" when c2 is { Role: "in" }:
                // A cancel before answering counts as missed; after that, for example on a call
                // accepted through glare, it is a remote cancel.
                End(c2, c2.St == "incoming" ? "missed" : "cancelled_remote");
                break;

            // Only strictly newer generations are accepted, so a duplicate or stale offer is
            // ignored. reneg is false for the first offer (Gen 0), which keeps the call in
            // connecting. first limits the UI update to the moment the call enters reconnecting.
            case "offer" when c2 is { Role: "in" } && c2.St != "incoming" && gen is int g && g > c2.Gen:
                var reneg = c2.Gen > 0;
                c2.Gen = g;
                var first = reneg && c2.St != "reconnecting";
                if (reneg)
                {
                    c2.St = "reconnecting";
                    c2.MediaDeadline = _at + Pp1.MediaSec;
                }
                _out.Add(new CallOut.Media(callId, "answer", c2.Gen));
                Send(from, ("t", "answer"), ("callId", callId), ("gen", (long)c2.Gen));
                if (first) Ui(c2);
                break;

            // The answer must carry the caller's current generation before it is passed to media.
            case "answer" when c2 is { Role: "out" } && gen == c2.Gen:
                _out.Add(new CallOut.Media(callId, "remote", c2.Gen));
                break;

            case "ice" when c2 is not null && gen == c2.Gen && c2.Gen > 0:
                _out.Add(new CallOut.Media(callId, "cand", c2.Gen));
                break;

            // The callee's request makes the caller re-offer with Gen + 1. Requests at Pp1.MaxGen
            // are ignored.
            case "reneg" when c2 is { Role: "out", St: "active" or "reconnecting" or "connecting" } && c2.Gen < Pp1.MaxGen:
                var first2 = c2.St != "reconnecting";
                c2.Gen++;
                c2.St = "reconnecting";
                c2.MediaDeadline = _at + Pp1.MediaSec;
                _out.Add(new CallOut.Media(callId, "offer", c2.Gen));
                Send(from, ("t", "offer"), ("callId", callId), ("gen", (long)c2.Gen));
                if (first2) Ui(c2);
                break;

            case "hold" when c2 is { St: "active" or "reconnecting" }:
                // Anything other than a boolean true, including a missing "on", is treated as
                // released hold.
                var remoteHold = msg.GetValueOrDefault("on") is bool on && on;
                if (c2.RemoteHold != remoteHold)
                {
                    c2.RemoteHold = remoteHold;
                    Ui(c2, remoteHold: remoteHold);
                }
                break;

            case "bye":
                // c2 is non-null and live here because of the checks above.
                End(c2!, "remote_hangup");
                break;
        }
    }

    public bool HasLive() => Calls.Values.Any(Live);

    /// <summary>
    /// Writes each tombstone as an object with id, until, peer and resend, the shape ImportTombs
    /// reads back.
    /// </summary>
    public string ExportTombs() =>
        PJson.Encode(Tombs.Select(kv => PJson.Obj(("id", kv.Key), ("until", kv.Value.Until),
            ("peer", kv.Value.Peer), ("resend", kv.Value.Resend))).ToList());

    public void ImportTombs(string text, long now)
    {
        // Wraps the text as the value of a one-field object so the object parser can read a
        // top-level array. If the result is not a list, nothing is imported.
        if (PJson.ParseObject("{\"a\":" + text + "}")?.GetValueOrDefault("a") is not List<object> a)
            return;
        foreach (var o in a)
        {
            if (o is not Dictionary<string, object> d || d.GetValueOrDefault("id") is not string id) continue;
            // Entries that are already expired at now are skipped, as are entries with a missing
            // id, until or peer. A resend that is not an object becomes null.
            if (SchemaKit.Int(d.GetValueOrDefault("until")) is not { } u || u <= now) continue;
            if (d.GetValueOrDefault("peer") is not string p) continue;
            Dictionary<string, object>? r = d.GetValueOrDefault("resend") as Dictionary<string, object>;
            Tombs[id] = new Tomb(u, p, r);
        }
    }
}
