using System.Windows;
using System.Windows.Input;
using System.Windows.Media;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>An intra-call line switch rebuilds the <em>whole</em> dossier
/// body. The tree rebuild drops the <see cref="Keyboard"/> focus with the
/// element that had it, so typing right after a switch fell into the void
/// until the operator clicked something. When keyboard focus sat inside the
/// rebuilt root, focus is handed to the successor with the same test id;
/// otherwise the rebuild is a no-op for focus.</summary>
internal static class FocusKeeper
{
    public static void Rebuild(FrameworkElement root, Action rebuild)
    {
        // The test id is captured before the rebuild discards the focused element. Focus outside
        // the root leaves nothing to restore, so the rebuild leaves focus alone.
        string? focused = Keyboard.FocusedElement is DependencyObject d && IsInside(d, root)
            ? d.TestIdOf() : null;
        rebuild();
        if (focused is not null)
            // After layout realised the successor's focusability.
            root.Dispatcher.BeginInvoke(() => FindById(root, focused) is IInputElement e && e.Focus(),
                System.Windows.Threading.DispatcherPriority.Loaded);
    }

    private static bool IsInside(DependencyObject d, DependencyObject root)
    {
        // Visual and Visual3D nodes climb the visual tree. Content elements have no visual parent,
        // so they climb the logical tree, which keeps the walk from stopping short.
        for (DependencyObject? o = d; o is not null;
             o = o is Visual or System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(o) : LogicalTreeHelper.GetParent(o))
            if (o == root) return true;
        return false;
    }

    private static DependencyObject? FindById(DependencyObject root, string id)
    {
        // The search is depth-first over the logical tree, so with duplicate test ids the first
        // match wins.
        if (root.TestIdOf() == id) return root;
        foreach (object o in LogicalTreeHelper.GetChildren(root))
            if (o is DependencyObject d && FindById(d, id) is { } found) return found;
        return null;
    }
}
