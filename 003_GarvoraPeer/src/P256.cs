using System.Numerics;
using System.Security.Cryptography;

namespace Garvora.Peer;

/// <summary>
/// NIST P-256 примитивы: public = 65 байт (0x04‖X‖Y), ECDH = сырой x-общий
/// секрет 32 байта, подпись = сырой IEEE P1363 r‖s 64 байта.
/// ECDH/ECDSA выполняет платформа; вручную – вычисление публичной точки из секрета
/// и проверка публичного ключа перед применением.
/// </summary>
public static class P256
{
    private static readonly BigInteger Gx = Big("6b17d1f2e12c4247f8bce6e563a440f277037d812deb33a0f4a13945d898c296");
    private static readonly BigInteger Gy = Big("4fe342e2fe1a7f9b8ee7eb4a7c0f9e162bce33576b315ececbb6406837bf51f5");
    public static readonly BigInteger P = Big("ffffffff00000001000000000000000000000000ffffffffffffffffffffffff");
    public static readonly BigInteger B = Big("5ac635d8aa3a93e7b3ebbd55769886bc651d06b0cc53b0f63bce3c3e27d2604b");
    public static readonly BigInteger Order = Big("ffffffff00000000ffffffffffffffffbce6faada7179e84f3b9cac2fc632551");

    private static BigInteger Big(string hex) =>
        new BigInteger(Convert.FromHexString(hex), isUnsigned: true, isBigEndian: true);

    internal static BigInteger U(ReadOnlySpan<byte> b) => new(b, isUnsigned: true, isBigEndian: true);

    /// Неотрицательный остаток по модулю p.
    private static BigInteger Mod(BigInteger a)
    {
        // BigInteger % keeps the sign of the dividend, so negative remainders are shifted up by p.
        var r = a % P;
        return r.Sign < 0 ? r + P : r;
    }

    /// Фиксированные 32 big-endian байта: короткое значение дополняется ведущими нулями,
    /// длинное усекается до младших 32 байт.
    internal static byte[] Be32(BigInteger v)
    {
        // ToByteArray returns the minimal length, which can be under 32 bytes when high bytes are
        // zero.
        var raw = v.ToByteArray(isUnsigned: true, isBigEndian: true);
        if (raw.Length == 32)
            return raw;
        if (raw.Length > 32)
            return raw[^32..];
        var o = new byte[32];
        raw.CopyTo(o, 32 - raw.Length);
        return o;
    }

    /// Структурная проверка публичного ключа P-256: 65 байт, префикс 0x04, обе
    /// координаты < p, y² = x³ − 3x + b (mod p). Иные префиксы отклоняются.
    public static byte[] CheckPub(byte[] pk)
    {
        if (pk.Length != 65 || pk[0] != 0x04)
            throw new ArgumentException("ключ P-256: ждали несжатую точку 65 байт");
        var x = U(pk.AsSpan(1, 32));
        var y = U(pk.AsSpan(33, 32));
        // Coordinates at or above p are refused, so each point has exactly one encoding.
        if (x >= P || y >= P)
            throw new ArgumentException("ключ P-256: координата вне поля");
        // y² = x³ − 3x + b (a = −3).
        if (Mod(y * y - (Mod(x * x % P * x - 3 * x + B))) != 0)
            throw new ArgumentException("ключ P-256: точка не на кривой");
        return pk;
    }

    /// true – публичный ключ структурно валиден.
    public static bool IsValidPub(byte[] pk)
    {
        try
        {
            CheckPub(pk);
            return true;
        }
        catch (ArgumentException)
        {
            return false;
        }
    }

    /// Параметры backend'а с ТОЛЬКО публичной точкой (без секрета).
    private static ECParameters PubParams(byte[] pk) => new()
    {
        Curve = ECCurve.NamedCurves.nistP256,
        Q = new ECPoint
        {
            X = pk[1..33],
            Y = pk[33..65]
        }
    };

    /// Параметры backend'а с секретом и точкой; без переданной точки она
    /// вычисляется через PubOf, который сначала проверяет секрет.
    private static ECParameters PrivParams(byte[] sk, byte[]? pk = null)
    {
        // Slicing copies the coordinates out of pk.
        var p = PubParams(pk ?? PubOf(sk));
        p.D = sk;
        return p;
    }

    private static void CheckSecret(byte[] sk)
    {
        var d = U(sk);
        // Valid secrets satisfy 1 ≤ d < n, and the length must be exactly 32 bytes.
        if (sk.Length != 32 || d.Sign <= 0 || d >= Order)
            throw new ArgumentException("секрет P-256 вне диапазона");
    }

    /// <summary>Свежая пара ключей: (секрет32, публичный65[0x04‖X‖Y]).</summary>
    public static (byte[] Sk, byte[] Pub) Generate()
    {
        using var ec = ECDiffieHellman.Create(ECCurve.NamedCurves.nistP256);
        var p = ec.ExportParameters(true);
        // The exported values are normalised through Be32 so the outputs are always 32 and 65
        // bytes.
        return (Be32(U(p.D!)), P2pBytes.Concat(new byte[] { 0x04 }, Be32(U(p.Q.X!)), Be32(U(p.Q.Y!))));
    }

    /// Публичная точка данного секрета: G·k.
    public static byte[] PubOf(byte[] sk)
    {
        CheckSecret(sk);
        var (x, y) = MulG(U(sk));
        return P2pBytes.Concat(new byte[] { 0x04 }, Be32(x), Be32(y));
    }

    /// Сырой x-общий секрет (32 байта): sk·pk. Ключ собеседника проверяется CheckPub.
    public static byte[] Dh(byte[] sk, byte[] pk)
    {
        CheckSecret(sk);
        CheckPub(pk);
        // Both keys are checked before the platform sees them, so an invalid input fails with
        // ArgumentException.
        using var ours = ECDiffieHellman.Create(PrivParams(sk));
        using var theirs = ECDiffieHellman.Create(PubParams(pk));
        return ours.DeriveRawSecretAgreement(theirs.PublicKey);
    }

    /// Подписывает сырыми IEEE P1363 r‖s (64 байта), ECDSA/P-256/SHA-256.
    public static byte[] SignRaw(byte[] sk, byte[] msg)
    {
        CheckSecret(sk);
        using var ecd = ECDsa.Create(PrivParams(sk));
        return ecd.SignData(msg, HashAlgorithmName.SHA256, DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
    }

    /// Проверяет сырыми IEEE P1363 r‖s (64 байта). Диапазоны r/s строго (0, n).
    public static bool VerifyRaw(byte[] pk, byte[] msg, byte[] sig)
    {
        if (sig.Length != 64)
            return false;
        try
        {
            var r = U(sig.AsSpan(0, 32));
            var s = U(sig.AsSpan(32, 32));
            // Out-of-range r or s is rejected here, before any backend call.
            if (r.IsZero || s.IsZero || r >= Order || s >= Order)
                return false;
            CheckPub(pk);
            using var ecd = ECDsa.Create(PubParams(pk));
            return ecd.VerifyData(msg, sig, HashAlgorithmName.SHA256,
                DSASignatureFormat.IeeeP1363FixedFieldConcatenation);
        }
        // Structural failures mean verify false. Rare backend exceptions must not
        // turn public verification into a transport exception.
        catch (Exception e) when (e is ArgumentException or System.Security.Cryptography.CryptographicException)
        {
            return false;
        }
    }

    // --- G·k в координатах Якоби ---

    private static (BigInteger X, BigInteger Y) MulG(BigInteger k)
    {
        BigInteger x = 0, y = 1, z = 0; // бесконечность
        // This is left-to-right double-and-add over the bits of k. Because k is in [1, n), the
        // result is never infinity.
        for (int i = (int)k.GetBitLength() - 1; i >= 0; i--)
        {
            (x, y, z) = Dbl(x, y, z);
            if (!(k >> i).IsEven)
                (x, y, z) = AddAffine(x, y, z, Gx, Gy);
        }

        // Since p is prime, z^(p−2) is 1/z. Affine coordinates are x = X/Z² and y = Y/Z³.
        var ezi = BigInteger.ModPow(z, P - 2, P);
        var ezi2 = Mod(ezi * ezi);
        return (Mod(x * ezi2), Mod(y * ezi2 * ezi));
    }

    private static (BigInteger, BigInteger, BigInteger) Dbl(BigInteger x, BigInteger y, BigInteger z)
    {
        // Infinity, or a point with y = 0, doubles to infinity.
        if (z.IsZero || y.IsZero)
            return (0, 1, 0);
        var zz = Mod(z * z);
        // With a = −3, 3X² − 3Z⁴ factors as 3(X − Z²)(X + Z²).
        var m = Mod(3 * (x - zz) * (x + zz));
        var yy = Mod(y * y);
        var s = Mod(4 * x * yy);
        var nx = Mod(m * m - 2 * s);
        var ny = Mod(m * (s - nx) - 8 * yy * yy);
        var nz = Mod(2 * y * z);
        return (nx, ny, nz);
    }

    /// <summary>
    /// This is mixed addition: the second point is affine (Z = 1).
    /// </summary>
    private static (BigInteger, BigInteger, BigInteger) AddAffine(BigInteger x1, BigInteger y1, BigInteger z1,
        BigInteger x2, BigInteger y2)
    {
        if (z1.IsZero)
            return (x2, y2, 1);
        var z1z1 = Mod(z1 * z1);
        var u2 = Mod(x2 * z1z1);
        var s2 = Mod(y2 * z1z1 * z1);
        var h = Mod(u2 - x1);
        var rr = Mod(s2 - y1);
        // When the x values are equal, the points are either the same (so it doubles) or inverses
        // (so the result is infinity).
        if (h.IsZero)
            return rr.IsZero ? Dbl(x1, y1, z1) : (0, 1, 0);
        var hh = Mod(h * h);
        var hhh = Mod(hh * h);
        var x1hh = Mod(x1 * hh);
        var nx = Mod(rr * rr - hhh - 2 * x1hh);
        var ny = Mod(rr * (x1hh - nx) - y1 * hhh);
        var nz = Mod(z1 * h);
        return (nx, ny, nz);
    }
}
