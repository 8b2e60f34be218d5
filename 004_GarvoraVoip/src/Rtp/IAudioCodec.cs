namespace Garvora.Voip.Rtp;

/// <summary>
/// The codec layer's pluggable seam: one mediaish frame ⇄ PCM path shared by every
/// codec, so the reference's G.722·PCMU·PCMA·Opus coder list is literal, not aspirational — a codec is
/// ⟨name, rtp clock, pt, encode, decode⟩ wearing the only signature the frame↔PCM loop needs. Decode covers
/// exactly one frame (one packet's payload); encode takes one frame's worth of PCM and yields one encoded
/// frame, with null meaning the encoder needs more PCM (a partial frame, buffered for the next tick).
///
/// <para>The two hooks beyond the spec's ⟨name, clock, pt, encode, decode⟩ carry the Opus machinery the
/// reference's pick-and-negotiate stack adds (reference: RFC 7587 parameters):
/// <see cref="ConfigureRemote"/> applies the callee's a=fmtp (maxaveragebitrate, ptime) so this encoder
/// adopts it; <see cref="DecodeLost"/> declares the codec's packet-loss concealment — what the browser canon Opus assumes
/// (no redundancy, FEC off, PLC on); <see cref="OnRemoteLoss"/> feeds its adaptive controllers the
/// receiver-report loss the browser canon uses to switch PLC ⇄ in-band FEC (the work spec's native leg monitors this).</para>
/// </summary>
public interface IAudioCodec
{
	/// <summary>The rtpmap name the m-line offers, e.g. "OPUS".</summary>
	string Name { get; }
	/// <summary>The RTP timestamp clock — Opus declares 48 kHz whatever its rate (RFC 7587 §4.1).</summary>
	int Clock { get; }
	/// <summary>The codec's native PCM sample rate: the call path's 8 kHz for G.711, Opus's configured rate
	/// on the Opus path. The mediaish frames are 20 ms at this rate.</summary>
	int SampleRate { get; }

	/// <summary>Encode one frame's worth of PCM (SampleRate samples per channel) into one encoded frame;
	/// null when the encoder needs more PCM.</summary>
	byte[]? Encode(short[] pcm);

	/// <summary>Decode one packet's payload back to PCM; the frame's sample count (PLC counts too).</summary>
	short[]? Decode(ReadOnlySpan<byte> payload);

	/// <summary>The PCM sample count one payload decodes to.</summary>
	int FrameSamples(ReadOnlySpan<byte> payload);

	/// <summary>Packet-loss concealment for n consecutive skipped frames, or null when the codec has none
	/// (G.711 timestamp-fills silence; Opus's PLC here is the built-in one).</summary>
	short[]? DecodeLost(int n, byte[]? next) => null;

	/// <summary>Apply the remote's negotiated a=fmtp parameters at once, if any are honoured.</summary>
	void ConfigureRemote(string? fmtp) { }

	/// <summary>Feed the remote's receiver-reported loss (0–1) to adaptive controllers — Opus's PLC ⇄ in-band
	/// FEC switch (browser canon). No-op for codecs without the machinery.</summary>
	void OnRemoteLoss(double fraction) { }

	/// <summary>The packetisation interval to use, given the local request and any remote constraint — G.711's
	/// ptime IS a=ptime, so by default the remote's doesn't move our 20 ms grid: the rtp layout takes the
	/// remote ptime only on request (codec default off — the reference's browser canon never sets ptime); Opus follows it
	/// (RFC 7587 — a receiver's a=ptime IS the packet size it wants). The base ignores the constraint.</summary>
	int PtimeFor(int requested) => requested;
}

/// <summary>
/// The two G.711 companding laws (ITU-T G.711 — PCMU μ-law, PCMA A-law), each an 8 kHz sample ⇄ 1 byte
/// continuous mapping.
///
/// <para>The tx direction is a <b>precomputed 512-entry lookup table</b> — one load per sample,
/// byte-exact with the canonical thresholds codec (m/spandsp's <c>linear_to_ulaw</c> /
/// <c>linear_to_alaw</c>); the 256-sample MTU test sweep of all 512 inputs is the pin. The scalar
/// <c>CompandScalar</c> companders are the build-time <b>generator</b> for the tables — kept
/// (rather than replaced) so the canonical predicates stay the table's construction and the sweep asserts
/// identity. They are also the quantisation the decoder output tables inverts. The decoder stays a
/// 256-entry lookup (one load per byte).</para>
/// </summary>
public sealed class G711Codec : IAudioCodec
{
	bool _alaw;

	/// <summary>
	/// The flag picks the law for both directions: true gives PCMA (A-law), false PCMU (μ-law). It
	/// is assigned only here, so an instance never switches law.
	/// </summary>
	public G711Codec(bool alaw) => _alaw = alaw;
	public string Name => _alaw ? "PCMA" : "PCMU";
	/// <summary>
	/// Clock equals SampleRate, so RTP timestamps advance one tick per PCM sample. A 20 ms frame is
	/// 160 samples and 160 ticks.
	/// </summary>
	public int Clock => 8000;
	public int SampleRate => 8000;
	/// <summary>
	/// This declares a non-null result, narrowing the interface's byte[]?. G.711 maps each sample
	/// to one byte, so there is no partial frame to buffer.
	/// </summary>
	public byte[] Encode(short[] pcm) => G711.Encode(pcm, _alaw);
	public short[]? Decode(ReadOnlySpan<byte> payload) => G711.Decode(payload, _alaw);
	/// <summary>
	/// One byte decodes to one sample, so the sample count is the payload length. A 160-byte packet
	/// gives 160 samples. DecodeLost, ConfigureRemote, OnRemoteLoss and PtimeFor keep their
	/// interface defaults here.
	/// </summary>
	public int FrameSamples(ReadOnlySpan<byte> payload) => payload.Length;
}
