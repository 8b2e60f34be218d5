namespace VelreVan.Tasks;

/// <summary>
/// One task offer the client holds: the task and its round, the location, when it was first seen (epoch-ms),
/// the optional deadline (epoch-ms), and whether it is waiting.
/// </summary>
public sealed record HeldOffer(
    string TaskId,
    int Round,
    string LocationId,
    long FirstAtMs,
    long? DeadlineAtMs = null,
    bool Waiting = false);
