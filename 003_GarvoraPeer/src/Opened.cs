namespace Garvora.Peer;

/// <summary>
/// Only two outcomes are declared: Ok with the decoded fields and payload JSON, or Fail with just a
/// code.
/// </summary>
public abstract record Opened
{
  public sealed record Ok(EnvClass Cls, byte[] MsgId, long Ts, int Ttl, byte[] FromPeerId, bool Known, PeerKeys FromKeys, string Json) : Opened;

  public sealed record Fail(string Code) : Opened;
}
