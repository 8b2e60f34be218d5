using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Media3D;
using System.Windows.Threading;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Rebuilding content discards the focused control. Rebuilding behind this
/// restores focus by test id once the dispatcher reaches loaded priority, so
/// numbers typed mid-rebuild still land in the right place.
/// </summary>
internal static class FocusKeeper
{
    public static void Rebuild(FrameworkElement root, Action rebuild)
    {
        // Only focus inside root is carried over; focus elsewhere is left alone and nothing is
        // restored.
        var focused = Keyboard.FocusedElement as DependencyObject;
        var id = focused != null && IsInside(focused, root) ? focused.TestIdOf() : null;
        rebuild();
        if (id != null)
        {
            // Deferred to loaded priority so the rebuilt controls exist before the lookup; an id
            // matching nothing restores no focus.
            root.Dispatcher.BeginInvoke(DispatcherPriority.Loaded, () =>
                FindById(root, id) is IInputElement e && e.Focus());
        }
    }

    private static bool IsInside(DependencyObject d, DependencyObject root)
    {
        // Content elements are not visuals, so the walk switches to the logical parent for them.
        for (DependencyObject? n = d; n != null; n = n is Visual or Visual3D ? VisualTreeHelper.GetParent(n) : LogicalTreeHelper.GetParent(n))
            if (ReferenceEquals(n, root)) return true;
        return false;
    }

    private static DependencyObject? FindById(DependencyObject root, string id)
    {
        if (root.TestIdOf() == id) return root;
        // Depth-first over the logical tree; the first match wins when ids repeat.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            var hit = FindById(child, id);
            if (hit != null) return hit;
        }
        return null;
    }
}
