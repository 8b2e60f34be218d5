namespace Garvora.Peer;

public abstract record Opened
{
  public sealed record Ok(Garvora.Peer.EnvClass Cls, byte[] MsgId, long Ts, int Ttl, byte[] FromPeerId, bool Known, Garvora.Peer.PeerKeys FromKeys, string Json) : global::Garvora.Peer.Opened;

  public sealed record Fail(string Code) : global::Garvora.Peer.Opened;
}
