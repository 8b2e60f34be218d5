using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using Garvora.UI.Controls;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using TextBox = System.Windows.Controls.TextBox;
using System.Windows.Threading;

namespace VelreVan.Ui.PbxManage;

/// <summary>What every rule card shares with the window it lives in — supplied once at the top, so
/// a card below it (the editor, hours, queues) no longer travels through every card between.</summary>
internal sealed record PmRulesHost(Action<UIElement> ShowCard, Action<string> Why, Action<string> Toast,
    Action<string> OpenAdmin, Action<PbxOpen> Open, Action Revoked);
