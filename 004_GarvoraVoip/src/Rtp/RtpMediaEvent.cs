/*
 * Declares the media events as sealed records nested in one abstract base, so a handler can switch
 * on the event type and read its positional fields.
 */
namespace Garvora.Voip.Rtp;

public abstract record RtpMediaEvent
{
    /// <summary>
    /// Codec and Dtmf are nullable, so a ready event may carry neither.
    /// </summary>
    public sealed record MediaReady(string? Codec, bool Srtp, int PtimeMs, string? Dtmf, bool RemoteHold, bool Early) : RtpMediaEvent;
    public sealed record FirstPacket : RtpMediaEvent;
    public sealed record NoMediaWarning(long SilentMs) : RtpMediaEvent;
    public sealed record MediaRestored : RtpMediaEvent;
    public sealed record MediaTimeout(long SilentMs) : RtpMediaEvent;
    public sealed record RemoteLearned(bool AddrChanged, bool PortChanged, bool Rtcp) : RtpMediaEvent;
    public sealed record StunResult(bool Mapped, long Ms) : RtpMediaEvent;
    public sealed record DtmfReceived(string Digit) : RtpMediaEvent;
    public sealed record Failure(string Kind) : RtpMediaEvent;
    public sealed record EndpointChanged : RtpMediaEvent;
}
