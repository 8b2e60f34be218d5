/*
 * Shows a "ringing at…" panel of clickable rows built from the window's shared RingHub board: one
 * row per ringing call, up to three, or a single summary row when RingGrid.SummaryOf returns one.
 * It redraws on the hub's Changed event and rebuilds its buttons only when the joined row text
 * differs. It reports its visibility to the hub, so directory polling speeds up only while a strip
 * can be seen. A call row opens the call grid focused on that call; the summary row opens it with
 * no focus.
 */
using VelreVan.Ring;
using VelreVan.Strings;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.Ring;

/// <summary>«Звонит у…» — по строке на вызов (до <see cref="MaxStrips"/>), либо одна сводная
/// строка. Клик — экран с плитками вызовов; сводная строка открывает его без фокуса.</summary>
internal sealed class RingingNowStrip : StackPanel
{
    /// <summary>Не больше стольких строк по вызовам.</summary>
    private const int MaxStrips = 3;

    /// <summary>Ключ тега сводной строки — заведомо мимо номеров</summary>
    private const string SummaryKey = "\0summary";

    private readonly RingHub _hub;
    /// <summary>
    /// Last rendered text; reset to empty on Clear so the next non-empty render always rebuilds.
    /// </summary>
    private string _shown = "";

    public RingingNowStrip(PhoneShell shell)
    {
        _hub = RingHub.Of(shell);
        this.TestId(PhoneUiElements.Id(PhoneUiElement.HomeRingingNow));
        Loaded += (_, _) =>
        {
            _hub.Changed += Render;
            // Visibility is reported on load because IsVisibleChanged may have fired before the
            // strip was loaded.
            _hub.SetStripVisible(this, IsVisible);
            Render();
        };
        Unloaded += (_, _) =>
        {
            _hub.Changed -= Render;
            // On unload the strip counts as hidden, so the hub drops it from its visible set.
            _hub.SetStripVisible(this, false);
        };
        // Visibility counts only while loaded, so an unloaded strip never keeps polling up.
        IsVisibleChanged += (_, _) => _hub.SetStripVisible(this, IsVisible && IsLoaded);
    }

    private void Render()
    {
        var view = _hub.View;
        if (!view.Visible(PhoneUiElement.HomeRingingNow, true, true))
        {
            Clear();
            return;
        }
        // In RingMine mode only own calls are listed, and the grid opens with the same filter.
        var mineOnly = view.Setting(PhoneUiElement.HomeRingingNow).Mode == PhoneUiMode.RingMine;
        var strips = _hub.Board.Strips(mineOnly);
        if (strips.Count == 0)
        {
            Clear();
            return;
        }
        // A non-null summary replaces the per-call rows entirely.
        var sum = RingGrid.SummaryOf(_hub.Board.Calls(mineOnly));
        var items = sum is null
            ? [.. strips.Take(MaxStrips).Select(r => (r.Key, RingText.StripLine(r), "ringing_now_" + r.Key))]
            : new List<(string, string, string)> { (SummaryKey, RingText.Summary(sum), "ringing_now_summary") };
        var text = string.Join("\n", items.Select(i => i.Item2));
        // Identical text means nothing visible changed; skipping the rebuild keeps the existing
        // buttons and focus.
        if (text == _shown) return;
        // Пересборка кнопок роняет фокус: помним, на какой стоял фокус клавиатуры.
        var held = Children.OfType<Button>().FirstOrDefault(b => b.IsKeyboardFocusWithin)?.Tag as string;
        _shown = text;
        Children.Clear();
        foreach (var (key, by, when) in items)
        {
            // The summary key maps to a null focus, so the grid opens unfocused.
            var btn = Card(by, when, () => _hub.OpenSheet(key == SummaryKey ? null : key, mineOnly));
            btn.Tag = key;
            // Every row but the first gets an 8-pixel gap above it.
            btn.Margin = new Thickness(0, Children.Count == 0 ? 0 : 8, 0, 0);
            Children.Add(btn);
            // Focus returns to the button with the same key as before the rebuild; with no match,
            // none is focused.
            if (key == held) btn.Focus();
        }
        Visibility = Visibility.Visible;
    }

    private void Clear()
    {
        _shown = "";
        Children.Clear();
        Visibility = Visibility.Collapsed;
    }

    private static Button Card(string text, string testId, Action open)
    {
        var row = new DockPanel { LastChildFill = true };
        var bell = Kit.Text("🔔", "Garvora.Text.Body", 0);
        bell.Margin = new Thickness(0, 0, 12, 0);
        bell.VerticalAlignment = VerticalAlignment.Center;
        DockPanel.SetDock(bell, Dock.Left);
        row.Children.Add(bell);
        var label = Kit.Text(text, "Garvora.Text.Body", 0);
        label.VerticalAlignment = VerticalAlignment.Center;
        row.Children.Add(label);
        var btn = new Button
        {
            Content = row,
            MinHeight = 48,
            Padding = new Thickness(14, 8, 14, 8),
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            BorderThickness = new Thickness(0),
            Cursor = Cursors.Hand,
            ToolTip = PhoneStrings.GridOpen,
        };
        btn.SetResourceReference(Control.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        btn.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        btn.TestId(testId);
        // Screen readers get the same text as the visible label.
        AutomationProperties.SetName(btn, text);
        AutomationProperties.SetHelpText(btn, PhoneStrings.GridOpen);
        btn.Click += (_, _) => open();
        return btn;
    }
}
