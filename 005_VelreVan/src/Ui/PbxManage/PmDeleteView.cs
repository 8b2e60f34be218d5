using System;
using System.Windows.Controls;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.PbxManage;

// The in-sheet delete flow's view state. The delete state is the
// model's (PbxDeleteState); transitions come in through actions the
// host maps onto the model.
internal sealed record PmDeleteView(
    PhoneSsContext Ctx, PbxOverview Overview,
    PbxStaffOp Op, PbxDeleteEffects Effects, PbxDeleteState State,
    bool Busy = false, string? Error = null);

// The delete flow's control behaviours. The host owns
// apply/exit; the pane wires every control onto one of these.
internal sealed record PmDeleteActions(
    Action Disable, Action Delete, Action Force,
    Action Web, Action Diag, Action Close,
    Action<string> Why);
