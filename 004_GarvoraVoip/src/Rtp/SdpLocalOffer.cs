namespace Garvora.Voip.Rtp;

/// <summary>Local SDP offer to use for RTP line offer/answer.</summary>
public sealed record SdpLocalOffer(
    IReadOnlyList<SdpCodec> Codecs,
    int? TelephoneEventPt,
    string Direction,
    bool Srtp,
    IReadOnlyDictionary<int, int>? TePts = null)
{
    /// <summary>Telephone-event PTs by clock rate; falls back to the single 8 kHz PT.</summary>
    public IReadOnlyDictionary<int, int> TelephoneEventPts =>
        TePts ?? (TelephoneEventPt is { } p
            ? new Dictionary<int, int> { [8000] = p }
            : new Dictionary<int, int>());
}
