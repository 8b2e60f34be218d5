using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Themes;

namespace VelreVan.Ui;

/// <summary>
/// The labelled call controls of the call popup: round action toggles
/// (mute, hold, keypad) with a caption, a circular END disc, and the
/// in-call DTMF keypad.
/// </summary>
internal static class CallButtons
{
    public const double ActionSize = 60;
    public const double BigSize = 68;

    /// <summary>
    /// A labelled action: a round disc over a short caption.
    /// <paramref name="on"/> lights the disc; a button that is not
    /// <paramref name="enabled"/> fades and won't fire.
    /// The toggle state is announced on the button's
    /// AutomationProperties.ItemStatus.
    /// </summary>
    public static Button Action(string concept, string label, bool on, bool enabled,
                                string testId, Action click, string? state = null,
                                string? sub = null, string? actionLabel = null)
    {
        var disc = new Border
        {
            Width = ActionSize, Height = ActionSize,
            CornerRadius = new CornerRadius(ActionSize / 2),
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Lit discs are Brand with a white glyph; everything else is
        // SurfaceAlt + TextPrimary.
        disc.SetResourceReference(Border.BackgroundProperty,
            on ? "Garvora.Brand.Brand.Brush" : "Garvora.Brand.SurfaceAlt.Brush");
        var glyph = new GarvoraIcon
        {
            Concept = concept,
            FontSize = 22,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // A lit disc takes a fixed white glyph over Brand; unlit glyphs follow the theme through a
        // resource reference so they track theme changes.
        if (on)
        {
            glyph.Foreground = Brushes.White;
        }
        else
        {
            glyph.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        }
        disc.Child = glyph;

        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        inner.Children.Add(disc);
        var text = Kit.Text(label, "Garvora.Text.Body");
        text.TextAlignment = TextAlignment.Center;
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.Margin = new Thickness(0, 4, 0, 0);
        // Capped so a long label doesn't widen the host popup.
        text.MaxWidth = 120;
        inner.Children.Add(text);
        if (sub is not null)
        {
            var subtitle = Kit.Caption(sub);
            subtitle.TextAlignment = TextAlignment.Center;
            subtitle.HorizontalAlignment = HorizontalAlignment.Center;
            // The caption trims to one line at the same 120 width as the label, so a long subtitle
            // never adds rows to the popup.
            subtitle.TextTrimming = TextTrimming.CharacterEllipsis;
            subtitle.TextWrapping = TextWrapping.NoWrap;
            subtitle.MaxWidth = 120;
            inner.Children.Add(subtitle);
        }

        var button = Bare(inner, testId, label, click);
        button.IsEnabled = enabled;
        // A disabled button fades to 0.38 opacity as well as ignoring clicks, so the disabled look
        // does not depend on the template.
        button.Opacity = enabled ? 1 : 0.38;
        // ItemStatus is left unset when no state is given, so non-toggle actions announce no
        // on/off status.
        if (state is not null)
        {
            AutomationProperties.SetItemStatus(button, state);
        }

        // The Name alone reads as the toggle's state; the help text says
        // what pressing it does.
        if (actionLabel is not null)
        {
            AutomationProperties.SetHelpText(button, actionLabel);
        }
        return button;
    }

    /// <summary>The circular END disc with its label underneath.</summary>
    public static Button Big(string concept, Brush color, string label, string testId,
                             Action click)
    {
        // The END disc takes a caller-given brush rather than a theme resource, so it keeps that
        // colour across theme changes.
        var disc = new Border
        {
            Width = BigSize, Height = BigSize,
            CornerRadius = new CornerRadius(BigSize / 2),
            Background = color,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        disc.Child = new GarvoraIcon
        {
            Concept = concept,
            FontSize = 28,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center,
        };

        var inner = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        inner.Children.Add(disc);
        var text = Kit.Text(label, "Garvora.Text.Section");
        text.HorizontalAlignment = HorizontalAlignment.Center;
        text.Margin = new Thickness(0, 6, 0, 0);
        inner.Children.Add(text);
        return Bare(inner, testId, label, click);
    }

    private static Button Bare(UIElement content, string testId, string name, Action click)
    {
        var button = new Button
        {
            Content = content,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(0),
            Padding = new Thickness(4),
            HorizontalAlignment = HorizontalAlignment.Center,
            Cursor = Cursors.Hand,
        };
        // The label doubles as the accessible name, so changing the caption text also changes what
        // screen readers announce.
        button.TestId(testId).A11yName(name);
        // The handler ignores sender and args; callers supply a parameterless action.
        button.Click += (_, _) => click();
        return button;
    }

    /// <summary>
    /// The popup's own dialpad: keys call onDigit for the live call.
    /// <paramref name="dialed"/> is the owner's accumulation of what's
    /// been sent this call.
    /// </summary>
    public static FrameworkElement DtmfKeypad(string dialed, Action<string> onDigit, Action onClose)
    {
        var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };
        box.TestId("call_dtmf");

        // What's been sent to the remote so far this call (accumulated by
        // the owner) — this keeps a visual echo of it.
        var shown = Kit.Text(dialed, "Garvora.Text.Title");
        shown.HorizontalAlignment = HorizontalAlignment.Center;
        shown.MinHeight = 28;
        box.Children.Add(shown);

        var grid = new UniformGrid
        {
            Columns = 3, Rows = 4,
            HorizontalAlignment = HorizontalAlignment.Center,
        };
        // Twelve characters fill the 3x4 grid row by row in the usual phone layout, with * and #
        // on either side of 0.
        const string Keys = "123456789*0#";
        foreach (var c in Keys)
        {
            // Each key captures its own string copy of the character, so every closure sends its
            // own digit rather than the last one in the loop.
            var digit = c.ToString();
            var key = PhoneChips.Key(digit, $"dtmf_{digit}", () =>
            {
                // The digit is sent before the echo updates, so the owner always sees each key
                // even if the echo is later trimmed.
                onDigit(digit);
                // Keep the echo bounded to 24 chars so the host popup
                // doesn't grow unboundedly over a long call.
                shown.Text = shown.Text.Length + digit.Length > 24
                    ? (shown.Text + digit)[^24..]
                    : shown.Text + digit;
            });
            // Keys match the action disc size so the keypad lines up with the round toggles.
            key.Width = ActionSize;
            key.Height = ActionSize;
            key.Margin = new Thickness(8, 4, 8, 4);
            grid.Children.Add(key);
        }
        box.Children.Add(grid);

        var close = Kit.TextButton(PhoneStrings.CloseKeypad, "call_dtmf_close", onClose);
        close.HorizontalAlignment = HorizontalAlignment.Center;
        box.Children.Add(close);

        return box;
    }
}
