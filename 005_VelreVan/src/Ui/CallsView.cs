/*
 * Renders the calls tab: a header with a debounced search box, scope chips and filter chips over a
 * scrolling list that merges calls recorded on this phone with the server call log, grouped into
 * attempt rows. Render builds a composite key from every piece of state the chips and list read,
 * and it rebuilds both only when that key changes or force is set. While the view is loaded,
 * change events from the shell data, the calls hub, home data and number-card names all call
 * Render. Chips, menu items, ShowCallbacks and ShowNumber change the filter and number fields and
 * then force a render. While a recent local call carries a PBX call id, the view holds a board
 * subscription and re-renders when the set of live ids changes; unloading releases that hold.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Threading;
using Garvora.Core;
using VelreVan.Api;
using VelreVan.Calllog;
using VelreVan.Contacts;
using VelreVan.Home;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.Ui.Ring;
using VelreVan.Ui.SelfServe;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>Shared tab screen: search box, scope chips, filter chips, the merged list.</summary>
public sealed class CallsView : UserControl, IScreenHeader
{
    /// <summary>
    /// Maps each shell to the view most recently constructed for it, which is what Of returns; the
    /// weak table does not keep a shell alive through its entry.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhoneShell, CallsView> Views = new();

    private readonly PhoneShell _shell;
    private readonly CallsHub _hub;
    private readonly ContentControl _scope = new ();
    private readonly Garvora.UI.Controls.SearchBox _search = new () { Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Search runs 350 ms after the last text change: every change restarts this timer, and each
    /// tick stops it before searching.
    /// </summary>
    private readonly DispatcherTimer _searchDebounce = new () { Interval = TimeSpan.FromMilliseconds(350) };
    private readonly ContentControl _filters = new ();
    private readonly StackPanel _list = new ();
    private readonly ScrollViewer _scroll;
    private Window? _window;
    private LogFilter _filter = LogFilter.All;
    /// <summary>
    /// Set when the list is narrowed to one number; null means the full log.
    /// </summary>
    private string? _number;
    /// <summary>
    /// Keys of attempt groups whose earlier attempts are expanded; the toggle in AttemptsBlock
    /// flips membership, and the key folds them in so a toggle counts as a change.
    /// </summary>
    private readonly HashSet<string> _openAttempts = new (StringComparer.Ordinal);
    /// <summary>
    /// Board hold token, non-null exactly while HoldLive(true) is in effect; OnBoardChanged ignores
    /// queued work once it is null.
    /// </summary>
    private System.IDisposable? _liveHold;
    /// <summary>
    /// PBX call ids the board reports as live among the local candidates; it is replaced with a new
    /// set rather than edited.
    /// </summary>
    private HashSet<string> _liveIds = new (StringComparer.Ordinal);
    /// <summary>
    /// Key of the last render, compared in Render to skip rebuilds when nothing it reads has
    /// changed.
    /// </summary>
    private object? _rendered;

    public CallsView(PhoneShell shell)
    {
        _shell = shell;
        _hub = CallsHub.Of(shell);
        // AddOrUpdate replaces any earlier view registered for the same shell.
        Views.AddOrUpdate(shell, this);
        var header = new StackPanel { Margin = new Thickness(16, 0, 16, 4) };
        _search.TestId("calllog_search_field");
        _search.Placeholder = PhoneStrings.LsrHint;
        _searchDebounce.Tick += (_, _) =>
        {
            // Stopping first makes one pause in typing produce one search; the returned task is
            // not awaited.
            _searchDebounce.Stop();
            _shell.Data.SearchAsync(_search.Text);
        };
        // SearchBox text changes are observed through the dependency property descriptor, so every
        // Text change, typed or set in code, restarts the debounce.
        System.ComponentModel.DependencyPropertyDescriptor.FromProperty(Garvora.UI.Controls.SearchBox.TextProperty,
            typeof(Garvora.UI.Controls.SearchBox)).AddValueChanged(_search, (_, _) =>
        {
            _searchDebounce.Stop();
            _searchDebounce.Start();
        });
        header.Children.Add(_search);
        header.Children.Add(_scope);
        header.Children.Add(_filters);
        // The header docks to the top and the scroll viewer, added last, fills the remaining
        // space.
        DockPanel.SetDock(header, Dock.Top);
        _scroll = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border { Padding = new Thickness(16, 0, 16, 16), Child = _list },
        };
        var host = new DockPanel();
        host.Children.Add(header);
        host.Children.Add(_scroll);
        Content = host;
        // Subscriptions are made on Loaded and removed with the same handlers on Unloaded, so each
        // load must be paired with an unload for the event sources to stay balanced.
        Loaded += (_, _) =>
        {
            shell.Data.Changed += Render;
            _hub.Changed += Render;
            HomeData.For(shell).Changed += Render;
            NumberCardHub.Of(shell).NamesChanged += Render;
            // The window is captured here so that Unloaded detaches from the same window it
            // attached to, even if the view has moved.
            _window = Window.GetWindow(this);
            if (_window is not null) _window.Activated += OnActivated;
            // Forcing bypasses the key comparison, so the list is rebuilt each time the view
            // loads.
            Render(force: true);
        };
        Unloaded += (_, _) =>
        {
            shell.Data.Changed -= Render;
            _hub.Changed -= Render;
            HomeData.For(shell).Changed -= Render;
            NumberCardHub.Of(shell).NamesChanged -= Render;
            if (_window is not null) _window.Activated -= OnActivated;
            // Releases the board hold and clears live ids so no polling continues while off
            // screen.
            HoldLive(false);
        };
    }

    public PhoneScreen Screen => PhoneScreen.Calls;

    /// <summary>
    /// Returns null when no view has been constructed for this shell.
    /// </summary>
    public static CallsView? Of(PhoneShell shell) => Views.TryGetValue(shell, out var view) ? view : null;

    /// <summary>
    /// Maps a header action name to its handler; unknown names yield null, and "settings" hands
    /// back the shell's method directly.
    /// </summary>
    public System.Action? HeaderAction(PhoneScreenAction a) => a.Action switch
    {
        "search" => () => _search.Focus(),
        "add" => (() => TaskForms.Open(_shell, new VelreVan.Tasks.TaskPrefill())),
        "refresh" => (() =>
        {
            // Both refreshes start without being awaited.
            _shell.Data.RefreshLogAsync();
            HomeData.For(_shell).RefreshAsync();
        }),
        "settings" => _shell.OpenSettings,
        _ => null,
    };

    /// <summary>
    /// Window activation only reaches the hub while this view is visible, so hidden tabs do not
    /// trigger refreshes.
    /// </summary>
    private void OnActivated(object? sender, System.EventArgs e)
    {
        if (!IsVisible) return;
        _hub.OnCallsShown();
        _hub.RefreshIfStale();
    }

    public void ShowCallbacks()
    {
        // The number filter on the data is cleared only when one was active, before the field is
        // reset.
        if (_number is not null) _shell.Data.FilterNumberAsync(null);
        _number = null;
        _filter = LogFilter.CallBack;
        // Callback data lives in home data, so it is refreshed whenever the callback filter is
        // chosen.
        HomeData.For(_shell).RefreshAsync();
        Render(force: true);
        _scroll.ScrollToTop();
    }

    public void ShowNumber(string number)
    {
        // Showing a number resets the filter to All so that missed-only or callback views do not
        // hide the number's calls.
        _number = number;
        _filter = LogFilter.All;
        _shell.Data.FilterNumberAsync(number);
        Render(force: true);
        _scroll.ScrollToTop();
    }

    public void OpenDetail(LogItem item, bool focusRecording = false, bool stacked = false) =>
        CallsPages.Detail(_shell, item, focusRecording, stacked);

    public void OpenNumberCard(string number, string? name, string? line, bool stacked = false) =>
        CallsPages.NumberCard(_shell, number, name, line, stacked);

    /// <summary>
    /// Parameterless overload that matches the change events; it renders only when the key differs.
    /// </summary>
    private void Render() => Render(false);

    private void Render(bool force)
    {
        var data = _shell.Data;
        // Tuples compare component by component, so Log and Callbacks compare by their own Equals.
        // Collections are flattened into strings so that content changes register: locals with ids
        // a and b lasting 10 and 0 seconds give "a:10,b:0", and a duration tick changes it. Live
        // ids are sorted, so the same set in a different order gives the same string.
        var key = (data.Log, string.Join(",", _hub.Locals.Select(l => $"{l.Id}:{l.DurationSec}")), data.LastError, data.Offline, _filter, _number,
            string.Join(",", _openAttempts), (_hub.TermsKey, ContactsHub.Of(_shell).Mine.Count, _shell.View,
            NumberCardHub.Of(_shell).Names, data.LogNote, string.Join(",", data.Pending.Select(p => p.Id + p.State)), data.LogScope,
            (HomeData.For(_shell).Callbacks, string.Join(",", _liveIds.Order(StringComparer.Ordinal)), (data.SearchText, data.Feed, data.LogOfflineFromMs, data.LogCloudFromCallId))));
        // The live hold is updated before the early return, so polling follows the candidates even
        // when nothing visible changed; IsLoaded keeps it off if Render runs after unload.
        HoldLive(IsLoaded && LiveCandidates().Count > 0);
        // The key is boxed in an object field, so Equals here is the tuple's structural equality.
        if (!force && Equals(key, _rendered)) return;
        _rendered = key;
        RenderChips();
        FocusKeeper.Rebuild(_list, RenderList);
    }

    private void RenderChips()
    {
        // The scope string picks which chip is selected: "mine" or "location"; tapping either
        // reloads the log with that scope.
        var scope = _shell.Data.LogScope;
        var mine = PhoneChips.Filter(PhoneStrings.ScopeMine, scope == "mine", "calllog_mine", "calls-scope",
            () => _shell.Data.RefreshLogAsync("mine"));
        var leg = PhoneChips.Filter(PhoneStrings.ScopeWholePlace, scope == "location", "calllog_location", "calls-scope",
            () => _shell.Data.RefreshLogAsync("location"));
        _scope.Content = PhoneChips.Row([mine, leg]);
        // Each filter chip sets the filter and forces a render; the callback chip also refreshes
        // home data first.
        UIElement Chip(string label, LogFilter f, string id) =>
            PhoneChips.Filter(label, _filter == f, id, "calls-filter", () =>
            {
                _filter = f;
                if (f == LogFilter.CallBack) HomeData.For(_shell).RefreshAsync();
                Render(force: true);
            });
        // Open callbacks are counted for the label, so three open gives the callback label
        // followed by " · 3", and zero shows the plain label.
        var open = HomeRules.OpenCallbackList(HomeData.For(_shell).Callbacks).Count;
        _filters.Content = PhoneChips.Row([
            Chip(PhoneStrings.FilterAll, LogFilter.All, "calllog_filter_all"),
            Chip(PhoneStrings.FilterMissed, LogFilter.Missed, "calllog_filter_missed"),
            Chip(open > 0 ? $"{PhoneStrings.FilterCallBack} · {open}" : PhoneStrings.FilterCallBack, LogFilter.CallBack,
                "calllog_filter_call_back"),
        ], testId: "calllog_filters");
    }

    private void RenderList()
    {
        // The whole list is rebuilt in a fixed order: pending banner, page note, number header,
        // search states, missed banner, no-extension caption, rows or callbacks, older button,
        // offline caption.
        _list.Children.Clear();
        var view = _shell.View;
        var data = _shell.Data;
        var log = data.Log;
        var serverRows = log?.Items ?? Array.Empty<PhonePbxLogEntry>();
        // Local calls are merged with server rows, with the flag true when the server has a
        // further page, and the result is grouped into attempt rows.
        var rows = CallAttempts.Group(LocalLogMerge.Merge(_hub.Locals, serverRows, log is not null && log.NextBefore is not null));
        if (Freshness.PendingBanner(_shell) is { } local) _list.Children.Add(local.TestId("pending_actions"));
        var pageNote = Freshness.Line(data.LogNote);
        if (pageNote is not null) _list.Children.Add(pageNote);
        if (_number is string num)
        {
            var header = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var all = Kit.TextButton(PhoneStrings.ShowAllCalls, "calllog_show_all", () =>
            {
                _number = null;
                _shell.Data.FilterNumberAsync(null);
                Render(force: true);
            });
            DockPanel.SetDock(all, Dock.Right);
            header.Children.Add(all);
            var title = Kit.Text(PhoneStrings.CallsWithNumber(num), "Garvora.Text.Section");
            title.VerticalAlignment = VerticalAlignment.Center;
            header.Children.Add(title);
            _list.Children.Add(header.TestId("calllog_by_number"));
            // When the data has no FeedNumber, the rows are narrowed here by number; otherwise
            // they are used as loaded.
            if (data.FeedNumber is null) rows = LogFilters.ByNumber(rows, num);
        }
        if (data.SearchText is not null)
        {
            // With a query but no feed yet, only the type-more caption is shown and the rest of
            // the list is skipped.
            if (data.Feed is null)
            {
                _list.Children.Add(Kit.Caption(PhoneStrings.LsrTypeMore).TestId("calllog_search_type_more"));
                return;
            }
            _list.Children.Add(Kit.Text(PhoneStrings.LsrInLog, "Garvora.Text.Section").TestId("calllog_search_results"));
            // Nothing-found shows only when the log has loaded with no server rows and no further
            // page; the offline caption still follows before returning.
            if (log is not null && serverRows.Count == 0 && log.NextBefore is null)
            {
                _list.Children.Add(new EmptyState { Title = PhoneStrings.LsrNothing }.TestId("calllog_search_nothing"));
                HistoryOffline();
                return;
            }
        }
        // Missed means the group's latest item is a missed server entry; groups whose latest item
        // is local never count.
        var missed = rows.Where(r => r.Latest is LogItem.Server { Entry.IsMissed: true }).ToList();
        // The missed banner appears only on the unfiltered full log, not under the missed filter
        // or a number.
        if (missed.Count > 0 && _filter == LogFilter.All && _number is null)
            _list.Children.Add(new StateBanner { Kind = Garvora.UI.Theme.StateBannerKind.Missed, Text = $"{PhoneStrings.FilterMissed}: {missed.Count}" }
                .TestId(UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsMissedNotice)));
        if (log?.NoExtension == true)
            _list.Children.Add(Kit.Caption(PhoneStrings.NoWorkNumber));
        if (_filter == LogFilter.CallBack)
            RenderCallbacks(rows, view);
        else
        {
            var shown = _filter == LogFilter.Missed ? missed : rows.ToList();
            var cloudFrom = data.LogCloudFromCallId;
            foreach (var row in shown)
            {
                // A divider goes above the row whose latest server call id matches
                // LogCloudFromCallId.
                if (cloudFrom is not null && row.Latest is LogItem.Server { Entry.CallId: var callId } && callId == cloudFrom)
                    _list.Children.Add(Kit.Caption(PhoneStrings.LsrEarlierFromCloud, 8).TestId("calls-history-cloud-divider"));
                _list.Children.Add(Row(row, view));
            }
            // With no log yet: a failure state if there is an error or the phone is offline,
            // otherwise a loading box. A loaded log with nothing shown gets an empty state titled
            // by the filter.
            if (log is null) _list.Children.Add(data.LastError is not null || data.Offline
                ? new EmptyState { Title = PhoneStrings.LoadFailed } : new LoadingBox());
            else if (shown.Count == 0) _list.Children.Add(
                new EmptyState { Title = _filter == LogFilter.Missed ? PhoneStrings.NoMissed : PhoneStrings.NoCallsYet }.TestId("calllog_empty"));
        }
        // The older button appears whenever the server reports a further page, whatever the
        // filter.
        if (log?.NextBefore is not null)
            _list.Children.Add(OlderButton());
        HistoryOffline();
    }

    private void HistoryOffline()
    {
        // With no offline start time nothing is added; otherwise the time is shown as a short
        // local date in the current culture.
        if (_shell.Data.LogOfflineFromMs is not { } from) return;
        var date = System.DateTimeOffset.FromUnixTimeMilliseconds(from).ToLocalTime()
            .ToString("d", System.Globalization.CultureInfo.CurrentCulture);
        _list.Children.Add(Kit.Caption(PhoneStrings.LsrEarlierOffline(date), 8).TestId(UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsHistorySource)));
    }

    private void RenderCallbacks(IReadOnlyList<Calllog.CallAttempts.Row> rows, PhoneUiPrefs view)
    {
        var data = HomeData.For(_shell);
        // Callbacks that have not loaded show a failure state when offline and a loading box
        // otherwise.
        if (data.Callbacks is null)
        {
            _list.Children.Add(_shell.Data.Offline
                ? new EmptyState { Title = PhoneStrings.LoadFailed }
                : new LoadingBox());
            return;
        }
        // Open callbacks are matched against the rows; a match renders as the full row with a
        // callback strip, and an unmatched callback gets its own CallbackRow.
        var shaped = LogFilters.Callbacks(HomeRules.OpenCallbackList(data.Callbacks), rows);
        if (shaped.Count == 0)
        {
            _list.Children.Add(new EmptyState { Title = PhoneStrings.AllCallbacksDone }.TestId("calllog_empty"));
            return;
        }
        foreach (var item in shaped)
            _list.Children.Add(item.Row is { } row ? Row(row, view, item.Callback) : CallbackRow(item.Callback));
    }

    /// <summary>
    /// The latest item picks the row body; any other item kind gives an empty TextBlock, and
    /// earlier attempts or a callback add blocks below it.
    /// </summary>
    private UIElement Row(Calllog.CallAttempts.Row row, PhoneUiPrefs view, PhoneCallback? callback = null)
    {
        var box = new StackPanel();
        box.Children.Add(row.Latest switch
        {
            LogItem.Server { Entry: var e } => ServerRow(e, view),
            LogItem.Local { Call: var c } => LocalRow(c, view),
            _ => new TextBlock(),
        });
        if (row.Earlier.Count > 0) AttemptsBlock(box, row);
        if (callback is not null) CallbackStrip(box, callback);
        return Card(box);
    }

    private static Border Card(UIElement content)
    {
        var card = new Border
        {
            Child = content,
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(6, 2, 6, 2),
        };
        // Resource references keep the radius and background following theme changes.
        card.SetResourceReference(Border.CornerRadiusProperty, "Garvora.Radius.Small");
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return card;
    }

    private UIElement CallbackRow(PhoneCallback cb)
    {
        // Falls back to the first missed time when there is no later one; a value of 0 or less
        // omits the time.
        var last = cb.LastMissedAtMs ?? cb.MissedAtMs;
        var parts = new List<string>();
        if (last > 0) parts.Add(When(last));
        if (cb.LineLabel is { } l) parts.Add(l);
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        // The head uses the inbound arrow and shows "name · phone" when a non-empty name exists,
        // else just the phone.
        var head = Kit.Text(Calllog.PhoneTexts.DirectionArrow("inbound") + " " + (
            cb.Name is { Length: > 0 } name ? name + " · " + cb.Phone : cb.Phone),
            "Garvora.Text.Title");
        head.TextTrimming = TextTrimming.CharacterEllipsis;
        head.TextWrapping = TextWrapping.NoWrap;
        head.Foreground = Kit.Red;
        texts.Children.Add(head);
        texts.Children.Add(Kit.Caption(string.Join(" · ", parts)));
        var actions = PhoneChips.RoundCall(PhoneStrings.FilterCallBack, "callback_call_" + cb.Id, () => CallBack(cb));
        var box = new StackPanel();
        box.Children.Add(Line(texts, actions));
        CallbackStrip(box, cb);
        return Card(box).TestId("callback_item_" + cb.Id);
    }

    private void CallbackStrip(StackPanel box, PhoneCallback cb)
    {
        // The strip shows the attempt count, then task details or the comment, then the action
        // buttons.
        box.Children.Add(Kit.Caption(PhoneStrings.WorkCallbackOpen(cb.Attempts), 2));
        var hub = Tasks.TaskHub.Of(_shell);
        if (VelreVan.Tasks.CallbackTaskRules.IsTask(cb) || cb.Assignee is not null)
        {
            var texts = hub.Texts;
            var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
            // Null parts are dropped before joining, so an assigned callback that is not a task
            // shows only its badge, and a task with no badge shows the task source and details.
            IEnumerable<string> parts = [VelreVan.Tasks.CallbackTaskRules.IsTask(cb) ? PhoneStrings.TaskSourceTask : null,
                VelreVan.Tasks.CallbackTaskRules.Badge(cb, hub.Me, now) is { } b ? texts.Badge(b) : null,
                VelreVan.Tasks.CallbackTaskRules.IsTask(cb) ? texts.Details(cb) : null];
            box.Children.Add(Kit.Caption(string.Join(" · ", parts.Where(s => !string.IsNullOrEmpty(s)))).TestId("task_badge_" + cb.Id));
        }
        else if (cb.Comment is { Length: > 0 } comment) box.Children.Add(Kit.Caption(comment));
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        if (VelreVan.Tasks.CallbackTaskRules.CanEdit(cb, hub.Me))
            actions.Children.Add(Kit.TextButton(PhoneStrings.TaskAiFix, "task_edit_" + cb.Id,
                () => Tasks.TaskEditDialog.Open(hub, cb.Id)));
        if (VelreVan.Tasks.CallbackTaskRules.CanCancel(cb, hub.Me))
            actions.Children.Add(Kit.TextButton(PhoneStrings.TaskCancelTask, "task_cancel_" + cb.Id,
                () => hub.CancelAsync(cb)));
        // Reached marks the callback "done" and not reached marks it "gaveup".
        actions.Children.Add(Kit.TextButton(PhoneStrings.Reached, "mark_reached", () => Mark(cb, "done")));
        actions.Children.Add(Kit.TextButton(PhoneStrings.NotReached, "mark_not_reached", () => Mark(cb, "gaveup")));
        box.Children.Add(actions);
    }

    private void CallBack(PhoneCallback cb)
    {
        // Task callbacks dial through the task hub without awaiting; the others dial the phone
        // directly with source "missed".
        if (VelreVan.Tasks.CallbackTaskRules.IsTask(cb)) _ = Tasks.TaskHub.Of(_shell).DialAsync(cb);
        else _shell.Dial(cb.Phone, cb.Name, source: "missed");
    }

    /// <summary>
    /// A rejection shows an error with its code. Any other outcome shows a marked toast with Undo,
    /// which sets the status back to "new"; RetryLater adds a waiting-for-network note with a count
    /// of 1.
    /// </summary>
    private async System.Threading.Tasks.Task Mark(PhoneCallback cb, string status)
    {
        var data = HomeData.For(_shell);
        var result = await data.MarkCallbackAsync(cb, status);
        var msg = status == "done" ? PhoneStrings.Reached : PhoneStrings.NotReached;
        if (result is SendOutcome.Rejected r)
            Garvora.UI.Controls.GarvoraToasts.Show(_shell, PhoneStrings.AppErrGeneric(r.Code));
        else
            Garvora.UI.Controls.GarvoraToasts.Show(_shell,
                result is SendOutcome.RetryLater
                    ? PhoneStrings.MarkedAs(msg) + " · " + PhoneStrings.WorkWaitingForNetwork(1)
                    : PhoneStrings.MarkedAs(msg),
                PhoneStrings.Undo, () => data.MarkCallbackAsync(cb, "new"));
    }

    /// <summary>Expandable per-attempt rows under the outcome row — tap opens that attempt.</summary>
    private void AttemptsBlock(StackPanel box, Calllog.CallAttempts.Row row)
    {
        // Whether this group is expanded comes from the open-attempts set; the toggle removes the
        // key or, if it is absent, adds it.
        var open = _openAttempts.Contains(row.Key);
        var toggle = Kit.TextButton(
            PhoneStrings.LogAttempts(row.Attempts) + " · " + (open ? PhoneStrings.LogAttemptsHide : PhoneStrings.LogAttemptsShow),
            "calllog_attempts_" + row.Key,
            () =>
            {
                if (!_openAttempts.Remove(row.Key)) _openAttempts.Add(row.Key);
                Render(force: true);
            });
        toggle.Margin = new Thickness(8, 0, 0, 0);
        box.Children.Add(toggle);
        if (!open) return;
        foreach (var item in row.Earlier)
        {
            // Each earlier attempt is captioned with its time and outcome, with empty parts
            // dropped, so a local call with no status shows only the time.
            var when = When(item.AtMs);
            var outcome = item switch
            {
                LogItem.Server { Entry: var entry } => Outcome(entry),
                LogItem.Local { Call: var call } when IsLive(call) => PhoneStrings.LogCallLive,
                LogItem.Local { Call.NotAnsweredHere: true } => PhoneStrings.LogNotAnsweredHere,
                _ => "",
            };
            var text = Kit.Caption(string.Join(" · ", new[] { when, outcome }.Where(t => t.Length > 0)));
            text.Margin = new Thickness(36, 6, 0, 6);
            // Each attempt is its own tap target and opens that attempt's detail.
            box.Children.Add(Clickable(text, "calllog_attempt_" + item.Key, text.Text, () => OpenDetail(item)));
        }
    }

    private UIElement ServerRow(PhonePbxLogEntry e, PhoneUiPrefs view)
    {
        var b = _hub.Words;
        var isConf = LogPeer.IsConference(e);
        // The peer is the callee for outbound calls and the caller otherwise; the number falls
        // back through peer number, peer number field and extension to "".
        var peer = CallAttempts.Outbound(e) ? e.To : e.From;
        var num = e.PeerNumber ?? peer.Number ?? peer.Extension ?? "";
        // A saved contact's name for the peer number takes precedence in the display name below.
        var saved = MyContacts.FindByNumber(ContactsHub.Of(_shell).Mine, e.PeerNumber)?.Name;
        var memo = NumberCardHub.Of(_shell).Names;
        var (number, nameFrom) = NumberCard.NumberTitle.Names(e, memo);
        var raw = LogPeer.Title(nameFrom, saved, number, PhoneStrings.Conference) ?? PbxTraceText.Party(peer, b);
        // A clock prefix marks a title whose name lookup is still pending when no saved contact
        // exists.
        if (saved is null && number is not null && memo.IsPending(e.PeerNumber)) raw = "🕓 " + raw;
        var name = saved ?? number ?? nameFrom.PeerName ?? peer.Name ?? _shell.Data.NameOf(num);
        var outcome = Outcome(e);
        // The outcome is dropped when it repeats the title, ignoring case, so the same text does
        // not appear twice.
        if (string.Equals(outcome, raw, StringComparison.CurrentCultureIgnoreCase)) outcome = "";
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 8, 0, 8) };
        var head = Kit.Text(Calllog.PhoneTexts.DirectionArrow(e.Direction) + " " + raw, "Garvora.Text.Title");
        head.TextTrimming = TextTrimming.CharacterEllipsis;
        head.TextWrapping = TextWrapping.NoWrap;
        if (e.IsMissed) head.Foreground = Kit.Red;
        texts.Children.Add(head);
        var meta = new WrapPanel();
        if (e.StartedAtMs is { } time)
        {
            var whenText = Kit.Caption(When(time));
            whenText.VerticalAlignment = VerticalAlignment.Center;
            meta.Children.Add(whenText);
        }
        // The duration chip needs both the visibility preference and a non-null chip for this
        // duration.
        if (view.Visible(UiModel.PhoneUiElement.CallsDuration) &&
            CallDurationChip.Of(e.DurationSec) is { } durationChip)
            meta.Children.Add(durationChip);
        if (view.Visible(UiModel.PhoneUiElement.CallsRecordingMark) && e.Recorded)
        {
            var mic = new Garvora.UI.Controls.GarvoraIcon { Glyph = "\uE720", FontSize = 14 };
            mic.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            // The recording mark opens the detail focused on the recording; its automation name
            // and tooltip give the icon-only button a label.
            var micBtn = Kit.TextButton("", UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsRecordingMark),
                () => OpenDetail(new LogItem.Server(e), focusRecording: true));
            micBtn.Content = mic;
            micBtn.Padding = new Thickness(6, 0, 6, 0);
            micBtn.MinHeight = 24;
            System.Windows.Automation.AutomationProperties.SetName(micBtn, PhoneStrings.WorkRecording);
            micBtn.ToolTip = PhoneStrings.WorkRecording;
            meta.Children.Add(micBtn);
        }
        texts.Children.Add(meta);
        if (outcome.Length > 0) texts.Children.Add(Kit.Caption(outcome));
        // The line caption applies only to non-outbound, non-conference calls that have line text.
        if (e.Direction != "outbound" && !isConf &&
            Calls.CallLine.Full(e.LineLabel, e.LineNumber) is { } lineText)
        {
            var lineCaption = Kit.Caption(PhoneStrings.CallLine(lineText)).TestId("calls_row_line");
            lineCaption.TextTrimming = TextTrimming.CharacterEllipsis;
            lineCaption.TextWrapping = TextWrapping.NoWrap;
            texts.Children.Add(lineCaption);
        }
        // Who answered is shown only when no colleague answer is recorded.
        if (view.Visible(UiModel.PhoneUiElement.CallsWhoAnswered) && e.AnsweredByColleague is null && e.AnsweredBy is { } ringer)
            texts.Children.Add(Kit.Caption(PhoneStrings.WorkAnsweredByLabel + ": " + PbxTraceText.Party(ringer, b))
                .TestId(UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsWhoAnswered)));
        var menu = RowMenu(num, name, e);
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        // The call button needs a known peer number and a non-conference call; missed calls label
        // it call back.
        if (e.PeerNumber is { } phone && !isConf)
            actions.Children.Add(PhoneChips.RoundCall(
                e.IsMissed ? PhoneStrings.FilterCallBack : PhoneStrings.Call,
                "callback_" + e.CallId,
                () => _shell.Dial(phone, name)));
        actions.Children.Add(ColleagueRow.MoreButton(menu).TestId(UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsRowMenu)));
        var rowButton = Clickable(
            Line(texts, actions).TestId(UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsRowBasics)),
            "pbx_" + e.CallId,
            head.Text,
            () => OpenDetail(new LogItem.Server(e)));
        // The same menu serves the more button and right-click.
        rowButton.ContextMenu = menu;
        return rowButton;
    }

    private HashSet<string> LiveCandidates()
    {
        // Candidates are local calls with a PBX call id that started within 10,800,000 ms, that is
        // three hours: one started two hours ago qualifies, one started four hours ago does not.
        var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return _hub.Locals
            .Where(l => !string.IsNullOrWhiteSpace(l.PbxCallId) && now - l.StartedAtMs <= 10_800_000)
            .Select(l => l.PbxCallId!)
            .ToHashSet(StringComparer.Ordinal);
    }

    /// <summary>Polling only while the log has candidates on screen and this window is up.</summary>
    private void HoldLive(bool on)
    {
        var board = PbxHub.For(_shell).Board;
        // Repeated calls with the same value do nothing: the hold is taken and the board
        // subscribed only on the first on, and released only once on off.
        if (on && _liveHold is null)
        {
            board.Changed += OnBoardChanged;
            _liveHold = board.Hold();
        }
        else if (!on && _liveHold is not null)
        {
            board.Changed -= OnBoardChanged;
            _liveHold.Dispose();
            _liveHold = null;
            // Live ids are reset on release so stale live marks do not survive the next load.
            if (_liveIds.Count > 0) _liveIds = new HashSet<string>(StringComparer.Ordinal);
        }
    }

    private void OnBoardChanged()
    {
        // Board changes are marshalled to the UI thread; the hold check drops work queued before a
        // release.
        Dispatcher.BeginInvoke(() =>
        {
            if (_liveHold is null) return;
            var ids = LiveCallPanel.LiveIds(PbxHub.For(_shell), LiveCandidates());
            // A render is forced only when the live set actually differs from the current one.
            if (ids.SetEquals(_liveIds)) return;
            _liveIds = ids;
            Render(force: true);
        });
    }

    /// <summary>
    /// A local call is live when it has a non-empty PBX id that the board reports among the live
    /// ids.
    /// </summary>
    private bool IsLive(LocalCall c) => c.PbxCallId?.Length > 0 && _liveIds.Contains(c.PbxCallId);

    private UIElement LocalRow(LocalCall c, PhoneUiPrefs view)
    {
        // A blank name falls back to the number.
        var name = string.IsNullOrWhiteSpace(c.Name) ? c.Number : c.Name!;
        // Live status takes precedence over not-answered-here.
        var status = IsLive(c) ? PhoneStrings.LogCallLive : c.NotAnsweredHere ? PhoneStrings.LogNotAnsweredHere : "";
        var texts = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 8, 0, 8) };
        var head = Kit.Text(Calllog.PhoneTexts.DirectionArrow(c.Outgoing ? "outbound" : "inbound") + " " + name, "Garvora.Text.Title");
        head.TextTrimming = TextTrimming.CharacterEllipsis;
        head.TextWrapping = TextWrapping.NoWrap;
        texts.Children.Add(head);
        var meta = new WrapPanel();
        var whenText = Kit.Caption(When(c.StartedAtMs));
        whenText.VerticalAlignment = VerticalAlignment.Center;
        meta.Children.Add(whenText);
        // Duration is shown only for connected calls that are no longer live.
        if (!IsLive(c) && c.Connected && view.Visible(UiModel.PhoneUiElement.CallsDuration) &&
            CallDurationChip.Of(c.DurationSec) is { } durationChip)
            meta.Children.Add(durationChip);
        texts.Children.Add(meta);
        if (status.Length > 0) texts.Children.Add(Kit.Caption(status));
        texts.Children.Add(Kit.Caption(PhoneStrings.LogFromThisPhone).TestId("calllog_from_this_phone"));
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        ContextMenu? menu = null;
        // The menu and call buttons need a phone-like number; otherwise the row has no context
        // menu.
        if (LogPeer.IsPhoneLike(c.Number))
        {
            menu = RowMenu(c.Number, c.Name);
            actions.Children.Add(PhoneChips.RoundCall(
                PhoneStrings.Call,
                "callback_local_" + c.Id,
                () => _shell.Dial(c.Number, c.Name)));
            actions.Children.Add(ColleagueRow.MoreButton(menu).TestId(UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsRowMenu)));
        }
        var rowButton = Clickable(
            Line(texts, actions).TestId(UiModel.PhoneUiElements.Id(UiModel.PhoneUiElement.CallsRowBasics)),
            "local_" + c.Id,
            head.Text,
            () => OpenDetail(new LogItem.Local(c)));
        rowButton.ContextMenu = menu;
        return rowButton;
    }

    private string Outcome(PhonePbxLogEntry e) => CallOutcomeText.Of(e,
        _hub.MyExtensions, _hub.Guest, _hub.Words, RingHub.Of(_shell).Board.AnsweredByDisplay);

    /// <summary>
    /// Formats as the current culture's general short date and time in local time.
    /// </summary>
    private static string When(long ms) => System.DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime()
        .ToString("g", System.Globalization.CultureInfo.CurrentCulture);

    private static Grid Line(UIElement texts, UIElement actions)
    {
        // The text takes the star column and the actions size to content in the second column.
        var grid = new Grid { MinHeight = 56 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.Children.Add(texts);
        Grid.SetColumn(actions, 1);
        grid.Children.Add(actions);
        return grid;
    }

    /// <summary>The row template is built once and shared.</summary>
    private static readonly ControlTemplate RowTemplate = BuildRowTemplate();

    /// <summary>Whole row is one tap target.</summary>
    internal static Button Clickable(FrameworkElement content, string testId, string name, System.Action open)
    {
        // The shared template draws only a border and the content, so the row has no standard
        // button chrome.
        var b = new Button
        {
            Content = content,
            Template = RowTemplate,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        b.TestId(testId);
        System.Windows.Automation.AutomationProperties.SetName(b, name);
        b.Click += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, b)) return; // button children bubble their clicks here
            open();
        };
        return b;
    }

    /// <summary>
    /// The border binds the button's Background and Padding; hover or keyboard focus swaps its
    /// background to the surface brush through the name "bd".
    /// </summary>
    private static ControlTemplate BuildRowTemplate()
    {
        var t = new ControlTemplate(typeof(Button));
        var bd = new FrameworkElementFactory(typeof(Border)) { Name = "bd" };
        bd.SetValue(Border.BackgroundProperty, new System.Windows.TemplateBindingExtension(Control.BackgroundProperty));
        bd.SetValue(Border.PaddingProperty, new System.Windows.TemplateBindingExtension(Control.PaddingProperty));
        bd.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var cp = new FrameworkElementFactory(typeof(ContentPresenter));
        cp.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        bd.AppendChild(cp);
        t.VisualTree = bd;
        foreach (var prop in new[] { UIElement.IsMouseOverProperty, UIElement.IsKeyboardFocusedProperty })
        {
            var tr = new Trigger { Property = prop, Value = true };
            tr.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("Garvora.Brand.Surface.Brush"), "bd"));
            t.Triggers.Add(tr);
        }
        return t;
    }

    private Button OlderButton()
    {
        // Loads the next server page of the log.
        var b = Kit.TextButton(PhoneStrings.LogSearchOlder, "calllog_older", () => _shell.Data.MoreLogAsync());
        b.HorizontalAlignment = HorizontalAlignment.Center;
        b.MinHeight = 44;
        return b;
    }

    /// <summary>
    /// Items are added in a fixed order, and optional items are skipped when their builders return
    /// null.
    /// </summary>
    private ContextMenu RowMenu(string number, string? name, PhonePbxLogEntry? entry = null)
    {
        var menu = new ContextMenu();
        if (NumberCardHub.MenuItem(_shell, number, name, entry?.LineLabel) is { } card) menu.Items.Add(card);
        var again = new MenuItem { Header = PhoneStrings.CallAgain };
        again.Click += (_, _) => _shell.Dial(number, name);
        menu.Items.Add(again);
        var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
        copy.Click += (_, _) => ContactsView.Copy(_shell, number);
        menu.Items.Add(copy);
        if (OpenInMenu.MenuItem(_shell, number, entry?.LineNumber) is { } eval) menu.Items.Add(eval);
        // Calls with this number are offered only when the list is not already narrowed to a
        // number and the number counts as external.
        if (_number is null && VelreVan.Contacts.SaveContactLogic.ExternalNumber(number) is not null)
        {
            var numberAll = new MenuItem { Header = PhoneStrings.CallsWithNumber(number) }.TestId("row_all_calls");
            numberAll.Click += (_, _) => ShowNumber(number);
            menu.Items.Add(numberAll);
        }
        PhoneShellFeatures.Features(_shell).AddWaysMenuItem(menu, number, name);
        if (SaveContactFlow.MenuItem(_shell, number, name) is { } save) menu.Items.Add(save);
        if (TaskForms.MenuItem(_shell, number, name, entry) is { } openComment) menu.Items.Add(openComment);
        return menu;
    }

    /// <summary>
    /// Selects the list body: the full groups, missed groups only, or open callbacks.
    /// </summary>
    private enum LogFilter
    {
        All,
        Missed,
        CallBack,
    }
}
