/*
 * Immutable inbound routing section holding its kind, an optional line, trunk details and a rule
 * list.
 */
using System.Collections.Generic;

namespace VelreVan.Manage.Pbx;

public sealed record PbxInboundSection(
    PbxInboundKind Kind, PbxRouteLine Line,
    string TrunkId, string TrunkName, IReadOnlyList<PbxRouteRule> Rules)
{
    /// <summary>
    /// Key is "line:" plus the line id, "trunk:" plus TrunkId, or "general" for any other kind.
    /// </summary>
    public string Id => Kind switch
    {
        PbxInboundKind.Line => $"line:{Line!.Id}",
        PbxInboundKind.Provider => $"trunk:{TrunkId}",
        _ => "general",
    };
}
