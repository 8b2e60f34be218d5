using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>A <see cref="Border"/> that behaves as a plain <see cref="Border"/> (default peer) whenever no <c>TestId</c> is set, and is exposed as a labelled group once one is attached (the sibling of <see cref="IdWrap"/>).</summary>
internal sealed class IdBorder : Border
{
    protected override AutomationPeer? OnCreateAutomationPeer()
        => this.TestIdOf() is null ? base.OnCreateAutomationPeer() : new IdGroupPeer(this);
}
