/*
 * Builds a WPF sheet for choosing where a call goes: a searchable directory list with a
 * transfer-favorites group, a manual number screen, a confirmation screen, and a pending screen
 * with a cancellable 3-second countdown. Each Show method stops any running countdown and calls
 * Head to clear and retitle the single _body panel, then adds its own controls. While the control
 * is loaded, the list view re-renders on each search keystroke and on the shell data and hub
 * Changed events. Results leave only through the constructor callbacks: talk first, transfer now,
 * or close. In add mode a pick goes straight to the talk-first callback.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelreVan.Api;
using System.Linq;
using VelreVan.Contacts;
using VelreVan.Strings;
using VelreVan.Transfer;
using VelreVan.Ui.Settings;
using VelreVan.Ui.Tasks;
using Garvora.UI.Controls;
using static VelreVan.Ui.Kit;

namespace VelreVan.Ui;

/// <summary>
/// Transfer target picker: filter the directory and the transfer favorites, pick a target, then transfer
/// right away (after a 3 s undo countdown) or talk first. With an add title the same sheet picks a person
/// to add to the call instead.
/// </summary>
internal sealed class CallTransferSheet : UserControl
{
    /// <summary>
    /// Countdown length in milliseconds. It is also the progress bar maximum, and dividing it by
    /// 1000 gives the starting hint of 3 seconds.
    /// </summary>
    public const int UndoMs = 3000;
    /// <summary>
    /// Identifier passed to TaskGroup.Of together with the favorites group.
    /// </summary>
    private const string FavoritesId = "call.transferFavorites";

    /// <summary>
    /// The chosen target carried between views. Typed marks a manually entered number and External
    /// a favorite outside the directory. Entry is the directory row used for presence and the
    /// remind button; it is null for typed and external picks.
    /// </summary>
    private sealed record Pick(string Number, string? Name, bool Busy, bool Typed = false,
        PhoneDirectoryEntry? Entry = null, bool External = false);

    private readonly PhoneShell _shell;
    private readonly XferHub _hub;
    private readonly string _caller;
    private readonly string? _addTitle;
    /// <summary>
    /// Both transfer callbacks receive the number and the optional display name. In add mode only
    /// _talkFirst is ever called for a pick.
    /// </summary>
    private readonly Action<string, string?> _talkFirst;
    private readonly Action<string, string?> _transferNow;
    private readonly Action _close;
    /// <summary>
    /// _deflect removes talk-first and limits targets to persons. _deflectAny, which can only be
    /// true together with _deflect, widens this to groups, typed numbers and every favorite kind.
    /// </summary>
    private readonly bool _deflect;
    private readonly bool _deflectAny;
    /// <summary>
    /// The one container that every view rebuilds. _favorites and _list are long-lived panels that
    /// are re-added to it whenever the list view is shown.
    /// </summary>
    private readonly StackPanel _body = new();
    private readonly TextBox _search = new() { FontSize = 16, MinHeight = 36 };
    private readonly StackPanel _favorites = new();
    private readonly StackPanel _list = new();
    /// <summary>
    /// Non-null only while the pending countdown runs.
    /// </summary>
    private DispatcherTimer? _undo;

    /// <summary>Whether this sheet was opened to add a third person (no transfer mode).</summary>
    public bool IsAdd => _addTitle != null;

    public CallTransferSheet(PhoneShell shell, string caller,
        Action<string, string?> talkFirst, Action<string, string?> transferNow, Action close,
        string? addTitle = null, bool deflect = false, bool deflectAny = false)
    {
        _deflect = deflect;
        // deflectAny has no effect unless deflect is also set.
        _deflectAny = deflect && deflectAny;
        _shell = shell;
        _hub = XferHub.Of(shell);
        _caller = caller;
        _addTitle = addTitle;
        _talkFirst = talkFirst;
        _transferNow = transferNow;
        _close = close;
        this.TestId("transfer_sheet");
        _search.TestId("transfer_search").A11yName(PhoneStrings.NameOrExtension);
        _search.TextChanged += (_, _) => RenderList();
        var scroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = new Border { Padding = new Thickness(16, 12, 20, 16), Child = _body };
        Content = scroll;
        Loaded += (_, _) =>
        {
            // These subscriptions are removed again on Unloaded, so loading the control again does
            // not stack handlers and a detached sheet stops re-rendering.
            _shell.Data.Changed += RenderList;
            _hub.Changed += RenderList;
            // The favorites refresh is not awaited. RenderList was hooked to _hub.Changed on the
            // line above.
            _ = _hub.RefreshFavoritesAsync();
        };
        Unloaded += (_, _) =>
        {
            _shell.Data.Changed -= RenderList;
            _hub.Changed -= RenderList;
            // Stopping here means that removing the sheet during a countdown cancels the pending
            // transfer instead of letting it fire later.
            StopUndo();
        };
        // The sheet opens on the list view.
        ShowList();
    }

    // ---- State views (A=list · B=manual · C=picked (+busy) · D=pending + countdown) ------------------------

    private void Head()
    {
        // Clearing also detaches _favorites and _list, which is what RenderList's Parent check
        // relies on in the other views.
        _body.Children.Clear();
        _body.Children.Add(Text(_addTitle ?? PhoneStrings.TransferWho, "Garvora.Text.Title", 0));
        // The caller caption appears only for a non-empty caller string.
        if (_caller.Length > 0) _body.Children.Add(Caption(PhoneStrings.TransferCaller(_caller)));
    }

    /// <summary>A: directory items (bots and self hidden) + search; each person row has transfer-now / talk-first.</summary>
    private void ShowList()
    {
        // Pending's Cancel button lands here, and this StopUndo is what actually cancels the
        // countdown.
        StopUndo();
        Head();
        _body.Children.Add(_favorites);
        var nameHeader = Caption(PhoneStrings.NameOrExtension, 8);
        _body.Children.Add(nameHeader);
        _body.Children.Add(_search);
        // The dial-a-number row is hidden only for a deflection that is restricted to persons.
        if (!_deflect || _deflectAny)
        {
            var manual = NavRow(PhoneStrings.TransferDialNumber, onClick: ShowManual, testId: "transfer_dial_number");
            manual.Margin = new Thickness(0, 6, 0, 6);
            _body.Children.Add(manual);
        }
        _body.Children.Add(_list);
        _body.Children.Add(CancelButton());
        // This runs after _list has been added to _body, so RenderList's Parent check passes.
        RenderList();
        // Focus is queued at Input priority so that it runs after the higher-priority layout and
        // loaded work from the rebuild.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => _search.Focus());
    }

    private void RenderList()
    {
        // While another view is shown, _list has no parent, yet data, hub and search events still
        // arrive. The method leaves the detached panel untouched.
        if (_list.Parent == null) return;
        RenderFavorites();
        _list.Children.Clear();
        var directory = _shell.Data.Directory;
        // The caption shows only when a directory exists and is not live; a null directory shows
        // nothing.
        if (directory is { Live: false })
            _list.Children.Add(Caption(PhoneStrings.UpdatingStatuses, 4));
        var q = _search.Text.Trim();
        // Filtering example: without deflect, everything except self and bots is kept. With plain
        // deflect only "person" entries remain, and with _deflectAny "group" entries are kept as
        // well.
        var items = (directory?.Items ?? [])
            .Where(d => !d.Me && d.Kind != "bot")
            .Where(d => !_deflect || d.Kind == "person" || _deflectAny && d.Kind == "group")
            .Where(d => q.Length == 0 || d.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || d.Extension.Contains(q, StringComparison.Ordinal))
            .OrderBy(d => d.Kind == "person" ? 0 : 1).ToList();
        foreach (var d in items) _list.Children.Add(Row(d));
        // The empty message needs a loaded directory; while Directory is null the list simply
        // stays blank.
        if (items.Count == 0 && directory != null)
            _list.Children.Add(Caption(q.Length == 0 ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound, 12));
    }

    /// <summary>Transfer favorites matching the search, with a Configure action. Nothing is shown while the
    /// favorites are hidden or not loaded, or when a search matches none of them.</summary>
    private void RenderFavorites()
    {
        _favorites.Children.Clear();
        // Nothing is drawn when favorites are unloaded, hidden, or their list is null.
        if (_hub.Favorites is not { Hidden: false, List: { } hubList }) return;
        var shownRaw = TransferFavoritesLogic.Shown(hubList.Items, _search.Text);
        // A deflection restricted to persons keeps only "ext" favorites.
        var shown = shownRaw.Where(f => !_deflect || _deflectAny || f.Kind == "ext").ToList();
        // A search with no matching favorites hides the whole group. An empty search with no
        // favorites still shows the header and a row that opens the editor.
        if (shown.Count == 0 && _search.Text.Trim().Length > 0) return;
        var header = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
        var configure = TextButton(PhoneStrings.XfConfigure, "xfav-configure", ShowEditor);
        configure.MinHeight = 0;
        DockPanel.SetDock(configure, Dock.Right);
        header.Children.Add(configure);
        var hint = Label(PhoneStrings.XfTitle, 0);
        hint.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(hint);
        var group = new StackPanel();
        group.Children.Add(header);
        if (shown.Count == 0) group.Children.Add(NavRow(PhoneStrings.XfEmpty, onClick: ShowEditor, testId: "xfav-empty"));
        foreach (var f in shown) group.Children.Add(FavoriteRow(f));
        _favorites.Children.Add(TaskGroup.Of(group, FavoritesId, PhoneStrings.XfTitle));
    }

    /// <summary>
    /// The editor replaces the whole body. Back returns through ShowList, which renders the
    /// favorites again.
    /// </summary>
    private void ShowEditor()
    {
        StopUndo();
        Head();
        _body.Children.Add(new TransferFavoritesEditor(_shell));
        _body.Children.Add(BackButton());
    }

    private UIElement FavoriteRow(TransferFavorite f)
    {
        // An internal favorite borrows the first directory entry with the same extension for
        // presence and busy state; an external one gets no entry.
        var extEntry = f.External ? null : _shell.Data.Directory?.Items.FirstOrDefault(x => x.Extension == f.Target);
        var met = new Pick(f.Target, f.Title, IsBusy(extEntry), Entry: extEntry, External: f.External);
        var detail = f.External
            ? $"{f.Target} · {PhoneStrings.XfExternalBadge}"
            : PhoneStrings.InternalNumber(f.Target);
        return TargetRow(met, f.Title, detail, extEntry,
            "xfav-target-" + f.Key, "xfav-now-" + f.Key, "xfav-ask-" + f.Key, hasActions: !f.External && !_deflect);
    }

    /// <summary>Busy = presence says talking or the entry is in a call.</summary>
    private static bool IsBusy(PhoneDirectoryEntry? d) => d?.Presence == "talking" || d?.InCall == true;

    private UIElement Row(PhoneDirectoryEntry d)
    {
        var pick = new Pick(d.Extension, d.Name, IsBusy(d), Entry: d);
        // An entry with an empty name is shown by its extension.
        var who = d.Name.Length > 0 ? d.Name : d.Extension;
        return TargetRow(pick, who, PhoneStrings.InternalNumber(d.Extension), d,
            "transfer_target_" + d.Extension, "transfer_now_" + d.Extension, "transfer_ask_" + d.Extension, hasActions: true);
    }

    /// <summary>One target row with a red left stripe when busy; name + number (+ presence when known) = pick → C.</summary>
    private UIElement TargetRow(Pick pick, string who, string number, PhoneDirectoryEntry? d,
        string targetId, string nowId, string askId, bool hasActions)
    {
        var busy = pick.Busy;
        var row = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 56 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var stack = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var line = Text(who, "Garvora.Text.Body", 0);
        // Busy rows get a semi-bold name here and a 4 px red left border on the button below.
        if (busy) line.FontWeight = FontWeights.SemiBold;
        stack.Children.Add(line);
        stack.Children.Add(Caption(number));
        // The presence line appears only when a directory entry is known.
        if (d != null)
        {
            var status = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            status.Children.Add(PresenceDot(d.Presence, 8));
            status.Children.Add(Caption(ColleagueRow.PresenceText(d)));
            stack.Children.Add(status);
        }
        var pickButton = new Button
        {
            Content = stack,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(busy ? 4 : 0, 0, 0, 0),
            BorderBrush = Red,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4),
        };
        pickButton.TestId(targetId).A11yName(d == null ? who : $"{who}, {ColleagueRow.PresenceText(d)}");
        pickButton.Click += (_, _) => Choose(pick);
        row.Children.Add(pickButton);
        // Inline Now/Ask buttons appear only in transfer mode, outside deflection, and when the
        // caller allows actions.
        if (_addTitle == null && hasActions && !_deflect)
        {
            var actions = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Now goes through the pending countdown, unlike the Transfer now button on the
            // confirmation screen.
            var now = Button(PhoneStrings.TrNow, onClick: () => ShowPending(pick), testId: nowId);
            now.A11yName($"{PhoneStrings.TransferNow}: {who}");
            // Ask calls talk-first immediately, with no confirmation step.
            var ask = Button(PhoneStrings.TrAsk, primary: true, onClick: () => _talkFirst(pick.Number, pick.Name), testId: askId);
            ask.A11yName($"{PhoneStrings.TalkFirst}: {who}");
            ask.Margin = new Thickness(6, 0, 0, 0);
            actions.Children.Add(now);
            actions.Children.Add(ask);
            Grid.SetColumn(actions, 1);
            row.Children.Add(actions);
        }
        return row;
    }

    /// <summary>In add mode a pick goes straight to the parent; otherwise the picked state is shown for confirmation.</summary>
    private void Choose(Pick p)
    {
        // In add mode the pick is the result: the talk-first callback receives it and no
        // confirmation is shown.
        if (_addTitle != null) { _talkFirst(p.Number, p.Name); return; }
        ShowPicked(p);
    }

    /// <summary>B: manual number entry.</summary>
    private void ShowManual()
    {
        StopUndo();
        Head();
        var number = new TextBox { FontSize = 20, MinHeight = 40, Margin = new Thickness(0, 8, 0, 0) };
        number.TestId("transfer_number").A11yName(PhoneStrings.Number);
        // The IME is switched off for this field so that typed digits go straight into the box.
        InputMethod.SetPreferredImeState(number, InputMethodState.Off);
        _body.Children.Add(Caption(PhoneStrings.Number, 8));
        _body.Children.Add(number);
        var go = Button(PhoneStrings.Transfer, true, "transfer_number_pick", () =>
        {
            // Only ASCII digits and + * # are kept. For example, "+49 (30) 123-4" becomes
            // "+49301234".
            var digits = new string(number.Text.Where(c => char.IsAsciiDigit(c) || "+*#".Contains(c)).ToArray());
            // Text such as "abc" enables the button but filters to nothing, so the click does
            // nothing.
            if (digits.Length > 0) Choose(new Pick(digits, null, false, Typed: true));
        });
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        go.MinHeight = 44;
        go.Margin = new Thickness(0, 8, 0, 0);
        go.IsEnabled = false;
        // The button is enabled as soon as the trimmed text is non-empty, before any digit
        // filtering.
        number.TextChanged += (_, _) => go.IsEnabled = number.Text.Trim().Length > 0;
        number.KeyDown += (_, e) =>
        { if (e.Key == Key.Enter && go.IsEnabled) { e.Handled = true; go.RaiseEvent(new RoutedEventArgs(Button.ClickEvent)); } };
        _body.Children.Add(go);
        _body.Children.Add(BackButton());
        _body.Children.Add(CancelButton());
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => number.Focus());
    }

    /// <summary>C: picked target + external / busy warnings + the actions.</summary>
    private void ShowPicked(Pick p)
    {
        StopUndo();
        Head();
        var target = Text(p.Name is { Length: > 0 } ? $"{p.Name} · {p.Number}" : p.Number,
            p.Typed || p.External ? "Garvora.Text.Headline" : "Garvora.Text.Title", 12);
        target.TestId("transfer_picked");
        _body.Children.Add(target);
        // The red check appears for external favorites and for typed numbers that
        // SaveContactLogic.ExternalNumber recognises as external.
        if (p.External || (p.Typed && SaveContactLogic.ExternalNumber(p.Number) != null))
        {
            var tag = Text(PhoneStrings.TrExternalCheck, "Garvora.Text.Body", 4);
            tag.Foreground = Red;
            _body.Children.Add(tag.TestId("transfer_external_check"));
        }
        if (p.Busy)
        {
            _body.Children.Add(Text(PhoneStrings.ColleagueBusyTransfer(p.Name ?? p.Number), "Garvora.Text.Body", 6));
            // The remind button needs a directory entry and a non-null result from
            // RemindLaterUi.Button.
            if (p.Entry is { } pickedBusy && RemindLaterUi.Button(_shell, pickedBusy) is { } remind)
                _body.Children.Add(remind);
        }
        Button? firstStep = null;
        // This button transfers immediately with no countdown. It is primary only in deflection,
        // where it is the sole action.
        var now = Button(PhoneStrings.TransferNow, _deflect, "transfer_now", () => _transferNow(p.Number, p.Name));
        firstStep = _deflect ? now : Button(PhoneStrings.TalkFirst, true, "transfer_talk_first", () => _talkFirst(p.Number, p.Name));
        // In transfer mode Talk first is stacked above Transfer now; deflection shows only
        // Transfer now.
        foreach (var action in _deflect ? new[] { now } : new[] { firstStep, now })
        {
            action.HorizontalAlignment = HorizontalAlignment.Stretch;
            action.MinHeight = 48;
            action.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(action);
        }
        _body.Children.Add(BackButton());
        _body.Children.Add(CancelButton());
    }

    /// <summary>D: pending transfer with a countdown that can be cancelled. Cancelled → back to the list,
    /// nothing sent.</summary>
    private void ShowPending(Pick p)
    {
        StopUndo();
        Head();
        var stack = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        stack.TestId("transfer_pending");
        var title = Text(PhoneStrings.TrSending(p.Name ?? p.Number), "Garvora.Text.Headline", 0);
        // The Assertive live setting makes screen readers announce the heading as soon as it
        // appears.
        AutomationProperties.SetLiveSetting(title, AutomationLiveSetting.Assertive);
        stack.Children.Add(title);
        if (p.Name != null) stack.Children.Add(Text(PhoneStrings.InternalNumber(p.Number), "Garvora.Text.Section", 4));
        if (p.Busy) stack.Children.Add(Text(PhoneStrings.ColleagueBusyTransfer(p.Name ?? p.Number), "Garvora.Text.Body", 6));
        // The bar runs from 0 to UndoMs and is filled with elapsed milliseconds.
        var bar = new ProgressBar { Minimum = 0, Maximum = UndoMs, Height = 6, Margin = new Thickness(0, 12, 0, 0) };
        stack.Children.Add(bar);
        var hint = Caption(PhoneStrings.TrUndoHint(UndoMs / 1000), 8);
        stack.Children.Add(hint);
        var cancel = Button(PhoneStrings.Cancel, true, "transfer_undo", ShowList);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        cancel.MinHeight = 52;
        cancel.Margin = new Thickness(0, 12, 0, 0);
        stack.Children.Add(cancel);
        _body.Children.Add(stack);

        // Elapsed time is read from the clock rather than counted in ticks, so late 100 ms ticks
        // do not stretch the 3-second window.
        var started = DateTime.UtcNow;
        _undo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _undo.Tick += (_, _) =>
        {
            var elapsed = (DateTime.UtcNow - started).TotalMilliseconds;
            bar.Value = Math.Min(UndoMs, elapsed);
            // Example: at 1200 ms, (3000−1200)/1000 = 1.8, which rounds up to 2. Near or past the
            // end the value is clamped to at least 1.
            hint.Text = PhoneStrings.TrUndoHint(Math.Max(1, (int)Math.Ceiling((UndoMs - elapsed) / 1000.0)));
            if (elapsed < UndoMs) return;
            // The timer is stopped before the callback so the transfer fires exactly once.
            StopUndo();
            _transferNow(p.Number, p.Name);
        };
        _undo.Start();
        // Focus lands on Cancel so that a single key press can undo the transfer.
        Dispatcher.BeginInvoke(DispatcherPriority.Input, () => cancel.Focus());
    }

    /// <summary>
    /// Safe to call repeatedly: when no timer is running it only keeps _undo null.
    /// </summary>
    private void StopUndo() { _undo?.Stop(); _undo = null; }

    /// <summary>
    /// Back returns to the list, which also stops any countdown through ShowList.
    /// </summary>
    private Button BackButton()
        => TextButton(PhoneStrings.Back, "transfer_back", ShowList);

    private Button CancelButton()
    {
        // The countdown is stopped before closing, so a dismissed sheet cannot still transfer.
        var b = TextButton(PhoneStrings.Cancel, "transfer_cancel", () => { StopUndo(); _close(); });
        b.HorizontalAlignment = HorizontalAlignment.Center;
        b.Margin = new Thickness(0, 8, 0, 0);
        return b;
    }
}
