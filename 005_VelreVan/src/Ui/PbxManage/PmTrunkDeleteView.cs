/*
 * Two records for a trunk delete screen: one holds its immutable view state with an optional busy
 * flag and error, the other holds its callbacks.
 */
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

namespace VelreVan.Ui.PbxManage;

internal sealed record PmTrunkDeleteView(
    PhoneSsContext Ctx, PbxOverview Overview, PbxTrunk Trunk,
    PbxTrunkDeleteEffects Effects, PbxTrunkDeleteFlow Flow,
    bool Busy = false, string Error = null);

internal sealed record PmTrunkDeleteActions(
    System.Action Disable, System.Action<bool> Delete,
    System.Action<string> Staff, System.Action Close,
    System.Action<string> Why);
