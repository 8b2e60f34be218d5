// Stand-in for the maker's WPF kit (Garvora.UI.Controls): a short message at the bottom of the
// caller's window, with an optional action, that goes away after a few seconds.
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Threading;

namespace Garvora.UI.Controls;

public static class GarvoraToasts
{
    public static readonly TimeSpan ShownFor = TimeSpan.FromSeconds(4);

    /// <summary>Shows the text over the window of <paramref name="owner"/>; the action button, when
    /// given, runs the action and closes the toast.</summary>
    public static void Show(DependencyObject? owner, string? text, string? actionText = null, Action? action = null)
    {
        if (string.IsNullOrEmpty(text)) return;
        var target = owner == null ? null : owner as UIElement ?? Window.GetWindow(owner);
        var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(12, 8, 12, 8) };
        row.Children.Add(new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap, VerticalAlignment = VerticalAlignment.Center, MaxWidth = 360 });
        var popup = new Popup
        {
            PlacementTarget = target,
            Placement = PlacementMode.Center,
            AllowsTransparency = false,
            StaysOpen = true,
            Child = new Border { Child = row, BorderThickness = new Thickness(1) }.TestId("toast"),
        };
        ((Border)popup.Child).SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        ((Border)popup.Child).SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        if (action != null && !string.IsNullOrEmpty(actionText))
        {
            var b = new Button { Content = actionText, Margin = new Thickness(12, 0, 0, 0) }.TestId("toast_action");
            b.Click += (_, _) => { popup.IsOpen = false; action(); };
            row.Children.Add(b);
        }
        // Centred across the target, near its bottom edge.
        if (target is FrameworkElement fe) popup.VerticalOffset = Math.Max(0, fe.ActualHeight / 2 - 48);
        var timer = new DispatcherTimer { Interval = ShownFor };
        timer.Tick += (_, _) => { timer.Stop(); popup.IsOpen = false; };
        popup.IsOpen = true;
        timer.Start();
    }
}
