using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Net.WebSockets;
using System.Threading;
using System.Threading.Tasks;
using Garvora.Core.Net;

namespace VelreVan.Coach;

/// <summary>
/// The coach socket refused the token; ends <see cref="CoachLiveClient.RunAsync"/>.
/// </summary>
public sealed class CoachAuthRejectedException : IOException
{
    public CoachAuthRejectedException(int status) : base($"coach socket refused: {status}") => Status = status;

    /// <summary>Status of the refusal.</summary>
    public int Status { get; }
}

/// <summary>
/// Operator's live coach source over a WebSocket. Owns the socket, the
/// reconnect and the <c>ping</c> keepalive; decoding and reduction stay in
/// <see cref="CoachFrame"/>/<see cref="CoachReducer"/>.
/// </summary>
public sealed class CoachLiveClient
{
    /// <summary>
    /// Close codes that mean this token will not be accepted; every other
    /// close reconnects.
    /// </summary>
    public static readonly IReadOnlySet<int> AuthCloseCodes =
        new HashSet<int> { 1003, 1008, 4003 };

    /// <summary>1s · 2^attempt, capped at 30s, never gives up.</summary>
    public static long Backoff(int attempt) =>
        Math.Min(BaseMs << Math.Clamp(attempt, 0, 5), MaxMs);

    /// <summary>
    /// With the shift clamped at 5, the raw value tops out at 32s and the 30s cap applies from
    /// attempt 5 onward.
    /// </summary>
    private const long BaseMs = 1_000;
    private const long MaxMs = 30_000;

    /// <summary>Keepalive ping every 60s.</summary>
    public static readonly TimeSpan PingInterval = TimeSpan.FromSeconds(60);

    /// <summary>
    /// The place's owner id to send, or null when it is empty or equals the
    /// token's owner (or <paramref name="sub"/> when the token has none).
    /// </summary>
    public static string? OwnerParam(string? placeOwner, string? tokenOwner, string? sub)
    {
        // A blank token owner falls back to sub; a blank place owner is never sent.
        var tokenUid = string.IsNullOrWhiteSpace(tokenOwner) ? sub : tokenOwner;
        return string.IsNullOrEmpty(placeOwner) || placeOwner == tokenUid ? null : placeOwner;
    }

    /// <summary>Normalised Origin header, or null for any non-http(s) value.</summary>
    public static string? OriginHeader(string? origin)
    {
        // Only the trailing slash is trimmed; a value with a path still passes if the scheme
        // matches.
        var o = origin?.Trim().TrimEnd('/');
        return o is null || !(o.StartsWith("https://", StringComparison.Ordinal)
            || o.StartsWith("http://", StringComparison.Ordinal)) ? null : o;
    }

    private readonly ICoachTransport _transport;
    private readonly Func<string> _wsBase;
    private readonly Func<CancellationToken, Task<string>> _idToken;
    private readonly Func<string> _origin;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;

    public CoachLiveClient(
        ICoachTransport transport,
        Func<string> wsBase,
        Func<CancellationToken, Task<string>> idToken,
        Func<string> origin,
        Func<TimeSpan, CancellationToken, Task>? delay = null)
    {
        _transport = transport;
        _wsBase = wsBase;
        _idToken = idToken;
        _origin = origin;
        // The delay is injectable so tests can drive backoff and pings without real waiting.
        _delay = delay ?? ((d, ct) => Task.Delay(d, ct));
    }

    /// <summary>
    /// wss://&lt;base&gt;?type=coach&amp;locationId=&lt;placeId&gt;&amp;token=&lt;idToken&gt;,
    /// with ownerId only when given (see <see cref="OwnerParam"/>).
    /// </summary>
    public static Uri Url(string wsBase, string locationId, string token, string? ownerId = null) => new(
        wsBase.Trim().TrimEnd('/') + "?type=coach&locationId=" + Uri.EscapeDataString(locationId)
        + (string.IsNullOrEmpty(ownerId) ? "" : "&ownerId=" + Uri.EscapeDataString(ownerId))
        + "&token=" + Uri.EscapeDataString(token));

    /// <summary>
    /// Runs until <paramref name="ct"/> is cancelled (false) or the token is
    /// refused (true). Fresh token per attempt; frames that
    /// <see cref="CoachFrame.Parse"/> returns as null are ignored.
    /// </summary>
    public async Task<bool> RunAsync(string locationId, Action<CoachFrame> onFrame, CancellationToken ct, string? ownerId = null)
    {
        var attempt = 0;
        while (!ct.IsCancellationRequested)
        {
            string? idToken;
            try { idToken = await _idToken(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { throw; }
            catch (Exception) { idToken = null; }

            // A failed or empty token fetch counts as a failed attempt and backs off before
            // retrying; only cancellation propagates.
            if (string.IsNullOrEmpty(idToken))
            {
                if (!await Pause(Backoff(attempt++), ct).ConfigureAwait(false)) return false;
                continue;
            }

            var opened = false;
            int? close = null;
            try
            {
                // The connection is disposed on every exit from this block, including a peer close
                // or transport error.
                await using var conn = await _transport
                    .ConnectAsync(Url(_wsBase(), locationId, idToken, ownerId), OriginHeader(_origin()), ct)
                    .ConfigureAwait(false);
                opened = true;
                // The backoff resets once a socket opens, so a connection that drops after a long
                // session retries after 1s.
                attempt = 0;
                close = await PumpAsync(conn, onFrame, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { return false; }
            catch (CoachAuthRejectedException) { return true; }
            catch (Exception ex) when (ex is WebSocketException or IOException or HttpRequestException or UriFormatException) { }

            // Only a peer close with one of the auth codes stops the loop; a transport error
            // leaves close null and reconnects.
            if (close is { } code && AuthCloseCodes.Contains(code)) return true;
            // A failed connect grows the backoff; after an open session attempt is 0, so the next
            // wait is 1s. Example: three failed connects in a row wait 2s, 4s, 8s.
            if (!opened) attempt++;
            if (!await Pause(Backoff(attempt), ct).ConfigureAwait(false)) return false;
        }
        return false;
    }

    private async Task<bool> Pause(long ms, CancellationToken ct)
    {
        try
        {
            await _delay(TimeSpan.FromMilliseconds(ms), ct).ConfigureAwait(false);
            // A delay that returns normally after cancellation still reports stop, so the caller
            // exits instead of reconnecting.
            return !ct.IsCancellationRequested;
        }
        catch (OperationCanceledException) { return false; }
    }

    /// <summary>
    /// Close code of the connection once the peer closes it; throws on
    /// transport failure.
    /// </summary>
    private async Task<int?> PumpAsync(IWsConnection conn, Action<CoachFrame> onFrame, CancellationToken ct)
    {
        // A linked source lets the pinger be stopped when this connection ends without cancelling
        // the caller's token.
        using var linked = CancellationTokenSource.CreateLinkedTokenSource(ct);
        var pinger = PingAsync(conn, linked.Token);
        try
        {
            while (true)
            {
                // Receives use the caller's token, not the linked one, so stopping the pinger
                // never aborts a receive.
                var text = await conn.ReceiveTextAsync(ct).ConfigureAwait(false);
                // A null text marks the peer's close; its code decides between reconnect and stop.
                if (text is null) return conn.CloseCode;
                if (CoachFrame.Parse(text) is { } frame) onFrame(frame);
            }
        }
        finally
        {
            // The pinger is cancelled and awaited before the connection is disposed, so no ping is
            // sent on a disposed socket.
            await linked.CancelAsync().ConfigureAwait(false);
            // Only cancellation is swallowed; the pinger ends its own loop on a send failure, so
            // it does not fault here.
            try { await pinger.ConfigureAwait(false); } catch (OperationCanceledException) { }
        }
    }

    private async Task PingAsync(IWsConnection conn, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await _delay(PingInterval, ct).ConfigureAwait(false);
            // A failed send only stops pinging; the receive loop is left to notice the broken
            // socket.
            try { await conn.SendTextAsync("""{"type":"ping"}""", ct).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException) { break; }
        }
    }
}
