using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>The pure data view for the call-translation sheet.</summary>
internal sealed record PmTranslateView(
    PhoneSsContext Ctx,
    PbxOverview Overview,
    PbxStaffOp Op,
    string PersonMode,
    bool OwnerPerson,
    PbxTranslateLine Line,
    bool Busy = false,
    string? Error = null);
