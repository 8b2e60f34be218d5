namespace VelreVan.Ui.PbxManage;

using VelreVan.Manage.Pbx;
using System.Windows;

/// <summary>The callbacks the trunk modal's sessions are allowed to reach for, named in one
/// immutable bundle instead of being passed one by one.</summary>
internal sealed record PmTrunkHost(
    Action<PmDeskPage> Push,
    Action Back,
    Action<UIElement> ShowCard,
    Action<string> Why,
    Action<string> Toast,
    Action<string> OpenAdmin,
    Action<string> OpenUrl,
    Action<PbxOpen> Open,
    Func<Window?> Window,
    Action Revoked);
