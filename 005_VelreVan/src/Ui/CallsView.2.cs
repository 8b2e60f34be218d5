/*
 * Shows one call-log screen that merges server log entries with calls placed from this device,
 * groups repeated attempts to the same party, and filters by all, missed, open callbacks or a
 * single number. The constructor lays out a header of scope and filter chip rows above a scrolling
 * list. Loading subscribes Render to several data sources and to window activation, and unloading
 * removes each of those subscriptions. Render builds a composite key from everything the screen
 * depends on and rebuilds the chips and the list only when that key changes or a caller forces it.
 * While recent local calls carry PBX call ids, the view holds the PBX board and re-renders
 * whenever the set of live ids changes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Automation;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Cache;
using VelreVan.Calllog;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Home;
using VelreVan.NumberCard;
using VelreVan.Offline;
using VelreVan.Strings;
using VelreVan.Tasks;
using VelreVan.Ui.Ring;
using VelreVan.Ui.SelfServe;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Theme;
namespace VelreVan.Ui;
/// Jälleensoittolista ja puhelut yhtenä näkymänä. Jälleensoittolistaa
/// ei ole ⸺ se on alisuodatin tässä samassa näkymässä, ei omansa.
public sealed class CallsView : UserControl, IScreenHeader
{
    /// <summary>
    /// One view per shell, kept in a weak table so the entry does not keep the shell alive. The
    /// constructor registers the view, and Of returns null for a shell that has no view yet.
    /// </summary>
    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhoneShell, CallsView> Views = new();
    public static CallsView? Of(PhoneShell shell) => Views.TryGetValue(shell, out var v) ? v : null;

    /// <summary>
    /// CallBack replaces the log rows with open callbacks matched against those rows; Missed keeps
    /// only rows whose latest attempt is a missed server entry.
    /// </summary>
    enum LogFilter { All, Missed, CallBack }

    readonly PhoneShell _shell;
    readonly CallsHub _hub;
    /// <summary>
    /// Hosts the mine/whole-place scope chips; RenderChips replaces its content on every real
    /// render.
    /// </summary>
    readonly ContentControl _scope = new();
    readonly ContentControl _filters = new();
    readonly StackPanel _list = new();
    readonly ScrollViewer _scroll;
    /// <summary>
    /// Captured on Loaded so that Unloaded detaches Activated from the same window.
    /// </summary>
    Window? _window;
    LogFilter _filter;

    /// <summary>
    /// When set, the list is narrowed to this number and a heading with a show-all button is added.
    /// ShowNumber sets it; ShowCallbacks and the show-all button clear it.
    /// </summary>
    string? _number;

    // --- Mitä viimeksi näytettiin, jotta joka tärähdykseen
    //     ei piirretä kaikkea uudelleen (ja kustu fokus). ---
    object? _rendered;

    // --- Saman puhelun etsinnät näytetään kerran, samalla tavalla
    //     avattuna. ---
    readonly HashSet<string> _openAttempts = new(StringComparer.Ordinal);

    /// <summary>
    /// Non-null exactly while the board hold is taken and OnBoardChanged is subscribed; only
    /// HoldLive changes it.
    /// </summary>
    System.IDisposable? _liveHold;

    /// <summary>
    /// PBX call ids of local calls that the board reports as live. OnBoardChanged replaces it with
    /// a new set instead of mutating it, and it takes part in the render key in sorted order.
    /// </summary>
    HashSet<string> _liveIds = new(StringComparer.Ordinal);
    /// <summary>
    /// Only the layout is built here. Event subscriptions wait for Loaded so they exist only while
    /// the control is in the visual tree, and Unloaded mirrors each one so the shell's longer-lived
    /// sources stop referencing the view.
    /// </summary>
    public CallsView(PhoneShell shell)
    {
        _shell = shell;
        _hub = CallsHub.Of(shell);
        Views.AddOrUpdate(shell, this);

        var header = new StackPanel
        {
            Margin = new Thickness(16, 0, 16, 4),
            Children = { _scope, _filters },
        };
        DockPanel.SetDock(header, Dock.Top);
        // Not focusable, so keyboard focus lands on the rows. Horizontal scrolling is disabled, so
        // long titles trim with an ellipsis instead of widening the list.
        _scroll = new ScrollViewer
        {
            Focusable = false,
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = new Border
            {
                Padding = new Thickness(16, 0, 16, 16),
                Child = _list,
            },
        };
        Content = new DockPanel { Children = { header, _scroll } };

        Loaded += (_, _) =>
        {
            // Each source calls the parameterless Render, which skips the rebuild when the key is
            // unchanged.
            shell.Data.Changed += Render;
            _hub.Changed += Render;
            HomeData.For(shell).Changed += Render;
            NumberCardHub.Of(shell).NamesChanged += Render;
            _window = Window.GetWindow(this);
            if (_window != null) { _window.Activated += OnActivated; }
            // Forced because _rendered can still hold the key from an earlier load, which would
            // otherwise suppress the first build after re-attaching.
            Render(force: true);
        };
        Unloaded += (_, _) =>
        {
            shell.Data.Changed -= Render;
            _hub.Changed -= Render;
            HomeData.For(shell).Changed -= Render;
            NumberCardHub.Of(shell).NamesChanged -= Render;
            if (_window != null) { _window.Activated -= OnActivated; }
            // Releases the board hold and clears the live ids, so no board subscription outlives
            // the view.
            HoldLive(on: false);
        };
    }

    // --- Vain näytön omat painikkeet; yläpalkin vaihtuu näkyvän näytön mukaan. ---
    public PhoneScreen Screen => PhoneScreen.Calls;
    /// <summary>
    /// Maps a header action id to a handler and returns null for unknown ids. Refresh starts both
    /// loads without awaiting them; their Changed events drive the re-render.
    /// </summary>
    public Action? HeaderAction(PhoneScreenAction a) => a.Action switch
    {
        "add" => () => TaskForms.Open(_shell, new TaskPrefill()),
        "refresh" => () => { _shell.Data.RefreshLogAsync(); HomeData.For(_shell).RefreshAsync(); },
        "settings" => _shell.OpenSettings,
        _ => null,
    };
    /// <summary>
    /// Does nothing while the view is hidden, so activating the window while another screen is
    /// showing leaves the calls hub alone.
    /// </summary>
    void OnActivated(object sender, EventArgs e)
    {
        if (!IsVisible) { return; }
        _hub.OnCallsShown();
        _hub.RefreshIfStale();
    }

    /// <summary>
    /// Clears any number narrowing so callbacks are matched against the whole log. The refresh is
    /// not awaited: the list shows a loading box until HomeData raises Changed with callbacks.
    /// </summary>
    public void ShowCallbacks()
    {
        _number = null;
        _filter = LogFilter.CallBack;
        HomeData.For(_shell).RefreshAsync(); // Ladataan ilman odottelua.
        Render(force: true);
        _scroll.ScrollToTop();
    }
    /// <summary>
    /// Resets the filter to All, so a missed filter left over from before does not narrow the
    /// number view further.
    /// </summary>
    public void ShowNumber(string number)
    {
        _number = number;
        _filter = LogFilter.All;
        Render(force: true);
        _scroll.ScrollToTop();
    }
    public void OpenDetail(LogItem item, bool focusRecording = false, bool stacked = false)
        => CallsPages.Detail(_shell, item, focusRecording, stacked);
    public void OpenNumberCard(string number, string? name, string? line, bool stacked = false)
        => CallsPages.NumberCard(_shell, number, name, line, stacked);

    void Render() => Render(force: false);
    /// <summary>
    /// The key is a value tuple compared element by element. Collections that can change in place
    /// are flattened to strings, so a change in their contents still changes the key. For example,
    /// a local call whose duration goes from 12 to 13 turns "id:12" into "id:13" and triggers a
    /// rebuild.
    /// </summary>
    void Render(bool force)
    {
        var d = _shell.Data;

        var key = (
            d.Log, string.Join(",", _hub.Locals.Select(l => l.Id + ":" + l.DurationSec)),
            d.LastError, d.Offline, _filter, _number,
            string.Join(",", _openAttempts), _hub.TermsKey,
            ContactsHub.Of(_shell).Mine.Count,
            _shell.View, NumberCardHub.Of(_shell).Names, d.LogNote,
            string.Join(",", d.Pending.Select(p => $"{p.Id}{p.State}")),
            // --- Mikä historia on katsottavana — liian lyhyt lista
            //    aiemmalta: sivutila ei kerro siitä mitään. ---
            d.LogScope,
            (HomeData.For(_shell).Callbacks, string.Join(",", _liveIds.Order(StringComparer.Ordinal)))
            );
        // Runs before the early return, so the board hold starts or stops on every call, even when
        // nothing visible has changed.
        HoldLive(IsLoaded && LiveCandidates().Count > 0);
        // An equal key means nothing visible changed. Skipping the rebuild keeps the current
        // controls, and with them keyboard focus.
        if (!force && Equals(key, _rendered)) { return; }
        _rendered = key;
        RenderChips();

        FocusKeeper.Rebuild(_list, RenderList);
    }
    /// <summary>
    /// The scope chips reload the log for "mine" or "location", and their selected state follows
    /// LogScope. The filter chips set _filter, and the callback chip also starts a callback refresh
    /// before forcing a render.
    /// </summary>
    void RenderChips()
    {
        var scope = _shell.Data.LogScope;
        var mine = PhoneChips.Filter(PhoneStrings.ScopeMine, scope == "mine",
            "calllog_mine", "calls-scope", () => _shell.Data.RefreshLogAsync("mine"));
        var whole = PhoneChips.Filter(PhoneStrings.ScopeWholePlace, scope == "location",
            "calllog_location", "calls-scope", () => _shell.Data.RefreshLogAsync("location"));

        UIElement Chip(string label, LogFilter f, string id)
            => PhoneChips.Filter(label, _filter == f, id, "calls-filter", () =>
            {
                _filter = f;
                if (f == LogFilter.CallBack)
                {
                    HomeData.For(_shell).RefreshAsync();
                }
                Render(force: true);
            });
        _scope.Content = PhoneChips.Row([mine, whole], null);
        // Counts the open callbacks for the chip badge. For example, three open callbacks give the
        // label "FilterCallBack · 3"; with zero, the plain label is shown.
        var due = HomeRules.OpenCallbackList(HomeData.For(_shell).Callbacks).Count;
        _filters.Content = PhoneChips.Row([
            Chip(PhoneStrings.FilterAll,  LogFilter.All, "calllog_filter_all"),
            Chip(PhoneStrings.FilterMissed, LogFilter.Missed, "calllog_filter_missed"),
            Chip(due > 0 ? $"{PhoneStrings.FilterCallBack} · {due}" : PhoneStrings.FilterCallBack,
                LogFilter.CallBack, "calllog_filter_call_back"),
        ], "calllog_filters");
    }
    /// <summary>
    /// Content is added in a fixed order: pending-actions banner, log note, number heading, missed
    /// banner, no-extension caption, then rows or callbacks, with the older-calls button last.
    /// </summary>
    void RenderList()
    {
        _list.Children.Clear();
        var view = _shell.View;
        var page = _shell.Data.Log;
        var entries = page?.Items ?? [];
        // Local calls are merged with server entries. The flag is true whenever no older-page
        // cursor exists, including before any page has loaded. Group then folds repeated attempts
        // into one row each.
        var rows = CallAttempts.Group(LocalLogMerge.Merge(_hub.Locals, entries,
            page?.NextBefore == null));
        if (Freshness.PendingBanner(_shell) is { } draftBanner)
        {
            _list.Children.Add(((FrameworkElement)draftBanner).TestId("pending_actions"));
        }
        if (Freshness.Line(_shell.Data.LogNote, 2) is { } note)
        {
            _list.Children.Add(note);
        }
        if (_number is { } number)
        {
            var head = new DockPanel { Margin = new Thickness(0, 4, 0, 4) };
            var back = Kit.TextButton(PhoneStrings.ShowAllCalls, "calllog_show_all", () =>
            {
                _number = null;
                Render(force: true);
            });
            DockPanel.SetDock(back, Dock.Right);
            head.Children.Add(back);
            var headTitle = Kit.Text(PhoneStrings.CallsWithNumber(number), "Garvora.Text.Section", 0);
            headTitle.VerticalAlignment = VerticalAlignment.Center;
            head.Children.Add(headTitle);
            _list.Children.Add(head.TestId("calllog_by_number"));
            // Narrowing happens after the heading is added, so the heading stays visible even when
            // nothing matches.
            rows = LogFilters.ByNumber(rows, number);
        }
        // Computed after number narrowing. It counts only rows whose latest attempt is a missed
        // server entry, so rows whose latest attempt is local never count. It feeds both the
        // banner and the Missed filter.
        var anyMissed = rows.Where(r => r.Latest is LogItem.Server { Entry.IsMissed: true }).ToList();
        // Shown only in the unfiltered full log, because the Missed filter already lists exactly
        // these rows.
        if (anyMissed.Count > 0 && _filter == LogFilter.All && _number == null)
        {
            var banner = new StateBanner
            {
                Kind = StateBannerKind.Warning,
                Text = $"{PhoneStrings.FilterMissed}: {anyMissed.Count}",
            };
            _list.Children.Add(banner.TestId(PhoneUiElements.Id(PhoneUiElement.MissedBanner)));
        }

        if (page?.NoExtension == true)
        {
            _list.Children.Add(Kit.Caption(PhoneStrings.NoWorkNumber));
        }
        if (_filter == LogFilter.CallBack) { RenderCallbacks(rows, view); }
        else
        {
            var shown = _filter == LogFilter.Missed ? anyMissed : rows.ToList();
            foreach (var row in shown)
            {
                _list.Children.Add(Row(row, view));
            }
            // With no page loaded, an error or offline state shows a load-failure message and
            // otherwise a loading box. Merged local rows above still appear in either case.
            if (page == null)
            {
                _list.Children.Add(_shell.Data.LastError != null ||
                    _shell.Data.Offline
                    ? (UIElement)new EmptyState
                    {
                        Title = PhoneStrings.LoadFailed
                    }
                    : new LoadingBox());
            }
            else if (shown.Count == 0)
            {
                _list.Children.Add(new EmptyState
                {
                    Title = _filter == LogFilter.Missed
                        ? PhoneStrings.NoMissed
                        : PhoneStrings.NoCallsYet
                }.TestId("calllog_empty"));
            }
        }
        // Added under every filter, including callbacks, whenever the server page has a cursor for
        // older entries.
        if (page?.NextBefore != null) { _list.Children.Add(OlderButton()); }
    }
    void RenderCallbacks(IReadOnlyList<CallAttempts.Row> rows, PhoneUiPrefs view)
    {
        var home = HomeData.For(_shell);
        // Null means callbacks have not loaded yet. Offline shows a failure, because no load is
        // expected to finish.
        if (home.Callbacks == null)
        {
            // --- Tämä on vielä latauksessa. ---
            _list.Children.Add(_shell.Data.Offline
                ? (UIElement)new EmptyState { Title = PhoneStrings.LoadFailed }
                : new LoadingBox());
            return;
        }
        // Open callbacks are paired with log rows. A pair without a row is rendered as a
        // standalone callback card.
        var matched = LogFilters.Callbacks(HomeRules.OpenCallbackList(home.Callbacks), rows);
        if (matched.Count == 0)
        {
            _list.Children.Add(new EmptyState
            {
                Title = PhoneStrings.AllCallbacksDone,
            }.TestId("calllog_empty"));
            return;
        }

        foreach (var pair in matched)
        {
            _list.Children.Add(pair.Row is { } r ? Row(r, view, pair.Callback) : CallbackRow(pair.Callback));
        }
    }
    /// <summary>
    /// A card holding the latest attempt, then the earlier-attempts toggle, then the callback strip
    /// when a callback is passed. An unrecognised latest item renders as an empty text block.
    /// </summary>
    UIElement Row(CallAttempts.Row row, PhoneUiPrefs view, PhoneCallback? callback = null)
    {
        var box = new StackPanel
        {
            Children =
            {
                row.Latest switch
                {
                    LogItem.Server s => ServerRow(s.Entry, view),
                    LogItem.Local l => LocalRow(l.Call, view),
                    _ => new TextBlock(),
                },
            },
        };
        if (row.Earlier.Count > 0) { AttemptsBlock(box, row); }
        if (callback != null) { CallbackStrip(box, callback); }
        return Card(box);
    }
    static Border Card(UIElement content)
    {
        var card = new Border
        {
            Margin = new Thickness(0, 4, 0, 4),
            Padding = new Thickness(6, 2, 6, 2),
            Child = content,
        };
        card.SetResourceReference(Border.CornerRadiusProperty, "Garvora.Radius.Small");
        card.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.SurfaceAlt.Brush");
        return card;
    }
    UIElement CallbackRow(PhoneCallback cb)
    {
        // Falls back to the first missed time when there is no later one. A value of zero or less
        // shows no time at all.
        var lastMs = cb.LastMissedAtMs ?? cb.MissedAtMs;
        var bits = new List<string>();
        if (lastMs > 0) { bits.Add(When(lastMs)); }
        if (cb.LineLabel is { } lineLabel)
        {
            bits.Add(lineLabel);
        }

        // Shows "name · phone" when a name exists and the phone alone otherwise, coloured red like
        // a missed call.
        var title = Kit.Text($"{PhoneTexts.DirectionArrow("inbound")} " +
            (!string.IsNullOrEmpty(cb.Name) ? $"{cb.Name} · {cb.Phone}" : cb.Phone),
            "Garvora.Text.Title", 0);
        title.TextTrimming = TextTrimming.CharacterEllipsis;
        title.TextWrapping = TextWrapping.NoWrap;
        title.Foreground = Kit.Red;
        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Children =
            {
                title,
                Kit.Caption(string.Join(" · ", bits)),
            },
        };
        var call = PhoneChips.RoundCall(PhoneStrings.FilterCallBack,
            $"callback_call_{cb.Id}", () => CallBack(cb));
        var box = new StackPanel { Children = { Line(texts, call) } };
        CallbackStrip(box, cb);
        return Card(box)
            .TestId($"callback_item_{cb.Id}");
    }
    /// <summary>
    /// Adds the attempts caption, then task details for tasks or assigned callbacks, otherwise the
    /// comment if there is one, and finally the action buttons. Edit and cancel depend on the
    /// current user's rights; reached and not-reached are always offered.
    /// </summary>
    void CallbackStrip(StackPanel box, PhoneCallback cb)
    {
        box.Children.Add(Kit.Caption(PhoneStrings.WorkCallbackOpen(cb.Attempts), 2));
        var hub = TaskHub.Of(_shell);
        if (CallbackTaskRules.IsTask(cb) || cb.Assignee != null)
        {
            var texts = hub.Texts;
            // The badge is evaluated against the current time in Unix milliseconds.
            var taskBadge = CallbackTaskRules.Badge(cb, hub.Me, System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
            // Null and empty pieces are dropped so the joined caption never shows doubled
            // separators.
            var taskBits = new[]
            {
                CallbackTaskRules.IsTask(cb) ? PhoneStrings.TaskSourceTask : null,
                taskBadge != null ? texts.Badge(taskBadge) : null,
                CallbackTaskRules.IsTask(cb) ? texts.Details(cb) : null,
            }.Where(s => !string.IsNullOrEmpty(s));
            box.Children.Add(Kit.Caption(string.Join(" · ", taskBits)).TestId($"task_badge_{cb.Id}"));
        }
        else if (!string.IsNullOrEmpty(cb.Comment))
        {
            box.Children.Add(Kit.Caption(cb.Comment));
        }
        var actions = new WrapPanel { HorizontalAlignment = HorizontalAlignment.Right };
        if (CallbackTaskRules.CanEdit(cb, hub.Me))
        {
            actions.Children.Add(Kit.TextButton(PhoneStrings.TaskAiFix,
                $"task_edit_{cb.Id}", () => TaskEditDialog.Open(hub, cb.Id)));
        }
        if (CallbackTaskRules.CanCancel(cb, hub.Me))
        {
            actions.Children.Add(Kit.TextButton(PhoneStrings.TaskCancelTask,
                $"task_cancel_{cb.Id}", () => hub.CancelAsync(cb)));
        }
        actions.Children.Add(Kit.TextButton(PhoneStrings.Reached,
            "mark_reached", () => Mark(cb, "done")));
        actions.Children.Add(Kit.TextButton(PhoneStrings.NotReached,
            "mark_not_reached", () => Mark(cb, "gaveup")));
        box.Children.Add(actions);
    }

    /// <summary>
    /// Task callbacks dial through the task hub; others dial directly with the "missed" reason.
    /// </summary>
    void CallBack(PhoneCallback cb)
    {
        if (CallbackTaskRules.IsTask(cb)) { TaskHub.Of(_shell).DialAsync(cb); return; }
        _shell.Dial(cb.Phone, cb.Name, "missed");
    }
    /// <summary>
    /// A rejected send shows an error toast with its code. Any other outcome shows the marked-as
    /// toast, with a waiting-for-network note on RetryLater, and its Undo sends status "new"
    /// without awaiting.
    /// </summary>
    async Task Mark(PhoneCallback cb, string status)
    {
        var data = HomeData.For(_shell);
        var result = await data.MarkCallbackAsync(cb, status);
        var label = status == "done" ? PhoneStrings.Reached : PhoneStrings.NotReached;
        if (result is SendOutcome.Rejected bad)
        {
            GarvoraToasts.Show(_shell, PhoneStrings.AppErrGeneric(bad.Code));
        }
        else
        {
            var note = result is SendOutcome.RetryLater ? PhoneStrings.WorkWaitingForNetwork(1) : null;
            GarvoraToasts.Show(_shell,
                $"{PhoneStrings.MarkedAs(label)}{(note != null ? " · " + note : "")}",
                PhoneStrings.Undo,
                () => { data.MarkCallbackAsync(cb, "new"); });
        }
    }
    /// <summary>
    /// Open state is kept per row key in _openAttempts, which is part of the render key, so it
    /// survives rebuilds. In the toggle, a failed Remove means the key was absent, so it is added.
    /// </summary>
    void AttemptsBlock(StackPanel box, CallAttempts.Row row)
    {
        var open = _openAttempts.Contains(row.Key);
        var toggle = Kit.TextButton(
            PhoneStrings.LogAttempts(row.Attempts) + " · " + (open ? PhoneStrings.LogAttemptsHide : PhoneStrings.LogAttemptsShow),
            $"calllog_attempts_{row.Key}", () =>
            {
                if (!_openAttempts.Remove(row.Key)) { _openAttempts.Add(row.Key); }
                Render(force: true);
            });
        toggle.Margin = new Thickness(8, 0, 0, 0);
        box.Children.Add(toggle);
        if (!open) { return; }

        foreach (var earlier in row.Earlier)
        {
            // Each earlier attempt shows its time plus an outcome. Empty outcomes are filtered out
            // so no dangling separator remains.
            var line = Kit.Caption(string.Join(" · ",
                new[]
                {
                    When(earlier.AtMs),
                    earlier switch
                    {
                        LogItem.Server s => Outcome(s.Entry),
                        LogItem.Local l when IsLive(l.Call) => PhoneStrings.LogCallLive,
                        LogItem.Local { Call.NotAnsweredHere: true } => PhoneStrings.LogNotAnsweredHere,
                        _ => "",
                    },
                }.Where(t => t.Length > 0)));
            line.Margin = new Thickness(36, 6, 0, 6);
            box.Children.Add(Clickable(line, $"calllog_attempt_{earlier.Key}", line.Text,
                () => OpenDetail(earlier)));
        }
    }
    /// <summary>
    /// The party is the recipient for outbound calls and the caller otherwise. The number falls
    /// back from peer number to party number to extension, then to an empty string.
    /// </summary>
    UIElement ServerRow(PhonePbxLogEntry e, PhoneUiPrefs view)
    {
        var texts = _hub.Words;
        var conference = LogPeer.IsConference(e);
        var party = CallAttempts.Outbound(e) ? e.To : e.From;
        var number = e.PeerNumber ?? party.Number ?? party.Extension ?? "";
        var contact = Contacts.MyContacts.FindByNumber(ContactsHub.Of(_shell).Mine, e.PeerNumber);
        var memo = NumberCardHub.Of(_shell).Names;
        var (numberName, presented) = NumberTitle.Names(e, memo);
        var title = LogPeer.Title(presented, contact?.Name, numberName, PhoneStrings.Conference)
                    ?? PbxTraceText.Party(party, texts);
        // The clock prefix marks a title taken from a number-card name that is still pending, and
        // only when no contact name exists.
        if (contact?.Name == null && numberName != null && memo.IsPending(e.PeerNumber))
        {
            title = "🕓 " + title;
        }
        var name = contact?.Name ?? numberName
                   ?? presented.PeerName ?? party.Name
                   ?? _shell.Data.NameOf(number);
        var outcome = Outcome(e);
        // --- Tuttu: "Kukaan ei vastannut · Kukaan ei vastannut". ---
        if (string.Equals(outcome, title, StringComparison.CurrentCultureIgnoreCase))
        {
            outcome = "";
        }

        var heading = Kit.Text($"{PhoneTexts.DirectionArrow(e.Direction)} {title}",
            "Garvora.Text.Title", 0);
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        heading.TextWrapping = TextWrapping.NoWrap;
        if (e.IsMissed) { heading.Foreground = Kit.Red; }

        var meta = new WrapPanel();
        var when = string.Join(" · ",
            new[] { e.StartedAtMs is long t ? When(t) : "", outcome }.Where(p => p.Length > 0));
        // Duration appears only when the preference shows it and the call lasted more than zero
        // seconds.
        var duration = view.Visible(PhoneUiElement.CallsListDuration, true, true) && e.DurationSec > 0
            ? CallsHub.Texts.Duration(e.DurationSec) : null;
        var caption = Kit.Caption(CallsRowMeta.Join(when, duration));
        if (duration != null)
        {
            caption.TestId(PhoneUiElements.Id(PhoneUiElement.CallsListDuration));
        }
        meta.Children.Add(caption);
        // The recording button opens the detail page with the recording focused. Being icon-only,
        // it gets an automation name and a tooltip.
        if (view.Visible(PhoneUiElement.CallsListRecording, true, true) && e.Recorded)
        {
            var icon = new GarvoraIcon
            {
                Glyph = "\uE720",
                FontSize = 14,
            };
            icon.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Brand.Brush");
            var recording = Kit.TextButton("", PhoneUiElements.Id(PhoneUiElement.CallsListRecording),
                () => OpenDetail(new LogItem.Server(e), focusRecording: true));
            recording.Content = icon;
            recording.Padding = new Thickness(6, 0, 6, 0);
            recording.MinHeight = 24;
            AutomationProperties.SetName(recording, PhoneStrings.WorkRecording);
            recording.ToolTip = PhoneStrings.WorkRecording;
            meta.Children.Add(recording);
        }

        var texts2 = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 8, 0, 8),
            Children = { heading, meta },
        };
        // The line a call came in on is shown only for non-outbound, non-conference calls where a
        // full line text exists.
        if (e.Direction != "outbound" && !conference
            && VelreVan.Calls.CallLine.Full(e.LineLabel, e.LineNumber) is { } placedOn)
        {
            var lineCaption = Kit.Caption(PhoneStrings.CallLine(placedOn)).TestId("calls_row_line");
            lineCaption.TextTrimming = TextTrimming.CharacterEllipsis;
            lineCaption.TextWrapping = TextWrapping.NoWrap;
            texts2.Children.Add(lineCaption);
        }
        // Answered-by is shown only when no colleague answer is recorded.
        if (view.Visible(PhoneUiElement.CallsListAnsweredBy, true, true)
            && e.AnsweredByColleague is null && e.AnsweredBy is { } a)
        {
            texts2.Children.Add(Kit.Caption(
                    $"{PhoneStrings.WorkAnsweredByLabel}: {PbxTraceText.Party(a, texts)}")
                .TestId(PhoneUiElements.Id(PhoneUiElement.CallsListAnsweredBy)));
        }

        var menu = RowMenu(number, name, e);
        var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        // The call chip needs a peer number and is omitted for conferences. Missed calls get the
        // callback label.
        if (e.PeerNumber is { } callbackNumber && !conference)
        {
            actions.Children.Add(PhoneChips.RoundCall(
                e.IsMissed ? PhoneStrings.FilterCallBack : PhoneStrings.Call,
                $"callback_{e.CallId}", () => _shell.Dial(callbackNumber, name, null)));
        }
        actions.Children.Add(ColleagueRow.MoreButton(menu).TestId(PhoneUiElements.Id(PhoneUiElement.CallsListMenu)));
        var line = Line(texts2, actions);
        line.TestId(PhoneUiElements.Id(PhoneUiElement.CallsListRow));
        // The whole row opens the detail page; right-clicking gives the same menu as the more
        // button.
        var body = Clickable(line, $"pbx_{e.CallId}", heading.Text, () => OpenDetail(new LogItem.Server(e)));
        body.ContextMenu = menu;
        return body;
    }

    /// <summary>
    /// Local calls with a PBX id that started within the last three hours: 3 × 60 × 60 × 1000 =
    /// 10,800,000 ms.
    /// </summary>
    HashSet<string> LiveCandidates()
    {
        var now = System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        return _hub.Locals
            .Where(l => !string.IsNullOrWhiteSpace(l.PbxCallId) && now - l.StartedAtMs <= 3 * 60 * 60 * 1000L)
            .Select(l => l.PbxCallId!)
            .ToHashSet(StringComparer.Ordinal);
    }
    /// <summary>
    /// Idempotent: it only subscribes when no hold exists and only releases when one does. Live ids
    /// are replaced only if non-empty, so an unchanged empty set keeps the same render key.
    /// </summary>
    void HoldLive(bool on)
    {
        var board = PbxHub.For(_shell).Board;
        if (on && _liveHold == null)
        {
            board.Changed += OnBoardChanged;
            _liveHold = board.Hold();
            return;
        }
        if (!on && _liveHold != null)
        {
            board.Changed -= OnBoardChanged;
            _liveHold.Dispose();
            _liveHold = null;
            if (_liveIds.Count > 0)
            {
                _liveIds = new(StringComparer.Ordinal);
            }
        }
    }
    /// <summary>
    /// Work is queued on the view's dispatcher. The hold is re-checked because it may have been
    /// released before the queued work runs. A render happens only when the live set actually
    /// differs.
    /// </summary>
    void OnBoardChanged()
    {
        Dispatcher.BeginInvoke(new Action(() =>
        {
            if (_liveHold == null) { return; }
            var ids = LiveCallPanel.LiveIds(PbxHub.For(_shell), LiveCandidates());
            if (ids.SetEquals(_liveIds)) { return; }
            _liveIds = ids;
            Render(force: true);
        }));
    }
    bool IsLive(LocalCall c) => c.PbxCallId is { Length: > 0 } id && _liveIds.Contains(id);

    UIElement LocalRow(LocalCall c, PhoneUiPrefs view)
    {
        var title = string.IsNullOrWhiteSpace(c.Name) ? c.Number : c.Name;
        var conference = IsLive(c);
        // Priority order: live call, then not-answered-here, then duration for a connected call
        // when the preference shows it and the duration is positive; otherwise empty.
        var outcome = conference ? PhoneStrings.LogCallLive
            : c.NotAnsweredHere ? PhoneStrings.LogNotAnsweredHere
            : c.Connected && view.Visible(PhoneUiElement.CallsListDuration, true, true)
              && c.DurationSec > 0 ? CallsHub.Texts.Duration(c.DurationSec) : "";

        var heading = Kit.Text($"{PhoneTexts.DirectionArrow(c.Outgoing ? "outbound" : "inbound")} {title}",
            "Garvora.Text.Title", 0);
        heading.TextTrimming = TextTrimming.CharacterEllipsis;
        heading.TextWrapping = TextWrapping.NoWrap;
        var texts = new StackPanel
        {
            VerticalAlignment = VerticalAlignment.Center,
            Margin = new Thickness(8, 8, 0, 8),
            Children =
            {
                heading,
                Kit.Caption(string.Join(" · ", new[]
                {
                    When(c.StartedAtMs),
                    outcome,
                }.Where(p => p.Length > 0))),
                Kit.Caption(PhoneStrings.LogFromThisPhone)
                    .TestId("calllog_from_this_phone"),
            },
        };
        var actions = new StackPanel
        {
            Orientation = Orientation.Horizontal,
            VerticalAlignment = VerticalAlignment.Center,
        };
        ContextMenu? localMenu = null;
        // The menu and call chip exist only for phone-like numbers. Other local rows have no
        // context menu.
        if (LogPeer.IsPhoneLike(c.Number))
        {
            localMenu = RowMenu(c.Number, c.Name);
            actions.Children.Add(PhoneChips.RoundCall(PhoneStrings.Call,
                $"callback_local_{c.Id}", () => _shell.Dial(c.Number, c.Name, null)));
            actions.Children.Add(ColleagueRow.MoreButton(localMenu).TestId(PhoneUiElements.Id(PhoneUiElement.CallsListMenu)));
        }
        var line = Line(texts, actions);
        line.TestId(PhoneUiElements.Id(PhoneUiElement.CallsListRow));
        var body = Clickable(line, $"local_{c.Id}", heading.Text, () => OpenDetail(new LogItem.Local(c)));
        body.ContextMenu = localMenu;
        return body;
    }
    string Outcome(PhonePbxLogEntry? e)
        => CallOutcomeText.Of(e, _hub.MyExtensions, _hub.Guest, _hub.Words,
            RingHub.Of(_shell).Board.AnsweredByDisplay);
    /// <summary>
    /// Formats the time in local time using the current culture's short date and time pattern "g".
    /// </summary>
    static string When(long ms)
    {
        var local = System.DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime();
        return local.ToString("g", System.Globalization.CultureInfo.CurrentCulture);
    }
    /// <summary>
    /// Texts take the star column and the actions take only their own width, with a 56-unit minimum
    /// row height.
    /// </summary>
    static Grid Line(UIElement texts, UIElement actions)
    {
        var line = new Grid { MinHeight = 56 };
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        line.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        line.Children.Add(texts);
        Grid.SetColumn(actions, 1);
        line.Children.Add(actions);
        return line;
    }

    /// <summary>
    /// Click bubbles up from nested buttons such as the call chip or more button. The
    /// OriginalSource check ignores those, so pressing them does not also open the detail page.
    /// </summary>
    internal static Button Clickable(FrameworkElement content, string testId, string name, Action open)
    {
        var button = new Button
        {
            Content = content,
            Template = RowTemplate,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Stretch,
            Background = Brushes.Transparent,
            Padding = new Thickness(0),
            Cursor = Cursors.Hand,
        };
        button.TestId(testId);
        AutomationProperties.SetName(button, name);
        button.Click += (_, e) =>
        {
            if (!ReferenceEquals(e.OriginalSource, button))
            {
                return;
            }
            open();
        };
        return button;
    }
    /// <summary>
    /// Built once and shared by every row button.
    /// </summary>
    static readonly ControlTemplate RowTemplate = BuildRowTemplate();

    /// <summary>
    /// The template's border, named bd, binds the button's background and padding. Mouse-over or
    /// keyboard focus swaps its background to the surface brush resource, giving hover and focus
    /// feedback.
    /// </summary>
    static ControlTemplate BuildRowTemplate()
    {
        var template = new ControlTemplate(typeof(Button));
        var border = new FrameworkElementFactory(typeof(Border)) { Name = "bd" };
        border.SetValue(Border.BackgroundProperty, new TemplateBindingExtension(Control.BackgroundProperty));
        border.SetValue(Border.PaddingProperty, new TemplateBindingExtension(Control.PaddingProperty));
        border.SetValue(Border.CornerRadiusProperty, new CornerRadius(6));
        var presenter = new FrameworkElementFactory(typeof(ContentPresenter));
        presenter.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Stretch);
        border.AppendChild(presenter);
        template.VisualTree = border;
        foreach (var flag in new[] { UIElement.IsMouseOverProperty, UIElement.IsKeyboardFocusedProperty })
        {
            var trigger = new Trigger { Property = flag, Value = true };
            trigger.Setters.Add(new Setter(Border.BackgroundProperty,
                new DynamicResourceExtension("Garvora.Brand.Surface.Brush"), "bd"));
            template.Triggers.Add(trigger);
        }
        return template;
    }
    Button OlderButton()
    {
        // Loads the next older page. The new rows arrive through Data.Changed, not through this
        // button.
        var button = Kit.TextButton(PhoneStrings.LogSearchOlder, "calllog_older", () => _shell.Data.MoreLogAsync());
        button.HorizontalAlignment = HorizontalAlignment.Left;
        button.MinHeight = 44;
        return button;
    }

    /// <summary>
    /// The menu offers save, call again, copy, an optional all-calls-with-number item, extra ways
    /// to reach the number, save contact and create task. The all-calls item appears only when the
    /// view is not already narrowed and the number counts as external.
    /// </summary>
    ContextMenu RowMenu(string number, string? name, PhonePbxLogEntry? entry = null)
    {
        var menu = new ContextMenu();

        var save = NumberCardHub.MenuItem(_shell, number, name, entry?.LineLabel);
        if (save != null)
        {
            menu.Items.Add(save);
        }

        var again = new MenuItem { Header = PhoneStrings.CallAgain };
        again.Click += (_, _) => _shell.Dial(number, name, null);
        menu.Items.Add(again);

        var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
        copy.Click += (_, _) => ContactsView.Copy(_shell, number);
        menu.Items.Add(copy);

        if (_number == null && SaveContactLogic.ExternalNumber(number) != null)
        {
            var all = new MenuItem { Header = PhoneStrings.CallsWithNumber(number) }
                .TestId("row_all_calls");
            all.Click += (_, _) => ShowNumber(number);
            menu.Items.Add(all);
        }

        _shell.Features().AddWaysMenuItem(menu, number, name);

        if (SaveContactFlow.MenuItem(_shell, number, name) is { } save2)
        {
            menu.Items.Add(save2);
        }
        if (TaskForms.MenuItem(_shell, number, name, entry) is { } task)
        {
            menu.Items.Add(task);
        }
        return menu;
    }
}
