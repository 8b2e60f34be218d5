namespace VelreVan.Offline;

/// <summary>
/// Thin immutable projection of the terminal profile the offline planner needs.
/// </summary>
public sealed record PaClientProfile(
    bool Present,
    long? LastStatusOkAtMs,
    bool PaLeaseSeen,
    PaDeadlines? PaValidUntil,
    long GreatestTimeMs)
{
    /// <summary>
    /// Present is true with no status, lease or time seen, which differs from Gone only in Present
    /// and GreatestTimeMs.
    /// </summary>
    public static PaClientProfile Fresh { get; } =
        new(Present: true, LastStatusOkAtMs: null, PaLeaseSeen: false, PaValidUntil: null, GreatestTimeMs: 0);

    /// <summary>Clear/missing profile: the planner and carrier set see "gone".</summary>
    public static PaClientProfile Gone(long greatest) =>
        new(Present: false, LastStatusOkAtMs: null, PaLeaseSeen: false, PaValidUntil: null, GreatestTimeMs: greatest);
}
