namespace VelreVan.Board;

/// <summary>What a board source can say about itself without the PBX — the host's half of the decision.</summary>
public sealed record PaBoardLocal(
    bool Equipped = false,
    bool Live = false,
    string? SnapshotSource = null,
    bool Complete = true,
    IReadOnlyList<string>? Omitted = null,
    string? TodaySource = null,
    PaBoardCoverage? Coverage = null,
    long? ValidUntilMs = null,
    string? Reason = null)
{
    /// <summary>
    /// Never null, so callers can enumerate without a null check.
    /// </summary>
    public IReadOnlyList<string> OmittedList => Omitted ?? [];
    /// <summary>True when the local source can carry the board without the PBX.</summary>
    public bool Autonomous => Equipped && Live;
}
