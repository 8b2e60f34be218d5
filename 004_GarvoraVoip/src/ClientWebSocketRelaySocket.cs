/*
 * Adapts ClientWebSocket to the relay socket contract. The factory builds a socket and starts it,
 * and the connect runs on a background task; on success the events get OnOpen, then one OnText per
 * complete message. The _opened and _ended flags under _lock decide a single outcome: whichever of
 * End or Close sets _ended first wins. End raises at most one OnEnd, which is Closed if the socket
 * had opened and Rejected with the HTTP status otherwise. Sends run on tasks serialized by
 * _sendLock, and Close does a bounded close handshake and disposes without raising OnEnd.
 */
using System.Net;
using System.Net.WebSockets;
using System.Text;

namespace Garvora.Voip;

/// <summary>
/// <see cref="IRelaySocket"/> поверх System.Net.WebSockets.ClientWebSocket для .NET-хоста.
/// </summary>
public sealed class ClientWebSocketRelaySockets(int handshakeTimeoutMs = 10000) : IRelaySocketFactory
{
    public IRelaySocket Open(Uri url, string bearer, RelaySocketEvents events)
    {
        var s = new ClientWebSocketRelaySocket(events);
        // Start returns at once, so the caller holds the socket before OnOpen or OnEnd fires, and
        // those events arrive on a thread-pool task.
        s.Start(url, bearer, handshakeTimeoutMs);
        return s;
    }
}

internal sealed class ClientWebSocketRelaySocket : IRelaySocket
{
    private RelaySocketEvents ev;
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly SemaphoreSlim _sendLock = new(1, 1);
    private readonly Lock _lock = new();
    /// <summary>
    /// _opened turns true only after a successful connect; _ended is set once, by End or Close, and
    /// after that OnOpen, Send and any further End do nothing.
    /// </summary>
    private bool _opened, _ended;

    public ClientWebSocketRelaySocket(RelaySocketEvents events) => ev = events;

    public void Start(Uri url, string bearer, int timeoutMs)
    {
        // Срок на установление ws: подвисший апгрейд не должен висеть бесконечно.
        _ws.Options.SetRequestHeader("Authorization", "Bearer " + bearer);
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        // отказ апгрейда (например, 503) виден только в ответе сервера:
        // статус берётся оттуда, в WebSocketException его нет
        _ws.Options.CollectHttpResponseDetails = true;
        _ = Task.Run(async () =>
        {
            try
            {
                using var hs = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // The handshake token is linked to _cts, so the connect stops either on the
                // timeout (10000 ms by default) or when End cancels.
                hs.CancelAfter(timeoutMs);
                await _ws.ConnectAsync(url, hs.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                var st = _ws.HttpStatusCode;
                // Status 0 means no response was seen and 101 means the upgrade itself succeeded,
                // so both give Rejected(null); a refused upgrade such as 503 gives Rejected(503).
                var refusal = st == 0 || st == HttpStatusCode.SwitchingProtocols ? null : (int?)st;
                End(refusal);
                return;
            }
            lock (_lock)
            {
                // If Close ran while the connect was pending, _ended is already set and OnOpen is
                // skipped.
                if (_ended) return;
                _opened = true;
            }
            ev.OnOpen();
            await ReceiveLoop().ConfigureAwait(false);
        });
    }

    private async Task ReceiveLoop()
    {
        var buf = new byte[32 * 1024];
        var msg = new MemoryStream();
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var r = await _ws.ReceiveAsync(buf, _cts.Token).ConfigureAwait(false);
                if (r.MessageType is WebSocketMessageType.Close) break;
                // Fragments accumulate until EndOfMessage, so a 40 KB message read as 32 KB plus 8
                // KB reaches OnText as one string.
                msg.Write(buf, 0, r.Count);
                if (!r.EndOfMessage) continue;
                // GetBuffer avoids a copy but may be longer than the data, hence the explicit
                // Length; SetLength(0) then reuses the stream for the next message.
                var text = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
                msg.SetLength(0);
                ev.OnText(text);
            }
        }
        catch (Exception)
        {
            // обрыв соединения или отмена
        }
        // A close frame, cancellation and a receive error all land here with a null status; after
        // a successful open this reports Closed.
        End(null);
    }

    private void End(int? status)
    {
        bool wasOpen;
        lock (_lock)
        {
            if (_ended) return;
            _ended = true;
            wasOpen = _opened;
        }
        _cts.Cancel();
        try { _ws.Abort(); } catch { /* ignore */ }
        ev.OnEnd(wasOpen
            ? new RelaySocketEnd.Closed()
            : new RelaySocketEnd.Rejected(status));
    }

    public void Send(string text)
    {
        // Text sent before open or after end is dropped without error.
        lock (_lock) { if (_ended || !_opened) return; }
        var data = Encoding.UTF8.GetBytes(text); // байты снимаются сразу — строка не ждёт в очереди
        _ = Task.Run(async () =>
        {
            // ClientWebSocket allows only one send in flight, so concurrent Send calls wait here
            // instead of overlapping.
            await _sendLock.WaitAsync().ConfigureAwait(false);
            try
            {
                await _ws.SendAsync(data, WebSocketMessageType.Text, endOfMessage: true, _cts.Token).ConfigureAwait(false);
            }
            catch (Exception)
            {
                // A failed send ends the whole socket, not just this message.
                End(null);
            }
            finally { _sendLock.Release(); }
        });
    }

    public void Ping()
    {
        // keepalive ведёт сам ws-стек (KeepAliveInterval выше). Реальный обрыв
        // приходит через End из ReceiveLoop.
    }

    public void Close()
    {
        lock (_lock)
        {
            if (_ended) return;
            _ended = true;
        }
        _ = Task.Run(async () =>
        {
            try
            {
                // The close handshake gets 1000 ms; cancel, Abort and Dispose follow whether it
                // finished or not.
                using var t = new CancellationTokenSource(1000);
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, null, t.Token).ConfigureAwait(false);
            }
            catch { /* ignore */ }
            _cts.Cancel();
            try { _ws.Abort(); } catch { /* ignore */ }
            _ws.Dispose();
        });
    }
}
