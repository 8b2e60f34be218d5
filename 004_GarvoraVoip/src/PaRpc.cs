/*
 * Runs a request/response and event protocol over a send delegate that carries one body and
 * reports back a SIP final status code. Every public entry point posts its work to an IPaLoop, so
 * all private state changes run on that loop and each posted step first checks _closed. A hello
 * after registration decides the capabilities state (Pa, Legacy, Probing or Unknown). User
 * requests then go through Submit into _pending, where a per-request deadline timer, the SIP code
 * and the matching "res" frame settle them. Mutating requests are parked across outages and
 * checked later with op.get. A watch subscription renewed on a lease feeds events through a
 * PaReducer to topic listeners, with state.get snapshots whenever the reducer asks for them.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;
namespace Garvora.Voip;
public sealed partial class PaRpc
{
/// <summary>
/// Sends one frame body; the callback gets the SIP final code, which Transmit posts back onto the
/// loop before it is acted on.
/// </summary>
private readonly Action<string, Action<int>> _link;
private readonly IPaLoop _loop;
private readonly Action<string> _log;
private readonly string _client;
/// <summary>
/// Offset in milliseconds added to the loop's wall clock by ServerNowMs and ServerWallMs; it is
/// read with Volatile.Read.
/// </summary>
private long _serverSkewMs;
/// <summary>
/// Sequence for read ids; NextReadId pre-increments it, so the first id uses 1.
/// </summary>
private int _idSeq;
/// <summary>
/// Set by Close; every posted handler and timer callback that checks it becomes a no-op afterwards.
/// </summary>
private bool _closed;
/// <summary>
/// Pending hello retry timer armed by EnterTransient; CancelHelloRetry disposes it and clears the
/// field.
/// </summary>
private IDisposable? _helloRetry;
/// <summary>
/// Per-topic cursor state. SyncWatch creates it lazily, a registrar change rebuilds it with the
/// same watched topics, and Close clears it.
/// </summary>
private PaReducer? _reducer;
/// <summary>
/// True only after a successful watch.set response; while it is false, OnEv drops events and
/// ScheduleTick arms nothing.
/// </summary>
private bool _watchActive;
private IDisposable? _renewTimer;
private IDisposable? _tickTimer;
    /// <summary>
    /// User entries carry a caller callback; Hello, OpGet, StateGet and Watch entries are internal
    /// and are removed without any callback.
    /// </summary>
    private enum PKind
    {
        User,
        Hello,
        OpGet,
        StateGet,
        Watch
    }

    /// <summary>
    /// One in-flight request. The same instance is kept across retransmits, and handlers compare it
    /// by reference with the _pending entry for its id, so late timer or SIP callbacks for an entry
    /// that was removed or replaced are ignored.
    /// </summary>
    private sealed class Pending
    {
        /// <summary>
        /// Reset on each Transmit, whereas CreatedAtMs keeps the first submit time, which the 120 s
        /// give-up for mutations counts from.
        /// </summary>
        public long SentAtMs;
        public IDisposable? Timer;
        /// <summary>
        /// Marks that the single allowed retransmit for a read or hello has been used.
        /// </summary>
        public bool Resent;
        /// <summary>
        /// Set for hellos sent by RefreshHello; a failed refresh does not turn the capabilities
        /// state into Unknown.
        /// </summary>
        public bool Refresh;
        /// <summary>
        /// A parked request waits out an outage: OnDeadline ignores it and only its park timer or a
        /// later Transmit moves it on.
        /// </summary>
        public bool Parked;
        /// <summary>
        /// Set only on op.get entries; it points at the mutating request whose fate the op.get is
        /// asking about.
        /// </summary>
        public PaRpc.Pending? Target;

        public Pending(string id, string op, string body, bool mutating, Action<PaOutcome>? cb, PaRpc.PKind kind, long createdAtMs, string? topic = null)
        {
            Id = id;
            Op = op;
            Body = body;
            Mutating = mutating;
            Cb = cb;
            Kind = kind;
            Topic = topic;
            CreatedAtMs = createdAtMs;
        }

        public string Id { get; }
        public string Op { get; }
        public string Body { get; }
        public bool Mutating { get; }
        public Action<PaOutcome>? Cb { get; }
        public PaRpc.PKind Kind { get; }
        public string? Topic { get; }
        public long CreatedAtMs { get; }
    }

    /// <summary>
    /// Submit refuses with queue_full once this many User entries are pending; internal entries do
    /// not count. Submit compares against the literal 16.
    /// </summary>
    public const int PendingMax = 16;
    /// <summary>
    /// Age of a Legacy verdict (15 minutes) below which OnRegistered trusts it and skips the hello.
    /// </summary>
    public const long LegacyRecheckMs = 900000L;
    /// <summary>
    /// A mutating request still unresolved this long after CreatedAtMs ends as
    /// Unknown("no_response") at its next deadline.
    /// </summary>
    public const long MutationGiveUpMs = 120000L;
    /// <summary>
    /// Lifetime of a parked mutation; Park's timer then ends it as Unknown("no_connection").
    /// </summary>
    public const long OfflineGiveUpMs = 600000L;
    /// <summary>
    /// SIP codes that OnSipFinal feeds to discovery for non-hello requests; the static constructor
    /// fills it.
    /// </summary>
    private static readonly HashSet<int> SipDiscovery;
    /// <summary>
    /// Legacy reasons for which RecheckPolicy may send a fresh hello.
    /// </summary>
    public static readonly IReadOnlySet<string> PolicyGated;
    public const long PolicyRecheckGapMs = 5000L;
    /// <summary>
    /// Holds every kind of in-flight request, keyed by its wire id with ordinal comparison and kept
    /// in insertion order.
    /// </summary>
    private readonly System.Collections.Generic.OrderedDictionary<string, PaRpc.Pending> _pending = new(StringComparer.Ordinal);
    /// <summary>
    /// Volatile because Capabilities may be read off the loop; it is only ever replaced as a whole
    /// through SetCaps.
    /// </summary>
    private volatile PaCapabilities _caps = new PaCapabilities();
    /// <summary>
    /// Random per instance, so read ids from separate instances do not share a prefix even though
    /// their counters restart at 1.
    /// </summary>
    private readonly string _idPrefix = NewIdPrefix();
    /// <summary>
    /// Discovery state machine input/output state; Discover advances it and MarkLegacy resets it.
    /// </summary>
    private PaDiscovery.State _disc = new PaDiscovery.State(PaSeen: false, TransientSinceMs: default(long?));
    /// <summary>
    /// Watcher key mapped to a private copy of its topic set and its listener; one listener may
    /// appear under several keys.
    /// </summary>
    private readonly System.Collections.Generic.OrderedDictionary<string, (IReadOnlySet<string> Topics, IPaTopicListener Listener)> _watchers = new(StringComparer.Ordinal);
    /// <summary>
    /// Topic set last sent in watch.set; SyncWatch compares it with the wanted set to skip
    /// redundant sends.
    /// </summary>
    private HashSet<string> _watchSentTopics = new HashSet<string>();
    /// <summary>
    /// Counts unparseable inbound frames, responses with unknown ids and events arriving with no
    /// active watch; updated with Interlocked.
    /// </summary>
    private int _dropped;
    /// <summary>
    /// Starts far below any clock reading, so the first RecheckPolicy always passes the 5000 ms gap
    /// check.
    /// </summary>
    private long _policyHelloAtMs = -4611686018427387904L;

    public PaCapabilities Capabilities => _caps;

    public event Action<PaCapabilities>? CapabilitiesChanged;

    public int DroppedFrames => Volatile.Read(ref _dropped);

    /// <summary>
    /// Raises CapabilitiesChanged only when the new value differs by Equals; a throwing handler is
    /// logged by exception type and never propagates into the protocol logic.
    /// </summary>
    private void SetCaps(PaCapabilities c)
    {
        if (object.Equals(c, _caps))
        {
            return;
        }
        _caps = c;
        try
        {
            var capabilitiesChanged = this.CapabilitiesChanged;
            if (capabilitiesChanged != null)
            {
                capabilitiesChanged(c);
            }
            return;
        }
        catch (Exception e)
        {
            _log("garvora.phone: слушатель возможностей: " + e.GetType().Name);
            return;
        }
    }

    /// <summary>
    /// Draws four characters with RandomNumberGenerator from a 32-character alphabet that leaves
    /// out l, o, 0 and 1, giving 32^4 = 1,048,576 possible prefixes.
    /// </summary>
    private static string NewIdPrefix()
    {
        const string alphabet = "abcdefghijkmnpqrstuvwxyz23456789";
        StringBuilder sb = new StringBuilder(4);
        for (int i = 0; i < 4; i++)
        {
            sb.Append(alphabet[RandomNumberGenerator.GetInt32(alphabet.Length)]);
        }
        return sb.ToString();
    }

    /// <summary>
    /// Defaults: a fresh PaLoop when none is given, a log delegate that discards messages, and the
    /// client name "windows" sent in hello.
    /// </summary>
    public PaRpc(Action<string, Action<int>> link, IPaLoop? loop = null, Action<string>? log = null, string client = "windows")
    {
        _link = link;
        _loop = (loop ?? new PaLoop());
        _log = (log ?? delegate
        {
        });
        _client = client;
    }

    /// <summary>
    /// Called after registration. The registrar is lower-cased, so a change only in letter case
    /// counts as the same registrar. A real change resets discovery, fails all pending work with
    /// registrar_changed for mutations, drops cursors and starts capabilities from scratch;
    /// otherwise only the session is cleared. A Legacy verdict checked less than 900000 ms ago is
    /// reused: CheckedAtMs 0 and now 600000 gives 600000 &lt; 900000, so watchers hear "legacy" and
    /// no hello is sent.
    /// </summary>
    public void OnRegistered(string registrar)
    {
        _loop.Post(delegate
        {
            if (!_closed)
            {
                var str = registrar.ToLowerInvariant();
                var old = _caps;
                CancelHelloRetry();
                if (old.Registrar is not null && old.Registrar != str)
                {
                    _log("garvora.phone: регистратор сменился — прежние возможности и курсоры забыты");
                    Discover(new PaDiscovery.Input.RegistrarChanged());
                    FailAll(true);
                    var reducer = _reducer;
                    if (reducer is not null)
                    {
                        _reducer = new PaReducer(reducer.Watched, _loop.NowMs(), 30000L);
                    }
                    SetCaps(new PaCapabilities
                    {
                        Registrar = str,
                        Connected = true
                    });
                }
                else
                {
                    SetCaps(old with { Registrar = str, Connected = true, Session = null });
                }
                var c = _caps;
                var num = _loop.NowMs() - c.CheckedAtMs;
                bool fresh;
                if (num >= 900000L)
                {
                    fresh = false;
                }
                else
                {
                    fresh = true;
                }
                if (c.State == PaCapabilities.Kind.Legacy && fresh)
                {
                    NotifyWatch("legacy");
                }
                else
                {
                    SendHello(false);
                }
            }
        });
    }

    /// <summary>
    /// Runs only on a transition from connected. Probing becomes Unknown because the hello in
    /// flight is discarded, while Pa and Legacy are kept. Mutating user requests are parked for up
    /// to 10 minutes, reads end as NotSent("connection_changed"), and internal entries are removed
    /// after their timers are disposed.
    /// </summary>
    public void OnConnectionLost()
    {
        _loop.Post(delegate
        {
            if (!_closed && _caps.Connected)
            {
                var c = _caps;
                var kind = c.State == PaCapabilities.Kind.Probing ? PaCapabilities.Kind.Unknown : c.State;
                SetCaps(c with { Connected = false, Session = null, State = kind });
                CancelHelloRetry();
                foreach (var p in _pending.Values.ToList())
                {
                    p.Timer?.Dispose();
                    if (p.Kind == PaRpc.PKind.User && p.Mutating)
                    {
                        Park(p);
                    }
                    else if (p.Kind == PaRpc.PKind.User)
                    {
                        Finish(p, new PaOutcome.NotSent("connection_changed"));
                    }
                    else
                    {
                        _pending.Remove(p.Id);
                    }
                }
                StopWatchTimers();
                if (_watchActive)
                {
                    NotifyWatch("lost");
                }
                _watchActive = false;
                _reducer?.ResetInFlight();
            }
        });
    }

    /// <summary>
    /// Bytes are parsed as a server-to-client SIP frame. A Bad result is counted and logged, a
    /// frame whose "k" is "res" goes to OnRes, and every other valid frame is treated as an event.
    /// </summary>
    public void OnInbound(string body)
    {
        _loop.Post(delegate
        {
            if (!_closed)
            {
                var parsed = PaWire.Parse(Encoding.UTF8.GetBytes(body), PaTransport.Sip, PaDir.S2C);
                if (parsed is PaParsed.Bad b)
                {
                    Interlocked.Increment(ref _dropped);
                    _log($"garvora.phone: кадр отброшен ({b.Code}/{b.Reason})");
                }
                else if (parsed is PaParsed.Ok o)
                {
                    if (PaWire.Str(o.Frame["k"]) == "res")
                    {
                        OnRes(o.Frame);
                    }
                    else
                    {
                        OnEv(o.Frame);
                    }
                }
            }
        });
    }

    /// <summary>
    /// Re-sends hello as a refresh only while in Pa state, connected and with no hello already
    /// pending; a refresh leaves State unchanged.
    /// </summary>
    public void RefreshHello()
    {
        _loop.Post(delegate
        {
            if (!_closed)
            {
                var c = _caps;
                if (c.State == PaCapabilities.Kind.Pa && c.Connected && !_pending.Values.Any((PaRpc.Pending p) => p.Kind == PaRpc.PKind.Hello))
                {
                    SendHello(true);
                }
            }
        });
    }

    /// <summary>
    /// Retries a policy-gated Legacy verdict with a full, non-refresh hello, which moves State to
    /// Probing. Calls less than 5000 ms after the previous one are ignored, so 3000 ms after the
    /// last one nothing is sent.
    /// </summary>
    public void RecheckPolicy()
    {
        _loop.Post(delegate
        {
            if (!_closed)
            {
                var c = _caps;
                if (c.State == PaCapabilities.Kind.Legacy && c.Connected && c.Reason is not null && PaRpc.PolicyGated.Contains(c.Reason)
                    && !_pending.Values.Any((PaRpc.Pending p) => p.Kind == PaRpc.PKind.Hello) && _loop.NowMs() - _policyHelloAtMs >= 5000L)
                {
                    _policyHelloAtMs = _loop.NowMs();
                    _log("garvora.phone: допуск мог смениться — повторный hello");
                    SendHello();
                }
            }
        });
    }

    /// <summary>
    /// Posted like everything else, so work queued earlier still runs first. Pending requests are
    /// failed with "cancelled" before _closed is set, because Finish and the callbacks must still
    /// run.
    /// </summary>
    public void Close()
    {
        _loop.Post(delegate
        {
            if (!_closed)
            {
                FailAll();
                StopWatchTimers();
                CancelHelloRetry();
                _watchers.Clear();
                _reducer = null;
                _closed = true;
            }
        });
    }

    /// <summary>
    /// The arguments are deep-cloned on the caller's thread, so later changes to the caller's
    /// object do not reach the frame; null becomes an empty object. Validation and sending happen
    /// in Submit on the loop.
    /// </summary>
    public void Request(string op, JsonObject? a, Action<PaOutcome> cb, string? baseRev = null, string? adminRev = null, Action<string>? onId = null)
    {
    JsonObject joa = (JsonObject) a?.DeepClone();
        if (joa == null)
        {
        joa = new JsonObject();
        }
        var args = joa;
        this._loop.Post(delegate
        {
            this.Submit(op, args, baseRev, adminRev, cb, onId);
        });
    }

    /// <summary>
    /// Public op.get goes through Submit like any read, so it gets a read id and the usual
    /// capability and queue checks.
    /// </summary>
    public void OpGet(string originalId, Action<PaOutcome> cb)
    {
        this.Request("op.get", new JsonObject
        {
            ["id"] = (JsonNode) originalId
        }, cb);
    }

    /// <summary>
    /// Checks run in order and the first one that matches wins. With a transient discovery state
    /// and State Probing the answer is pbx_restarting rather than legacy; an op with no entry in
    /// OpFeature leaves f null and skips the feature check. Mutations get a UUIDv7 id built from
    /// server time, reads get an "r" id. onId runs after the entry is stored and before the first
    /// send, so the caller knows the id before any callback can fire.
    /// </summary>
    private void Submit(string op, JsonObject a, string? baseRev, string? adminRev, Action<PaOutcome> cb, Action<string>? onId)
    {
        if (this._closed)
        {
            this.Safe(cb, new PaOutcome.NotSent("cancelled"));
            return;
        }
    PaCapabilities c = this._caps;
    string f;
    PaWire.OpFeature.TryGetValue(op,out f);
    string error;
        if (!PaWire.Ops.Contains(op))
        {
            error = "unsupported_op";
        }
        else if (PaWire.WssOnly.Contains(op))
        {
            error = "transport_required";
        }
        else if (op == "hello")
        {
            error = "internal";
        }
        else if (this._disc.TransientSinceMs.HasValue && c.State != PaCapabilities.Kind.Pa)
        {
            error = "pbx_restarting";
        }
        else if (c.State != PaCapabilities.Kind.Pa)
        {
            error = "legacy";
        }
        else if (f != null && !c.Features.Contains(f))
        {
            error = "legacy";
        }
        else if (!c.Connected)
        {
            error = "not_connected";
        }
        else if (this._pending.Values.Count((PaRpc.Pending p) => p.Kind == PaRpc.PKind.User) >= 16)
        {
            error = "queue_full";
        }
        else
        {
            error = null;
        }
    string d = error;
        if (d != null)
        {
            this.Safe(cb, new PaOutcome.NotSent(d));
            return;
        }
    bool x = PaWire.Mutating.Contains(op);
        string str = x ? PaWire.NewUuidv7(this.ServerNowMs()) : this.NextReadId();
        // Frame returns null when the built frame fails validation; that ends as bad_request.
        string text = this.Frame(str, op, a, baseRev, adminRev);
        if (text == null)
        {
            this.Safe(cb, new PaOutcome.NotSent("bad_request"));
            return;
        }
        // The limit is the smaller of the advertised RequestBytes and 768 bytes, so an advertised
        // 4096 still caps frames at 768 UTF-8 bytes.
        if (Encoding.UTF8.GetByteCount(text) > Math.Min(c.RequestBytes, 768))
        {
            this.Safe(cb, new PaOutcome.NotSent("too_large"));
            return;
        }
        PaRpc.Pending pending = new PaRpc.Pending(str, op, text, x, cb, PaRpc.PKind.User, this._loop.NowMs());
        this._pending[str] = pending;
        if (onId != null)
        {
            try
            {
                onId(str);
            }
            catch (Exception e)
            {
                this._log("garvora.phone: onId: " + e.GetType().Name);
            }
        }
        this.Transmit(pending);
    }

    /// <summary>
    /// Runs a caller callback and logs its exception type instead of letting it unwind through the
    /// loop.
    /// </summary>
    private void Safe(Action<PaOutcome> cb, PaOutcome o)
    {
        try
        {
            cb(o);
        }
        catch (Exception e)
        {
            _log("garvora.phone: колбэк: " + e.GetType().Name);
        }
    }

    /// <summary>
    /// Builds the request envelope, adding session, baseRev and adminRev only when present. The
    /// arguments object becomes a child of the envelope; a System.Text.Json node can have only one
    /// parent, so each call needs a fresh object. The text is re-parsed as a client-to-server WSS
    /// frame, and a Bad result is logged and returns null.
    /// </summary>
    private string Frame(string id, string op, JsonObject a, string? baseRev, string? adminRev)
    {
        var v = new JsonObject
        {
            ["p"] = "garvora.phone",
            ["v"] = 1,
            ["k"] = "req",
            ["id"] = id,
            ["op"] = op,
            ["a"] = a
        };
        var s = _caps.Session;
        if (s != null)
            v["session"] = s;
        if (baseRev != null)
            v["baseRev"] = baseRev;
        if (adminRev != null)
            v["adminRev"] = adminRev;
        var text = v.ToJsonString(PaWire.Json);
        if (PaWire.Parse(Encoding.UTF8.GetBytes(text), PaTransport.Wss, PaDir.C2S) is PaParsed.Bad b)
        {
            _log($"garvora.phone: {op} не собран ({b.Reason})");
            return null;
        }
        return text;
    }

    /// <summary>
    /// Builds "r", the instance prefix and the base-36 counter: with prefix "abcd" and counter 36
    /// the id is "rabcd10".
    /// </summary>
    private string NextReadId()
    {
        string str = "r";
        var idPrefix = _idPrefix;
        PaRpc paRpc = this;
        return str + idPrefix + ToBase36(++paRpc._idSeq);
    }

    /// <summary>
    /// Builds digits from least significant upward by inserting at the front: 71 gives 71 % 36 = 35
    /// ('z'), then 71 / 36 = 1 ('1'), so "1z".
    /// </summary>
    private static string ToBase36(int n)
    {
        if (n == 0)
        {
            return "0";
        }
        StringBuilder sb = new StringBuilder();
        while (n > 0)
        {
            sb.Insert(0, "0123456789abcdefghijklmnopqrstuvwxyz"[n % 36]);
            n /= 36;
        }
        return sb.ToString();
    }

    private long ServerNowMs()
    {
    long num = _loop.WallMs();
    long text = Volatile.Read(ref _serverSkewMs);
        return num + text;
    }

    public long ServerWallMs => Volatile.Read(ref _serverSkewMs) + _loop.WallMs();

    /// <summary>
    /// Each send re-arms the deadline: 5000 ms for mutations and 3000 ms for reads and internal
    /// requests. The timer is armed before the link call, so a synchronous send failure, which is
    /// treated as SIP 503 right away, still finds the entry pending. Asynchronous SIP results are
    /// posted back to the loop.
    /// </summary>
    private void Transmit(PaRpc.Pending p)
    {
        p.SentAtMs = _loop.NowMs();
        p.Parked = false;
        p.Timer?.Dispose();
    long b = p.Mutating ? 5000L : 3000L;
        p.Timer = _loop.Later(b, delegate
        {
            OnDeadline(p);
        });
        try
        {
            _link(p.Body, delegate(int code)
            {
                _loop.Post(delegate
                {
                    OnSipFinal(p, code);
                });
            });
        }
        catch (Exception e)
        {
            _log("garvora.phone: отправка не удалась: " + e.GetType().Name);
            OnSipFinal(p, 503);
        }
    }

    /// <summary>
    /// Replaces the deadline with the 600000 ms offline limit. Parked keeps OnDeadline from acting,
    /// and only a later Transmit clears it.
    /// </summary>
    private void Park(PaRpc.Pending p)
    {
        p.Timer?.Dispose();
        p.Parked = true;
    long num = 600000L;
        p.Timer = _loop.Later(num, delegate
        {
            Finish(p, new PaOutcome.Unknown("no_connection"));
        });
    }

    /// <summary>
    /// Ignores results for entries that are no longer current or when closed. A 2xx only means the
    /// frame was delivered, so the "res" frame or the deadline settles the request. Hello failures
    /// go to discovery as their own input. For other requests, codes in SipDiscovery may yield a
    /// Legacy or Retry verdict; any other verdict falls through to the generic handling below.
    /// </summary>
    private void OnSipFinal(PaRpc.Pending p, int code)
    {
        PaRpc.Pending value;
        if (_pending.TryGetValue(p.Id, out value))
        {
            if (value == p)
            {
                PaRpc paRpc = this;
                if (!paRpc._closed)
                {
                    if (code >= 200 && code <= 299)
                    {
                        return;
                    }
                    if (p.Kind == PaRpc.PKind.Hello)
                    {
                        DropInternal(p);
                        HelloVerdict(p, new PaDiscovery.Input.Sip(p.Refresh ? PaDiscovery.Of.Refresh : PaDiscovery.Of.Request, code, _loop.NowMs()));
                        return;
                    }
                    if (PaRpc.SipDiscovery.Contains(code))
                    {
                        PaDiscovery.Verdict verdict = Discover(new PaDiscovery.Input.Sip(PaDiscovery.Of.Request, code, _loop.NowMs()));
                        if (verdict is PaDiscovery.Verdict.Legacy l)
                        {
                            MarkLegacy(l.Reason);
                            if (p.Kind == PaRpc.PKind.User)
                            {
                                Finish(p, new PaOutcome.NotSent("legacy"));
                            }
                            else
                            {
                                DropInternal(p);
                            }
                            return;
                        }
                        else if (verdict is PaDiscovery.Verdict.Retry rt)
                        {
                            if (p.Kind == PaRpc.PKind.User && p.Mutating)
                            {
                                Park(p);
                            }
                            else if (p.Kind == PaRpc.PKind.User)
                            {
                                Finish(p, new PaOutcome.NotSent("pbx_restarting"));
                            }
                            else
                            {
                                DropInternal(p);
                            }
                            EnterTransient(rt);
                            return;
                        }
                    }
                    // A 403 fails a user request as legacy without changing the capabilities.
                    if (code == 403)
                    {
                        if (p.Kind == PaRpc.PKind.User)
                        {
                            Finish(p, new PaOutcome.NotSent("legacy"));
                        }
                        else
                        {
                            DropInternal(p);
                        }
                        return;
                    }
                    // Mutating user requests and op.get entries stay pending, so their deadlines
                    // decide the outcome. A failed state.get is reported to the reducer, and a
                    // failed watch request retries in 10 s. Other cases end as
                    // NotSent("transport").
                    switch (p.Kind)
                    {
                        case PaRpc.PKind.User:
                            if (p.Mutating)
                            {
                                return;
                            }
                            break;
                        case PaRpc.PKind.Hello:
                            break;
                        case PaRpc.PKind.OpGet:
                            return;
                        case PaRpc.PKind.StateGet:
                            DropInternal(p);
                            if (p.Topic is { } t)
                            {
                                _reducer?.StateGetLost(_loop.NowMs(), t);
                            }
                            ScheduleTick();
                            return;
                        case PaRpc.PKind.Watch:
                            DropInternal(p);
                            ScheduleRenew(10000L);
                            return;
                    }
                    Finish(p, new PaOutcome.NotSent("transport"));
                    return;
                }
            }
        }
    }

    /// <summary>
    /// Removes an entry and its timer without invoking any callback.
    /// </summary>
    private void DropInternal(PaRpc.Pending p)
    {
        _pending.Remove(p.Id);
        p.Timer?.Dispose();
    }

    /// <summary>
    /// A mutation is checked again through PaRecovery until 120000 ms after creation; if the step
    /// is not OpGet, nothing is re-armed here. Reads and hellos get one retransmit, and a second
    /// timeout fails the read or feeds NoResponse to discovery. An op.get that times out removes
    /// itself and runs its target's deadline at once. Example: a mutation sent at 0 reaches its
    /// deadline at 5000; if PaRecovery answers OpGet, an op.get times out at 8000 and the target is
    /// checked again.
    /// </summary>
    private void OnDeadline(PaRpc.Pending p)
    {
        PaRpc.Pending value;
        if (_pending.TryGetValue(p.Id, out value))
        {
            if (value == p)
            {
                PaRpc paRpc = this;
                if (!paRpc._closed)
                {
                    if (!p.Parked)
                    {
                        switch (p.Kind)
                        {
                            case PaRpc.PKind.User:
                                if (p.Mutating)
                                {
                                    if (_loop.NowMs() - p.CreatedAtMs >= 120000L)
                                    {
                                        Finish(p, new PaOutcome.Unknown("no_response"));
                                        return;
                                    }
                                    if (PaRecovery.Deadline(p.Op, mutating: true, p.Id, p.SentAtMs, _loop.NowMs()) is PaRecovery.Step.OpGet)
                                    {
                                        SendOpGet(p);
                                        return;
                                    }
                                }
                                else
                                {
                                    if (!p.Resent)
                                    {
                                        p.Resent = true;
                                        Transmit(p);
                                        return;
                                    }
                                    Finish(p, new PaOutcome.NotSent("no_response"));
                                }
                                return;
                            case PaRpc.PKind.Hello:
                                if (!p.Resent)
                                {
                                    p.Resent = true;
                                    Transmit(p);
                                }
                                else
                                {
                                    DropInternal(p);
                                    HelloVerdict(p, new PaDiscovery.Input.NoResponse(p.Refresh ? PaDiscovery.Of.Refresh : PaDiscovery.Of.Request, _loop.NowMs()));
                                }
                                return;
                            case PaRpc.PKind.OpGet:
                                {
                                    _pending.Remove(p.Id);
                                    var t = p.Target;
                                    if (t is not null && _pending.TryGetValue(t.Id, out var tv) && ReferenceEquals(tv, t) && !t.Parked)
                                    {
                                        OnDeadline(t);
                                    }
                                    return;
                                }
                            case PaRpc.PKind.StateGet:
                                _pending.Remove(p.Id);
                                if (p.Topic is { } topic)
                                {
                                    _reducer?.StateGetLost(_loop.NowMs(), topic);
                                }
                                ScheduleTick();
                                return;
                            case PaRpc.PKind.Watch:
                                _pending.Remove(p.Id);
                                ScheduleRenew(10000L);
                                return;
                        }
                    }
                    return;
                }
            }
        }
    }

    /// <summary>
    /// The target's own timer is disposed so that the op.get's deadline or response drives the next
    /// decision. The op.get gets a read id and no callback and reports through Target.
    /// </summary>
    private void SendOpGet(PaRpc.Pending target)
    {
        if (_caps.Connected && _caps.State == PaCapabilities.Kind.Pa)
        {
            target.Timer?.Dispose();
            target.Timer = null;
            string text = NextReadId();
            string text2 = Frame(text, "op.get", new JsonObject
            {
                ["id"] = target.Id
            }, null, null);
            if (text2 != null)
            {
                PaRpc.Pending pending = new PaRpc.Pending(text, "op.get", text2, false, null, PaRpc.PKind.OpGet, _loop.NowMs())
                {
                    Target = target
                };
                _pending[text] = pending;
                Transmit(pending);
            }
        }
        else
        {
            // Without a usable PA connection the target's deadline is armed again, so it is
            // checked later and eventually gives up.
            target.Timer?.Dispose();
            target.Timer = _loop.Later(5000L, delegate
            {
                OnDeadline(target);
            });
        }
    }

    /// <summary>
    /// Responses are matched by id. An unknown id is counted and logged as dropped, while a known
    /// one has its deadline disposed and is handled by kind. Hello responses go to OnHelloRes.
    /// </summary>
    private void OnRes(JsonObject f)
    {
        PaRpc.Pending value;
        if (!_pending.TryGetValue(PaWire.Str(f["id"]), out value))
        {
            Interlocked.Increment(ref _dropped);
            _log("garvora.phone: ответ на незнакомый id — сброшен");
            return;
        }
        value.Timer?.Dispose();
    bool b = f["ok"].GetValue<bool>();
        JsonObject jsonObject = f["data"] as JsonObject;
    JsonObject err = f["err"] as JsonObject;
        PKind kind = value.Kind;
        PKind num = kind;
        switch (num)
        {
            case PKind.Hello:
                OnHelloRes(value, b, jsonObject, err);
                return;
            case PKind.OpGet:
                {
                    _pending.Remove(value.Id);
                    var t = value.Target;
                    if (t is null || !_pending.TryGetValue(t.Id, out var tv) || !ReferenceEquals(tv, t))
                    {
                        return;
                    }
                    // A record counts as found only when the response is ok, the record is valid
                    // and its id equals the target's id. Otherwise PaRecovery receives the error
                    // code, or "not_found" when there is none. Resend transmits the original
                    // Pending again under the same id.
                    var step = b && jsonObject != null && PaWire.ValidOpRecord(jsonObject) && PaWire.Str(jsonObject["id"]) == t.Id ? PaRecovery.OpGet(t.Op, t.Id, ServerNowMs(), found: true, PaWire.Str(jsonObject["state"]), null) : PaRecovery.OpGet(t.Op, t.Id, ServerNowMs(), found: false, null, (PaWire.Str(err, "code") ?? "not_found"));
                    switch (step)
                    {
                        case PaRecovery.Step.Done d:
                            Finish(t, RecordOutcome(jsonObject));
                            break;
                        case PaRecovery.Step.Indeterminate i:
                            Finish(t, new PaOutcome.Unknown("indeterminate"));
                            break;
                        case PaRecovery.Step.Resend r:
                            Transmit(t);
                            break;
                        case PaRecovery.Step.GiveUp g:
                            Finish(t, new PaOutcome.Failed(g.Code));
                            break;
                    }
                    return;
                }
            case PKind.StateGet:
                _pending.Remove(value.Id);
                {
                    if (value.Topic is not { } topic || _reducer is not { } r)
                    {
                        return;
                    }

                    // A snapshot is accepted only if its topic matches the request and epoch and
                    // seq match the wire patterns; any other response is reported to the reducer
                    // as a lost state.get.
                    if (b && jsonObject != null && PaWire.Str(jsonObject["topic"]) == topic && PaWire.Str(jsonObject["epoch"]) is { } epoch && PaWire.Epoch.IsMatch(epoch) && PaWire.Str(jsonObject["seq"]) is { } seq && PaWire.Counter.IsMatch(seq) && jsonObject["snapshot"] is JsonObject snapshot)
                    {
                        Deliver(r.StateGot(_loop.NowMs(), topic, epoch, seq), topic, epoch, seq, NonEmpty(PaWire.Str(jsonObject["rev"])), snapshot);
                    }
                    else
                    {
                        r.StateGetLost(_loop.NowMs(), topic);
                    }
                    ScheduleTick();
                    return;
                }
            case PKind.Watch:
                _pending.Remove(value.Id);
                OnWatchRes(value, b, err);
                return;
            case PKind.User:
                {
                    PaRpc.Pending p = value;
                    // A failed user response becomes Failed from its err object; a successful one
                    // passes data on, or an empty object when data is absent.
                    PaOutcome installError = ((!b) ? PaRpc.FailedOf(err) : new PaOutcome.Ok(jsonObject ?? new JsonObject()));
                    Finish(p, installError);
                    return;
                }
        }
    }

    private static string? NonEmpty(string s) => string.IsNullOrEmpty(s) ? null : s;

    /// <summary>
    /// retryAfterMs is read as a double and truncated, so 1500.7 becomes 1500; a missing or
    /// non-numeric value gives null.
    /// </summary>
    private static PaOutcome.Failed FailedOf(JsonObject? err)
    {
        string c = PaWire.NormalizeErr(PaWire.Str(err, "code"));
        string rev = NonEmpty(PaWire.Str(err, "currentRev"));
        long? retry = err?["retryAfterMs"] is JsonValue jv && jv.TryGetValue<double>(out var d) ? (long?)d : null;
        return new PaOutcome.Failed(c, rev, retry, err?["details"] as JsonObject);
    }

    /// <summary>
    /// Only "failed" and "superseded_by_policy" map to failures; any other state, including a
    /// missing one, returns Ok with the whole record.
    /// </summary>
    private static PaOutcome RecordOutcome(JsonObject rec)
    {
        PaOutcome result;
        switch (PaWire.Str(rec["state"]))
        {
            case "failed":
                result = PaRpc.FailedOf(rec["err"] as JsonObject);
                break;
            case "superseded_by_policy":
                result = new PaOutcome.Failed("policy_changed");
                break;
            default:
                result = new PaOutcome.Ok(rec);
                break;
        }
        return result;
    }

    /// <summary>
    /// The identity check makes repeated calls no-ops, so a callback runs at most once per Pending.
    /// op.get entries aimed at the finished request are dropped too, and the callback runs last,
    /// after the slot is freed, so a callback that submits again is not refused by the queue limit.
    /// </summary>
    private void Finish(PaRpc.Pending p, PaOutcome o)
    {
        PaRpc.Pending value;
        if (_pending.TryGetValue(p.Id, out value) && value == p)
        {
            _pending.Remove(p.Id);
            p.Timer?.Dispose();
            foreach (var pending in (from x in _pending.Values
                                     where x.Target == p
                                     select x).ToList())
            {
                DropInternal(pending);
            }
            Action<PaOutcome> cb = p.Cb;
            if (cb != null)
            {
                Safe(cb, o);
            }
        }
    }

    /// <summary>
    /// Reads end as NotSent("cancelled"). Mutations end as Unknown, with reason registrar_changed
    /// when the flag is set and cancelled otherwise. Internal entries are dropped silently.
    /// </summary>
    private void FailAll(bool changedRegistrar = false)
    {
        foreach (PaRpc.Pending p in _pending.Values.ToList())
        {
            if (p.Kind == PaRpc.PKind.User)
            {
                PaOutcome installError;
                if (!p.Mutating)
                {
                    installError = new PaOutcome.NotSent("cancelled");
                }
                else
                {
                    installError = new PaOutcome.Unknown(changedRegistrar ? "registrar_changed" : "cancelled");
                }
                Finish(p, installError);
            }
            else
            {
                DropInternal(p);
            }
        }
    }

    /// <summary>
    /// Only one hello is pending at a time; earlier ones are dropped first. The nonce is 16 random
    /// bytes in URL-safe base64 without padding, which is 22 characters. The envelope is built
    /// directly rather than through Frame, so it has no session and skips validation. CheckedAtMs
    /// is stamped on every hello, which later feeds OnRegistered's 15-minute check.
    /// </summary>
    private void SendHello(bool refresh = false)
    {
        foreach (var pending in (from x in _pending.Values
                                 where x.Kind == PaRpc.PKind.Hello
                                 select x).ToList())
        {
            DropInternal(pending);
        }
        JsonObject jsonObject = new JsonObject
        {
            ["versions"] = new JsonArray(1),
            ["client"] = _client,
            ["nonce"] = Convert.ToBase64String(RandomNumberGenerator.GetBytes(16)).TrimEnd('=').Replace('+', '-')
                .Replace('/', '_')
        };
        var a = jsonObject;
        string key = NextReadId();
    string text = new JsonObject
        {
            ["p"] = "garvora.phone",
            ["v"] = 1,
            ["k"] = "req",
            ["id"] = key,
            ["op"] = "hello",
            ["a"] = a
        }.ToJsonString(PaWire.Json);
        var p = new PaRpc.Pending(key, "hello", text, false, null, PaRpc.PKind.Hello, _loop.NowMs())
        {
            Refresh = refresh
        };
        _pending[key] = p;
        SetCaps(refresh
            ? _caps with
            {
                CheckedAtMs = _loop.NowMs()
            }
            : _caps with
            {
                State = PaCapabilities.Kind.Probing,
                CheckedAtMs = _loop.NowMs()
            });
        Transmit(p);
    }

    /// <summary>
    /// PaDiscovery.Step is given the current state and the input; the new state is stored and the
    /// verdict returned.
    /// </summary>
    private PaDiscovery.Verdict Discover(PaDiscovery.Input x)
    {
    (PaDiscovery.State, PaDiscovery.Verdict) tuple = PaDiscovery.Step(_disc, x);
        _disc = tuple.Item1;
        return tuple.Item2;
    }

    /// <summary>
    /// Legacy marks the PBX as legacy and Retry enters the transient state. Unknown lowers State to
    /// Unknown only for non-refresh hellos, and any other verdict leaves capabilities untouched.
    /// </summary>
    private void HelloVerdict(PaRpc.Pending p, PaDiscovery.Input x)
    {
        PaDiscovery.Verdict verdict = Discover(x);
        if (verdict is not PaDiscovery.Verdict.Legacy l)
        {
            if (verdict is not PaDiscovery.Verdict.Retry rt)
            {
                if (verdict is PaDiscovery.Verdict.Unknown && !p.Refresh)
                {
                    SetCaps(_caps with
                    {
                        State = PaCapabilities.Kind.Unknown
                    });
                }
                return;
            }
            EnterTransient(rt);
        }
        else
        {
            MarkLegacy(l.Reason);
        }
    }

    /// <summary>
    /// Moves to Probing and clears the session. Mutations are parked unless already parked, so an
    /// existing 10-minute limit is not restarted. Reads fail with pbx_restarting, and internal
    /// entries other than hellos are dropped. The watch is torn down, and one hello retry is
    /// scheduled after AfterMs; it sends only if still connected, not Legacy and with no hello
    /// pending. The log shows whole seconds, so an AfterMs of 2500 prints 2.
    /// </summary>
    private void EnterTransient(PaDiscovery.Verdict.Retry r)
    {
        _log($"garvora.phone: svc@ временно не отвечает ({r.Reason}) после PA — повтор hello через {r.AfterMs / 1000} с");
        SetCaps(_caps with
        {
                State = PaCapabilities.Kind.Probing, Session = null, Reason = r.Reason
        });
        foreach (PaRpc.Pending p in _pending.Values.ToList())
        {
            if (p.Kind == PaRpc.PKind.User && p.Mutating)
            {
                if (!p.Parked)
                {
                    Park(p);
                }
            }
            else if (p.Kind == PaRpc.PKind.User)
            {
                Finish(p, new PaOutcome.NotSent("pbx_restarting"));
            }
            else if (p.Kind != PaRpc.PKind.Hello)
            {
                DropInternal(p);
            }
        }
        StopWatchTimers();
        if (_watchActive)
        {
            NotifyWatch("lost");
        }
        _watchActive = false;
        _reducer?.ResetInFlight();
        CancelHelloRetry();
        _helloRetry = _loop.Later(r.AfterMs, delegate
        {
            _helloRetry = null;
            var c = _caps;
            if (!_closed && c.Connected && c.State != PaCapabilities.Kind.Legacy
                && !_pending.Values.Any(p => p.Kind == PKind.Hello))
            {
                SendHello();
            }
        });
    }

    private void CancelHelloRetry()
    {
        _helloRetry?.Dispose();
        _helloRetry = null;
    }

    /// <summary>
    /// Resets discovery and clears features and the session. Only pending reads are failed;
    /// mutations stay pending and are resolved by their deadlines. Watchers are told "legacy" if a
    /// watch was active or any watcher is registered.
    /// </summary>
    private void MarkLegacy(string reason)
    {
        _log("garvora.phone: АТС без PA (" + reason + ") — прежний путь");
        _disc = new PaDiscovery.State(PaSeen: false, TransientSinceMs: default(long?));
        CancelHelloRetry();
        SetCaps(_caps with
        {
                State = PaCapabilities.Kind.Legacy, Features = new HashSet<string>(), Session = null, Reason = reason, CheckedAtMs = _loop.NowMs()
        });
        foreach (PaRpc.Pending p in _pending.Values.ToList())
        {
            if (p.Kind == PaRpc.PKind.User && !p.Mutating)
            {
                Finish(p, new PaOutcome.NotSent("legacy"));
            }
        }
        if (_watchActive || _watchers.Count > 0)
        {
            NotifyWatch("legacy");
        }
        _watchActive = false;
        StopWatchTimers();
    }

    /// <summary>
    /// Registers or replaces the watcher under its key; an empty topic set removes it. The set is
    /// copied when the posted work runs, then the subscription is resynced.
    /// </summary>
    public void Watch(string key, IReadOnlySet<string> topics, IPaTopicListener listener)
    {
        _loop.Post(delegate
        {
            if (!_closed)
            {
                if (topics.Count == 0)
                {
                    _watchers.Remove(key);
                }
                else
                {
                    _watchers[key] = ((IReadOnlySet<string>, IPaTopicListener))(new HashSet<string>(topics), listener);
                }
                SyncWatch();
            }
        });
    }

    /// <summary>
    /// Union of all watchers' topics, keeping only well-formed topics whose feature the current
    /// capabilities report; a topic with no feature mapping is left out.
    /// </summary>
    private HashSet<string> WantedTopics()
    {
    PaCapabilities c = _caps;
        return (from t in _watchers.Values.SelectMany(((IReadOnlySet<string> Topics, IPaTopicListener Listener) w) => w.Topics)
        where PaWire.IsTopic(t) && PaWire.TopicFeature(t) is { } f && c.Has(f) select t).ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>
    /// A Legacy state only notifies watchers. Without Pa and a connection nothing is sent. An
    /// unchanged, already active set is skipped unless force is set by a renewal. An empty set
    /// sends watch.drop if active. Otherwise watch.set lists the reducer's topics with a 300 s
    /// lease and resume cursors for topics that have both epoch and seq. The sent set is recorded
    /// before any response arrives.
    /// </summary>
    private void SyncWatch(bool force = false)
    {
    PaCapabilities c = _caps;
        if (c.State == PaCapabilities.Kind.Legacy)
        {
            if (_watchers.Count > 0)
            {
                NotifyWatch("legacy");
            }
            return;
        }
        if (c.State != PaCapabilities.Kind.Pa || !c.Connected)
        {
            return;
        }
    HashSet<string> wanted = WantedTopics();
    PaReducer r = _reducer ?? (_reducer = new PaReducer(wanted, _loop.NowMs(), 30000L));
        r.SetWatched(wanted);
        if (!force && wanted.SetEquals(_watchSentTopics) && _watchActive)
        {
            return;
        }
        if (wanted.Count == 0)
        {
            if (_watchActive)
            {
                SendInternal("watch.drop", new JsonObject(), PKind.Watch);
            }
            _watchActive = false;
            _watchSentTopics = new HashSet<string>();
            StopWatchTimers();
            return;
        }
    JsonObject jsonObject = new JsonObject();
        foreach (KeyValuePair<string, PaTopicCursor> item in r.Topics)
        {
            string text;
            PaTopicCursor paTopicCursor;
            item.Deconstruct(out text, out paTopicCursor);
            string k = text;
            PaTopicCursor cursor = paTopicCursor;
            if (cursor.Epoch is { } epoch && cursor.Seq is { } seq)
            {
                jsonObject[k] = new JsonObject
                {
                        ["epoch"] = epoch, ["seq"] = seq
                };
            }
        }
    JsonObject jsonObject2 = new JsonObject
        {
            ["topics"] = new JsonArray((from t in r.Topics.Keys
        select (JsonNode)t).ToArray()), ["leaseSec"] = 300
        };
        if (jsonObject.Count > 0)
        {
            jsonObject2["cursors"] = jsonObject;
        }
        _watchSentTopics = wanted;
        SendInternal("watch.set", jsonObject2, PKind.Watch);
    }

    /// <summary>
    /// Sends an internal request with a read id and no callback; a frame that fails validation is
    /// skipped without an error.
    /// </summary>
    private void SendInternal(string op, JsonObject a, PKind kind, string? topic = null)
    {
        string key = NextReadId();
        string text = Frame(key, op, a, null, null);
        if (text != null)
        {
            PaRpc.Pending p = new PaRpc.Pending(key, op, text, false, null, kind, _loop.NowMs(), topic);
            _pending[key] = p;
            Transmit(p);
        }
    }

    /// <summary>
    /// watch.drop responses need no handling. A refusal deactivates the watch and tells listeners
    /// "refused:" plus the code; only capacity, rate_limited and unavailable retry, after
    /// retryAfterMs clamped to 10000..300000 ms with a default of 60000, so 2000 becomes 10000.
    /// Success reports "active" only on the transition and renews 240 s plus or minus up to 20 s
    /// into the 300 s lease.
    /// </summary>
    private void OnWatchRes(PaRpc.Pending p, bool ok, JsonObject? err)
    {
        if (p.Op == "watch.drop")
        {
            return;
        }
        if (!ok)
        {
            string text = PaWire.NormalizeErr(PaWire.Str(err, "code"));
            _watchActive = false;
            NotifyWatch("refused:" + text);
            if (text == "capacity" || text == "rate_limited" || text == "unavailable")
            {
                ScheduleRenew(Math.Clamp(err?["retryAfterMs"] is JsonValue jv && jv.TryGetValue<double>(out var d) ? (long)d : 60000L, 10000L, 300000L));
            }
            return;
        }
        bool flag = !_watchActive;
        _watchActive = true;
        if (flag)
        {
            NotifyWatch("active");
        }
        // GetInt32(41) returns 0..40, so the jitter is -20000..20000 ms in steps of 1000.
        long num2 = (RandomNumberGenerator.GetInt32(41) - 20) * 1000L;
        ScheduleRenew(240000L + num2);
        PaReducer r = _reducer;
        if (r is not null)
        {
            RunActions(r.ResyncUnknown("watch"));
        }
        ScheduleTick();
    }

    /// <summary>
    /// Replaces any pending renewal; it calls SyncWatch with force so the lease is renewed even
    /// when the topics are unchanged.
    /// </summary>
    private void ScheduleRenew(long ms)
    {
        _renewTimer?.Dispose();
        _renewTimer = _loop.Later(ms, delegate
        {
            SyncWatch(true);
        });
    }

    private void StopWatchTimers()
    {
        _renewTimer?.Dispose();
        _renewTimer = null;
        _tickTimer?.Dispose();
        _tickTimer = null;
    }

    /// <summary>
    /// Each distinct listener is called once, even when it is registered under several keys, and a
    /// throwing listener does not stop the others.
    /// </summary>
    private void NotifyWatch(string status)
    {
        foreach (IPaTopicListener l in _watchers.Values.Select(((IReadOnlySet<string> Topics, IPaTopicListener Listener) w) => w.Listener).Distinct().ToList())
        {
            try
            {
                l.OnWatch(status);
            }
            catch (Exception e)
            {
                _log("garvora.phone: слушатель: " + e.GetType().Name);
            }
        }
    }

    /// <summary>
    /// Events are counted as dropped while no reducer exists or the watch is inactive. The reducer
    /// then decides from topic, epoch and seq whether the data is applied or a state.get is needed.
    /// </summary>
    private void OnEv(JsonObject f)
    {
    PaReducer r = _reducer;
        if (r == null || !_watchActive)
        {
            Interlocked.Increment(ref _dropped);
            return;
        }

    string text = PaWire.Str(f["topic"]);
    string text2 = PaWire.Str(f["epoch"]);
    string text3 = PaWire.Str(f["seq"]);
        JsonObject edata = (JsonObject)(f["data"]);

        Deliver(r.Ev(_loop.NowMs(), text, text2, text3, edata), text, text2, text3, NonEmpty(PaWire.Str(f["rev"])), edata);
        ScheduleTick();
    }

    /// <summary>
    /// "apply" actions send the data to each distinct listener watching the topic, flagged as a
    /// snapshot when the reducer's reason is "snapshot" or the topic is a snapshot topic.
    /// "state.get" actions send a request, and any other action is skipped.
    /// </summary>
    private void Deliver(List<PaReducer.Action> acts, string topic, string epoch, string seq, string? rev, JsonObject data)
    {
        foreach (PaReducer.Action action in acts)
        {
            PaReducer.Action a = action;
            if (!(a.Act == "apply"))
            {
                if (a.Act == "state.get")
                {
                    SendInternal("state.get", new JsonObject
                    {
                        ["topic"] = a.Topic
                    }, PKind.StateGet, a.Topic);
                }
                continue;
            }
        bool flag = a.Why == "snapshot" || PaWire.SnapshotTopics.Contains(topic);
            foreach (IPaTopicListener l in (from w in _watchers.Values
                                            where w.Topics.Contains(topic)
                                            select w.Listener).Distinct().ToList())
            {
                try
                {
                    l.OnFrame(topic, epoch, seq, rev, data, flag);
                }
                catch (Exception e)
                {
                    _log("garvora.phone: слушатель " + topic + ": " + e.GetType().Name);
                }
            }
        }
    }

    /// <summary>
    /// Only state.get actions are acted on here; there is no frame data to apply.
    /// </summary>
    private void RunActions(List<PaReducer.Action> acts)
    {
        foreach (PaReducer.Action a in acts)
        {
            if (a.Act == "state.get")
            {
                SendInternal("state.get", new JsonObject
                {
                    ["topic"] = a.Topic
                }, PKind.StateGet, a.Topic);
            }
        }
    }

    /// <summary>
    /// Keeps at most one tick timer, for the reducer's next due time, and only while the watch is
    /// active and connected. An overdue time clamps to 0 ms, and each tick schedules the next one.
    /// </summary>
    private void ScheduleTick()
    {
        _tickTimer?.Dispose();
        _tickTimer = null;
        PaReducer r = _reducer;
        if (r == null || !_watchActive || !_caps.Connected)
        {
            return;
        }
        long valueOrDefault;
        long? ms = r.NextDueMs();
        if (ms.HasValue)
        {
            valueOrDefault = ms.GetValueOrDefault();
        }
        else
        {
            return;
        }

        _tickTimer = _loop.Later(Math.Max(0L, valueOrDefault - _loop.NowMs()), delegate
        {
            if (!_closed && _watchActive)
            {
                RunActions(r.Tick(_loop.NowMs()));
                ScheduleTick();
            }
        });
    }
    /// <summary>
    /// SipDiscovery takes PaDiscovery.StableRequestSip plus 501, and PolicyGated uses ordinal
    /// string comparison.
    /// </summary>
    static PaRpc()
    {
        HashSet<int> hashSet = new HashSet<int>();
        foreach (int item in PaDiscovery.StableRequestSip)
        {
            hashSet.Add(item);
        }
        hashSet.Add(501);
        SipDiscovery = hashSet;
        HashSet<string> hashSet2 = new HashSet<string>(StringComparer.Ordinal);
        hashSet2.Add("policy_required");
        hashSet2.Add("not_authorized");
        hashSet2.Add("not_authorized_sustained");
        PolicyGated = hashSet2;
    }

}
