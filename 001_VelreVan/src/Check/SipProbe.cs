using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>A series of probe round trips summed up: how many were sent, how many came back,
/// their average, the jitter between them and the share that was lost.</summary>
public sealed record ProbeStats(int Total, int Ok, double AvgMs, double JitterMs, double LossPct)
{
    public static ProbeStats Of(IReadOnlyList<double?> rtts)
    {
        var hits = rtts.Where(r => r.HasValue).Select(r => r!.Value).ToList();
        if (hits.Count == 0)
        {
            // When nothing came back, the loss is 100, including the case of an empty series.
            return new ProbeStats(rtts.Count, 0, 0, 0, 100);
        }

        var avg = hits.Average();
        // Jitter is the mean absolute step between consecutive replies. For 10, 14 and 12 ms the
        // steps are 4 and 2, so the jitter is 3 ms. A single reply gives 0.
        var jitter = hits.Count > 1 ? hits.Zip(hits.Skip(1), (a, b) => Math.Abs(b - a)).Average() : 0;
        // Loss is the share not returned. With 10 sent and 7 returned it is 30.
        return new ProbeStats(rtts.Count, hits.Count, avg, jitter, (rtts.Count - hits.Count) * 100.0 / rtts.Count);
    }
}

public static class StunClient
{
    private const uint MagicCookie = 0x2112A442;

    /// <summary>The public endpoint as a STUN server sees the request arrive.</summary>
    public static async Task<IPEndPoint?> BindingAsync(string host, int port, CancellationToken ct)
    {
        using var udp = new UdpClient();
        var tx = new byte[12];
        RandomNumberGenerator.Fill(tx);
        var req = Request(tx);
        try
        {
            using var t = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The linked source caps the send and the receive together at 2.5 seconds.
            t.CancelAfter(2500);
            await udp.SendAsync(req, host, port, t.Token);
            var reply = await udp.ReceiveAsync(t.Token);
            return Parse(reply.Buffer, tx);
        }
        catch (Exception ex) when ((ex is SocketException or OperationCanceledException) && !ct.IsCancellationRequested)
        {
            return null; // no STUN answer is a result, not an error
        }
    }

    /// <summary>A STUN Binding request — RFC 5389, the header only: type, length, cookie, and a
    /// transaction id to match the reply against. No attributes.</summary>
    public static byte[] Request(byte[] transactionId)
    {
        var msg = new byte[20];
        msg[0] = 0x00; msg[1] = 0x01; // Binding Request
        msg[4] = 0x21; msg[5] = 0x12; msg[6] = 0xA4; msg[7] = 0x42; // magic cookie
        Array.Copy(transactionId, 0, msg, 8, 12);
        return msg;
    }

    /// <summary>The address a Binding response reports back — "you are 203.0.113.8:54001".</summary>
    public static IPEndPoint? Parse(byte[] m, byte[] transactionId)
    {
        // A reply that is too short, is not a Binding success (0x0101), or carries another
        // transaction id yields null rather than an address.
        if (m.Length < 20 || m[0] != 0x01 || m[1] != 0x01 || !m.AsSpan(8, 12).SequenceEqual(transactionId))
        {
            return null; // not our answer, or not an answer at all — either way there is no address in it
        }
        int length = (m[2] << 8) | m[3], i = 20;
        IPEndPoint? mapped = null;
        // The walk stops at the declared message length or at the buffer end, whichever comes
        // first, so trailing bytes after the message are never read as attributes.
        while (i + 4 <= Math.Min(m.Length, 20 + length))
        {
            int type = (m[i] << 8) | m[i + 1], len = (m[i + 2] << 8) | m[i + 3], v = i + 4;
            if (v + len > m.Length)
            {
                break;
            }

            // Only IPv4 family values are decoded. An XOR-MAPPED-ADDRESS returns at once, while a
            // plain MAPPED-ADDRESS is kept as a fallback in case an XOR one follows.
            if ((type == 0x0020 || type == 0x0001) && len >= 8 && m[v + 1] == 0x01)
            {
                int port = (m[v + 2] << 8) | m[v + 3];
                var ip = m.AsSpan(v + 4, 4).ToArray();
                if (type == 0x0020) // XOR-MAPPED-ADDRESS: the port and the address are each masked
                {
                    // The port is masked with the cookie's top 16 bits, 0x2112, and the four
                    // address bytes are masked with the cookie's bytes 21 12 A4 42 in order.
                    port ^= (int)(MagicCookie >>> 16);
                    for (var k = 0; k < 4; k++)
                    {
                        ip[k] ^= (byte)(MagicCookie >>> ((3 - k) * 8));
                    }
                    return new IPEndPoint(new IPAddress(ip), port);
                }
                mapped = new IPEndPoint(new IPAddress(ip), port); // MAPPED-ADDRESS: as is
            }
            // Attribute values are padded to a four-byte boundary, so a length of 5 advances 8
            // bytes and a length of 8 advances 8.
            i = v + ((len + 3) & ~3); // attributes pad to a four-byte boundary
        }
        return mapped;
    }
}

/// <summary>The relay servers offered for the media path, and whether TURN was unavailable.</summary>
/// <param name="Servers">TURN/STUN servers for the media path.</param>
public sealed record RelayConfig(IReadOnlyList<IceServer> Servers, bool TurnUnavailable = false, string? CloudHealth = null)
{
    public bool HasTurn => Servers.Any(s => s.Urls.Any(u => u.StartsWith("turn:", StringComparison.OrdinalIgnoreCase) || u.StartsWith("turns:", StringComparison.OrdinalIgnoreCase)));
    public IReadOnlyList<IceServer> TurnsOnly => Garvora.Voip.TurnsOnly.Servers(Servers);
}

/// <param name="RelayMs">Round trip through the relay in milliseconds.</param>
public sealed record RelayProbeResult(int? RelayMs, string? Protocol = null, string? Error = null)
{
    public bool Ok => RelayMs != null;
}

/// <summary>Pure rules of the relay-media probe — no network, so they test alone.</summary>
public static class RelayMediaRules
{
    /// <summary>Window for the replies to drain once the last datagram is out.</summary>
    public const int DrainMs = 400;
    /// <summary>TURN error 486: allocation quota reached.</summary>
    public const int QuotaCode = 486;

    /// <summary>The send window for a probe budget: whatever's left after the datagrams and the drain,
    /// not less than half a second.</summary>
    public static int SetupMs(int totalMs, int packets, int intervalMs)
        => Math.Max(500, totalMs - (packets * intervalMs + DrainMs));

    /// <summary>`relayA`/`relayB`: both legs held a relayed address.</summary>
    public static RelayMediaSetup Classify(bool relayA, bool relayB, bool open, bool failed,
        IReadOnlyList<int>? codes = null)
    {
        if (!open)
        {
            if (codes != null && codes.Contains(QuotaCode)) return RelayMediaSetup.Refused;
            // With no open path, a quota code means Refused. Otherwise, two relayed legs mean
            // Refused if the setup failed and NoPath if it did not, and anything less means
            // NoRelay.
            return relayA && relayB ? (failed ? RelayMediaSetup.Refused : RelayMediaSetup.NoPath)
                : RelayMediaSetup.NoRelay;
        }

        return RelayMediaSetup.Open;
    }

    /// <summary>The last error code in 300-699 the server gave, or null if there is none.</summary>
    public static int? ServerCode(IReadOnlyList<int>? codes)
        => codes?.Where(c => c is >= 300 and <= 699).Select(c => (int?)c).LastOrDefault();

    /// <summary>
    /// Halves round away from zero, so 1 of 8 gives 13. A zero total gives 0.
    /// </summary>
    public static int Pct(int part, int of) => of > 0 ? (int)Math.Round(100.0 * part / of, MidpointRounding.AwayFromZero) : 0;

    public static (RelayMediaKind Kind, int LossPct, int ReorderPct, int JitterMs) Verdict(int sent, int atB, IReadOnlyList<int> rtts)
    {
        if (sent == 0 || atB == 0) return (RelayMediaKind.Blocked, 0, 0, 0);

        var loss = Pct(sent - atB, sent);
        if (rtts.Count == 0) return (RelayMediaKind.OneWay, loss, 100, 0);

        // Replies beyond atB are clamped, so the reorder share never goes negative.
        var missing = atB - Math.Min(rtts.Count, atB);
        var reorder = Pct(missing, atB);
        // The upper median is used for an even count. For 20, 30, 40 and 50 it picks 40, and the
        // result is (40+1)/2 = 20.
        var half = rtts.Order().ElementAt(rtts.Count / 2);
        return (RelayMediaKind.Ok, loss, reorder, (half + 1) / 2);
    }
}
