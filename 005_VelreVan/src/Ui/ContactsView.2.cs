/*
 * Builds the contacts screen: a row of source tabs, then a search box and a filter bar, then one
 * scrolling list that is rebuilt for the selected source (own contacts, the phone book, or the
 * colleague directory). Search text changes call RenderList directly. Tab switches, filter chips
 * and data events go through OnData, which also rebuilds the filter bar. Event subscriptions to
 * the shell, hubs and the colleague order are attached on Loaded and detached on Unloaded. While a
 * search is active, matches from the other sources are added below the list, and clicking one
 * switches to its tab. The phone book is loaded on a background thread at most once at a time, and
 * the view re-renders on the dispatcher when the load finishes.
 */
using System.ComponentModel;
using System.Windows.Automation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using VelreVan.Api;
using VelreVan.Contacts;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Kontakty — záložky zdrojů na vrchu, hledání pod nimi a pak jen jeden seznam.
/// </summary>
public sealed class ContactsView : UserControl, IScreenHeader
{
	private readonly PhoneShell _shell;
	private readonly ContactsHub _hub;
	/// <summary>
	/// The tab list is computed once in the constructor from the book access at that moment, so
	/// later access changes do not add or remove tabs.
	/// </summary>
	private readonly IReadOnlyList<ContactSource> _sources;
	/// <summary>
	/// Holds the enum's default value until Select is called, and is compared by RenderTabs to
	/// highlight the active tab.
	/// </summary>
	private ContactSource _source;

	/// <summary>
	/// InCall and Free are toggle chips that fall back to All when clicked again. Free is offered
	/// only while the directory is live.
	/// </summary>
	private enum ColleagueFilter { All, People, Service, InCall, Free }
	private ColleagueFilter _filter;
	/// <summary>
	/// Prefix for tab test ids, combined with the tab index, e.g. "contacts_tab_0".
	/// </summary>
	private const string TabId = "contacts_tab_";

	private readonly ContentControl _tabs = new();
	private readonly SearchBox _search = new() { Margin = new Thickness(0, 10, 0, 6) };
	private readonly ContentControl _filters = new();
	private readonly StackPanel _list = new();
	/// <summary>
	/// Set while a background phone book load is running, so repeated renders do not start a second
	/// load. It is cleared on the dispatcher when the load ends.
	/// </summary>
	private bool _loadingBook;

	public ContactsView(PhoneShell shell)
	{
		_shell = shell;
		_hub = ContactsHub.Of(shell);
		_sources = ContactSources.Tabs(_hub.Book.Access());
		RenderTabs();
		_search.TestId("contacts_search");
		_search.Placeholder = PhoneStrings.WorkSearchContacts;
		// Every text change rebuilds only the list. The filter bar does not depend on the query.
		DependencyPropertyDescriptor.FromProperty(SearchBox.TextProperty, typeof(SearchBox))
			.AddValueChanged(_search, (_, _) => RenderList());

		var header = new StackPanel();
		header.Children.Add(_tabs);
		header.Children.Add(new StackPanel { Margin = new Thickness(16, 0, 16, 0), Children = { _search, _filters } });

		var scroll = new DockPanel();
		// The header is docked to the top and the ScrollViewer, added last, fills the rest, so
		// only the list scrolls.
		DockPanel.SetDock(header, Dock.Top);
		scroll.Children.Add(header);
		scroll.Children.Add(new ScrollViewer
		{
			Focusable = false,
			VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
			HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
			Content = new Border { Padding = new Thickness(8, 0, 12, 16), Child = _list },
		});
		Content = scroll;

		// Handlers are attached here and removed in Unloaded, so the static
		// ColleagueOrderUi.Changed event and the shared hubs stop calling into a view that has
		// left the tree.
		Loaded += (_, _) =>
		{
			_shell.Data.Changed += OnData;
			_hub.MineChanged += OnData;
			ColleagueOrderUi.Changed += RenderList;
			Ring.RingHub.Of(shell).LinesChanged += RenderList;
			// Renders the current data right away, then starts a directory refresh without
			// awaiting it. Its result comes back through Data.Changed.
			OnData();
			_ = _shell.Data.RefreshDirectoryAsync();
		};
		Unloaded += (_, _) =>
		{
			_shell.Data.Changed -= OnData;
			_hub.MineChanged -= OnData;
			ColleagueOrderUi.Changed -= RenderList;
			Ring.RingHub.Of(shell).LinesChanged -= RenderList;
		};
	}

	public PhoneScreen Screen => PhoneScreen.Contacts;
	/// <summary>
	/// Only the "settings" header action is handled. Any other action yields null.
	/// </summary>
	public Action? HeaderAction(PhoneScreenAction a) => a.Action == "settings" ? _shell.OpenSettings : null;

	private void OnData()
	{
		// The filter bar depends on the source and on directory liveness, so it is rebuilt
		// together with the list.
		RenderFilters();
		RenderList();
	}

	private void RenderTabs()
	{
		// One row with one equal-width column per source. The whole grid is replaced so the
		// highlighted tab follows _source.
		var grid = new UniformGrid { Rows = 1, Columns = _sources.Count };
		for (var i = 0; i < _sources.Count; i++)
		{
			var s = _sources[i];
			grid.Children.Add(PhoneChips.Tab(Label(s), s == _source, TabId + i, "contacts-source", () => Select(s)));
		}
		_tabs.Content = grid;
	}

	private void Select(ContactSource s)
	{
		// Reselecting the current tab does nothing. Otherwise the tabs are redrawn to move the
		// highlight and OnData rebuilds the filters and the list.
		if (s == _source) return;
		_source = s;
		RenderTabs();
		OnData();
	}

	/// <summary>
	/// Any source other than Mine or Book gets the colleagues label, matching the default branch in
	/// RenderList.
	/// </summary>
	public static string Label(ContactSource s) => s switch
	{
		ContactSource.Mine => PhoneStrings.WorkTabMyContacts,
		ContactSource.Book => PhoneStrings.WinTabWindowsContacts,
		_ => PhoneStrings.ContactsColleagues,
	};

	private void RenderList()
	{
		// A null text counts as empty, and trimming makes a whitespace-only query count as no
		// search.
		var q = _search.Text?.Trim() ?? "";
		FocusKeeper.Rebuild(_list, () =>
		{
			// The list is cleared and refilled in full, and other-source hits are appended after
			// the main section.
			_list.Children.Clear();
			switch (_source)
			{
				case ContactSource.Mine: RenderMine(q); break;
				case ContactSource.Book: RenderBook(q); break;
				default: RenderColleagues(q); break;
			}
			AppendOtherSources(q);
		});
	}

	private void RenderFilters()
	{
		// Cleared first, so every tab except Colleagues ends up with no filter bar.
		_filters.Content = null;
		if (_source != ContactSource.Colleagues) return;
		var prefs = _shell.View;
		var (dir, authed) = Ring.RingHub.Of(_shell).DirectoryView();
		// The directory counts as live when it exists and is not explicitly marked not live, or
		// when the user is authed. A Live value of null counts as live.
		var live = dir is not null && (dir.Live != false || authed);
		// When the Free chip is not offered, an active Free filter is reset to All so the list is
		// not narrowed by a chip the user cannot see.
		if (!live && _filter == ColleagueFilter.Free) _filter = ColleagueFilter.All;
		var chips = new List<UIElement>();
		if (prefs.Visible(PhoneUiElement.ContactsFilter, true, true))
		{
			// Skupiny druhu, bez nadpisu.
			var scopes = new StackPanel { Orientation = Orientation.Horizontal };
			scopes.Children.Add(Filter(PhoneStrings.FilterAll, ColleagueFilter.All, "contacts_filter_all"));
			scopes.Children.Add(Filter(PhoneStrings.FilterPeople, ColleagueFilter.People, "contacts_filter_people"));
			scopes.Children.Add(Filter(PhoneStrings.FilterService, ColleagueFilter.Service, "contacts_filter_service"));
			chips.Add(scopes.TestId(PhoneUiElements.Id(PhoneUiElement.ContactsFilter)));
		}
		if (prefs.Visible(PhoneUiElement.ContactsPresence, true, true))
			chips.Add(Filter(PhoneStrings.PresenceInCall, ColleagueFilter.InCall, PhoneUiElements.Id(PhoneUiElement.ContactsPresence), toggle: true));
		if (live) chips.Add(Filter(PhoneStrings.ContactsFree, ColleagueFilter.Free, PhoneUiElements.Id(PhoneUiElement.ContactsAvailable), toggle: true));
		// Konference se ukážou jen, když adresář obsahuje místnost.
		var bar = new DockPanel { Margin = new Thickness(0, 0, 0, 4) };
		if (ConferenceRooms.HasRooms(_shell.Data.Directory))
		{
			var conf = PhoneChips.Assist(PhoneStrings.ContactsConferences, "contacts", PhoneUiElements.Id(PhoneUiElement.Conferences),
				() => _ = ConferencesUi.OpenAsync(_shell));
			conf.Margin = new Thickness(8, 0, 0, 0);
			// The conferences chip is docked right and added before the chip row, because the last
			// child of a DockPanel fills the remaining space.
			DockPanel.SetDock(conf, Dock.Right);
			bar.Children.Add(conf);
		}
		bar.Children.Add(PhoneChips.Row(chips));

		_filters.Content = bar;
	}

	private void RenderColleagues(string q)
	{
		var list = new StackPanel().TestId("contacts_colleagues");
		_list.Children.Add(list);
		var (dir, authed) = Ring.RingHub.Of(_shell).DirectoryView();
		var directoryAtRequestedFilter = _shell.Host.PaData.Directory;
		// The source caption appears only when the host holds a directory and the data source is
		// set to something other than "cloud". Otherwise the freshness note is shown if there is
		// one.
		if (directoryAtRequestedFilter is not null && _shell.Data.DirectorySource is not (null or "cloud"))
		{
			// The cache age is clamped at zero. For example, now 10 000 ms with AtMs 12 000 gives
			// 0, not a negative duration.
			list.Children.Add(Pad(Kit.Caption(
				directoryAtRequestedFilter.FromCache
					? $"{PhoneStrings.PaSourceCache} · {PhoneStrings.PaDataAge(Kit.Duration(TimeSpan.FromMilliseconds(Math.Max(0L, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - directoryAtRequestedFilter.Snapshot.AtMs))))}"
					: PhoneStrings.PaSourcePbx).TestId("contacts_source")));
		}
		else if (Freshness.Line(_shell.Data.DirectoryNote) is { } note) list.Children.Add(Pad(note));
		// With no directory, an error or offline state shows a failure message, otherwise a
		// spinner. No rows are drawn.
		if (dir is null)
		{
			list.Children.Add(_shell.Data.LastError is not null || _shell.Data.Offline
				? new EmptyState { Title = PhoneStrings.LoadFailed }
				: new LoadingBox());
			return;
		}
		// This is the counterpart of the liveness test in RenderFilters: an explicitly not-live
		// directory without auth shows that statuses are still updating.
		if (dir.Live == false && !authed) list.Children.Add(Pad(Kit.Caption(PhoneStrings.UpdatingStatuses)));
		var prefs = _shell.Host.Prefs;
		var signInSub = _shell.Host.Sub;
		// Favourites exist only with a signed-in subject. Otherwise an empty ordinal set makes
		// every entry a non-favourite.
		var favs = signInSub is null ? new HashSet<string>(StringComparer.Ordinal) : prefs.Favorites(signInSub).ToHashSet(StringComparer.Ordinal);
		// Rank maps extensions to their position in the user's colleague order. Extensions missing
		// from it sort after all ranked ones (int.MaxValue).
		var rank = ColleagueOrder.Rank(ColleagueOrderUi.Order(_shell.Host), dir.Items.Select(e => e.Extension).ToList());
		// The name matches case-insensitively in the current culture, while the extension matches
		// as an ordinal substring. Sorting puts favourites first, then the own entry (Me true
		// sorts first), then people before services, then rank. So a favourite service line still
		// comes before a non-favourite person.
		var sorted = dir.Items.Where(e =>
				(_filter switch
				{
					ColleagueFilter.People => e.Kind == "person",
					ColleagueFilter.Service => e.Kind != "person",
					ColleagueFilter.InCall => e.InCall == true || e.Presence == "talking",
					ColleagueFilter.Free => e.Kind == "person" && e.Presence == "free",
					_ => true,
				}) && (q.Length == 0 || e.Name.Contains(q, StringComparison.CurrentCultureIgnoreCase)
					 || e.Extension.Contains(q, StringComparison.Ordinal)))
			.OrderBy(e => favs.Contains(e.Extension) ? 0 : 1)
			.ThenByDescending(e => e.Me)
			.ThenBy(e => e.Kind != "person")
			.ThenBy(e => rank.TryGetValue(e.Extension, out var r) ? r : int.MaxValue)
			.ToList();
		if (sorted.Count == 0)
		{
			var box = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 24, 0, 0) };
			// An empty directory says there are no colleagues. A directory whose entries were all
			// filtered out says nobody was found.
			box.Children.Add(new EmptyState { Title = dir.Items.Count == 0 ? PhoneStrings.NoColleagues : PhoneStrings.NobodyFound });
			if (q.Length > 0)
			{
				// Clearing the box raises the text change handler, which rebuilds the list.
				var clear = Kit.TextButton(PhoneStrings.ClearSearch, "contacts_clear_search", () => _search.Clear());
				clear.HorizontalAlignment = HorizontalAlignment.Center;
				box.Children.Add(clear);
			}
			list.Children.Add(box);
			return;
		}
		foreach (var e in sorted)
			list.Children.Add(ColleagueRow.Build(_shell, e, false, favs.Contains(e.Extension)));
	}

	/// <summary>
	/// Sets a standard margin and returns the same element, so it can wrap a constructor inline.
	/// </summary>
	private static T Pad<T>(T e) where T : FrameworkElement { e.Margin = new Thickness(8, 2, 8, 2); return e; }

	private void RenderMine(string q)
	{
		var list = new StackPanel().TestId("contacts_my");
		_list.Children.Add(list);
		// The hint and the add button are shown even when there are no contacts or no matches.
		list.Children.Add(Pad(Kit.Caption(PhoneStrings.MyContactsHint).TestId("my_contacts_hint")));
		var add = Kit.Button("＋ " + PhoneStrings.AddContact, false, "my_contacts_add", () => _ = EditAsync(null));
		add.Margin = new Thickness(8, 8, 0, 4);
		list.Children.Add(add);
		// Matching runs on the MyContacts.SearchItem projection, the same shape used for
		// other-source search.
		var items = _hub.Mine.Where(c => q.Length == 0 || ContactSearch.Matches(q, MyContacts.SearchItem(c))).ToList();
		if (items.Count == 0)
		{
			// Without a query, the empty state is titled with the source name. With a query, it
			// says nobody was found.
			list.Children.Add(new EmptyState { Title = q.Length == 0 ? PhoneStrings.ContactSourceMine : PhoneStrings.NobodyFound });
			return;
		}
		foreach (var c in items)
		{
			// The subtitle joins all numbers and the description. For example, numbers "100" and
			// "200" with description "desk" give "100 · 200 · desk".
			var title = string.Join(" · ", c.Numbers) + (c.Description.Length > 0 ? " · " + c.Description : "");
			var menu = MineMenu(c);
			list.Children.Add(ContactRow(Kit.Avatar(c.Name, c.Number, 40), c.Name, title, "my_contact_row", c.Name,
				PhoneChips.RoundCall(PhoneStrings.Call, "my_contact_call", () => _shell.Dial(c.Number, c.Name)), menu));
		}
	}

	private ContextMenu MineMenu(MyContact c)
	{
		var menu = new ContextMenu();
		// Optional entries (number card, task) are added only when their factory returns an item.
		// Both are added in their fixed positions in the menu.
		if (NumberCardHub.MenuItem(_shell, c.Number, c.Name, null) is { } card) menu.Items.Add(card);
		foreach (var n in c.Numbers)
		{
			var m = new MenuItem { Header = PhoneStrings.Call + " " + n };
			m.Click += (_, _) => _shell.Dial(n, c.Name);
			menu.Items.Add(m);
		}
		var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
		copy.Click += (_, _) => Copy(_shell, c.Number);
		menu.Items.Add(copy);
		if (Tasks.TaskForms.MenuItem(_shell, c.Number, c.Name, null) is { } task) menu.Items.Add(task);
		var edit = new MenuItem { Header = PhoneStrings.Edit };
		edit.Click += (_, _) => _ = EditAsync(c);
		menu.Items.Add(edit);
		var delete = new MenuItem { Header = PhoneStrings.Delete };
		delete.Click += (_, _) =>
		{
			_hub.DeleteMine(c.Id);
			// Deletion is immediate, and undo saves the captured contact back with its original
			// Id.
			GarvoraToasts.Show(_shell, PhoneStrings.ContactDeleted, PhoneStrings.Undo, () => _hub.SaveMine(c));
		};
		menu.Items.Add(delete);
		return menu;
	}

	/// <summary>
	/// A null contact means a new one, which is passed to SaveMine with an empty Id. An existing
	/// contact keeps its Id.
	/// </summary>
	private async Task EditAsync(MyContact? c)
	{
		var name = new TextBox { Text = c?.Name ?? "", MaxLength = 200, MinHeight = 32 }.TestId("my_contact_name");
		var number = new TextBox { Text = c?.Number ?? "", MaxLength = 64, MinHeight = 32 }.TestId("my_contact_number");
		var second = new TextBox { Text = c?.SecondaryNumber ?? "", MaxLength = 64, MinHeight = 32 }.TestId("my_contact_number2");
		var description = new TextBox { Text = c?.Description ?? "", MaxLength = 2000, MinHeight = 64, AcceptsReturn = true, TextWrapping = TextWrapping.Wrap }
			.TestId(PhoneUiElements.Id(PhoneUiElement.ContactDetail));
		var panel = new StackPanel();
		(string, TextBox)[] fields = [(PhoneStrings.SettingsContactName, name), (PhoneStrings.SettingsContactNumber, number),
		                              (PhoneStrings.SettingsContactSecondNumber, second), (PhoneStrings.ContactDescription, description)];
		foreach (var (label, box) in fields)
		{
			panel.Children.Add(Kit.Caption(label, 8));
			AutomationProperties.SetName(box, label);
			panel.Children.Add(box);
		}
		var dialog = new GarvoraDialog { Title = c is null ? PhoneStrings.SettingsNewContact : PhoneStrings.SettingsContactTitle, Content = panel,
			PrimaryText = PhoneStrings.Save, SecondaryText = PhoneStrings.Cancel };
		// Cancelling the dialog returns without touching the hub.
		if (!await GarvoraDialogs.ShowAsync(_shell, dialog)) return;
		// Validation runs after the dialog closes. A missing name or number shows a toast and
		// returns without saving.
		if (name.Text.Trim().Length == 0 || number.Text.Trim().Length == 0)
		{
			GarvoraToasts.Show(_shell, PhoneStrings.NameRequired);
			return;
		}
		// Every field is trimmed before saving, so text that is only whitespace in the optional
		// fields is stored as empty.
		_hub.SaveMine(new MyContact(c?.Id ?? "", name.Text.Trim(), number.Text.Trim(), second.Text.Trim(), description.Text.Trim()));
	}

	private void RenderBook(string q)
	{
		var list = new StackPanel().TestId("contacts_phonebook");
		_list.Children.Add(list);
		var access = _hub.Book.Access();
		// Any access other than Granted shows a permission card. Unknown offers an Allow button,
		// and every other state points to the system settings.
		if (access != PhoneBookAccess.Granted)
		{
			var box = new StackPanel { Margin = new Thickness(0, 16, 0, 0) };
			box.Children.Add(Kit.Text(PhoneStrings.WinTabWindowsContacts, "Garvora.Text.Section"));
			if (access == PhoneBookAccess.Unknown)
				box.Children.Add(Kit.Button(PhoneStrings.Allow, true, "phonebook_allow", () => _ = AllowAsync()));
			else
			{
				box.Children.Add(Kit.Caption(PhoneStrings.WorkPhoneBookDenied, 4));
				var settings = Kit.Button(PhoneStrings.OpenSettings, false, "phonebook_settings", Platform.WindowsContactBook.OpenSettings);
				settings.Margin = new Thickness(0, 8, 0, 0);
				box.Children.Add(settings);
			}
			list.Children.Add(Kit.Card(box).TestId(PhoneUiElements.Id(PhoneUiElement.ContactsPermission)));
			return;
		}
		var items = _hub.Book.Items;
		// Null items means the book is not loaded yet. A spinner is shown and LoadBook re-renders
		// once the load completes.
		if (items is null)
		{
			list.Children.Add(new LoadingBox());
			LoadBook();
			return;
		}
		var filtered = items.Where(i => q.Length == 0 || ContactSearch.Matches(q, i)).ToList();
		if (filtered.Count == 0)
		{
			list.Children.Add(new EmptyState { Title = PhoneStrings.NobodyFound });
			return;
		}
		foreach (var item in filtered)
		{
			// The first number drives the avatar, the call button and copy. This relies on each
			// phone book item having at least one number.
			var number = item.Numbers[0];
			var menu = new ContextMenu();
			foreach (var n in item.Numbers)
			{
				var m = new MenuItem { Header = PhoneStrings.Call + " " + n };
				m.Click += (_, _) => _shell.Dial(n, item.Name);
				menu.Items.Add(m);
			}
			var copy = new MenuItem { Header = PhoneStrings.CopyNumber };
			copy.Click += (_, _) => Copy(_shell, number);
			menu.Items.Add(copy);
			list.Children.Add(ContactRow(Kit.Avatar(item.Name, number, 40), item.Name, string.Join(" · ", item.Numbers), "phonebook_row", item.Name,
				PhoneChips.RoundCall(PhoneStrings.Call, "phonebook_call", () => _shell.Dial(number, item.Name)), menu));
		}
	}

	private async Task AllowAsync()
	{
		// The book is reloaded only after access is granted. OnData runs either way, so a denial
		// replaces the Allow button.
		if (await _hub.Book.RequestAsync() == PhoneBookAccess.Granted) await _hub.Book.LoadAsync(true);
		OnData();
	}

	/// <summary>Načtení telefonního seznamu jednou na vlákně na pozadí.</summary>
	private void LoadBook()
	{
		// Render paths may call this repeatedly, and the flag keeps one load running at a time.
		if (_loadingBook) return;
		_loadingBook = true;
		_ = Task.Run(async () =>
		{
			await _hub.Book.LoadAsync(false);
			// The flag reset and the re-render go through the dispatcher because the load
			// continues on a thread-pool thread.
			await _shell.Dispatcher.InvokeAsync(() => { _loadingBook = false; OnData(); });
		});
	}

	/// <summary>
	/// Při hledání ukáže pod seznamem shody z ostatních zdrojů; klik na řádek přepne na jejich záložku.
	/// </summary>
	private void AppendOtherSources(string q)
	{
		// Other sources are shown only while a query is active.
		if (q.Length == 0) return;
		var access = _hub.Book.Access();
		// Starting the book load here means book matches can appear on a later render, once Items
		// is filled.
		if (ContactSources.BookSearchable(access) && _hub.Book.Items is null) LoadBook();
		// Phone book items are passed only when the current access allows searching the book.
		// Otherwise null is passed.
		var hits = ContactSearch.OtherSources(q, _source,
			ContactSearch.Colleagues(_shell.Data.Directory), _hub.Mine.Select(c => MyContacts.SearchItem(c)).ToList(),
			ContactSources.BookSearchable(access) ? _hub.Book.Items : null, 3);
		if (hits.Count == 0) return;
		var box = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
		box.Children.Add(new Separator());
		box.Children.Add(Pad(Kit.Label(PhoneStrings.ContactsOtherSources, 4)));
		foreach (var h in hits)
		{
			var label = Label(h.Source);
			// A hit without numbers shows an empty number, and a hit without a name uses the
			// number as its title.
			var number = h.Item.Numbers.FirstOrDefault() ?? "";
			var title = h.Item.Name.Length > 0 ? h.Item.Name : number;
			var target = h.Source;
			var row = Kit.Text(title, "Garvora.Text.Title");
			var inner = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(12, 6, 0, 6) };
			inner.Children.Add(row);
			inner.Children.Add(Kit.Caption(label + " · " + number));
			var infoGrid = new Grid { MinHeight = 56 };
			infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
			infoGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
			infoGrid.Children.Add(inner);
			var acts = PhoneChips.RoundCall(PhoneStrings.Call, "contacts-other-call", () => _shell.Dial(number, h.Item.Name), 44);
			Grid.SetColumn(acts, 1);
			infoGrid.Children.Add(acts);
			// Clicking the row switches to the hit's tab, while the call button dials directly
			// without switching.
			var tappable = CallsView.Clickable(infoGrid, "contacts-other-row", title + ", " + label, () => Select(target));
			tappable.ToolTip = label;
			box.Children.Add(tappable);
		}
		_list.Children.Add(box.TestId(PhoneUiElements.Id(PhoneUiElement.ContactsOthers)));
	}

	/// <summary>
	/// Řádek kontaktu. Klik na řádek i pravý klik otevřou nabídku.
	/// </summary>
	private static UIElement ContactRow(UIElement avatar, string title, string subtitle, string testId, string name, Button call, ContextMenu menu)
	{
		// Four columns: the avatar, flexible text, the call button and the more button. The title
		// is kept to one line with an ellipsis.
		var grid = new Grid { MinHeight = 64 };
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
		((FrameworkElement)avatar).Margin = new Thickness(8, 0, 4, 0);
		grid.Children.Add(avatar);
		var info = new StackPanel { VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 8, 0, 8) };
		var t = Kit.Text(title, "Garvora.Text.Title");
		t.TextTrimming = TextTrimming.CharacterEllipsis;
		t.TextWrapping = TextWrapping.NoWrap;
		info.Children.Add(t);
		// The subtitle line is left out when empty, so the title stays vertically centred.
		if (subtitle.Length > 0) info.Children.Add(Kit.Caption(subtitle));
		Grid.SetColumn(info, 1);
		grid.Children.Add(info);
		Grid.SetColumn(call, 2);
		grid.Children.Add(call);
		// Tlačítko „…" vedle volání — nabídka i bez pravého kliku.
		var moreBtn = ColleagueRow.MoreButton(menu);
		Grid.SetColumn(moreBtn, 3);
		grid.Children.Add(moreBtn);
		// Clicking the row, the more button and a right click all open the same menu instance.
		var root = CallsView.Clickable(grid, testId, name, () => ColleagueRow.Open(menu, grid));
		root.ContextMenu = menu;
		return root;
	}

	internal static void Copy(PhoneShell shell, string number)
	{
		// Copies to the clipboard and confirms with a toast.
		Clipboard.SetText(number);
		GarvoraToasts.Show(shell, PhoneStrings.NumberCopied);
	}

	/// <summary>
	/// A toggle chip that is already active switches back to All. Other chips always select their
	/// own filter. For example, with InCall active, clicking InCall gives All. OnData then redraws
	/// the chips and the list.
	/// </summary>
	private RadioButton Filter(string label, ColleagueFilter f, string id, bool toggle = false) =>
		PhoneChips.Filter(label, _filter == f, id, "contacts-filter",
			() => { _filter = toggle && _filter == f ? ColleagueFilter.All : f; OnData(); });
}
