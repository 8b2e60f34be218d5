namespace Garvora.Voip.Rtp;

/// <summary>RFC 3550 §5.3.1 header extension; Data a multiple of 4 bytes.</summary>
public sealed record RtpHeaderExt(int Profile, byte[] Data);
