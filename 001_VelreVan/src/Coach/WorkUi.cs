namespace VelreVan.Coach;

/// Mine reads everyone's or none depending on a right the caller may not have — both are answers.
public sealed record WorkUi(bool Mine = false, bool Busy = false, string? TakenBy = null, bool Failed = false);
