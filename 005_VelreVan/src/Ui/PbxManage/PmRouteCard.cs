namespace VelreVan.Ui.PbxManage;

/// <summary>Which card the Routes tab shows (PmRoutesState.Card): none, the hub, outbound, an inbound
/// line's rule, the ring groups or the per-line route check.</summary>
internal enum PmRouteCard
{
    None,
    Hub,
    Outbound,
    Inbound,
    Groups,
    Check,
}
