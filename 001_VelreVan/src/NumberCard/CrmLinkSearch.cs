/*
 * Immutable state of a CRM link search, holding query, role, loading and failure flags, found
 * hits, total and the picked hit.
 */
using System.Collections.Generic;

namespace VelreVan.NumberCard;

/// <param name="Q">Текст запроса.</param>
public sealed record CrmLinkSearch(
   string Q = "",
   string Role = null,
   bool Loading = false,
   bool Failed = false,
   IReadOnlyList<Api.PhoneCrmHit> Items = null,
   int Total = 0,
   Api.PhoneCrmHit Picked = null)
{
   /// <summary>
   /// Falls back to an empty array while Items is null, so callers can enumerate without a null
   /// check.
   /// </summary>
   public IReadOnlyList<Api.PhoneCrmHit> List =>
      Items ?? System.Array.Empty<Api.PhoneCrmHit>();
}
