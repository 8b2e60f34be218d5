// LanLink — the whole LAN transport: direct TCP links between peers. The first verified sealed
// envelope on an inbound connection binds its peer (or the pair refuses it). SEALED frames are
// opaque here — the host verifies them.
using System.Net;
using System.Net.Sockets;

namespace Garvora.Peer;

public sealed class LanLink
{
    private readonly Action<string> _log;
    private TcpListener? _server;
    private volatile bool _stopped;
    private int _unauth;                               // allocation-time count of sockets with no verified envelope yet
    private readonly HashSet<Conn> _live = [];         // verified bidirectional channels
    private readonly System.Threading.Lock _liveLock = new();
    private readonly Dictionary<string, Queue<long>> _perAddr = new(StringComparer.Ordinal);
    private CancellationTokenSource _cts = new();
    private readonly IHost _host;                      // the link never decides: the service does

    /// <summary>The service's side of the handshake: answer a first BYE, hand over our KEYS body, decide
    /// whether the pair window is open. The WINDOW (not a random port) is what keeps strangers out.</summary>
    public interface IHost
    {
        Task<string?> OnEnvelope(byte[] env, Conn conn);   // verified sealed envelope -> sender peer (or null = reject)
        bool PairWindowOpen();
        byte[] KeysBody();
        void OnChannel(Conn conn, bool up);                 // bidirectional channel bound (up=true) / closed (up=false)
    }

    public LanLink(IHost host, Action<string>? log = null)
    {
        _log = log ?? (_ => { });
        _host = host;
    }

    /// <summary>Actual bound port (&gt;=0 only after Start()).</summary>
    public int Port => (_server?.LocalEndpoint as IPEndPoint)?.Port ?? -1;

    public int Start(int preferredPort = LanProto.DefaultPort, IPAddress? bind = null)
    {
        _stopped = false;
        // A fresh source is needed because Stop cancels the previous one. Reusing it would end the
        // new loops at once.
        _cts = new CancellationTokenSource();
        // If the preferred port is taken, port 0 lets the OS choose one. Callers must use the
        // returned port.
        var listener = Listen(preferredPort, bind) ?? Listen(0, bind) ?? throw new SocketException(10048);
        _server = listener;
        // Each loop keeps the token of its own Start, so a later Start does not revive loops from
        // an earlier one.
        CancellationToken tok = _cts.Token;
        _ = Task.Run(() => AcceptLoop(listener, tok));
        _ = Task.Run(() => HeartbeatLoop(tok));        // liveness both ways: ping the live, reap the dead
        return Port;
    }

    // Dual-stack: a v6 socket with V6Only=false accepts v4 too — one port serves both families.
    // A caller-supplied bind address (loopback tests) stays plain.
    private static TcpListener? Listen(int port, IPAddress? bind)
    {
        try
        {
            TcpListener l = bind == null && Socket.OSSupportsIPv6
                ? new TcpListener(IPAddress.IPv6Any, port) { Server = { DualMode = true } }
                : new TcpListener(bind ?? IPAddress.Any, port);
            l.Start(16); // big backlog: a pile of devices can draw a connection storm at startup
            return l;
        }
        catch (SocketException) { return null; }
    }

    public void Stop()
    {
        _stopped = true;
        try { _cts.Cancel(); } catch (ObjectDisposedException) { } // Stop is idempotent, nudge nothing
        try { _server?.Stop(); } catch (SocketException) { }
        foreach (Conn c in LiveChannels()) c.Close();   // close() removes each from _live via LiveChannels' snapshot
    }

    public IReadOnlyList<Conn> LiveChannels() { using (_liveLock.EnterScope()) return [.. _live]; }

    /// <summary>Dial an addr (AddressFamily + IPv6 scope when a link-local race supplies one) and, when the
    /// caller already knows who should be there (a roster pre-warm), Bind it at once — that outbound is then
    /// a real verified channel the same instant the TCP connect lands, not after an exchange.</summary>
    public Conn Connect(IPEndPoint addr, string? expectPeer, int timeoutMs = 3000)
    {
        var sock = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            using var cts = new CancellationTokenSource(timeoutMs);
            // The timeout works through the token, and the calling thread blocks until the connect
            // ends.
            sock.ConnectAsync(addr, cts.Token).AsTask().GetAwaiter().GetResult();
        }
        catch { sock.Dispose(); throw; }
        var conn = new Conn(this, sock, outbound: true);
        // Binding at once puts the outbound channel into _live and raises OnChannel before any
        // frame is read.
        if (expectPeer != null) conn.Bind(expectPeer);
        _ = Task.Run(() => ReadLoop(conn));
        return conn;
    }

    /// <summary>Pairing probe: BYE (unkeyed, carries no pub) then read — one round trip to learn who the
    /// host IS, before anything is added to a sync group. Null on an I/O failure or timeout.</summary>
    public static async Task<(PeerKeys keys, string canonJson)?> ProbeKeysAsync(IPEndPoint addr, int timeoutMs = 3000)
    {
        using var sock = new Socket(addr.AddressFamily, SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        using var cts = new CancellationTokenSource(timeoutMs);
        try
        {
            await sock.ConnectAsync(addr, cts.Token).ConfigureAwait(false);
            // The stream does not own the socket because the using on sock already disposes it.
            await using var s = new NetworkStream(sock, ownsSocket: false);
            await s.WriteAsync(LanProto.Frame(2), cts.Token).ConfigureAwait(false); // BYE
            byte[]? hdr = await ReadExact(s, 5, cts.Token).ConfigureAwait(false);
            if (hdr == null) return null;
            long len = P2pBytes.ReadU32(hdr, 0);
            // The length counts the kind byte plus the body. The largest accepted value, 16385,
            // allows a 16384-byte body.
            if (len < 1 || len > 16385 || hdr[4] != 3) return null; // anything but KEYS
            // len is at least 1 here, so the body read is never negative.
            byte[]? body = await ReadExact(s, (int)len - 1, cts.Token).ConfigureAwait(false);
            return body == null ? null : LanProto.ParseKeysBody(body);
        }
        catch (Exception e) when (e is IOException or SocketException or OperationCanceledException) { return null; }
    }

    private async Task AcceptLoop(TcpListener s, CancellationToken ct)
    {
        while (!_stopped)
        {
            Socket sock;
            try {
                ValueTask<Socket> acceptTask = s.AcceptSocketAsync(ct);
                sock = await acceptTask.ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is SocketException or OperationCanceledException or ObjectDisposedException)
            {
                if (_stopped) break;
                continue; // transient accept failure: keep serving
            }
            // Sockets with no IP endpoint all share the "" bucket in Admit.
            string addr = (sock.RemoteEndPoint as IPEndPoint)?.Address.ToString() ?? "";
            // Both the per-address window and the overall cap of 8 unverified sockets must allow
            // the connection.
            if (!Admit(addr) || Volatile.Read(ref _unauth) >= 8)
            {
                sock.Dispose(); _log("p2p lan: отказ по лимиту"); continue;
            }
            Interlocked.Increment(ref _unauth); // counted until a verified envelope arrives (see ServeInbound's finally)
            _ = Task.Run(() => ServeInbound(sock));
        }
    }

    /// <summary>Sliding-window accept limits: 4 sockets per address per second; quiet entries are swept
    /// once more than 1024 addresses are tracked. (Per-address only — a real attacker rotates IPv6 source
    /// addresses, so the aggregate cap on _unauth in AcceptLoop is the backstop that actually stops a flood.)</summary>
    private bool Admit(string addr)
    {
        lock (_perAddr)
        {
            long now = Environment.TickCount64;
            if (!_perAddr.TryGetValue(addr, out Queue<long>? q)) _perAddr[addr] = q = new Queue<long>();
            while (q.Count > 0 && now - q.Peek() >= 1000) q.Dequeue();
            // The current address is excluded because q was just fetched or created for it and may
            // be empty. Removing it would leave the enqueue below on a queue the dictionary no
            // longer holds.
            if (_perAddr.Count > 1024) // reclaim entries whose windows went quiet
                foreach (string k in _perAddr.Where(e => e.Key != addr && e.Value.All(t => now - t >= 1000)).Select(e => e.Key).ToList()) _perAddr.Remove(k);
            if (q.Count >= 4) return false;
            q.Enqueue(now);
            return true;
        }
    }

    private async Task ServeInbound(Socket sock)
    {
        bool counted = true;                                // until a verified envelope arrives
        Conn? conn = null;
        try
        {
            sock.NoDelay = true;                            // every socket we create/accept
            // The Conn is created before any read, so every later exit closes the socket through
            // Conn.Close.
            conn = new Conn(this, sock, false);             // owns closing the socket: count + sweep from one place
            byte[]? hdr;
            // A connection that sends no header within 3 s is dropped, which frees its slot in the
            // unauthenticated count.
            using (var first = new CancellationTokenSource(3000))
                hdr = await ReadExact(conn.Stream, 5, first.Token).ConfigureAwait(false);
            if (hdr == null) { conn.Close(); return; }
            // the host's classifier decides BOTH "stay quiet" (not KEYS/BYE, or the window is closed) and
            // "hand over our KEYS" — see LanProto.FirstFrameVerdict.
            long hlen = P2pBytes.ReadU32(hdr, 0);
            switch (LanProto.FirstFrameVerdict(hdr, _host.PairWindowOpen()))
            {
                case LanProto.Verdict.Close: conn.Close(); return;
                // The KEYS reply is followed by a close, so a probe costs exactly one round trip
                // and never becomes a channel.
                case LanProto.Verdict.Keys:  conn.Write(LanProto.Frame(3, _host.KeysBody())); conn.Close(); return;
            }
            if (hdr[4] != 1 || hlen > 16385) { conn.Close(); return; }
            byte[]? first2;
            using (var first = new CancellationTokenSource(3000))
                first2 = await ReadExact(conn.Stream, (int)hlen - 1, first.Token).ConfigureAwait(false);
            if (first2 == null) { conn.Close(); return; }
            string? from = await SafeOnEnvelope(first2, conn).ConfigureAwait(false);
            if (from == null) { conn.Close(); return; }
            // Decrement here and clear the flag together, so the finally block never decrements
            // this socket a second time.
            Interlocked.Decrement(ref _unauth); counted = false; // verified: leaves the unauthenticated pool
            conn.Bind(from);
            // Bind closes the connection when 16 channels are already live.
            if (conn.Closed) return; // pair refused a known peer: one-way state is not a channel
            await ReadLoop(conn).ConfigureAwait(false); // reader owns teardown from here (one Close path)
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException or OperationCanceledException)
        {
            conn?.Close();
            if (conn == null) sock.Dispose(); // pre-Conn failures (hdr-read etc.) never reach conn.Close — dispose the raw socket so it doesn't leak until GC
        }
        finally
        {
            if (counted) Interlocked.Decrement(ref _unauth); // closed before verification: it never was
        }
    }

    /// <summary>Reject path + abuse barrier + (possible) outbound dial inside the service — none of
    /// which may escape into the accept/read loops, which would end serving every peer.</summary>
    private async Task<string?> SafeOnEnvelope(byte[] body, Conn c)
    {
        // The timeout only ends the wait. The host task is not cancelled and may still finish
        // after null was returned.
        try { return await _host.OnEnvelope(body, c).WaitAsync(TimeSpan.FromSeconds(5)).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    // Fully-async exact read: a sync NetworkStream.Read inside an async method pins a worker per
    // blocked read — a pile of live channels would starve the whole pool.
    private static async Task<byte[]?> ReadExact(Stream s, int n, CancellationToken ct)
    {
        var b = new byte[n]; int o = 0;
        try
        {
            while (o < n) { int r = await s.ReadAsync(b.AsMemory(o, n - o), ct).ConfigureAwait(false); if (r <= 0) return null; o += r; }
        }
        catch (OperationCanceledException) { return null; }
        return b;
    }

    private async Task ReadLoop(Conn c)
    {
        try
        {
            while (!c.Closed)
            {
                // There is no timeout on this read. A silent peer is ended by HeartbeatLoop
                // closing the Conn, which disposes the stream under this read.
                byte[]? hdr = await ReadExact(c.Stream, 5, default).ConfigureAwait(false);
                if (hdr == null) break;
                long len = P2pBytes.ReadU32(hdr, 0);
                if (len < 1 || len > 16385) break; // protocol fault: close, never trust the rest
                byte kind = hdr[4];
                // A length of 1 means a kind byte with no body, so no second read happens.
                byte[]? payload = len == 1 ? [] : await ReadExact(c.Stream, (int)len - 1, default).ConfigureAwait(false);
                if (payload == null) break;
                // LastRx is set before the kind checks, so a PING also counts as proof the link is
                // alive.
                c.LastRx = Environment.TickCount64;
                if (kind == LanProto.KindHeartbeat) continue; // PING: silence killer only — NEVER re-pongs: that would be a ping storm between healthy links
                if (kind != 1) break; // any kind but SEALED after the handshake = the pair is void: close, not just skip
                string? from = await SafeOnEnvelope(payload, c).ConfigureAwait(false);
                // Only the first verified identity binds. Later envelopes on an already bound
                // channel only go to the host.
                if (from != null && c.Peer == null) c.Bind(from); // outbound binds at Connect; inbound by verification
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or ObjectDisposedException) { }
        // Every exit from the loop, including a protocol fault, ends here. That makes this the
        // reader's single teardown.
        c.Close();
    }

    /// <summary>Every heartbeat: a link can read silently-dead for minutes while the OS keepalive
    /// probes (and peers keep streaming at us meanwhile). Idle-but-alive channels get a PING; ANY
    /// inbound frame refreshes LastRx. Nothing inbound for 3 beats = hard-close ON SILENCE, so the
    /// next sync redials via a fresh probe.</summary>
    private async Task HeartbeatLoop(CancellationToken ct)
    {
        long hb = 25000;
        while (!_stopped)
        {
            try { await Task.Delay(TimeSpan.FromMilliseconds(hb), ct).ConfigureAwait(false); } catch (OperationCanceledException) { break; }
            long now = Environment.TickCount64;
            foreach (Conn c in LiveChannels())
            {
                // With hb = 25000, a channel with nothing received for more than 75000 ms is
                // closed. A silent one can last up to about 100 s, because the check only runs
                // once per beat.
                if (now - c.LastRx > hb * 3) c.Close();                  // dead: silent for 3 beats
                else c.Write(LanProto.Frame(0));                          // idle heartbeat
            }
        }
    }

    /// <summary>A verified, bound channel. One bidirectional channel per peer; sends serialize through
    /// one mutex (frame → write under the lock so frames never interleave).</summary>
    public sealed class Conn
    {
        private readonly LanLink _link;
        private readonly Socket _sock;
        private readonly NetworkStream _stream;
        private int _closed;
        private readonly SemaphoreSlim _write = new(1, 1);

        internal Conn(LanLink link, Socket sock, bool outbound) { _link = link; _sock = sock; Outbound = outbound; _stream = new NetworkStream(sock, ownsSocket: true); }

        public bool Outbound { get; }
        public string? Peer { get; private set; }   // lowercase hex pub; null until a verified exchange
        public bool Closed => Volatile.Read(ref _closed) != 0;
        internal NetworkStream Stream => _stream;
        /// <summary>
        /// This starts at construction, so a fresh channel gets the full three-beat grace period
        /// before it can be reaped.
        /// </summary>
        internal long LastRx = Environment.TickCount64; // heartbeat: anything inbound proves the link is alive

        /// <summary>Ready-to-send whole transport envelope; false = the channel is gone (caller falls
        /// back to the next one). The mutex covers the ENTIRE write so frames never interleave.</summary>
        public bool SendEnvelope(byte[] env) => Write(LanProto.Frame(1, env));

        internal bool Write(byte[] frame)
        {
            if (Closed) return false;
            try
            {
                // This is a blocking wait. Close disposes the stream without taking this
                // semaphore.
                _write.Wait();
                try { _stream.Write(frame); _stream.Flush(); }
                finally { _write.Release(); }
                return true;
            }
            catch (Exception e) when (e is IOException or ObjectDisposedException or SocketException) { Close(); return false; }
        }

        public void Close()
        {
            // Only the first caller gets past this point, so shutdown and OnChannel(false) happen
            // at most once per Conn.
            if (Interlocked.Exchange(ref _closed, 1) != 0) return;
            try { _sock.Shutdown(SocketShutdown.Both); } catch (Exception e) when (e is SocketException or ObjectDisposedException) { }
            _stream.Dispose(); // lock-free: disposing a pending writer's NetworkStream is what unblocks it
            using (_link._liveLock.EnterScope()) _link._live.Remove(this);
            if (Peer != null) { try { _link._host.OnChannel(this, false); } catch (Exception e) when (e is not OutOfMemoryException) { } }
        }

        /// <summary>TOFU binding: the first verified identity is what publishes the channel; binding the same
        /// identity again is a no-op. OnChannel is raised ONLY by THIS body when this call is the one that
        /// actually publishes the verified binding (the capacity guard below can refuse it).</summary>
        internal void Bind(string peerHex)
        {
            if (Peer == peerHex) return;
            bool announce = Peer == null;        // the first verified identity is what makes this a real channel
            Peer = peerHex;
            if (!announce) return;
            using (_link._liveLock.EnterScope())
            {
                // Peer is reset before Close so that Close does not report OnChannel(false) for a
                // channel that was never announced as up.
                if (_link._live.Count >= 16) { Peer = null; Close(); return; }
                _link._live.Add(this);
            }
            try { _link._host.OnChannel(this, true); } catch (Exception e) when (e is not OutOfMemoryException) { }
        }
    }
}
