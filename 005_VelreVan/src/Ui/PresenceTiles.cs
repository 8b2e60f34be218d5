using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using VelreVan.Home;

namespace VelreVan.Ui;

/// <summary>The availability tiles of <see cref="PresenceButtonsRow"/> side by side in equal widths; with the
/// larger text size they stack, one tile a line.</summary>
internal sealed class PresenceTiles : UniformGrid
{
    public PresenceTiles(bool larger, IReadOnlyList<ButtonBase> tiles)
    {
        if (larger) Columns = 1;
        else Rows = 1;
        foreach (var t in tiles)
        {
            t.Margin = new Thickness(0, 0, 6, 6);
            Children.Add(t);
        }
    }
}

/// <summary>What a tile shows: its icon beside the button's name and its state line.</summary>
internal sealed class PresenceTileContent : DockPanel
{
    public PresenceTileContent(FrameworkElement icon, TextBlock label, TextBlock status)
    {
        icon.Margin = new Thickness(0, 0, 8, 0);
        icon.VerticalAlignment = VerticalAlignment.Center;
        SetDock(icon, Dock.Left);
        Children.Add(icon);
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(label);
        text.Children.Add(status);
        Children.Add(text);
    }
}

/// <summary>The tone wash under a tile's content: the brand colour for a set state, the warning colour for a
/// warm one, nothing for a neutral tile. The tile template binds <see cref="Tone"/> to the tile's Tag.</summary>
internal sealed class PresenceTint : Border
{
    public static readonly DependencyProperty ToneProperty = DependencyProperty.Register(
        nameof(Tone), typeof(object), typeof(PresenceTint), new PropertyMetadata(null, (d, _) => ((PresenceTint)d).Paint()));

    public PresenceTint()
    {
        IsHitTestVisible = false;
        Opacity = 0.12;
    }

    public object? Tone
    {
        get => GetValue(ToneProperty);
        set => SetValue(ToneProperty, value);
    }

    private void Paint()
    {
        switch (Tone)
        {
            case PresenceTone.Accent: SetResourceReference(BackgroundProperty, "Garvora.Brand.Brand.Brush"); break;
            case PresenceTone.Warm: SetResourceReference(BackgroundProperty, "Garvora.Brand.Warning.Brush"); break;
            default: Background = Brushes.Transparent; break;
        }
    }
}
