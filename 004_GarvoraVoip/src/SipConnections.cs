/*
 * Carries SIP signalling to a PBX over a TCP or TLS stream. SocketSipConnector opens the socket.
 * For TLS it wraps the socket in an SslStream that checks the certificate either by system trust
 * or against a pinned fingerprint, then hands the stream to SocketSipConnection. That connection's
 * background thread feeds the bytes it reads into SipStreamFramer and reports messages, keepalive
 * pongs and closure to the SipConnectionSink, while callers write frames under a lock.
 * TracingSipConnector wraps any connector so that every inbound and outbound message is traced
 * with the digest response masked, and failures surface as SipTransportException tagged with a
 * Kind.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Authentication;
using System.Text;
using System.Text.RegularExpressions;

namespace Garvora.Voip;

/// <summary>Ошибка пути к АТС.
/// На <see cref="SipTransportErrorKind.Relay"/> — несёт <b>код отказа</b> (<see cref="RelayFailure"/>) и сторону, разорвавшую поток.</summary>
public sealed class SipTransportException(string message, SipTransportErrorKind kind = SipTransportErrorKind.Generic, Exception? inner = null)
    : Exception(message, inner)
{
    /// <summary>
    /// PinMismatch messages always begin with this text, followed by ": " and the detail.
    /// </summary>
    public const string TlsPinMismatchReason = "TLS certificate pin mismatch";

    public SipTransportErrorKind Kind { get; } = kind;

    /// <summary>Код отказа (<see cref="SipTransportErrorKind.Relay"/>), иначе <c>null</c>.</summary>
    public SignalingFailure? RelayFailure { get; init; }

    /// <summary>Кем разорван поток, если известно — добавляется к разбору отказа.</summary>
    public string? RelayClose { get; init; }

    /// <summary>
    /// Only this factory fills RelayFailure and RelayClose, so exceptions of every other kind leave
    /// both null.
    /// </summary>
    public static SipTransportException Relay(string message, SignalingFailure failure, string? relayClose = null)
        => new(message, SipTransportErrorKind.Relay) { RelayFailure = failure, RelayClose = relayClose };

    public static SipTransportException PinMismatch(string detail)
        => new(TlsPinMismatchReason + ": " + detail, SipTransportErrorKind.TlsPinMismatch);
}

/// <summary>Поточный разборщик SIP кадров над TCP/TLS: накапливает байты и выдаёт готовые кадры по <c>Content-Length</c>.
/// Пустые строки между кадрами (<c>CRLFCRLF</c>, keepalive RFC 5626) дают <see cref="Item.Pong"/>, а не ошибку.
/// Защита от битого потока — <see cref="MaxHead"/>.</summary>
public sealed class SipStreamFramer
{
    public abstract record Item
    {
        public sealed record Message(SipMessage Msg) : Item;
        public sealed record Pong : Item; // keepalive (CRLFCRLF)
        public sealed record Invalid(string Why) : Item; // кадр не разобран или заголовок слишком длинный — вызывающий сам решает
    }

    /// <summary>
    /// Holds bytes across Feed calls, so the tail of an incomplete frame waits here until the rest
    /// arrives.
    /// </summary>
    private readonly List<byte> _buf = [];
    public int Buffered => _buf.Count;

    /// <summary>Сколько байт держим без завершающего заголовок <c>CRLFCRLF</c>, прежде чем сбросить буфер.
    /// Защита от потока, в котором конец заголовка не приходит: иначе буфер рос бы без предела.
    /// Тот же предел действует для тела по <c>Content-Length</c>.</summary>
    public int MaxHead { get; set; } = 64 * 1024;

    /// <summary>
    /// Appends the new bytes, then loops, cutting as many complete frames from the front as the
    /// buffer holds. A single call can return several items or none, and leftover bytes stay
    /// buffered for the next call.
    /// </summary>
    public List<Item> Feed(ReadOnlySpan<byte> bytes)
    {
        foreach (var b in bytes)
        {
            _buf.Add(b);
        }

        var frames = new List<Item>();
        while (true)
        {
            // Пустые строки между кадрами — keepalive (RFC 5626 §3.5.1), не кадр.
            var start = 0;
            // Only leading CR and LF bytes are skipped, and each LF counts as one pong, so
            // "\r\n\r\n" produces two Pong items and a lone "\r\n" produces one.
            while (start < _buf.Count && (_buf[start] == (byte)'\r' || _buf[start] == (byte)'\n'))
            {
                if (_buf[start] == (byte)'\n')
                {
                    frames.Add(new Item.Pong());
                }

                start++;
            }

            if (start > 0)
            {
                _buf.RemoveRange(0, start);
            }

            var head = Find(_buf);
            if (head < 0)
            {
                // With the default 65,536 limit, 65,537 buffered bytes without a CRLFCRLF discard
                // the whole buffer.
                if (_buf.Count > MaxHead)
                {
                    frames.Add(new Item.Invalid($"заголовок длиннее {MaxHead} Б — поток сброшен"));
                    _buf.Clear();
                }

                break;
            }

            var headText = Encoding.UTF8.GetString(_buf.GetRange(0, head).ToArray());
            var len = ContentLength(headText);
            // A negative length only comes from an explicit negative header value, because a
            // missing or unparsable header yields 0. The body is bounded by the same MaxHead limit
            // as the header.
            if (len < 0 || len > MaxHead)
            {
                frames.Add(new Item.Invalid($"Content-Length {len} вне 0…{MaxHead} Б — поток сброшен"));
                _buf.Clear();
                break;
            }

            // Find returns the offset of the blank-line terminator, so the header takes head
            // bytes, the terminator 4 and the body len. With head 200 and Content-Length 50, total
            // is 254, and 230 buffered bytes mean waiting for more.
            var total = head + 4 + len;
            if (_buf.Count < total)
            {
                break;
            }

            // The frame is removed before parsing, so a parse failure becomes an Invalid item and
            // those bytes are not parsed again.
            var body = _buf.GetRange(head + 4, len).ToArray();
            _buf.RemoveRange(0, total);
            try
            {
                frames.Add(new Item.Message(SipMessage.Parse(headText, body)));
            }
            catch (Exception ex)
            {
                frames.Add(new Item.Invalid(ex.Message));
            }
        }

        return frames;
    }

    /// <summary>
    /// Scans from the buffer start on every call and returns the index of the first CR of the first
    /// CRLFCRLF, or -1.
    /// </summary>
    private static int Find(List<byte> hay)
    {
        for (var i = 0; i + 3 < hay.Count; i++)
        {
            if (hay[i] == (byte)'\r' && hay[i + 1] == (byte)'\n' && hay[i + 2] == (byte)'\r' && hay[i + 3] == (byte)'\n')
            {
                return i;
            }
        }

        return -1;
    }

    /// <summary>
    /// Skips the start line and matches header names case-insensitively, including the compact form
    /// "l"; the first match wins, and an unparsable value returns 0 just like an absent header.
    /// </summary>
    internal static int ContentLength(string head)
    {
        foreach (var line in head.Split("\r\n").Skip(1))
        {
            var colon = line.IndexOf(':');
            if (colon >= 0 && line[..colon].Trim().ToLowerInvariant() is "content-length" or "l")
            {
                return int.TryParse(line[(colon + 1)..].Trim(), out var n) ? n : 0;
            }
        }

        return 0;
    }
}

/// <summary>TCP / TLS к АТС через <c>TcpClient</c>: подключение с тайм-аутом, TLS с проверкой цепочки
/// или закреплённого отпечатка сертификата.</summary>
public sealed class SocketSipConnector(int connectTimeoutMs = 10_000) : ISipConnector
{
    public ISipConnection Open(string host, int port, bool tls, string tlsPinSha256, SipConnectionSink sink, Action<string> log)
    {
        // The pin policy is read before any connection, and an Invalid policy is rejected only
        // when TLS is requested.
        var policy = TlsPin.PolicyOf(tlsPinSha256);
        if (tls && policy.Kind == TlsPin.PolicyKind.Invalid)
        {
            // Неверный отпечаток в настройках — отказ сразу, до подключения
            throw SipTransportException.PinMismatch("закреплённый отпечаток «" + tlsPinSha256 + "» — не SHA-256");
        }

        var client = new TcpClient { NoDelay = true };
        try
        {
            // This timer bounds only the TCP connect, and its cancellation becomes a Timeout
            // error. The TLS handshake gets a separate wait of the same length.
            using var cts = new CancellationTokenSource(connectTimeoutMs);
            try
            {
                client.ConnectAsync(host, port, cts.Token).AsTask().GetAwaiter().GetResult();
            }
            catch (OperationCanceledException)
            {
                throw new SipTransportException($"{host}:{port}: нет ответа за {connectTimeoutMs} мс", SipTransportErrorKind.Timeout);
            }

            client.Client.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.KeepAlive, true);
            Stream stream = client.GetStream();
            // The local endpoint is captured from the raw socket and becomes the connection's
            // LocalAddress and LocalPort.
            var local = (IPEndPoint)client.Client.LocalEndPoint!;
            if (tls)
            {
                // Если отпечаток задан — сертификат сверяется с ним; иначе обычная проверка цепочки
                string? pinReject = null;
                // Because leaveInnerStreamOpen is false, disposing the SslStream also closes the
                // network stream.
                var ssl = new SslStream(stream, leaveInnerStreamOpen: false,
                    (_, cert, _, errors) =>
                    {
                        // Under SystemTrust, only a certificate with no policy errors passes.
                        // Otherwise the pin decision alone decides, chain errors are ignored, and
                        // a rejection reason is stored for the catch below.
                        if (policy.Kind == TlsPin.PolicyKind.SystemTrust)
                        {
                            return errors == SslPolicyErrors.None;
                        }

                        var verdict = TlsPin.Decide(cert?.GetRawCertData(), policy);
                        if (!verdict.Accept)
                        {
                            pinReject = verdict.Reason;
                        }

                        return verdict.Accept;
                    });

                try
                {
                    // WaitAsync raises TimeoutException after connectTimeoutMs. The handshake
                    // itself runs with the default token, and the outer catch disposes the client.
                    ssl.AuthenticateAsClientAsync(new SslClientAuthenticationOptions
                    {
                        TargetHost = host,
                        EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                        // Отзыв сертификата не проверяется
                        CertificateRevocationCheckMode = System.Security.Cryptography.X509Certificates.X509RevocationMode.NoCheck,
                    }, default).WaitAsync(TimeSpan.FromMilliseconds(connectTimeoutMs)).GetAwaiter().GetResult();
                }
                catch (Exception ex) when (ex is AuthenticationException or IOException or TimeoutException)
                {
                    // Рукопожатие сорвано отпечатком — сообщаем именно несовпадение
                    if (pinReject is not null)
                    {
                        throw SipTransportException.PinMismatch(pinReject);
                    }

                    throw new SipTransportException($"TLS {host}:{port}: {ex.Message}", SipTransportErrorKind.Tls, ex);
                }

                stream = ssl;
            }

            log($"поток к АТС: {(tls ? "TLS" : "TCP")} {host}:{port}");
            return new SocketSipConnection(client, stream, tls ? "TLS" : "TCP", local, sink, log);
        }
        catch
        {
            // Any failure after the TcpClient exists, including timeouts and pin mismatches,
            // disposes it before rethrowing. On success the client belongs to SocketSipConnection.
            client.Dispose();
            throw;
        }
    }
}

/// <summary>Соединение поверх сокета: фоновый поток читает и разбирает кадры, запись идёт под замком кусками по 1200 Б.</summary>
internal sealed class SocketSipConnection : ISipConnection
{
    private readonly TcpClient _client;
    private readonly Stream _stream;
    private readonly SipConnectionSink _sink;
    private readonly Action<string> _log;
    /// <summary>
    /// Serialises whole writes, so the chunks of concurrent Send and Ping calls never interleave on
    /// the stream.
    /// </summary>
    private readonly Lock _writeLock = new();
    /// <summary>
    /// Shared between the reader thread and callers of Write and Close.
    /// </summary>
    private volatile bool _closed;

    public SocketSipConnection(TcpClient client, Stream stream, string proto, IPEndPoint local, SipConnectionSink sink, Action<string> log)
    {
        _client = client;
        _stream = stream;
        Proto = proto;
        _sink = sink;
        _log = log;
        // An IPv4-mapped address is reported as plain IPv4 before it goes through
        // SipUri.BracketIpv6.
        var addr = local.Address.IsIPv4MappedToIPv6 ? local.Address.MapToIPv4() : local.Address;
        LocalAddress = SipUri.BracketIpv6(addr.ToString());
        LocalPort = local.Port;
        // The reader starts inside the constructor, so sink callbacks can run before Open returns
        // the connection.
        new Thread(ReadLoop) { IsBackground = true, Name = "sip-read" }.Start();
    }

    public string LocalAddress { get; }
    public int LocalPort { get; }
    public string Proto { get; }

    private void ReadLoop()
    {
        // The framer is local to the reader thread, so its buffer needs no lock.
        var framer = new SipStreamFramer();
        var buf = new byte[16 * 1024];
        Exception? reason = null;
        try
        {
            while (!_closed)
            {
                // A read of 0 means the peer ended the stream; the loop exits with reason null,
                // and OnClosed receives null.
                var n = _stream.Read(buf, 0, buf.Length);
                if (n <= 0)
                {
                    break;
                }

                foreach (var item in framer.Feed(buf.AsSpan(0, n)))
                {
                    switch (item)
                    {
                        case SipStreamFramer.Item.Message m:
                            _sink.OnMessage(m.Msg);
                            break;
                        case SipStreamFramer.Item.Pong:
                            _sink.OnPong();
                            break;
                        case SipStreamFramer.Item.Invalid i:
                            _log($"SIP: {i.Why}");
                            break;
                    }
                }
            }
        }
        catch (Exception ex) when (!_closed)
        {
            // Errors raised while still open become the close reason, with AuthenticationException
            // wrapped as a Tls transport error. Errors raised after Close fall into the bare catch
            // and are ignored.
            reason = ex is AuthenticationException ? new SipTransportException(ex.Message, SipTransportErrorKind.Tls, ex) : ex;
        }
        catch
        {
            // закрыли нарочно
        }

        // When Close has already run, OnClosed is not raised, so the sink hears only about
        // closures that Close did not start.
        if (_closed)
        {
            return;
        }

        _closed = true;
        try
        {
            _client.Dispose();
        }
        catch
        {
            /* ошибки закрытия не важны */
        }

        _sink.OnClosed(reason);
    }

    public void Send(SipMessage msg)
    {
        Write(msg.Encode());
    }

    /// <summary>Keepalive потока пустыми строками <c>CRLFCRLF</c> (RFC 5626 §3.5.1).
    /// Ошибка записи не бросается: разрыв заметит цикл чтения.</summary>
    public void Ping()
    {
        try
        {
            Write([(byte)'\r', (byte)'\n', (byte)'\r', (byte)'\n']);
        }
        catch
        {
            // разрыв увидит цикл чтения
        }
    }

    /// <summary>
    /// Checks _closed before taking the lock, then writes in 1200-byte chunks and flushes once;
    /// 3000 bytes go out as 1200, 1200 and 600.
    /// </summary>
    private void Write(byte[] bytes)
    {
        if (_closed)
        {
            throw new SipTransportException("поток закрыт", SipTransportErrorKind.Generic);
        }

        using var _ = _writeLock.EnterScope();

        for (var off = 0; off < bytes.Length; off += 1200)
        {
            _stream.Write(bytes, off, Math.Min(1200, bytes.Length - off));
        }

        _stream.Flush();
    }

    /// <summary>
    /// Disposing the client makes a blocked Read fail, and the reader thread then sees _closed and
    /// exits without calling the sink.
    /// </summary>
    public void Close()
    {
        if (_closed)
        {
            return;
        }

        _closed = true;
        try
        {
            _client.Dispose();
        }
        catch
        {
            /* ошибки закрытия не важны */
        }
    }
}

/// <summary>Обвязка пути к АТС: пишет каждый входящий и исходящий кадр в трассу, скрывая digest-ответ авторизации.</summary>
public sealed class TracingSipConnector(ISipConnector inner, Action<string> trace) : ISipConnector
{
    public ISipConnection Open(string host, int port, bool tls, string tlsPinSha256, SipConnectionSink sink, Action<string> log)
    {
        // Only inbound messages are traced before delivery, while pongs and closure pass straight
        // to the caller's sink.
        var inner2 = new SipConnectionSink(
            m =>
            {
                trace("<<< " + Redact(m));
                sink.OnMessage(m);
            },
            sink.OnPong, sink.OnClosed);
        var c = inner.Open(host, port, tls, tlsPinSha256, inner2, log);
        // Reached only when the inner Open succeeds, so a failed open leaves no stream line in the
        // trace.
        trace($"=== поток {c.Proto} {c.LocalAddress}:{c.LocalPort} → {host}:{port}");
        return new Conn(c, trace);
    }

    internal static string Redact(SipMessage m)
    {
        // Значение response="…" из заголовка авторизации в трассу не попадает
        return Regex.Replace(m.ToString(), "(response=\")[0-9a-fA-F]+(\")", "$1…$2");
    }

    /// <summary>
    /// Forwards every member to the inner connection and traces only Send, before the message is
    /// passed on; Ping and Close are not traced.
    /// </summary>
    private sealed class Conn(ISipConnection c, Action<string> trace) : ISipConnection
    {
        public string LocalAddress => c.LocalAddress;
        public int LocalPort => c.LocalPort;
        public string Proto => c.Proto;

        public void Send(SipMessage msg)
        {
            trace(">>> " + TracingSipConnector.Redact(msg));
            c.Send(msg);
        }

        public void Ping() => c.Ping();

        public void Close() => c.Close();
    }
}
