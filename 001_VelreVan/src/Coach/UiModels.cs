using VelreVan.Api;

namespace VelreVan.Coach;

/// <summary>
/// The list of important phrases — search and the search's own feedback.
/// Read-only for the partner.
/// </summary>
public sealed record TipSearchUi(
    bool Busy = false,
    IReadOnlyList<CoachCard>? Cards = null,
    bool Failed = false);

/// <summary>
/// Taking a shared phrase into work: ownership is the partner's,
/// not the client's. A card arriving already owned by someone else is taken
/// — its text never loads. <see cref="TakenBy"/> names the partner on the
/// 409 answer, so the card never invents a name.
/// </summary>
public sealed record WorkUi(
    bool Mine = false,
    bool Busy = false,
    string? TakenBy = null,
    bool Failed = false);
