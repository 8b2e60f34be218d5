/*
 * Holds what is known about a caller; null lists and counts read as empty.
 */
namespace VelreVan.Api;

/// <summary>
/// Карточка звонящего. <see cref="IsEmpty"/> — незнакомый гость.
/// </summary>
public sealed record PhoneCallerCard(
    PhoneCounterparty? Counterparty = null,
    int? Matches = null,
    IReadOnlyList<PhoneCallerVisit>? Visits = null,
    IReadOnlyList<PhoneCallerOrder>? Orders = null,
    int? OpenCallbacks = null,
    int? LastCalls = null,
    long? LastCallAtMs = null,
    bool Limited = false,
    bool Partial = false)
{
    /// <summary>
    /// Both list views turn null into an empty list, so IsEmpty can count without null checks.
    /// </summary>
    public IReadOnlyList<PhoneCallerVisit> VisitList => Visits ?? [];
    public IReadOnlyList<PhoneCallerOrder> OrderList => Orders ?? [];

    /// <summary>
    /// Matches, LastCallAtMs, Limited and Partial are ignored, so a card holding only Matches = 3
    /// is still empty.
    /// </summary>
    public bool IsEmpty =>
        Counterparty is null &&
        VisitList.Count == 0 &&
        OrderList.Count == 0 &&
        (OpenCallbacks ?? 0) == 0 &&
        (LastCalls ?? 0) == 0;
}
