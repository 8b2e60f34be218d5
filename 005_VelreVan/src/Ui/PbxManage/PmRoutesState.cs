using System.Collections.Generic;
using System.Text.Json;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>State of the Routes tab: the loaded PBX data, the simple
/// inbound rule draft, the ring group draft and the per-line route
/// check.</summary>
internal sealed record PmRoutesState(
    PbxHubLoad Load,
    PhoneSsContext? Ctx,
    PbxOverview? Overview,
    PbxRouteCanon? Canon,
    JsonElement? RoutingNow,
    string TrunkFilter,
    bool OutboundTab,
    PmRouteCard Card,
    string LineId,
    PbxSimpleRoute Draft,
    string GroupId,
    PbxRingGroupDraft GroupDraft,
    string CheckLineId,
    PbxRouteCheck? Check,
    bool CheckLoading,
    IReadOnlySet<string> Busy,
    string Error,
    bool ErrorWeb,
    string Shadow)
{
    /// <summary>
    /// Permission state of a control, from its right plus the current context and overview, either
    /// of which may still be null.
    /// </summary>
    public PbxElementState S(string right) =>
        PbxHubModel.State(right, Ctx, Overview);

    /// <summary>
    /// An action still running under the busy key turns the control off with "pmWhyBusy" before the
    /// right is checked, so the busy reason wins over any permission state.
    /// </summary>
    public PbxElementState S(string right, string busy) =>
        Busy.Contains(busy) ? PbxElementState.Off("pmWhyBusy") : S(right);

    /// <summary>Whether inbound is closed now, from RoutingNow; null while it is not read.</summary>
    public bool? Closed => RoutingNow is null ? null : PbxHubModel.ClosedOf(RoutingNow) != null;

    /// The hours windows derived from RoutingNow.
    public IReadOnlyList<PbxHoursWindow>? Hours => PbxRouteChecks.Hours(RoutingNow);
}
