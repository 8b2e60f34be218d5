/*
 * Runs a single peer node. It exchanges sealed envelopes with paired peers over a direct LAN
 * channel and, when configured, through an internet postman relay. On top of that it drives
 * pairing (QR or link proof, or a compared-code handshake), presence lamps and calls. Public
 * operations are posted onto the IP2pExec queue; socket work runs through Io and posts its result
 * back. Incoming bytes enter Receive, which opens the envelope against paired and active transient
 * keys and dispatches by class to the call machine, presence views, pairing or control handlers.
 * Outgoing messages go through SendMsg, which tries LAN first and the postman as fallback. Start
 * loads stored state and begins a one-second Tick loop, and Stop ends it.
 */
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using Garvora.Voip;
using Garvora.Voip.Cloud;

namespace Garvora.Peer;

/// <summary>Одноузловой пир: LAN-дуплекс, почтальон, звонки (`p2p_node.dart` + соавторы).</summary>
public sealed class PeerNode
{
    /// <summary>
    /// Construction-time settings. A negative LanPort disables the LAN listener in Start. A postman
    /// client is created only when Internet is on and both PostmanUrl and Sockets are set.
    /// </summary>
    public sealed record Config
    {
        public required string Name { get; init; }
        /// <summary>Явный opt-in в интернет-контуре. На LAN не читается никогда.</summary>
        public bool Internet { get; init; } = true;
        /// <summary>
        /// Passed into OpenPolicy for every incoming envelope and reported to the postman through
        /// AcceptStrangers.
        /// </summary>
        public bool StrangersShow { get; init; }
        /// <summary>
        /// When false, presence is neither broadcast nor answered, and SealPresence puts idle into
        /// the envelope used to open a LAN channel.
        /// </summary>
        public bool ShowStatus { get; init; } = true;
        /// <summary>
        /// Port for the LAN listener; any value below zero skips starting it.
        /// </summary>
        public int LanPort { get; init; } = LanProto.DefaultPort;
        public IPAddress? LanBind { get; init; }

        /// <summary>
        /// Postman endpoint; the audience below falls back to the host part of this URL via HostOf.
        /// </summary>
        public string? PostmanUrl { get; init; }
        public string? PostmanAud { get; init; }
        /// <summary>
        /// Socket factory for the postman; without it Start creates no postman client even if a URL
        /// is set.
        /// </summary>
        public ICloudSocketFactory? Sockets { get; init; }
        public string Platform { get; init; } = OperatingSystem.IsWindows() ? "windows" : "linux";
        public string Ver { get; init; } = "1";
        public PushToken? Push { get; init; }
        /// <summary>
        /// Supplies this device's LAN addresses as host:port text. At most four go into pair links
        /// and ctl.addrs replies, and SameSubnet compares against all of them.
        /// </summary>
        public Func<IReadOnlyList<string>> LanAddrs { get; init; } = () => [];
        /// <summary>
        /// With Internet on, forces relay-only media and requests TURN credentials even when a live
        /// LAN channel exists, on both the dialling and the ringing side.
        /// </summary>
        public bool AlwaysRelay { get; init; }
        /// <summary>
        /// Filter applied to TURN hosts offered by the remote side in an incoming answer.
        /// </summary>
        public Func<string, bool> OfferTurnHost { get; init; } = TurnCreds.ProductionHost;
    }

    /// <summary>
    /// Callbacks into the UI. Every method has an empty default body. The node wraps each call in a
    /// try/catch that swallows any exception except OutOfMemoryException, so a throwing listener
    /// does not break the executor loop.
    /// </summary>
    public interface IListener
    {
        void OnCall(CallOut.Ui ui, string peerHex, bool known) { }
        void OnPath(string callId, string path) { }
        void OnLamp(string peerHex, PresenceProto.Lamp lamp) { }
        void OnPaired(PairedPeer peer) { }
        void OnUnpaired(string peerHex) { }
        void OnPostman(string state, string? code) { }
        void OnReject(string code) { }
        void OnSas(SasState s) { }
    }

    /// <summary>
    /// Snapshot of a code-pairing session sent to OnSas. St takes values such as connecting,
    /// incoming, compare, waiting, done or aborted, and Reason is set on abort.
    /// </summary>
    public sealed record SasState(string Sid, string PeerHex, string Name, string? Code, string St, string? Reason = null);

    /// <summary>
    /// Seconds between resends of an unacknowledged ring while the call stays in calling.
    /// </summary>
    public const long RingResendSec = 4;
    /// <summary>
    /// Lifetime of a code-pairing session and of a QR secret; also the ttl sent in ctl.watch.
    /// </summary>
    public const long SasTtlSec = 120;
    /// <summary>
    /// Lifetime of a shared pairing link secret.
    /// </summary>
    public const long LinkWindowSec = 300;
    /// <summary>
    /// Caps responder-side code sessions; pair.hello beyond this gets no reply at all.
    /// </summary>
    public const int SasMaxIncoming = 2;
    /// <summary>
    /// Cap on remembered transient keys. The same value is also used as the byte length of random
    /// pairing secrets, session ids and call ids.
    /// </summary>
    public const int TransientsMax = 16;
    /// <summary>
    /// How long CheckDirect waits for a ctl.addrs reply before reporting unreachable.
    /// </summary>
    public const long ProbeWaitMs = 6000;

    /// <summary>
    /// Per-session state of the compared-code handshake. The initiator commits to NonceMine in
    /// pair.hello and reveals it after pair.hello2; the responder keeps that Commit and checks the
    /// reveal against it. Code is set once both nonces are known. The session finishes only when
    /// both LocalOk and RemoteBeacon are present, in whichever order they arrive.
    /// </summary>
    private sealed class SasSession(string sid, string peerHex, bool initiator, string name, byte[] nonceMine, long until)
    {
        public string Sid { get; } = sid;
        public string PeerHex { get; set; } = peerHex;
        public bool Initiator { get; } = initiator;
        public string Name { get; set; } = name;
        public byte[] NonceMine { get; } = nonceMine;
        public PeerKeys? Keys;
        public byte[]? NonceOther, Commit, RemoteBeacon;
        public string? Code;
        public bool LocalOk;
        public long Until { get; } = until;
        /// <summary>
        /// Set only on the initiator: the rate-limiter key of the dialled address, charged again
        /// when the session ends on a mismatch.
        /// </summary>
        public string? AddrKey;
    }

    private readonly IP2pIdentity _me;
    /// <summary>
    /// Seen-envelope cache consulted by Envelope.Open, capacity 256. It is exported to the store on
    /// ticks when marked dirty, and on Stop.
    /// </summary>
    private readonly ReplayCache _replay = new(256);
    private readonly IPeerStore _store;
    private readonly IPeerMediaFactory _media;
    private readonly Config _cfg;
    private readonly IListener _listener;
    private readonly IP2pExec _exec;
    private readonly Action<string> _log;

    public IP2pIdentity Me => _me;
    public string MeHex { get; }
    public string? PostmanState => _postman?.State;
    /// <summary>
    /// Paired peers keyed by peer-id hex, each with its precomputed pair key. ReloadPeers rebuilds
    /// the whole map after any store change.
    /// </summary>
    private readonly Dictionary<string, (PairedPeer Peer, PairedKeys Keys)> _peers = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of parties not yet paired (link targets, code sessions, callers). RememberTransient
    /// bounds this map; the order list drives its eviction and _transientPk caches derived pair
    /// keys.
    /// </summary>
    private readonly Dictionary<string, PeerKeys> _transients = new(StringComparer.Ordinal);
    private readonly List<string> _transientOrder = [];
    private readonly Dictionary<string, (PeerKeys Keys, PairedKeys Pair)> _transientPk = new(StringComparer.Ordinal);
    /// <summary>
    /// Call state machine; each event fed to Step returns a list of outputs that Run executes.
    /// </summary>
    private readonly CallMachine _machine;
    private bool _replayDirty;
    /// <summary>
    /// Live media objects per call id. Next to it, _callKnown records whether a call is with a
    /// paired party (false for rings from strangers), _callTurn keeps fetched TURN credentials, and
    /// _ringResend keeps the last ring send time.
    /// </summary>
    private readonly Dictionary<string, PeerCall> _calls = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _callKnown = new(StringComparer.Ordinal);
    private readonly Dictionary<string, (TurnCreds Caller, TurnCreds Answerer)> _callTurn = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _ringResend = new(StringComparer.Ordinal);

    private LanLink? _lan;
    /// <summary>
    /// Stays -1 until the listener starts, and is set back to -1 when starting fails.
    /// </summary>
    public int LanPort { get; private set; } = -1;
    private PostmanClient? _postman;
    /// <summary>
    /// Current LAN connection per peer. Alongside it, _lanAddrs keeps at most four endpoints to
    /// dial per peer, and _lanDialing queues envelopes while a dial to that peer is in progress.
    /// </summary>
    private readonly Dictionary<string, LanLink.Conn> _lanConns = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<IPEndPoint>> _lanAddrs = new(StringComparer.Ordinal);
    private readonly Dictionary<string, List<byte[]>> _lanDialing = new(StringComparer.Ordinal);
    /// <summary>
    /// STUN URLs supplied by the postman through OnStun and used by IceFor.
    /// </summary>
    private IReadOnlyList<string> _stun = [];

    /// <summary>
    /// Last computed presence; UpdatePresence compares against it so the sequence only counts real
    /// changes.
    /// </summary>
    private string _myPresence = "idle";
    private Action? _tickTimer;
    private bool _running;
    /// <summary>
    /// State reported for other lines, shown only when calls here are idle.
    /// </summary>
    private string? _externalState;
    public IP2pExec Exec => _exec;
    /// <summary>
    /// Last presence view per peer. Alongside it, _watchers holds the expiry second for peers that
    /// asked to watch us, and _reach holds the reach string the postman returned for our ctl.watch
    /// put.
    /// </summary>
    private readonly Dictionary<string, PresenceProto.View> _views = new(StringComparer.Ordinal);
    private readonly Dictionary<string, long> _watchers = new(StringComparer.Ordinal);
    private readonly Dictionary<string, string> _reach = new(StringComparer.Ordinal);
    private long _presenceSeq, _presenceSince, _lastPresenceSent, _lastWatchSent;
    private bool _watching;
    /// <summary>
    /// 32-byte key used in LAN TXT records. It is loaded or generated in Start, replaced on Unpair
    /// and sent to the remaining peers.
    /// </summary>
    private byte[] _beaconKey = new byte[32];

    private readonly Dictionary<string, SasSession> _sas = new(StringComparer.Ordinal);
    /// <summary>
    /// One-time pairing secrets with their expiry seconds; each is cleared when a matching pair.req
    /// consumes it. _pairWindowUntil is passed to OpenPolicy and checked before accepting
    /// pair.hello.
    /// </summary>
    private byte[]? _qrSecret;
    private long _qrUntil, _pairWindowUntil;
    private byte[]? _linkSecret;
    private long _linkUntil;
    /// <summary>
    /// Callbacks for outgoing link pairings awaiting pair.ok. Their ids are also included in the
    /// postman allow list.
    /// </summary>
    private readonly Dictionary<string, Action<PairedPeer?>> _awaitingPair = new(StringComparer.Ordinal);
    private readonly Dictionary<string, bool> _pendingVerified = new(StringComparer.Ordinal);
    private readonly PairProto.Limiter _pairLimiter = new();
    /// <summary>
    /// CheckDirect callbacks waiting for a ctl.addrs reply, one per peer.
    /// </summary>
    private readonly Dictionary<string, Action<List<IPEndPoint>?>> _probeWait = new(StringComparer.Ordinal);

    private readonly LanHostImpl _lanHost;
    private readonly PostmanHostImpl _postmanHost;

    /// <summary>
    /// Only wires fields; nothing is loaded or started until Start. The default executor is a new
    /// P2pExec, and the default log discards messages.
    /// </summary>
    public PeerNode(IP2pIdentity me, IPeerStore store, IPeerMediaFactory media, Config cfg, IListener listener,
        IP2pExec? exec = null, Action<string>? log = null)
    {
        _me = me;
        _store = store;
        _media = media;
        _cfg = cfg;
        _listener = listener;
        _exec = exec ?? new P2pExec("p2p-node");
        _log = log ?? (_ => { });
        MeHex = P2pBytes.Hex(me.PeerId);
        _machine = new CallMachine(MeHex);
        _lanHost = new LanHostImpl(this);
        _postmanHost = new PostmanHostImpl(this);
    }

    /// <summary>Удержание — это представление собеседнику, не участнику звонка.</summary>
    private string CurrentPresence()
    {
        // Priority: hold, busy, ringing, idle. Hold applies when a live call is held and no active
        // call is un-held locally. Example: one active call held locally gives hold. An active
        // call held only remotely has LocalHold false, so it counts as active un-held and the
        // result is busy.
        var calls = _machine.Calls.Values.Where(c => c.St != "ended").ToList();
        var st = calls.Any(c => c.LocalHold || c.RemoteHold) && !calls.Any(c => c.St == "active" && !c.LocalHold)
            ? "hold"
            : calls.Any(c => c.St is "active" or "connecting" or "reconnecting" or "calling" or "alerting")
                ? "busy"
                : calls.Any(c => c.St == "incoming") ? "ringing" : "idle";
        // An external state replaces only idle, and only when PresenceProto.St lists it.
        return st == "idle" && _externalState is not null && PresenceProto.St.Contains(_externalState)
            ? _externalState : st;
    }

    private void UpdatePresence()
    {
        var st = CurrentPresence();
        // Unchanged state sends nothing, so the seq and since values change only on real
        // transitions.
        if (st == _myPresence) return;
        _myPresence = st;
        _presenceSeq++; _presenceSince = _exec.NowSec();
        if (_cfg.ShowStatus) BroadcastPresence();
    }

    /// <summary>
    /// Sends only to peers with a live LAN connection or an unexpired watcher entry; other peers
    /// learn presence by asking with ctl.watch.
    /// </summary>
    private void BroadcastPresence()
    {
        if (!_cfg.ShowStatus) return;
        long now = _exec.NowSec();
        foreach (var h in _peers.Keys.ToList())
            if ((_lanConns.TryGetValue(h, out var c) && !c.Closed) || _watchers.GetValueOrDefault(h) > now) SendPresenceTo(h);
    }

    private void SendPresenceTo(string h)
    {
        if (!_cfg.ShowStatus) return;
        SendMsg(h, PJson.Obj(("t", "presence"), ("st", CurrentPresence()), ("seq", _presenceSeq), ("since", _presenceSince)),
            EnvClass.Presence);
    }

    /// <summary>
    /// Asks each paired peer that has no live LAN link to push presence for SasTtlSec seconds.
    /// Peers on LAN already receive broadcasts.
    /// </summary>
    private void SendWatch()
    {
        _lastWatchSent = _exec.NowSec();
        foreach (var h in _peers.Keys.ToList())
            if (!_lanConns.TryGetValue(h, out var c) || c.Closed)
                SendMsg(h, PJson.Obj(("t", "ctl.watch"), ("ttl", SasTtlSec)), EnvClass.Ctl);
    }

    /// <summary>Лампа собеседника по виду его presence и текущему пути (LAN, почтальон или никакого).</summary>
    private PresenceProto.Lamp LampOf(string h)
    {
        // Path is lan when a live connection exists, else postman when the client is online, else
        // none. The reach string from the last ctl.watch put is included only on the postman path.
        var reach = _lanConns.TryGetValue(h, out var c) && !c.Closed ? "lan"
            : _postman?.State == "online" ? "postman" : "none";
        return PresenceProto.LampOf(_views.GetValueOrDefault(h), _exec.NowSec(), reach,
            reach == "postman" ? _reach.GetValueOrDefault(h) : null, showStatus: true);
    }

    private void EmitLamp(string h)
    {
        // Unpaired ids get no lamp event.
        if (!_peers.ContainsKey(h)) return;
        try { _listener.OnLamp(h, LampOf(h)); } catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    public void Start()
    {
        _exec.Post(() =>
        {
            // A repeated Start while running is ignored.
            if (_running) return;
            _running = true;

            var stored = _store.LoadState("beacon");
            // A stored beacon is reused only if it decodes to exactly 32 bytes; otherwise a fresh
            // key is generated and saved.
            var key = stored is not null && TryUnhex(stored) is { Length: 32 } b ? b : null;
            if (key is null)
            {
                key = P2pBytes.Random(32);
                _store.SaveState("beacon", P2pBytes.Hex(key));
            }
            _beaconKey = key;
            // Replay cache and tombs are restored before peers are loaded and before any listener
            // or postman is started.
            if (_store.LoadState("replay") is { } replay) _replay.Import(replay);
            if (_store.LoadState("tombs") is { } tombs) _machine.ImportTombs(tombs, _exec.NowSec());
            ReloadPeers();

            // If binding fails, _lan stays null and LanPort is -1, which PairByCode and
            // CheckDirect treat as no LAN available.
            if (_cfg.LanPort >= 0)
            {
                var lan = new LanLink(_lanHost, _log);
                try { LanPort = lan.Start(_cfg.LanPort, _cfg.LanBind); _lan = lan; }
                catch (Exception e) when (e is System.Net.Sockets.SocketException or InvalidOperationException) { _log("p2p: слушатель LAN не поднялся"); LanPort = -1; }
            }

            // The postman audience defaults to the URL host when PostmanAud is not set.
            if (_cfg.Internet && _cfg.PostmanUrl is { } url && _cfg.Sockets is { } sockets)
            {
                _postman = new PostmanClient(url, _cfg.PostmanAud ?? HostOf(url), _me, sockets, _exec, _postmanHost,
                    _cfg.Platform, _cfg.Ver, log: _log);
                _postman.Start();
            }
            Tick();   // первый тик — на той же нитке, сразу
        });
    }

    public void Stop()
    {
        _exec.Post(() =>
        {
            _running = false;
            // Clearing _running makes any pending Tick return at once; the handle from the last
            // Schedule is also invoked.
            _tickTimer?.Invoke();
            // Media objects are stopped and state saved before transports close, so tombs and
            // replay survive a restart.
            foreach (var c in _calls.Values) c.Stop();
            _calls.Clear();
            SaveState();
            // слушатель и соединения закрываем явно, иначе stop/restart не гарантирует освобождения LAN-порта
            _lan?.Stop();
            _lan = null;
            _lanConns.Clear();
            _postman?.Stop();
            _postman = null;
        });
    }

    /// <summary>Локальная ликвидация: пары и сохранённое состояние.</summary>
    public void Wipe()
    {
        // Removes every paired peer from the store, stops the postman with revoke, and overwrites
        // beacon, replay and tombs. The LAN listener and running calls are not touched here.
        _exec.Post(() =>
        {
            foreach (var h in _peers.Keys.ToList()) _store.Remove(h);
            _peers.Clear();
            _postman?.Stop(revoke: true); _postman = null;
            foreach (var k in new[] { "beacon", "replay", "tombs" }) _store.SaveState(k, "");
        });
    }

    /// <summary>Исходящий звонок; id сразу, исход — событиями.</summary>
    public string Dial(string peerHex)
    {
        // The id is created and returned before the posted work runs. If the peer turns out
        // unknown, the call is refused and only a log line is produced.
        string id = NewCallId();
        _exec.Post(() =>
        {
            if (!_peers.ContainsKey(peerHex) && !_transients.ContainsKey(peerHex)) { _log("p2p: звонок неизвестному — отказ"); return; }
            _callKnown[id] = true;
            bool lanLive = _lanConns.TryGetValue(peerHex, out var c) && !c.Closed;
            // TURN is requested only on the internet path: no live LAN link, or relay forced, with
            // the postman online. Credentials are stored under the call id whenever the reply
            // arrives.
            if (_cfg.Internet && (!lanLive || _cfg.AlwaysRelay) && _postman?.State == "online")
                _postman.Turn(id, (pair, err) =>
                {
                    if (pair is not null) _callTurn[id] = pair.Value;
                    else if (err is not null) _log($"p2p: TURN не выдан ({err})");
                });
            Run(_machine.Step(new CallEvent.Dial(_exec.NowSec(), id, peerHex)), null);
        });
        return id;
    }

    public void Answer(string callId) => User("answer", callId);
    public void Decline(string callId) => User("decline", callId);
    public void Hangup(string callId) => User("hangup", callId);
    public void Hold(string callId, bool on) => User(on ? "hold" : "unhold", callId);

    public void SetMuted(string callId, bool muted)
        => _exec.Post(() => { if (_calls.TryGetValue(callId, out var c)) c.SetMuted(muted); });

    /// <summary>
    /// Feeds a user action into the machine; hold and unhold also toggle the media object's held
    /// flag directly.
    /// </summary>
    private void User(string u, string callId)
        => _exec.Post(() =>
        {
            Run(_machine.Step(new CallEvent.User(_exec.NowSec(), u, callId)), null);
            if (u is "hold" or "unhold" && _calls.TryGetValue(callId, out var c)) c.SetHeld(u == "hold");
        });

    /// <summary>Платформенный слушатель сообщил о смене сети — соединения пересобираются.</summary>
    public void OnNetworkChanged() => _exec.Post(() =>
    {
        _postman?.Reconnect();
        foreach (var c in _lanConns.Values.ToList()) c.Close();
        _lanConns.Clear();
        foreach (var c in _calls.Values.ToList()) c.OnNetworkChanged();
    });

    /// <summary>Внешнее состояние линии для presence; пересчитывается только при смене.</summary>
    public void SetOtherLinesState(string st) => _exec.Post(() => { _externalState = st; UpdatePresence(); });

    /// <summary>
    /// An empty list forgets the peer's endpoints; otherwise at most four are kept.
    /// </summary>
    public void LanSeen(string peerHex, IReadOnlyList<IPEndPoint> addrs)
        => _exec.Post(() =>
        {
            if (addrs.Count == 0) _lanAddrs.Remove(peerHex);
            else _lanAddrs[peerHex] = addrs.Take(4).ToList();
            // один явный dialer на пару сторон
            if (addrs.Count > 0 && P2pBytes.Cmp(_me.PeerId, P2pBytes.Unhex(peerHex)) < 0 && _peers.ContainsKey(peerHex))
                EnsureChannel(peerHex);
        });

    /// <summary>
    /// A pushed envelope in base64url goes to Receive with no connection; undecodable text is
    /// dropped.
    /// </summary>
    public void DeliverPush(string envB64u) => _exec.Post(() => { var b = P2pBytes.Unb64uOrNull(envB64u); if (b is not null) Receive(b, null); });

    /// <summary>
    /// Not posted to the executor. A fresh 8-byte nonce is drawn unless one is passed, and the
    /// current UTC day is included.
    /// </summary>
    public Dictionary<string, string> TxtRecord(LanProto.Visibility visibility, byte[]? nc = null)
        => LanProto.TxtRecord(_beaconKey, P2pIds.UtcDayOf(_exec.NowSec()), nc ?? P2pBytes.Random(8), visibility, _cfg.Name);

    /// <summary>
    /// Matches a TXT record against the beacon keys of paired peers for the current UTC day and
    /// reports the peer hex or null.
    /// </summary>
    public void Recognize(IReadOnlyDictionary<string, string> txt, Action<string?> cb)
        => _exec.Post(() => cb(LanProto.Recognize(txt,
            _peers.Values.Where(p => p.Peer.BeaconKey is not null).Select(p => (p.Peer.Hex, p.Peer.BeaconKey!)),
            P2pIds.UtcDayOf(_exec.NowSec()))));

    /// <summary>/pair QR. Окно сопряжения открывается только на время показа.</summary>
    public void PairQrShow(string host, string? contour, Action<string> cb)
        => _exec.Post(() =>
        {
            // The full secret goes into the link, while the postman gets only its Hkdf.Sha256
            // hash.
            _qrSecret = P2pBytes.Random(TransientsMax);
            _qrUntil = _exec.NowSec() + SasTtlSec;
            // The QR extends the window but never shortens one already open; the 120 passed to
            // the postman matches SasTtlSec.
            _pairWindowUntil = Math.Max(_pairWindowUntil, _qrUntil);
            _postman?.PairWindow(Hkdf.Sha256(_qrSecret), 120);
            cb(PairLinks.Build(host, _me, _cfg.Name, contour, _qrSecret, _qrUntil, LinkAddrs()));
        });

    /// <summary>Длинная ссылка для «отправить другу»; одноразовая, живёт LinkWindowSec.</summary>
    public void PairLinkShow(string host, string? contour, Action<string> cb)
        => _exec.Post(() =>
        {
            _linkSecret = P2pBytes.Random(TransientsMax);
            _linkUntil = _exec.NowSec() + LinkWindowSec;
            // Showing a link does not cancel a pending QR secret; both stay valid until used or
            // expired.
            _pairWindowUntil = Math.Max(_pairWindowUntil, _linkUntil);
            _postman?.PairWindow(Hkdf.Sha256(_linkSecret), (int)LinkWindowSec);
            cb(PairLinks.Build(host, _me, _cfg.Name, contour, _linkSecret, _linkUntil, LinkAddrs()));
        });

    private List<string> LinkAddrs()
    {
        var a = _cfg.LanAddrs().Take(4).ToList();
        return a.Count == 0 && LanPort > 0 && _cfg.LanBind is { } b && IPAddress.IsLoopback(b)
            ? ["127.0.0.1:" + LanPort] : a;
    }

    /// <summary>
    /// Window after a secret is consumed: the later expiry of the remaining secrets, never earlier
    /// than now. Example: now=100, QR consumed, link valid until 350 gives 350. Both secrets gone
    /// gives 100, and since the open check is strictly greater, the window is closed.
    /// </summary>
    private long WindowAfterSecrets(long now) => Math.Max(now, Math.Max(_qrSecret is null ? 0 : _qrUntil, _linkSecret is null ? 0 : _linkUntil));

    // === сопряжение по QR/ссылке ======
    // рукопожатие = одно письмо pair.req → ответ pair.ok с карточкой собеседника.
    public void PairWithLink(string text, string kind = "qr", Action<PairedPeer?>? cb = null)
        => _exec.Post(() =>
        {
            // Invalid or expired link text, and a link pointing to ourselves, both report null at
            // once.
            cb ??= _ => { };
            if (PairLinks.Parse(text, _exec.NowSec(), kind) is not PairLink link) { cb(null); return; }
            string hex = P2pBytes.Hex(link.Keys.PeerId);
            if (hex == MeHex) { cb(null); return; }
            // Link keys are stored as a transient directly, outside RememberTransient's eviction,
            // so the request can be sealed to that peer.
            _transients[hex] = link.Keys;
            // Extends the local pairing window to at least 60 seconds from now without shortening
            // it.
            _pairWindowUntil = Math.Max(_pairWindowUntil, _exec.NowSec() + 60);
            var addrs = link.Addrs.Select(ParseAddr).OfType<IPEndPoint>().ToList();
            if (addrs.Count > 0) _lanAddrs[hex] = addrs;
            // The peer handed to the callback carries the Verified flag from the link.
            _awaitingPair[hex] = p => cb(p is null ? null : p with { Verified = link.Verified });
            _pendingVerified[hex] = link.Verified;
            // AllowList includes _awaitingPair keys, so this sync lets the postman pass mail from
            // the pending id.
            _postman?.SyncAllow();
            // After 30 s without pair.ok, the callback gets null. If the id did not become a peer,
            // its transient keys are dropped and the allow list is resynced for it.
            _exec.Schedule(30_000, () =>
            {
                if (!_awaitingPair.Remove(hex, out var w)) return;
                w(null);
                if (!_peers.ContainsKey(hex)) { _transients.Remove(hex); _postman?.SyncAllow([P2pIds.PeerIdText(P2pBytes.Unhex(hex))]); }
            });

            // The proof binds the link secret with both key sets; the receiver recomputes it from
            // its own secret in OnPair.
            var proof = P2pIds.QrProof(link.T, link.Keys.Keys, _me.Keys);
            SendMsg(hex, PJson.Obj(
                ("t", "pair.req"),
                ("name", _cfg.Name),
                ("beacon", P2pBytes.B64u(_beaconKey)),
                ("proof", P2pBytes.B64u(proof))), EnvClass.Pair);
        });

    /// <summary>
    /// A positive sec extends the window by at most 600 seconds and never shortens it. Zero or
    /// negative shrinks it back to what live secrets still need. Example: sec=900 at now=1000
    /// yields at least 1600.
    /// </summary>
    public void OpenPairWindow(int sec) => _exec.Post(() =>
    {
        long now = _exec.NowSec();
        _pairWindowUntil = sec > 0 ? Math.Max(_pairWindowUntil, now + Math.Min(sec, 600)) : WindowAfterSecrets(now);
    });

    // === сопряжение кодом: одно рукопожатие, сверка чисел на обеих трубках ======
    public string PairByCode(IPEndPoint addr)
    {
        // The session id is returned immediately; progress and failure arrive through OnSas.
        string sid = P2pBytes.B64u(P2pBytes.Random(TransientsMax));
        _exec.Post(() =>
        {
            void Report(string st, string? reason)
            {
                try { _listener.OnSas(new SasState(sid, "", "", null, st, reason)); } catch (Exception e) when (e is not OutOfMemoryException) { }
            }

            // Needs a running LAN listener; without one, the session aborts as unreachable.
            if (_lan is null) { Report("aborted", "unreachable"); return; }
            // The limiter is checked first per address and, after the probe, again per peer id.
            string addrKey = "addr:" + addr.Address?.ToString();
            if (!_pairLimiter.Allowed(addrKey, _exec.NowSec())) { Report("aborted", "limit"); return; }
            Report("connecting", null);
            // The key probe blocks for up to 3 s on the IO side; its result is handled back on the
            // executor.
            _exec.Io(() =>
            {
                var got = LanLink.ProbeKeysAsync(addr, 3000).GetAwaiter().GetResult();
                _exec.Post(() =>
                {
                    long now = _exec.NowSec();
                    if (got is not { } g) { Report("aborted", "unreachable"); return; }
                    string hex = P2pBytes.Hex(g.Item1.PeerId);
                    if (hex == MeHex) { Report("aborted", "self"); return; }
                    if (!_pairLimiter.Allowed(hex, now)) { Report("aborted", "limit"); return; }
                    // Probed keys become a transient, the probed address becomes the only
                    // endpoint, and the pairing window is extended to the session lifetime.
                    _transients[hex] = g.Item1;
                    _lanAddrs[hex] = [addr];
                    _pairWindowUntil = Math.Max(_pairWindowUntil, now + SasTtlSec);
                    var x = new SasSession(sid, hex, true, TrimName(g.Item2), P2pBytes.Random(32), now + SasTtlSec)
                    { Keys = g.Item1, AddrKey = addrKey };
                    _sas[sid] = x;
                    SasEmit(x, "connecting");
                    // pair.hello carries only a commitment to our nonce. lanOnly keeps all
                    // code-pairing traffic off the postman.
                    SendMsg(hex, PJson.Obj(("t", "pair.hello"), ("sid", sid), ("name", _cfg.Name),
                        ("commit", P2pBytes.B64u(P2pIds.SasCommit(x.NonceMine, _me.Keys)))), EnvClass.Pair, true);
                });
            });
        });
        return sid;
    }

    /// <summary>
    /// Cuts to 32 characters, counting a surrogate pair as one. Example: 40 ASCII letters keep the
    /// first 32. Thirty-one letters followed by two emoji keep the first emoji whole and drop the
    /// second.
    /// </summary>
    private static string TrimName(string s)
    {
        int count = 0;
        for (int i = 0; i < s.Length; i++)
        {
            if (count == 32) return s.Substring(0, i);
            if (char.IsHighSurrogate(s[i]) && i + 1 < s.Length && char.IsLowSurrogate(s[i + 1])) i++;
            count++;
        }
        return s;
    }

    public void PairCodeAnswer(string sid, bool match) => _exec.Post(() =>
    {
        // Ignored until a code exists, meaning both nonces are known.
        if (!_sas.TryGetValue(sid, out var x) || x.Code is null) return;
        // On mismatch both sides abort. The limiter is charged for the peer and, through SasEnd,
        // also for the address on the initiator.
        if (!match)
        {
            SendMsg(x.PeerHex, PJson.Obj(("t", "pair.abort"), ("sid", sid), ("reason", "mismatch")), EnvClass.Pair, true);
            _pairLimiter.Fail(x.PeerHex, _exec.NowSec());
            SasEnd(x, "mismatch", true);
            return;
        }
        x.LocalOk = true;
        // On match our beacon is sent; the session finishes now if the remote beacon already
        // arrived, otherwise it waits.
        SendMsg(x.PeerHex, PJson.Obj(("t", "pair.confirm"), ("sid", sid), ("beacon", P2pBytes.B64u(_beaconKey))), EnvClass.Pair, true);
        if (x.RemoteBeacon is not null) { SasFinish(x); return; }
        SasEmit(x, "waiting");
    });

    public void PairCodeCancel(string sid) => _exec.Post(() =>
    {
        if (!_sas.TryGetValue(sid, out var x)) return;
        SendMsg(x.PeerHex, PJson.Obj(("t", "pair.abort"), ("sid", sid), ("reason", "user")), EnvClass.Pair, true);
        SasEnd(x, "user", false);
    });

    /// <summary>
    /// Reports null for ids that are not paired.
    /// </summary>
    public void SafetyNumber(string peerHex, Action<string?> cb)
        => _exec.Post(() => cb(_peers.TryGetValue(peerHex, out var row) ? P2pIds.SafetyNumber(_me.PeerId, row.Peer.PeerId) : null));

    public void MarkVerified(string peerHex) => _exec.Post(() =>
    {
        // Already verified or unknown peers are left as they are.
        if (!_peers.TryGetValue(peerHex, out var row) || row.Peer.Verified) return;
        _store.Put(row.Peer with { Verified = true });
        ReloadPeers();
    });

    /// <summary>Проверка прямой достижимости собеседника по LAN.</summary>
    public void CheckDirect(string peerHex, Action<string> cb)
    {
        // Tries each endpoint with a 2 s connect timeout on the IO side, stops at the first
        // success, and posts the result back.
        void TryTcp(List<IPEndPoint> addrs, Action<bool> after)
        {
            if (_lan is null || addrs.Count == 0) { after(false); return; }
            _exec.Io(() =>
            {
                bool ok = false;
                foreach (var a in addrs)
                {
                    try
                    {
                        using var s = new Socket(a.AddressFamily, SocketType.Stream, ProtocolType.Tcp);
                        using var cts = new CancellationTokenSource(2000);
                        s.ConnectAsync(a, cts.Token).AsTask().GetAwaiter().GetResult();
                        ok = true;
                        break;
                    }
                    catch (Exception ex) when (ex is SocketException or OperationCanceledException or IOException) { }
                }
                _exec.Post(() => after(ok));
            });
        }

        _exec.Post(() =>
        {
            if (!_peers.ContainsKey(peerHex)) { cb("unreachable"); return; }
            if (_lanConns.TryGetValue(peerHex, out var c) && !c.Closed) { cb("ok"); return; }
            // With endpoints already known, success opens a channel and reports ok; failure
            // reports lan_isolated.
            if (_lanAddrs.TryGetValue(peerHex, out var known) && known.Count > 0)
            {
                TryTcp(known.ToList(), ok =>
                {
                    if (ok) { EnsureChannel(peerHex); cb("ok"); return; }
                    cb("lan_isolated");
                });
                return;
            }
            if (_postman?.State != "online") { cb("unreachable"); return; }
            // Otherwise the peer is asked for its addresses. A reply whose endpoints accept TCP
            // reports mdns_blocked. Failing endpoints are classed by /24 subnet, and an empty list
            // means different_networks.
            _probeWait[peerHex] = addrs =>
            {
                if (addrs is null) { cb("unreachable"); return; }
                if (addrs.Count == 0) { cb("different_networks"); return; }
                TryTcp(addrs, ok =>
                {
                    if (ok) { EnsureChannel(peerHex); cb("mdns_blocked"); return; }
                    cb(addrs.Any(SameSubnet) ? "lan_isolated" : "different_networks");
                });
            };
            SendMsg(peerHex, PJson.Obj(("t", "ctl.probe")), EnvClass.Ctl);
            // A later CheckDirect for the same peer replaces the waiter. After ProbeWaitMs without
            // reply, the waiter gets null, reported as unreachable.
            _exec.Schedule(ProbeWaitMs, () => { if (_probeWait.Remove(peerHex, out var w)) w(null); });
        });
    }

    private bool SameSubnet(IPEndPoint a)
    {
        var b = a.Address.GetAddressBytes();
        if (b.Length != 4) return false;
        return _cfg.LanAddrs().Select(ParseAddr).OfType<IPEndPoint>().Select(x => x.Address.GetAddressBytes())
            .Any(m => m.Length == 4 && m[0] == b[0] && m[1] == b[1] && m[2] == b[2]);
    }

    /// <summary>
    /// The peer is notified first, while its keys are still loaded, then removed. The beacon key is
    /// rotated so later TXT records use a key the removed peer does not hold, and the remaining
    /// peers get the new key.
    /// </summary>
    public void Unpair(string peerHex) => _exec.Post(() =>
    {
        if (!_peers.ContainsKey(peerHex)) return;
        SendMsg(peerHex, PJson.Obj(("t", "ctl.unpair")), EnvClass.Ctl);
        RemovePeer(peerHex);
        _postman?.SyncAllow([P2pIds.PeerIdText(P2pBytes.Unhex(peerHex))]);
        _beaconKey = P2pBytes.Random(32);
        _store.SaveState("beacon", P2pBytes.Hex(_beaconKey));
        foreach (var h in _peers.Keys.ToList())
            SendMsg(h, PJson.Obj(("t", "ctl.beacon"), ("beacon", P2pBytes.B64u(_beaconKey))), EnvClass.Ctl);
    });

    public void Rename(string name) => _exec.Post(() =>
    {
        // Names rejected by PairProto.NameOk are ignored; valid ones are sent as ctl.profile to
        // every paired peer.
        if (!PairProto.NameOk(name)) return;
        foreach (var h in _peers.Keys.ToList())
            SendMsg(h, PJson.Obj(("t", "ctl.profile"), ("name", name)), EnvClass.Ctl);
    });

    public void WatchPresence(bool on) => _exec.Post(() =>
    {
        // Turning on sends a watch at once; Tick repeats it while _watching stays set.
        _watching = on;
        if (on) SendWatch();
    });

    public void Lamps(Action<IReadOnlyDictionary<string, PresenceProto.Lamp>> cb)
        => _exec.Post(() => cb(_peers.Keys.ToDictionary(h => h, LampOf, StringComparer.Ordinal)));

    public void Peers(Action<IReadOnlyList<PairedPeer>> cb)
        => _exec.Post(() => cb([.. _peers.Values.Select(p => p.Peer)]));

    private static string NewCallId() => P2pBytes.B64u(P2pBytes.Random(TransientsMax));

    /// <summary>
    /// Falls back to the whole string when it is not an absolute URI.
    /// </summary>
    public static string HostOf(string url) => Uri.TryCreate(url, UriKind.Absolute, out var u) ? u.Host : url;

    public static IPEndPoint? ParseAddr(string s)
    {
        int i = s.LastIndexOf(':');
        if (i <= 0 || !int.TryParse(s.Substring(i + 1), NumberStyles.None, CultureInfo.InvariantCulture, out int port)
            || port < 1 || port > 65535) return null;
        string host = s.Substring(0, i).TrimStart('[').TrimEnd(']');
        if (!host.All(ch => char.IsAsciiDigit(ch) || ch == '.') && !host.Contains(':')) return null;
        return IPAddress.TryParse(host, out var ip) ? new IPEndPoint(ip, port) : null;
    }

    /// <summary>
    /// Adds or refreshes keys. Above the cap, the oldest entries are evicted first, skipping the
    /// new id and any id still in a pending pair, code session or call. If all are active, the map
    /// can stay above the cap.
    /// </summary>
    private void RememberTransient(string hex, PeerKeys keys)
    {
        if (!_transients.ContainsKey(hex)) _transientOrder.Add(hex);
        _transients[hex] = keys;
        if (_transients.Count <= TransientsMax) return;
        // Drops order entries whose transients were removed elsewhere, so eviction walks only live
        // ids.
        _transientOrder.RemoveAll(h => !_transients.ContainsKey(h));
        foreach (var old in _transientOrder.ToList())
        {
            if (_transients.Count <= TransientsMax) break;
            if (old != hex && !TransientActive(old)) { _transients.Remove(old); _transientPk.Remove(old); }
        }
        _transientOrder.RemoveAll(h => !_transients.ContainsKey(h));
    }
    /// <summary>
    /// A transient counts as active while it has a pending link pairing, a code session or a call
    /// in the machine.
    /// </summary>
    private bool TransientActive(string h) => _awaitingPair.ContainsKey(h) || _sas.Values.Any(x => x.PeerHex == h)
        || _machine.Calls.Values.Any(c => c.Peer == h);

    /// <summary>
    /// Returns the sender hex for accepted envelopes and null for rejected ones; the LAN host
    /// passes this back through OnEnvelope.
    /// </summary>
    private string? Receive(byte[] env, LanLink.Conn? conn)
    {
        long now = _exec.NowSec();
        // Only transients with ongoing activity take part in opening; idle ones are not tried.
        var keysets = _peers.Values.Select(p => p.Keys).Concat(ActiveTransients()).ToList();
        var policy = new OpenPolicy(_cfg.StrangersShow, _pairWindowUntil > now);
        var res = Envelope.Open(env, _me, keysets, now, policy, _replay);
        if (res is Opened.Fail fail)
        {
            try { _listener.OnReject(fail.Code); } catch (Exception e) when (e is not OutOfMemoryException) { }
            return null;
        }

        var ok = (Opened.Ok)res;
        _replayDirty = true;   // кэш изменился — экспорт уйдёт в хранилище на тике
        string fromHex = P2pBytes.Hex(ok.FromPeerId);
        bool known = _peers.ContainsKey(fromHex);
        // Presence and control envelopes from unknown senders never create a transient.
        if (!known && ok.FromKeys is not null && ok.Cls != EnvClass.Presence && ok.Cls != EnvClass.Ctl)
            RememberTransient(fromHex, ok.FromKeys);

        // An inbound LAN connection fills the slot only if it is empty or closed.
        if (conn is not null && (!_lanConns.TryGetValue(fromHex, out var slot) || slot.Closed)) _lanConns[fromHex] = conn;

        if (ok.Cls == EnvClass.Ring || ok.Cls == EnvClass.Sig || ok.Cls == EnvClass.Cancel)
        {
            var (msg, why) = Pp1.Parse(ok.Json, ok.Cls);
            if (msg is null) { _log($"p2p: pp1 отвергнуто ({why})"); return fromHex; }
            string callId = (string)msg["callId"]!;
            // A ring from a stranger marks the call unknown, and later events for that call keep
            // the flag.
            if (!known && msg.GetValueOrDefault("t") as string == "ring") _callKnown[callId] = false;
            // With forced relay, the answering side fetches its own TURN credentials on the first
            // ring of a call it does not track yet.
            if (msg.GetValueOrDefault("t") as string == "ring" && _cfg.AlwaysRelay && _cfg.Internet && !_callTurn.ContainsKey(callId) && !_machine.Calls.ContainsKey(callId)
                && _postman?.State == "online")
                _postman.Turn(callId, (pair, err) =>
                {
                    if (pair is not null) _callTurn[callId] = pair.Value;
                    else if (err is not null) _log($"p2p: TURN не выдан ({err})");
                });
            // known is true when the sender is paired or the call was marked known, as Dial does.
            Run(_machine.Step(new CallEvent.Recv(now, fromHex, known || _callKnown.GetValueOrDefault(callId), msg)), msg);
        }
        else if (ok.Cls == EnvClass.Presence)
        {
            // Presence is applied only from paired peers and only when it parses.
            if (known && PresenceProto.Parse(ok.Json) is { } p)
            {
                _views[fromHex] = PresenceProto.Apply(_views.GetValueOrDefault(fromHex), (string)p["st"]!, SchemaKit.Int(p["seq"])!.Value, now);
                EmitLamp(fromHex);
            }
        }
        else if (ok.Cls == EnvClass.Pair) OnPair(fromHex, ok, now);
        else if (ok.Cls == EnvClass.Ctl && known) OnCtl(fromHex, ok.Json, now);
        return fromHex;
    }

    /// <summary>
    /// Handles pairing messages. pair.req and pair.ok complete link and QR pairing; the
    /// code-handshake messages go to OnSasMsg.
    /// </summary>
    private void OnPair(string from, Opened.Ok r, long now)
    {
        var (msg, why) = PairProto.Parse(r.Json, EnvClass.Pair);
        if (msg is null) { _log($"p2p: pair отвергнуто ({why})"); return; }
        // Without sender keys, nothing can be stored, so the message is dropped.
        if (r.FromKeys is not { } keys) return;
        string t = (string)msg["t"]!;

        if (t == "pair.req")
        {
            if (!_pairLimiter.Allowed(from, now)) { _log("p2p: сопряжение — лимит попыток"); return; }
            var proof = P2pBytes.Unb64u((string)msg["proof"]!);
            // The proof is checked against the QR secret first, then against the link secret.
            // Whichever matched is consumed. A QR pairing is stored as verified, a link pairing as
            // not.
            var mayQr = _qrSecret is not null && _qrUntil >= now && P2pBytes.Eq(P2pIds.QrProof(_qrSecret, _me.Keys, keys.Keys), proof);
            var mayLink = !mayQr && _linkSecret is not null && _linkUntil >= now && P2pBytes.Eq(P2pIds.QrProof(_linkSecret, _me.Keys, keys.Keys), proof);
            // A wrong proof charges the limiter for the sender.
            if (!mayQr && !mayLink) { _pairLimiter.Fail(from, now); _log("p2p: сопряжение — доказательство QR не сошлось"); return; }
            if (mayQr) _qrSecret = null; else _linkSecret = null;   // QR/ссылка — одноразовые
            _pairWindowUntil = WindowAfterSecrets(now);
            AddPeer(new PairedPeer(keys, (string)msg["name"]!, P2pBytes.Unb64u((string)msg["beacon"]!), mayQr, now));
            SendMsg(from, PJson.Obj(("t", "pair.ok"), ("name", _cfg.Name), ("beacon", P2pBytes.B64u(_beaconKey))), EnvClass.Pair);
        }
        else if (t == "pair.ok")
        {
            // A pair.ok is adopted only for ids with a pending PairWithLink; unsolicited ones are
            // dropped.
            if (!_awaitingPair.Remove(from, out var w)) return;
            // Defaults to verified when no pending flag was recorded.
            bool v = _pendingVerified.Remove(from, out var pv) ? pv : true;
            var p = new PairedPeer(keys, (string)msg["name"]!, P2pBytes.Unb64u((string)msg["beacon"]!), v, now);
            AddPeer(p);
            w(p);
        }
        else if (t is "pair.hello" or "pair.abort" or "pair.hello2" or "pair.reveal" or "pair.confirm")
            OnSasMsg(from, keys, msg, now);
        else _log($"p2p: {msg["t"]} — неизвестное сообщение сопряжения");
    }

    private void SasEmit(SasSession x, string st, string? reason = null)
    {
        try { _listener.OnSas(new SasState(x.Sid, x.PeerHex, x.Name, x.Code, st, reason)); } catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>
    /// Transient keys are dropped only if the peer is not paired, not in any call and not awaiting
    /// link pairing.
    /// </summary>
    private void SasEnd(SasSession x, string reason, bool notify)
    {
        _sas.Remove(x.Sid);
        if (reason == "mismatch" && x.AddrKey is { } akey) _pairLimiter.Fail(akey, _exec.NowSec());
        if (notify) SasEmit(x, "aborted", reason);
        if (!_peers.ContainsKey(x.PeerHex) && _machine.Calls.Values.All(c => c.Peer != x.PeerHex) && !_awaitingPair.ContainsKey(x.PeerHex))
            _transients.Remove(x.PeerHex);
    }

    /// <summary>
    /// Code-pairing peers are stored as verified.
    /// </summary>
    private void SasFinish(SasSession x)
    {
        if (x.Keys is not { } keys) return;
        _sas.Remove(x.Sid);
        AddPeer(new PairedPeer(keys, x.Name, x.RemoteBeacon!, true, _exec.NowSec()));
        SasEmit(x, "done");
    }

    /// <summary>
    /// Order: hello with commit, then hello2 with the responder nonce, then reveal, then confirm
    /// from each side once its user agrees. Each case ignores messages from a different peer,
    /// duplicates, and messages arriving before their predecessor.
    /// </summary>
    private void OnSasMsg(string from, PeerKeys keys, Dictionary<string, object?> msg, long now)
    {
        string sid = (string)msg["sid"]!;
        _sas.TryGetValue(sid, out var x);
        switch ((string)msg["t"]!)
        {
            case "pair.hello":
                // A known session id or a closed pairing window drops the hello silently.
                if (x is not null || _pairWindowUntil <= now) return;
                if (!_pairLimiter.Allowed(from, now)) { SendMsg(from, PJson.Obj(("t", "pair.abort"), ("sid", sid), ("reason", "limit")), EnvClass.Pair, true); return; }
                if (_sas.Values.Count(s => !s.Initiator) >= SasMaxIncoming) return;   // сверх лимита молчит
                x = new SasSession(sid, from, false, (string)msg["name"]!, P2pBytes.Random(32), now + SasTtlSec)
                { Keys = keys, Commit = P2pBytes.Unb64u((string)msg["commit"]!) };
                _sas[sid] = x;
                SendMsg(from, PJson.Obj(("t", "pair.hello2"), ("sid", sid), ("name", _cfg.Name),
                    ("nonce", P2pBytes.B64u(x.NonceMine))), EnvClass.Pair, true);
                SasEmit(x, "incoming");
                break;
            case "pair.hello2":
                if (x is null || !x.Initiator || x.PeerHex != from || x.NonceOther is not null) return;
                x.NonceOther = P2pBytes.Unb64u((string)msg["nonce"]!);
                x.Name = (string)msg["name"]!;
                SendMsg(from, PJson.Obj(("t", "pair.reveal"), ("sid", sid), ("nonce", P2pBytes.B64u(x.NonceMine))), EnvClass.Pair, true);
                // The initiator computes the code as soon as it has both nonces, before the
                // responder has verified the reveal.
                x.Code = P2pIds.SasCode(_me.Keys, keys.Keys, x.NonceMine, x.NonceOther);
                SasEmit(x, "compare");
                break;
            case "pair.reveal":
                if (x is null || x.Initiator || x.PeerHex != from || x.Code is not null) return;
                var nonce = P2pBytes.Unb64u((string)msg["nonce"]!);
                // The commitment stops the initiator from choosing its nonce after seeing the
                // responder's; a failed check aborts and charges the limiter.
                if (!PairProto.SasVerify(x.Commit!, nonce, keys.Keys))
                {
                    SendMsg(from, PJson.Obj(("t", "pair.abort"), ("sid", sid), ("reason", "mismatch")), EnvClass.Pair, true);
                    _pairLimiter.Fail(from, now);
                    _log("p2p: сопряжение кодом — раскрытие не сошлось с обязательством");
                    SasEnd(x, "mismatch", true);
                    return;
                }
                x.NonceOther = nonce;
                // Key and nonce arguments are swapped relative to the initiator, so both sides
                // pass (initiator keys, responder keys, initiator nonce, responder nonce).
                x.Code = P2pIds.SasCode(keys.Keys, _me.Keys, nonce, x.NonceMine);
                SasEmit(x, "compare");
                break;
            case "pair.confirm":
                // Accepted only once a code exists; finishing still waits for the local confirm.
                if (x is null || x.PeerHex != from || x.Code is null) return;
                x.RemoteBeacon = P2pBytes.Unb64u((string)msg["beacon"]!);
                if (x.LocalOk) SasFinish(x);
                break;
            case "pair.abort":
                if (x is null || x.PeerHex != from) return;
                string why = (string)msg["reason"]!;
                // Only a mismatch reported by the peer charges our limiter for it.
                if (why == "mismatch") _pairLimiter.Fail(from, now);
                SasEnd(x, why, true);
                break;
        }
    }

    /// <summary>
    /// Handles control messages from paired peers only; unknown types are ignored.
    /// </summary>
    private void OnCtl(string from, string json, long now)
    {
        var msg = PairProto.Parse(json, EnvClass.Ctl).Item1;
        if (msg is null || !_peers.TryGetValue(from, out var row)) return;
        var p = row.Peer;
        switch ((string)msg["t"]!)
        {
            case "ctl.profile": _store.Put(p with { Name = (string)msg["name"]! }); ReloadPeers(); break;
            case "ctl.unpair": RemovePeer(from); break;
            case "ctl.watch":
                // A missing ttl gives an entry that already counts as expired, but one presence
                // reply is still sent.
                _watchers[from] = now + (SchemaKit.Int(msg["ttl"]) ?? 0);
                SendPresenceTo(from);
                break;
            case "ctl.probe":
                // Replies with at most four local addresses as host:port text.
                SendMsg(from, PJson.Obj(("t", "ctl.addrs"), ("a", _cfg.LanAddrs().Take(4).ToList())), EnvClass.Ctl);
                break;
            // Stores any parsed endpoints and completes a waiting CheckDirect, even with an empty
            // list.
            case "ctl.addrs" when msg["a"] is List<object?> al:
                var addrs = al.OfType<string>().Select(ParseAddr).OfType<IPEndPoint>().ToList();
                if (addrs.Count > 0) _lanAddrs[from] = addrs;
                if (_probeWait.Remove(from, out var w)) w(addrs);
                break;
            case "ctl.beacon":
                // The peer rotated its beacon key; it is stored so Recognize can match the peer's
                // new TXT records.
                _store.Put(p with { BeaconKey = P2pBytes.Unb64u((string)msg["beacon"]!) });
                ReloadPeers();
                break;
        }
    }

    /// <summary>Adopt remembered peer (`p2p_node.dart` _addPeer).</summary>
    private void AddPeer(PairedPeer p)
    {
        // Stores first, then rebuilds _peers from the store; the transient entry goes because the
        // keys now live in the peer pool.
        _store.Put(p);
        _transients.Remove(p.Hex);
        ReloadPeers();
        _postman?.SyncAllow();
        try { _listener.OnPaired(p); } catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>Remove remembered peer, close LAN conn, notify listener (`p2p_node.dart` _removePeer).</summary>
    private void RemovePeer(string hex)
    {
        // The removed peer's LAN link, endpoints, presence view and watcher entry are all dropped.
        _store.Remove(hex);
        ReloadPeers();
        if (_lanConns.Remove(hex, out var c)) c.Close();
        _lanAddrs.Remove(hex);
        _views.Remove(hex);
        _watchers.Remove(hex);
        try { _listener.OnUnpaired(hex); } catch (Exception e) when (e is not OutOfMemoryException) { }
    }

    /// <summary>Reload peer pool from store (`p2p_node.dart` _reloadPeers).</summary>
    private void ReloadPeers()
    {
        // Pair keys are derived for every stored peer on each reload, from our DH key, the peer's
        // DH public key and both ids.
        _peers.Clear();
        foreach (var p in _store.List())
            _peers[p.Hex] = (p, new PairedKeys(p.Keys, P2pIds.PairKey(_me.DhKey, p.Keys.DhPub, _me.PeerId, p.PeerId)));
    }

    private void Run(List<CallOut> outs, Dictionary<string, object?>? msg)
    {
        void Send(CallOut.Send o)
        {
            // offer and answer outputs are not sent from here; signalling from PeerCall goes out
            // through CallHost.SendSig.
            if ((string)o.Msg["t"]! is "offer" or "answer") return;
            SendMsg(o.To, o.Msg, Pp1.ClassOf((string)o.Msg["t"]!));
            // The ring send time is recorded so Tick can resend it.
            if ((string)o.Msg["t"]! == "ring") _ringResend[(string)o.Msg["callId"]!] = _exec.NowSec();
        }
        foreach (var o in outs)
            switch (o)
            {
                case CallOut.Send s: Send(s); break;
                case CallOut.Media mo: Media(mo, msg); break;
                case CallOut.Ui ui: OnUi(ui); break;
            }
    }

    private string? PeerOfCall(string callId)
        => _machine.Calls.TryGetValue(callId, out var c) ? c.Peer : null;

    /// <summary>
    /// Media objects are created lazily on offer (caller) or answer (callee) for calls the machine
    /// still tracks. remote and cand outputs for calls without one are ignored. msg is the incoming
    /// message that produced the outputs.
    /// </summary>
    private void Media(CallOut.Media o, Dictionary<string, object?>? msg)
    {
        string? peer = PeerOfCall(o.CallId);
        switch (o.Op)
        {
            case "offer":
                if (!_calls.TryGetValue(o.CallId, out var oc))
                {
                    if (peer is null) return;
                    _calls[o.CallId] = oc = NewPeerCall(o.CallId, peer, caller: true);
                }
                oc.IceServers = IceFor(o.CallId, caller: true);
                // The answerer's half of the fetched TURN pair is handed to the caller's media
                // object.
                oc.PeerTurn = _callTurn.TryGetValue(o.CallId, out var pt) ? pt.Answerer : null;
                oc.RelayOnly = _cfg.AlwaysRelay && _cfg.Internet;
                oc.Offer(o.Gen);
                break;
            case "answer":
                {
                    if (msg?.GetValueOrDefault("sdp") is not string ansSdp) return;
                    if (!_calls.TryGetValue(o.CallId, out var ac))
                    {
                        if (peer is null) return;
                        _calls[o.CallId] = ac = NewPeerCall(o.CallId, peer, caller: false);
                    }
                    ac.IceServers = IceFor(o.CallId, caller: false);
                    ac.RelayOnly = _cfg.AlwaysRelay && _cfg.Internet;   // то же от второй стороны
                    // Forced relay uses our own caller-half credentials. Otherwise any TURN
                    // offered in the incoming message is used, filtered by OfferTurnHost, when
                    // Internet is on.
                    var answerTurn = _cfg.Internet ? TurnCreds.OfOffer(msg.GetValueOrDefault("turn"), _cfg.OfferTurnHost) : null;
                    var turn = _cfg.AlwaysRelay && _callTurn.TryGetValue(o.CallId, out var ct) ? ct.Caller : null;
                    ac.Answer(o.Gen, ansSdp, turn ?? answerTurn);
                    break;
                }
            case "remote":
                if (msg?.GetValueOrDefault("sdp") is not string remSdp) return;
                if (_calls.TryGetValue(o.CallId, out var rc)) rc.Remote(o.Gen, remSdp);
                break;
            case "cand":
                if (msg?.GetValueOrDefault("c") is not List<object?> cand) return;
                if (_calls.TryGetValue(o.CallId, out var cc)) cc.Cand(o.Gen, cand.OfType<string>());
                break;
            case "stop":
                if (_calls.Remove(o.CallId, out var stopped)) stopped.Stop();
                break;
        }
    }

    /// <summary>
    /// Example: internet on, postman present, two STUN URLs and fetched TURN. The caller gets one
    /// STUN entry plus its TURN entry; the callee gets only the STUN entry.
    /// </summary>
    private List<IceServer> IceFor(string callId, bool caller)
    {
        if (!_cfg.Internet || _postman is null) return [];   // LAN-only: единственный путь — локальная линия
        var servers = new List<IceServer>();
        if (_stun.Count > 0) servers.Add(new IceServer(_stun.ToArray()));
        if (caller && _callTurn.TryGetValue(callId, out var pair)) servers.Add(pair.Caller.ToIce(DateTimeOffset.UtcNow));
        return servers;
    }

    private PeerCall NewPeerCall(string callId, string peer, bool caller)
        => new(callId, caller, _media, _exec, new CallHost(this, callId, peer), _log);

    /// <summary>
    /// Bridges a PeerCall back to the node. Signalling is sent only while the machine still tracks
    /// the call, and media events return to the machine as MediaEv steps.
    /// </summary>
    private sealed class CallHost(PeerNode n, string callId, string peer) : PeerCall.IHost
    {
        public void SendSig(Dictionary<string, object?> msg)
        { if (n._machine.Calls.ContainsKey(callId)) n.SendMsg(peer, msg, EnvClass.Sig); }
        public void MediaEvent(string ev, int gen)
            => n.Run(n._machine.Step(new CallEvent.MediaEv(n._exec.NowSec(), ev, callId, gen)), null);
        public void OnPath(string path)
        { try { n._listener.OnPath(callId, path); } catch (Exception e) when (e is not OutOfMemoryException) { } }
    }

    private void OnUi(CallOut.Ui o)
    {
        // The peer is looked up in live calls, then in tombs, else it is empty.
        string peer = PeerOfCall(o.CallId)
            ?? (_machine.Tombs.TryGetValue(o.CallId, out var tomb) ? tomb.Peer : "");
        // A recorded known flag wins over the current paired state.
        bool known = _callKnown.TryGetValue(o.CallId, out bool k) ? k : _peers.ContainsKey(peer);
        try { _listener.OnCall(o, peer, known); } catch (Exception e) when (e is not OutOfMemoryException) { }
        // On end, per-call state is cleared. The stranger's transient keys are dropped if no other
        // call uses them, and tombs are saved at once.
        if (o.St == "ended")
        {
            if (_calls.Remove(o.CallId, out var c)) c.Stop();
            _callKnown.Remove(o.CallId);
            _callTurn.Remove(o.CallId);
            _ringResend.Remove(o.CallId);
            if (!_peers.ContainsKey(peer) && _machine.Calls.Values.All(x => x.Peer != peer))
                _transients.Remove(peer);
            _store.SaveState("tombs", _machine.ExportTombs());
        }
        // Presence is recomputed after every UI output, since call states drive it.
        UpdatePresence();
    }

    private void Tick()
    {
        if (!_running) return;
        long now = _exec.NowSec();
        Run(_machine.Step(new CallEvent.Tick(now)), null);

        // без подтверждения ring шлётся снова
        foreach (var (id, last) in _ringResend.ToList())
        {
            // Entries for calls no longer in calling are dropped; others are resent every
            // RingResendSec. Example: a ring sent at 100 is skipped at ticks 101 to 103, resent at
            // 104, and 104 is stored.
            if (!_machine.Calls.TryGetValue(id, out var c) || c.St != "calling") { _ringResend.Remove(id); continue; }
            if (now - last < RingResendSec) continue;
            _ringResend[id] = now;
            SendMsg(c.Peer, PJson.Obj(("t", "ring"), ("callId", id), ("v", 1L)), EnvClass.Ring);
        }

        // Presence is rebroadcast every 60 s even without changes.
        if (_cfg.ShowStatus && now - _lastPresenceSent >= 60) { _lastPresenceSent = now; BroadcastPresence(); }
        // The watch is renewed every 100 s, inside its 120-second ttl, so it does not lapse while
        // watching.
        if (_watching && now - _lastWatchSent >= 100) SendWatch();
        foreach (var h in _watchers.Where(e => e.Value < now).Select(e => e.Key).ToList()) _watchers.Remove(h);
        // Code sessions past their lifetime are aborted with timeout and reported.
        foreach (var x in _sas.Values.Where(s => s.Until < now).ToList()) SasEnd(x, "timeout", true);
        // лампы — раз в 15 с
        if (now % 15 == 0) foreach (var h in _peers.Keys) EmitLamp(h);
        // The replay cache is written only when Receive changed it since the last save.
        if (_replayDirty) { _replayDirty = false; _store.SaveState("replay", _replay.Export()); }
        // Each tick schedules the next one; the stored handle is what Stop invokes.
        _tickTimer = _exec.Schedule(1000, Tick);
    }

    private void SaveState()
    {
        _store.SaveState("replay", _replay.Export());
        _store.SaveState("tombs", _machine.ExportTombs());
    }

    // ===================================================================
    // Хосты и транспорт
    // ===================================================================

    private sealed class LanHostImpl(PeerNode n) : LanLink.IHost
    {
        /// <summary>
        /// Called from the LAN side. It runs Receive on the executor and completes the task with
        /// the result, or with null on an exception. Continuations run asynchronously so LAN code
        /// does not resume on the executor.
        /// </summary>
        public Task<string?> OnEnvelope(byte[] env, LanLink.Conn conn)
        {
            var tcs = new TaskCompletionSource<string?>(TaskCreationOptions.RunContinuationsAsynchronously);
            n._exec.Post(() => { try { tcs.TrySetResult(n.Receive(env, conn)); } catch (Exception e) when (e is not OutOfMemoryException) { tcs.TrySetResult(null); } });
            return tcs.Task;
        }
        /// <summary>
        /// Read from the LAN side without posting, and compared against wall-clock UTC seconds
        /// rather than _exec.NowSec.
        /// </summary>
        public bool PairWindowOpen() => Volatile.Read(ref n._pairWindowUntil) > DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        public byte[] KeysBody() => LanProto.KeysBody(n._me, n._cfg.Name);

        public void OnChannel(LanLink.Conn conn, bool up)
        {
            n._exec.Post(() =>
            {
                // Connections that have not identified a peer are ignored.
                if (conn.Peer is not { } h) return;
                // A new channel fills only an empty or closed slot.
                if (up) { if (!n._lanConns.TryGetValue(h, out var exist) || exist.Closed) n._lanConns[h] = conn; }
                else if (n._lanConns.TryGetValue(h, out var cur) && cur == conn)
                {
                    // параллельное живое соединение к тому же собеседнику сразу заменяет закрытое
                    n._lanConns.Remove(h);
                    var sibling = n._lan?.LiveChannels().FirstOrDefault(x => x.Peer == h && !x.Closed);
                    if (sibling is not null) n._lanConns[h] = sibling;
                }
                n.EmitLamp(h);
            });
        }
    }

    private sealed class PostmanHostImpl(PeerNode n) : PostmanClient.IHost
    {
        public void OnDeliver(byte[] env) => n.Receive(env, null);
        public void OnState(string state, string? code)
        { try { n._listener.OnPostman(state, code); } catch (Exception e) when (e is not OutOfMemoryException) { } }
        /// <summary>
        /// Paired ids plus ids pending link pairing, converted to text form and de-duplicated.
        /// </summary>
        public IReadOnlyList<string> AllowList()
            => n._peers.Values.Select(p => p.Peer.PeerId).Concat(n._awaitingPair.Keys.Select(P2pBytes.Unhex))
                .Select(P2pIds.PeerIdText).Distinct().ToList();
        public PushToken? PushToken() => n._cfg.Push;
        public bool AcceptStrangers() => n._cfg.StrangersShow;
        public void OnStun(IReadOnlyList<string> urls) => n._stun = urls;
    }

    /// <summary>
    /// Paired keys take precedence over transient ones.
    /// </summary>
    private PeerKeys? KeysOf(string hex)
        => _peers.TryGetValue(hex, out var row) ? row.Peer.Keys : _transients.GetValueOrDefault(hex);

    private static byte[]? TryUnhex(string? s)
    {
        // Undecodable stored text gives null, so Start generates a new beacon key.
        try { return P2pBytes.Unhex(s); } catch (ArgumentException) { return null; }
    }

    private void SendMsg(string peerHex, Dictionary<string, object?> msg, EnvClass cls, bool lanOnly = false)
    {
        // Messages to ids with no known keys are dropped silently.
        if (KeysOf(peerHex) is not { } keys) return;
        // Pair envelopes are sealed without a pair key; other classes use the pair key only when
        // the peer is paired.
        byte[]? pk = cls == EnvClass.Pair ? null
            : _peers.TryGetValue(peerHex, out var row) ? row.Keys.PairKey : null;
        byte[] env;
        try
        {
            env = Envelope.Seal(_me, keys, pk, cls, P2pBytes.Random(16), _exec.NowSec(), cls.TtlMax,
                PJson.Encode(msg));
        }
        catch (ArgumentException)
        {
            _log($"p2p: конверт не собран ({cls.Wire})");
            return;
        }

        // путь: сначала LAN, интернет — запасной; ring/cancel/pair идут обоими путями
        bool isCritical = cls == EnvClass.Ring || cls == EnvClass.Cancel || cls == EnvClass.Pair;
        // LAN send comes first. If it fails, a dial starts for critical classes, when the postman
        // is offline, or when lanOnly is set. A started or queued dial counts as sent.
        bool lanSent = _lanConns.TryGetValue(peerHex, out var c) && !c.Closed && c.SendEnvelope(env);
        if (!lanSent && (isCritical || _postman?.State != "online" || lanOnly))
            lanSent = LanDial(peerHex, env);

        if (lanOnly) { if (!lanSent) _log($"p2p: {msg.GetValueOrDefault("t")} — нет канала LAN"); return; }

        var pm = _postman;
        // Postman copy: always for ring, cancel and pair, otherwise only when LAN did not take it,
        // and never for presence here. Example: a ctl message over a live LAN channel goes only by
        // LAN, while a ring goes both ways.
        if (_cfg.Internet && pm is not null && cls != EnvClass.Presence && (isCritical || !lanSent))
        {
            var t = msg.GetValueOrDefault("t") as string;
            pm.Put(env, (r, err) =>
            {
                // The reach string from a ctl.watch put feeds the postman-path lamp.
                if (cls == EnvClass.Ctl && t == "ctl.watch" && r is not null) { _reach[peerHex] = r; EmitLamp(peerHex); }
                if (err is not null) _log($"p2p: почтальон не принял {cls.Wire} ({err})");
            });
        }
        else if (cls == EnvClass.Presence && !lanSent && pm?.State == "online" && _watchers.GetValueOrDefault(peerHex) > _exec.NowSec())
            pm.Put(env, null);   // presence через почтальона — только наблюдающим
    }

    /// <summary>
    /// Returns false only when there is no listener or no known endpoint. While a dial is in
    /// flight, further envelopes join its queue.
    /// </summary>
    private bool LanDial(string peerHex, byte[] env)
    {
        if (_lan is not { } lan || !_lanAddrs.TryGetValue(peerHex, out var addrs)) return false;
        // очередь до connect: письма, пришедшие во время набора, уйдут после соединения
        if (_lanDialing.TryGetValue(peerHex, out var waiting))
        {
            waiting.Add(env);
            return true;
        }
        _lanDialing[peerHex] = [env];
        var target = addrs.ToList();
        _exec.Io(() =>
        {
            LanLink.Conn? conn = null;
            // Endpoints are tried in order with a 3 s timeout each; the first success wins.
            foreach (var a in target)
                try { conn = lan.Connect(a, peerHex, 3000); break; }
                catch (Exception ex) when (ex is System.Net.Sockets.SocketException or OperationCanceledException or IOException) { }
            _exec.Post(() =>
            {
                _lanDialing.Remove(peerHex, out var ready);
                // If every endpoint fails, the queued envelopes are discarded.
                if (conn is null) { _log($"p2p: канал LAN не открылся"); return; }
                // A live connection already in the slot is kept, but queued envelopes still go out
                // on the new one; sending stops at the first failure.
                if (!_lanConns.TryGetValue(peerHex, out var slot) || slot.Closed) _lanConns[peerHex] = conn;
                foreach (var e in ready ?? []) if (!conn.SendEnvelope(e)) break;
            });
        });
        return true;
    }

    private void EnsureChannel(string peerHex)
    {
        if (_lanConns.TryGetValue(peerHex, out var c) && !c.Closed) return;
        // A presence envelope is used to open the channel; unpaired ids get none.
        if (SealPresence(peerHex) is { } env) LanDial(peerHex, env);
    }

    private byte[]? SealPresence(string peerHex)
    {
        if (!_peers.TryGetValue(peerHex, out var row)) return null;
        var msg = PJson.Encode(PJson.Obj(("t", "presence"), ("st", _cfg.ShowStatus ? CurrentPresence() : "idle"),
            ("seq", _presenceSeq), ("since", _presenceSince)));
        // Sealed with a ttl of 10 seconds.
        try { return Envelope.Seal(_me, row.Peer.Keys, row.Keys.PairKey, EnvClass.Presence, P2pBytes.Random(16), _exec.NowSec(), 10, msg); }
        catch (ArgumentException) { return null; }
    }

    private IEnumerable<PairedKeys> ActiveTransients()
    {
        foreach (var (h, pk) in _transients)
            if (TransientActive(h))
            {
                // Reuses the cached pair key while the same PeerKeys object is stored; a replaced
                // object forces a new derivation. Being an iterator, this updates _transientPk
                // while Receive enumerates it.
                if (_transientPk.TryGetValue(h, out var hit) && ReferenceEquals(hit.Keys, pk)) yield return hit.Pair;
                else
                {
                    var pair = new PairedKeys(pk, P2pIds.PairKey(_me.DhKey, pk.DhPub, _me.PeerId, pk.PeerId));
                    _transientPk[h] = (pk, pair);
                    yield return pair;
                }
            }
    }
}
