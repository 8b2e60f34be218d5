using VelreVan.Manage;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

namespace VelreVan.Ui.SelfServe;

// Which manage-web openings the native manage window has taken over (PbxHub.OpenManageWeb): where
// the context allows native manage (PbxHubModel.Native, the same test OpenManage makes), the setup
// purpose opens the window's wizard; every other purpose stays on the web. Declared nowhere in the
// tree; written from PbxHub, its only caller.
internal static class ManageWebRetire
{
    public enum Native { Wizard }

    public static Native? Route(PhoneSsContext? ctx, ManagePurpose purpose, string? section) =>
        ctx is not null && PbxHubModel.Native(ctx) && purpose == ManagePurpose.Setup ? Native.Wizard : null;

    public static PbxOpen? Open(Native native) => native switch
    {
        Native.Wizard => new PbxOpen(PbxTarget.Wizard),
        _ => null,
    };
}
