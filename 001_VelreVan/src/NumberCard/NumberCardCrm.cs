using VelreVan.Api;

namespace VelreVan.NumberCard;

/// <summary>
/// Возможности привязки к CRM из высланной карточки — из ответа сервера, а не из настройки.
/// </summary>
public static class NumberCardCrm
{
   /// <summary>
   /// A card that allows neither creating nor linking yields null, so callers test a single null
   /// instead of two flags.
   /// </summary>
   public static PhoneCrmCaps Caps(PhoneNumberCard card)
   {
      var c = card?.Crm;
      return c is null || (!c.Create && !c.Link) ? null : c;
   }

   /// <summary>Привязка к контрагенту уже есть.</summary>
   public static bool Linked(PhoneNumberCard card) =>
      !string.IsNullOrWhiteSpace(card?.Caller?.Counterparty?.Id);

   /// <summary>
   /// Creating is offered only when the caller has no counterparty object at all, even one without
   /// an id.
   /// </summary>
   public static bool CanCreate(PhoneNumberCard card) =>
      Caps(card)?.Create == true && card?.Caller?.Counterparty is null;

   public static bool CanLink(PhoneNumberCard card) => Caps(card)?.Link == true;
}
