/*
 * Builds the WPF pieces that show the cloud line's state and a cloud call's path and origin. The
 * static CloudLineUi helpers return null when there is nothing to show, and callers use that to
 * hide the element. StateText is shared by the settings row, for its accessible name, and by
 * CloudLineHomeRow, for its visible text. CloudLineHomeRow subscribes to the engine's CloudChanged
 * while it is loaded and rebuilds its label on every change.
 */
using System.Windows;
using System.Windows.Automation;
using VelreVan.Calls;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.Voip.Cloud;

namespace VelreVan.Ui;

// Бейдж облачной линии — один для визитки, меню и панели настроек.
internal static class CloudLineUi
{
    /// <summary>
    /// Yields "title · state label" with the state label looked up in the string table; a null
    /// snapshot gives null.
    /// </summary>
    public static string? StateText(CloudLineSnapshot? s) =>
        s is null ? null
        : $"{PhoneStrings.ClLineTitle} · {PhoneStrings.Table.Get(CloudLineStates.LabelKey(CloudLineStates.Of(s.Status)))}";

    public static FrameworkElement? SettingsRow(CloudLineSnapshot? s, string extension)
    {
        if (s is null) return null;
        var st = CloudLineStates.Of(s.Status);
        var box = new System.Windows.Controls.StackPanel { Margin = new Thickness(0, 10, 0, 0) };
        // The internal-number suffix is added only when an extension is present.
        box.Children.Add(Kit.Text($"{PhoneStrings.ClLineTitle}{(string.IsNullOrEmpty(extension) ? "" : " · " + PhoneStrings.InternalNumber(extension))}", "Garvora.Text.Body", 0));
        var label = Kit.Caption(PhoneStrings.Table.Get(CloudLineStates.LabelKey(st))).TestId("cloud-line-state");
        // An offline line is drawn with the danger brush through a resource reference, so the
        // colour follows the current theme.
        if (st == CloudLineState.Offline) label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        box.Children.Add(label);
        box.Children.Add(Kit.Caption(PhoneStrings.ClLineNoPbx));
        AutomationProperties.SetName(box, StateText(s));
        // Узел статуса облачной линии в дереве настроек.
        return box.TestId(PhoneUiElements.Id(PhoneUiElement.SettingsCloudLine));
    }

    // Чип происхождения звонка: «Облако ↗» ведёт к окну маршрута, «напрямую»
    // просто показывает путь. null — ни у звонка нет пути, ни на линии сейчас
    // нечего показывать.
    public static FrameworkElement? PathBadge(PhoneCallView c, System.Action openQuality)
    {
        // Chips appear only for cloud calls that are in conversation.
        if (!PhoneEngine.IsCloud(c.Id) || !c.IsTalking) return null;
        var key = CloudPathBadges.LabelKey(c.CloudPath);
        // A path with no label key also yields no chip.
        if (key is null) return null;
        var cloud = c.CloudPath == CloudPathBadge.Cloud;
        var chip = new System.Windows.Controls.Button
        {
            Content = Kit.Text(PhoneStrings.Table.Get(key), "Garvora.Text.Caption"),
            Padding = new Thickness(12, 3, 12, 3),
            Margin = new Thickness(0, 6, 0, 0),
            HorizontalAlignment = HorizontalAlignment.Center,
            BorderThickness = new Thickness(1),
            Cursor = System.Windows.Input.Cursors.Hand
        };
        chip.SetResourceReference(System.Windows.Controls.Control.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        // The success brush marks the cloud path; the direct path keeps the neutral border.
        chip.SetResourceReference(System.Windows.Controls.Control.BorderBrushProperty, cloud ? "Garvora.Brand.Success.Brush" : "Garvora.Brand.Border.Brush");
        AutomationProperties.SetName(chip, cloud ? PhoneStrings.ClPathCloudA11y : PhoneStrings.ClPathDirectA11y);
        chip.Click += (_, _) => openQuality();
        return chip.TestId(PhoneUiElements.Id(PhoneUiElement.CallPathBadge));
    }

    // «Звонок с сайта · /prices» над именем — только для облачного звонка.
    public static FrameworkElement? OriginRows(PhoneCallView c)
    {
        // The localized templates are built with literal {page} and {branch} placeholders and
        // handed to CloudOriginLines.Of together with the call's origin.
        var lines = CloudOriginLines.Of(c.CloudOrigin,
            PhoneStrings.ClIncomingFromSite("{page}"),
            PhoneStrings.ClIncomingFromChat("{page}"),
            PhoneStrings.ClIncomingChoice("{branch}"));
        // No origin lines means no panel at all, not an empty one.
        if (lines.Count == 0) return null;
        var panel = new System.Windows.Controls.StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 4, 0, 0)
        };
        for (var i = 0; i < lines.Count; i++)
        {
            var tb = Kit.Caption(lines[i]);
            tb.TextAlignment = TextAlignment.Center;
            tb.TextTrimming = TextTrimming.CharacterEllipsis;
            tb.HorizontalAlignment = HorizontalAlignment.Center;
            // Only the first line, and only when the origin has a non-empty page, is tagged as the
            // page row; every other line is tagged as the choice row.
            panel.Children.Add(tb.TestId(i == 0 && c.CloudOrigin?.Page is { Length: > 0 }
                ? "cloud-origin-page" : "cloud-origin-choice"));
        }
        return panel.TestId(PhoneUiElements.Id(PhoneUiElement.CallCloudOrigin));
    }
}

// «Облако · Подключено» под AI-моменталкой на вкладке «Звонки».
public sealed class CloudLineHomeRow : System.Windows.Controls.ContentControl
{
    private readonly PhoneShell _shell;

    public CloudLineHomeRow(PhoneShell shell)
    {
        _shell = shell;
        Margin = new Thickness(4, 8, 0, 0);
        this.TestId(PhoneUiElements.Id(PhoneUiElement.HomeCloudLine));
        // Subscribing on Loaded and unsubscribing on Unloaded keeps a detached row from receiving
        // engine events, and re-subscribes if the row is attached again.
        Loaded += (_, _) =>
        {
            if (_shell.Host.Engine is { } e) e.CloudChanged += Update;
            Update();
        };
        Unloaded += (_, _) =>
        {
            if (_shell.Host.Engine is { } e) e.CloudChanged -= Update;
        };
    }

    private void Update()
    {
        var s = _shell.Host.Engine?.CloudSnapshot;
        var text = CloudLineUi.StateText(s);
        // With no snapshot the row is emptied and collapsed so it takes no layout space.
        if (text is null) { Content = null; Visibility = Visibility.Collapsed; return; }
        var label = Kit.Caption(text);
        // s is non-null here because StateText returns null only for a null snapshot.
        if (CloudLineStates.Of(s!.Status) == CloudLineState.Offline)
            label.SetResourceReference(System.Windows.Controls.TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        Content = label;
        Visibility = Visibility.Visible;
    }
}
