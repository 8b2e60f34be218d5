/*
 * Builds the dial screen: a name-or-number field with translate, paste and backspace icons, a
 * round keypad, and lists of colleague, contact, recent and favourite suggestions above it, with
 * line readiness, connect and call controls below. Every change to the field's text runs OnTyped,
 * which refreshes the line panel, the colleague and contact matches, the recents and favourites,
 * and the call button. Handlers for shared data, contact and colleague-order changes are added on
 * Loaded and removed on Unloaded, so outside changes redraw the lists only while the view is
 * shown. A call uses the dialable form of the text first, then the best colleague match, and
 * otherwise the raw text.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using VelreVan.Dial;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Platform;
using VelreVan.Strings;
using VelreVan.UiModel;
using VelreVan.Ui.Ring;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

public sealed class DialView : UserControl, IScreenHeader
{
    /// <summary>
    /// MinKey sizes the direct call button on each contact hit row.
    /// </summary>
    const double MinKey = 44, MaxKey = 76, TightKey = 36;
    readonly PhoneShell _shell;
    readonly TextBox _input;
    readonly TextBlock _placeholder;
    readonly StackPanel _colleagueHits, _contactHits;
    readonly ContentControl _recent;
    readonly ContentControl _favorites;
    readonly TextBlock _willDial;
    readonly TextBlock _emptyHint;
    readonly ScrollViewer _secondaryScroll;
    readonly Button _backspace, _call;
    readonly DialWaysPanel _ways;
    readonly DialTranslateUi _translate;
    readonly ContentControl _callFrom;
    readonly TextBlock _prefillNote;
    /// <summary>
    /// The number a click-to-call link put in the field, kept to compare against later text; null
    /// whenever the field holds no link prefill.
    /// </summary>
    string? _prefilled;
    /// <summary>
    /// Caps the colleague hits and the contact hits separately, so up to five of each show.
    /// </summary>
    const int SuggestionLimit = 5;

    public DialView(PhoneShell shell)
    {
        _input = new TextBox
        {
            FontSize = 24,
            MinHeight = 52,
            BorderThickness = new Thickness(0),
            Background = Brushes.Transparent,
            VerticalContentAlignment = VerticalAlignment.Center,
            Padding = new Thickness(12, 0, 4, 0),
        };
        _placeholder = new TextBlock { FontSize = 18, IsHitTestVisible = false, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(16, 0, 0, 0) };
        _colleagueHits = new StackPanel();
        _contactHits = new StackPanel();
        _recent = new ContentControl();
        _favorites = new ContentControl();
        _willDial = Kit.Caption("");
        _emptyHint = Kit.Caption("");
        _secondaryScroll = new ScrollViewer { VerticalScrollBarVisibility = ScrollBarVisibility.Auto, VerticalAlignment = VerticalAlignment.Bottom };
        _callFrom = new ContentControl { HorizontalAlignment = HorizontalAlignment.Center };
        _prefillNote = Kit.Caption("", 0);
        _shell = shell;
        _ways = new DialWaysPanel(shell, this);
        // The call button also depends on whether a line is ready, so a line change re-evaluates
        // it without any typing.
        _ways.LineChanged += UpdateCallButton;
        _translate = new DialTranslateUi(shell);
        _ways.TranslateLang = _translate.LangFor;
        _ways.Readiness.TestId(PhoneUiElements.Id(PhoneUiElement.DialLineReadiness));

        // Bottom-aligned so short lists sit just above the field; the order of the children below
        // is the order they show in, top to bottom.
        var people = new StackPanel { VerticalAlignment = VerticalAlignment.Bottom };
        people.Children.Add(_colleagueHits);
        people.Children.Add(_contactHits.TestId("dial_contact_hit"));
        people.Children.Add(_recent.TestId(PhoneUiElements.Id(PhoneUiElement.DialRecent)));
        people.Children.Add(_favorites.TestId(PhoneUiElements.Id(PhoneUiElement.DialFavorites)));
        // The save-contact and task entries get the field itself, so they work from whatever is
        // typed.
        var saver = SaveContactFlow.DialEntry(shell, _input);
        saver.HorizontalAlignment = HorizontalAlignment.Left;
        people.Children.Add(saver.TestId("dial_save_contact"));
        var tasker = Tasks.TaskDialEntry.Of(shell, _input);
        tasker.HorizontalAlignment = HorizontalAlignment.Left;
        people.Children.Add(tasker);
        people.Children.Add(_willDial.TestId("dial_will_dial"));
        _emptyHint.TextAlignment = TextAlignment.Center;
        people.Children.Add(_emptyHint.TestId("dial_empty_hint"));
        _secondaryScroll.Content = people;

        _input.TestId(PhoneUiElements.Id(PhoneUiElement.DialSearchPaste));
        AutomationProperties.SetName(_input, PhoneStrings.NameOrNumber);
        _input.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        // Every text change, whether typed, pasted, filled, cleared or from a keypad key, goes
        // through OnTyped.
        _input.TextChanged += (_, _) => OnTyped();
        _input.KeyDown += (_, e) => { if (e.Key == Key.Enter) CallTyped(); };
        // Text pastes into the field are caught so they pass through DialInput.FromPaste before
        // landing in the field.
        DataObject.AddPastingHandler(_input, OnPaste);
        _placeholder.Text = PhoneStrings.NameOrNumber;
        _placeholder.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        var paste = PhoneChips.FieldIcon("\uE77F", PhoneStrings.Paste, "dial_paste", PasteFromClipboard);
        _backspace = PhoneChips.FieldIcon("\uE750", PhoneStrings.SipBackspace, "dial_backspace", Backspace, ClearAll);
        var inner = new Grid();
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        inner.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        // The input and the placeholder share column 0; the placeholder ignores hit tests, so
        // clicks reach the box, and OnTyped shows it only while the field is empty.
        inner.Children.Add(_input);
        inner.Children.Add(_placeholder);
        Grid.SetColumn(_translate.Button, 1);
        inner.Children.Add(_translate.Button);
        Grid.SetColumn(paste, 2);
        inner.Children.Add(paste);
        Grid.SetColumn(_backspace, 3);
        inner.Children.Add(_backspace);
        var field = new Border
        {
            BorderThickness = new Thickness(1),
            CornerRadius = new CornerRadius(8),
            Child = inner,
            Padding = new Thickness(0, 0, 4, 0),
            Margin = new Thickness(0, 6, 0, 6),
        };
        field.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");
        field.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        // The outline follows keyboard focus; resource references are used so a theme change still
        // applies to whichever brush is current.
        _input.GotKeyboardFocus += (_, _) => field.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Brand.Brush");
        _input.LostKeyboardFocus += (_, _) => field.SetResourceReference(Border.BorderBrushProperty, "Garvora.Brand.Border.Brush");

        // Keypad keys insert at the caret through Press; the plus action is handed only to the "0"
        // key.
        var keypad = RoundKeypad(Press, k => "key_" + k, () => Press("+"))
            .TestId("dial_keypad");

        var column = new Grid { MaxWidth = 440, Margin = new Thickness(16, 4, 16, 12) };
        // Rows: 0 readiness, 1 suggestions, 2 field and prefill note, 3 keypad, 4 connect-via, 5
        // call-from chooser and call button, 6 other ways.
        foreach (var length in new[] { GridLength.Auto, new GridLength(1, GridUnitType.Star), GridLength.Auto,
                     new GridLength(3, GridUnitType.Star), GridLength.Auto, GridLength.Auto, GridLength.Auto })
            column.RowDefinitions.Add(new RowDefinition { Height = length });
        // The keypad row keeps its three-star share of space but stays between 144 and 328 high.
        column.RowDefinitions[3].MinHeight = 144;
        column.RowDefinitions[3].MaxHeight = 328;
        Place(column, _ways.Readiness, 0);
        Place(column, _secondaryScroll, 1);
        _prefillNote.Visibility = Visibility.Collapsed;
        _prefillNote.TextWrapping = TextWrapping.Wrap;
        _prefillNote.Margin = new Thickness(4, 0, 4, 4);
        var composer = new StackPanel().TestId("dial.prefillFromLink");
        composer.Children.Add(field);
        composer.Children.Add(_prefillNote.TestId("dial-prefill-note"));
        Place(column, composer, 2);
        Place(column, keypad, 3);
        Place(column, _ways.ConnectVia, 4);
        _call = PhoneChips.CallPill(PhoneStrings.Call, "dial_call", CallTyped);
        _call.Margin = new Thickness(0, 8, 0, 0);
        var answerRow = new StackPanel();
        answerRow.Children.Add(_callFrom);
        answerRow.Children.Add(_call);
        Place(column, answerRow, 5);
        Place(column, _ways.Others, 6);
        Content = column;

        // The suggestions row gets what the fixed rows leave, less 176 kept for the keypad;
        // it is measured again whenever the column or one of the fixed rows resizes.
        void SizePad()
        {
            var r = column.RowDefinitions;
            // Example: a 700 high column with 300 taken by the fixed rows caps suggestions at 224;
            // with a 400 high column the result is negative, so Max makes it 0 and the suggestions
            // row shrinks away.
            double fixedH = r[0].ActualHeight + r[2].ActualHeight + r[4].ActualHeight + r[5].ActualHeight + r[6].ActualHeight;
            double cap = Math.Max(0, column.ActualHeight - fixedH - 176);
            // The 0.5 tolerance skips a reset that would only trigger another layout pass and
            // another SizeChanged for no visible change.
            if (Math.Abs(r[1].MaxHeight - cap) > 0.5) r[1].MaxHeight = cap;
        }
        column.SizeChanged += (_, _) => SizePad();
        // A fixed row can grow or shrink without the column itself changing size, so each fixed
        // element triggers the measurement too.
        foreach (var fe in new FrameworkElement[] { _ways.Readiness, composer, _ways.ConnectVia, answerRow, _ways.Others })
            fe.SizeChanged += (_, _) => SizePad();
        // PreviewTextInput tunnels down from this view, so typed text is seen here before a key or
        // a hit row underneath can take it.
        PreviewTextInput += OnTextAnywhere;

        Loaded += (_, _) =>
        {
            // Each handler added here has a matching removal in Unloaded, so unloading and loading
            // again does not attach it twice.
            _shell.Data.Changed += RenderExtras;
            ContactsHub.Of(_shell).MineChanged += RenderMatches;
            ColleagueOrderUi.Changed += RenderExtras;
            RenderCallFrom();
            _translate.Refresh();
            // Runs the full refresh once for whatever text the field already holds.
            OnTyped();
            _input.Focus();
            var book = ContactsHub.Of(_shell).Book;
            // The platform book is loaded only when it has no items yet and access is allowed; the
            // load is not awaited, and LoadBookAsync redraws the matches when it finishes.
            if (book.Items is null && book.Access() == PhoneBookAccess.Allowed) _ = LoadBookAsync(book);
        };
        Unloaded += (_, _) =>
        {
            _shell.Data.Changed -= RenderExtras;
            ContactsHub.Of(_shell).MineChanged -= RenderMatches;
            ColleagueOrderUi.Changed -= RenderExtras;
            _translate.Forget();
        };
    }

    public PhoneScreen Screen => PhoneScreen.Dial;

    /// <summary>
    /// Offers the line to call from when the phone has more than one live line:
    /// the current view's line is named and checked, and picking another line
    /// switches the view to it and opens its dial tab. With a single line nothing is drawn.
    /// </summary>
    void RenderCallFrom()
    {
        // Revoked lines are dropped; with no engine the list is empty, so no chooser is drawn.
        var places = (_shell.Host.Engine?.Places ?? []).Where(p => !p.Revoked).ToList();
        if (places.Count <= 1)
        {
            _callFrom.Content = null;
            return;
        }
        var view = places.FirstOrDefault(p => p.IsView);
        if (view is null) // switching, or not up yet - nothing to name
        {
            _callFrom.Content = null;
            return;
        }
        var text = PhoneStrings.CallFrom(view.LocationName);
        // A text button whose content is the line name with a drop-down arrow; clicking it opens the menu of lines.
        var lineChip = Kit.TextButton(text, "dial_call_from", () => { });
        var lineContent = new StackPanel { Orientation = Orientation.Horizontal };
        lineContent.Children.Add(new TextBlock { Text = text, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis });
        lineContent.Children.Add(new GarvoraIcon { Glyph = "\uE70D", Margin = new Thickness(8, 0, 0, 0), FontSize = 12 });
        lineChip.Content = lineContent;
        // The menu is placed below the chip it belongs to.
        var menu = new ContextMenu { PlacementTarget = lineChip, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        foreach (var p in places)
        {
            var line = new MenuItem { Header = p.LocationName, IsChecked = p.IsView }.TestId("dial_call_from_" + p.LocationId);
            var key = p.Key ?? p.LocationId; // the line KEY - what the engine asks a line by
            // Only lines other than the current view get a click handler; the current one just
            // shows as checked.
            if (!p.IsView) line.Click += (_, _) => _shell.SwitchViewAsync(key, s => s.OpenTab(PhoneTab.Dial));
            menu.Items.Add(line);
        }
        lineChip.ContextMenu = menu;
        lineChip.Click += (_, _) => menu.IsOpen = true;
        _callFrom.Content = lineChip;
    }

    /// <summary>The header's actions for this screen: search focuses the field, settings opens the settings.</summary>
    public Action? HeaderAction(PhoneScreenAction a) => a.Action switch
    {
        "search" => () => { _input.Focus(); _input.SelectAll(); },
        "settings" => _shell.OpenSettings,
        _ => null,
    };

    /// <summary>A line of the dial screen's grid.</summary>
    static void Place(Grid g, UIElement e, int row) { Grid.SetRow(e, row); g.Children.Add(e); }

    /// <summary>
    /// The keypad with round keys in a 3x4 grid. Each key sits centred in a transparent
    /// cell, so the whole cell takes the click, and is kept square to the smaller side
    /// of its cell. Returns the grid, so a caller puts it where it needs.
    /// </summary>
    public static Grid RoundKeypad(Action<string> press, Func<string, string> testId, Action? plus = null)
    {
        // Left-to-right is fixed so the key order stays 1-2-3 across the top even when the
        // surrounding layout flows right to left.
        var grid = new UniformGrid { Columns = 3, Rows = 4, FlowDirection = System.Windows.FlowDirection.LeftToRight };
        string[] layout = { "1", "2", "3", "4", "5", "6", "7", "8", "9", "*", "0", "#" };
        foreach (var k in layout)
        {
            var key = PhoneChips.Key(k, testId(k), () => press(k), k == "0" ? plus : null);
            key.HorizontalAlignment = HorizontalAlignment.Center;
            key.VerticalAlignment = VerticalAlignment.Center;
            var cell = new Border { Background = Brushes.Transparent, Child = key };
            // Example: a 100 by 80 cell with a 4 margin on every side of the key gives min(92, 72)
            // = 72, so the key is 72 by 72; Max keeps the size at 0 when the cell is smaller than
            // the margins.
            cell.SizeChanged += (_, e) => { var d = Math.Max(0, Math.Min(e.NewSize.Width - key.Margin.Left - key.Margin.Right, e.NewSize.Height - key.Margin.Top - key.Margin.Bottom)); key.Width = d; key.Height = d; };
            grid.Children.Add(cell);
        }
        // MaxWidth 300 keeps each of the three columns at most 100 wide.
        var pad = new Grid { MaxWidth = 300, Margin = new Thickness(0, 4, 0, 4) };
        pad.Children.Add(grid);
        return pad;
    }

    void Press(string k)
    {
        // The key replaces any selected text and the caret moves just past it; example: "1234"
        // with the caret after "12" and "5" pressed gives "12534" with the caret after the "5".
        var i = _input.SelectionStart;
        _input.SelectedText = k;
        _input.Select(i + k.Length, 0);
        _input.Focus();
    }

    /// <summary>Removes the selected text, or the character before the caret.</summary>
    void Backspace()
    {
        // Setting Text moves the caret, so it is put back one place left of where it was; example:
        // "123" with the caret at 3 gives "12" with the caret at 2, and a caret at 0 with no
        // selection changes nothing.
        if (_input.SelectionLength > 0) _input.SelectedText = "";
        else if (_input.CaretIndex > 0)
        {
            var i = _input.CaretIndex;
            _input.Text = _input.Text.Remove(i - 1, 1);
            _input.CaretIndex = i - 1;
        }
        _input.Focus();
    }

    void ClearAll()
    {
        _input.Clear();
        _input.Focus();
    }

    /// <summary>Typed anywhere on the screen→ the field, before the keypad or a hit ate the key.</summary>
    void OnTextAnywhere(object sender, TextCompositionEventArgs e)
    {
        // Skipped when the field already has focus (it gets the text itself), when the text is
        // only whitespace, or when another text box is typing, so that box keeps its input.
        if (_input.IsKeyboardFocusWithin || string.IsNullOrWhiteSpace(e.Text)
            || e.OriginalSource is TextBox) return;
        _input.Focus();
        // Setting the caret to the end empties any selection, so the text is appended; the second
        // move puts the caret after what was added, and Handled stops the key from reaching
        // anything else.
        _input.CaretIndex = _input.Text.Length;
        _input.SelectedText = e.Text;
        _input.CaretIndex = _input.Text.Length;
        e.Handled = true;
    }

    async Task LoadBookAsync(WindowsContactBook book)
    {
        await book.LoadAsync(false);
        // Redrawing after the load lets platform-book hits appear for text typed while it was
        // loading.
        RenderMatches();
    }

    void OnTyped()
    {
        // Anything typed afterwards turns the prefilled call back into an ordinary one- it IS a new entry.
        if (_prefilled is not null && _input.Text != _prefilled)
        {
            _prefilled = null;
            _prefillNote.Visibility = Visibility.Collapsed;
        }
        _placeholder.Visibility = _input.Text.Length == 0 ? Visibility.Visible : Visibility.Collapsed;
        _backspace.Visibility = _input.Text.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        // The ways panel is updated before UpdateCallButton, whose result depends on its HasLine.
        _ways.Update(_input.Text);
        RenderMatches();
        RenderExtras();
        UpdateCallButton();
    }

    /// <summary>
    /// The call button is enabled once something is typed and a line is ready to dial over;
    /// the empty hint shows while the field is empty and a line is ready.
    /// </summary>
    void UpdateCallButton()
    {
        // Text of only whitespace counts as empty for both the button and the hint.
        _call.IsEnabled = _input.Text.Trim().Length > 0 && _ways.HasLine;
        _emptyHint.Text = PhoneStrings.DialEmptyHint;
        _emptyHint.Visibility = _input.Text.Trim().Length == 0 && _ways.HasLine
            ? Visibility.Visible : Visibility.Collapsed;
    }

    /// <summary>Tries the typed number first, the colleague list as the second help.</summary>
    void CallTyped()
    {
        var q = _input.Text.Trim();
        if (q.Length == 0) return;
        // When the text reads as a number it is dialled with translation headers; otherwise the
        // first colleague match is dialled by extension and name.
        var read = DialInput.DialableOf(q);
        if (read is not null) _shell.Dial(read, null, null, _translate.HeadersFor(read));
        else if (Match(q).FirstOrDefault() is { } colleague) _shell.Dial(colleague.Extension, colleague.Name);
        else _shell.Dial(q); // unreadable→ still try, dispatch explains
        // The field is emptied after every attempt, which runs OnTyped and brings back the recents
        // and favourites.
        _input.Clear();
    }

    void OnPaste(object sender, DataObjectPastingEventArgs e)
    {
        // A paste without Unicode text falls through to the default paste; a text paste is
        // cancelled and replaces the whole field rather than inserting at the caret.
        if (e.DataObject.GetData(DataFormats.UnicodeText) is not string raw) return;
        e.CancelCommand();
        Fill(DialInput.FromPaste(raw));
    }

    void PasteFromClipboard()
    {
        // An empty or whitespace clipboard leaves the field as it is.
        var raw = Clipboard.ContainsText() ? Clipboard.GetText() : "";
        if (!string.IsNullOrWhiteSpace(raw)) Fill(DialInput.FromPaste(raw));
        _input.Focus();
    }

    /// <summary>
    /// Fills the field with a number. `fromLink` marks a number handed over by a click-to-call link:
    /// it is prefilled and shown with a note; any other prefill stays quiet.
    /// </summary>
    public void Prefill(string number, bool fromLink)
    {
        // _prefilled is set before Fill because Fill's text change runs OnTyped, which compares
        // the field against it; the note's visibility is set after Fill so that run cannot undo
        // it.
        _prefilled = fromLink ? number : null;
        _prefillNote.Text = PhoneStrings.TelPrefillNote;
        Fill(number);
        _prefillNote.Visibility = fromLink ? Visibility.Visible : Visibility.Collapsed;
    }

    void Fill(string number)
    {
        // Setting Text raises TextChanged, so OnTyped runs before the caret is moved to the end.
        _input.Text = number;
        _input.CaretIndex = number.Length;
        _input.Focus();
    }

    IEnumerable<PhoneDirectoryEntry> Match(string q)
    {
        // the dialable form of the query matches extensions, the query itself matches names
        var extension = DialInput.DialableOf(q) ?? q;
        return ColleagueOrderUi.Arranged(_shell,
            RingHub.Of(_shell).DirectoryView().Item1?.Items ?? [])
            .Where(x => !x.Me && (x.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase) || x.Extension.StartsWith(extension, StringComparison.Ordinal)));
    }

    /// <summary>A contact hit, from the in-app contacts or from the platform address book.</summary>
    sealed record DialContact(string Name, string Number, bool Mine);

    /// <summary>
    /// The contacts matching one query: in-app contacts first, then the platform book; a number matching
    /// either of a contact's two numbers counts, and shows as the one that matched.
    /// </summary>
    List<DialContact> ContactHits(string q)
    {
        var hub = ContactsHub.Of(_shell);
        // The secondary number is shown when it matches the query; otherwise the primary one,
        // including when only the name matched.
        var mine = hub.Mine.Where(c => Name(c.Name) || DialInput.NumberMatches(c.Number, q) || DialInput.NumberMatches(c.SecondaryNumber, q))
            .Select(c => new DialContact(c.Name, DialInput.NumberMatches(c.SecondaryNumber, q) ? c.SecondaryNumber : c.Number, true));
        var book = (hub.Book.Items ?? [])
            .Select(c => (c.Name, Number: c.Numbers.FirstOrDefault(n => DialInput.NumberMatches(n, q)) ?? (Name(c.Name) ? c.Numbers[0] : null)))
            .Where(c => c.Number is not null)
            .Select(c => new DialContact(c.Name, c.Number!, false));
        // Duplicates share a name and the same ASCII digits, so "+1 555" and "1 555" under one
        // name count once; in-app contacts come first, so theirs is kept, and the cap applies
        // after this.
        return mine.Concat(book).DistinctBy(c => c.Name + "|" + new string(c.Number.Where(char.IsAsciiDigit).ToArray())).Take(SuggestionLimit).ToList();

        bool Name(string n) => n.Contains(q, StringComparison.CurrentCultureIgnoreCase);
    }

    void RenderMatches()
    {
        _colleagueHits.Children.Clear();
        _contactHits.Children.Clear();
        var q = _input.Text.Trim();

        // The "will dial" caption shows only when WillDial yields a number for the trimmed text.
        var dialable = DialInput.WillDial(q);
        _willDial.Text = dialable is null ? "" : PhoneStrings.WillDial(dialable);
        _willDial.Visibility = dialable is null ? Visibility.Collapsed : Visibility.Visible;
        if (q.Length > 0)
        {
            foreach (var e in Match(q).Take(SuggestionLimit)) _colleagueHits.Children.Add(ColleagueRow.Build(_shell, e, false));
            foreach (var c in ContactHits(q)) _contactHits.Children.Add(ContactHitRow(c));
        }
        _contactHits.Visibility = _contactHits.Children.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Scrolling to the end keeps the lowest suggestions, those nearest the field, in view.
        _secondaryScroll.ScrollToEnd();
    }

    UIElement ContactHitRow(DialContact c)
    {
        // Name over number and source, and a direct call button; a click on the
        // rest of the row writes the number into the field.
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 6, 0, 6) };
        text.Children.Add(Kit.Text(c.Name));
        text.Children.Add(Kit.Caption($"{c.Number} · {(c.Mine ? PhoneStrings.ContactSourceMine : PhoneStrings.ContactSourcePhone)}", 0));
        var call = PhoneChips.RoundCall(
            PhoneStrings.Call,
            null,
            () =>
            {
                // The contact's number is dialled in its dialable form when it reads as one,
                // otherwise as stored.
                var number = DialInput.DialableOf(c.Number) ?? c.Number;
                _shell.Dial(number, c.Name, null, _translate.HeadersFor(number));
            }, MinKey);
        var row = new Grid { MinHeight = 56 };
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        row.Children.Add(text);
        Grid.SetColumn(call, 1);
        row.Children.Add(call);
        // The row's accessible name joins the contact name and number.
        return CallsView.Clickable(row, "dial_contact_hit_row",
            c.Name + ", " + c.Number, () => Fill(c.Number));
    }

    /// <summary>Recents and favourites are suggestions and hide once typing starts- tap fills the field.</summary>
    void RenderExtras()
    {
        var prefs = _shell.View;
        // Read once, so recents and favourites both hide as soon as the trimmed field has text.
        bool Empty = _input.Text.Trim().Length == 0;
        _recent.Content = null;
        _favorites.Content = null;

        if (Empty && prefs.Visible(PhoneUiElement.DialRecent))
        {
            // Recents use the stored limit, 5 by default.
            var limit = prefs.Setting(PhoneUiElement.DialRecent).Limit ?? 5;
            var recent = RecentNumbers().Take(limit).ToList();
            _recent.Content = recent.Count == 0 ? null : PhoneChips.Row(
                recent.Select(r => PhoneChips.Suggestion(r.Name ?? r.Number,
                    PhoneChips.Icon("history", true, 8), "dial_recent_" + r.Number, () => Fill(r.Number))));
        }
        if (Empty && prefs.Visible(PhoneUiElement.DialFavorites))
        {
            // The stored favourites limit is passed as stored, including when it is unset.
            var favorites = ColleagueOrderUi.Favorites(_shell, prefs.Setting(PhoneUiElement.DialFavorites).Limit);
            _favorites.Content = favorites.Count == 0 ? null : PhoneChips.Row(
                favorites.Select(f =>
                {
                    var chip = PhoneChips.Suggestion(f.Name, Kit.PresenceDot(f.Presence, 10),
                        "dial_favorite_" + f.Extension, () => Fill(f.Extension));
                    chip.ToolTip = PhoneStrings.InternalNumber(f.Extension) + " · " + ColleagueRow.PresenceText(f);
                    // A favourite is a colleague, so its chip gets the colleague's menu.
                    chip.ContextMenu = ColleagueRow.MenuFor(_shell, f);
                    return chip;
                }));
        }
        // A list with no entries leaves its content null and so collapses.
        _recent.Visibility = _recent.Content is null ? Visibility.Collapsed : Visibility.Visible;
        _favorites.Visibility = _favorites.Content is null ? Visibility.Collapsed : Visibility.Visible;
        _secondaryScroll.ScrollToEnd();
    }

    IEnumerable<(string Number, string? Name)> RecentNumbers()
    {
        // One set spans both sources, so each number shows once, taking its name from the engine's
        // recents when it appears there first; entries with a monitor name are skipped.
        var seen = new HashSet<string>();
        foreach (var c in _shell.Host.Engine?.Recent ?? [])
            if (!VelreVan.Board.MonitorText.IsMonitorName(c.Name, Ui.SelfServe.SsText.T) && seen.Add(c.Number)) yield return (c.Number, c.Name);
        foreach (var l in _shell.Data.Log?.Items ?? [])
        {
            // Without a peer number an outbound entry uses the callee's number or extension and an
            // inbound one the caller's; example: an inbound call from extension "204" with no
            // number gives "204".
            var number = l.PeerNumber ?? (l.Direction == "outbound" ? l.To.Number ?? l.To.Extension : l.From.Number ?? l.From.Extension);
            if (number is not null && seen.Add(number)) yield return (number, l.PeerName ?? _shell.Data.NameOf(number));
        }
    }
}
