namespace VelreVan.Offline;

/// <summary>Per-carrier offline deadlines; null means no deadline for that carrier.</summary>
public sealed record PaDeadlines(
    long? Privileged,
    long? Data,
    long? Phone);
