using VelreVan.Api;
using VelreVan.Calllog;

namespace VelreVan.NumberCard;

/// <summary>
/// Имя звонка или строки журнала: чего не назвал звонок, называет память по
/// ключу номера (<see cref="NumberNameMemo"/>).
/// </summary>
public static class NumberTitle
{
   public static (string? Name, PhonePbxLogEntry Outbound) Names(
      PhonePbxLogEntry e, NumberNameMemo memo, string? baseName = null)
   {
      var number = LogPeer.ExternalNumber(e);
      if (number is null)
         return (baseName, e); // внутренняя линия — имя из нумерации, по номеру не ищут

      // A remembered name overrides baseName; Cleared gives a null name here, so baseName stays in
      // use.
      var name = memo.Name(number);
      // Карточка опрошена и имени не назвала — имя из записи журнала убирается.
      var outbound = name is null && memo.IsCleared(number)
         ? e with { PeerName = null }
         : e;
      return (name ?? baseName, outbound);
   }

   /// <summary>
   /// Имя звонка по номеру: из памяти, иначе из сигнала — если карточка номера не сказала, что имени нет.
   /// </summary>
   public static string CallName(string number, string signalName, NumberNameMemo memo)
   {
      // Cleared suppresses the signal name and gives null, while a key that was never polled lets
      // the signal name through.
      var memoName = memo.Name(number);
      return memoName
             ?? (memo.IsCleared(number) ? null : signalName);
   }
}
