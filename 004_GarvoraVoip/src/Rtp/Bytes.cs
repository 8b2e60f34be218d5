/*
 * Big-endian reads and writes at an offset into byte spans, plus hex conversion and concatenation
 * into new arrays; the RTP packet code uses these for its header fields.
 */
using System.Numerics;

namespace Garvora.Voip.Rtp;

/// <summary>Shared big‑endian helpers and culture‑independent hex.</summary>
public static class Bytes
{
	/// <summary>
	/// Reads two bytes, high byte first: bytes 0x12, 0x34 give 0x1234. An offset too close to the
	/// span end throws.
	/// </summary>
	public static int U16(ReadOnlySpan<byte> b, int o) => b[o] << 8 | b[o + 1];

	public static uint U32(ReadOnlySpan<byte> b, int o) => (uint)(U16(b, o) << 16 | U16(b, o + 2));

	/// <summary>
	/// Writes only the low 16 bits of v, high byte first.
	/// </summary>
	public static void Put16(Span<byte> b, int o, int v) { b[o] = (byte)(v >>> 8); b[o + 1] = (byte)v; }

	public static void Put32(Span<byte> b, int o, uint v)
	{ b[o] = (byte)(v >> 24); b[o + 1] = (byte)(v >> 16); b[o + 2] = (byte)(v >> 8); b[o + 3] = (byte)v; }

	/// <summary>Culture-independent lowercase hex.</summary>
	public static string Hex(ReadOnlySpan<byte> b) => Convert.ToHexStringLower(b);

	public static byte[] Unhex(string s) => Convert.FromHexString(s);

	public static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b) => [.. a, .. b];

	public static byte[] Concat(ReadOnlySpan<byte> a, ReadOnlySpan<byte> b, ReadOnlySpan<byte> c) => [.. a, .. b, .. c];
}
