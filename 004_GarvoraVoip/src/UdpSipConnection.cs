using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>
/// SIP поверх UDP (RFC 3261 §18). Сокет присоединён (Connect) к одному адресу АТС,
/// а не принимает от «любого отправителя». Локальные адрес и порт берутся из этого
/// сокета (<see cref="LocalAddress"/>, <see cref="LocalPort"/>) и идут в Via.
/// На Windows выключен SIO_UDP_CONNRESET: иначе ICMP port unreachable роняет
/// <c>Receive</c> с WSAECONNRESET.
/// Запросы длиннее порога по возможности уходят по TCP (§18.1.1).
/// </summary>
public sealed class UdpSipConnection : ISipConnection
{
    /// <summary>
    /// Порог UDP→TCP (RFC 3261 §18.1.1). Запрос длиннее него отправляется по TCP,
    /// если это возможно. Когда Path MTU неизвестен, RFC называет 1300 байт.
    /// </summary>
    public const int MtuLimit = 1300;

    private const int SioUdpConnReset = -1744830452;

    private readonly string _host;
    private readonly int _port;
    private readonly SipConnectionSink _sink;
    private readonly Action<string> _log;
    private readonly int _mtu;
    private readonly ISipConnector? _tcpFallback;
    private Socket? _socket;
    private volatile bool _closed;
    private volatile ISipConnection? _tcp;
    private long _tcpRefusedAt;

    private UdpSipConnection(string host, int port, SipConnectionSink sink, Action<string> log, int mtu, ISipConnector? tcpFallback)
    {
        _host = host;
        _port = port;
        _sink = sink;
        _log = log;
        _mtu = mtu;
        _tcpFallback = tcpFallback;
    }

    public string LocalAddress { get; private set; } = "0.0.0.0";
    public int LocalPort { get; private set; }
    public string Proto => "UDP";
    public IPEndPoint? Remote { get; private set; }

    // ---------------------------------------------------------------- открытие

    private void Bind(Func<string, IPAddress[]> resolve)
    {
        var addr = resolve(_host).FirstOrDefault()
                   ?? throw new SipTransportException($"{_host}: адрес не найден", SipTransportErrorKind.Generic);
        var socket = new Socket(addr.AddressFamily, SocketType.Dgram, ProtocolType.Udp);
        try
        {
            // Raises the receive buffer to at least 256 KiB but never shrinks a larger system
            // default, so bursts are less likely to be dropped while ReadLoop is busy.
            socket.ReceiveBufferSize = Math.Max(socket.ReceiveBufferSize, 256 * 1024);
            // SIO_UDP_CONNRESET есть только в Windows.
            if (OperatingSystem.IsWindows())
                DisableConnReset(socket);
            // Connect fixes the remote end point, so only datagrams from the exchange reach
            // Receive. The OS also picks the local address and port read below.
            socket.Connect(new IPEndPoint(addr, _port));
        }
        catch
        {
            socket.Dispose();
            throw;
        }

        _socket = socket;
        Remote = new IPEndPoint(addr, _port);
        var local = (IPEndPoint)socket.LocalEndPoint!;
        // An IPv4-mapped address is turned back into plain IPv4 for Via.
        var ip = local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address;
        LocalAddress = SipUri.BracketIpv6(ip.ToString());
        LocalPort = local.Port;
        // A background thread never keeps the process alive. It reads the local socket, not
        // _socket.
        new Thread(() => ReadLoop(socket)) { IsBackground = true, Name = "sip-udp-rx" }.Start();
    }

    /// <summary>
    /// Выключает <c>SIO_UDP_CONNRESET</c>: с ним ICMP port unreachable после отправки
    /// роняет <see cref="Socket.Receive(byte[])"/>.
    /// </summary>
    private static void DisableConnReset(Socket s)
    {
        try { s.IOControl(SioUdpConnReset, new byte[4], null); }
        catch { /* не каждый стек знает этот код — не повод падать */ }
    }

    // -------------------------------------------------------------- ISipConnection

    public void Send(SipMessage msg)
    {
        var socket = _socket ?? throw new SipTransportException("транспорт не подключён", SipTransportErrorKind.Generic);
        if (_closed) throw new SipTransportException("поток закрыт", SipTransportErrorKind.Generic);
        var data = msg.Encode();

        // Only requests move to TCP; responses always go by UDP. If TCP is not available, the
        // request falls through to a datagram below.
        if (msg.IsRequest && data.Length > _mtu && SendOverTcp(msg))
            return;

        _log($">>> {msg.StartLine} ({data.Length} Б, UDP)");
        try
        {
            socket.Send(data);
        }
        catch (SocketException e) when (e.SocketErrorCode is SocketError.ConnectionRefused or SocketError.ConnectionReset)
        {
            // ICMP port unreachable — не разрыв, только пишем в лог.
            _log("UDP: порт АТС недоступен (ICMP)");
        }
        catch (Exception e) when (e is SocketException or ObjectDisposedException)
        {
            throw new SipTransportException($"UDP: {e.Message}", SipTransportErrorKind.Generic, e);
        }
    }

    /// <summary>
    /// Большой запрос по TCP (RFC 3261 §18.1.1) к тому же хосту и порту. Верхний Via
    /// переписывается на TCP и локальный адрес TCP-соединения. Если TCP не поднялся,
    /// следующую минуту большие запросы идут датаграммами.
    /// </summary>
    private bool SendOverTcp(SipMessage msg)
    {
        var factory = _tcpFallback;
        if (factory is null) return false;
        var now = Environment.TickCount64;
        // After a failed TCP open, big requests go by UDP for 60 000 ms. Zero in _tcpRefusedAt
        // means no refusal is recorded.
        if (_tcpRefusedAt != 0 && now - _tcpRefusedAt < 60_000) return false;

        var tcp = _tcp;
        if (tcp is null)
        {
            try
            {
                tcp = factory.Open(_host, _port, tls: false, tlsPinSha256: null,
                    new SipConnectionSink(m => { if (!_closed) _sink.OnMessage(m); },
                        () => { }, _ => _tcp = null),
                    _log);
                _tcp = tcp;
            }
            catch (Exception e)
            {
                _log($"UDP: большой запрос, TCP не поднялся ({e.GetType().Name}) — шлём датаграммой");
                _tcpRefusedAt = now;
                return false;
            }
        }

        var rewritten = SipMessage.Parse(msg.ToString());
        var vias = rewritten.HeaderAll("Via");
        if (vias.Count > 0)
        {
            // Only the sent-by part before the first ';' is replaced, so parameters such as branch
            // stay. A top Via that is not UDP is left as it is.
            var top = TopViaUdp.Replace(vias[0], $"SIP/2.0/TCP {tcp.LocalAddress}:{tcp.LocalPort}", count: 1);
            // All Via headers are removed and put back at the front in their original order, with
            // the first one rewritten.
            rewritten.Remove("Via");
            rewritten.Headers.Insert(0, ("Via", top));
            for (var i = 1; i < vias.Count; i++)
                rewritten.Headers.Insert(i, ("Via", vias[i]));
        }
        try
        {
            tcp.Send(rewritten);
            _log($"UDP: запрос {rewritten.Encode().Length} Б ушёл по TCP (§18.1.1)");
            return true;
        }
        catch
        {
            // A failed TCP send sets no refusal window. This request goes by UDP, and the next big
            // one tries a fresh TCP connection.
            _tcp = null;
            return false;
        }
    }

    /// <summary>CRLFCRLF (RFC 5626) — заодно держит пинхолы NAT.</summary>
    public void Ping()
    {
        if (_closed) return;
        var s = _socket;
        if (s is null) return;
        try { s.Send(Crlf2); }
        catch { /* keep-alive не должен ронять звонок */ }
    }

    public void Close()
    {
        if (_closed) return;
        // Set before disposing, so the Receive failure that Dispose causes is not reported as a
        // transport loss.
        _closed = true; // ReadLoop выйдет после Close — и без OnClosed
        try { _socket?.Dispose(); } catch { /* освобождение сокета — best-effort */ }
        try { _tcp?.Close(); } catch { /* TCP-канал был лишь запасным */ }
    }

    // ---------------------------------------------------------------- приём

    private void ReadLoop(Socket s)
    {
        // 65535 bytes holds any UDP payload, so a datagram is never cut.
        var buf = new byte[65535];
        Exception? ioError = null;
        while (!_closed)
        {
            int len;
            try { len = s.Receive(buf); }
            catch (SocketException e)
                when (e.SocketErrorCode is SocketError.ConnectionReset or SocketError.ConnectionRefused)
            {
                continue; // ICMP port unreachable разбудил Receive — не разрыв
            }
            catch (Exception e)
            {
                if (!_closed) ioError = e;
                break;
            }

            var msg = ParseDatagram(buf, len);
            if (msg is null) continue;
            // Close may have happened during Receive; nothing is delivered after it.
            if (_closed) break;
            _log("<<< " + msg.StartLine + " (UDP)");
            // A throwing sink is only logged, and the loop keeps reading.
            try { _sink.OnMessage(msg); }
            catch (Exception e) { _log("UDP: приёмник: " + e.Message); }
        }
        // OnClosed fires only for a real read error, never after Close.
        if (!_closed) _sink.OnClosed(ioError);
    }

    private SipMessage? ParseDatagram(byte[] buf, int len)
    {
        // Пустая датаграмма или одни CRLF — keep-alive (RFC 5626).
        var allCrlf = true;
        for (var i = 0; i < len; i++)
            if (buf[i] != 0x0D && buf[i] != 0x0A) { allCrlf = false; break; }
        // A zero-length datagram also counts as keep-alive, because the loop does not run and
        // allCrlf stays true.
        if (len == 0 || allCrlf)
        {
            _sink.OnPong();
            return null;
        }
        // SIP-сообщение начинается с буквы. Датаграмма с первым байтом ниже 0x40
        // (бинарные данные) молча отбрасывается.
        if ((buf[0] & 0xC0) == 0) return null;
        try { return Decode(buf, len); }
        catch (Exception e)
        {
            _log("UDP: битое сообщение: " + e.Message);
            return null;
        }
    }

    /// <summary>
    /// Разбор датаграммы (RFC 3261 §18.3, компактная форма §7.3.3).
    /// Длина тела берётся из Content-Length, без него — до конца датаграммы;
    /// байты сверх заявленной длины отбрасываются. Если длина заявлена больше
    /// пришедшего — <see cref="FormatException"/>.
    /// </summary>
    public static SipMessage Decode(byte[] buf, int len)
    {
        var end = -1;
        for (var i = 0; i + 3 < len; i++)
            if (buf[i] == 13 && buf[i + 1] == 10 && buf[i + 2] == 13 && buf[i + 3] == 10)
            {
                end = i;
                break;
            }
        // An end of 0 means the datagram starts with CRLFCRLF and has no start line.
        if (end <= 0) throw new FormatException("нет конца заголовков");

        var head = Encoding.UTF8.GetString(buf, 0, end);
        var avail = len - end - 4;
        var m = ContentLengthRe.Match(head);
        // A value too large for int makes int.Parse throw, and ParseDatagram logs it as a broken
        // message.
        int? wanted = m.Success ? int.Parse(m.Groups[1].Value) : null;
        if (wanted > avail)
            throw new FormatException($"Content-Length {wanted} больше датаграммы ({avail})");

        // Example: len 120 with headers ending at 80 gives avail 36. Content-Length 30 keeps 30
        // body bytes and drops the last 6.
        var take = wanted ?? avail;
        var body = buf.AsSpan(end + 4, take).ToArray();
        return SipMessage.Parse(head, body);
    }

    // ------------------------------------------------------------------ открытие

    /// <summary>
    /// Открывает UDP-транспорт, обёрнутый транзакционным слоем
    /// (<see cref="TransactionalSipConnection"/>). Имя хоста резолвится с таймаутом 5 с.
    /// </summary>
    public static ISipConnection Open(
        string host, int port, SipConnectionSink sink, Action<string> log,
        SipTimers? timers = null, ITxScheduler? scheduler = null,
        Func<string, IPAddress[]>? resolve = null, int mtuLimit = MtuLimit,
        ISipConnector? tcpFallback = null)
    {
        var resolver = resolve ?? ResolveSystem;
        Func<SipConnectionSink, ISipConnection> opener =
            inner =>
            {
                // Built inside the opener so the transport gets the transaction layer's sink, not
                // the caller's.
                var connection = new UdpSipConnection(host, port, inner, log, mtuLimit, tcpFallback ?? new SocketSipConnector(10000));
                connection.Bind(resolver);
                return connection;
            };
        return TransactionalSipConnection.Wrap(
            sink, reliable: false, timers ?? new SipTimers(500, 4000, 5000), scheduler ?? SystemTxScheduler.Instance,
            opener);
    }

    private static IPAddress[] ResolveSystem(string host)
    {
        if (IPAddress.TryParse(host.Trim('[', ']'), out var ip))
            return [ip];
        try
        {
            // Blocks the caller for at most 5 s. The timeout stops only the wait, not the lookup
            // itself.
            return [.. Dns.GetHostAddressesAsync(host).WaitAsync(TimeSpan.FromSeconds(5)).GetAwaiter().GetResult()
                .OrderBy(a => a.AddressFamily == AddressFamily.InterNetwork ? 0 : 1)];
        }
        catch (TimeoutException)
        {
            throw new SipTransportException($"{host}: DNS не ответил за 5 с", SipTransportErrorKind.Timeout);
        }
        catch (SocketException e)
        {
            throw new SipTransportException($"{host}: {e.Message}", SipTransportErrorKind.Generic, e);
        }
    }

    private static readonly byte[] Crlf2 = "\r\n\r\n"u8.ToArray();

    private static readonly Regex TopViaUdp = new(
        @"^SIP/2\.0/UDP\s+[^;]+",
        RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    private static readonly Regex ContentLengthRe = new(
        @"^(?:content-length|l)\s*:\s*(\d+)",
        RegexOptions.IgnoreCase | RegexOptions.Multiline | RegexOptions.CultureInvariant);
}
