using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>A <see cref="WrapPanel"/> that behaves as a plain <see cref="WrapPanel"/> (default peer) whenever no <c>TestId</c> is set, and is exposed as an <see cref="AutomationControlType.Group"/> once one is attached.</summary>
internal sealed class IdWrap : WrapPanel
{
    /// <summary>
    /// Decided each time a peer is created: without a TestId the panel keeps the default WrapPanel
    /// peer.
    /// </summary>
    protected override AutomationPeer? OnCreateAutomationPeer()
        => this.TestIdOf() is null ? base.OnCreateAutomationPeer() : new IdGroupPeer(this);
}

/// <summary>Automation peer for an <see cref="IdWrap"/>: a labelled <see cref="AutomationControlType.Group"/>.</summary>
internal sealed class IdGroupPeer(FrameworkElement owner) : FrameworkElementAutomationPeer(owner)
{
    protected override AutomationControlType GetAutomationControlTypeCore() => AutomationControlType.Group;

    protected override string GetClassNameCore() => Owner.GetType().Name;

    protected override string GetNameCore()
    {
        var name = base.GetNameCore();
        // An explicit automation name wins. Otherwise the first heading is used, and an empty
        // string rather than null when there is none.
        return string.IsNullOrEmpty(name) ? FirstHeading(Owner) ?? "" : name;
    }

    internal static string? FirstHeading(DependencyObject root)
    {
        List<DependencyObject> frontier = [root];
        // Breadth-first over the visible logical subtree, bounded at depth 4.
        for (var level = 0; level < 4 && frontier.Count > 0; level++)
        {
            List<DependencyObject> next = [];
            // Each pass checks every child of the whole frontier in logical order, so the
            // shallowest heading wins and ties go to the earliest.
            foreach (var child in frontier.SelectMany(node => LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()))
            {
                if (child is TextBlock text && !string.IsNullOrEmpty(text.Text) && AutomationProperties.GetHeadingLevel(text) != AutomationHeadingLevel.None)
                {
                    return text.Text;
                }

                // Only elements that are not Visible stop the descent. Children that are not
                // UIElements are always followed.
                if (child is not UIElement element || element.Visibility == Visibility.Visible)
                {
                    next.Add(child);
                }
            }

            frontier = next;
        }

        return null;
    }
}
