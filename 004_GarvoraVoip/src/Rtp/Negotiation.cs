namespace Garvora.Voip.Rtp;

/// <summary>Result of SDP offer/answer processing for RTP line media.</summary>
public abstract record Negotiation
{
    /// <summary>Successful negotiation result.</summary>
    public sealed record Ok(SdpCodec Codec, SdpTelephoneEvent? TelephoneEvent, string Dtmf, string LocalDirection,
        bool Send, bool Recv, bool RemoteHold, SdpRemote Remote, int PtimeMs, SdpSrtp Srtp,
        IReadOnlyList<string> RejectedStreams, int AudioIndex = 0) : Negotiation;

    /// <summary>Negotiation failure.</summary>
    public sealed record Fail(int Status, string? Reason) : Negotiation;
}
