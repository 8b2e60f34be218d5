/*
 * Implements HPKE. Encap or Decap turns one or two P-256 Diffie-Hellman results, tied to the
 * public keys involved, into a shared secret. Schedule derives an AES-GCM key, base nonce and
 * exporter secret from that secret and the caller's info, and SealAt/OpenAt then encrypt or
 * decrypt per sequence number. Seal and Open chain these steps for one message at sequence 0. Both
 * sides must use the same mode and info, or the keys differ and decryption fails.
 */
using System.Security.Cryptography;

namespace Garvora.Peer;

/// <summary>
/// HPKE (RFC 9180): DHKEM-P256, HKDF-SHA256, AES-128-GCM; режимы base и auth.
/// </summary>
public static class Hpke
{
    public const int KemId = 0x0010, KdfId = 0x0001, AeadId = 0x0001;
    public const int ModeBase = 0x00, ModeAuth = 0x02;
    /// <summary>
    /// Byte lengths: 32-byte shared secret, 16-byte AES-128 key and 12-byte GCM nonce.
    /// </summary>
    private const int NSecret = 32, NSk = 32, NK = 16, NN = 12, NH = 32;
    private static readonly byte[] KemSuite;
    private static readonly byte[] HpkeSuite;
    static Hpke()
    {
        // The KEM suite is "KEM" plus the 2-byte KEM id. The HPKE suite is "HPKE" plus the KEM,
        // KDF and AEAD ids, so KEM and schedule derivations get different inputs.
        KemSuite = P2pBytes.Concat(P2pBytes.Utf8("KEM"), P2pBytes.U16(0x0010));
        HpkeSuite = P2pBytes.Concat(P2pBytes.Utf8("HPKE"), P2pBytes.U16(0x0010), P2pBytes.U16(0x0001), P2pBytes.U16(0x0001));
    }
    private static readonly byte[] V1 = P2pBytes.Utf8("HPKE-v1");

    private static byte[] LabeledExtract(byte[] suite, byte[] salt, string label, byte[] ikm)
        => Hkdf.Extract(salt, P2pBytes.Concat(V1, suite, P2pBytes.Utf8(label), ikm));
    private static byte[] LabeledExpand(byte[] suite, byte[] prk, string label, byte[] info, int len)
        => Hkdf.Expand(prk, P2pBytes.Concat(P2pBytes.U16(len), V1, suite, P2pBytes.Utf8(label), info), len);

    /// <summary>RFC DeriveKeyPair(ikm) для P-256: кандидаты counter=0..255.</summary>
    public static SoftDhKey DeriveKeyPair(byte[] ikm)
    {
        var dkpPrk = LabeledExtract(KemSuite, Array.Empty<byte>(), "dkp_prk", ikm);
        // A candidate is accepted only if it is nonzero and below the curve order as a scalar. If
        // all 256 counters fail, the method throws.
        for (int counter = 0; counter < 256; counter++)
        {
            var cand = LabeledExpand(KemSuite, dkpPrk, "candidate", new[] { (byte)counter }, 32);
            var sk = P256.U(cand);
            if (!sk.IsZero && sk < P256.Order) return new SoftDhKey(cand);
        }
        throw new InvalidOperationException("DeriveKeyPairError");
    }

    private static byte[] ExtractAndExpand(byte[] dh, byte[] kemContext)
        => LabeledExpand(KemSuite, LabeledExtract(KemSuite, Array.Empty<byte>(), "eae_prk", dh), "shared_secret", kemContext, NSecret);

    /// <summary>Отправитель. sender==null → base; иначе auth (добавляются DH отправителя и его открытый ключ).</summary>
    public static Encapsulated Encap(byte[] pkR, IDhKey eph, IDhKey? sender = null)
    {
        P256.CheckPub(pkR);
        var firstDh = eph.Dh(pkR);
        // Auth mode appends the sender's static DH with the recipient, which ties the secret to
        // the sender's key. Decap must join the two results in the same order.
        var dh = sender is null ? firstDh : P2pBytes.Concat(firstDh, sender.Dh(pkR));
        var kemContext = sender is null
            ? P2pBytes.Concat(eph.Pub, pkR)
            : P2pBytes.Concat(eph.Pub, pkR, sender.Pub);
        return new Encapsulated(ExtractAndExpand(dh, kemContext), eph.Pub);
    }

    /// <summary>Receiver. pkS==null → base; для auth нужен pkS отправителя.</summary>
    public static byte[] Decap(byte[] enc, IDhKey recipient, byte[]? pkS = null)
    {
        P256.CheckPub(enc);
        var firstDh = recipient.Dh(enc);
        // pkS is checked before use, and the ephemeral-then-static order matches Encap.
        var dh = pkS is null ? firstDh : P2pBytes.Concat(firstDh, recipient.Dh(P256.CheckPub(pkS)));
        var kemContext = pkS is null
            ? P2pBytes.Concat(enc, recipient.Pub)
            : P2pBytes.Concat(enc, recipient.Pub, pkS);
        return ExtractAndExpand(dh, kemContext);
    }

    public sealed record Encapsulated(byte[] SharedSecret, byte[] Enc);

    /// <summary>Key schedule §5.1 с пустыми psk и psk_id. mode: 0x00 base / 0x02 auth.</summary>
    public static KeySchedule Schedule(int mode, byte[] sharedSecret, byte[] info)
    {
        // Because psk_id is empty, pskIdHash is the same on every call. Only mode and info change
        // ctx, which is 1 + 32 + 32 = 65 bytes.
        var pskIdHash = LabeledExtract(HpkeSuite, Array.Empty<byte>(), "psk_id_hash", Array.Empty<byte>());
        var infoHash = LabeledExtract(HpkeSuite, Array.Empty<byte>(), "info_hash", info);
        var ctx = P2pBytes.Concat(new[] { (byte)mode }, pskIdHash, infoHash);
        var secret = LabeledExtract(HpkeSuite, sharedSecret, "secret", Array.Empty<byte>());
        return new KeySchedule(
            ctx, secret,
            LabeledExpand(HpkeSuite, secret, "key", ctx, NK),
            LabeledExpand(HpkeSuite, secret, "base_nonce", ctx, NN),
            LabeledExpand(HpkeSuite, secret, "exp", ctx, NSecret));
    }
    public sealed record KeySchedule(byte[] KeyScheduleContext, byte[] Secret, byte[] Key, byte[] BaseNonce, byte[] ExporterSecret);

    /// <summary>nonce = base_nonce XOR I2OSP(seq).</summary>
    public static byte[] NonceAt(byte[] baseNonce, long seq)
    {
        // Example: seq=1 becomes eleven zero bytes followed by 0x01, so only the last nonce byte
        // changes. Reusing a seq with the same key repeats the nonce.
        var b = P2pBytes.I2osp(seq, NN);
        var o = new byte[NN];
        for (int i = 0; i < NN; i++) o[i] = (byte)(baseNonce[i] ^ b[i]);
        return o;
    }

    public static byte[] SealAt(KeySchedule ks, long seq, byte[] aad, byte[] pt)
    {
        using var a = new AesGcm(ks.Key, 16);
        // The output is the ciphertext followed by the 16-byte tag.
        var ct = new byte[pt.Length + 16];
        a.Encrypt(NonceAt(ks.BaseNonce, seq), pt, ct.AsSpan(0, pt.Length), ct.AsSpan(pt.Length), aad);
        return ct;
    }
    public static byte[] OpenAt(KeySchedule ks, long seq, byte[] aad, byte[] ct)
    {
        // A shorter input cannot hold the tag. If the tag check fails, Decrypt throws instead of
        // returning.
        if (ct.Length < 16) throw new ArgumentException("hpke: шифртекст короче тега");
        using var a = new AesGcm(ks.Key, 16);
        var pt = new byte[ct.Length - 16];
        a.Decrypt(NonceAt(ks.BaseNonce, seq), ct.AsSpan(0, pt.Length), ct.AsSpan(pt.Length), pt, aad);
        return pt;
    }
    /// <summary>
    /// Exported values depend on ctx and len but not on any sequence number.
    /// </summary>
    public static byte[] ExportSecret(KeySchedule ks, byte[] ctx, int len) => LabeledExpand(HpkeSuite, ks.ExporterSecret, "sec", ctx, len);

    /// <summary>Одношотный одноразовый seal (seq=0): auth если задан sender-dh.</summary>
    public static Sealed Seal(byte[] pkR, byte[] info, byte[] aad, byte[] pt, IDhKey eph, IDhKey? sender)
    {
        var enc = Encap(pkR, eph, sender);
        var ks = Schedule(sender is null ? ModeBase : ModeAuth, enc.SharedSecret, info);
        return new Sealed(enc.Enc, SealAt(ks, 0, aad, pt));
    }
    /// <summary>Одношотное одноразовое открытие (pkS задан ⇒ auth).</summary>
    public static byte[] Open(byte[] enc, IDhKey recipient, byte[] info, byte[] aad, byte[] ct, byte[]? pkS)
    {
        var ss = Decap(enc, recipient, pkS);
        var ks = Schedule(pkS is null ? ModeBase : ModeAuth, ss, info);
        return OpenAt(ks, 0, aad, ct);
    }
    public sealed record Sealed(byte[] Enc, byte[] Ct);
}
