/*
 * Builds a WPF button whose content is a row holding a three-rectangle meter and a caption label,
 * with a reason line stacked beneath that row. The owner places Root in its layout and calls
 * Update whenever the quality figures or UI mode change. Update turns those inputs into a
 * LiveQualityLine and then sets the visibility, texts, bar colours and accessible name from it.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.UiModel;
using BarOrientation = System.Windows.Controls.Orientation;
using Button = System.Windows.Controls.Button;
using Rectangle = System.Windows.Shapes.Rectangle;
using StackPanel = System.Windows.Controls.StackPanel;
using TextBlock = System.Windows.Controls.TextBlock;

namespace VelreVan.Ui;

/// <summary>The in-call signal-quality row: a thin, clickable 3-bar meter plus a short
/// text label, shown only while a call is live (off a call it stays hidden).
/// Bars use the same tone scale as the quality badge
/// (<see cref="PhoneLiveAssistQualityLevels"/> + <see cref="LiveQualityLine"/>). The
/// whole row is a keyboard-accessible button that runs an owner-supplied open action.</summary>
internal sealed class CallQualityRow
{
    private readonly Button _button;
    private readonly TextBlock _text = new()
    {
        VerticalAlignment = System.Windows.VerticalAlignment.Center,
        TextWrapping = TextWrapping.Wrap,
    };
    private readonly TextBlock _unstable = new()
    {
        TextWrapping = TextWrapping.Wrap,
        TextAlignment = TextAlignment.Center,
    };
    /// <summary>
    /// Heights rise left to right, and Update lights bars from index 0 upward, so this order gives
    /// a rising staircase.
    /// </summary>
    private readonly Rectangle[] _bars =
    [
        new Rectangle { Width = 4, Height = 6 },
        new Rectangle { Width = 4, Height = 10 },
        new Rectangle { Width = 4, Height = 14 },
    ];

    public CallQualityRow(Action open)
    {
        var meter = new StackPanel
        {
            Orientation = BarOrientation.Horizontal,
            VerticalAlignment = System.Windows.VerticalAlignment.Center,
            Margin = new Thickness(0, 0, 8, 0),
        };
        foreach (var bar in _bars)
        {
            // Bottom alignment puts the three bars of different heights on one baseline inside the
            // meter panel.
            bar.VerticalAlignment = System.Windows.VerticalAlignment.Bottom;
            bar.Margin = new Thickness(0, 0, 2, 0);
            bar.RadiusX = bar.RadiusY = 1;
            meter.Children.Add(bar);
        }
        var row = new StackPanel { Orientation = BarOrientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Center };
        row.Children.Add(meter);
        row.Children.Add(_text);
        var contentStack = new StackPanel();
        contentStack.Children.Add(row);
        contentStack.Children.Add(_unstable);
        // The label uses the caption text style; the unstable reason uses the danger brush.
        _text.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Text.Caption");
        _unstable.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        // The button is made with an empty caption, and its content is then replaced by the
        // stacked meter, label and reason, so the whole block is the clickable area that runs
        // open.
        _button = Kit.TextButton(
            "",
            null,
            open);
        _button.Content = contentStack;
        _button.HorizontalAlignment = System.Windows.HorizontalAlignment.Center;
    }

    public Button Root => _button;

    /// <summary>
    /// A null q gives null figures to LiveQualityLine.Of. When the line is hidden, the method
    /// returns early and leaves the earlier texts and bar fills as they were.
    /// </summary>
    public void Update(CallQualityNow? q, PhoneUiMode? mode)
    {
        var line = LiveQualityLine.Of(q?.Figures, mode);
        _button.Visibility = line.Visible ? Visibility.Visible : Visibility.Collapsed;
        if (!line.Visible) return;

        var culture = System.Globalization.CultureInfo.CurrentCulture;
        // Three label cases: a measuring message, a score with one decimal in the current culture
        // plus its level label, or no text.
        if (line.Measuring)
            _text.Text = PhoneStrings.LaMeasuring;
        else if (line.Score is { } score && line.Level is { } level)
            _text.Text = PhoneStrings.LaQualityLine(score.ToString("0.0", culture), PhoneStrings.Table.Get(PhoneLiveAssistQualityLevels.LabelKey(level)));
        else
            _text.Text = string.Empty;
        // Collapsing an empty label keeps it from adding blank space beside the meter.
        _text.Visibility = _text.Text.Length > 0 ? Visibility.Visible : Visibility.Collapsed;
        _unstable.Text = line.Unstable ? PhoneStrings.LaQualityUnstable : string.Empty;
        _unstable.Visibility = line.Unstable ? Visibility.Visible : Visibility.Collapsed;

        // If Bars returns 2, bars 0 and 1 take the tone colour and bar 2 stays gray. With no
        // level, no bars are lit and all three are gray.
        int bars = line.Level is { } lvl ? PhoneLiveAssistQualityLevels.Bars(lvl) : 0;
        // The shared tone → Kit colour map (green/amber/red/gray); gray when there is no level.
        var color = (line.Level is { } l ? PhoneLiveAssistQualityLevels.Tone(l) : null) switch
        {
            "success" => Kit.Green,
            "warning" => Kit.Amber,
            "danger" => Kit.Red,
            _ => Kit.Gray,
        };
        for (int i = 0; i < _bars.Length; i++)
            _bars[i].Fill = i < bars ? color : Kit.Gray;
        // The parent of the first bar is the meter panel. It shows only while measuring or once a
        // level exists, so a row that is only unstable shows just its text.
        _bars[0].Parent.SetValue(UIElement.VisibilityProperty, line.Measuring || line.Level is not null ? Visibility.Visible : Visibility.Collapsed);

        // The accessible name is never empty. It is the score line when score and level exist,
        // otherwise the unstable text, otherwise the measuring text, even when the visible label
        // is blank.
        _button.SetValue(AutomationProperties.NameProperty, line.Score is { } s && line.Level is { } lv
            ? PhoneStrings.LaQualityA11y(s.ToString("0.0", culture), PhoneStrings.Table.Get(PhoneLiveAssistQualityLevels.LabelKey(lv)))
            : line.Unstable ? PhoneStrings.LaQualityUnstable : PhoneStrings.LaMeasuring);
    }
}
