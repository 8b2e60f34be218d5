namespace Garvora.Peer;

/// <summary>
/// Программный ключ ECDH P-256: секрет хранится в памяти процесса.
/// </summary>
public sealed class SoftDhKey : IDhKey
{
    private readonly byte[] _sk;

    public SoftDhKey(byte[] sk, byte[]? pub = null)
    {
        _sk = sk;
        // When pub is given it is stored as is. When it is omitted, it is derived from sk, which
        // also range-checks sk.
        Pub = pub ?? P256.PubOf(sk);
    }

    public byte[] Pub { get; }

    /// <summary>
    /// The peer key is checked as a P-256 point before agreement.
    /// </summary>
    public byte[] Dh(byte[] peerPub) => P256.Dh(_sk, P256.CheckPub(peerPub));

    public static SoftDhKey Random()
    {
        var (sk, pub) = P256.Generate();
        return new SoftDhKey(sk, pub);
    }
}
