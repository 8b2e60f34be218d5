namespace Garvora.Peer;

public sealed record EnvClass(string Wire, int Id, int TtlMax)
{
  public static readonly Garvora.Peer.EnvClass Ring = new Garvora.Peer.EnvClass("ring", 1, 30);

  public static readonly Garvora.Peer.EnvClass Cancel = new Garvora.Peer.EnvClass("cancel", 2, 120);

  public static readonly Garvora.Peer.EnvClass Sig = new Garvora.Peer.EnvClass("sig", 3, 60);

  public static readonly Garvora.Peer.EnvClass Presence = new Garvora.Peer.EnvClass("presence", 4, 10);

  public static readonly Garvora.Peer.EnvClass Pair = new Garvora.Peer.EnvClass("pair", 5, 300);

  public static readonly Garvora.Peer.EnvClass Ctl = new Garvora.Peer.EnvClass("ctl", 6, 120);

  public static readonly System.Collections.Generic.IReadOnlyList<Garvora.Peer.EnvClass> All = [
    Garvora.Peer.EnvClass.Ring,
    Garvora.Peer.EnvClass.Cancel,
    Garvora.Peer.EnvClass.Sig,
    Garvora.Peer.EnvClass.Presence,
    Garvora.Peer.EnvClass.Pair,
    Garvora.Peer.EnvClass.Ctl
  ];

  public static Garvora.Peer.EnvClass OfId(int id)
  {
    return global::System.Linq.Enumerable.FirstOrDefault(Garvora.Peer.EnvClass.All, (Garvora.Peer.EnvClass c) => {
      return c.Id == id;
    });
  }

  public static Garvora.Peer.EnvClass Of(string wire)
  {
    return global::System.Linq.Enumerable.FirstOrDefault(Garvora.Peer.EnvClass.All, (Garvora.Peer.EnvClass c) => {
      return c.Wire == wire;
    });
  }

  public bool KeysAllowed
  {
    get
    {
      if (object.Equals(this, Garvora.Peer.EnvClass.Pair) || object.Equals(this, Garvora.Peer.EnvClass.Ring) || object.Equals(this, Garvora.Peer.EnvClass.Sig))
      {
        return true;
      }
      else
      {
        return object.Equals(this, Garvora.Peer.EnvClass.Cancel);
      }
    }
  }

  public override string ToString()
  {
    return this.Wire;
  }
}
