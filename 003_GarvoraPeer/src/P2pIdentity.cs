using System.Security.Cryptography;

namespace Garvora.Peer;

/// <summary>Долговечная идентичность (две независимые пары ключей).</summary>
public interface IP2pIdentity
{
    /// <summary>ECDSA P-256 (signing) public key: 65-byte uncompressed SEC1.</summary>
    byte[] SignPub { get; }
    /// <summary>DH-ключ P-256 (ECDH).</summary>
    IDhKey DhKey { get; }
    /// <summary>
    /// Default members apply only when the implementer does not declare them. SoftIdentity
    /// overrides PeerId but not DhPub or Keys.
    /// </summary>
    byte[] DhPub => DhKey.Pub;
    /// <summary>Sign msg with the signing key (ECDSA P-256, raw r||s).</summary>
    byte[] Sign(byte[] msg);
    /// <summary>
    /// This is recomputed on every access through the interface.
    /// </summary>
    byte[] PeerId => P2pIds.PeerIdRaw(SignPub, DhPub);
    byte[] Keys => P2pBytes.Concat(SignPub, DhPub);
}

/// <summary>Программная идентичность: подпись через <see cref="P256.SignRaw"/>, DH через <see cref="SoftDhKey"/>.</summary>
public sealed class SoftIdentity : IP2pIdentity
{
    public byte[] SignPub { get; }
    public IDhKey DhKey { get; }
    private readonly byte[] _skSign;
    public byte[] PeerId { get; }

    public SoftIdentity(byte[] skSign, byte[] skDh)
    {
        _skSign = skSign;
        SignPub = P256.PubOf(skSign);
        DhKey = new SoftDhKey(skDh);
        PeerId = P2pIds.PeerIdRaw(SignPub, DhKey.Pub);
    }
    public byte[] Sign(byte[] msg) => P256.SignRaw(_skSign, msg);
    public static SoftIdentity Random()
        => new(P256.Generate().Item1, P256.Generate().Item1);
}
