/*
 * Immutable intercom entry record: positional values are required, while init-only properties
 * default when omitted.
 */
using Garvora.Voip;

namespace VelreVan.Intercom;

public sealed record IntercomEntry(bool Visible, string ExplainKey, IntercomPairState Pair, string Label)
{
    public bool PointEnabled { get; init; }
    public IntercomGuestAvail Guest { get; init; }
    public bool Owner { get; init; }
}
