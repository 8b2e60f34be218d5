namespace VelreVan.Tasks;

/// <summary>
/// What one arrival of the offer list does: the offers to show, the task that gets a sound (if any),
/// the keys that are new, and how many offers are held without being shown.
/// </summary>
public sealed record OfferPlan(
    IReadOnlyList<HeldOffer> Shown,
    string? SoundFor,
    IReadOnlySet<string> Fresh,
    int Held);
