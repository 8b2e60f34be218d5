using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>A <see cref="DockPanel"/> that behaves as a plain <see cref="DockPanel"/> (default peer) whenever no <c>TestId</c> is set, and is exposed as a labelled group once one is attached (the sibling of <see cref="IdWrap"/>).</summary>
internal sealed class IdDock : DockPanel
{
    protected override AutomationPeer? OnCreateAutomationPeer()
        => this.TestIdOf() is null ? base.OnCreateAutomationPeer() : new IdGroupPeer(this);
}
