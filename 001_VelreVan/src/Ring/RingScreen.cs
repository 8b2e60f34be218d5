namespace VelreVan.Ring;

/// <summary>
/// How a ringing call ended up.
/// </summary>
public enum RingOutcomeKind
{
    /// <summary>
    /// Only this kind can report WaitsName true; any other kind never waits for a name, even when
    /// Name is null.
    /// </summary>
    Declined,

    FoundDown,

    NoCodec,

    Cleared,
}

/// <param name="Name">The name shown for the caller, if known.</param>
/// <param name="NameHidden">Whether the caller's name is hidden.</param>
public sealed record RingOutcome(
    RingOutcomeKind Kind, string? Name = null, bool NameHidden = false)
{
    /// <summary>
    /// A declined call whose name is neither known nor hidden yet.
    /// </summary>
    public bool WaitsName => Kind == RingOutcomeKind.Declined
                             && Name == null && !NameHidden;
}
