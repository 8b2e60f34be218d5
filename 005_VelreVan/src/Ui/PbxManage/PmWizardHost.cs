using System;
using VelreVan.Manage.Pbx;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// Bundles callbacks as positional delegate properties; record equality compares these delegates
/// themselves, not what they do.
/// </summary>
internal sealed record PmWizardHost(
    Action<string> Why,
    Action<string> Toast,
    Action<string> OpenAdmin,
    Action<PbxOpen> Open,
    Action Close,
    Action Revoked,
    Func<bool> Visible,
    Func<bool> ConnectedHere,
    Action ConnectThis);
