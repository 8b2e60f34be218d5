using System.Net;

namespace Garvora.Voip.Rtp;

/// <summary>
/// Configuration for the pure-RTP media engine. Built from the host's configuration layer.
/// </summary>
public sealed record RtpMediaConfig
{
    /// <summary>Outbound codec policy (see <see cref="RtpLineMedia"/>).</summary>
    public RtpLineMedia Line { get; init; } = new(null, "off", "rfc4733", 20);
    /// <summary>
    /// Additional configured STUN servers, e.g. <c>["stun:stun.l.google.com:19302"]</c>.
    /// </summary>
    public IReadOnlyList<string> StunServers { get; init; } = Array.Empty<string>();
    /// <summary>An always-on PCM route for this peer (e.g. <c>asterisk:0</c>), or null to use the relay's default.</summary>
    public string? RouteHint { get; init; }
    /// <summary>Host advertised in the c=/o= lines when no usable public address can be discovered. Optional.</summary>
    public string? AdvertisedHost { get; init; }
    /// <summary>Local interface to bind sockets to (default: all interfaces).</summary>
    public IPAddress BindAddress { get; init; } = IPAddress.Any;
    /// <summary>UDP port range (an even RTP port is allocated; RTCP uses RTP+1).</summary>
    public int PortMin { get; init; } = 16384;
    /// <summary>
    /// With RTCP on RTP+1, an even RTP port of 32766 puts RTCP on 32767; PortMin 16384 is also
    /// even, so both ends of the range can hold an RTP port.
    /// </summary>
    public int PortMax { get; init; } = 32766;
    /// <summary>No inbound media for this long → warn.</summary>
    public long NoMediaWarnMs { get; init; } = 10_000;
    /// <summary>No inbound media for this long → tear the call down.</summary>
    public long NoMediaTimeoutMs { get; init; } = 30_000;
    /// <summary>CRLFCRLF keepalive to a learned NAT address, to hold the mapping open.</summary>
    public long KeepaliveMs { get; init; } = 15_000;
    /// <summary>Interval for the (minimal) RTCP Sender Report.</summary>
    public long RtcpIntervalMs { get; init; } = 5_000;
    /// <summary>For this long after the call starts, inbound packets from any source are adopted (restart-safe).</summary>
    public long LearnWindowMs { get; init; } = 3_000;
    /// <summary>Per-attempt STUN response timeout (RFC 5389).</summary>
    public int StunTimeoutMs { get; init; } = 700;
    /// <summary>Fixed de-jitter buffer depth floor and cap.</summary>
    public int JitterMinMs { get; init; } = 40;
    /// <summary>
    /// The de-jitter depth is held between these two values, 40 to 200 ms by default.
    /// </summary>
    public int JitterMaxMs { get; init; } = 200;
}
