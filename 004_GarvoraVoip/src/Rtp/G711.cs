/*
 * Converts 16-bit PCM samples to 8-bit G.711 μ-law or A-law codes and back. Each encoder shifts
 * the sample down, takes its magnitude, finds its segment with Seg, packs the segment with four
 * mantissa bits and XORs the result with a mask chosen by sign. Encode calls the encoders once per
 * sample, while Decode reads two 256-entry tables filled once from the decoders.
 */
namespace Garvora.Voip.Rtp;

/// <summary>G.711 μ-law / A-law: 16-bit PCM ↔ 8-bit codes.</summary>
public static class G711
{
    public const byte UlawSilence = 0xFF;
    public const byte AlawSilence = 0xD5;

    private static readonly int[] SegUEnd = [63, 127, 255, 511, 1023, 2047, 4095, 8191];
    private static readonly int[] SegAEnd = [31, 63, 127, 255, 511, 1023, 2047, 4095];

    private static int Seg (int v, int[] tab)
    {
        // Returns the first segment whose upper bound is at least v, or tab.Length when v is above
        // every bound.
        for (int i = 0; i < tab.Length; i++) if (v <= tab[i]) return i;
        return tab.Length;
    }

    public static int UlawEncode (int pcm)
    {
        int mask;
        int val = pcm >> 2;
        if (val < 0) { val = -val; mask = 0x7F; }
        else mask = 0xFF;
        if (val > 8159) val = 8159;
        // Example: pcm 1000 gives val 250, then 283, segment 3, mantissa 1 and code 0xCE, which
        // UlawDecode turns back into 988.
        val += 0x21;
        int s = Seg(val, SegUEnd);
        // The clamp leaves 8159 + 0x21 = 8192, which is past the last bound, so full-scale input
        // returns here.
        if (s >= 8) return 0x7F ^ mask;
        return ((s << 4) | ((val >> (s + 1)) & 0xF)) ^ mask;
    }

    public static int UlawDecode (int code)
    {
        int u = ~code & 0xFF, mant = ((u & 0xF) << 3) + 0x84;
        mant <<= (u & 0x70) >> 4;
        return (u & 0x80) == 0 ? mant - 0x84 : 0x84 - mant;
    }

    public static int AlawEncode (int pcm)
    {
        int mask, val = pcm >> 3;
        if (val >= 0) mask = 0xD5;
        else { mask = 0x55; val = -val - 1; }
        int s = Seg(val, SegAEnd);
        if (s >= 8) return 0x7F ^ mask;
        return ((s << 4) | (s < 2 ? ((val >> 1) & 0xF) : ((val >> s) & 0xF))) ^ mask;
    }

    public static int AlawDecode (int code)
    {
        int a = code ^ 0x55, mant = (a & 0xF) << 4, ex = (a & 0x70) >> 4;
        switch (ex)
        {
            case 0: mant += 8; break;
            case 1: mant += 0x108; break;
            default: mant += 0x108; mant <<= ex - 1; break;
        }
        return (a & 0x80) == 0 ? -mant : mant;
    }

    public static byte[] Encode (ReadOnlySpan<short> pcm, bool alaw)
    {
        var o = new byte[pcm.Length];
        for (int i = 0; i < pcm.Length; i++) o[i] = (byte)(alaw ? AlawEncode(pcm[i]) : UlawEncode(pcm[i]));
        return o;
    }

    /// <summary>
    /// Every possible code byte is indexed, so Decode never goes out of range.
    /// </summary>
    private static readonly short[] UlawTable = Enumerable.Range(0, 256).Select(i => (short)UlawDecode(i)).ToArray();
    private static readonly short[] AlawTable = Enumerable.Range(0, 256).Select(i => (short)AlawDecode(i)).ToArray();

    public static short[] Decode (ReadOnlySpan<byte> codes, bool alaw)
    {
        var t = alaw ? AlawTable : UlawTable;
        var o = new short[codes.Length];
        for (int i = 0; i < codes.Length; i++) o[i] = t[codes[i]];
        return o;
    }
}
