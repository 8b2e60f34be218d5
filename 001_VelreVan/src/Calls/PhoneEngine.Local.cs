using Garvora.Voip;
using Garvora.Voip.Local;
using VelreVan.LocalSip;

namespace VelreVan.Calls;

/// <summary>
/// The user's own SIP lines on the engine: one agent per enabled line, kept among the side lines
/// under the line's id so that calls, dialling by place and hang-ups work as on a place line; their
/// registration, lamps and call log.
/// </summary>
public sealed partial class PhoneEngine
{
    public const string PeerIdPrefix = "p2p:";

    /// <summary>A peer-to-peer call or number ("p2p:" and the device).</summary>
    public static bool IsPeer(string id) => id.StartsWith(PeerIdPrefix, StringComparison.Ordinal);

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
