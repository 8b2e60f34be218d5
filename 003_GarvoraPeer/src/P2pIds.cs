namespace Garvora.Peer;

using System.Numerics;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using Garvora.Voip;

public static class P2pIds
{
    public const string PeerPrefix = "p1"; //id: префикс p1 без разделителей; 16 байт в base32 — ровно 26 знаков
    //БАЙТЫ public id адреса: отпечаток ключей, а не открытый текст
    public static byte[] PeerIdRaw(byte[] signPub, byte[] dhPub)
    {
        // The domain label keeps this hash apart from the other derivations, and both keys go
        // through CheckPub before any bytes are hashed.
        ReadOnlySpan<byte[]> parts = [P2pBytes.Utf8("garvora-p2p/v1 id"), P256.CheckPub(signPub), P256.CheckPub(dhPub)];
        return Hkdf.Sha256(parts)[..16]; //id: 16 байт = 128 бит
    }
    public static string PeerIdText(byte[] raw) => PeerPrefix + P2pBytes.Base32(raw);

    public static byte[] ParsePeerId(string s) //id: ровно p1 + 26 знаков base32, иначе адрес отвергается целиком
    {
        // 28 is the two-character prefix plus 26 base32 characters, and the prefix match is
        // case-sensitive.
        if (!s.StartsWith(PeerPrefix, StringComparison.Ordinal) || s.Length != 28) throw new ArgumentException("peerId: ждали p1 + 26 знаков base32");
        return P2pBytes.Unbase32(s[PeerPrefix.Length..], 16);
    }
    public static byte[]? ParsePeerIdOrNull(object? s) //id: внешний адрес qr/ссылки; парсер не должен ронять вызывающего
    {
        if (s is not string text) return null;
        try { return ParsePeerId(text); } catch (ArgumentException) { return null; } //id: плохой адрес — не пара
    }

    /// <summary>
    /// Equal ids compare as 0 and give a||a.
    /// </summary>
    private static byte[] Sorted2(byte[] a, byte[] b) //id: пара упорядочена: обе стороны получают одни и те же байты
        => P2pBytes.Cmp(a, b) <= 0 ? P2pBytes.Concat(a, b) : P2pBytes.Concat(b, a);

    //ключ пары: из общего DH-секрета, по обе стороны совпадает

    public static byte[] PairKey(IDhKey me, byte[] theirDhPub, byte[] myPeerId, byte[] theirPeerId)
        => Hkdf.Derive(P2pBytes.Utf8("garvora-p2p/v1 pair"), me.Dh(theirDhPub), Sorted2(myPeerId, theirPeerId), 32);

    public static byte[] FromTag(byte[] pairKey, byte[] msgId) //id: from = HMAC(pair, msg)[:8]
        => Hkdf.Hmac(pairKey, P2pBytes.Concat(P2pBytes.Utf8("garvora-p2p/v1 from"), msgId))[..8];

    //вещание: метка маяка на сутки UTC
    public static byte[] BeaconTag(byte[] beaconKey, long utcDay, byte[] nc)
        => Hkdf.Hmac(beaconKey, P2pBytes.Concat(P2pBytes.Utf8("garvora-p2p/v1 tag"), P2pBytes.U32(utcDay), nc))[..8];
    /// <summary>
    /// This uses floor rather than truncation, so -1 s is day -1, 86399 is day 0 and 86400 is day
    /// 1.
    /// </summary>
    public static long UtcDayOf(long unixSec) => (long)Math.Floor(unixSec / 86400.0);

    //верификация: ручная сверка по ключам пары, не устройства
    public static string SafetyNumber(byte[] a, byte[] b) //id: "0123 4567 8910"; адреса упорядочены: обе стороны видят одно число
    {
        // 6 bytes reach 2^48 ≈ 2.8e14 and are cut to 12 digits. PadLeft keeps leading zeros, so 42
        // prints as "0000 0000 0042".
        string s = (P256.U(Hkdf.Sha256([P2pBytes.Utf8("garvora-p2p/v1 safety"), Sorted2(a, b)]).AsSpan(0, 6)) % BigInteger.Pow(10, 12)).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(12, '0'); //id: 6 байт → по модулю 1e12
        return $"{s[..4]} {s[4..8]} {s[8..]}";
    }

    //commit к nonce до его раскрытия
    public static byte[] SasCommit(byte[] nonceA, byte[] keysA)
        => Hkdf.Sha256([P2pBytes.Utf8("garvora-p2p/v1 commit"), nonceA, keysA]);

    //SAS: код из ключей и nonce обеих сторон
    public static string SasCode(byte[] keysA, byte[] keysB, byte[] nonceA, byte[] nonceB)
    {
        // Unlike the safety number, the inputs are not sorted, so both sides must pass A's and B's
        // keys and nonces in the same slots. 5 bytes reach about 1.1e12 before the cut to 6
        // digits.
        string s = (P256.U(Hkdf.Sha256([P2pBytes.Utf8("garvora-p2p/v1 sas"), keysA, keysB, nonceA, nonceB]).AsSpan(0, 5)) % 1000000).ToString(System.Globalization.CultureInfo.InvariantCulture).PadLeft(6, '0'); //id: 5 байт → по модулю миллиона
        return $"{s[..3]} {s[3..]}";
    }
    //SAS поверх QR: доказательство по ключам показывающего и сканирующего
    public static byte[] QrProof(byte[] t, byte[] keysShower, byte[] keysScanner)
        => Hkdf.Hmac(t, P2pBytes.Concat(P2pBytes.Utf8("garvora-p2p/v1 qr"), keysShower, keysScanner));
}
