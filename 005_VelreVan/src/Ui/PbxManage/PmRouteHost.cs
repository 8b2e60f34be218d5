using VelreVan.Manage.Pbx;
using System;
using System.Windows;

namespace VelreVan.Ui.PbxManage;

/// <summary>Every root each PBX surface calls back into. <see cref="Top"/> is the desk page
/// underneath; <see cref="Open"/> follows a PBX link; <see cref="Revoked"/> reports a session
/// the server refused.</summary>
internal sealed record PmRouteHost(
    Func<PmDeskPage> Top,
    Action<UIElement> ShowCard,
    Action<string> Why,
    Action<string> Toast,
    Action<string> OpenAdmin,
    Action<PbxOpen> Open,
    Action Revoked);
