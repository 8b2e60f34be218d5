/*
 * Builds the calling screen's round buttons as fresh WPF element trees on each call, with no state
 * shared between calls. Action and Big each stack a circular Border holding a GarvoraIcon over a
 * caption, then pass the stack to Bare. Bare wraps it in a transparent button that carries the
 * test id, the screen-reader name and the click handler. DtmfKeypad puts a display line over a
 * grid of PhoneChips keys; each key reports its digit to the caller and also appends it to the
 * display itself.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VelreVan.Strings;
using VelreVan.Ui;
using Garvora.UI.Controls;


namespace VelreVan.Ui;

/// <summary>The calling screen's round buttons: the action circles with
/// their captions, the big coloured call buttons, and the DTMF keypad
/// panel.</summary>
internal static class CallButtons
{
    /// <summary>
    /// Corner radius is half the size, so the circle is round; DtmfKeypad reuses ActionSize for its
    /// keys too.
    /// </summary>
    public const double ActionSize = 60;
    public const double BigSize = 68;

    /// <summary>
    /// An action circle with a caption, an optional trimmed second line and optional status text
    /// for a screen reader. A disabled button is also dimmed to 0.38 opacity. state becomes the
    /// item status and actionLabel the help text, both read alongside the label.
    /// </summary>
    public static Button Action(string concept, string label, bool on,
        bool enabled, string testId, Action click, string? state = null,
        string? sub = null, string? actionLabel = null)
    {
        Border circle = new()
        {
            Width = ActionSize,
            Height = ActionSize,
            CornerRadius = new CornerRadius(ActionSize / 2),
            HorizontalAlignment = HorizontalAlignment.Center
        };
        // Resource references rather than fixed brushes, so the fill follows a theme change; on
        // selects the brand fill, off the alternate surface.
        circle.SetResourceReference(Border.BackgroundProperty,
            on ? "Garvora.Brand.Brand.Brush" : "Garvora.Brand.SurfaceAlt.Brush");
        GarvoraIcon glyph = new()
        {
            Concept = concept,
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        };
        // On the brand fill the glyph is fixed white; otherwise it tracks the theme's primary text
        // brush.
        if (on) glyph.Foreground = Brushes.White;
        else glyph.SetResourceReference(TextBlock.ForegroundProperty,
            "Garvora.Brand.TextPrimary.Brush");
        circle.Child = glyph;
        StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(circle);
        TextBlock caption = Kit.Text(label, "Garvora.Text.Body");
        caption.TextAlignment = TextAlignment.Center;
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Margin = new Thickness(0, 4, 0, 0);
        // Caps the caption at 120 so a long label wraps rather than widening the circle's column.
        caption.MaxWidth = 120;
        stack.Children.Add(caption);
        if (sub != null)
        {
            TextBlock second = Kit.Caption(sub, top: 0);
            second.TextAlignment = TextAlignment.Center;
            second.HorizontalAlignment = HorizontalAlignment.Center;
            // A single line capped at the caption's width and trimmed with
            // an ellipsis, so a long second line never widens the row.
            second.TextTrimming = TextTrimming.CharacterEllipsis;
            second.TextWrapping = TextWrapping.NoWrap;
            second.MaxWidth = 120;
            stack.Children.Add(second);
        }
        Button b = Bare(stack, testId, label, click);
        b.IsEnabled = enabled;
        b.Opacity = enabled ? 1 : 0.38;
        if (state != null) AutomationProperties.SetItemStatus(b, state);
        if (actionLabel != null) AutomationProperties.SetHelpText(b, actionLabel);
        return b;
    }

    /// <summary>
    /// Unlike Action, the fill is the brush the caller passes in, and there is no enabled or status
    /// handling.
    /// </summary>
    public static Button Big(string concept, System.Windows.Media.Brush color,
        string label, string testId, Action click)
    {
        Border circle = new()
        {
            Width = BigSize,
            Height = BigSize,
            CornerRadius = new CornerRadius(BigSize / 2),
            Background = color,
            HorizontalAlignment = HorizontalAlignment.Center,
            Child = new GarvoraIcon
            {
                Concept = concept,
                FontSize = 28,
                Foreground = Brushes.White,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            }
        };
        StackPanel stack = new() { HorizontalAlignment = HorizontalAlignment.Center };
        stack.Children.Add(circle);
        TextBlock caption = Kit.Text(label, "Garvora.Text.Section");
        caption.HorizontalAlignment = HorizontalAlignment.Center;
        caption.Margin = new Thickness(0, 6, 0, 0);
        stack.Children.Add(caption);
        return Bare(stack, testId, label, click);
    }

    // A transparent, borderless button around the given content, so the
    // circle and its caption carry the only colour; named for a screen
    // reader by its label.
    private static Button Bare(UIElement content, string testId, string name, Action click)
    {
        Button b = new()
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = Cursors.Hand
        };
        b.TestId(testId).A11yName(name);
        b.Click += (_, _) => click();
        return b;
    }

    /// <summary>The DTMF pad panel: the digits dialed so far on top, a
    /// 3×4 grid of keys (1–9, *, 0, #) beneath, and a Close button under
    /// the grid.</summary>
    public static FrameworkElement DtmfKeypad(string dialed,
        Action<string> onDigit, Action onClose)
    {
        StackPanel pad = new() { HorizontalAlignment = HorizontalAlignment.Center };
        pad.TestId("call_dtmf");
        TextBlock shown = Kit.Text(dialed, "Garvora.Text.Title");
        shown.HorizontalAlignment = HorizontalAlignment.Center;
        // Gives the display line at least 28 units of height even when dialed is empty.
        shown.MinHeight = 28;
        pad.Children.Add(shown);
        UniformGrid grid = new() { Columns = 3, Rows = 4, HorizontalAlignment = HorizontalAlignment.Center };
        // UniformGrid fills row by row, so this string lays out as 1 2 3 / 4 5 6 / 7 8 9 / * 0 #.
        foreach (char c in "123456789*0#")
        {
            // A fresh local on each pass, so each key's lambda sends its own digit.
            string digit = c.ToString();
            Button key = PhoneChips.Key(digit, "dtmf_" + digit, () =>
            {
                // The caller is told first; the display below updates only this panel's own text.
                onDigit(digit);
                // Only the last 24 digits are shown, so a long sequence
                // never runs past the panel width.
                shown.Text = shown.Text + digit is { Length: > 24 } all
                    ? all[^24..] : shown.Text + digit;
            });
            key.Width = ActionSize;
            key.Height = ActionSize;
            key.Margin = new Thickness(8, 4, 8, 4);
            grid.Children.Add(key);
        }
        pad.Children.Add(grid);
        // Close only calls onClose; the panel does not hide itself.
        Button close = Kit.TextButton(PhoneStrings.CloseKeypad, "call_dtmf_close", onClose);
        close.HorizontalAlignment = HorizontalAlignment.Center;
        pad.Children.Add(close);
        return pad;
    }

}
