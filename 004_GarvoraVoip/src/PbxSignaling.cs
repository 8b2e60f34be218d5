/*
 * Opens SIP signaling to the PBX over secure WebSockets and falls back to a cloud relay.
 * CwsPbxSocket connects in the background and tries the endpoint's IPs before its host name. It
 * lets the endpoint decide on the server certificate, assembles incoming messages up to a size
 * limit and drains a bounded send queue on a writer task. It reports its end at most once through
 * PbxSocketEvents. SipWssConnection blocks until that socket opens or fails, then turns each text
 * frame into a SipMessage for the sink. PbxSignalingLadder tries this direct path unless a refusal
 * or pin mismatch has paused it, and otherwise asks the cloud connector.
 */
using System.Globalization;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading.Channels;

namespace Garvora.Voip;

/// <summary>Фабрика WSS-линков к АТС на ClientWebSocket: TLS с проверкой сертификата
/// через endpoint, хэндшейк ограничен по времени.</summary>
public sealed class ClientWebSocketPbxSockets : IPbxSocketFactory
{
    /// <summary>Предел собранного входящего кадра, байт.</summary>
    public const int MaxFrameBytes = 65_548;
    private readonly int _handshakeTimeoutMs;

    /// <summary>
    /// One timeout drives both the TCP connect timeout and the cancel-after on the whole WebSocket
    /// handshake.
    /// </summary>
    public ClientWebSocketPbxSockets(int handshakeTimeoutMs = 6000) => _handshakeTimeoutMs = handshakeTimeoutMs;

    /// <summary>
    /// Returns as soon as the handshake task is started. Success or failure arrives later through
    /// OnOpen or OnEnd.
    /// </summary>
    public IPbxSocket Open(PbxWssEndpoint ep, string path, string subprotocol, PbxSocketEvents events)
    {
        var s = new CwsPbxSocket(events);
        s.Start(ep, path, subprotocol, _handshakeTimeoutMs);
        return s;
    }
}

/// <summary>Сокет АТС на ClientWebSocket: сборка входящих кадров, ограниченная очередь
/// на отправку (переполнение закрывает линк), таймаут записи 10 с.</summary>
internal sealed class CwsPbxSocket : IPbxSocket
{
    private PbxSocketEvents _events;
    private readonly ClientWebSocket _ws;
    private readonly CancellationTokenSource _cts;
    private readonly Channel<(WebSocketMessageType Type, byte[] Bytes)> _out;
    private readonly Lock _lock = new();
    private HttpMessageInvoker? _invoker;
    /// <summary>
    /// Both flags change only under _lock. _ended flips once, and _opened is set only while _ended
    /// is still false.
    /// </summary>
    private bool _opened, _ended;
    private const int _maxFrame = ClientWebSocketPbxSockets.MaxFrameBytes;

    public CwsPbxSocket(PbxSocketEvents events)
    {
        _events = events;
        _ws = new ClientWebSocket();
        _cts = new CancellationTokenSource();
        // The queue holds 256 entries in Wait mode, so TryWrite returns false once it is full
        // instead of blocking. Enqueue treats that as a fatal overflow.
        _out = Channel.CreateBounded<(WebSocketMessageType, byte[])>(
            new BoundedChannelOptions(256) { FullMode = BoundedChannelFullMode.Wait });
    }

    public void Start(PbxWssEndpoint ep, string path, string subprotocol, int timeoutMs)
    {
        // The certificate callback sets this when the endpoint refuses the certificate. A
        // handshake failure with it set is reported as a pin mismatch, with this text as the
        // detail.
        string? pinReject = null;
        var handler = new SocketsHttpHandler
        {
            ConnectTimeout = TimeSpan.FromMilliseconds(timeoutMs),
            UseProxy = false,
            // имя сервера для TLS: public_ca_name, иначе host
            SslOptions =
            {
                TargetHost = ep.PublicCaName ?? ep.Host,
                EnabledSslProtocols = SslProtocols.Tls12 | SslProtocols.Tls13,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck,
                RemoteCertificateValidationCallback = (_, cert, _, errors) =>
                {
                    // The endpoint's decision replaces default validation. It receives the raw DER
                    // bytes, or null when the server sent no certificate, together with the
                    // platform's SSL policy errors.
                    var v = ep.Decide(cert?.GetRawCertData(), errors);
                    if (!v.Accept) pinReject = v.Reason;
                    return v.Accept;
                }
            },
            // connect по очереди по ips[], затем по имени хоста
            ConnectCallback = async (ctx, ct) =>
            {
                Exception? last = null;
                // IPs from ep.Ips that parse keep their order and the others are dropped. The URI
                // host goes last, and Distinct removes it if it already appears among the IPs.
                var candidates = ep.Ips.Where(ip => IPAddress.TryParse(ip, out _))
                    .Append(ctx.DnsEndPoint.Host).Distinct().ToList();
                foreach (var ip in candidates)
                {
                    var sock = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
                    try
                    {
                        if (IPAddress.TryParse(ip, out var addr))
                            await sock.ConnectAsync(new IPEndPoint(addr, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
                        else
                            await sock.ConnectAsync(new DnsEndPoint(ip, ctx.DnsEndPoint.Port), ct).ConfigureAwait(false);
                        // The stream owns the socket, so disposing the connection closes it.
                        return new NetworkStream(sock, true);
                    }
                    catch (Exception e) when (e is SocketException or OperationCanceledException)
                    {
                        sock.Dispose();
                        last = e;
                        // Cancellation from ConnectTimeout or the caller stops the walk instead of
                        // trying the next candidate.
                        if (ct.IsCancellationRequested) break;
                    }
                }
                // The last candidate's failure is rethrown, so the handshake fails with it.
                throw last ?? new SocketException((int)SocketError.HostNotFound);
            }
        };
        // Kept so End and Close can dispose it, which also disposes the handler.
        _invoker = new HttpMessageInvoker(handler, disposeHandler: true);
        _ws.Options.AddSubProtocol(subprotocol);
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        _ws.Options.CollectHttpResponseDetails = true;
        // порт 443 в URI не пишется
        var uri = new Uri((ep.Port == 443) ? $"wss://{ep.Host}{path}" : $"wss://{ep.Host}:{ep.Port}{path}");
        _ = Task.Run(async () =>
        {
            try
            {
                // Linked to _cts so that Close or End during the handshake cancels it. It is also
                // capped at timeoutMs, on top of the connect timeout.
                using var hs = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                hs.CancelAfter(timeoutMs);
                await _ws.ConnectAsync(uri, _invoker, hs.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                var st = _ws.HttpStatusCode;
                // A status of 0 or 101 means no HTTP refusal was seen, so Status is null. A 403
                // answer yields Rejected(403, false, exception type name), unless the certificate
                // callback set pinReject.
                End(new PbxSocketEnd.Rejected((int)st == 0 || st == HttpStatusCode.SwitchingProtocols ? null : (int)st,
                    pinReject != null, pinReject ?? ex.GetType().Name));
                return;
            }
            // The server must echo the requested subprotocol. A different or missing one ends the
            // link as a rejection.
            if (_ws.SubProtocol != subprotocol)
            {
                End(new PbxSocketEnd.Rejected(null, false, "subprotocol"));
                return;
            }
            // If End or Close already ran during the handshake, the socket stays unopened and
            // neither the writer nor any events start.
            lock (_lock)
            {
                if (_ended) return;
                _opened = true;
            }
            // The writer starts before OnOpen, so anything queued from inside OnOpen is sent.
            _ = Task.Run(Writer);
            _events.OnOpen();
            await ReceiveLoop().ConfigureAwait(false);
        });
    }

    private async Task ReceiveLoop()
    {
        var buf = new byte[16 * 1024];
        // Collects fragments across ReceiveAsync calls until EndOfMessage, then is emptied for the
        // next message.
        var msg = new MemoryStream();
        // Used when the loop exits through an exception or cancellation rather than through a
        // Close frame.
        PbxSocketEnd end = new PbxSocketEnd.Closed(null, "network");
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    end = new PbxSocketEnd.Closed(_ws.CloseStatus is { } cs ? (int)cs : null, _ws.CloseStatusDescription);
                    break;
                }
                msg.Write(buf, 0, r.Count);
                // Checked after every fragment, so an oversized message is cut off as soon as its
                // running total passes the limit, before it completes.
                if (msg.Length > _maxFrame)
                {
                    // 1009 is the standard WebSocket close code for a message that is too big.
                    end = new PbxSocketEnd.Closed(1009, "too_big");
                    try { await _ws.CloseOutputAsync(WebSocketCloseStatus.MessageTooBig, "too_big", CancellationToken.None).ConfigureAwait(false); }
                    catch { }
                    break;
                }
                if (!r.EndOfMessage) continue;
                var bytes = msg.ToArray();
                msg.SetLength(0);
                // The type of the final fragment picks the callback. Text is decoded as UTF-8, and
                // every other type goes to OnBinary as raw bytes.
                if (r.MessageType == WebSocketMessageType.Text) _events.OnText(Encoding.UTF8.GetString(bytes));
                else _events.OnBinary(bytes);
            }
        }
        catch (Exception) { /* сеть / наш abort — в общий End */ }
        // Exceptions, including cancellation by End or Close, arrive here with the preset end. End
        // ignores repeat calls.
        End(end);
    }

    private async Task Writer()
    {
        try
        {
            // Each queued item goes out as one complete message. The loop ends when the queue is
            // completed or _cts is cancelled.
            await foreach (var (type, bytes) in _out.Reader.ReadAllAsync(_cts.Token).ConfigureAwait(false))
            {
                using var toCts = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                toCts.CancelAfter(10_000); // застрявшее соединение: 10 с на запись
                await _ws.SendAsync(new ArraySegment<byte>(bytes), type, true, toCts.Token).ConfigureAwait(false);
            }
        }
        catch (Exception) { End(new PbxSocketEnd.Closed(null, "write")); }
    }

    /// <summary>
    /// Only the first caller proceeds. It completes the queue, cancels both tasks, aborts the
    /// socket without a close handshake, disposes the invoker and raises OnEnd once.
    /// </summary>
    private void End(PbxSocketEnd end)
    {
        bool wasOpen;
        lock (_lock)
        {
            if (_ended) return;
            _ended = true;
            wasOpen = _opened;
        }
        _out.Writer.TryComplete();
        _cts.Cancel();
        // жёсткое закрытие без ожидания close-handshake
        try { _ws.Abort(); } catch { }
        _invoker?.Dispose();
        // до открытия любой конец — отказ рукопожатия
        _events.OnEnd(wasOpen || end is PbxSocketEnd.Rejected ? end : new PbxSocketEnd.Rejected(null, false, "closed"));
    }

    public void SendText(string text) => Enqueue(WebSocketMessageType.Text, Encoding.UTF8.GetBytes(text));
    public void SendBinary(byte[] frame) => Enqueue(WebSocketMessageType.Binary, frame);

    private void Enqueue(WebSocketMessageType type, byte[] bytes)
    {
        // Messages sent before open or after the end are dropped without notice.
        lock (_lock) { if (_ended || !_opened) return; }
        if (!_out.Writer.TryWrite((type, bytes)))
            End(new PbxSocketEnd.Closed(null, "send_queue"));
    }

    /// <summary>
    /// Marks the socket ended without calling End. So OnEnd is never raised after a local Close,
    /// and later End calls return early.
    /// </summary>
    public void Close(int code = 1000, string? reason = null)
    {
        lock (_lock)
        {
            if (_ended) return;
            _ended = true;
        }
        _out.Writer.TryComplete();
        // дождаться close-handshake до 1 с, затем cancel + abort + Dispose
        _ = Task.Run(async () =>
        {
            try
            {
                using var to = new CancellationTokenSource(1000);
                // A close frame is sent only if the socket is still Open.
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseOutputAsync((WebSocketCloseStatus)code, reason, to.Token).ConfigureAwait(false);
            }
            catch { }
            _cts.Cancel();
            try { _ws.Abort(); } catch { }
            _ws.Dispose();
            _invoker?.Dispose();
        });
    }
}

/// <summary>SIP по WSS: одно SIP-сообщение на кадр; пустой кадр — keepalive (pong).</summary>
internal sealed class SipWssConnection : ISipConnection, ISignalingPathInfo
{
    public const string Subprotocol = "sip";
    public const string SipPath = "/sip";
    public const int MaxMessageBytes = 65_536;

    private readonly SipConnectionSink _sink;
    private readonly Action<string> _log;
    private IPbxSocket? _socket;
    private int _closed;

    public int LocalPort => 0;
    /// <summary>
    /// A random lowercase token under .invalid, made per connection, serves as the local address,
    /// and LocalPort is always 0.
    /// </summary>
    public string LocalAddress { get; } = Digest.Token(12).ToLowerInvariant() + ".invalid";
    public string Proto => "WSS";
    public SignalingPath Path => SignalingPath.DirectWss;
    public int? CloseCode { get; private set; }

    private SipWssConnection(SipConnectionSink sink, Action<string> log)
    {
        _sink = sink;
        _log = log;
    }

    /// <summary>
    /// Blocks the caller for up to budgetMs until the socket opens or ends. A pin mismatch throws
    /// PinMismatch, and an HTTP 403 attaches a Refused failure to a Tls-kind exception. Any other
    /// early end throws a Tls-kind exception that carries the status and detail.
    /// </summary>
    public static SipWssConnection Open(IPbxSocketFactory sockets, PbxWssEndpoint ep,
        SipConnectionSink sink, Action<string> log, int budgetMs)
    {
        var c = new SipWssConnection(sink, log);
        using var done = new ManualResetEventSlim();
        bool opened = false;
        var gate = new Lock();
        PbxSocketEnd? early = null;
        c._socket = sockets.Open(ep, SipPath, Subprotocol, new PbxSocketEvents(
            OnOpen: () =>
            {
                lock (gate) opened = true;
                done.Set();
            },
            OnText: c.OnText,
            OnBinary: b => c.OnText(Encoding.UTF8.GetString(b)),
            OnEnd: e =>
            {
                bool was;
                // The gate makes each end either an early failure that wakes Open or, after open,
                // a close passed to Ended, never both.
                lock (gate) { was = opened; if (!was) early = e; }
                if (!was) done.Set();
                else c.Ended(e);
            }));
        // On timeout the socket is closed locally, which suppresses any later OnEnd, and the
        // caller gets a Timeout-kind exception.
        if (!done.Wait(budgetMs))
        {
            c._socket.Close();
            throw new SipTransportException($"/sip {ep.Host}: нет ответа за {budgetMs} мс", SipTransportErrorKind.Timeout);
        }
        lock (gate)
        {
            if (!opened)
            {
                var e = early as PbxSocketEnd.Rejected;
                if (e is { PinMismatch: true }) throw SipTransportException.PinMismatch(e.Detail);
                // Only status 403 is marked as a refusal, and PbxSignalingLadder pauses the direct
                // path on it.
                var failure = e is { Status: 403 } ? SignalingFailure.Refused("direct_refused") : (SignalingFailure?)null;
                throw new SipTransportException(
                    $"/sip {ep.Host}: {(e is null ? "closed" : (e.Status?.ToString(CultureInfo.InvariantCulture) ?? "-") + " " + e.Detail)}",
                    SipTransportErrorKind.Tls) { RelayFailure = failure };
            }
        }
        log($"поток к АТС: WSS /sip {ep.Host}:{ep.Port}");
        return c;
    }

    /// <summary>
    /// A whitespace-only frame counts as a pong. A frame that fails to parse is logged by its
    /// exception type and dropped, and the connection stays up. Nothing is delivered once the
    /// connection is closed.
    /// </summary>
    private void OnText(string text)
    {
        if (Volatile.Read(ref _closed) != 0) return;
        if (text.Trim().Length == 0) { _sink.OnPong(); return; }
        SipMessage msg;
        try { msg = SipMessage.Parse(text); }
        catch (Exception ex) { _log("/sip: кадр не разобран (" + ex.GetType().Name + ")"); return; }
        _sink.OnMessage(msg);
    }

    /// <summary>
    /// Runs once. The message puts the close code between spaces, as in "/sip закрыт: 1008 policy",
    /// which is what WatchRefusal matches. A Rejected end gives "-" and "rejected".
    /// </summary>
    private void Ended(PbxSocketEnd e)
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        var closed = e as PbxSocketEnd.Closed;
        var code = closed?.Code;
        CloseCode = code;
        _sink.OnClosed(new SipTransportException(
            $"/sip закрыт: {code?.ToString(CultureInfo.InvariantCulture) ?? "-"} {(closed is null ? "rejected" : closed.Reason)}", SipTransportErrorKind.Generic));
    }

    /// <summary>
    /// The size limit counts UTF-8 bytes, not characters. Oversized or closed sends throw instead
    /// of queueing.
    /// </summary>
    public void Send(SipMessage msg)
    {
        if (Volatile.Read(ref _closed) != 0 || _socket is not { } s)
            throw new SipTransportException("транспорт закрыт", SipTransportErrorKind.Generic);
        var text = msg.ToString();
        if (Encoding.UTF8.GetByteCount(text) > MaxMessageBytes)
            throw new SipTransportException($"SIP-сообщение больше {MaxMessageBytes} Б", SipTransportErrorKind.Generic);
        s.SendText(text);
    }

    public void Ping() { }

    /// <summary>
    /// Only the first of Close or Ended acts. Because the socket's Close raises no OnEnd, the sink
    /// gets no OnClosed after a local close.
    /// </summary>
    public void Close()
    {
        if (Interlocked.Exchange(ref _closed, 1) != 0) return;
        _socket?.Close();
    }
}

/// <summary>Лестница сигнализации: сначала прямой WSS к АТС, иначе облачный relay_wss.
/// Отказ или несовпадение пина ставят прямой путь на паузу на 10 мин.</summary>
public sealed class PbxSignalingLadder : IRelayConnector
{
    public const long RefusedPauseMs = 10 * 60 * 1000;

    private readonly IRelayConnector? _cloud;
    private readonly IPbxSocketFactory _sockets;
    private readonly Func<PbxWssEndpoint?> _direct;
    private readonly Func<long> _now;
    /// <summary>
    /// A millisecond deadline on the _now clock. Until the clock reaches it, the direct path is
    /// skipped. It is read and written with Interlocked.
    /// </summary>
    private long _directPausedUntil;

    public SignalingPath? LastPath { get; private set; }
    /// <summary>Причина последней паузы прямого пути; сбрасывается при удачном открытии.</summary>
    public string? DirectPaused { get; private set; }
    private int _directBudgetMs;

    public PbxSignalingLadder(IRelayConnector? cloud, IPbxSocketFactory sockets,
        Func<PbxWssEndpoint?> direct, Func<long>? nowMs = null, int directBudgetMs = 4000)
    {
        _cloud = cloud;
        _sockets = sockets;
        _direct = direct;
        _directBudgetMs = directBudgetMs;
        // Defaults to Environment.TickCount64, milliseconds since system start.
        _now = nowMs ?? (() => Environment.TickCount64);
    }

    /// <summary>
    /// Tries direct WSS when an endpoint is configured and no pause is active, and success clears
    /// DirectPaused. A direct failure is logged, and a pin mismatch or refusal also pauses the
    /// path. The cloud relay is then used only if spec.Path is relay_wss and a cloud connector
    /// exists. Otherwise the direct error is rethrown, or a generic one if direct was not tried.
    /// </summary>
    public ISipConnection Open(SignalingFallbackSpec spec, SipConnectionSink sink, Action<string> log)
    {
        Exception? directErr = null;
        var ep = _direct();
        // A refusal at clock 1,000 pauses the path until 601,000, so calls before then go straight
        // to the relay check.
        if (ep != null && _now() >= Interlocked.Read(ref _directPausedUntil))
        {
            try
            {
                var conn = SipWssConnection.Open(_sockets, ep, WatchRefusal(sink), log, _directBudgetMs);
                LastPath = SignalingPath.DirectWss;
                DirectPaused = null;
                return conn;
            }
            catch (SipTransportException direct)
            {
                directErr = direct;
                log("прямой WSS: " + direct.Message);
                if (direct.Kind == SipTransportErrorKind.TlsPinMismatch) Pause("pin_mismatch");
                else if (direct.RelayFailure is { Kind: SignalingFailureKind.Refused }) Pause("refused");
            }
        }
        if (spec.Path == "relay_wss" && _cloud != null)
        {
            var conn = _cloud.Open(spec, sink, log);
            LastPath = SignalingPath.RelayWss;
            return conn;
        }
        throw directErr ?? new SipTransportException("прямой WSS недоступен, облачного резерва нет", SipTransportErrorKind.Generic);
    }

    private void Pause(string why)
    {
        DirectPaused = why;
        // Each pause restarts the full ten minutes from now and replaces any earlier deadline.
        Interlocked.Exchange(ref _directPausedUntil, _now() + RefusedPauseMs);
    }

    /// <summary>Закрытие с кодом 1008 до первого SIP-сообщения считается отказом:
    /// прямой путь уходит на паузу.</summary>
    private SipConnectionSink WatchRefusal(SipConnectionSink sink)
    {
        // A flag for this connection only, set by the first SIP message. A close whose message
        // contains " 1008 " before that point pauses the direct path, but not after it. The
        // wrapped sink still receives every event.
        int got = 0;
        return new SipConnectionSink(
            OnMessage: m => { Interlocked.Exchange(ref got, 1); sink.OnMessage(m); },
            OnPong: sink.OnPong,
            OnClosed: e =>
            {
                if (Volatile.Read(ref got) == 0 && e?.Message.Contains(" 1008 ", StringComparison.Ordinal) == true)
                    Pause("refused");
                sink.OnClosed(e);
            });
    }
}
