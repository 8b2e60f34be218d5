// Stand-in for the maker's WPF kit (Garvora.UI.Controls): an icon. A glyph set by the caller is shown
// as text; an icon concept is a blank placeholder of the icon's size, as this stand-in ships no
// icon font or images.
using System.Windows;
using System.Windows.Controls;

namespace Garvora.UI.Controls;

public class GarvoraIcon : Control
{
    private readonly TextBlock _glyph = new() { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
    private string? _concept;

    public GarvoraIcon()
    {
        Focusable = false;
        IsTabStop = false;
        _glyph.SetBinding(TextBlock.FontSizeProperty, new System.Windows.Data.Binding(nameof(FontSize)) { Source = this });
        _glyph.SetBinding(TextBlock.ForegroundProperty, new System.Windows.Data.Binding(nameof(Foreground)) { Source = this });
        AddVisualChild(_glyph);
        AddLogicalChild(_glyph);
    }

    /// <summary>The text glyph to show.</summary>
    public string? Glyph
    {
        get => _glyph.Text;
        set => _glyph.Text = value ?? "";
    }

    /// <summary>The icon concept (such as "home"); shown as a blank placeholder.</summary>
    public string? Concept
    {
        get => _concept;
        set { _concept = value; InvalidateMeasure(); }
    }

    protected override int VisualChildrenCount => 1;

    protected override System.Windows.Media.Visual GetVisualChild(int index) => _glyph;

    protected override System.Collections.IEnumerator LogicalChildren => new[] { _glyph }.GetEnumerator();

    protected override Size MeasureOverride(Size constraint)
    {
        _glyph.Measure(constraint);
        var side = FontSize;
        var d = _glyph.DesiredSize;
        return new Size(Math.Max(d.Width, string.IsNullOrEmpty(Glyph) ? side : 0), Math.Max(d.Height, string.IsNullOrEmpty(Glyph) ? side : 0));
    }

    protected override Size ArrangeOverride(Size arrangeBounds)
    {
        _glyph.Arrange(new Rect(arrangeBounds));
        return arrangeBounds;
    }
}
