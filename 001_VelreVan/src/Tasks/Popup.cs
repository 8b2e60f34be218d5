namespace VelreVan.Tasks;

/// <summary>
/// A task offered on this extension, kept until it is settled.
/// </summary>
public sealed record HeldOffer(
    string TaskId,
    int Round,
    string LocationId,
    long FirstAtMs,
    long? DeadlineAtMs = null,
    // Held but not presented.
    bool Waiting = false);

/// <summary>
/// What to present: the offers shown, the task the sound is for, the fresh
/// ones, and how many are held.
/// </summary>
public sealed record OfferPlan(
    IReadOnlyList<HeldOffer> Shown,
    string? SoundFor,
    IReadOnlySet<string> Fresh,
    int Held);
