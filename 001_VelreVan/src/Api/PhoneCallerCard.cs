namespace VelreVan.Api;

/// <summary>
/// One caller on the card. It shows who is calling: the person named behind the line, how
/// many people carry their number, their visits and orders, and the pending callbacks, tasks,
/// notes and deals.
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
    bool Partial = false,
    IReadOnlyList<PhoneCallerRecentCall>? RecentCalls = null,
    IReadOnlyList<PhoneCallerTask>? Tasks = null,
    IReadOnlyList<PhoneCallerNote>? Notes = null,
    IReadOnlyList<PhoneCallerDeal>? Deals = null,
    IReadOnlyList<PhoneCallerCandidate>? Candidates = null,
    int? OpenTasks = null,
    int? OpenDeals = null,
    PhoneCallerHeadline? Headline = null,
    PhoneCallerBook? Book = null,
    string? NameSource = null,
    PhoneCallerChips? Chips = null,
    PhoneCallerBalance? Balance = null)
{
    /// <summary>Visits, or an empty list when none were given.</summary>
    public IReadOnlyList<PhoneCallerVisit> VisitList => Visits ?? Array.Empty<PhoneCallerVisit>();

    /// <summary>Orders, or an empty list when none were given.</summary>
    public IReadOnlyList<PhoneCallerOrder> OrderList => Orders ?? Array.Empty<PhoneCallerOrder>();

    /// <summary>True when the pass found nothing about the number at all.</summary>
    public bool IsEmpty => Counterparty is null && VisitList.Count == 0 && OrderList.Count == 0
        && (OpenCallbacks ?? 0) == 0 && (LastCalls ?? 0) == 0;
}
