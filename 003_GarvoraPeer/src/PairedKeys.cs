namespace Garvora.Peer;

public sealed record PairedKeys(PeerKeys Keys, byte[] PairKey)
{
  /// <summary>
  /// Read through Keys, so it always matches the wrapped keys; PairKey is kept alongside.
  /// </summary>
  public byte[] PeerId
  {
    get
    {
      return this.Keys.PeerId;
    }
  }
}
