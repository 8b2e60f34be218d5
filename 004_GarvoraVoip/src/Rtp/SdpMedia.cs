using System.Buffers.Binary;
using System.Numerics;
using System.Security.Cryptography;

namespace Garvora.Voip.Rtp;

/// <summary>Invalid SDP line (RFC 4566 structural check in the parser).</summary>
public sealed class SdpException(string msg) : ArgumentException(msg) { }

// Value types: immutable records compared by value, cloned via `with`;
// SdpMedia keeps settable properties.
public sealed record SdpConnection(string Family, string Addr);

/// <summary>
/// Clock is in Hz; Channels is 1 unless given.
/// </summary>
public sealed record SdpRtpmap(string Name, int Clock, int Channels = 1);

/// <summary>
/// Fields follow the order of an `a=crypto` line: tag, suite, key parameters, session parameters.
/// </summary>
public sealed record SdpCrypto(int Tag, string Suite, string KeyParams, string SessionParams);

/// <summary>
/// Port and address from `a=rtcp`; null on the media means the line was absent.
/// </summary>
public sealed record SdpRtcp(int Port, string Addr);

/// <summary>
/// A class, so equality is by reference. fmts and attrs are stored as given, not copied, so the
/// caller's attrs list stays shared. Direction defaults to sendrecv, the SDP default when no
/// direction attribute appears.
/// </summary>
public sealed class SdpMedia(
	string type, int port, string proto, IReadOnlyList<int> fmts, List<string> attrs)
{
	/// <summary>Media type (audio, video, application).</summary>
	public string Type { get; } = type;
	/// <summary>RTP port (0 = rejected).</summary>
	public int Port { get; } = port;
	/// <summary>Transport profile (RTP/AVP, RTP/SAVP, UDP/TLS/RTP/SAVPF).</summary>
	public string Proto { get; } = proto;
	/// <summary>Payload types (static or dynamic).</summary>
	public IReadOnlyList<int> Fmts { get; } = fmts;
	/// <summary>Other `a=` lines not parsed elsewhere.</summary>
	public List<string> Attrs { get; } = attrs;

	/// <summary>Media-level `c=` line; inherits the session-level one if null.</summary>
	public SdpConnection? Connection { get; set; }
	/// <summary>RTP payload-type map (`a=rtpmap`).</summary>
	public Dictionary<int, SdpRtpmap> Rtpmap { get; } = [];
	/// <summary>Payload format parameters keyed by PT (`a=fmtp`).</summary>
	public Dictionary<int, string> Fmtp { get; } = [];
	/// <summary>SRTP keys (`a=crypto`).</summary>
	public List<SdpCrypto> Crypto { get; } = [];
	/// <summary>`a=ptime`: packetisation delay in ms; null = not signalled.</summary>
	public int? Ptime { get; set; }
	/// <summary>Media direction: `sendrecv` / `sendonly` / `recvonly` / `inactive`.</summary>
	public string Direction { get; set; } = "sendrecv";
	/// <summary>`a=rtcp` port and address.</summary>
	public SdpRtcp? Rtcp { get; set; }
	/// <summary>RTCP multiplexed on the RTP port.</summary>
	public bool RtcpMux { get; set; }
}
