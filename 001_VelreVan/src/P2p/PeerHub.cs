using System.Net;
using System.Net.NetworkInformation;
using Garvora.Peer;
using Garvora.Voip.Blf;
using VelreVan.Calls;
using VelreVan.LocalSip;

namespace VelreVan.P2p;

/// <summary>
/// The app's hold on the peer-to-peer node between own devices: the settings the user picks, the
/// node they start (LAN listener, mDNS advert, postman), the paired devices with their lamps, the
/// pairing in progress and the log of peer calls. Node callbacks arrive on the node's thread, so
/// Changed is raised there and the screens marshal it themselves.
/// </summary>
public sealed class PeerHub : PeerNode.IListener, IPeerCallOps, IDisposable
{
    private readonly PeerHubOptions _o;
    private readonly PeerSettingsStore _store;
    private readonly object _lock = new();
    private readonly Dictionary<string, PresenceProto.Lamp> _lamps = new(StringComparer.Ordinal);
    private readonly Dictionary<string, PeerCallTrack> _calls = new(StringComparer.Ordinal);
    private PeerNode? _node;
    private IPeerDiscovery? _discovery;
    private IReadOnlyList<PairedPeer> _paired = [];
    private IReadOnlyList<PeerNearby> _nearby = [];
    private PeerNode.SasState? _sas;
    private string? _postman, _postmanCode;
    private bool _keyError, _addOpen;
    private int _rejects;

    private sealed class PeerCallTrack(string hex, bool outgoing, DateTimeOffset at)
    {
        public string Hex { get; } = hex;
        public bool Outgoing { get; } = outgoing;
        public DateTimeOffset At { get; } = at;
        public DateTimeOffset? Talk { get; set; }
    }

    public PeerHub(PeerHubOptions options)
    {
        _o = options;
        _store = new PeerSettingsStore(options.Dir);
        Settings = _store.Load();
        Log = new LocalCallLog(options.Dir);
        // Paired devices stay listed while the feature is off, so they can still be wiped.
        _paired = StoredPeers();
    }

    public PeerSettings Settings { get; private set; }

    public bool Enabled => Settings.Enabled;

    /// <summary>Peer calls in the same shape as the own lines' log; numbers are "p2p:" + key.</summary>
    public LocalCallLog Log { get; }

    public event Action? Changed;

    /// <summary>A device paired just now.</summary>
    public event Action<PeerDevice>? Paired;

    /// <summary>A peer call changed, on the node's thread: its state, the device, whether it is paired and its shown name.</summary>
    public event Action<CallOut.Ui, string, bool, string>? CallChanged;

    /// <summary>Starts the node when the saved settings have the feature on.</summary>
    public void Start()
    {
        if (Settings.Enabled && _node is null) StartNode();
    }

    /// <summary>Saves a change of the settings and starts, restarts or stops the node to match.</summary>
    public void Update(Func<PeerSettings, PeerSettings> change)
    {
        var before = Settings;
        _store.Save(change(before));
        var after = Settings = _store.Load();
        if (!after.Enabled) StopNode();
        else if (_node is null || NodeConfig(before) != NodeConfig(after)) { StopNode(); StartNode(); }
        else if (after.Visibility != before.Visibility) Advertise();
        Changed?.Invoke();
    }

    public PeerHubState State
    {
        get
        {
            var s = Settings;
            lock (_lock)
                return new PeerHubState(s.Enabled, _keyError, _postman, _postmanCode, _node?.LanPort ?? -1,
                    _discovery?.Error, NetworkInterface.GetIsNetworkAvailable(),
                    s.Internet ? s.ResolvedContour(_o.Region()) : null,
                    [.. _paired.Select(DeviceOf)], _nearby, _sas!, _addOpen, _rejects);
        }
    }

    public PeerDevice? Device(string hex)
    {
        lock (_lock) return _paired.Where(p => p.Hex == hex).Select(DeviceOf).FirstOrDefault();
    }

    /// <summary>The paired devices as lamps of the lamp board (target "p2p:" + key); none while the feature is off.</summary>
    public IReadOnlyList<LampRow> Rows()
    {
        if (!Enabled) return [];
        lock (_lock)
            return [.. _paired.Select(DeviceOf).Select(d => new LampRow("p2p:" + d.Hex, LampSource.Peer,
                "p2p:" + d.Hex, d.Shown, Settings.LineKey, "", new BlfLamp.View(d.Lamp), Peer: d.Reach))];
    }

    /// <summary>Calls a paired device; null when the node is off or the device is not paired.</summary>
    public string? Call(string hex)
    {
        if (_node is not { } node || Device(hex) is null) return null;
        var id = node.Dial(hex);
        lock (_lock) _calls[id] = new PeerCallTrack(hex, true, DateTimeOffset.UtcNow);
        return id;
    }

    string IPeerCallOps.Dial(string peerHex) => Call(peerHex);

    public void Answer(string callId) => _node?.Answer(callId);

    public void Decline(string callId) => _node?.Decline(callId);

    public void Hangup(string callId) => _node?.Hangup(callId);

    public void Hold(string callId, bool on) => _node?.Hold(callId, on);

    public void SetMuted(string callId, bool muted) => _node?.SetMuted(callId, muted);

    /// <summary>Puts a device on the blocked list: its calls are declined from then on without ringing.</summary>
    public void Block(string peerHex) => Update(s => s with { Blocked = [.. s.Blocked, peerHex] });

    public void WatchPresence(bool on) => _node?.WatchPresence(on);

    public void OnNetworkChanged()
    {
        _node?.OnNetworkChanged();
        Advertise();
        Changed?.Invoke();
    }

    /// <summary>While the Add screen is open, the node accepts pairing from devices that ask.</summary>
    public void SetAddDeviceOpen(bool open)
    {
        lock (_lock) _addOpen = open;
        _node?.OpenPairWindow(open ? 600 : 0);
        Changed?.Invoke();
    }

    public string? PairByCode(IPEndPoint address) => _node?.PairByCode(address);

    public void PairCodeAnswer(string sid, bool match) => _node?.PairCodeAnswer(sid, match);

    public void PairCodeCancel(string sid) => _node?.PairCodeCancel(sid);

    /// <summary>Forgets a finished code pairing so its result no longer shows.</summary>
    public void SasDismiss()
    {
        lock (_lock) _sas = null;
        Changed?.Invoke();
    }

    public void PairQrShow(Action<string> cb) => _node?.PairQrShow(LinkHost, Contour, cb);

    public void PairLinkShow(Action<string> cb) => _node?.PairLinkShow(LinkHost, Contour, cb);

    public void PairWithLink(string text, Action<PeerDevice?> cb)
    {
        if (_node is not { } node) { cb(null); return; }
        node.PairWithLink(text.Trim(), "link", p => cb(p is null ? null : DeviceOf(p)));
    }

    public void SafetyNumber(string hex, Action<string?> cb)
    {
        if (_node is { } node) node.SafetyNumber(hex, cb); else cb(null);
    }

    public void MarkVerified(string hex)
    {
        if (_node is not { } node) return;
        node.MarkVerified(hex);
        RefreshPeers();
    }

    public void CheckDirect(string hex, Action<string> cb) => _node?.CheckDirect(hex, cb);

    /// <summary>Names a paired device on this computer only; an empty alias drops it.</summary>
    public void SetAlias(string hex, string alias)
    {
        var clean = PeerSettings.Clamp(alias);
        Update(s =>
        {
            var aliases = new Dictionary<string, string>(s.Aliases, StringComparer.Ordinal);
            if (clean.Length == 0) aliases.Remove(hex); else aliases[hex] = clean;
            return s with { Aliases = aliases };
        });
    }

    public void Unpair(string hex)
    {
        _node?.Unpair(hex);
        if (Settings.Aliases.ContainsKey(hex)) SetAlias(hex, "");
        RefreshPeers();
    }

    /// <summary>Drops every pair, the device key and the settings: the feature starts over, off.</summary>
    public void Wipe()
    {
        _node?.Wipe();
        StopNode();
        foreach (var p in StoredPeers()) new SecretPeerStore(_o.Secrets()).Remove(p.Hex);
        SecretP2pIdentity.Delete(_o.Secrets());
        _store.Delete();
        Settings = _store.Load();
        lock (_lock) { _paired = []; _lamps.Clear(); _nearby = []; _sas = null; _keyError = false; }
        Changed?.Invoke();
    }

    /// <summary>The "address:port" texts another device can pair with over the LAN.</summary>
    public IReadOnlyList<string> MyAddresses() =>
        _node is { LanPort: > 0 } node ? _o.LanAddrs?.Invoke(node.LanPort) ?? [] : [];

    public static IPEndPoint? ParseAddress(string text) => PeerNode.ParseAddr(text.Trim());

    public void Dispose() => StopNode();

    // ---- node ----

    private (string, bool, bool, bool, bool, string) NodeConfig(PeerSettings s) =>
        (s.DisplayName(_o.DefaultName()), s.Internet, s.Strangers == "show", s.ShowStatus, s.AlwaysRelay, s.ResolvedContour(_o.Region()));

    private string Contour => Settings.ResolvedContour(_o.Region());

    private string LinkHost => _o.PostmanOverride is { } p ? PeerNode.HostOf(p.Base) : PairLinks.Hosts[Contour];

    private void StartNode()
    {
        IP2pIdentity me;
        try { me = SecretP2pIdentity.LoadOrCreate(_o.Secrets()); }
        catch (InvalidDataException)
        {
            lock (_lock) _keyError = true;
            return;
        }
        lock (_lock) _keyError = false;
        var s = Settings;
        var postman = _o.PostmanOverride;
        PeerNode? node = null;
        var cfg = new PeerNode.Config
        {
            Name = s.DisplayName(_o.DefaultName()),
            Internet = s.Internet,
            StrangersShow = s.Strangers == "show",
            ShowStatus = s.ShowStatus,
            LanPort = _o.LanPort,
            LanBind = _o.LanBind,
            PostmanUrl = postman?.Base,
            Sockets = _o.Sockets(),
            Ver = _o.Ver,
            LanAddrs = () => node is { LanPort: > 0 } n ? _o.LanAddrs?.Invoke(n.LanPort) ?? [] : [],
            AlwaysRelay = s.AlwaysRelay,
        };
        node = new PeerNode(me, new SecretPeerStore(_o.Secrets()), _o.Media(), cfg, this, _o.Exec(), _o.Log);
        _node = node;
        node.Start();
        _discovery = _o.Discovery();
        _discovery.Changed += OnDiscovery;
        // Peers answers after Start's work on the node thread, when the LAN port is bound.
        RefreshPeers(Advertise);
    }

    private void StopNode()
    {
        if (_discovery is { } d) { d.Changed -= OnDiscovery; d.Dispose(); _discovery = null; }
        _node?.Stop();
        _node = null;
        lock (_lock) { _lamps.Clear(); _nearby = []; _postman = _postmanCode = null; }
    }

    private void Advertise()
    {
        if (_node is not { LanPort: > 0 } node || _discovery is not { } d) return;
        var vis = Settings.Visibility switch { "all" => LanProto.Visibility.All, "off" => LanProto.Visibility.Off, _ => LanProto.Visibility.Own };
        d.Advertise(node.TxtRecord(vis) ?? new Dictionary<string, string>(), vis == LanProto.Visibility.Off ? 0 : node.LanPort);
    }

    private void OnDiscovery()
    {
        if (_node is not { } node || _discovery is not { } d) return;
        var seen = d.Adverts;
        if (seen.Count == 0) { lock (_lock) _nearby = []; Changed?.Invoke(); return; }
        var nearby = new List<PeerNearby>();
        var left = seen.Count;
        foreach (var a in seen)
            node.Recognize(a.Txt, hex =>
            {
                if (hex is not null) node.LanSeen(hex, a.Endpoints);
                lock (_lock)
                {
                    if (hex is null) nearby.Add(new PeerNearby(a.Instance, a.Txt.GetValueOrDefault("n") ?? a.Instance, a.Endpoints, null));
                    if (--left > 0) return;
                    _nearby = nearby;
                }
                Changed?.Invoke();
            });
    }

    private IReadOnlyList<PairedPeer> StoredPeers()
    {
        try { return new SecretPeerStore(_o.Secrets()).List(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or InvalidDataException) { return []; }
    }

    private void RefreshPeers(Action? then = null)
    {
        if (_node is not { } node) { lock (_lock) _paired = StoredPeers(); Changed?.Invoke(); return; }
        node.Peers(list =>
        {
            lock (_lock) _paired = list;
            then?.Invoke();
            Changed?.Invoke();
        });
    }

    private PeerDevice DeviceOf(PairedPeer p)
    {
        PresenceProto.Lamp? lamp;
        lock (_lock) lamp = _lamps.GetValueOrDefault(p.Hex);
        var state = lamp is not null && Enum.TryParse<BlfLamp.State>(lamp.State, out var st) ? st : BlfLamp.State.UNKNOWN;
        return new PeerDevice(p.Hex, p.Name, Settings.Aliases.GetValueOrDefault(p.Hex), p.Verified, state, lamp?.Reach, p.PairedAt);
    }

    // ---- PeerNode.IListener: on the node's thread ----

    void PeerNode.IListener.OnCall(CallOut.Ui ui, string peerHex, bool known)
    {
        LocalCallEntry? ended = null;
        string name;
        lock (_lock)
        {
            // A blocked device's call is declined before it rings, and is neither logged nor shown.
            if (!_calls.ContainsKey(ui.CallId) && Settings.Blocked.Contains(peerHex))
            {
                if (ui.St == "incoming") _node?.Decline(ui.CallId);
                return;
            }
            if (!_calls.TryGetValue(ui.CallId, out var c))
                _calls[ui.CallId] = c = new PeerCallTrack(peerHex, ui.St != "incoming", DateTimeOffset.UtcNow);
            if (ui.St == "active") c.Talk ??= DateTimeOffset.UtcNow;
            name = _paired.FirstOrDefault(p => p.Hex == c.Hex) is { } p ? Settings.Aliases.GetValueOrDefault(p.Hex) ?? p.Name : "";
            if (ui.St == "ended" && _calls.Remove(ui.CallId))
            {
                var talked = c.Talk is { } t ? (int)(DateTimeOffset.UtcNow - t).TotalSeconds : 0;
                ended = new LocalCallEntry(ui.CallId, Settings.LineKey, "p2p:" + c.Hex, name, c.Outgoing, c.Talk is not null, c.At, talked);
            }
        }
        if (ended is not null) Log.Add(ended);
        CallChanged?.Invoke(ui, peerHex, known, name);
        Changed?.Invoke();
    }

    void PeerNode.IListener.OnLamp(string peerHex, PresenceProto.Lamp lamp)
    {
        lock (_lock) _lamps[peerHex] = lamp;
        Changed?.Invoke();
    }

    void PeerNode.IListener.OnPaired(PairedPeer peer)
    {
        RefreshPeers();
        Paired?.Invoke(DeviceOf(peer));
    }

    void PeerNode.IListener.OnUnpaired(string peerHex)
    {
        lock (_lock) _lamps.Remove(peerHex);
        RefreshPeers();
    }

    void PeerNode.IListener.OnPostman(string state, string? code)
    {
        lock (_lock) { _postman = state; _postmanCode = code; }
        Changed?.Invoke();
    }

    void PeerNode.IListener.OnReject(string code)
    {
        lock (_lock) _rejects++;
        Changed?.Invoke();
    }

    void PeerNode.IListener.OnSas(PeerNode.SasState s)
    {
        lock (_lock) _sas = s;
        if (s.St == "done") RefreshPeers(); else Changed?.Invoke();
    }
}
