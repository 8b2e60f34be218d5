/*
 * Advertises one local peer instance over multicast DNS and keeps a cache of other instances of
 * the same service seen on the LAN. The constructor opens a shared UDP socket, then starts two
 * background tasks: one sends periodic PTR queries, and the other reads every datagram and either
 * answers queries with our records or absorbs responses into the caches. Advertise swaps the
 * announced instance and sends goodbyes for the old one, while Adverts joins the PTR, SRV, TXT and
 * address caches into visible peers. One lock guards both the advert state and the caches, because
 * the receive task and callers run on different threads.
 */
using System.Collections.Concurrent;
using System.Net;
using System.Net.NetworkInformation;
using System.Net.Sockets;

// Безконфиг-искатель p2p-пиров в LAN: multicast UDP 224.0.0.251:5353 с DNS/RFC6762.
// Ограничения: одна подсеть (multicast не ходит через маршрутизаторы).
namespace Garvora.Peer;

public sealed class PeerMdns : IDisposable
{
    public static readonly IPAddress MdnsGroup = IPAddress.Parse("224.0.0.251");
    public const string ServiceType = "_garvora-p2p._tcp.local";
    public const int MdnsPort = 5353;

    public sealed record Options
    {
        public int Port { get; init; } = MdnsPort;
        public IPAddress Group { get; init; } = MdnsGroup;
        /// <summary>
        /// TTL in seconds placed on every record we announce or answer with; goodbyes use 0
        /// instead.
        /// </summary>
        public uint Ttl { get; init; } = 120;

        // Период перезапроса PTR после первых быстрых запросов.
        public long RefreshMs { get; init; } = 10_000;
        public Action<string>? Log { get; init; }
        // Юникаст-адреса для объявления (IPv4 и IPv6); null — адреса всех поднятых не-loopback интерфейсов.
        public Func<IReadOnlyList<IPAddress>>? Addresses { get; init; }
    }

    /// <summary>
    /// One visible peer: its full instance name, its parsed TXT pairs, and one endpoint per live
    /// address of its SRV host, all on the SRV port.
    /// </summary>
    public sealed record Seen(
        string Instance, IReadOnlyDictionary<string, string> Txt, IReadOnlyList<IPEndPoint> Endpoints);

    private readonly Lock _lock = new();
    private readonly Options _opt;
    private readonly Socket? _socket;
    private readonly CancellationTokenSource _cts = new();

    private string? _instance, _host;
    private Dictionary<string, string>? _txt;
    private int _port;
    /// <summary>
    /// Incremented on every Advertise call, including withdrawals, so an AnnounceAsync started
    /// earlier sees a mismatch and stops.
    /// </summary>
    private int _adVersion;
    private bool _closed;

    // Кэш ограничен: не более 256 записей каждого вида.
    // TTL записей ограничен сверху: экземпляр, не приславший goodbye, исчезает через ≤75 мин.
    // Пакеты парсит одна задача, но Advertise может вызвать из другого потока ⇒ нужен лок.
    private const int CacheMax = 256;
    /// <summary>
    /// 4500 s caps any received TTL, which is the 75 minute bound mentioned above.
    /// </summary>
    private const long TtlMaxSec = 4500;
    /// <summary>
    /// Instance name (PTR target) to expiry, measured on the Environment.TickCount64 clock in
    /// milliseconds.
    /// </summary>
    private readonly Dictionary<string, long> _ptr = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Keyed by instance name; Host is the key used to look up addresses in _addr.
    /// </summary>
    private readonly Dictionary<string, (string Host, int Port, long Expires)> _srv = new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Dictionary<string, string> Txt, long Expires)> _txtCache = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Host name to a per-address expiry, so each A/AAAA address of a host ages out on its own.
    /// </summary>
    private readonly Dictionary<string, Dictionary<IPAddress, long>> _addr = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Set only when the socket fails to open; in that case no background tasks run, and every send
    /// quietly does nothing.
    /// </summary>
    public string? Error { get; }
    /// <summary>
    /// Raised on the receive task after the lock is released; exceptions thrown by handlers are
    /// swallowed, except OutOfMemoryException.
    /// </summary>
    public event Action? Changed;

    public PeerMdns(Options? options = null)
    {
        _opt = options ?? new Options();
        try { _socket = Open(); }
        catch (Exception ex) when (ex is SocketException or PlatformNotSupportedException)
        {
            // The constructor returns without throwing, so callers must check Error to learn that
            // discovery is inactive.
            Error = ex.GetType().Name; _opt.Log?.Invoke("p2p mdns: сокет не открылся"); return;
        }
        _ = Task.Run(() => ReceiveLoop(_cts.Token));
        _ = Task.Run(() => BrowseLoop(_cts.Token));
    }

    /// <summary>Заменить объявление (TXT + порт) и разослать его с повтором (0–1 с).
    /// <paramref name="txt"/> == null ⇒ снять объявление и разослать goodbye-пакет.</summary>
    public void Advertise(IReadOnlyDictionary<string, string>? txt, int port)
    {
        List<MdnsWire.Rr>? goodbye;
        int version;
        lock (_lock)
        {
            if (_closed) return;
            // Goodbyes are built from the old records with TTL 0 before the state is replaced, so
            // they name the instance being withdrawn.
            goodbye = _instance != null ? Records(0) : null;
            // A non-positive port is treated like a null txt, meaning a withdrawal.
            if (txt == null || port <= 0) { _instance = null; _txt = null; }
            else
            {
                // Every successful call picks a fresh random instance and host name, so peers see
                // a re-advertisement as a new instance once the old one's goodbye arrives.
                var hex = P2pBytes.Hex(P2pBytes.Random(4));
                _instance = $"cp-{hex}.{ServiceType}";
                _host = $"cp-{hex}.local";
                _txt = new Dictionary<string, string>(txt, StringComparer.Ordinal);
                _port = port;
            }
            // Номер версии — чтобы устаревшая задача announce не дослала пакеты после
            // повторного Advertise (или снятия объявления).
            version = ++_adVersion;
        }
        if (goodbye != null) _ = SendAsync(MdnsWire.Response(goodbye));
        // Fire-and-forget; the version captured under the lock ties this announce run to this call
        // only.
        if (txt != null && port > 0) _ = AnnounceAsync(version);
    }

    /// <summary>Видимые пиры: с неистёкшими PTR, SRV с портом, TXT и хотя бы одним адресом; свой экземпляр исключён.</summary>
    public IReadOnlyList<Seen> Adverts
    {
        get
        {
            var now = Environment.TickCount64;
            using var _ = _lock.EnterScope();
            var res = new List<Seen>();
            foreach (var (inst, ptrExp) in _ptr)
            {
                // Our own announcements come back through multicast loopback, so the current
                // instance is skipped here.
                if (ptrExp <= now || string.Equals(inst, _instance, StringComparison.OrdinalIgnoreCase)) continue;
                if (!_srv.TryGetValue(inst, out var srv) || srv.Expires <= now || srv.Port <= 0) continue;
                if (!_txtCache.TryGetValue(inst, out var t) || t.Expires <= now) continue;
                var eps = _addr.TryGetValue(srv.Host, out var addrs)
                    ? addrs.Where(x => x.Value > now).Select(x => new IPEndPoint(x.Key, srv.Port)).ToList()
                    : [];
                if (eps.Count > 0) res.Add(new Seen(inst, t.Txt, eps));
            }
            return res;
        }
    }

    /// <summary>Открыть сокет: порт 5353 общий (Bind без эксклюзивного доступа), вступление в группу
    /// на IPv4-адресах поднятых интерфейсов с multicast, TTL multicast = 255, петлевая доставка включена.</summary>
    private Socket Open()
    {
        var sock = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // Must be set before Bind so other mDNS responders on the host can share port 5353.
            sock.ExclusiveAddressUse = false;
            sock.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.IpTimeToLive, true);
            sock.Bind(new IPEndPoint(IPAddress.Any, _opt.Port));
            // A multicast TTL of 255 is what RFC 6762 expects on mDNS packets.
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 255);
            // Loopback lets instances on the same machine discover each other.
            sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastLoopback, true);
            var joined = 0;
            // Joining per interface address lets queries arrive on every multicast-capable IPv4
            // interface; a failure on one address only skips that address.
            foreach (var ip in LocalV4())
                try
                {
                    sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_opt.Group, ip));
                    joined++;
                }
                // ReSharper disable once EmptyGeneralCatchClause
                catch (SocketException) { }

            // Ни на одном адресе вступить не удалось — вступление без указания интерфейса.
            if (joined == 0) sock.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.AddMembership, new MulticastOption(_opt.Group));
            return sock;
        }
        catch { sock.Dispose(); throw; }
    }

    /// <summary>IPv4-адреса поднятых интерфейсов с поддержкой multicast.</summary>
    private static IEnumerable<IPAddress> LocalV4()
    {
        NetworkInterface[] all;
        try { all = NetworkInterface.GetAllNetworkInterfaces(); }
        catch (NetworkInformationException) { yield break; }
        foreach (var n in all)
        {
            if (n.OperationalStatus != OperationalStatus.Up || !n.SupportsMulticast) continue;
            var props = n.GetIPProperties();
            foreach (var a in props.UnicastAddresses)
                if (a.Address.AddressFamily == AddressFamily.InterNetwork)
                    yield return a.Address;
        }
    }

    private IReadOnlyList<IPAddress> MyAddresses()
    {
        // A caller-supplied provider replaces discovery completely; it runs under the lock,
        // because Records is called with the lock held.
        if (_opt.Addresses != null) return _opt.Addresses();
        var list = new List<IPAddress>();
        try
        {
            foreach (var n in NetworkInterface.GetAllNetworkInterfaces())
            {
                if (n.OperationalStatus != OperationalStatus.Up || n.NetworkInterfaceType == NetworkInterfaceType.Loopback) continue;
                foreach (var a in n.GetIPProperties().UnicastAddresses)
                    if (a.Address.AddressFamily == AddressFamily.InterNetwork ||
                        (a.Address.AddressFamily == AddressFamily.InterNetworkV6 && !a.Address.IsIPv6LinkLocal))
                        list.Add(a.Address);
            }
        }
        // Сбой перечисления интерфейсов — объявляем без адресов.
        catch (NetworkInformationException) { }
        return list;
    }

    /// <summary>
    /// Callers hold the lock. The result is empty when nothing is advertised, which makes Answer
    /// send nothing and goodbyes unnecessary.
    /// </summary>
    private List<MdnsWire.Rr> Records(uint ttl)
    {
        var rr = new List<MdnsWire.Rr>();
        if (_instance == null || _host == null || _txt == null) return rr;
        rr.Add(new MdnsWire.Rr(ServiceType, MdnsWire.Ptr, ttl, false, _instance));
        rr.Add(new MdnsWire.Rr(_instance, MdnsWire.Srv, ttl, true, _host, (ushort)_port));
        // TXT entries go out as key=value strings, the same form Absorb splits on the first '='.
        rr.Add(new MdnsWire.Rr(_instance, MdnsWire.Txt, ttl, true, Txt: _txt.Select(kv => kv.Key + "=" + kv.Value).ToList()));
        foreach (var ip in MyAddresses())
            rr.Add(new MdnsWire.Rr(_host, ip.AddressFamily == AddressFamily.InterNetwork ? MdnsWire.A : MdnsWire.Aaaa, ttl, true, Addr: ip));
        return rr;
    }

    // Объявление рассылается дважды с интервалом 1 с.
    private async Task AnnounceAsync(int version)
    {
        // The records are rebuilt on each pass, so address changes between the two sends are
        // picked up.
        for (var i = 0; i < 2; i++)
        {
            List<MdnsWire.Rr> rr;
            lock (_lock)
            {
                if (_closed || version != _adVersion) return;
                rr = Records(_opt.Ttl);
            }
            await SendAsync(MdnsWire.Response(rr)).ConfigureAwait(false);
            // Cancellation comes from Dispose and ends the run without a second send.
            try { await Task.Delay(1000, _cts.Token).ConfigureAwait(false); }
            catch (OperationCanceledException) { return; }
        }
    }

    private async Task SendAsync(byte[] pkt, EndPoint? to = null)
    {
        if (_socket == null) return;
        // With no endpoint given, the packet goes to the configured multicast group and port.
        try { await _socket.SendToAsync(pkt, SocketFlags.None, to ?? new IPEndPoint(_opt.Group, _opt.Port)).ConfigureAwait(false); }
        // ReSharper disable once EmptyGeneralCatchClause
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException) { }
    }

    private async Task BrowseLoop(CancellationToken ct)
    {
        // Паузы между первыми запросами: 0 (не меньше 200 мс), 1 и 2 с, дальше — RefreshMs.
        long[] delays = [0, 1000, 2000];
        var i = 0;
        while (!ct.IsCancellationRequested)
        {
            // Example with defaults: queries go out at about 0 s, 0.2 s, 1.2 s and 3.2 s, then
            // every 10 s.
            await SendAsync(MdnsWire.Query((ServiceType, MdnsWire.Ptr))).ConfigureAwait(false);
            var d = i < delays.Length ? delays[i] : _opt.RefreshMs;
            i++;
            try { await Task.Delay(TimeSpan.FromMilliseconds(Math.Max(d, 200)), ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
        }
    }

    private async Task ReceiveLoop(CancellationToken ct)
    {
        var buf = new byte[9000];
        while (!ct.IsCancellationRequested && _socket != null)
        {
            SocketReceiveFromResult res;
            // Receive errors are skipped so one bad datagram does not end discovery; the loop
            // exits only on cancellation.
            try { res = await _socket.ReceiveFromAsync(buf, SocketFlags.None, new IPEndPoint(IPAddress.Any, 0), ct).ConfigureAwait(false); }
            catch (Exception ex) when (ex is SocketException or ObjectDisposedException or OperationCanceledException)
            { if (ct.IsCancellationRequested) break; continue; }
            // The slice copies the received bytes, so the parsed message does not depend on the
            // buffer being reused next time.
            var msg = MdnsWire.Parse(buf[..res.ReceivedBytes]);
            if (msg == null) continue;
            // Queries are answered inline before the next receive, so a slow send delays absorbing
            // responses.
            if (!msg.Response) await Answer(msg, res.RemoteEndPoint).ConfigureAwait(false);
            else Absorb(msg);
        }
    }

    /// <summary>Ответить на запрос своими записями, если они в нём спрошены. Запросу не с порта
    /// mDNS ответ уходит на адрес отправителя, иначе — в multicast-группу.</summary>
    private async Task Answer(MdnsWire.Msg m, EndPoint from)
    {
        List<MdnsWire.Rr> ans;
        lock (_lock)
        {
            if (_instance == null) return;
            var rr = Records(_opt.Ttl);
            ans = [];
            foreach (var (name, type) in m.Questions)
            {
                // A PTR question for our service type returns the full set (PTR, SRV, TXT and
                // addresses) so the asker can resolve us from one reply.
                if (type == MdnsWire.Ptr && string.Equals(name, ServiceType, StringComparison.OrdinalIgnoreCase)) { ans = rr; break; }
                // Type 255 matches any type for that name, and repeated questions can add the same
                // record twice.
                ans.AddRange(rr.Where(x => string.Equals(x.Name, name, StringComparison.OrdinalIgnoreCase) && (x.Type == type || type == 255)));
            }
        }
        if (ans.Count == 0) return;
        // A source port other than 5353 marks a one-shot querier that only listens on its own
        // port, so the reply is sent to it directly.
        await SendAsync(MdnsWire.Response(ans), from is IPEndPoint ep && ep.Port != _opt.Port ? from : null).ConfigureAwait(false);
    }

    /// <summary>Выбросить истёкшие записи, когда суммарный размер кэша достиг CacheMax.</summary>
    private void PruneLocked(long now)
    {
        // Pruning runs only once the four caches together hold 256 or more entries; below that,
        // expired entries stay until they are overwritten.
        if (_ptr.Count + _srv.Count + _txtCache.Count + _addr.Count < CacheMax) return;
        foreach (var k in _ptr.Where(x => x.Value < now).Select(x => x.Key).ToList()) _ptr.Remove(k);
        foreach (var k in _srv.Where(x => x.Value.Expires < now).Select(x => x.Key).ToList()) _srv.Remove(k);
        foreach (var k in _txtCache.Where(x => x.Value.Expires < now).Select(x => x.Key).ToList()) _txtCache.Remove(k);
        foreach (var (k, m) in _addr.ToList())
        {
            // Address maps left empty are removed, so the _addr count reflects live hosts.
            foreach (var x in m.Where(x => x.Value < now).Select(x => x.Key).ToList()) m.Remove(x);
            if (m.Count == 0) _addr.Remove(k);
        }
    }

    /// <summary>Записи ответов → кэш с истечением по TTL. PTR принимаются только для нашего сервиса.</summary>
    private void Absorb(MdnsWire.Msg m)
    {
        var now = Environment.TickCount64;
        var changed = false;
        lock (_lock)
        {
            PruneLocked(now);
            foreach (var x in m.Records)
            {
                // TTL 0 (a goodbye) expires the record right away, because Adverts drops expiry <=
                // now. Example: TTL 120 gives now + 120000 ms, while TTL 10000 is clamped to 4500
                // s.
                var exp = x.Ttl == 0 ? now : now + Math.Min(x.Ttl, TtlMaxSec) * 1000;
                // При переполненном кэше новые записи отбрасываются, известные обновляются.
                switch (x.Type)
                {
                    // The cap counts keys per cache; for addresses it limits host names, not the
                    // addresses under one host.
                    case MdnsWire.Ptr: if (_ptr.Count >= CacheMax && x.Target is { } pk0 && !_ptr.ContainsKey(pk0)) continue; break;
                    case MdnsWire.Srv: if (_srv.Count >= CacheMax && !_srv.ContainsKey(x.Name)) continue; break;
                    case MdnsWire.Txt: if (_txtCache.Count >= CacheMax && !_txtCache.ContainsKey(x.Name)) continue; break;
                    case MdnsWire.A or MdnsWire.Aaaa: if (_addr.Count >= CacheMax && !_addr.ContainsKey(x.Name)) continue; break;
                }
                switch (x.Type)
                {
                    case MdnsWire.Ptr:
                        // A PTR for any other service name is ignored, so _ptr holds only
                        // instances of our service.
                        if (!string.Equals(x.Name, ServiceType, StringComparison.OrdinalIgnoreCase) || x.Target is not { } pk) break;
                        // A goodbye counts as a change, so listeners re-read Adverts and see the
                        // peer disappear.
                        changed |= !_ptr.ContainsKey(pk) || x.Ttl == 0;
                        _ptr[pk] = exp;
                        break;
                    case MdnsWire.Srv:
                        if (x.Target is not { } sk) break;
                        // Only a newly seen SRV name counts as a change, so a port or host change
                        // on a known instance raises no event.
                        changed |= !_srv.ContainsKey(x.Name);
                        _srv[x.Name] = (sk, x.Port, exp);
                        break;
                    case MdnsWire.Txt:
                        var map = new Dictionary<string, string>(StringComparer.Ordinal);
                        foreach (var t in x.Txt ?? [])
                        {
                            var eq = t.IndexOf('=');
                            // Entries without '=' or with an empty key are dropped, and for
                            // duplicate keys the last one wins.
                            if (eq > 0) map[t[..eq]] = t[(eq + 1)..];
                        }
                        // A TXT refresh raises Changed only when its key/value content differs
                        // from the cached map.
                        changed |= !_txtCache.TryGetValue(x.Name, out var prev) || !prev.Txt.SequenceEqual(map);
                        _txtCache[x.Name] = (map, exp);
                        break;
                    case MdnsWire.A or MdnsWire.Aaaa:
                        if (x.Addr is not { } ip) break;
                        if (!_addr.TryGetValue(x.Name, out var set)) _addr[x.Name] = set = new();
                        changed |= !set.ContainsKey(ip);
                        set[ip] = exp;
                        break;
                }
            }
        }
        if (changed)
        {
            try { Changed?.Invoke(); }
            // ReSharper disable once EmptyGeneralCatchClause
            catch (Exception ex) when (ex is not OutOfMemoryException) { }
        }
    }

    public void Dispose()
    {
        List<MdnsWire.Rr>? goodbye = null;
        lock (_lock)
        {
            // Setting _closed first stops Advertise and any running AnnounceAsync from sending
            // after shutdown begins.
            if (_closed) return;
            _closed = true;
            if (_instance != null) goodbye = Records(0);
        }
        if (goodbye != null)
            try { SendAsync(MdnsWire.Response(goodbye)).Wait(TimeSpan.FromSeconds(2)); }
            catch (AggregateException) { }
        try { _cts.Cancel(); } catch (ObjectDisposedException) { }
        _socket?.Dispose();
    }
}
