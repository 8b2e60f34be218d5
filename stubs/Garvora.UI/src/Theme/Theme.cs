// Stand-in for the maker's WPF kit (Garvora.UI.Theme): the kinds of state banner, the icon concepts
// (which this stand-in ships no glyphs for) and touch scrolling.
using System.Windows;
using System.Windows.Controls;

namespace Garvora.UI.Theme;

public enum StateBannerKind
{
    Neutral,
    Information,
    Success,
    Warning,
    Error,
    Severe,
    Offline,
    Reconnecting,
    Missed,
}

public static class GarvoraIcons
{
    /// <summary>The glyph for an icon concept; null, as this stand-in ships no icon font.</summary>
    public static string? ForConcept(string? concept) => null;
}

public static class TouchScrolling
{
    /// <summary>Marks an element that handles touch itself, so touch on it does not pan the
    /// scroll viewer around it.</summary>
    public static void SetOwnsTouch(UIElement element, bool owns) =>
        element.SetValue(ScrollViewer.PanningModeProperty, owns ? PanningMode.None : PanningMode.Both);
}
