using System;
using Garvora.Voip.Sdp;

namespace Garvora.Voip.Rtp;

/// <summary>
/// Status and Reason are exposed as properties and also appear in the message text.
/// </summary>
public sealed class RtpNegotiationException(SdpFailure reason)
    : InvalidOperationException($"RTP negotiation failed ({reason.Status}: {reason.Reason}).")
{
    public int Status { get; } = reason.Status;
    public string Reason { get; } = reason.Reason;
}
