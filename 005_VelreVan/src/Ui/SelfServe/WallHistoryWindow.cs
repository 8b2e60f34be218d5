/*
 * Shows one metric's day-by-day history for a queue, an agent or the whole board: a period
 * summary, a readout of one day, a bar chart and an optional text table. Open allows one dialog
 * per owner, and only for metrics WallHistory allows. On Loaded the window renders a loading state
 * and starts LoadAsync, which fills _data from WallHistoryCache.Shared. Every state change (window
 * size, table toggle, load result) goes through Render, which rebuilds the content through Build
 * and recreates _view, _chart and _readout. The selected day lives in _sel and is shared by Pick,
 * OnKey and MouseLeave; when nothing is picked, Active falls back to the view's last known day.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelreVan.Api;
using VelreVan.Board;
using Garvora.UI.Controls;
using Garvora.UI.Localization;

namespace VelreVan.Ui.SelfServe;

/// <summary>The metric history window. Two moves: switch the window
/// (7/30/90, all views of the same 90 days), and trace it (hover snaps
/// to the day, keyboard ←/→). The data comes from
/// `WallHistoryCache.Shared`.</summary>
internal sealed class WallHistoryWindow : SsWindow
{
    private const double ChartHeight = 160;
    /// <summary>
    /// Works out to 8, so bars get a plot height of 160 - 8 = 152 and a full-height bar stops 8 px
    /// below the canvas top.
    /// </summary>
    private const double ChartTop = ChartHeight - 152;

    private static readonly SolidColorBrush BarBrush = Kit.Brush(0xFF0EA5E9);
    private static readonly SolidColorBrush BarActiveBrush = Kit.Brush(0xFF0369A1);
    private static readonly SolidColorBrush AxisBrush = Kit.Brush(0xFFD1D5DB);

    /// <summary>The windows open right now: one per owner, a second
    /// open must not stack a twin.</summary>
    private static readonly List<WallHistoryWindow> OpenNow = new();

    public static void Open(Window owner, PbxHub hub, WallHistoryTarget target, string scopeName)
    {
        // A metric that WallHistory does not allow for this scope returns quietly, and no window
        // is shown.
        if (!WallHistory.Allowed(target.Scope, target.Metric))
        {
            return;
        }

        // Owners are matched by reference. A second request for the same owner does nothing and
        // does not bring the existing dialog forward.
        if (OpenNow.Any(w => w.Owner == owner))
        {
            return;
        }

        // Owner is set by the initializer right after the constructor has added the window to
        // OpenNow, and ShowDialog blocks until the window closes.
        new WallHistoryWindow(hub, target, scopeName, hub.Board.View.Today) { Owner = owner }.ShowDialog();
    }

    private readonly WallHistoryTarget _target;
    private readonly string _scopeName;
    /// <summary>
    /// Set only for percentage metrics. It drives both the note under the period value and the
    /// dashed target line in the chart.
    /// </summary>
    private readonly (int Seconds, int Target)? _sl;
    private readonly WallHistoryStrings _s;
    private readonly CultureInfo _culture;
    private readonly string _metricLabel;
    private readonly StackPanel _content = new();

    /// <summary>
    /// The days shown, taken from WallHistory.Windows. Switching it re-slices _data and never
    /// refetches.
    /// </summary>
    private int _window = 7;
    /// <summary>
    /// null means nothing is picked. Active then uses the view's last known index.
    /// </summary>
    private int? _sel;
    private bool _table;
    private bool _loading;
    /// <summary>
    /// Used as a state code: "forbidden", "failed" or null. Build checks it before _data, so an
    /// error hides any data already loaded.
    /// </summary>
    private string? _error;
    private BoardHistory? _data;
    private WallHistoryView? _view;
    /// <summary>
    /// _chart and _readout are recreated by every Build and stay null while a loading or error
    /// message is shown.
    /// </summary>
    private Canvas? _chart;
    private TextBlock? _readout;

    private WallHistoryWindow(PbxHub hub, WallHistoryTarget target, string scopeName, BoardToday today)
        : base(hub, "", 640, 620)
    {
        _target = target;
        _scopeName = scopeName;
        _s = BoardUi.HistoryStrings;
        _culture = CultureOf(GarvoraLanguage.Current);
        _metricLabel = SsText.T(WallHistory.LabelKey(target.Metric));
        // Gets the (seconds, target) pair from today's board, so the note and line show the
        // current service-level setting next to past values.
        _sl = WallHistory.Kind(target.Metric) == WallHistoryKind.Pct ? WallHistory.SlOf(today, target.Scope) : null;

        ShowInTaskbar = false;
        ResizeMode = ResizeMode.CanResize;
        FlowDirection = GarvoraLanguage.IsRightToLeft(GarvoraLanguage.Current)
            ? FlowDirection.RightToLeft
            : FlowDirection.LeftToRight;
        Body.TestId("wall.history");
        AutomationProperties.SetAutomationId(this, "wall.history." + target.Id);

        Body.Children.Add(WindowSwitch());
        Body.Children.Add(_content);

        SetTitle();
        OpenNow.Add(this);
        // Render runs first so the loading caption shows. The load task is discarded, so LoadAsync
        // catches its own failures.
        Loaded += (_, _) => { Render(); _ = LoadAsync(false); };
        Closed += (_, _) => OpenNow.Remove(this);
        // Handled at window level in the preview phase, so arrows move the reading wherever focus
        // sits, except on the radio buttons (see OnKey).
        PreviewKeyDown += OnKey;
    }

    private static CultureInfo CultureOf(string language)
    {
        try { return CultureInfo.GetCultureInfo(language); }
        catch (CultureNotFoundException) { return CultureInfo.CurrentCulture; }
    }

    /// <summary>
    /// Queues use _scopeName unless it is null (an empty string is kept), then a name from the
    /// loaded data, then the _s.Queue text plus the extension. Agents with an empty name fall back
    /// to the _s.Agent text plus the extension, e.g. "Agent 201".
    /// </summary>
    private string ScopeLabel() => _target.Scope switch
    {
        WallHistoryScope.Queue q => _scopeName ?? _data?.QueueNames.GetValueOrDefault(q.GroupExtension) ?? $"{_s.Queue} {q.GroupExtension}",
        WallHistoryScope.Agent a => string.IsNullOrEmpty(_scopeName) ? $"{_s.Agent} {a.Extension}" : $"{_scopeName} · {a.Extension}",
        _ => _s.Total,
    };

    private void SetTitle()
    {
        var title = WallHistoryStrings.Fill(_s.Title,
        [
            ("metric", _metricLabel),
            ("scope", ScopeLabel()),
        ]);
        Scaffold.Title = title;
        Title = $"{title} · VelreVan";
    }

    /// <summary>7/30/90 — a client view of the same 90.</summary>
    private UIElement WindowSwitch()
    {
        // Builds one radio button per window size, labelled in the UI culture.
        var row = Kit.Segmented(
            WallHistory.Windows,
            _window,
            n => WallHistoryStrings.Fill(_s.WindowDays, [("n", n.ToString(_culture))]),
            n =>
            {
                // Clicking the window already shown does nothing, so the selection stays.
                if (n == _window)
                {
                    return;
                }

                _window = n;
                // The old index would point at a different day in a window of another length, so
                // the selection is cleared.
                _sel = null;
                Render();
            },
            "wall-history-window",
            n => "wall.history.window." + n.ToString(CultureInfo.InvariantCulture));
        row.Margin = new Thickness(0, 0, 0, 8);
        AutomationProperties.SetName(row, _s.WindowAria);
        foreach (var button in row.Children.OfType<RadioButton>())
        {
            // A 44 px minimum height keeps each button big enough to tap.
            button.MinHeight = 44;
        }

        return row;
    }

    private async Task LoadAsync(bool force)
    {
        var owner = Hub.OwnerId;
        var location = Hub.LocationId;
        // Without owner and location ids there is no cache key or API call, so this goes straight
        // to the retry message.
        if (owner == null || location == null)
        {
            _error = "failed";
            Render();
            return;
        }

        _loading = true;
        // On the first normal load, data the cache already holds for this key is shown at once;
        // Build then adds the refreshing caption while the fetch runs. A forced retry skips this.
        if (!force && _data == null)
        {
            _data = WallHistoryCache.Shared.Fresh(WallHistoryCache.Key(owner, location));
        }

        // Clearing the error first lets a retry show data or the loading caption instead of the
        // old message.
        _error = null;
        Render();
        try
        {
            // force is passed through, so the retry button can ask the cache to refetch.
            _data = await WallHistoryCache.Shared.GetAsync(
                WallHistoryCache.Key(owner, location),
                force,
                () => Hub.Host.Api.BoardHistoryAsync(owner, location));
            _error = null;
        }
        catch (PhoneApiException e) when (e.Status == 403)
        {
            _error = "forbidden";
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _error = "failed";
        }
        finally
        {
            _loading = false;
        }

        // Skips rendering into a window that is no longer loaded.
        if (!IsLoaded)
        {
            return;
        }

        // The title is set again because the queue label can come from QueueNames in the data that
        // just arrived.
        SetTitle();
        Render();
    }

    // --- Rendering -----------------------------------------------------

    /// <summary>Every state change rebuilds the content through this one
    /// path.</summary>
    private void Render() => BoardUi.Rebuild(_content, Build);

    private void Build()
    {
        // Cleared first so DrawBars, Pick and OnKey find nothing to act on while a message state
        // is built.
        _chart = null;
        _readout = null;
        _view = null;

        if (_error == "forbidden")
        {
            _content.Children.Add(BoardUi.Message(_s.Forbidden, "wall.history.error", null));
            return;
        }

        if (_error != null)
        {
            // The retry action forces a refetch past the cache.
            _content.Children.Add(BoardUi.Message(_s.Failed, "wall.history.error", () => _ = LoadAsync(true)));
            return;
        }

        // No data and no error means the first fetch is still running. The caption is a polite
        // live region so screen readers hear it.
        if (_data == null)
        {
            var loading = Kit.Caption(_s.Loading);
            loading.TestId("wall.history.loading");
            AutomationProperties.SetLiveSetting(loading, AutomationLiveSetting.Polite);
            _content.Children.Add(loading);
            return;
        }

        // Slices the same history down to the current 7, 30 or 90 days.
        var view = WallHistory.View(_data, _target, _window);
        _view = view;
        // Period, Readout and Chart are added in that order, top to bottom.
        Period(view);
        Readout();
        Chart(view);

        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var toggle = Kit.Button(
            _table ? _s.HideTable : _s.ShowTable,
            testId: "wall.history.table.toggle",
            onClick: () =>
            {
                _table = !_table;
                Render();
            });
        toggle.MinHeight = 44;
        // Reports whether the table is open to assistive technology, since the button only swaps
        // its label.
        AutomationProperties.SetItemStatus(toggle, _table ? "expanded" : "collapsed");
        row.Children.Add(toggle);
        // _loading with data present means a refresh is running over cached data, so a small
        // caption appears next to the toggle.
        if (_loading)
        {
            var refreshing = Kit.Caption(_s.Loading);
            refreshing.VerticalAlignment = VerticalAlignment.Center;
            refreshing.Margin = new Thickness(12, 0, 0, 0);
            row.Children.Add(refreshing);
        }

        _content.Children.Add(row);
        if (_table)
        {
            _content.Children.Add(Table(view));
        }
    }

    private string Fmt(double? v) => WallHistory.Format(_target.Metric, v, _s, _culture);

    private string PointText(WallHistoryPoint p) => WallHistory.PointText(_target.Metric, p, _s, _culture);

    private void Period(WallHistoryView view)
    {
        var row = new WrapPanel().TestId("wall.history.period");
        var left = new StackPanel { Margin = new Thickness(0, 0, 16, 0) };
        left.Children.Add(Kit.Caption(
            WallHistoryStrings.Fill(view.IsCount ? _s.PeriodSum : _s.PeriodValue, [("n", _window.ToString(_culture))])));
        // With no measured day there is no period value to format, so a dash is shown.
        var big = Kit.Text(view.KnownDays > 0 ? Fmt(view.Period) : "—", "Garvora.Text.Title", 2).TestId("wall.history.period.value");
        big.FontSize = 32;
        left.Children.Add(big);
        row.Children.Add(left);

        var right = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        if (view.PerDay is { } perDay)
        {
            right.Children.Add(Kit.Text(WallHistoryStrings.Fill(_s.PerDay, [("v", perDay.ToString("0.#", _culture))])));
        }

        if (_sl is { } sl)
        {
            right.Children.Add(Kit.Caption(
                WallHistoryStrings.Fill(_s.SlNote, [("sec", sl.Seconds.ToString(_culture)), ("target", sl.Target.ToString(_culture))])));
        }

        row.Children.Add(right);
        _content.Children.Add(row);

        // Example: a 7-day window with 4 measured days fills Partial with the first known day's
        // date, k = 4 and n = 7. With 0 known days, or no first known day, NoHistory is shown.
        if (view.KnownDays < _window)
        {
            // Not every day of the window was measured.
            var text = view.KnownDays == 0 || view.FirstKnownDay == null
                ? _s.NoHistory
                : WallHistoryStrings.Fill(_s.Partial,
                [
                    ("date", WallHistory.DayLabel(view.FirstKnownDay, _culture, false)),
                    ("k", view.KnownDays.ToString(_culture)),
                    ("n", _window.ToString(_culture)),
                ]);
            var partial = Kit.Caption(text, top: 4).TestId("wall.history.partial");
            partial.Foreground = Kit.Amber;
            _content.Children.Add(partial);
        }
    }

    private void Readout()
    {
        _readout = Kit.Text("", "Garvora.Text.Section", 12).TestId("wall.history.readout");
        _readout.MinHeight = 24;
        AutomationProperties.SetLiveSetting(_readout, AutomationLiveSetting.Polite);
        _content.Children.Add(_readout);
        // The first fill does not announce, so opening the window or switching windows stays
        // quiet.
        UpdateReadout(false);
    }

    /// <summary>
    /// Falls back to the last known day, so the readout and the dark bar have a day to show before
    /// any pick.
    /// </summary>
    private int? Active => _sel ?? _view?.LastKnownIndex;

    private void UpdateReadout(bool announce)
    {
        if (_readout == null || _view == null)
        {
            return;
        }

        // An index outside the current points clears the text and leaves nothing shown.
        if (Active is not { } index || index >= _view.Points.Count)
        {
            _readout.Text = "";
            return;
        }

        var point = _view.Points[index];
        // The day equal to the data's Today gets the _s.Today suffix. The table rows use the same
        // rule.
        var head = WallHistory.DayLabel(point.Day, _culture, true) + (_data?.Today == point.Day ? " · " + _s.Today : "");
        _readout.Text = head + " — " + PointText(point);
        // Dimmed to 0.7 for unmeasured days and days with no value, as the table does.
        _readout.Opacity = point is { Known: true, Value: not null } ? 1 : 0.7;
        if (_chart != null)
        {
            // Copies the readout onto the chart's item status, so a screen reader focused on the
            // chart hears the current day.
            AutomationProperties.SetItemStatus(_chart, _readout.Text);
        }

        if (announce)
        {
            // Only clicks and keys announce. Hovering changes the text without raising the
            // live-region event.
            UIElementAutomationPeer.FromElement(_readout)?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
        }
    }

    /// <summary>The bars: a thin floor reads as 0, a dashed box as "not
    /// measured". Resizing redraws the same series.</summary>
    private void Chart(WallHistoryView view)
    {
        var plot = new Canvas
        {
            Height = ChartHeight,
            Background = Brushes.Transparent,
            Focusable = true,
            ClipToBounds = true,
            Cursor = Cursors.Hand,
        };
        plot.TestId("wall.history.chart");
        AutomationProperties.SetName(plot, WallHistoryStrings.Fill(_s.ChartAria,
        [
            ("metric", _metricLabel),
            ("n", _window.ToString(_culture)),
        ]));
        // Bars are never drawn in Chart itself. The first draw happens when layout gives the
        // canvas a width, and resizing redraws it.
        plot.SizeChanged += (_, _) => DrawBars();
        plot.MouseMove += (_, e) => Pick(e.GetPosition(plot).X, false);
        // Clicking also gives the chart focus, so arrow keys work next and MouseLeave keeps the
        // pick.
        plot.MouseLeftButtonDown += (_, e) => { plot.Focus(); Pick(e.GetPosition(plot).X, true); };
        plot.MouseLeave += (_, _) =>
        {
            // Leaving the chart clears a hover pick, but not while the chart has keyboard focus.
            if (_sel == null || plot.IsKeyboardFocused)
            {
                return;
            }

            _sel = null;
            DrawBars();
            UpdateReadout(false);
        };
        _chart = plot;

        var card = Kit.Card(plot, 4);
        card.Padding = new Thickness(4, 0, 4, 0);
        _content.Children.Add(card);

        var axis = new Grid { Margin = new Thickness(4, 2, 4, 0) };
        axis.ColumnDefinitions.Add(new ColumnDefinition());
        axis.ColumnDefinitions.Add(new ColumnDefinition());
        axis.ColumnDefinitions.Add(new ColumnDefinition());
        // A 7-day window gets wide labels at both ends only. Longer windows add a middle label at
        // Count / 2, e.g. index 15 of 30.
        var wide = _window == 7;
        var points = view.Points;
        if (points.Count > 0)
        {
            AxisLabel(axis, WallHistory.DayLabel(points[0].Day, _culture, wide), 0, HorizontalAlignment.Left);
            if (!wide)
            {
                AxisLabel(axis, WallHistory.DayLabel(points[points.Count / 2].Day, _culture, false), 1, HorizontalAlignment.Center);
            }

            AxisLabel(axis, WallHistory.DayLabel(points[^1].Day, _culture, wide), 2, HorizontalAlignment.Right);
        }

        _content.Children.Add(axis);
    }

    private static void AxisLabel(Grid g, string text, int col, HorizontalAlignment align)
    {
        var label = Kit.Caption(text, top: 0);
        label.HorizontalAlignment = align;
        label.TextWrapping = TextWrapping.NoWrap;
        Grid.SetColumn(label, col);
        g.Children.Add(label);
    }

    /// <summary>Snaps the pointer to the day under it. A hover over the
    /// day already selected does nothing; a click always selects and
    /// announces.</summary>
    private void Pick(double x, bool click)
    {
        // Nothing is picked before layout (width 0) or when the view has no points.
        if (_chart is not { } plot || _view is not { Points.Count: > 0 } view || plot.ActualWidth <= 0)
        {
            return;
        }

        // Example: width 600 with 30 points gives 20 px slots, so x = 205 maps to floor(10.25) =
        // 10. The clamp keeps points outside the slot range on the first or last day.
        var index = (int)Math.Clamp(Math.Floor(x / (plot.ActualWidth / view.Points.Count)), 0, view.Points.Count - 1);
        if (index == _sel && !click)
        {
            return;
        }

        _sel = index;
        DrawBars();
        UpdateReadout(click);
    }

    /// <summary>Redraws the bars for the current view and selection.</summary>
    private void DrawBars()
    {
        if (_chart is not { } plot || _view is not { } view)
        {
            return;
        }

        // Each call starts from an empty canvas, so drawing again never stacks shapes.
        plot.Children.Clear();
        var points = view.Points;
        var width = plot.ActualWidth;
        if (points.Count == 0 || width <= 0)
        {
            return;
        }

        var slot = width / points.Count;
        // A 90-day window (60 or more points) gets 1 px gaps, e.g. width 450 gives 5 px slots and
        // 4 px bars. Shorter windows get 2 px gaps, and bars never go under 1 px.
        var gap = points.Count >= 60 ? 1 : 2;
        var barWidth = Math.Max(1, slot - gap);
        var plotHeight = ChartHeight - ChartTop;
        var active = Active;

        // The target line uses the same (seconds, target) as the note
        // above the chart.
        if (_sl is { } sl)
        {
            // Example: a target of 80 gives y = 160 − 0.8 × 152 = 38.4 on a 0–100 scale.
            var y = ChartHeight - (sl.Target / 100.0) * plotHeight;
            var line = new System.Windows.Shapes.Line
            {
                X1 = 0, X2 = width, Y1 = y, Y2 = y,
                Stroke = Kit.Gray,
                StrokeThickness = 1,
                StrokeDashArray = [4, 3],
                IsHitTestVisible = false,
            };
            plot.Children.Add(line);
        }

        for (int i = 0; i < points.Count; i++)
        {
            var point = points[i];
            var isActive = i == active;
            System.Windows.Shapes.Rectangle bar;
            // An unmeasured day is a 6 px dashed box with no fill, so it stays apart from a zero.
            if (!point.Known)
            {
                bar = new System.Windows.Shapes.Rectangle { Height = 6 };
                bar.Stroke = AxisBrush;
                bar.StrokeThickness = 1;
                bar.StrokeDashArray = [2, 2];
            }
            else if (point.Value is not { } value || value == 0)
            {
                bar = new System.Windows.Shapes.Rectangle { Height = 2 };
                bar.Fill = isActive ? BarActiveBrush : AxisBrush;
            }
            else
            {
                // Height is BarFraction of view.Max scaled to the plot, with at least 2 px so tiny
                // values stay visible.
                var height = Math.Max(2, WallHistory.BarFraction(point, view.Max) * plotHeight);
                bar = new System.Windows.Shapes.Rectangle { Height = height };
                bar.Fill = isActive ? BarActiveBrush : BarBrush;
                bar.RadiusX = bar.RadiusY = 2;
            }

            bar.Width = barWidth;
            bar.IsHitTestVisible = false;
            // Half the gap sits on each side of the bar, which keeps it centred in its slot.
            Canvas.SetLeft(bar, i * slot + gap / 2.0);
            // Bars hang from the bottom edge of the canvas.
            Canvas.SetTop(bar, ChartHeight - bar.Height);
            plot.Children.Add(bar);
        }
    }

    /// <summary>←/→/Home/End move the reading, taking the flow direction
    /// into account. Skipped over the window buttons, which own their own
    /// arrows.</summary>
    private void OnKey(object sender, KeyEventArgs e)
    {
        // Does nothing while loading or on an error screen, when there is no chart.
        if (e.Handled || _view == null || _chart == null)
        {
            return;
        }

        // The window-switch radio buttons keep their own arrow navigation.
        if (Keyboard.FocusedElement is RadioButton)
        {
            return;
        }

        var move = e.Key switch
        {
            Key.Left => "Left",
            Key.Right => "Right",
            Key.Home => "Home",
            Key.End => "End",
            _ => null,
        };
        // Any modifier key lets the keypress through for other shortcuts.
        if (move == null || Keyboard.Modifiers != ModifierKeys.None)
        {
            return;
        }

        // WallHistory.Step works out the next index and gets the right-to-left flag. A null result
        // leaves the selection as it is.
        if (WallHistory.Step(Active, _view.Points.Count, move, FlowDirection == FlowDirection.RightToLeft)
            is not { } index)
        {
            return;
        }

        _sel = index;
        DrawBars();
        UpdateReadout(true);
        if (!_chart.IsKeyboardFocused)
        {
            // Moving focus to the chart means a later MouseLeave will not clear the day picked
            // from the keyboard.
            _chart.Focus();
        }

        // Marked handled so the arrow key does not also move focus.
        e.Handled = true;
    }

    /// <summary>The accessible alternative: Day and Value as plain text,
    /// newest first, under a bounded scroller so a 90-row table can never
    /// be taller than the window.</summary>
    private UIElement Table(WallHistoryView view)
    {
        var table = new Grid().TestId("wall.history.table");
        // Puts a text block in a grid cell and right-aligns the value column.
        void Cell(TextBlock t, int row, int col)
        {
            t.Margin = new Thickness(8, 3, 8, 3);
            if (col == 1)
            {
                t.HorizontalAlignment = HorizontalAlignment.Right;
            }

            Grid.SetRow(t, row);
            Grid.SetColumn(t, col);
            table.Children.Add(t);
        }

        table.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        table.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        Cell(Kit.Caption(_s.ColDay), 0, 0);
        Cell(Kit.Caption(_s.ColValue), 0, 1);
        var row = 1;
        // Walks the points in reverse so the newest day is in row 1, just under the header row.
        for (int i = view.Points.Count - 1; i >= 0; i--)
        {
            var point = view.Points[i];
            table.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            var day = Kit.Text(WallHistory.DayLabel(point.Day, _culture, true) + (_data?.Today == point.Day ? " · " + _s.Today : ""));
            var value = Kit.Text(PointText(point));
            if (!point.Known || point.Value is null)
            {
                value.Opacity = 0.7;
            }

            // Joins day and value in the automation name, so each value cell is read together with
            // its day.
            AutomationProperties.SetName(value, $"{day.Text}: {value.Text}");
            Cell(day, row, 0);
            Cell(value, row, 1);
            row++;
        }

        // MaxHeight 300 caps the table height, and the scrollbar only appears when rows overflow.
        var scroller = new ScrollViewer
        {
            Content = table,
            MaxHeight = 300,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        };
        return Kit.Card(scroller, 8);
    }
}
