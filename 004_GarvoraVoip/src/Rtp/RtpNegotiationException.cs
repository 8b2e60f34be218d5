/*
 * Raises a failed negotiation result as an exception exposing its status and reason.
 */
using System;

namespace Garvora.Voip.Rtp;

public sealed class RtpNegotiationException(Negotiation.Fail reason)
    : InvalidOperationException($"RTP negotiation failed ({reason.Status}: {reason.Reason}).")
{
    public int Status { get; } = reason.Status;
    public string Reason { get; } = reason.Reason;

    /// <summary>
    /// Wraps the raw status and reason in a Fail first.
    /// </summary>
    public RtpNegotiationException(int status, string? reason) : this(new Negotiation.Fail(status, reason)) { }
}
