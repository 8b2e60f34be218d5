using NAudio.Codecs;
using Adpcm = NAudio.Codecs.G722Codec;

namespace Garvora.Voip.Rtp;

/// <summary>
/// G.722 (ITU-T, 64 kbit/s SB-ADPCM) over NAudio's coder: 16 kHz PCM, two samples to one byte. The RTP
/// clock stays 8000 (RFC 3551 §4.5.2), so a 20 ms frame is 320 samples, 160 bytes and 160 ticks.
/// Each direction keeps its own coder state for the life of the call.
/// </summary>
public sealed class G722Codec : IAudioCodec
{
	private readonly Adpcm _coder = new();
	private readonly G722CodecState _enc = new(64000, G722Flags.None);
	private readonly G722CodecState _dec = new(64000, G722Flags.None);

	public string Name => "G722";
	public int Clock => 8000;
	public int SampleRate => 16000;

	public byte[]? Encode(short[] pcm)
	{
		var outp = new byte[pcm.Length / 2];
		var n = _coder.Encode(_enc, outp, pcm, pcm.Length);
		return n == outp.Length ? outp : outp[..n];
	}

	public short[]? Decode(ReadOnlySpan<byte> payload)
	{
		var outp = new short[payload.Length * 2];
		var n = _coder.Decode(_dec, outp, payload.ToArray(), payload.Length);
		return n == outp.Length ? outp : outp[..n];
	}

	public int FrameSamples(ReadOnlySpan<byte> payload) => payload.Length * 2;
}
