namespace VelreVan.Intercom;

/// <summary>
/// Events that drive the language-lock state machine.
/// </summary>
public abstract record LangLockEvent
{
   /// <summary>Install the initial lang, cls, and askable.</summary>
   public sealed record Init(
      string Self,
      string Initial,
      string Lang,
      LangClass? Cls,
      bool Askable
   ) : LangLockEvent;

   /// <summary>The own language changed.</summary>
   public sealed record SelfLang(string Lang) : LangLockEvent;

   /// <summary>Choose a candidate lang, optionally on behalf of the peer.</summary>
   public sealed record Choose(string Lang, LangClass Cls, bool ByPeer = false) : LangLockEvent;

   /// <summary>An utterance in <paramref name="Lang"/>.</summary>
   public sealed record Speech(string Lang, bool Final, int Words, bool Echo, long Now) : LangLockEvent;

   /// <summary>Peer sent an Answer with <paramref name="Accept"/> for chat <paramref name="Id"/>.</summary>
   public sealed record Answer(string Id, bool Accept, long Now) : LangLockEvent;

   /// <summary>Tick carrying the current time.</summary>
   public sealed record Tick(long Now) : LangLockEvent;

   /// <summary>Peer answer-ability flipped.</summary>
   public sealed record AskableChanged(bool Askable) : LangLockEvent;

   /// <summary>User pressed dismiss.</summary>
   public sealed record Dismiss : LangLockEvent;

   /// <summary>Reset the machine.</summary>
   public sealed record Reset : LangLockEvent;
}
