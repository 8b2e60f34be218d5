// Diagnose "SIP-Erreichbarkeit": N sequential OPTIONS
// requests against the registrar, the same control channel registration
// uses (UDP is connectionless, so TCP/TLS here; TLS applies the configured
// pin exactly like the account registration). Each answered request yields
// its round-trip time; the last status code is kept.
// Transport-level failures are reported, not thrown: no challenge handling,
// retransmission or other §25 methods.

using VelreVan.Check;

namespace VelreVan.Check;
/// <summary>
/// Measures a registrar's reachability by sending numbered SIP OPTIONS requests over one TCP or
/// optionally TLS connection and timing each answer. SeriesAsync connects once, then for each CSeq
/// builds a request with Request, writes it, and reads responses through SipResponseReader until
/// one with that CSeq arrives. Connection or handshake failures yield an all-null series with code
/// 0. A closed or broken stream fills the remaining slots with null. A timeout marks only its own
/// attempt. SipOptionsSeries carries one entry per attempt plus the last status code.
/// </summary>
public sealed record SipOptionsSeries(IReadOnlyList<double?> Rtts, int LastCode)
{
    /// <summary>
    /// Computed again from Rtts on every access.
    /// </summary>
    public ProbeStats Stats => ProbeStats.Of(Rtts);
}

public static class SipOptionsProbe
{
    /// <summary>
    /// Each attempt gets its own timeoutMs. Caller cancellation via ct is rethrown rather than
    /// reported, because every catch filter excludes it.
    /// </summary>
    public static async Task<SipOptionsSeries> SeriesAsync(string host,
        int port, bool tls, string? pin, string domain, int attempts,
        int timeoutMs, CancellationToken ct)
    {
        var rtts = new List<double?>();
        var lastCode = 0;
        using var tcp = new System.Net.Sockets.TcpClient();
        Stream? stream = null;
        try
        {
            using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The connect and the TLS handshake share a single timeoutMs budget.
            cts.CancelAfter(timeoutMs);
            await tcp.ConnectAsync(host, port, cts.Token);
            stream = tcp.GetStream();
            if (tls)
            {
                var policy = Garvora.Voip.TlsPin.PolicyOf(pin);
                // With a pin policy other than SystemTrust, the pin decides alone and ordinary chain or
                // name errors are ignored; under SystemTrust only a fully valid chain passes.
                var ssl = new System.Net.Security.SslStream(stream, false,
                    (_, cert, _, errors) => policy.Kind != Garvora.Voip.TlsPin.PolicyKind.SystemTrust
                        ? Garvora.Voip.TlsPin.Decide(cert?.GetRawCertData(), policy).Accept
                        : errors == System.Net.Security.SslPolicyErrors.None);
                await ssl.AuthenticateAsClientAsync(new() { TargetHost = host }, cts.Token);
                stream = ssl;
            }
        }
        catch (Exception ex) when ((ex is System.Net.Sockets.SocketException
            or IOException or OperationCanceledException
            or System.Security.Authentication.AuthenticationException)
            && !ct.IsCancellationRequested)
        {
            stream?.Dispose();
            var all = new List<double?>();
            // Keeps the series length equal to attempts, so consumers can compare runs position by
            // position.
            all.AddRange(Enumerable.Repeat<double?>(null, attempts));
            return new SipOptionsSeries(all, 0);
        }
        // Disposes whichever stream is current, the SslStream after a handshake or the raw network
        // stream otherwise.
        await using var _ = stream;
        var reader = new SipResponseReader(stream);
        // Call-ID and From tag stay fixed for the whole series; only CSeq changes, and that is
        // what ties each response to its request.
        var callId = Guid.NewGuid().ToString("N")[..16] + "@garvora-check";
        var tag = Guid.NewGuid().ToString("N")[..8];
        for (var cseq = 1; cseq <= attempts; cseq++)
        {
            var req = Request(host, port, tls, domain, callId, tag, cseq);
            var sw = System.Diagnostics.Stopwatch.StartNew();
            try
            {
                using var cts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                cts.CancelAfter(timeoutMs);
                await stream.WriteAsync(System.Text.Encoding.UTF8.GetBytes(req), cts.Token);
                (int Code, int CSeq)? resp;
                // Skips responses with an earlier CSeq, for example a late 200 for attempt 2 that
                // arrives while attempt 3 is waiting.
                do
                {
                    resp = await reader.NextAsync(cts.Token)
                           ?? throw new IOException("closed");
                }
                while (resp.Value.CSeq != cseq);
                // Any status code counts as an answer, so a 403 or 404 still records a round-trip
                // time.
                lastCode = resp.Value.Code;
                rtts.Add(sw.Elapsed.TotalMilliseconds);
            }
            catch (Exception ex) when ((ex is IOException
                or OperationCanceledException or System.Net.Sockets.SocketException)
                && !ct.IsCancellationRequested)
            {
                rtts.Add(null);
                // An IOException means the stream ended, it reported an error, or a message was
                // too large. No later attempt could succeed, so the rest are marked unanswered.
                if (ex is IOException)
                {
                    while (rtts.Count < attempts)
                        rtts.Add(null);
                    break;
                }
            }
        }
        return new SipOptionsSeries(rtts, lastCode);
    }

    /// <summary>
    /// Builds a body-less OPTIONS request whose Via transport matches the connection.
    /// </summary>
    public static string Request(string host, int port, bool tls,
        string domain, string callId, string tag, int cseq)
    {
        var tr = tls ? "TLS" : "TCP";
        // The branch is new for each request and starts with the RFC 3261 magic cookie.
        var branch = "z9hG4bK" + Guid.NewGuid().ToString("N")[..12];
        // An empty domain falls back to the host, so both the request URI and From stay
        // addressable.
        var uri = string.IsNullOrEmpty(domain) ? host : domain;
        return
            $"OPTIONS sip:{uri} SIP/2.0\r\n" +
            $"Via: SIP/2.0/{tr} garvora-check.invalid;branch={branch};rport\r\n" +
            "Max-Forwards: 70\r\n" +
            $"From: <sip:check@{uri}>;tag={tag}\r\n" +
            $"To: <sip:{uri}>\r\nCall-ID: {callId}\r\n" +
            $"CSeq: {cseq} OPTIONS\r\n" +
            "Accept: application/sdp\r\nUser-Agent: Garvora Phone check\r\nContent-Length: 0\r\n\r\n";
    }
}

/// Minimal reader for CRLF-terminated SIP responses (status line first,
/// then headers, then Content-Length bytes of body)
internal sealed class SipResponseReader(Stream s)
{
    /// <summary>
    /// Holds bytes not yet consumed. A single message must fit in these 16 KiB.
    /// </summary>
    private readonly byte[] _buf = new byte[16 * 1024];
    private int _len;

    /// <summary>
    /// Returns the next response's status code and CSeq, or null when the stream ends. Bytes after
    /// a parsed message stay buffered for the next call.
    /// </summary>
    public async Task<(int Code, int CSeq)?> NextAsync(CancellationToken ct)
    {
        while (true)
        {
            while (_len >= 2 && _buf[0] == '\r' && _buf[1] == '\n')
            {
                Consume(2); // keep-alive CRLF pings
            }

            // A message is parsed only once its blank line has arrived; until then the loop keeps
            // reading.
            var end = IndexOf(_buf.AsSpan(0, _len), "\r\n\r\n"u8);
            if (end >= 0)
            {
                var head = System.Text.Encoding.UTF8.GetString(_buf, 0, end);
                var contentLength = 0;
                var code = 0;
                var cseq = 0;
                var lines = head.Split("\r\n");
                if (lines[0].StartsWith("SIP/2.0 ", StringComparison.Ordinal)
                    && lines[0].Length >= 11)
                {
                    // In "SIP/2.0 200 OK" the code sits at offset 8 with length 3, giving 200. A
                    // status line that is not numeric leaves code at 0.
                    int.TryParse(lines[0].AsSpan(8, 3), out code);
                }

                foreach (var l in lines.Skip(1))
                {
                    var i = l.IndexOf(':');
                    if (i <= 0)
                        continue;
                    var name = l[..i].Trim();
                    var val = l[(i + 1)..].Trim();
                    if (name.Equals("Content-Length", StringComparison.OrdinalIgnoreCase)
                        || name == "l")
                    {
                        int.TryParse(val, out contentLength);
                    }
                    else if (name.Equals("CSeq", StringComparison.OrdinalIgnoreCase))
                    {
                        // For "CSeq: 3 OPTIONS", only the number 3 is kept.
                        int.TryParse(val.Split(' ')[0], out cseq);
                    }
                }

                // Example: a blank line found at offset 120 with Content-Length 0 gives a total of
                // 124 bytes to consume.
                var total = end + 4 + contentLength;
                if (_len >= total)
                {
                    Consume(total);
                    if (code <= 0)
                        continue; // not a status line, skip the message
                    return (code, cseq);
                }
            }

            // A full buffer without a complete message can never complete.
            if (_len == _buf.Length)
                throw new IOException("message too large");
            var n = await s.ReadAsync(_buf.AsMemory(_len), ct);
            // End of stream. The caller turns this null into an IOException("closed").
            if (n == 0)
                return null;
            _len += n;
        }
    }

    private void Consume(int n)
    {
        // Shifts the unread tail to the front so that reads always append at _len.
        Buffer.BlockCopy(_buf, n, _buf, 0, _len - n);
        _len -= n;
    }

    private static int IndexOf(ReadOnlySpan<byte> hay, ReadOnlySpan<byte> needle)
        => hay.IndexOf(needle);
}
