// Stand-in for the maker's WPF kit (Garvora.UI.Controls): test ids and accessible names, kept in the
// element's automation properties so UI automation finds them.
using System.Windows;
using System.Windows.Automation;

namespace Garvora.UI.Controls;

public static class TestIdExtensions
{
    /// <summary>Sets the element's automation id and returns the element.</summary>
    public static T TestId<T>(this T element, string? id) where T : DependencyObject
    {
        element.SetValue(AutomationProperties.AutomationIdProperty, id ?? "");
        return element;
    }

    /// <summary>The element's automation id, or null when none is set.</summary>
    public static string? TestIdOf(this DependencyObject element) =>
        element.GetValue(AutomationProperties.AutomationIdProperty) is string { Length: > 0 } id ? id : null;

    /// <summary>Paints the element's text with the brush under the resource key and returns it.</summary>
    public static T Colored<T>(this T element, string? brushKey) where T : FrameworkElement => Controls.Colored(element, brushKey);

    /// <summary>Sets the name that screen readers announce and returns the element.</summary>
    public static T A11yName<T>(this T element, string? name) where T : DependencyObject
    {
        element.SetValue(AutomationProperties.NameProperty, name ?? "");
        return element;
    }
}
