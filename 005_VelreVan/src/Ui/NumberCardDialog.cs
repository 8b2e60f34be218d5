using System.Windows.Automation.Peers;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>A dialog for the number card that exposes a plain element automation peer instead of the base dialog's own.</summary>
internal class NumberCardDialog : GarvoraDialog
{
    /// <summary>
    /// Swaps in a plain element peer, so UI automation sees this element's own name and test id.
    /// </summary>
    protected override AutomationPeer OnCreateAutomationPeer() => new FrameworkElementAutomationPeer(this);
}
