namespace VelreVan.Ring;

/// <summary>
/// One evaluation of the incoming-call sheet's ring grid.
/// <para>
/// <paramref name="Mine"/> is the ring row that names this workstation (<c>null</c> when nothing
/// matches yet). <paramref name="All"/> is the whole group — a ring group reads as one ringing
/// thing, so the body still draws every row. <paramref name="Pending"/> marks a grid that only
/// holds the sheet's place until the first ring facts can have arrived.
/// </para>
/// </summary>
public sealed record IncomingGrid(
    RingGridView? Mine,
    IReadOnlyList<RingGridView> All,
    bool Pending = false)
{
    /// <summary>An empty grid that holds the sheet's place.</summary>
    public static readonly IncomingGrid PendingOnly = new(null, Array.Empty<RingGridView>(), true);
}
