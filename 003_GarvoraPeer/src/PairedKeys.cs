namespace Garvora.Peer;

public sealed record PairedKeys(Garvora.Peer.PeerKeys Keys, byte[] PairKey)
{
  public byte[] PeerId
  {
    get
    {
      return this.Keys.PeerId;
    }
  }
}
