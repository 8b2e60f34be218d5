/*
 * Runs one 1:1 call as numbered generations, each holding its own ICE media session from the
 * factory. Offer and Answer create a generation and send its local SDP through the host. Remote
 * and Cand route the peer's answer and candidates to the generation with the matching number, and
 * candidates wait until the remote SDP is set. Session callbacks and async continuations are
 * posted through IP2pExec. When the highest-numbered generation connects, older ones are closed
 * and path polling starts; Stop ends everything and turns later calls into no-ops.
 */
using Garvora.Voip;

namespace Garvora.Peer;

/// <summary>
/// Сессия одного 1:1 звонка: владеет ICE-сессиями, ведёт сигналинг, перенос, восстановление.
///
/// Поколения (<see cref="Gen"/>): оффер n+1 несёт свежие TURN-креды и запускает ICE ЗАНОВО.
/// Контейнер поколения защищает схему at-least-once сигналинга — сообщение прошлого поколения не
/// трогает текущее, оффер на занятый номер отбрасывается.
/// </summary>
public sealed class PeerCall
{
    public string CallId { get; }
    public bool Caller { get; }

    /// <summary>несущий маршрут или null.</summary>
    public string? Path { get; private set; }

    /// <summary>Через сколько после disconnected сообщается lost.</summary>
    public const long LostAfterMs = 3000;
    /// <summary>Период опроса selected-пары.</summary>
    public const long PathPollMs = 2000;

    /// <summary>ICE-серверы для новых поколений; при приёме оффера с кредами пира свои серверы с кредами
    /// заменяются его TURN-сервером.</summary>
    public IReadOnlyList<IceServer> IceServers { get; set; }
    /// <summary>TURN-креды, отправляемые пиру в оффере; null — кредов нет.</summary>
    public TurnCreds? PeerTurn { get; set; }

    /// <summary>Только TURN (relay), если среди пригодных серверов есть сервер с кредами.</summary>
    public bool RelayOnly { get; set; }

    private readonly Action<string> _log;
    private readonly IHost _host;
    private readonly IP2pExec _exec;
    private readonly IPeerMediaFactory _media;
    /// <summary>
    /// Keyed by generation number. An entry is what makes a repeated offer or answer for that
    /// number return early; superseded generations are removed when a newer one connects, and all
    /// are removed on Stop.
    /// </summary>
    private readonly Dictionary<int, Gen> _gens = [];

    /// <summary>
    /// Number of the newest generation that has connected; null until the first connection.
    /// OnNetworkChanged and PollPath read it.
    /// </summary>
    private int? _audible;
    private bool _muted, _held;
    private bool _ended;
    /// <summary>
    /// Action returned by Schedule for the next path poll; Stop and ArmPath invoke it to cancel
    /// that poll.
    /// </summary>
    private Action? _pathTimer;

    public PeerCall(string callId, bool caller, IPeerMediaFactory media, IP2pExec exec, IHost host,
        Action<string>? log = null)
    {
        // A missing logger becomes a no-op, so _log can be called without null checks.
        _media = media; _host = host; _log = log ?? (_ => { }); _exec = exec;
        CallId = callId; Caller = caller;
        IceServers = [];
    }

    // ─ поколения ─

    Gen NewGen(int gen)
    {
        var g = new Gen(this, gen);
        // Истёкшие серверы в ICE не попадают.
        var now = DateTimeOffset.UtcNow;
        // Expiry is checked only here, when the generation is created; a server that expires later
        // stays in that session.
        var live = IceServers.Where(s => s.IsUsable(now)).ToList();
        // Relay-only applies only if a usable server has credentials. If RelayOnly is true but
        // every credentialed server has expired, the session is created without the restriction.
        g.Session = _media.Create(live, RelayOnly && live.Any(s => s.Username != null), g);
        // ApplyMute only reaches generations that already exist, so a new session takes the
        // current mute or hold state here.
        if (_muted || _held)
        {
            g.Session.SetMuted(true);
        }

        // Registered before the async offer or answer completes, so a duplicate for the same
        // number is rejected while the first is still pending.
        _gens[gen] = g;
        return g;
    }

    /// <summary>Стартовый вызов и рестарт ICE: новое поколение с локальным оффером.</summary>
    public void Offer(int gen)
    {
        if (_ended || _gens.ContainsKey(gen))
        {
            return;
        }

        var g = NewGen(gen);
        // The continuation is posted to the executor. It checks IsClosed and _ended because Stop,
        // or a newer generation connecting, can close this one while createOffer is pending.
        g.Session.CreateOfferAsync().ContinueWith(t => _exec.Post(() =>
        {
            if (g.IsClosed || _ended)
            {
                return;
            }

            if (t.IsCompletedSuccessfully)
            {
                _host.SendSig(PJson.Obj(
                        ("t", "offer"), ("callId", CallId), ("gen", (long)gen), ("sdp", t.Result),
                        ("turn", PeerTurn?.ToWire())));
                // Set only after the offer is sent. Candidates queued before this point are held
                // by FlushCands, so they never reach the peer ahead of the SDP.
                g.SdpSent = true;
                FlushCands(g);
            }
            else
            {
                _log("p2p звонок: createOffer не удался");
                // The failed generation stays in _gens, so a retry needs a new generation number.
                _host.MediaEvent("failed", gen);
            }
        }), TaskScheduler.Default);
    }

    /// <summary>Приём t:"offer": занятое поколение или завершённый звонок — игнор.</summary>
    public void Answer(int gen, string sdp, TurnCreds? turn)
    {
        if (_ended || _gens.ContainsKey(gen))
        {
            return;
        }

        // The replaced list applies to this generation and to every later one. For example, {STUN,
        // own TURN with creds} plus the peer's creds becomes {STUN, peer TURN}.
        if (turn != null)
        {
            // Свои серверы без кредов остаются, креды пира добавляются.
            var list = new List<IceServer>();
            list.AddRange(IceServers.Where(s => s.Username == null));
            list.Add(turn.ToIce(DateTimeOffset.UtcNow));
            IceServers = list.AsReadOnly();
        }

        var g = NewGen(gen);
        g.Session.CreateAnswerAsync(sdp).ContinueWith(t => _exec.Post(() =>
        {
            if (g.IsClosed || _ended)
            {
                return;
            }

            if (t.IsCompletedSuccessfully)
            {
                // CreateAnswerAsync has already applied the peer's offer. Buffered candidates are
                // added before the answer is sent.
                g.RemoteSet = true;
                ApplyPendingRemote(g);
                _host.SendSig(PJson.Obj(
                        ("t", "answer"), ("callId", CallId), ("gen", (long)gen), ("sdp", t.Result)));
                g.SdpSent = true;
                FlushCands(g);
            }
            else
            {
                _log("p2p звонок: createAnswer не удался");
                _host.MediaEvent("failed", gen);
            }
        }), TaskScheduler.Default);
    }

    /// <summary>t:"answer" (только звонящий). Нет поколения — игнор.</summary>
    public void Remote(int gen, string sdp)
    {
        Gen g;
        // Remote does not check _ended. After Stop, _gens is empty, so the lookup fails anyway.
        if (!_gens.TryGetValue(gen, out g!) || g.Session == null)
        {
            return;
        }

        g.Session.SetRemoteAnswerAsync(sdp).ContinueWith(t => _exec.Post(() =>
        {
            if (g.IsClosed)
            {
                return;
            }

            if (t.IsCompletedSuccessfully)
            {
                g.RemoteSet = true;
                ApplyPendingRemote(g);
            }
            else
            {
                _log("p2p звонок: answer не лёг");
                _host.MediaEvent("failed", gen);
            }
        }), TaskScheduler.Default);
    }

    /// <summary>Кандидаты пира: до установки удалённого SDP — в очередь.</summary>
    public void Cand(int gen, IEnumerable<string> lines)
    {
        // Candidates for a generation that does not exist yet are dropped, not buffered.
        if (!_gens.TryGetValue(gen, out var g))
        {
            return;
        }

        foreach (var c in lines)
        {
            // Checked per line, so candidates arriving after the remote SDP is set go straight to
            // the session.
            if (g.RemoteSet)
            {
                g.Session?.AddRemoteCandidateAsync(c);
            }
            else
            {
                g.PendingRemote.Add(c);
            }
        }
    }

    public void SetMuted(bool m)
    {
        _muted = m;
        ApplyMute();
    }

    /// <summary>Удержание тоже глушит микрофон.</summary>
    public void SetHeld(bool h)
    {
        _held = h;
        ApplyMute();
    }

    private void ApplyMute()
    {
        // Muted and held combine. SetMuted(false) while held still calls SetMuted(true) on every
        // session.
        foreach (var g in _gens.Values)
        {
            g.Session?.SetMuted(_muted || _held);
        }
    }

    /// <summary>Гасит таймеры и закрывает все поколения; повторный вызов без эффекта.</summary>
    public void Stop()
    {
        if (_ended)
        {
            return;
        }

        // Set before closing, so posted callbacks and timers that run later see the call as ended.
        _ended = true;
        _pathTimer?.Invoke();
        _pathTimer = null;
        foreach (var g in _gens.Values)
        {
            Close(g);
        }

        _gens.Clear();
    }

    /// <summary>Смена сети: слышимое поколение сообщается потерянным.</summary>
    public void OnNetworkChanged()
    {
        // Nothing is reported if no generation has connected yet.
        if (_audible is int n)
        {
            _host.MediaEvent("lost", n);
        }
    }

    private static void Close(Gen g)
    {
        // Marked first, so continuations and callbacks already queued for this generation return
        // early.
        g.IsClosed = true;
        g.FlushTimer?.Invoke();
        g.LostTimer?.Invoke();
        // Exceptions from Close, except OutOfMemoryException, are swallowed so Stop can still
        // close the remaining generations.
        try
        {
            g.Session?.Close();
        }
        catch (Exception e) when (e is not OutOfMemoryException)
        {
        }
    }

    private static void ApplyPendingRemote(Gen g)
    {
        foreach (var c in g.PendingRemote)
        {
            g.Session?.AddRemoteCandidateAsync(c);
        }

        // After this, RemoteSet is true, so new candidates skip the buffer.
        g.PendingRemote.Clear();
    }

    /// <summary>Префикс a= снимается, отправка откладывается на 60 мс.</summary>
    void QueueCand(Gen g, string c)
    {
        if (g.IsClosed || _ended)
        {
            return;
        }

        // For example, "a=candidate:1 1 udp …" is sent as "candidate:1 1 udp …".
        g.OutCands.Add(c.StartsWith("a=", StringComparison.Ordinal) ? c[2..] : c);
        // Only the first candidate in a 60 ms window arms the timer. Later ones join the same
        // flush.
        g.FlushTimer ??= _exec.Schedule(60, () =>
        {
            g.FlushTimer = null;
            FlushCands(g);
        });
    }

    /// <summary>По 16 кандидатов на сообщение.</summary>
    private void FlushCands(Gen g)
    {
        if (g.IsClosed || !g.SdpSent)
        {
            return; // очередь ждёт отправки локального SDP
        }

        while (g.OutCands.Count > 0)
        {
            // For example, 40 queued candidates go out as messages of 16, 16 and 8.
            var batch = g.OutCands.Take(16).ToList();
            g.OutCands.RemoveRange(0, batch.Count);
            _host.SendSig(PJson.Obj(
                    ("t", "ice"), ("callId", CallId), ("gen", (long)g.Number), ("c", batch)));
        }
    }

    /// <summary>Реакция на ICE-состояние поколения.</summary>
    void OnState(Gen g, string state)
    {
        if (g.IsClosed || _ended)
        {
            return; // позднее состояние закрытой сессии не трогает звонок
        }

        switch (state)
        {
            case "connected":
            case "completed":
                // Reconnecting cancels a pending lost report, so a short disconnected period is
                // never reported.
                g.LostTimer?.Invoke();
                g.LostTimer = null;
                // Repeated connected or completed states after the first only reset the timer
                // above.
                if (g.Connected)
                {
                    return;
                }

                g.Connected = true;
                // An older generation connecting late is reported but changes nothing. If
                // generation 3 is audible and 2 connects, the host gets "connected" for 2,
                // _audible stays 3, and nothing is closed.
                if (_audible is int cur && g.Number <= cur)
                {
                    _host.MediaEvent("connected", g.Number);
                    break; // слышимое поколение не младше: номер не сдвигается
                }

                _audible = g.Number;
                // Младшие поколения закрываются.
                foreach (var old in _gens.Values.Where(x => x.Number < g.Number).ToList())
                {
                    Close(old);
                    _gens.Remove(old.Number);
                }

                // Restarts polling for the new audible generation.
                ArmPath();
                _host.MediaEvent("connected", g.Number);
                break;
            case "failed":
                // A connected generation reports lost. A generation that never connected reports
                // failed only if it is number 1; later restarts that fail are silent.
                if (g.Connected)
                {
                    _host.MediaEvent("lost", g.Number);
                }
                else if (g.Number == 1)
                {
                    _host.MediaEvent("failed", g.Number);
                }

                break;
            case "disconnected":
                // Only one timer is kept. If connected or completed does not arrive within 3000
                // ms, lost is reported.
                if (g.Connected && g.LostTimer == null)
                {
                    g.LostTimer = _exec.Schedule(LostAfterMs, () =>
                    {
                        g.LostTimer = null;
                        if (!g.IsClosed && !_ended)
                        {
                            _host.MediaEvent("lost", g.Number);
                        }
                    });
                }

                break;
        }
    }

    /// <summary>Путь опрашивается сразу, затем раз в 2 с.</summary>
    private void ArmPath()
    {
        // Cancels the pending poll, polls now and schedules itself again. This repeats every 2000
        // ms until Stop.
        _pathTimer?.Invoke();
        PollPath();
        _pathTimer = _exec.Schedule(PathPollMs, ArmPath);
    }

    private void PollPath()
    {
        if (_audible is not int n || !_gens.TryGetValue(n, out var g) || g.Session == null)
        {
            return;
        }

        g.Session.SelectedPairAsync().ContinueWith(t => _exec.Post(() =>
        {
            // Results are dropped if the audible generation changed while the query was pending.
            if (_ended || _audible != n || !t.IsCompletedSuccessfully)
            {
                return;
            }

            var p = PeerPath.Classify(t.Result);
            // The host hears only about changes. A null classification leaves the previous Path in
            // place.
            if (p != null && p != Path)
            {
                Path = p;
                _host.OnPath(p);
            }
        }), TaskScheduler.Default);
    }

    /// <summary>Одно поколение; колбэки ICE прогоняются через IP2pExec.Post.</summary>
    private sealed class Gen(PeerCall call, int gen) : IPeerMediaEvents
    {
        public readonly int Number = gen;
        /// <summary>
        /// Assigned by NewGen right after construction.
        /// </summary>
        public IPeerMedia Session = null!;
        public bool Connected;
        public bool IsClosed;
        public bool RemoteSet;
        public bool SdpSent;
        public readonly List<string> PendingRemote = [];
        public readonly List<string> OutCands = [];
        /// <summary>
        /// Cancel actions returned by Schedule; null when nothing is pending.
        /// </summary>
        public Action? FlushTimer, LostTimer;

        public void OnIceState(string state)
        {
            // Both callbacks are posted to the executor, so OnState and QueueCand run there and
            // not on the media session's thread.
            call._exec.Post(() => call.OnState(this, state));
        }

        public void OnLocalCandidate(string candidate)
        {
            call._exec.Post(() => call.QueueCand(this, candidate));
        }
    }

    /// <summary>Обратные вызовы владельца: сигналинг, медиа-события и маршрут.</summary>
    public interface IHost
    {
        void SendSig(Dictionary<string, object?> msg);
        /// <summary>
        /// Values sent by this class are "connected", "failed" and "lost".
        /// </summary>
        void MediaEvent(string ev, int gen);
        void OnPath(string path);
    }
}
