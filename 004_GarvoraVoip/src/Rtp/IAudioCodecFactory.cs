namespace Garvora.Voip.Rtp;

/// <summary>A codec's construction seam: what a single-purpose
/// fork — media-sfu, a future forwarder — swaps behind Garvora.Voip so the rtp·codec code stays
/// byte-identical rather than a call-specific #if. The defaulted members carry the deltas a fork
/// differs by: multi-channel PCM delivery and the a=fmtp value offered for this codec.</summary>
public interface IAudioCodecFactory
{
	/// <summary>
	/// Name, Clock and DefaultPt describe the codec for the SDP offer, and Create builds the
	/// IAudioCodec. Channels and Fmtp default to mono and no a=fmtp unless a factory overrides
	/// them.
	/// </summary>
	string Name { get; }
	int Clock { get; }
	int DefaultPt { get; }
	IAudioCodec Create();

	/// <summary>PCM channels on the delivery side this codec creates into — 1 mono calls, 2 interleaved stereo rooms.</summary>
	int Channels => 1;

	/// <summary>The a=fmtp value THIS end's SDP advertises for this codec — "minptime=10;useinbandfec=1"
	/// style, or null for none (G.711 has none; Opus offers its machinery).</summary>
	string? Fmtp => null;
}
