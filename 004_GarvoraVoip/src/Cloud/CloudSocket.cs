/*
 * Wraps ClientWebSocket behind a factory that hands back a socket at once and reports its life
 * through callbacks. Open builds the socket and starts a background task that connects within a
 * handshake timeout, raises OnOpen, then runs a send loop draining a queue alongside a receive
 * loop that reassembles text messages. Send only queues text. Failures, remote closes and
 * oversized messages all reach End, which a lock-guarded flag lets run once and which raises
 * OnClose. Close sets the same flag first, so a local close never raises OnClose.
 */
using System.Net.WebSockets;
using System.Text;
using System.Threading.Channels;

namespace Garvora.Voip.Cloud;

/// <summary>Callbacks off the socket's own receive loop.</summary>
public sealed record CloudSocketEvents(Action OnOpen, Action<string> OnText, Action<int, string> OnClose);

public interface ICloudSocket
{
    void Send(string text);
    void Close(int code, string reason);
}

public interface ICloudSocketFactory
{
    ICloudSocket Open(Uri url, CloudSocketEvents events);
}

public sealed class ClientWebSocketCloudSockets : ICloudSocketFactory
{
    private readonly int handshakeTimeoutMs;
    private readonly int maxFrameBytes;

    public ClientWebSocketCloudSockets(int handshakeTimeoutMs = 10000, int maxFrameBytes = 65536)
    {
        this.handshakeTimeoutMs = handshakeTimeoutMs;
        this.maxFrameBytes = maxFrameBytes;
    }

    public ICloudSocket Open(Uri url, CloudSocketEvents events)
    {
        var s = new ClientWebSocketCloudSocket(events, maxFrameBytes);
        s.Start(url, handshakeTimeoutMs);
        return s;
    }
}

internal sealed class ClientWebSocketCloudSocket : ICloudSocket
{
    private readonly ClientWebSocket _ws = new();
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Send never blocks on this queue, and only SendLoop reads it. Completing the writer is what
    /// lets SendLoop finish.
    /// </summary>
    private readonly Channel<string> _out = Channel.CreateUnbounded<string>(
        new UnboundedChannelOptions { SingleReader = true });
    private readonly System.Threading.Lock _lock = new();
    private CloudSocketEvents _events;
    private int _maxFrameBytes;
    /// <summary>
    /// Set once under _lock, by End or by Close. After that Send drops text and End returns early,
    /// so OnClose fires at most once.
    /// </summary>
    private bool _ended;

    public ClientWebSocketCloudSocket(CloudSocketEvents events, int maxFrameBytes)
    {
        _events = events;
        _maxFrameBytes = maxFrameBytes;
    }

    public void Start(Uri url, int timeoutMs)
    {
        _ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(25);
        _ = Task.Run(async () =>
        {
            try
            {
                using var hs = CancellationTokenSource.CreateLinkedTokenSource(_cts.Token);
                // The handshake token is linked to _cts, so a Close or End during connect cancels
                // it as well as the timeout.
                hs.CancelAfter(timeoutMs);
                await _ws.ConnectAsync(url, hs.Token).ConfigureAwait(false);
            }
            catch (Exception) { End(1006, "connect_failed"); return; }
            // If Close or End already ran while the handshake was pending, neither OnOpen nor the
            // loops start.
            lock (_lock) { if (_ended) return; }
            _events.OnOpen();
            // Text passed to Send before the connection opened waits in the channel until this
            // loop starts.
            _ = Task.Run(SendLoop);
            await ReceiveLoop().ConfigureAwait(false);
        });
    }

    private async Task SendLoop()
    {
        try
        {
            // The outer wait returns false once the writer is completed, ending the loop. The
            // inner loop drains every queued item in order.
            while (await _out.Reader.WaitToReadAsync(_cts.Token).ConfigureAwait(false))
                while (_out.Reader.TryRead(out var t))
                    await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(t)),
                        WebSocketMessageType.Text, true, _cts.Token).ConfigureAwait(false);
        }
        catch (Exception) when (!_cts.IsCancellationRequested) { End(1006, "send_failed"); }
        catch (Exception) { }
    }

    private async Task ReceiveLoop()
    {
        var buf = new byte[16 * 1024];
        var msg = new MemoryStream();
        // 1006 is reported when the receive throws or the loop exits through cancellation.
        var code = 1006; var reason = "";
        try
        {
            while (!_cts.IsCancellationRequested)
            {
                var r = await _ws.ReceiveAsync(new ArraySegment<byte>(buf), _cts.Token).ConfigureAwait(false);
                if (r.MessageType == WebSocketMessageType.Close)
                {
                    // 1005 stands in when the close frame carries no status.
                    code = (int?)_ws.CloseStatus ?? 1005;
                    reason = _ws.CloseStatusDescription ?? "";
                    break;
                }
                // Non-text messages are dropped, and so is any partial text already buffered.
                if (r.MessageType != WebSocketMessageType.Text) { msg.SetLength(0); continue; }
                msg.Write(buf, 0, r.Count);
                // The limit applies to the whole reassembled message, not to each 16 KB read. With
                // the default 65536, the fifth full read brings the total to 81920 and ends the
                // socket with 1009.
                if (msg.Length > _maxFrameBytes) { code = 1009; reason = "frame_too_big"; break; }
                if (!r.EndOfMessage) continue;
                // GetBuffer skips a copy, but its array can be longer than the data, so only
                // Length bytes are decoded.
                var s = Encoding.UTF8.GetString(msg.GetBuffer(), 0, (int)msg.Length);
                msg.SetLength(0);
                _events.OnText(s);
            }
        }
        catch (Exception) { }
        End(code, reason);
    }

    private void End(int code, string reason)
    {
        lock (_lock) { if (_ended) return; _ended = true; }
        // Completing the queue and cancelling stop both loops. Abort drops the connection before
        // OnClose runs.
        _out.Writer.TryComplete();
        _cts.Cancel();
        try { _ws.Abort(); } catch { }
        _events.OnClose(code, reason);
    }

    /// <summary>
    /// Once the writer is completed, TryWrite fails, so text sent after the end is silently lost.
    /// </summary>
    public void Send(string text) { lock (_lock) { if (_ended) return; } _out.Writer.TryWrite(text); }

    public void Close(int code, string reason)
    {
        // Marks the socket ended before anything else, so the loops' later calls to End are
        // ignored.
        lock (_lock) { if (_ended) return; _ended = true; }
        _out.Writer.TryComplete();
        _ = Task.Run(async () =>
        {
            try
            {
                // Gives the close handshake one second. The socket is aborted and disposed
                // afterwards either way.
                using var t = new CancellationTokenSource(1000);
                if (_ws.State == WebSocketState.Open)
                    await _ws.CloseOutputAsync(
                        code is >= 1000 and < 5000 and not 1005 and not 1006 ? (WebSocketCloseStatus)code : WebSocketCloseStatus.NormalClosure,
                        reason.Length > 120 ? reason[..120] : reason, t.Token).ConfigureAwait(false);
            }
            catch { }
            _cts.Cancel();
            try { _ws.Abort(); } catch { }
            _ws.Dispose();
        });
    }
}
