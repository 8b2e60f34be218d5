using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Threading;
using VelreVan.Board;
using VelreVan.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// Full-frame wall display — departures-board grammar. No shell chrome; the user's own size,
/// colour and language still apply.
/// </summary>
internal sealed class WallWindow : SsWindow
{
	readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
	readonly StackPanel _content = new();
	IDisposable? _hold;
	bool _keepAwake;

	// Thread execution state — a screen that sleeps is no board at all. Reset on close so a manager
	// walking off does not leave the monitor burning.
	[System.Runtime.InteropServices.DllImport("kernel32.dll")]
	private static extern uint SetThreadExecutionState(uint flags);
	private const uint EsContinuous = 0x80000000, EsDisplayRequired = 0x00000002;

	public WallWindow(PbxHub hub) : base(hub, SsText.T("brdWallTitle"), 960, 680)
	{
		Body.TestId(PhoneUiElements.Id(PhoneUiElement.WallScreen));

		var controls = new WrapPanel { Margin = new Thickness(0, 0, 0, 8) };
		controls.Children.Add(Kit.Button(SsText.T("brdFullscreen") + " (F11)", false, "wall-fullscreen", ToggleFullscreen));
		var awake = Kit.Switch(SsText.T("brdKeepAwake"), null, false, "wall-keep-awake", KeepAwake);
		awake.Margin = new Thickness(12, 0, 0, 0);
		controls.Children.Add(awake);
		Body.Children.Add(controls);
		Body.Children.Add(_content);

		_tick.Tick += (_, _) => Render();
		hub.Board.Changed += OnBoard;
		Loaded += (_, _) => { _hold = hub.Board.Hold(); _tick.Start(); Render(); };
		Closed += (_, _) => { hub.Board.Changed -= OnBoard; _tick.Stop(); _hold?.Dispose(); KeepAwake(false); };
		// F11 toggles full screen; Esc leaves full screen.
		PreviewKeyDown += (_, e) =>
		{
			if (e.Key == Key.F11) { ToggleFullscreen(); e.Handled = true; }
			else if (e.Key == Key.Escape && WindowStyle == WindowStyle.None) { ToggleFullscreen(); e.Handled = true; }
		};
	}

	private void OnBoard() => Dispatcher.BeginInvoke(Render);

	private void Render()
	{
		var w = WallModel.Of(Hub.Board.View, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
		BoardUi.Rebuild(_content, () => Build(w));
	}

	private void Build(WallScreenView w)
	{
		switch (w.Status)
		{
			case BoardStatus.Denied:
				_content.Children.Add(BoardUi.Message(SsText.T(PhoneDeniedKey(w.Error)), "wall-denied", Hub.Board.Retry));
				return;
			case BoardStatus.Idle:
				_content.Children.Add(BoardUi.Message(SsText.T("brdNoData"), "wall-idle", null));
				return;
			case BoardStatus.Loading:
				_content.Children.Add(Kit.Caption(SsText.T("brdNoDataHint")).TestId("wall-loading"));
				break;
		}
		if (w.Stale && w.Status == BoardStatus.Ready) _content.Children.Add(BoardUi.Stale(w.DataAgeSec));

		var primary = new UniformGrid { Columns = 4 };
		foreach (var t in w.Primary) primary.Children.Add(BoardUi.Tile(t, valueSize: 44, onOpen: TileHistory(t)));
		_content.Children.Add(primary);

		var secondary = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
		foreach (var t in w.Secondary) secondary.Children.Add(BoardUi.Tile(t, valueSize: 24, onOpen: TileHistory(t)));
		_content.Children.Add(secondary);

		if (w.Queues.Count == 0) return;
		_content.Children.Add(Kit.Label(SsText.T("brdQueues"), size: 16));
		var row = new WrapPanel();
		foreach (var q in w.Queues)
			row.Children.Add(QueueCard(q, (target, scopeName) => OpenHistory(target, scopeName)));
		_content.Children.Add(row);
	}

	/// <summary>The history a tile opens on, or <c>null</c> when the tile has no history.</summary>
	private Action? TileHistory(WallTileView t)
	{
		if (WallHistory.MetricOfTile(t.Tile.Id) is not { } m) return null;
		return () => OpenHistory(new WallHistoryTarget(WallHistoryScope.All, m), null);
	}

	private void OpenHistory(WallHistoryTarget target, string? scopeName) => WallHistoryWindow.Open(this, Hub, target, scopeName);

	/// <summary>A denied board read with no known reason is shown as a forbidden scope.</summary>
	private static string PhoneDeniedKey(string? code)
	{
		var k = PhoneSelfServeModel.ErrorKey(code);
		return k == "sseUnknown" ? "sseScopeForbidden" : k;
	}

	internal static Border QueueCard(WallQueueView q, Action<WallHistoryTarget, string?>? openHistory = null)
	{
		var c = new StackPanel();
		c.Children.Add(Kit.Text(q.Name, "Garvora.Text.Section"));
		var topLine = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
		topLine.Children.Add(Pair("brdWaiting", q.Waiting, q.WaitingTone));
		topLine.Children.Add(Pair("brdLongestWait", q.LongestWait, q.LongestTone));
		topLine.Children.Add(Pair("brdReady", q.Ready, q.ReadyTone));
		c.Children.Add(topLine);
		var bottomLine = new WrapPanel();
		// Each lower queue figure opens its per-queue history when the queue has an extension.
		UIElement Open(string labelKey, WallValue v, WallHistoryMetric metric)
		{
			var pair = Pair(labelKey, v, WallTone.Neutral);
			if (openHistory == null || q.GroupExtension.Length == 0) return pair;
			var target = new WallHistoryTarget(new WallHistoryScope.Queue(q.GroupExtension), metric);
			return BoardUi.Clickable(pair, q.Name + " · " + SsText.T(labelKey) + ": " + BoardUi.Value(v),
				BoardUi.HistoryHint(labelKey), () => openHistory(target, q.Name == q.GroupExtension ? null : q.Name))
				.TestId("queue-" + q.GroupExtension + "-" + WallHistory.MetricId(metric));
		}

		bottomLine.Children.Add(Open("brdMissedToday", q.Missed, WallHistoryMetric.Missed));
		bottomLine.Children.Add(Open("brdAnswered", q.Answered, WallHistoryMetric.Answered));
		bottomLine.Children.Add(Open("brdAbandoned", q.Abandoned, WallHistoryMetric.Abandoned));
		bottomLine.Children.Add(Open("brdSl", q.Sl, WallHistoryMetric.SlaPct));
		bottomLine.Children.Add(Open("brdAsa", q.Asa, WallHistoryMetric.AsaSec));
		bottomLine.Children.Add(Open("brdCsat", q.Csat, WallHistoryMetric.CsatAvg));
		c.Children.Add(bottomLine);
		var card = Kit.Card(c);
		card.Margin = new Thickness(0, 0, 8, 8);
		card.MinWidth = 260;
		return card.TestId("queue-" + q.GroupExtension);
	}

	static StackPanel Pair(string labelKey, WallValue v, WallTone tone)
	{
		var p = new StackPanel { Margin = new Thickness(0, 0, 16, 4) };
		p.Children.Add(Kit.Caption(SsText.T(labelKey)));
		var t = Kit.Text(BoardUi.Value(v), "Garvora.Text.Section");
		var b = BoardUi.ToneBrush(tone);
		if (b != null) t.Foreground = b;
		p.Children.Add(t);
		return p;
	}

	// Full frame toggle. Restores the previous state rather than guessing one — a wall
	// launched windowed stays windowed when the operator comes back to it.
	WindowState _restoreState;
	WindowStyle _restoreStyle;
	private void ToggleFullscreen()
	{
		if (WindowStyle != WindowStyle.None)
		{
			_restoreState = WindowState; _restoreStyle = WindowStyle;
			WindowStyle = WindowStyle.None; WindowState = WindowState.Normal; WindowState = WindowState.Maximized;
		}
		else
		{
			WindowStyle = _restoreStyle; WindowState = _restoreState;
		}
	}

	// One operation both ways; the state is set back to its default too, so "off" really is off.
	private void KeepAwake(bool on)
	{
		if (on == _keepAwake) return;
		_keepAwake = on;
		try { SetThreadExecutionState(on ? EsContinuous | EsDisplayRequired : EsContinuous); }
		catch (Exception) { }   // not Windows / a restricted host: the toggle is still honest
	}
}
