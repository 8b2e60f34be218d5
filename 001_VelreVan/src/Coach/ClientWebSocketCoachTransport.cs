/*
 * Opens a client WebSocket and wraps it as a connection that sends and receives whole UTF-8 text
 * messages. ConnectAsync sets the socket up and turns a 401 or 403 handshake answer into
 * CoachAuthRejectedException. It disposes the socket on any connect failure, so only a connected
 * socket is handed out. The wrapper serialises sends with a one-slot semaphore and joins
 * fragmented receives into one string. On disposal it tries a short close handshake, then releases
 * the socket and semaphore.
 */
using System.IO;
using System.Net;
using System.Net.WebSockets;
using System.Text;
using Garvora.Core.Net;

namespace VelreVan.Coach;

/// <summary><c>ClientWebSocket</c>-backed <see cref="ICoachTransport"/>.</summary>
public sealed class ClientWebSocketCoachTransport : ICoachTransport
{
    /// <summary>Opens the socket; an HTTP rejection (401/403) becomes
    /// <see cref="CoachAuthRejectedException"/>.</summary>
    public async Task<IWsConnection> ConnectAsync(Uri uri, string? origin, CancellationToken ct)
    {
        ClientWebSocket ws = new();
        ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        // Without this, HttpStatusCode stays unset after a failed handshake, and the auth filter
        // on the catch below could never match.
        ws.Options.CollectHttpResponseDetails = true;
        if (origin is not null) ws.Options.SetRequestHeader("Origin", origin);
        try
        {
            await ws.ConnectAsync(uri, ct).ConfigureAwait(false);
        }
        catch (WebSocketException) when (ws.HttpStatusCode is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden)
        {
            // The status is copied before Dispose so the exception carries it regardless of the
            // socket's state afterwards.
            HttpStatusCode status = ws.HttpStatusCode;
            ws.Dispose();
            throw new CoachAuthRejectedException((int)status);
        }
        catch
        {
            ws.Dispose();
            throw;
        }
        return new Connection(ws);
    }

    /// <summary>The connected <see cref="ClientWebSocket"/> as the observed-only contract.</summary>
    private sealed class Connection : IWsConnection
    {
        private ClientWebSocket _ws;
        // ClientWebSocket.SendAsync must be serialised.
        private readonly SemaphoreSlim _send = new(1, 1);

        public Connection(ClientWebSocket ws) => _ws = ws;

        public int? CloseCode => _ws.CloseStatus is { } status ? (int)status : null;

        public async Task SendTextAsync(string text, CancellationToken ct)
        {
            // The wait sits outside the try, so a wait cancelled by ct never releases a slot it
            // did not take.
            await _send.WaitAsync(ct).ConfigureAwait(false);
            try
            {
                await _ws.SendAsync(new ArraySegment<byte>(Encoding.UTF8.GetBytes(text)), WebSocketMessageType.Text,
                    endOfMessage: true, ct).ConfigureAwait(false);
            }
            finally
            {
                _send.Release();
            }
        }

        /// <summary>
        /// Next complete text message (partial frames reassembled), or null on a close frame or a
        /// transport error.
        /// </summary>
        public async Task<string?> ReceiveTextAsync(CancellationToken ct)
        {
            // Each read fills at most 16 KiB, and fragments are appended until EndOfMessage. For
            // example, a 40 KiB message needs at least three reads (16 + 16 + 8).
            byte[] buffer = new byte[16 * 1024];
            using MemoryStream message = new();
            try
            {
                while (true)
                {
                    WebSocketReceiveResult result = await _ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);
                    // A close frame ends the receive with null, and any partial bytes already
                    // collected are dropped.
                    if (result.MessageType == WebSocketMessageType.Close) return null;
                    message.Write(buffer, 0, result.Count);
                    if (result.EndOfMessage) return Encoding.UTF8.GetString(message.ToArray());
                }
            }
            catch (WebSocketException)
            {
                // Only WebSocketException maps to null, so a cancelled ct still surfaces as an
                // exception to the caller.
                return null;
            }
        }

        /// <summary>Best-effort close handshake (bounded to 2 s) then dispose.</summary>
        public async ValueTask DisposeAsync()
        {
            try
            {
                // The close handshake is tried only while the socket is open; otherwise disposal
                // goes straight on.
                if (_ws.State == WebSocketState.Open)
                {
                    using CancellationTokenSource cts = new(TimeSpan.FromSeconds(2));
                    await _ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "call-ended", cts.Token).ConfigureAwait(false);
                }
            }
            catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or ObjectDisposedException)
            {
                // Already gone — nothing to close.
            }
            // Runs whether the close succeeded, timed out or was skipped.
            _ws.Dispose();
            _send.Dispose();
        }
    }
}
