/*
 * Derives keys with HMAC-SHA-256: Extract turns salt and input key material into a pseudorandom
 * key, Expand stretches that key by chaining HMAC blocks, and Derive runs the two in that order.
 */
using System.Security.Cryptography;

namespace Garvora.Peer;

/// <summary>
/// HKDF-SHA-256 (RFC 5869): Extract и Expand.
/// </summary>
public static class Hkdf
{
    /// <summary>
    /// An empty key is replaced with 32 zero bytes, the same key that an empty salt gets in
    /// Extract.
    /// </summary>
    public static byte[] Hmac(byte[] key, byte[] data) =>
        HMACSHA256.HashData(key.Length == 0 ? new byte[32] : key, data);

    /// <summary>Extract(salt||ikm): пустая salt – 32 нулевых байта (RFC 5869 §2.2).</summary>
    public static byte[] Extract(byte[]? salt, byte[] ikm) =>
        Hmac(salt is { Length: > 0 } ? salt : new byte[32], ikm);

    /// Expand; L ≤ 8160 (255·HashLen).
    public static byte[] Expand(byte[] prk, byte[] info, int len)
    {
        // The 255-block cap keeps the one-byte counter from wrapping: 255 blocks of 32 bytes make
        // 8160.
        if (len > 255 * 32)
            throw new ArgumentException("HKDF: L слишком велико");
        var t = new List<byte>(len + 32);
        var prev = Array.Empty<byte>();
        for (int i = 1; t.Count < len; i++)
        {
            // Each block is HMAC(prk, previous block ‖ info ‖ counter), with the counter starting
            // at 1 and no previous block the first time.
            prev = Hmac(prk, P2pBytes.Concat(prev, info, [(byte)i]));
            t.AddRange(prev);
        }

        // The last block can overshoot, so the result is cut: len 40 takes two blocks, 64 bytes,
        // trimmed to 40.
        return t.Take(len).ToArray();
    }

    /// <summary>Extract+Expand.</summary>
    public static byte[] Derive(byte[] salt, byte[] ikm, byte[] info, int len) =>
        Expand(Extract(salt, ikm), info, len);

    /// <summary>SHA-256 от конкатенации.</summary>
    public static byte[] Sha256(params ReadOnlySpan<byte[]> xs) =>
        SHA256.HashData(P2pBytes.Concat(xs));
}
