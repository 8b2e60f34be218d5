using VelreVan.Api;

namespace VelreVan.NumberCard;

/// <summary>
/// Разбор <see cref="CallerSaveResult"/> для экрана и журнала — в одном месте, чтобы
/// «привязана ли» и точка в списке не расходились из-за разных ветвей switch.
/// </summary>
public static class CrmOutcomes
{
   /// <summary>
   /// Only the three outcomes that leave the number tied to a contact count as success; every other
   /// value, including ones added later, counts as a failure.
   /// </summary>
   public static bool IsFailure(CrmOutcome o) => o is not (
      CrmOutcome.Linked or CrmOutcome.Already or CrmOutcome.Created);

   /// <summary>
   /// Noted maps to Created, and Mismatch maps to NotFound, so the screen and the log see one
   /// outcome for each pair; Exists keeps the server's name, which may be null, without the
   /// fallback.
   /// </summary>
   public static (CrmOutcome O, string Name) Of(CallerSaveResult r, string fallbackName) =>
      r switch
      {
         CallerSaveResult.Linked l => (l.Already ? CrmOutcome.Already : CrmOutcome.Linked,
            Or(l.Name, fallbackName)),
         CallerSaveResult.Created c => (CrmOutcome.Created, Or(c.Name, fallbackName)),
         CallerSaveResult.Noted n => (CrmOutcome.Created, Or(n.Name, fallbackName)),
         CallerSaveResult.AlreadyExists x => (CrmOutcome.Exists, x.Name),
         CallerSaveResult.NotFound or CallerSaveResult.Mismatch => (CrmOutcome.NotFound, fallbackName),
         CallerSaveResult.Disabled => (CrmOutcome.Disabled, fallbackName),
         CallerSaveResult.Forbidden => (CrmOutcome.NoAccess, fallbackName),
         CallerSaveResult.Invalid i => (i.Code == "name_required"
            ? CrmOutcome.NameRequired : CrmOutcome.Failed, fallbackName),
         _ => (CrmOutcome.Failed, fallbackName),
      };

   /// <summary>Ключ локализации пояснения — всегда на клиенте.</summary>
   public static string Key(CrmOutcome o) => o switch
   {
      CrmOutcome.Linked => "WorkCrmLinked",
      CrmOutcome.Already => "WorkCrmAlreadyThere",
      CrmOutcome.Created => "WorkCrmCreated",
      CrmOutcome.Exists => "WorkCrmErrExists",
      CrmOutcome.NoAccess => "WorkCrmErrNoAccess",
      CrmOutcome.Disabled => "WorkCrmErrDisabled",
      CrmOutcome.NotFound => "WorkCrmErrNotFound",
      CrmOutcome.NameRequired => "WorkCrmErrName",
      _ => "WorkCrmErrFailed",
   };

   /// <summary>Есть ли у исхода имя — по нему запись попадает в журнал.</summary>
   public static bool HasName(CrmOutcome o) => o is CrmOutcome.Linked or CrmOutcome.Already
      or CrmOutcome.Created or CrmOutcome.Exists;

   /// <summary>
   /// A blank or whitespace name from the server gives way to the fallback, so a result never shows
   /// an empty name where one was known.
   /// </summary>
   static string Or(string a, string b) => string.IsNullOrWhiteSpace(a) ? b : a;
}
