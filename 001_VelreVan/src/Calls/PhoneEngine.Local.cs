using Garvora.Peer;
using Garvora.Voip;
using Garvora.Voip.Local;
using VelreVan.LocalSip;
using VelreVan.P2p;

namespace VelreVan.Calls;

/// <summary>
/// The user's own SIP lines on the engine: one agent per enabled line, kept among the side lines
/// under the line's id so that calls, dialling by place and hang-ups work as on a place line; their
/// registration, lamps and call log. The calls between own devices are listed here too.
/// </summary>
public sealed partial class PhoneEngine
{
    public const string PeerIdPrefix = "p2p:";

    /// <summary>A peer-to-peer call or number ("p2p:" and the device).</summary>
    public static bool IsPeer(string id) => id.StartsWith(PeerIdPrefix, StringComparison.Ordinal);

    private IPeerCallOps? _peer;

    /// <summary>The calls between own devices: the hub's calls are listed here and acted on through it.</summary>
    public void AttachPeer(PeerHub hub)
    {
        if (ReferenceEquals(_peer, hub)) return;
        _peer = hub;
        hub.CallChanged += (ui, hex, known, name) => _dispatch(() => SyncPeer(ui, hex, known, name));
    }

    /// <summary>
    /// One peer call as the node reports it, listed the way cloud calls are: a new incoming call
    /// rings, a call that ended moves to Recent.
    /// </summary>
    private void SyncPeer(CallOut.Ui ui, string hex, bool known, string name)
    {
        var id = PeerIdPrefix + ui.CallId;
        if (ui.St == "ended")
        {
            if (!_calls.Remove(id, out var gone)) return;
            _recent.Insert(0, gone with { State = VoipCallState.Ended, EndReason = ui.Reason, Answering = false });
            if (_recent.Count > RecentLimit) _recent.RemoveRange(RecentLimit, _recent.Count - RecentLimit);
            Changed?.Invoke();
            return;
        }

        _calls.TryGetValue(id, out var v);
        var outgoing = v?.Outgoing ?? ui.St != "incoming";
        var held = ui.LocalHold ?? v?.HeldLocal ?? false;
        var remote = ui.RemoteHold ?? v?.State == VoipCallState.HeldRemote;
        // Ringing on either side reads as Ringing, as on a SIP line; an answered incoming call
        // waits for its media as Answering.
        var state = ui.St switch
        {
            "calling" => VoipCallState.Calling,
            "incoming" or "alerting" => VoipCallState.Ringing,
            "connecting" => outgoing ? VoipCallState.Calling : VoipCallState.Ringing,
            _ => held ? VoipCallState.HeldLocal : remote ? VoipCallState.HeldRemote : VoipCallState.Connected,
        };
        var next = (v ?? new PhoneCallView(id, outgoing, PeerIdPrefix + hex, name.Length > 0 ? name : null, state, _now(),
            PeerHex: hex, PeerStranger: !known)) with
        {
            State = state, HeldLocal = held, Answering = ui.St == "connecting" && !outgoing,
            MediaReconnecting = ui.St == "reconnecting",
            ConnectedAt = v?.ConnectedAt ?? (state is VoipCallState.Connected or VoipCallState.HeldLocal or VoipCallState.HeldRemote ? _now() : null),
        };
        if (next == v) return;
        _calls[id] = next;
        if (v is null && ui.St == "incoming")
        {
            ClaimCallAudio(id);
            Changed?.Invoke();
            IncomingCall?.Invoke(next);
            return;
        }

        Changed?.Invoke();
    }

    /// <summary>An action on a peer call goes to the peer operations with the node's call id; false for other ids.</summary>
    private bool PeerAct(string id, Action<IPeerCallOps, string> act)
    {
        if (!IsPeer(id)) return false;
        if (_peer is { } ops) act(ops, id[PeerIdPrefix.Length..]);
        return true;
    }

    private Func<LocalLine, SipUserAgent>? _localFactory;
    private IReadOnlyList<LocalLineView> _localStates = [];
    private readonly Dictionary<string, LocalLine> _localLines = new(StringComparer.Ordinal);

    public LocalCallLog? LocalLog { get; set; }

    /// <summary>A lamp of one of the user's lines changed: the line id and the event.</summary>
    public event Action<string, SipUaEvent.LineState>? LocalLamp;

    /// <summary>A line came up on a new connection: its lines and lamps are to be handed over again.</summary>
    public event Action? LocalResyncNeeded;

    public event Action? LocalLinesChanged;

    public IReadOnlyList<LocalLineView> LocalLineStates => _localStates;

    public LocalLineView? LocalLineState(string id) => _localStates.FirstOrDefault(v => v.Id == id);

    public void AttachLocal(Func<LocalLine, SipUserAgent> factory) => _localFactory = factory;

    /// <summary>
    /// The whole list of the user's lines: new enabled lines get an agent, changed ones register
    /// again, removed or disabled ones are dropped with their calls.
    /// </summary>
    public void SetLocalLines(IReadOnlyList<LocalLine> lines, Func<LocalLine, string?> secret)
    {
        var wanted = lines.Where(l => l.Enabled && _localFactory != null).ToDictionary(l => l.Id, StringComparer.Ordinal);
        foreach (var id in _localLines.Keys.Where(id => !wanted.ContainsKey(id)).ToList())
        {
            _localLines.Remove(id);
            if (_side.TryGetValue(id, out var gone)) DropSide(gone);
        }

        var states = new List<LocalLineView>();
        foreach (var line in lines)
        {
            if (!wanted.ContainsKey(line.Id))
            {
                states.Add(new LocalLineView(line, LocalLineStatus.Disabled));
                continue;
            }

            _localLines[line.Id] = line;
            if (!_side.TryGetValue(line.Id, out var side))
            {
                side = new SideLine(line.Id, _localFactory!(line));
                Listen(side.Ua);
                var net = _signaling.Network();
                side.Ua.SetNetwork(net.Key, net.Available);
                _side[line.Id] = side;
                _log($"своя линия {line.Id}: поднята");
            }

            var password = secret(line);
            if (line.RegisterEnabled && password == null)
            {
                states.Add(new LocalLineView(line, LocalLineStatus.NeedPassword));
                continue;
            }

            var voip = LocalLines.ToUa(line, password ?? "", userAgent: _userAgent);
            if (voip != side.Voip)
            {
                side.Voip = voip;
                if (line.RegisterEnabled) side.Ua.Register(voip);
            }

            states.Add(LocalView(line, side));
        }

        _localStates = states;
        LocalLinesChanged?.Invoke();
    }

    /// <summary>The presence targets watched on one line; the list is whole, not a change.</summary>
    public void WatchLocal(string lineId, IEnumerable<string> targets)
    {
        if (_localLines.ContainsKey(lineId) && _side.TryGetValue(lineId, out var side)) side.Ua.WatchLines(targets);
    }

    private LocalLineView LocalView(LocalLine line, SideLine side) => !line.RegisterEnabled
        ? new LocalLineView(line, LocalLineStatus.NoRegister)
        : new LocalLineView(line, side.State switch
        {
            SipUaRegistrationState.Registered => LocalLineStatus.Registered,
            SipUaRegistrationState.Failed when side.Code is 401 or 403 => LocalLineStatus.AuthFailed,
            SipUaRegistrationState.Failed => LocalLineStatus.Failed,
            _ => LocalLineStatus.Registering,
        }, side.Code);

    /// <summary>Events of a local line's agent that a place line does not have; true when handled.</summary>
    private bool OnLocalEvent(SideLine side, SipUaEvent e)
    {
        if (!_localLines.TryGetValue(side.Key, out var line)) return false;
        switch (e)
        {
            case SipUaEvent.Registration r:
                side.State = r.State;
                side.Code = r.Code;
                _localStates = _localStates.Select(v => v.Id == line.Id && v.Status != LocalLineStatus.NeedPassword
                    ? LocalView(line, side) with { Reason = r.Reason } : v).ToList();
                LocalLinesChanged?.Invoke();
                return true;
            case SipUaEvent.LineState l:
                LocalLamp?.Invoke(line.Id, l);
                return true;
            case SipUaEvent.RegisteredNewConnection:
                LocalResyncNeeded?.Invoke();
                return true;
            case SipUaEvent.Incoming i:
                OnCallEvent(side, e);
                Patch(i.CallId, x => x with { LocalLineId = line.Id });
                return true;
            case SipUaEvent.Call c when _calls.TryGetValue(c.CallId, out var v):
                if (c.State == VoipCallState.Ended)
                    LocalLog?.Add(new LocalCallEntry(c.CallId, line.Id, v.Number, v.Name ?? "", v.Outgoing,
                        v.ConnectedAt != null, v.StartedAt,
                        v.ConnectedAt is { } at ? (int)(_now() - at).TotalSeconds : 0, c.Code));
                else if (v.LocalLineId == null) _calls[c.CallId] = v with { LocalLineId = line.Id };
                OnCallEvent(side, e);
                return true;
        }

        return false;
    }
}
