namespace Garvora.Voip.Rtp;

/// <summary>Media settings for a line in RTP mode.</summary>
public sealed record RtpLineMedia(
    IReadOnlyList<string>? Codecs = null,
    string Srtp = "off",
    string DtmfMode = "rfc4733",
    int PtimeMs = 20)
{
    /// <summary>
    /// Only null falls back to PCMU then PCMA; an empty list stays empty.
    /// </summary>
    public IReadOnlyList<string> CodecList => Codecs ?? ["PCMU", "PCMA"];
}
