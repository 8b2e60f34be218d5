/*
 * Holds a remote peer's signing and DH public keys and derives its peer id once, with the same
 * P2pIds.PeerIdRaw call that IP2pIdentity uses, so local and remote ids compare directly.
 */
namespace Garvora.Peer;

/// <summary>Открытые ключи удалённого пира и его идентификатор.</summary>
public sealed class PeerKeys
{
    public byte[] SignPub { get; }
    public byte[] DhPub { get; }
    public byte[] PeerId { get; }

    public PeerKeys(byte[] signPub, byte[] dhPub)
    {
        SignPub = signPub;
        DhPub = dhPub;
        PeerId = P2pIds.PeerIdRaw(signPub, dhPub);
    }
    public byte[] Keys => P2pBytes.Concat(SignPub, DhPub);
    public string Hex => P2pBytes.Hex(PeerId);
    public static PeerKeys Of(IP2pIdentity id) => new(id.SignPub, id.DhPub);
}
