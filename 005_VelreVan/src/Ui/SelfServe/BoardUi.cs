using System;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using VelreVan.Board;
using VelreVan.Strings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Theme;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// Manager-board rendering: tiles, queue figures and status messages.
/// </summary>
internal static class BoardUi
{
	static ControlTemplate? _plain;

	/// <summary>The colour for a tone; neutral gets none.</summary>
	public static Brush? ToneBrush(WallTone t) => t switch
	{
		WallTone.Ok => Kit.Green,
		WallTone.Warn => Kit.Amber,
		WallTone.Alert => Kit.Red,
		_ => null
	};

	/// <summary>The figure as shown — always from the same view the accessible name is built from.</summary>
	public static string Value(WallValue v) => v switch
	{
		WallValue.Count c => c.N.ToString(CultureInfo.CurrentCulture),
		WallValue.Seconds s => WallModel.FormatDuration(s.Sec),
		WallValue.Percent p => p.Pct.ToString(CultureInfo.CurrentCulture) + " %",
		WallValue.Rating r => r.Avg.ToString("0.0", CultureInfo.CurrentCulture)
			+ (r.Votes is { } n ? " (" + n.ToString(CultureInfo.CurrentCulture) + ")" : ""),
		WallValue.OfStaffed s => s.Ready.ToString(CultureInfo.CurrentCulture) + " / " + s.Staffed.ToString(CultureInfo.CurrentCulture),
		_ => "—"
	};

	/// <summary>
	/// One big number.
	/// </summary>
	public static FrameworkElement Tile(WallTileView t, double valueSize, Action? onOpen = null)
	{
		var stack = new StackPanel();
		stack.Children.Add(Kit.Caption(SsText.T(t.Tile.LabelKey)));
		var value = Kit.Text(Value(t.Value), "Garvora.Text.Title", 2);
		value.FontSize = valueSize;
		var tone = ToneBrush(t.Tone);
		if (tone != null) value.Foreground = tone;
		stack.Children.Add(value);
		var card = Kit.Card(stack);
		card.Margin = new Thickness(0, 0, 8, 8);
		card.MinWidth = 140;
		AutomationName(card, SsText.T(t.Tile.LabelKey) + ": " + Value(t.Value));
		// The button owns the name and the activation; without one the card stays a plain shape.
		return onOpen == null ? card.TestId("tile-" + t.Tile.Id) : Clickable(card, SsText.T(t.Tile.LabelKey) + ": " + Value(t.Value), HistoryHint(t.Tile.LabelKey), onOpen).TestId("tile-" + t.Tile.Id);
	}

	/// <summary>
	/// The tooltip read by a mouse pointing at a tile.
	/// </summary>
	public static string HistoryHint(string labelKey) => WallHistoryStrings.Fill(HistoryStrings.OpenHint, ("metric", SsText.T(labelKey)));

	/// <summary>The embedded history wording, read fresh so a language switch drops into new sessions.</summary>
	public static WallHistoryStrings HistoryStrings => WallHistoryStrings.For(GarvoraLanguage.Current);

	/// <summary>
	/// A tile that opens its history — mouse, Return/Space, and Narrator. A <c>Button</c> carries the
	/// activation.
	/// </summary>
	public static Button Clickable(UIElement content, string name, string hint, Action onOpen)
	{
		_plain ??= PlainTemplate();
		var b = new Button { Content = content, Template = _plain, Cursor = Cursors.Hand, ToolTip = hint };
		b.Background = Brushes.Transparent;
		b.HorizontalContentAlignment = HorizontalAlignment.Stretch;
		b.VerticalContentAlignment = VerticalAlignment.Stretch;
		b.Padding = new Thickness(0);
		AutomationName(b, name);
		AutomationProperties.SetHelpText(b, hint);
		b.Click += (_, _) => onOpen();
		return b;
	}

	static ControlTemplate PlainTemplate()
	{
		var t = new ControlTemplate(typeof(Button));
		var border = new FrameworkElementFactory(typeof(Border));
		border.SetValue(Border.BackgroundProperty, Brushes.Transparent);
		border.AppendChild(new FrameworkElementFactory(typeof(ContentPresenter)));
		t.VisualTree = border;
		return t;
	}

	public static void AutomationName(DependencyObject d, string name) => AutomationProperties.SetName(d, name);

	/// <summary>
	/// The quiet notice that the figures are old, with their age when known.
	/// </summary>
	public static StateBanner Stale(long? ageSec)
	{
		var b = new StateBanner
		{
			Kind = StateBannerKind.Neutral,
			Text = SsText.T("brdStale") + (ageSec is { } a ? " · " + WallModel.FormatDuration((int)Math.Min(a, int.MaxValue)) : "")
		};
		b.Margin = new Thickness(0, 0, 0, 8);
		return b.TestId("board-stale");
	}

	public static StackPanel Message(string text, string testId, Action? retry)
	{
		var p = new StackPanel().TestId(testId);
		p.Children.Add(Kit.Text(text, "Garvora.Text.Body"));
		if (retry != null)
		{
			var b = Kit.Button(PhoneStrings.Retry, true, "board-retry", retry);
			b.Margin = new Thickness(0, 12, 0, 0);
			p.Children.Add(b);
		}
		return p;
	}

	/// <summary>
	/// Rebuild without losing the user's place: the build remembers the focused test id, rebuilds,
	/// and puts focus back on whatever still exists under it.
	/// </summary>
	public static void Rebuild(Panel host, Action build)
	{
		var was = Keyboard.FocusedElement as DependencyObject;
		var id = was != null && IsInside(was, host) ? TestIdExtensions.TestIdOf(was) : null;
		host.Children.Clear();
		build();
		if (id == null) return;
		if (Find(host, id) is UIElement again)
			if (again is FrameworkElement fe && !fe.IsLoaded)
				fe.Loaded += (_, _) => fe.Focus();
			else again.Focus();
	}

	static bool IsInside(DependencyObject d, DependencyObject root)
	{
		for (DependencyObject? cur = d; cur != null; cur = cur is Visual or System.Windows.Media.Media3D.Visual3D
			? VisualTreeHelper.GetParent(cur) : LogicalTreeHelper.GetParent(cur))
			if (cur == root) return true;
		return false;
	}

	static DependencyObject? Find(DependencyObject root, string id)
	{
		foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
		{
			if (TestIdExtensions.TestIdOf(child) == id) return child;
			if (Find(child, id) is { } hit) return hit;
		}
		return null;
	}
}
