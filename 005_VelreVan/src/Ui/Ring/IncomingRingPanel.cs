using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelreVan.Calls;
using VelreVan.Ring;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using MediaBrushes = System.Windows.Media.Brushes;

namespace VelreVan.Ui.Ring;

/// <summary>
/// Строка «кто звонит», позиция среди звонящих вызовов и компактная сетка кандидатов в окне входящего.
/// Если вызов сняли отменой или ответом другого, окно на время показывает исход вместо кандидатов.
/// </summary>
internal sealed class IncomingRingPanel : StackPanel
{
    private readonly PhoneCallView _call;
    private readonly RingHub? _hub;
    private readonly Button _line = new() { Background = MediaBrushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Left, Padding = new Thickness(0, 4, 0, 4), Cursor = Cursors.Hand };
    private readonly StackPanel _lineBody = new();
    private readonly Button _grid = new() { Background = MediaBrushes.Transparent, BorderThickness = new Thickness(0), HorizontalContentAlignment = HorizontalAlignment.Stretch, Padding = new Thickness(0), Cursor = Cursors.Hand };
    private readonly TextBlock _stack = Kit.Caption("");
    private string _sig = "";
    private double _rowPx = 28, _morePx = 20;
    private DispatcherTimer? _outcomeTimer;
    private IDisposable? _answerWait;
    /// <summary>true = окно закрывает сам этот контроллер по концу исхода, а не пользователь: Closing не ведёт
    /// в исход.</summary>
    private bool _closeNow;

    public IncomingRingPanel(PhoneCallView call, RingHub? hub = null)
    {
        _call = call;
        _hub = hub ?? RingHub.Current;
        Margin = new Thickness(0, 0, 0, 8);
        _line.Content = _lineBody;
        _line.TestId(PhoneUiElements.Id(PhoneUiElement.CallAlsoRinging));
        _line.Click += (_, _) => Open();
        _grid.TestId(PhoneUiElements.Id(PhoneUiElement.CallRingGrid));
        _grid.Click += (_, _) => Open();
        AutomationProperties.SetHelpText(_line, PhoneStrings.GridOpen);
        AutomationProperties.SetHelpText(_grid, PhoneStrings.GridOpen);
        _stack.TestId("ring_grid_position");
        Children.Add(_stack);
        Children.Add(_line);
        Children.Add(_grid);
        if (_hub is null)
        {
            Visibility = Visibility.Collapsed;   // без хаба блоку показывать нечего
            return;
        }
        // Unsubscribing before subscribing keeps a reload from attaching Render twice; the first
        // Render runs right away so the panel does not wait for the next hub change.
        Loaded += (_, _) => { _hub.Changed -= Render; _hub.Changed += Render; Render(); };
        // Unloaded can arrive after a reload has already fired Loaded; the IsLoaded check keeps
        // that late Unloaded from removing the fresh subscription.
        Unloaded += (_, _) => { if (!IsLoaded) _hub.Changed -= Render; };   // переоткрытие — Loaded уже подписал назад
    }

    /// <summary>Высота поверхности, которую может занять вся панель. <c>null</c> — высота неизвестна.</summary>
    public Func<double?>? AvailableHeight { get; set; }

    internal FrameworkElement GridHost => _grid;

    /// <summary>Сетка только что узнала свой размер: заново мерить ряд и пересчитать длину поверхности.</summary>
    public void Relayout()
    {
        // Clearing the signature forces the next Render to rebuild even when the text is the same,
        // so new row heights reach the compact limit.
        _sig = "";
        Render();
    }

    /// <summary>Панель, привязанная к окну входящего: доступная высота, исход при закрытии и прижатие окна к низу
    /// рабочей области.</summary>
    public static IncomingRingPanel Attach(Window window, PhoneCallView call)
    {
        var panel = new IncomingRingPanel(call);
        panel.AvailableHeight = () =>
        {
            var area = SystemParameters.WorkArea.Height - 32;
            // Before the window has a height, half the work area is the guess; with 1000 px of
            // work area that gives (1000 - 32) / 2 = 484.
            if (!window.IsLoaded || window.ActualHeight <= 0) return area / 2;   // окно ещё не измерено: берём половину
            var gridShown = panel._grid.Visibility == Visibility.Visible ? panel._grid.ActualHeight : 0;
            // The grid's current height is added back because the grid is what gets resized; with
            // 968 available, a 300 px window and a 100 px grid, the grid may take 968 - 200 = 768.
            return area - (window.ActualHeight - gridShown);   // остальное окно как есть, сетка — сколько влезло
        };
        window.Closing += panel.OnWindowClosing;
        window.Closed += (_, _) => panel.Dispose();
        window.SizeChanged += (_, e) =>
        {
            // The window is pinned 16 px above the bottom of the work area, so it grows upward as
            // the grid grows.
            if (e.HeightChanged && window.IsLoaded) window.Top = SystemParameters.WorkArea.Bottom - window.ActualHeight - 16;
        };
        return panel;
    }

    private void Open()
    {
        if (_hub is not null) _hub.OpenSheet(_hub.Board.KeyOf(_call.Id, _call.RingKey), mineOnly: false);
    }

    private void Render()
    {
        if (_hub is null) return;
        // While the outcome timer exists, hub changes must not replace the outcome view with
        // candidates.
        if (_outcomeTimer is not null) return;   // исход вытесняет кандидатов
        var board = _hub.Board;
        var line = _hub.View.Visible(PhoneUiElement.CallAlsoRinging) ? board.Incoming(_call.Id, _call.RingKey) : null;
        var who = line is null ? null : RingText.Group(line);
        var body = line is null ? null : RingText.Line(line);
        var grid = board.IncomingGridOf(_call.Id, _call.RingKey, _call.Ring?.Kind, _call.Ring?.Group is not null, _hub.RingingSince(_call.Id));
        var compact = grid?.Mine is { } m ? RingGrid.Compact(m, CompactLimit(m)) : null;
        // Стопка — по всем звонящим вызовам с их RingKey.
        var signals = _hub.Shell.Host.Engine?.Calls.Where(c => c.IsRinging)
            .Select(c => (c.Id, board.KeyOf(c.Id, c.RingKey)))
            .ToList() ?? [];
        // The stack is built from every ringing call, not just this one, so position and total
        // count the other incoming windows as well.
        var stack = RingGrid.IncomingStackOf(_call.Id, signals, board.Ringing, board.NowServer, null);
        var stackLine = stack is { Position: > 0 } s
            ? string.Join(" · ", new[] { PhoneStrings.GridCallNofM(s.Position, s.Total), s.Lines.First(l => l.Shown).WaitMs is { } ws ? PhoneStrings.GridWaits(RingWho.Clock(ws)) : null }.Where(v => v is not null))
            : null;
        // Row sizes are measured from the content still showing before the signature is built, so
        // CompactLimit works from the latest heights.
        MeasureRows();
        // The signature covers everything drawn; the cursor is taken in half-second steps, so the
        // grid is only rebuilt when the cursor moves at least 0.5 s or visible text changes.
        var sig = string.Join("|", [who, body, stackLine, grid?.Pending, compact is null ? "" : string.Join(";", compact.Rows.Select(r => r.Extension + RingText.Status(r) + string.Join("", r.CellList.Select(c => (int)c)))), compact?.More, grid?.Mine?.CursorSec is { } cursor ? (int)(cursor * 2) : -1]);
        if (sig == _sig) return;
        _sig = sig;
        _stack.Text = stackLine ?? "";
        _stack.Visibility = stackLine is null ? Visibility.Collapsed : Visibility.Visible;
        _lineBody.Children.Clear();
        if (who is not null) _lineBody.Children.Add(Kit.Caption(who).TestId("ring_who_group"));
        if (body is not null) _lineBody.Children.Add(Kit.Text(body).TestId("ring_who_line"));
        _line.Visibility = _lineBody.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        AutomationProperties.SetName(_line, string.Join(". ", new[] { who, body }.Where(s => s is not null)));
        FrameworkElement? content = grid is { Pending: true }
            ? RingGridVisuals.Pending()
            : grid?.Mine is { } m2 && compact is not null ? RingGridVisuals.Compact(m2, compact) : null;

        _grid.Content = content;
        // A pending grid is shown but disabled, because the sheet can only be opened once Mine
        // exists.
        _grid.IsEnabled = grid?.Mine is not null;
        _grid.Visibility = content is null ? Visibility.Collapsed : Visibility.Visible;
        if (content is not null)
            AutomationProperties.SetName(_grid, grid!.Pending ? $"{PhoneStrings.GridSheetTitle}…" : string.Join(". ", compact!.Rows.Select(RingText.A11y)));
        // The panel collapses only when line, grid and stack line are all hidden.
        Visibility = _line.Visibility == Visibility.Visible || _grid.Visibility == Visibility.Visible || stackLine is not null ? Visibility.Visible : Visibility.Collapsed;
    }

    private int CompactLimit(RingGridView mine)
    {
        var people = RingGrid.CompactPeople(mine);
        var available = AvailableHeight?.Invoke();
        // When a Fallback is present, one "more" line is reserved first; a null available height
        // stays null.
        if (available is { } a && mine.Fallback is not null) available -= _morePx;
        // Six more pixels are taken off for spacing, so with 200 px, a 20 px "more" line and 28 px
        // rows the fit works on 174 px.
        return RingGrid.CompactFit(people, available - 6, _rowPx, _morePx);
    }

    /// <summary>Размер ряда и строки «Ещё» — из <c>ActualHeight</c> тех же дочерних элементов, что построил
    /// RingGridVisuals.Compact; не меньше 28 и 14.</summary>
    private void MeasureRows()
    {
        if (_grid.Content is not Panel panel) return;
        foreach (var f in panel.Children.OfType<FrameworkElement>())
        {
            if (f.ActualHeight <= 0) continue;
            // Grid children are rows and TextBlock children are the "more" line; the floors of 28
            // and 14 keep a half-laid-out child from shrinking the estimate.
            if (f is Grid) _rowPx = Math.Max(28, f.ActualHeight);
            else if (f is TextBlock) _morePx = Math.Max(14, f.ActualHeight);
        }
    }

    private void OnWindowClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        // _closeNow lets Finish close the window without coming back here; during app shutdown the
        // window closes without an outcome.
        if (_closeNow || _hub is null || sender is not Window window || Application.Current?.Dispatcher.HasShutdownStarted != false) return;
        if (_outcomeTimer is not null) return;   // уже в исходе: окно закроется по его концу, не по X
        var engine = _hub.Shell.Host.Engine;
        // If the engine still lists the call, closing is the user's choice, so no outcome is
        // shown.
        if (engine is null || engine.Calls.Any(c => c.Id == _call.Id)) return;   // звонок жив: пользователь закрывает панель, не исход
        var gone = engine.Recent.FirstOrDefault(c => c.Id == _call.Id);
        // Only a cancel, either plain or because someone else answered, gets an outcome; any other
        // end reason closes the window at once.
        if (gone?.EndReason is not ("CANCEL" or "CANCEL answered elsewhere")) return;   // иначе закрываем сразу
        var watch = _hub.Board.BeginOutcome(_call.Id, _call.RingKey, declinedByMe: false, gone.AnsweredElsewhere);
        if (watch is null) return;
        // The close is cancelled only after the board has returned a watch, so a null watch never
        // leaves the window stuck open.
        e.Cancel = true;
        BeginOutcome(window, watch);
    }

    /// <summary>Исход вызова в окне: сначала имя звонящего, затем отказ, таймаут или ответ другого — пока удержание
    /// исхода не закончится, после чего окно закрывается.</summary>
    private void BeginOutcome(Window window, RingOutcomeWatch watch)
    {
        // The answer wait is held until Dispose, so it lasts only as long as the outcome.
        _answerWait = _hub!.AwaitAnswer();
        var hold = new RingOutcomeHold(watch.EndedAt);
        var host = new ContentControl();
        var caller = Kit.Text(_call.Name ?? _call.Number, "Garvora.Text.Title");
        caller.Margin = new Thickness(16, 24, 16, 24);
        caller.HorizontalAlignment = HorizontalAlignment.Center;
        host.Content = caller;   // имя звонка, а не пустое окно
        window.Content = host;
        window.Title = PhoneStrings.GridSheetTitle;

        string? shown = null;
        void Step()
        {
            var state = watch.Evaluate();
            if (hold.Step(state, _hub.Board.Now)) { Finish(window); return; }
            if (hold.Showing is { } r)
            {
                var sig = RingText.Outcome(r);   // перерисовка только при смене текста исхода
                if (sig != shown) { shown = sig; host.Content = RingGridVisuals.Outcome(r, state.View); }
            }
        }
        // A 250 ms poll lets the hold switch stages and end without any hub event.
        _outcomeTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(250) };
        _outcomeTimer.Tick += (_, _) => Step();
        _outcomeTimer.Start();
        Step();   // первый шаг сразу, не через 250 мс
    }

    private void Finish(Window window)
    {
        _closeNow = true;
        // Dispose runs before Close, so the timer cannot tick again while the window is closing.
        Dispose();
        window.Close();
    }

    private void Dispose()
    {
        _outcomeTimer?.Stop();
        _answerWait?.Dispose();
        _answerWait = null;
    }
}
