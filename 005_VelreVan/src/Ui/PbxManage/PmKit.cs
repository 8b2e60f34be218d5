using VelreVan.Manage.Pbx;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace VelreVan.Ui.PbxManage;

/// <summary>The PBX-module presentation helpers. A dot is part of an already-named state, so it
/// has no colour of its own - it restates it. A disabled control shows its reason as its
/// tooltip.</summary>
internal static class PmKit
{
    public static readonly PbxText T = PmHubScreenPane.Text;

    /// <summary>A state is a colour as well as a word (WCAG 1.4.1): a dot in the durable
    /// state's own colour, with the word beside it in the row.</summary>
    public static Ellipse Dot(PbxLevel level, double size = 10)
    {
        // Any level not listed falls back to gray.
        Ellipse dot = new()
        {
            Width = size,
            Height = size,
            VerticalAlignment = VerticalAlignment.Center,
            Fill = level switch
            {
                PbxLevel.Ok => Kit.Green,
                PbxLevel.Warn => Kit.Amber,
                PbxLevel.Error => Kit.Red,
                _ => Kit.Gray
            }
        };
        return dot;
    }

    /// <summary>Disable by reason: an element that cannot act says so, and shows the
    /// reason - as its tooltip and as its automation help text.</summary>
    public static void Grey(Control b, PbxElementState state)
    {
        // An enabled state leaves the control untouched, so this never re-enables a control that
        // is already disabled.
        if (state.IsEnabled)
            return;
        b.IsEnabled = false;
        // WPF hides tooltips on disabled elements by default, so without this the reason would
        // never appear.
        ToolTipService.SetShowOnDisabled(b, true);
        // With no reason key the control is still disabled but gets no tooltip or help text.
        if (state.Why is { } key)
        {
            string why = SsText.T(key);
            b.ToolTip = why;
            AutomationProperties.SetHelpText(b, why);
        }
    }

    /// <summary>The reason for a disabled control as a line of its own - a tooltip alone is
    /// invisible to a keyboard pass and a touch one. A TextButton so actuating it reports
    /// the reason.</summary>
    public static Button WhyLine(string key, Action<string> why, string testId)
    {
        Button b = Kit.TextButton(SsText.T(key), testId, () => why(key));
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        // This replaces the content with a wrapping TextBlock so that a long reason breaks onto
        // new lines.
        b.Content = new TextBlock { Text = SsText.T(key), TextWrapping = TextWrapping.Wrap };
        b.Padding = new(0, 2, 0, 4);
        // A resource reference rather than a fixed brush, so the colour follows a theme change.
        b.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        return b;
    }

    /// <summary>A row's Action control: the label, disabled by reason where it cannot act,
    /// and - where a reason is given - the reason as a line under it. An enabled action
    /// says nothing extra.</summary>
    public static FrameworkElement Action(
        string label,
        PbxElementState state,
        string testId,
        bool primary,
        Action act,
        Action<string> why)
    {
        // A disabled action is never styled as primary, even when the caller asks for it.
        Button b = Kit.Button(label, primary && state.IsEnabled, testId, act);
        b.Margin = new(0, 6, 8, 0);
        // An enabled action comes back as the bare button, with no wrapping panel.
        if (state.IsEnabled) return b;

        Grey(b, state);
        StackPanel panel = new();
        panel.Children.Add(b);
        // The reason line's test id is derived from the action's, e.g. "save" gives "save_why".
        if (state.Why is { } key) panel.Children.Add(WhyLine(key, why, testId + "_why"));
        return panel;
    }

    /// <summary>A bounded input field.</summary>
    public static TextBox Field(string text, string testId, int max = 120) =>
        new TextBox { Text = text ?? "", MaxLength = max, MinHeight = 32, Margin = new(0, 4, 0, 0) }
            .TestId(testId);

    public static TextBlock FieldLabel(string text) => Kit.Caption(text, 10);

    public static TextBlock Error(string text, string testId) =>
        Kit.Caption(text, padB: 4)
            .Colored("Garvora.Brand.Danger.Brush")
            .TestId(testId);

    /// <summary>The owning field's parsed value is wrong. Colour is never the only
    /// signal: the field's own error line says so in text.</summary>
    public static void Mark(Control field, bool error)
    {
        // ClearValue rather than a set brush, so the style's own border comes back.
        if (error) field.SetResourceReference(Control.BorderBrushProperty, "Garvora.Brand.Danger.Brush");
        else field.ClearValue(Control.BorderBrushProperty);
    }

    public static TextBlock Title(string text) => Kit.Text(text, "Garvora.Text.Title");

    /// <summary>A row: the state dot and its label - never one without the other.</summary>
    public static StackPanel DotLine(PbxLevel level, string text)
    {
        IdStack row = new() { Orientation = Orientation.Horizontal, Margin = new(0, 2, 0, 2) };
        Ellipse dot = Dot(level);
        dot.Margin = new(0, 0, 8, 0);
        row.Children.Add(dot);
        row.Children.Add(Kit.Text(text, "Garvora.Text.Body"));
        return row;
    }

    /// <summary>"Web Service was reached from Android" - the platform word a person reads.</summary>
    public static string Platform(string platform) => platform switch
    {
        "android" => "Android",
        "ios" => "iPhone",
        "windows" => "Windows",
        "linux" => "Linux",
        "macos" => "macOS",
        "browser" => "Browser",
        _ => string.IsNullOrEmpty(platform) ? SsText.T("pmHowDesk") : platform
    };
}
