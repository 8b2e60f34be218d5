using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.LocalSip;
using VelreVan.Platform;
using VelreVan.Strings;
using VelreVan.Ui.Ring;
using VelreVan.Ui.Settings;
using VelreVan.Ui.SipMode;
using VelreVan.Ui.Tasks;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
///     The contacts screen: one tab per source (this phone's colleagues, your own contacts, the Windows address book)
///     and one search over them; while searching, matches from the other sources are listed under the tab's own.
/// </summary>
public sealed class ContactsView : UserControl, IScreenHeader
{
    private const string TabId = "contacts_tab_";
    private readonly PhoneShell _shell;
    private readonly ContactsHub _hub;
    private readonly IReadOnlyList<ContactSource> _sources;
    private readonly ContentControl _tabs;
    private readonly SearchBox _search;
    private readonly StackPanel _head;
    private readonly ContentControl _boardHost;
    private readonly StackPanel _list;

    /// <summary>The tab on show; colleagues until another is picked.</summary>
    private ContactSource _source;

    private bool _loadingBook;

    /// <summary>The directory board that carried the last frame. Kept across re-renders so the reconstruction and a filter that changes nothing leave the lamps painted.</summary>
    private BlfView? _board;

    /// <summary>Whether <see cref="_board" /> was built with the local store available; a change builds a new board.</summary>
    private bool _boardLocal;

    public ContactsView(PhoneShell shell)
    {
        _shell = shell;
        _hub = ContactsHub.Of(shell);
        // The tab set is fixed from the book access at construction; a later grant does not add or
        // remove tabs here.
        _sources = ContactSources.Tabs(_hub.Book.Access());
        _tabs = new ContentControl();
        RenderTabs();

        _search = new SearchBox { Margin = new Thickness(0, 10, 0, 6) }.TestId("contacts_search");
        _search.Placeholder = PhoneStrings.WorkSearchContacts;
        // Every change of the search text re-renders the list, so the search follows each
        // keystroke.
        System.ComponentModel.DependencyPropertyDescriptor
            .FromProperty(SearchBox.TextProperty, typeof(SearchBox))
            .AddValueChanged(_search, (_, _) => RenderList());

        _head = new StackPanel();
        _boardHost = new ContentControl { Focusable = false };
        _list = new StackPanel();

        // The tabs and the search sit in a band that does not scroll; the list scrolls under it.
        var band = new StackPanel { Children = { _tabs, new StackPanel { Margin = new Thickness(16, 0, 16, 0), Children = { _search } } } };
        DockPanel.SetDock(band, Dock.Top);
        Content = new DockPanel
        {
            Children =
            {
                band,
                new ScrollViewer
                {
                    Focusable = false,
                    VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                    HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                    Content = new Border
                    {
                        Padding = new Thickness(8, 0, 12, 16),
                        Child = new StackPanel { Children = { _head, _boardHost, _list } },
                    },
                },
            },
        };
        Loaded += (_, _) =>
        {
            shell.Data.Changed += OnData;
            _hub.MineChanged += OnData;
            // A changed colleague order or a change on the lines repaints the list.
            ColleagueOrderUi.Changed += RenderList;
            RingHub.Of(shell).LinesChanged += RenderList;
            // The list renders at once from what is on hand. The directory refresh is not awaited;
            // its result arrives through Data.Changed.
            OnData();
            shell.Data.RefreshDirectoryAsync();
        };
        // Loaded and Unloaded can fire more than once for the same view. Every handler added on
        // Loaded is removed here, so no handler is ever added twice. The static
        // ColleagueOrderUi.Changed would otherwise keep a detached view alive and re-rendering.
        Unloaded += (_, _) =>
        {
            shell.Data.Changed -= OnData;
            _hub.MineChanged -= OnData;
            ColleagueOrderUi.Changed -= RenderList;
            RingHub.Of(shell).LinesChanged -= RenderList;
        };
    }

    public PhoneScreen Screen => PhoneScreen.Contacts;

    /// <summary>Its one verb stays in the header; the sources sit in the tab strip, not inside the scroll.</summary>
    public Action? HeaderAction(PhoneScreenAction a) => a.Action == "settings" ? _shell.OpenSettings : null;

    private void OnData() => RenderList();

    /// <summary>One tab per source, in one row.</summary>
    private void RenderTabs()
    {
        // A single row with one column per source gives every tab the same width.
        var row = new UniformGrid { Rows = 1, Columns = _sources.Count };
        for (var i = 0; i < _sources.Count; i++)
        {
            var s = _sources[i];
            // s is declared inside the loop, so each tab's click handler selects its own source.
            // Capturing i would leave every handler reading the final value of i. The id suffix
            // gives contacts_tab_0, contacts_tab_1 and so on.
            row.Children.Add(PhoneChips.Tab(Label(s), s == _source, TabId + i, "contacts-source", () => Select(s)));
        }

        _tabs.Content = row;
    }

    private void Select(ContactSource s)
    {
        // Picking the tab already on show does nothing and skips the re-render.
        if (s == _source) return;
        _source = s;
        RenderTabs();
        OnData();
    }

    public static string Label(ContactSource s) => s switch
    {
        ContactSource.Mine => PhoneStrings.WorkTabMyContacts,
        ContactSource.Phone => PhoneStrings.WinTabWindowsContacts,
        _ => PhoneStrings.ContactsColleagues,
    };

    private void RenderList()
    {
        // A null or whitespace-only search counts as no search; every length check below relies on
        // this.
        var q = _search.Text?.Trim() ?? "";

        // Rebuilt in place, keeping focus where it was.
        FocusKeeper.Rebuild(_list, () =>
        {
            _list.Children.Clear();
            _head.Children.Clear();
            // The board is detached on other tabs but _board is kept, so returning to colleagues
            // reuses the same instance.
            if (_source != ContactSource.Colleagues) _boardHost.Content = null;
            switch (_source)
            {
                case ContactSource.Mine: RenderMine(q); break;
                case ContactSource.Phone: RenderBook(q); break;
                default: RenderColleagues(q); break;
            }

            // This runs after the tab's own content, so matches from other sources are always
            // listed beneath it.
            AppendOtherSources(q);
        });
    }

    /// <summary>This phone's own roster — the shared BLF widget, lamps read from the directory snapshot, a row that opens the colleague's menu.</summary>
    private void RenderColleagues(string q)
    {
        var (dir, refreshing) = RingHub.Of(_shell).DirectoryView();
        var pa = _shell.Host.PaData.Directory;
        // The source caption shows only with a directory on hand and a source other than null or
        // "cloud".
        if (pa is not null && _shell.Data.DirectorySource is not (null or "cloud"))
            _head.Children.Add(Pad(Kit.Caption(pa.FromCache
                                                   ? PhoneStrings.PaSourceCache + " · " + PhoneStrings.PaDataAge(Kit.Duration(TimeSpan.FromMilliseconds(Math.Max(0,
                                                       DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - pa.Snapshot.AtMs))))
                                                   : PhoneStrings.PaSourcePbx).TestId("contacts_source")));
        else if (Freshness.Line(_shell.Data.DirectoryNote, 2) is { } foot)
            _head.Children.Add(Pad(foot));

        if (dir is null) // no directory yet: loading, or the reason it failed
        {
            _boardHost.Content = null; // the shared board's lamps have no business behind the stand-in
            _head.Children.Add(new StackPanel().TestId("contacts_colleagues").With(Loading));
            return;
        }

        // Live is a nullable bool here. Only an explicit false, with no refresh running, adds the
        // caption; null does not.
        if (dir.Live is false && !refreshing)
            _head.Children.Add(Pad(Kit.Caption(PhoneStrings.UpdatingStatuses)));

        // The board takes this flag at construction, so a flip forces a new board below.
        var local = _shell.Host.Local.Store.Any();
        // Reused across frames so an update repaints the cards in place; rebuilt only when the local store's
        // availability flips, because that is handed over at construction.
        if (_board is null || local != _boardLocal)
        {
            _board = CreateBoard(local);
            _boardLocal = local;
        }

        // When the board is not yet the host's content, it is attached. When it already is, Render
        // repaints it in place, so the lamps stay on the same cards.
        if (!ReferenceEquals(_boardHost.Content, _board)) _boardHost.Content = _board;
        else _board.Render();
    }

    /// <summary>This phone's colleagues in a fresh <see cref="BlfView" />.</summary>
    private BlfView CreateBoard(bool local) =>
        new BlfView(_shell.Host, ColleagueLamps, local, p => _shell.Pages.Push(p), (n, l) => BlfPage.Dial(_shell, this, n, l), new BlfBoardOptions
        {
            Embedded = true, // the tab's <see cref="ScrollViewer" /> carries the page
            KindsId = PhoneUiElements.Id(PhoneUiElement.ContactsKindFilters),
            FilterId = f => f switch
            {
                LampFilter.InCall => PhoneUiElements.Id(PhoneUiElement.ContactsInCallFilter),
                LampFilter.People => PhoneUiElements.Id(PhoneUiElement.ContactsKindFilters),
                LampFilter.Services => "contacts_filter_service",
                _ => "contacts_filter_" + f.ToString().ToLowerInvariant(),
            },
            Query = () => _search.Text,
            // Each filter follows the visibility of its element in the current mode.
            FilterShown = f => f switch
            {
                LampFilter.Devices or LampFilter.Services => _shell.View.Visible(PhoneUiElement.ContactsKindFilters),
                LampFilter.InCall => _shell.View.Visible(PhoneUiElement.ContactsInCallFilter),
                // Only with a directory that is live or being refreshed.
                LampFilter.People => RingHub.Of(_shell).DirectoryView() is ({ } d, var refreshing) && (d.Live is not false || refreshing),
                _ => true,
            },
            Trailing = Trailing,
            // Rows and menus come from the directory entry behind the lamp; without one the board keeps its own.
            GarvoraRow = (r, cmds) => Entry(r.Target) is { } e
                ? ColleagueRow.Build(_shell, e, false, IsFavorite(e), MenuOf(e, cmds)) as FrameworkElement
                : null,
            GarvoraMenu = (r, cmds) => Entry(r.Target) is { } e ? MenuOf(e, cmds) : null,
            Empty = EmptyBoard,
        }).TestId("contacts_colleagues");

    /// <summary>
    ///     The phone's colleagues in order: favourites first, then you, people before other kinds, then the learned
    ///     order (see <see cref="ColleagueOrder" /> / <see cref="ColleagueOrderUi" />).
    /// </summary>
    private IReadOnlyList<LampRow> ColleagueLamps()
    {
        var dir = RingHub.Of(_shell).DirectoryView().Directory;
        if (dir is null) return [];
        // With no Sub there are no favourites. Extensions are compared ordinally, so they must
        // match exactly.
        var favs = _shell.Host.Sub is { } sub ? _shell.Host.Prefs.Favorites(sub).ToHashSet(StringComparer.Ordinal) : [];
        var rank = ColleagueOrder.Rank(ColleagueOrderUi.Order(_shell.Host), dir.Items.Select(e => e.Extension).ToList());
        // The sort keys in turn: favourites (0) before others (1), the entry marked Me first,
        // people before other kinds, then the learned rank. Unranked extensions go last at
        // int.MaxValue. OrderBy is stable, so remaining ties keep directory order. Example: a
        // favourite non-person entry sorts ahead of a non-favourite Me entry.
        return LampBoard.FromDirectory(
            dir.Items.OrderBy(e => favs.Contains(e.Extension) ? 0 : 1).ThenByDescending(e => e.Me).ThenBy(e => e.Kind != "person" ? 1 : 0)
               .ThenBy(e => rank.TryGetValue(e.Extension, out var at) ? at : int.MaxValue), "", true);
    }

    /// <summary>The directory's row for this extension — kind and ringtone live there, not on the lamp.</summary>
    private PhoneDirectoryEntry? Entry(string @extension) =>
        RingHub.Of(_shell).DirectoryView().Directory?.Items.FirstOrDefault(e => e.Extension == @extension);

    private bool IsFavorite(PhoneDirectoryEntry e) => _shell.Host.Sub is { } s && _shell.Host.Prefs.Favorites(s).Contains(e.Extension);

    /// <summary>
    ///     The colleague's own menu with the lamp's commands (all but call) inserted after its first item, so every
    ///     surface the colleague shows on carries <c>colleague_{ext}-menu-…</c> alike.
    /// </summary>
    private ContextMenu MenuOf(PhoneDirectoryEntry e, IReadOnlyList<RowAction> lamp)
    {
        var menu = ColleagueRow.MenuFor(_shell, e);
        // The lamp commands go in after the first item, or at the top when the menu is empty. at++
        // keeps them in the lamp's own order.
        var at = Math.Min(1, menu.Items.Count);
        foreach (var a in lamp.Where(a => a.Id != "call"))
        {
            var item = new MenuItem { Header = a.Label }.TestId($"colleague_{e.Extension}-menu-{a.Id}");
            item.Click += (_, _) => a.Run();
            menu.Items.Insert(at++, item);
        }

        return menu;
    }

    private IEnumerable<UIElement> Trailing()
    {
        if (ConferenceRooms.HasRooms(_shell.Data.Directory))
            yield return PhoneChips.Assist(PhoneStrings.ContactsConferences, "contacts", PhoneUiElements.Id(PhoneUiElement.ContactsConferences),
                                          () => ConferencesUi.OpenAsync(_shell)).With(c => c.Margin = new Thickness(8, 0, 0, 0));
        yield return PhoneChips.Assist(PhoneStrings.SaBlfFullScreen, "contacts", "contacts_blf", () => _shell.Pages.Push(new BlfPage(_shell)))
                               .With(c => c.Margin = new Thickness(8, 0, 0, 0));
    }

    /// <summary>Either this desk's own roster is empty, or the search threw everyone out — say which, with a way out the second time.</summary>
    private UIElement EmptyBoard(string q, bool filtered)
    {
        var panel = new StackPanel
        {
            HorizontalAlignment = HorizontalAlignment.Center,
            Margin = new Thickness(0, 24, 0, 0),
        };
        // "No colleagues" appears only with no query, no active filter and an empty directory;
        // anything else reads as "nobody found".
        var nobody = q.Length == 0 && !filtered && (RingHub.Of(_shell).DirectoryView().Directory?.Items.Count ?? 0) == 0;
        panel.Children.Add(new EmptyState { Title = nobody ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound });
        // Clearing the search is offered only when there is a query to clear.
        if (q.Length > 0)
        {
            var clear = Kit.TextButton(PhoneStrings.ClearSearch, "contacts_clear_search", () => _search.Clear());
            clear.HorizontalAlignment = HorizontalAlignment.Center;
            panel.Children.Add(clear);
        }

        return panel;
    }

    private static T Pad<T>(T e) where T : FrameworkElement =>
        e.With(x => x.Margin = new Thickness(8, 2, 8, 2));

    /// <summary>The my-contacts pile, one shared row, a menu per row — edit is two clicks away, like everywhere else.</summary>
    private void RenderMine(string q)
    {
        var stack = new StackPanel().TestId("contacts_my");
        _list.Children.Add(stack);
        stack.Children.Add(Pad(Kit.Caption(PhoneStrings.MyContactsHint).TestId("my_contacts_hint")));

        var add = Kit.Button("＋ " + PhoneStrings.AddContact, false, "my_contacts_add", () => EditAsync(null));
        add.Margin = new Thickness(8, 8, 0, 4);
        stack.Children.Add(add);

        // With no query every own contact is listed.
        var mine = _hub.Mine.Where(c => q.Length == 0 || ContactSearch.Matches(q, MyContacts.SearchItem(c))).ToList();
        if (mine.Count == 0)
        {
            // With no query, an empty list is titled with the source's own name.
            stack.Children.Add(new EmptyState { Title = q.Length == 0 ? PhoneStrings.ContactSourceMine : PhoneStrings.NobodyFound });
            return;
        }

        foreach (var c in mine)
        {
            // Example: numbers 201 and 202 with description Desk give "201 · 202 · Desk"; with no
            // description the trailing part is left off.
            var title = string.Join(" · ", c.Numbers) + (c.Description.Length > 0 ? " · " + c.Description : "");
            var menu = MineMenu(c);
            UIElement row = ContactRow(Kit.Avatar(c.Name, c.Number, 40), c.Name, title, "my_contact_row", c.Name,
                PhoneChips.RoundCall(PhoneStrings.Call, "my_contact_call", () => _shell.Dial(c.Number, c.Name), 48), menu);
            // Swipes: call one way, edit the other, as the gesture settings allow.
            var g = _shell.Host.Prefs.Gestures;
            var mine2 = new SwipeRules.Item(true, null, "my", false, null, false, false);
            // Each swipe action exists only when the gesture rules return one for that direction;
            // otherwise null goes to Wrap.
            var call = SwipeRules.Action(SwipeRules.ListKind.Contacts, SwipeDir.Start, mine2, g) is not null
                ? new RowAction("call", PhoneStrings.Call, () => _shell.Dial(c.Number, c.Name))
                : null;
            var edit = SwipeRules.Action(SwipeRules.ListKind.Contacts, SwipeDir.End, mine2, g) is not null
                ? new RowAction("edit", PhoneStrings.Edit, () => EditAsync(c))
                : null;
            // The contact id is appended so each row's id is distinct.
            stack.Children.Add(RowActions.Wrap((FrameworkElement)row, PhoneUiElement.ContactsSwipeActions.Id() + "-" + c.Id, c.Name, call, edit, g));
        }
    }

    /// <summary>The number card, a call per number, copy, open in, task, edit and delete.</summary>
    private ContextMenu MineMenu(MyContact c)
    {
        var menu = new ContextMenu();
        if (NumberCardHub.MenuItem(_shell, c.Number, c.Name, null) is { } card) menu.Items.Add(card);
        foreach (var n in c.Numbers)
        {
            var callItem = new MenuItem { Header = PhoneStrings.Call + " " + n };
            // foreach gives each iteration a fresh n, so every item dials its own number.
            callItem.Click += (_, _) => _shell.Dial(n, c.Name);
            menu.Items.Add(callItem);
        }

        var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
        copy.Click += (_, _) => Copy(_shell, c.Number);
        menu.Items.Add(copy);
        if (OpenInMenu.MenuItem(_shell, c.Number, null) is { } inMenu) menu.Items.Add(inMenu);
        if (TaskForms.MenuItem(_shell, c.Number, c.Name, null) is { } taskItem) menu.Items.Add(taskItem);
        var editItem = new MenuItem { Header = PhoneStrings.Edit };
        editItem.Click += (_, _) => EditAsync(c);
        menu.Items.Add(editItem);
        // Deleting takes one tap with no confirmation; the toast offers the undo instead.
        var delete = new MenuItem { Header = PhoneStrings.Delete };
        delete.Click += (_, _) =>
        {
            _hub.DeleteMine(c.Id);
            // The undo hands the captured record back to SaveMine, with the same id it had before
            // deletion.
            GarvoraToasts.Show(_shell, PhoneStrings.ContactDeleted, PhoneStrings.Undo, () => _hub.SaveMine(c));
        };
        menu.Items.Add(delete);
        return menu;
    }

    /// <summary><paramref name="c" /> is <c>null</c> for a brand-new contact.</summary>
    private async Task EditAsync(MyContact? c)
    {
        var name = new TextBox { Text = c?.Name ?? "", MaxLength = 200, MinHeight = 32 }.TestId("my_contact_name");
        var number = new TextBox { Text = c?.Number ?? "", MaxLength = 64, MinHeight = 32 }.TestId("my_contact_number");
        var second = new TextBox { Text = c?.SecondaryNumber ?? "", MaxLength = 64, MinHeight = 32 }.TestId("my_contact_number2");
        var description = new TextBox { Text = c?.Description ?? "", MaxLength = 2000, MinHeight = 64, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap }.TestId(PhoneUiElement.ContactsMyDescription.Id());

        var panel = new StackPanel();
        foreach (var (label, box) in new[]
                 {
                     (PhoneStrings.SettingsContactName, name), (PhoneStrings.SettingsContactNumber, number),
                     (PhoneStrings.SettingsContactSecondNumber, second), (PhoneStrings.ContactDescription, description),
                 })
        {
            panel.Children.Add(Kit.Caption(label, 8));
            AutomationProperties.SetName(box, label);
            panel.Children.Add(box);
        }

        var dlg = new GarvoraDialog
        {
            Title = c is null ? PhoneStrings.SettingsNewContact : PhoneStrings.SettingsContactTitle,
            Content = panel,
            PrimaryText = PhoneStrings.Save,
            SecondaryText = PhoneStrings.Cancel,
        };
        // false and null (a dismissed dialog) both count as cancel, and nothing is saved.
        if (await GarvoraDialogs.ShowAsync(_shell, dlg) is not true) return;
        // This check runs after the dialog has closed. A blank name or number saves nothing and
        // the typed text is gone; only the toast remains.
        if (name.Text.Trim().Length == 0 || number.Text.Trim().Length == 0)
        {
            GarvoraToasts.Show(_shell, PhoneStrings.NameRequired);
            return;
        }

        // An edit passes c's id back, so SaveMine receives the existing id. Every field is trimmed
        // before saving.
        _hub.SaveMine(new MyContact(c?.Id ?? "", name.Text.Trim(), number.Text.Trim(), second.Text.Trim(), description.Text.Trim()));
    }

    private void RenderBook(string q)
    {
        var list = new StackPanel().TestId("contacts_phonebook");
        _list.Children.Add(list);
        var access = _hub.Book.Access();

        // Without Windows' grant the tab shows how to get one: ask, or open the settings after a no.
        if (access != PhoneBookAccess.Allowed)
        {
            var gate = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
            gate.Children.Add(Kit.Text(PhoneStrings.WinTabWindowsContacts, "Garvora.Text.Section"));
            // Only Ask offers the Allow button. Any other state short of Granted shows the denied
            // text and the settings button.
            if (access == PhoneBookAccess.Ask)
                gate.Children.Add(Kit.Button(PhoneStrings.Allow, true, "phonebook_allow", () => AllowAsync()));
            else
            {
                gate.Children.Add(Kit.Caption(PhoneStrings.WorkPhoneBookDenied, 4));
                gate.Children.Add(Kit.Button(PhoneStrings.OpenSettings, false, "phonebook_settings", WindowsContactBook.OpenSettings)
                                     .With(x => x.Margin = new Thickness(0, 8, 0, 0)));
            }

            list.Children.Add(Kit.Card(gate, 0).TestId(PhoneUiElement.ContactsPhoneBookAccess.Id()));
            return;
        }

        var items = _hub.Book.Items;
        if (items is null)
        {
            list.Children.Add(new LoadingBox());
            LoadBook(); // OnData re-renders when this lands
            return;
        }

        var hits = items.Where(i => q.Length == 0 || ContactSearch.Matches(q, i)).ToList();
        if (hits.Count == 0)
        {
            list.Children.Add(new EmptyState { Title = PhoneStrings.NobodyFound });
            return;
        }

        foreach (var c in hits)
        {
            // Every book item is expected to carry at least one number; an empty Numbers list
            // throws here.
            var number = c.Numbers[0]; // the call button takes the first number; the others are still one tap away in the menu
            var menu = new ContextMenu();
            foreach (var n in c.Numbers)
            {
                var callItem = new MenuItem { Header = PhoneStrings.Call + " " + n };
                callItem.Click += (_, _) => _shell.Dial(n, c.Name);
                menu.Items.Add(callItem);
            }

            var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
            copy.Click += (_, _) => Copy(_shell, number);
            menu.Items.Add(copy);
            if (OpenInMenu.MenuItem(_shell, number, null) is { } inMenu) menu.Items.Add(inMenu);

            list.Children.Add(ContactRow(Kit.Avatar(c.Name, number, 40), c.Name, string.Join(" · ", c.Numbers),
                "phonebook_row", c.Name, PhoneChips.RoundCall(PhoneStrings.Call, "phonebook_call", () => _shell.Dial(number, c.Name), 48), menu));
        }
    }

    /// <summary>Asks Windows for access; on a yes the book is loaded straight away.</summary>
    private async Task AllowAsync()
    {
        // OnData runs whatever the answer, so a refusal re-renders into the denied state too.
        if (await _hub.Book.RequestAsync() == PhoneBookAccess.Allowed) await _hub.Book.LoadAsync(true);
        OnData();
    }

    private void LoadBook()
    {
        // Renders during a load call this again; the flag makes sure only one load is started at a
        // time.
        if (_loadingBook) return;
        _loadingBook = true;
        // The load runs off the UI thread. The flag reset and re-render are marshalled back
        // through the Dispatcher, so both run on the UI thread that reads them.
        _ = Task.Run(async () =>
        {
            var loaded = false;
            try
            {
                await _hub.Book.LoadAsync(false);
                loaded = true;
            }
            finally
            {
                await _shell.Dispatcher.InvokeAsync(() =>
                {
                    _loadingBook = false;
                    if (loaded) OnData();
                });
            }
        });
    }

    /// <summary>While searching, up to three matches from the other sources, each opening its own tab.</summary>
    private void AppendOtherSources(string q)
    {
        if (q.Length == 0) return;
        var access = _hub.Book.Access();
        // The book load is started even from another tab, so once it lands the next render can
        // include book matches.
        if (ContactSources.BookSearchable(access) && _hub.Book.Items is null) LoadBook(); // OnData re-renders
        // The address book joins in only when it can be searched.
        var other = ContactSearch.OtherSources(q, _source, ContactSearch.Colleagues(_shell.Data.Directory),
            _hub.Mine.Select(MyContacts.SearchItem).ToList(),
            ContactSources.BookSearchable(access) ? _hub.Book.Items : null, 3);
        if (other.Count == 0) return;

        var section = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        section.Children.Add(new Separator());
        section.Children.Add(Pad(Kit.Label(PhoneStrings.ContactsOtherSources, 4)));
        foreach (var hit in other)
        {
            var label = Label(hit.Source);
            // An item with no numbers shows and dials an empty number. A nameless item shows its
            // number as its name.
            var number = hit.Item.Numbers.FirstOrDefault() ?? "";
            var name = hit.Item.Name.Length > 0 ? hit.Item.Name : number;
            var to = hit.Source;
            // The row opens its tab and still dials with one tap.
            var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 6, 0, 6) };
            content.Children.Add(Kit.Text(name, "Garvora.Text.Title"));
            content.Children.Add(Kit.Caption($"{label} · {number}"));
            var grid = new Grid { MinHeight = 56 };
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            grid.Children.Add(content);
            var call = PhoneChips.RoundCall(PhoneStrings.Call, "contacts-other-call", () => _shell.Dial(number, hit.Item.Name), 44);
            Grid.SetColumn(call, 1);
            grid.Children.Add(call);
            // A click on the row switches to the hit's tab. The call button inside the row dials
            // straight away.
            var row = CallsView.Clickable(grid, "contacts-other-row", name + ", " + label,
                () => Select(to));
            row.ToolTip = label;
            section.Children.Add(row);
        }

        _list.Children.Add(section.TestId(PhoneUiElement.ContactsOtherSources.Id()));
    }

    /// <summary>
    ///     Avatar + title + subtitle + one call button + a more button; shared by the my-contacts and phone-book lists
    ///     (the directory has its own row). The whole row opens the menu, and so does a right click.
    /// </summary>
    private static UIElement ContactRow(UIElement avatar, string title, string subtitle, string testId, string name, Button call, ContextMenu menu)
    {
        var grid = new Grid { MinHeight = 64 };
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // call
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto }); // ⋯

        ((FrameworkElement)avatar).Margin = new Thickness(8, 0, 4, 0);
        grid.Children.Add(avatar);

        var content = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 8, 0, 8) };
        var headline = Kit.Text(title, "Garvora.Text.Title");
        headline.TextTrimming = TextTrimming.CharacterEllipsis;
        headline.TextWrapping = TextWrapping.NoWrap;
        content.Children.Add(headline);
        if (subtitle.Length > 0) content.Children.Add(Kit.Caption(subtitle));
        Grid.SetColumn(content, 1);
        grid.Children.Add(content);

        Grid.SetColumn(call, 2);
        grid.Children.Add(call);

        var more = ColleagueRow.MoreButton(menu);
        Grid.SetColumn(more, 3);
        grid.Children.Add(more);

        // A left click anywhere on the row opens the same menu, anchored to the grid.
        var row = CallsView.Clickable(grid, testId, name, () => ColleagueRow.Open(menu, grid));
        row.ContextMenu = menu;
        return row;
    }

    internal static void Copy(PhoneShell shell, string number)
    {
        Clipboard.SetText(number);
        // The toast comes after SetText, so it appears only once the clipboard write has returned.
        GarvoraToasts.Show(shell, PhoneStrings.NumberCopied);
    }

    /// <summary>
    /// Shows a failure after an error or while offline, otherwise a spinner.
    /// </summary>
    private void Loading(StackPanel p) => p.Children.Add(_shell.Data.LastError is not null || _shell.Data.Offline ? new EmptyState { Title = PhoneStrings.LoadFailed } : new LoadingBox());
}
