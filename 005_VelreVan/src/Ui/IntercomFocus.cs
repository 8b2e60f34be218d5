using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Input;
using System.Windows.Media;

namespace VelreVan.Ui;

/// <summary>
/// Memoriza y devuelve que boton esta bajo el foco dentro de una ventana de
/// conversacion.
/// </summary>
internal static class IntercomFocus
{
    /// <summary>Identificador (id de automatizacion) del boton enfocado
    /// dentro de <paramref name="scope"/>, o null si no lo hay.</summary>
    public static string? Capture(DependencyObject scope)
    {
        var focused = Keyboard.FocusedElement as FrameworkElement;
        // Focus outside the scope yields null, and so does a focused element without an automation
        // id, since it could not be found again.
        if (focused is not null && (ReferenceEquals(focused, scope) || focused.IsDescendantOf(scope))
            && AutomationProperties.GetAutomationId(focused) is { Length: > 0 } id)
            return id;
        return null;
    }

    /// <summary>Devuelve el foco al elemento con ese id dentro de
    /// <paramref name="scope"/> si sigue alli. Diferido: un cambio de
    /// disposicion puede ocurrir despues de tomar la instantanea.</summary>
    public static void Restore(DependencyObject scope, string? id)
    {
        if (id is null || scope is not FrameworkElement root) return;
        // Loaded priority runs after the redraw's layout pass, so the rebuilt buttons exist when
        // the tree is searched.
        root.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Focus already on an element with this id is left alone.
            if (Keyboard.FocusedElement is FrameworkElement now
                && now.IsDescendantOf(root)
                && AutomationProperties.GetAutomationId(now) == id)
                return;
            if (Find(root, id) is { Focusable: true } target)
                target.Focus();
        }), System.Windows.Threading.DispatcherPriority.Loaded);
    }

    static FrameworkElement? Find(DependencyObject at, string id)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(at); i++)
        {
            var child = VisualTreeHelper.GetChild(at, i);
            // Only visible elements match; the search is depth-first and the first hit in tree
            // order wins.
            if (child is FrameworkElement fe && fe.IsVisible
                && AutomationProperties.GetAutomationId(fe) == id)
                return fe;
            if (Find(child, id) is { } found) return found;
        }
        return null;
    }
}
