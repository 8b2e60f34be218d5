namespace VelreVan.Ui.PbxManage;

using System;
using System.Windows;
using VelreVan.Manage.Pbx;

/// <summary>
/// What a PBX action needs from its host page: the Desk's page
/// stack and cross-page verbs, plus the hub's wired actions.
/// </summary>
internal sealed record PmStaffHost(
    Action<PmDeskPage> Push,
    Action Back,
    Action<UIElement> ShowCard,
    Action<string> Why,
    Action<string> Toast,
    Action<string?> OpenAdmin,
    Action<PbxOpen?> Open,
    Action Revoked);
