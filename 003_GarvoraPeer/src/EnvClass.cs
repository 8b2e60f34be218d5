namespace Garvora.Peer;

/// <summary>
/// Closed set of envelope classes. Wire is the text name and Id the numeric tag, and both are
/// unique across All, so OfId and Of each resolve to at most one entry.
/// </summary>
public sealed record EnvClass(string Wire, int Id, int TtlMax)
{
  public static readonly EnvClass Ring = new EnvClass("ring", 1, 30);

  public static readonly EnvClass Cancel = new EnvClass("cancel", 2, 120);

  public static readonly EnvClass Sig = new EnvClass("sig", 3, 60);

  public static readonly EnvClass Presence = new EnvClass("presence", 4, 10);

  public static readonly EnvClass Pair = new EnvClass("pair", 5, 300);

  public static readonly EnvClass Ctl = new EnvClass("ctl", 6, 120);

  public static readonly IReadOnlyList<EnvClass> All = [
    EnvClass.Ring,
    EnvClass.Cancel,
    EnvClass.Sig,
    EnvClass.Presence,
    EnvClass.Pair,
    EnvClass.Ctl
  ];

  /// <summary>
  /// An id outside All gives null, not an exception.
  /// </summary>
  public static EnvClass OfId(int id)
  {
    return Enumerable.FirstOrDefault(EnvClass.All, (EnvClass c) => {
      return c.Id == id;
    });
  }

  /// <summary>
  /// Wire matching is ordinal and case-sensitive; an unknown or null wire gives null.
  /// </summary>
  public static EnvClass Of(string wire)
  {
    return Enumerable.FirstOrDefault(EnvClass.All, (EnvClass c) => {
      return c.Wire == wire;
    });
  }

  public bool KeysAllowed
  {
    get
    {
      // Pair, Ring, Sig and Cancel allow keys; Presence and Ctl do not. Records compare by value,
      // so an equal instance built elsewhere also qualifies.
      if (object.Equals(this, EnvClass.Pair) || object.Equals(this, EnvClass.Ring) || object.Equals(this, EnvClass.Sig))
      {
        return true;
      }
      else
      {
        return object.Equals(this, EnvClass.Cancel);
      }
    }
  }

  public override string ToString()
  {
    return this.Wire;
  }
}
