namespace VelreVan.Ring;

/// <param name="Name">The name shown for the caller, if known.</param>
/// <param name="NameHidden">Whether the caller's name is hidden.</param>
public sealed record RingOutcome(
    RingOutcomeKind Kind, string? Name = null, bool NameHidden = false)
{
    /// <summary>
    /// A colleague's answer whose name is neither known nor hidden yet.
    /// </summary>
    public bool WaitsName => Kind == RingOutcomeKind.Colleague
                             && Name == null && !NameHidden;
}
