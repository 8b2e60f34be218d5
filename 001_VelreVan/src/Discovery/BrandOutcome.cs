/*
 * Records one brand's discovery result for a contour, with optional reason, rows and flags, and
 * formats it for logs.
 */
namespace VelreVan.Discovery;

public sealed record BrandOutcome(
    string               Brand,
    string               Contour,
    BrandStatus          Status,
    string               Reason     = null,
    IReadOnlyList<ReachRow> Rows    = null,
    string               LinkTicket = null,
    bool                 Stale  = false,
    bool                 Main   = false)
{
    public IReadOnlyList<ReachRow> RowsOrEmpty => Rows ?? Array.Empty<ReachRow>();


    public override string ToString()
    {
        // A null reason prints as "-", null rows count as zero, and LinkTicket and Main are not
        // printed.
        return $"BrandOutcome({Brand}, {BrandStatusWire.Wire(Status)}, {Reason ?? "-"}, rows={RowsOrEmpty.Count}{
            (Stale ? ", stale" : "")})";
    }
}
