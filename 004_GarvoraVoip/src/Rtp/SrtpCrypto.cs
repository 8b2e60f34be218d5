using System.Buffers.Binary;
using System.Security.Cryptography;

namespace Garvora.Voip.Rtp;

/// <summary>SRTP crypto (RFC 3711/7714): KDF→ключи сессии, HMAC-SHA1-тег, keystream AES-CM.</summary>
public static class SrtpCrypto
{
    /// <summary>Keystream AES-CM: AES_ECB(master_key, IV ⊕ (counter_32 в 2..3 старших байтах)).</summary>
    public static byte[] Keystream(Aes aes, ReadOnlySpan<byte> iv, int n)
    {
        // Rounds up to whole AES blocks, then trims; n=20 gives 2 blocks, 32 bytes encrypted, the
        // first 20 returned.
        int blocks = (n + 15) / 16;
        var input = new byte[blocks * 16];
        for (int b = 0; b < blocks; b++)
        {
            iv.CopyTo(input.AsSpan(b * 16, 16));
            uint c = (uint)b;
            // Adds the block number to the IV as a big-endian integer from the last byte, carrying
            // into higher bytes; stops once counter and carry are both zero.
            for (int k = 15; k >= 0 && c != 0; k--)
            {
                uint s = input[b * 16 + k] + (c & 0xFF);
                input[b * 16 + k] = (byte)s; c = (c >> 8) + (s >> 8);
            }
        }
        byte[] ks = aes.EncryptEcb(input, PaddingMode.None);
        return n == ks.Length ? ks : ks[..n];
    }

    /// <summary>Keystream AES-CM напрямую от ключа-байтов (для KDF: RFC 3711 §4.3.2).</summary>
    public static byte[] Keystream(byte[] key, ReadOnlySpan<byte> iv, int n)
    {
        using var aes = Aes.Create();
        aes.Key = key;
        return Keystream(aes, iv, n);
    }

    /// <summary>KDF (RFC 3711 §4.3.1): выводит сессионный ключ из master_key/salt через AES-CM.</summary>
    public static byte[] Kdf(byte[] masterKey, byte[] masterSalt, int label, int n)
    {
        var kdfIv = new byte[16];
        masterSalt.CopyTo(kdfIv, 0);
        // The 14-byte salt leaves bytes 14..15 zero, so they serve as the block counter.
        kdfIv[7] ^= (byte)label;
        return Keystream(masterKey, kdfIv, n);
    }

    /// <summary>packet_index = (ROC << 16) | SEQ → IV сессии (RFC 3711 §4.1.1).</summary>
    public static byte[] Iv(byte[] salt, uint ssrc, long index)
    {
        var iv = new byte[16];
        salt.CopyTo(iv, 0);
        for (int i = 0; i < 4; i++)
        {
            iv[4 + i] ^= (byte)(ssrc >> (24 - 8 * i));
        }

        for (int i = 0; i < 6; i++)
        {
            // The 48-bit index fills bytes 8..13, leaving bytes 14..15 for the block counter.
            iv[13 - i] ^= (byte)((ulong)index >> (8 * i));
        }

        return iv;
    }

    /// <summary>RFC 3711 §3.3.1: угадывает packet_index по SEQ — (roc, index).</summary>
    public static (long roc, long index) GuessIndex(int sl, long roc, int seq)
    {
        // Example: sl=65000, roc=3, seq=10 gives 32232 > 10, so roc becomes 4 and index is
        // 4*65536+10=262154; ROC wraps at 2^32.
        long g = sl < 32768
            ? (seq - sl <= 32768 ? roc : (roc - 1) & 0xFFFFFFFFL)
            : (sl - 32768 <= seq ? roc : (roc + 1) & 0xFFFFFFFFL);
        return (g, g * 65536L + seq);
    }
}
