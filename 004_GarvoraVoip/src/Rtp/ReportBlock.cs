namespace Garvora.Voip.Rtp;

/// <summary>Report block: потери, джиттер и эхо SR для измерения RTT — RFC 3550 §6.4.1.</summary>
public sealed record ReportBlock(uint Ssrc, int FractionLost, int CumulativeLost, uint ExtHighestSeq, uint Jitter, uint Lsr, uint Dlsr);
