/*
 * Builds the in-call transfer picker as WPF content: a live directory list with a favorites group,
 * a manual number screen, a confirmation screen, and a pending screen with a cancellable 3-second
 * countdown. Every view starts by stopping the countdown and letting Head clear and retitle _body.
 * When a note sender is supplied for a regular transfer, the constructor wraps both outgoing
 * callbacks. An optional topic note, built from the selected chip and the free text, is then sent
 * before the hand-off, waiting at most 1.5 s. In deflection, directory picks go straight to the
 * countdown, and add mode returns any pick through the talk-first callback.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.Strings;
using VelreVan.Transfer;
using VelreVan.Ui.Tasks;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>In-call transfer chooser: inline in the call content rather than a separate modal.</summary>
// The contact list is the PhoneData directory (live updates + presence); the user picks one or dials a number.
internal sealed class CallTransferSheet : UserControl
{
    /// <summary>
    /// Countdown length in milliseconds, which is also the progress bar maximum.
    /// </summary>
    public const int UndoMs = 3000;
    /// <summary>
    /// Test id for the cached topic-note panel.
    /// </summary>
    private const string NoteId = "transfer.note";
    private readonly PhoneShell _shell;
    private readonly string _caller;
    private readonly string? _addTitle;
    private readonly Action<string, string?> _talkFirst;
    private readonly Action<string, string?> _transferNow;
    private readonly Action _close;
    // Deflection is a blind hand-off; without _deflectAny only directory persons are offered.
    private readonly bool _deflect;
    /// <summary>
    /// Only true when _deflect is true.
    /// </summary>
    private readonly bool _deflectAny;
    /// <summary>
    /// The single container that each view clears and refills; _favorites and _list are long-lived
    /// panels re-added to it.
    /// </summary>
    private readonly StackPanel _body = new();
    private readonly TextBox _search = new() { FontSize = 16, MinHeight = 36 };
    private readonly StackPanel _favorites = new();
    private readonly StackPanel _list = new();
    private readonly XferHub _hub;
    // On a regular transfer an optional topic note is sent before the hand-off (transfer.note).
    private readonly Func<VelreVan.Transfer.TransferNoteDraft, System.Threading.Tasks.Task>? _sendNote;
    /// <summary>
    /// Limited to 120 characters. It is a field so that its text outlives rebuilds of the list
    /// view.
    /// </summary>
    private readonly TextBox _noteText = new() { MaxLength = 120, MinHeight = 32 };
    private readonly WrapPanel _noteChips = new() { Margin = new Thickness(0, 4, 0, 4) };
    /// <summary>
    /// Built on first use by NoteBlock and reused afterwards.
    /// </summary>
    private UIElement? _noteBlock;
    /// <summary>
    /// Id of the selected chip, or null; at most one chip is selected at a time.
    /// </summary>
    private string? _notePreset;
    /// <summary>
    /// Non-null only while a pending countdown runs.
    /// </summary>
    private DispatcherTimer? _undo;

    public bool IsAdd => _addTitle is not null;

    public CallTransferSheet(
        PhoneShell shell, string caller,
        Action<string, string?> talkFirst, Action<string, string?> transferNow, Action close,
        string? addTitle = null, bool deflect = false, bool deflectAny = false,
        Func<VelreVan.Transfer.TransferNoteDraft, System.Threading.Tasks.Task>? sendNote = null)
    {
        _shell = shell;
        _hub = XferHub.Of(shell);
        _caller = caller;
        _addTitle = addTitle;
        // Add mode and deflection drop the sender, which leaves both callbacks below unwrapped.
        _sendNote = addTitle is null && !deflect ? sendNote : null;
        // Once wrapped, every path reaches WithNoteAsync, including the pending timer and the
        // inline Ask button. The task is discarded, so the click handler returns at once and the
        // hand-off follows later.
        _talkFirst = _sendNote is null ? talkFirst
            : (n, nm) => _ = WithNoteAsync(talkFirst, n, nm);
        _transferNow = _sendNote is null ? transferNow
            : (n, nm) => _ = WithNoteAsync(transferNow, n, nm);
        _close = close;
        _deflect = deflect;
        _deflectAny = deflect && deflectAny;
        this.TestId("transfer_sheet");
        _search.TestId("transfer_search").A11yName(PhoneStrings.NameOrExtension);
        _search.TextChanged += (_, _) => RenderList();
        Content = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
            Content = new Border { Padding = new Thickness(16, 12, 20, 16), Child = _body }
        };
        // Stay live only while shown.
        Loaded += (_, _) =>
        {
            shell.Data.Changed += RenderList;
            _hub.Changed += RenderList;
            // The favorites refresh is not awaited; RenderList is already subscribed to
            // _hub.Changed.
            _hub.RefreshFavoritesAsync();
        };
        Unloaded += (_, _) =>
        {
            shell.Data.Changed -= RenderList;
            _hub.Changed -= RenderList;
            // Unloading during a countdown cancels the pending transfer.
            StopUndo();
        };
        // The sheet opens on the list view.
        ShowList();
    }

    private void Head()
    {
        // Clearing also detaches _noteBlock, _favorites and _list, which lets them be added to
        // _body again.
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(_addTitle ?? PhoneStrings.TransferWho, "Garvora.Text.Title"));
        // The caller caption appears only for a non-empty caller string.
        if (_caller.Length > 0)
            _body.Children.Add(Kit.Caption(PhoneStrings.TransferCaller(_caller)));
    }

    private void ShowList()
    {
        // The pending Cancel and Back buttons both land here, and this StopUndo is what cancels
        // the countdown.
        StopUndo();
        Head();
        // The topic note block appears only when a note sender is wired.
        if (NoteBlock() is { } noteBlock)
            _body.Children.Add(noteBlock);
        _body.Children.Add(_favorites);
        var hint = Kit.Caption(PhoneStrings.NameOrExtension, 8);
        _body.Children.Add(hint);
        _body.Children.Add(_search);
        // Consultative/manual transfer allows a typed number (no contact row); the blind deflection
        // only allows it when any target is accepted.
        if (!_deflect || _deflectAny)
        {
            var manual = Kit.NavRow(PhoneStrings.TransferDialNumber, null, "transfer_dial_number", ShowManual);
            manual.Margin = new Thickness(0, 6, 0, 6);
            _body.Children.Add(manual);
        }
        _body.Children.Add(_list);
        _body.Children.Add(CancelButton());
        // This runs after _list is in _body, so RenderList's Parent check passes.
        RenderList();
        // Focus is queued at Input priority so it runs after the higher-priority layout work from
        // the rebuild.
        Dispatcher.BeginInvoke(new Func<bool>(() => _search.Focus()), DispatcherPriority.Input);
    }

    // The free-text "ask about" field stays a live instance across rerenders so typed text survives.
    private const string FavoritesId = "call.transferFavorites";

    private UIElement? NoteBlock()
    {
        // Without a sender, no note UI is shown and the callbacks stay unwrapped.
        if (_sendNote is null)
            return null;
        if (_noteBlock is not null)
        {
            // Detach before re-adding: an element can have only one visual parent.
            ((_noteBlock as FrameworkElement)?.Parent as Panel)?.Children.Remove(_noteBlock);
            return _noteBlock;
        }
        var panel = new StackPanel { Margin = new Thickness(0, 8, 0, 4) };
        panel.Children.Add(Kit.Label(PhoneStrings.IncNoteTitle));
        // Chips are drawn once here; after that only chip clicks redraw them.
        RenderNoteChips();
        panel.Children.Add(_noteChips);
        _noteText.TestId("transfer_note_text").A11yName(PhoneStrings.IncNoteHint);
        _noteText.ToolTip = PhoneStrings.IncNoteHint;
        panel.Children.Add(_noteText);
        var hint = Kit.Caption(PhoneStrings.IncNoteHint, 2);
        panel.Children.Add(hint);
        AutomationProperties.SetName(panel, PhoneStrings.IncNoteTitle);
        return _noteBlock = panel.TestId(NoteId);
    }

    private void RenderNoteChips()
    {
        // All chips are rebuilt from _notePreset on every click, so exactly the selected one, or
        // none, appears checked.
        _noteChips.Children.Clear();
        foreach (var chip in VelreVan.Transfer.TransferNoteDraft.Chips)
        {
            var selected = _notePreset == chip.Id;
            var button = new System.Windows.Controls.Primitives.ToggleButton
            {
                Content = PhoneStrings.Table.Get(chip.Key),
                IsChecked = selected,
                Margin = new Thickness(0, 0, 6, 6),
                Padding = new Thickness(10, 3, 10, 3)
            }.TestId("transfer_note_chip_" + chip.Id);
            button.Click += (_, _) =>
            {
                // Example: with "a" selected, clicking "b" selects "b"; clicking "b" again clears
                // the selection to null.
                _notePreset = _notePreset == chip.Id ? null : chip.Id;
                RenderNoteChips();
            };
            _noteChips.Children.Add(button);
        }
    }

    /// <summary>The transfer runs once the note is sent or after 1.5 s, whichever comes first;
    /// a slower send carries on in the background so the caller is never stranded.</summary>
    private async System.Threading.Tasks.Task WithNoteAsync(Action<string, string?> act, string number, string? name)
    {
        var draft = VelreVan.Transfer.TransferNoteDraft.Of(_notePreset, _noteText.Text, CallsHub.Texts);
        // An empty draft skips the send entirely and the hand-off runs at once.
        if (_sendNote is { } send && !draft.Empty)
        {
            try
            {
                var sending = send(draft);
                // If the send finishes within 1.5 s it is awaited, so a failure reaches the catch.
                // If it is still running when the delay wins, this method stops waiting for it and
                // goes on.
                if (await System.Threading.Tasks.Task.WhenAny(sending, System.Threading.Tasks.Task.Delay(1_500)) == sending)
                    await sending;
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // A failed note only shows a toast; the transfer below still runs.
                GarvoraToasts.Show(this, PhoneStrings.IncNoteFailed);
            }
        }
        // The hand-off always runs, whether the note was sent, failed, timed out or was empty.
        act(number, name);
    }

    // Re-render the contact list whenever the live directory changes (e.g. another colleague
    // flips to busy), so the busy marker updates without a close+reopen.
    private void RenderList()
    {
        // In other views _list is detached, yet data, hub and search events still arrive.
        if (_list.Parent is null)
            return;
        RenderFavorites();
        _list.Children.Clear();
        var directory = _shell.Data.Directory;
        // True only when a directory exists and is not live; a null directory shows no caption.
        if (directory?.Live is false)
            _list.Children.Add(Kit.Caption(PhoneStrings.UpdatingStatuses, 4));
        var query = _search.Text.Trim();
        // Without deflect, everything except self and bots is kept. Plain deflect keeps only
        // "person" entries, and _deflectAny also keeps "group" entries.
        var rows = (directory?.Items ?? [])
            .Where(d => !d.Me && d.Kind != "bot")
            .Where(d => !_deflect || d.Kind == "person" || (_deflectAny && d.Kind == "group"))
            .Where(d => query.Length == 0
                  || d.Name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                  || d.Extension.Contains(query, StringComparison.Ordinal))
            .OrderBy(d => d.Kind == "person" ? 0 : 1)
            .ToList();
        foreach (var d in rows)
            _list.Children.Add(Row(d));
        // The empty message needs a loaded directory; while it is null the list stays blank.
        if (rows.Count == 0 && directory is not null)
            _list.Children.Add(Kit.Caption(query.Length == 0 ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound, 12));
    }

    // --- operator favorites --------------

    private void RenderFavorites()
    {
        _favorites.Children.Clear();
        // Bails out when favorites are missing or hidden, or their list is not loaded yet.
        if (_hub.Favorites is not { } repo || repo.Hidden || repo.List is not { } fav)
            return;
        var shown = TransferFavoritesLogic.Shown(fav.Items, _search.Text)
            .Where(f => !_deflect || _deflectAny || f.Kind == "ext")
            .ToList();
        // A search that matches no favorite hides the whole group. An empty search with no
        // favorites still shows the header and the empty row.
        if (shown.Count == 0 && _search.Text.Trim().Length > 0)
            return;
        var header = new DockPanel { Margin = new Thickness(0, 8, 0, 2) };
        var configure = Kit.TextButton(PhoneStrings.XfConfigure, "xfav-configure", ShowEditor);
        configure.MinHeight = 0;
        DockPanel.SetDock(configure, Dock.Right);
        header.Children.Add(configure);
        var title = Kit.Label(PhoneStrings.XfTitle);
        title.VerticalAlignment = VerticalAlignment.Center;
        header.Children.Add(title);
        var card = new StackPanel();
        card.Children.Add(header);
        // The empty row opens the editor.
        if (shown.Count == 0)
            card.Children.Add(Kit.NavRow(PhoneStrings.XfEmpty, null, "xfav-empty", ShowEditor));
        foreach (var f in shown)
            card.Children.Add(FavoriteRow(f));
        _favorites.Children.Add(TaskGroup.Of(card, FavoritesId, PhoneStrings.XfTitle));
    }

    private void ShowEditor()
    {
        StopUndo();
        Head();
        // The editor replaces the whole body; Back returns through ShowList, which renders the
        // favorites again.
        _body.Children.Add(new Settings.TransferFavoritesEditor(_shell));
        _body.Children.Add(BackButton());
    }

    // A target row with the same semantics as a contact; external numbers carry the external badge.
    private UIElement FavoriteRow(TransferFavorite f)
    {
        // Internal targets look up their live directory entry for presence and busy state.
        var entry = f.External ? null
            : _shell.Data.Directory?.Items.FirstOrDefault(x => x.Extension == f.Target);
        // External favorites have no entry and are therefore never marked busy.
        var pick = new Pick(f.Target, f.Title, IsBusy(entry), Entry: entry, External: f.External);
        var external = f.External ? f.Target + " · " + PhoneStrings.XfExternalBadge
            : PhoneStrings.InternalNumber(f.Target);
        return TargetRow(pick, f.Title, external, entry,
            "xfav-target-" + f.Key, "xfav-now-" + f.Key, "xfav-ask-" + f.Key,
            hasActions: !f.External && !_deflect);
    }

    /// <summary>
    /// A null entry, as for typed numbers and externals, counts as not busy.
    /// </summary>
    private static bool IsBusy(PhoneDirectoryEntry? d) => d is not null &&
        (d.Presence == "talking" || d.InCall == true);

    // Same presence rows as the textual-reception list (ColleagueRow grammar: dot + label).
    // Busy (a call) sets the name semi-bold and gets a strong left rail.
    private UIElement Row(PhoneDirectoryEntry d) =>
        TargetRow(new Pick(d.Extension, d.Name, IsBusy(d), Entry: d),
            d.Name.Length > 0 ? d.Name : d.Extension, PhoneStrings.InternalNumber(d.Extension), d,
            "transfer_target_" + d.Extension, "transfer_now_" + d.Extension, "transfer_ask_" + d.Extension);

    // The shared row: the target button (contacts and operator favourites alike) + the
    // transfer-mode warm actions when it gets its own spread.
    private UIElement TargetRow(Pick pick, string who, string number, PhoneDirectoryEntry? d,
        string targetId, string nowId, string askId, bool hasActions = true)
    {
        var busy = pick.Busy;
        var grid = new Grid { Margin = new Thickness(0, 2, 0, 2), MinHeight = 56 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        var lines = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        var name = Kit.Text(who, "Garvora.Text.Body");
        // Busy makes the name semi-bold, and the button below gets a 4 px red left border.
        if (busy) name.FontWeight = FontWeights.SemiBold;
        lines.Children.Add(name);
        lines.Children.Add(Kit.Caption(number));
        // The presence line appears only when a directory entry is known.
        if (d is not null)
        {
            var presence = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            presence.Children.Add(Kit.PresenceDot(d.Presence, 8));
            presence.Children.Add(Kit.Caption(ColleagueRow.PresenceText(d)));
            lines.Children.Add(presence);
        }

        var target = new Button
        {
            Content = lines,
            Background = Brushes.Transparent,
            BorderThickness = new Thickness(busy ? 4 : 0, 0, 0, 0),
            BorderBrush = Kit.Red,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            HorizontalContentAlignment = System.Windows.HorizontalAlignment.Left,
            Padding = new Thickness(8, 4, 8, 4)
        };
        // Busy lives on the coloured left rail.
        target.TestId(targetId).A11yName(d is null ? who : who + ", " + ColleagueRow.PresenceText(d));
        target.Click += (_, _) => Choose(pick);
        grid.Children.Add(target);

        // Inline buttons appear only in transfer mode, outside deflection, and when the row allows
        // actions.
        if (_addTitle is null && hasActions && !_deflect)
        {
            var acts = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            // Now arms the pending countdown rather than transferring at once.
            var now = Kit.Button(PhoneStrings.TrNow, primary: false, testId: nowId, () => ShowPending(pick));
            now.A11yName(PhoneStrings.TransferNow + ": " + who);
            // Ask calls talk-first directly, through the note wrapper when there is one, with no
            // confirmation.
            var ask = Kit.Button(PhoneStrings.TrAsk, primary: true, testId: askId, () => _talkFirst(pick.Number, pick.Name));
            ask.A11yName(PhoneStrings.TalkFirst + ": " + who);
            ask.Margin = new Thickness(6, 0, 0, 0);
            acts.Children.Add(now);
            acts.Children.Add(ask);
            Grid.SetColumn(acts, 1);
            grid.Children.Add(acts);
        }
        return grid;
    }

    private void Choose(Pick p)
    {
        // In add mode the pick is the result, and no confirmation is shown.
        if (_addTitle is not null)
        {
            _talkFirst(p.Number, p.Name);
            return;
        }
        // In deflection a directory pick goes straight to the countdown; typed and external
        // numbers get the details screen first.
        if (_deflect && !p.Typed && !p.External)
            ShowPending(p);
        else
            ShowPicked(p);
    }

    // Manual mode: type a number instead of picking a contact.
    private void ShowManual()
    {
        StopUndo();
        Head();
        var number = new TextBox { FontSize = 20, MinHeight = 40, Margin = new Thickness(0, 8, 0, 0) };
        number.TestId("transfer_number").A11yName(PhoneStrings.Number);
        // Diallable digits should not engage an IME composition window (CJK layouts); numerals may.
        System.Windows.Input.InputMethod.SetPreferredImeState(number, System.Windows.Input.InputMethodState.Off);
        _body.Children.Add(Kit.Caption(PhoneStrings.Number, 8));
        _body.Children.Add(number);
        var go = Kit.Button(PhoneStrings.Transfer, primary: true, "transfer_number_pick", () =>
        {
            // Only ASCII digits and + * # survive; "+49 (30) 123-4" becomes "+49301234".
            var digits = new string(number.Text.Where(c => char.IsAsciiDigit(c) || "+*#".Contains(c)).ToArray());
            // Text like "abc" enables the button but filters to nothing, so the click does
            // nothing.
            if (digits.Length > 0)
                Choose(new Pick(digits, null, false, Typed: true));
        });
        go.HorizontalAlignment = HorizontalAlignment.Stretch;
        go.MinHeight = 44;
        go.Margin = new Thickness(0, 8, 0, 0);
        go.IsEnabled = false;
        // The button is enabled on trimmed non-empty text, before any digit filtering.
        number.TextChanged += (_, _) => go.IsEnabled = number.Text.Trim().Length > 0;
        number.KeyDown += (_, e) =>
        {
            // Enter reuses the Click path only while the button is enabled.
            if (e.Key != Key.Enter || !go.IsEnabled)
                return;
            e.Handled = true;
            go.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
        };
        _body.Children.Add(go);
        _body.Children.Add(BackButton());
        _body.Children.Add(CancelButton());
        Dispatcher.BeginInvoke(new Func<bool>(() => number.Focus()), DispatcherPriority.Input);
    }

    private void ShowPicked(Pick p)
    {
        StopUndo();
        Head();
        // Show who and which number before the transfer is committed.
        _body.Children.Add(Kit.Text(
            (p.Name is { Length: > 0 } n) ? n + " · " + p.Number : p.Number,
            p.Typed || p.External ? "Garvora.Text.Headline" : "Garvora.Text.Title", 12)
            .TestId("transfer_picked"));
        // The red check appears for external favorites and for typed numbers that
        // SaveContactLogic.ExternalNumber recognises as external.
        if (p.External || (p.Typed && SaveContactLogic.ExternalNumber(p.Number) is not null))
        {
            var check = Kit.Text(PhoneStrings.TrExternalCheck, "Garvora.Text.Body", 4);
            check.Foreground = Kit.Red;
            _body.Children.Add(check.TestId("transfer_external_check"));
        }
        if (p.Busy)
        {
            _body.Children.Add(Kit.Text(PhoneStrings.ColleagueBusyTransfer(p.Name ?? p.Number), "Garvora.Text.Body", 6));
            // The colleague is busy: offer a call-back reminder instead.
            if (p.Entry is { } e && RemindLaterUi.Button(_shell, e) is { } remind)
                _body.Children.Add(remind);
        }
        // Deflection offers only the blind transfer; consultative transfer keeps a "Talk first" button too.
        var now = Kit.Button(PhoneStrings.TransferNow, primary: _deflect, "transfer_now",
            () => _transferNow(p.Number, p.Name));
        // In transfer mode Talk first is placed above Transfer now.
        var modes = _deflect
            ? new[] { now }
            : new[] { Kit.Button(PhoneStrings.TalkFirst, primary: true, "transfer_talk_first",
                () => _talkFirst(p.Number, p.Name)), now };
        foreach (var button in modes)
        {
            button.HorizontalAlignment = HorizontalAlignment.Stretch;
            button.MinHeight = 48;
            button.Margin = new Thickness(0, 8, 0, 0);
            _body.Children.Add(button);
        }
        _body.Children.Add(BackButton());
        _body.Children.Add(CancelButton());
    }

    // The transfer is armed — a countdown before the actual handoff, so a
    // mis-keyed number can still be taken back.
    private void ShowPending(Pick p)
    {
        StopUndo();
        Head();
        var panel = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
        panel.TestId("transfer_pending");
        var heading = Kit.Text(PhoneStrings.TrSending(p.Name ?? p.Number), "Garvora.Text.Headline", 0);
        // The Assertive live setting makes screen readers announce the heading at once.
        AutomationProperties.SetLiveSetting(heading, AutomationLiveSetting.Assertive);
        panel.Children.Add(heading);
        if (p.Name is not null)
            panel.Children.Add(Kit.Text(PhoneStrings.InternalNumber(p.Number), "Garvora.Text.Section", 4));
        if (p.Busy)
            panel.Children.Add(Kit.Text(PhoneStrings.ColleagueBusyTransfer(p.Name ?? p.Number), "Garvora.Text.Body", 6));
        // The bar runs from 0 to UndoMs and is filled with elapsed milliseconds.
        var bar = new ProgressBar { Minimum = 0, Maximum = UndoMs, Height = 6, Margin = new Thickness(0, 12, 0, 0) };
        panel.Children.Add(bar);
        // The hint starts at 3 seconds; the first tick, about 100 ms later, recomputes it from
        // UndoMs.
        var hint = Kit.Caption(PhoneStrings.TrUndoHint(3), 8);
        panel.Children.Add(hint);
        var cancel = Kit.Button(PhoneStrings.Cancel, primary: true, "transfer_undo", ShowList);
        cancel.HorizontalAlignment = HorizontalAlignment.Stretch;
        cancel.MinHeight = 52;
        cancel.Margin = new Thickness(0, 12, 0, 0);
        panel.Children.Add(cancel);
        _body.Children.Add(panel);
        // Elapsed time is read from the clock, so late ticks do not stretch the countdown.
        var started = DateTime.UtcNow;
        // A 100 ms tick drives the visible countdown.
        _undo = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(100) };
        _undo.Tick += (_, _) =>
        {
            var ms = (DateTime.UtcNow - started).TotalMilliseconds;
            bar.Value = Math.Min(UndoMs, ms);
            // Example: at 1200 ms, (3000−1200)/1000 = 1.8, which rounds up to 2. Past the end the
            // result is clamped to 1.
            hint.Text = PhoneStrings.TrUndoHint((int)Math.Max(1, Math.Ceiling((UndoMs - ms) / 1000)));
            if (ms < UndoMs)
                return;
            // The timer is stopped before the callback so the transfer fires exactly once.
            StopUndo();
            // With a note sender wired, the note goes out at this point, after the countdown.
            _transferNow(p.Number, p.Name);
        };
        _undo.Start();
        // Focus lands on Cancel so that one key press undoes the transfer.
        Dispatcher.BeginInvoke(new Func<bool>(() => cancel.Focus()), DispatcherPriority.Input);
    }

    private void StopUndo()
    {
        // Safe to call repeatedly: when no timer exists it only leaves _undo null.
        _undo?.Stop();
        _undo = null;
    }

    /// <summary>
    /// Back returns to the list, which also stops any countdown through ShowList.
    /// </summary>
    private Button BackButton() => Kit.TextButton(PhoneStrings.Back, "transfer_back", ShowList);

    private Button CancelButton()
    {
        var cancel = Kit.TextButton(PhoneStrings.Cancel, "transfer_cancel", () =>
        {
            // The countdown is stopped before closing, so a dismissed sheet cannot still transfer.
            StopUndo();
            _close();
        });
        cancel.HorizontalAlignment = HorizontalAlignment.Center;
        cancel.Margin = new Thickness(0, 8, 0, 0);
        return cancel;
    }

    /// <summary>
    /// The chosen target carried between views. Typed marks manual entry, External marks a
    /// non-directory favorite, and Entry is the directory row used for presence and the reminder.
    /// </summary>
    private sealed record Pick(
        string Number, string? Name,
        bool Busy, bool Typed = false, PhoneDirectoryEntry? Entry = null, bool External = false);
}
