/*
 * Immutable records for parsed SDP data: a session with its origin, connection, attributes and
 * media, plus codec, telephone-event, remote-endpoint and SRTP crypto entries.
 */
namespace Garvora.Voip.Rtp;

public sealed record SdpSession(string Origin, SdpConnection Connection, IReadOnlyList<string> Attrs, IReadOnlyList<SdpMedia> Media);

public sealed record SdpCodec(string Name, int Pt, int Clock, int Channels = 1, string? Fmtp = null);

public sealed record SdpTelephoneEvent(int Pt, string Events);

public sealed record SdpRemote(string? Family, string? Addr, int Port, int RtcpPort, bool RtcpMux);

/// <summary>SRTP crypto entry (a=crypto, RFC 4568).</summary>
public sealed record SdpSrtp(int Tag, string Suite, string KeyHex, string SaltHex)
{
    /// <summary>
    /// Shows tag and suite but masks the key and omits the salt, so logging an entry never prints
    /// its key material.
    /// </summary>
    public override string ToString() => $"SdpSrtp(tag={Tag}, suite={Suite}, key=***)";
}
