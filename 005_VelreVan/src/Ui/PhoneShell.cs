using VelreVan.Calls;
using VelreVan.Emergency;
using VelreVan.Handoff;
using VelreVan.Offline;
using VelreVan.Ui.Ring;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Navigation;
using Garvora.UI.Theme;
using Garvora.Voip;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Threading;
using static VelreVan.Strings.PhoneStrings;

namespace VelreVan.Ui;

/// <summary>
/// The window's content once setup is done: a nav rail / bottom bar, four tabs, the call
/// widget and the banners.
/// </summary>
public sealed class PhoneShell : UserControl
{
    private readonly PhoneHost _host;
    private readonly PhoneWindow _window;
    private readonly Func<Task> _switchLocation;
    private readonly Func<Task> _signOut;
    private readonly NavigationShell _nav = new();
    private readonly PageStack _stack = new();
    private readonly ContentControl _main = new();
    private readonly StackPanel _banners = new();
    private readonly TextBlock _tabTitle =
        new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center, TextTrimming = TextTrimming.CharacterEllipsis };
    private readonly ContentControl _tabActions = new() { VerticalAlignment = VerticalAlignment.Center };
    private readonly ContentControl _tabContent = new();
    private readonly TextBlock _state = Kit.Caption("", 0);
    private readonly CallBar _callBar = new() { Visibility = Visibility.Collapsed, Padding = new Thickness(12, 8, 12, 8) };
    private readonly ContentControl _monitorBar = new() { Margin = new Thickness(12, 4, 12, 4), Visibility = Visibility.Collapsed };
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };
    private readonly Dictionary<PhoneTab, UIElement> _tabs = [];
    private CallView? _callView;
    private bool _callMinimized;
    private int _paTicks;
    /// <param name="switchLocation">Returns to setup for a different setup link.</param>
    /// <param name="signOut">Signs out.</param>
    public PhoneShell(PhoneHost host, PhoneWindow window,
        Func<Task> switchLocation, Func<Task> signOut)
    {
        _host = host;
        _window = window;
        _switchLocation = switchLocation;
        _signOut = signOut;
        Data = new PhoneData(host);
        // Attached during construction, before Loaded, so ringing is handled from the start.
        RingHub.Of(this); // the ring controller attaches now
        foreach (var tab in Enum.GetValues<PhoneTab>()) _nav.Items.Add(TabItem(tab));
        _nav.Mode = NavMode.Rail; // code-set, not persisted
        _nav.TestId(PhoneUiElements.Id(PhoneUiElement.GlobalTabs));
        _nav.SelectionChanged += (_, e) => ShowTab(e.Current?.TestId);
        // The tab header: title on the left, the tab's actions at the right. It is a root page's
        // header, so it disappears with the call view.
        _tabTitle.SetResourceReference(TextBlock.FontSizeProperty, "Garvora.Density.TitleFontSize");
        _tabTitle.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.TextPrimary.Brush");
        var header = new DockPanel { MinHeight = 56 };
        DockPanel.SetDock(_tabActions, Dock.Right);
        header.Children.Add(_tabActions);
        header.Children.Add(_tabTitle.TestId("tab_title"));
        var bar = new Border { Padding = new Thickness(16, 4, 8, 4), Child = header };
        bar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Surface.Brush");
        var page = new DockPanel();
        DockPanel.SetDock(bar, Dock.Top);
        page.Children.Add(bar);
        page.Children.Add(_tabContent);
        _stack.Root = page;
        _stack.Changed += (_, _) => { RenderNav(); RenderCallBar(); };
        _state.TestId(PhoneUiElements.Id(PhoneUiElement.GlobalPresenceText));
        _callBar.SetResourceReference(Border.BackgroundProperty, "Garvora.Brand.Brand.Brush");
        _callBar.TestId(PhoneUiElements.Id(PhoneUiElement.GlobalCallBar));
        _callBar.Invoked += ShowCalls; // the call widget above the tab nav returns to the call view
        var top = new StackPanel();
        top.Children.Add(_banners);
        top.Children.Add(_monitorBar);
        top.Children.Add(_callBar);
        _nav.Header = top;
        _main.Content = _stack;
        _nav.Content = _main;
        Content = _nav;
        _tick.Tick += (_, _) =>
        {
            RenderCallBar();
            // Banners are redrawn on every state event, but some banner text depends on the clock
            // alone, so every 60th one-second tick (about once a minute) redraws them even when
            // nothing was raised.
            if (++_paTicks % 60 == 0) RenderBanners(_host.Engine?.Line); // the 60 seconds cadence
        };
        Loaded += (_, _) =>
        {
            // Handlers are added on Loaded and removed on Unloaded, so repeated load and unload
            // cycles keep the subscriptions balanced.
            _host.Engine.Changed += OnEngineChanged;
            _host.Circuit.Changed += OnPaChanged;
            _host.Pa.Changed += OnPaChanged;
            _host.ViewChanged += OnViewChanged;
            GarvoraLanguage.Changed += OnLanguageChanged;
            Data.Changed += Render;
            Data.Start();
            HomeServices.Attach(this);
            ContactsHub.Of(this).Start();
            CallsHub.Of(this).Start();
            NumberCardHub.Attach();
            NumberCardHub.Of(this);
            Ui.SelfServe.PbxHub.For(this).Monitor.Changed += OnMonitorChanged;
            RenderMonitorBar();
            _tick.Start();
            // The start tab is applied only when nothing is selected yet, so a reload keeps the
            // tab the user was on.
            if (_nav.SelectedItem == null) _nav.Select(PhoneTabs.Id(_host.View.StartTab));
            Render();
        };
        Unloaded += (_, _) =>
        {
            _host.Engine.Changed -= OnEngineChanged;
            _host.Circuit.Changed -= OnPaChanged;
            _host.Pa.Changed -= OnPaChanged;
            _host.ViewChanged -= OnViewChanged;
            GarvoraLanguage.Changed -= OnLanguageChanged;
            Data.Changed -= Render;
            Data.Stop();
            _tick.Stop();
            Ui.SelfServe.PbxHub.For(this).Monitor.Changed -= OnMonitorChanged;
        };
    }

    /// <summary>
    /// The handler is queued onto the shell's dispatcher, so the bar is built on the UI thread
    /// whichever thread raised the event.
    /// </summary>
    private void OnMonitorChanged() => Dispatcher.BeginInvoke(RenderMonitorBar);

    private void RenderMonitorBar()
    {
        var bar = Ui.SelfServe.MonitorBarUi.Build(Ui.SelfServe.PbxHub.For(this), this);
        _monitorBar.Content = bar;
        _monitorBar.Visibility = bar == null ? Visibility.Collapsed : Visibility.Visible;
    }

    /// <summary>The shared cached data — call log, contacts and account features for every page.</summary>
    public PhoneData Data { get; }

    /// <summary>The setup, engine and settings host — the shell's only provider.</summary>
    public PhoneHost Host => _host;

    /// <summary>The per-setup UI preferences.</summary>
    public PhoneUiPrefs View => _host.View;

    /// <summary>The navigation stack of the content pane (detail and tool pages).</summary>
    public PageStack Pages => _stack;

    /// <summary>The Status page's one-line line state.</summary>
    public TextBlock PresenceLine => _state;

    private static NavItem TabItem(PhoneTab tab) => tab switch
    {
        PhoneTab.Home => new NavItem(PhoneTabs.Id(PhoneTab.Home), TabHome, "home"),
        PhoneTab.Dial => new NavItem(PhoneTabs.Id(PhoneTab.Dial), TabDial, "dialpad"),
        PhoneTab.Calls => new NavItem(PhoneTabs.Id(PhoneTab.Calls), TabCalls, "history"),
        _ => new NavItem(PhoneTabs.Id(PhoneTab.Contacts), TabContacts, "contacts")
    };

    private void ShowTab(string? id)
    {
        // An id that is not a known tab is ignored.
        if (PhoneTabs.Of(id) is not { } tab) return;
        // Tab views are built lazily and cached, so switching tabs keeps each tab's state.
        if (!_tabs.TryGetValue(tab, out var view))
            _tabs[tab] = view = tab switch
            {
                PhoneTab.Home => new HomeView(this),
                PhoneTab.Dial => new DialView(this),
                PhoneTab.Calls => new CallsView(this),
                _ => new ContactsView(this)
            };
        _tabContent.Content = view;
        RenderTabHeader(tab, view);
        if (tab == PhoneTab.Calls)
        {
            // Opening Calls refreshes the call log and tells the calls hub the list is shown.
            Data.RefreshLogAsync();
            CallsHub.Of(this).OnCallsShown();
        }
    }

    private void RenderTabHeader(PhoneTab tab, UIElement view)
    {
        var screen = PhoneScreens.Of(tab);
        var key = PhoneScreens.TitleKey(screen);
        // A screen without a title key gets an empty title.
        _tabTitle.Text = key != null ? Table.Get(key) : "";
        _tabActions.Content = view is IScreenHeader screenHeader ? ScreenHeaderUi.Actions(screenHeader) : null;
    }

    /// <summary>Whether the call state is on screen right now — the caller's window is visible, active
    /// and not minimized, and the call state replaces the tab content.</summary>
    public bool IsCallsVisible => _main.Content == _stack && _stack.AtRoot && _tabContent.Content is CallsView
                                  && _window.IsVisible && _window.IsActive
                                  && _window.WindowState != WindowState.Minimized;

    /// <summary>Opens a root tab from a deep link — <c>tab=</c> and the banners name tabs by their
    /// stable tag (<see cref="PhoneTabs"/>). Pops back to the tab root first.</summary>
    public void OpenTab(PhoneTab tab)
    {
        _stack.PopAll();
        _nav.Select(PhoneTabs.Id(tab));
        // The tab sits under the call view, so a covering call view is minimized to let the tab
        // show; the call goes on.
        if (_main.Content != _stack) MinimizeCall();
    }

    /// <summary>Opens the Calls tab with a fresh call log, so a callback never shows a stale list.
    /// Switching to Calls refreshes on its own; when Calls is already the open tab the log is
    /// refreshed here.</summary>
    public void OpenCallsFresh()
    {
        // Read before OpenTab changes the selection. Switching to Calls refreshes through ShowTab,
        // so the refresh here runs only when Calls was already selected and no switch happens.
        var wasCalls = _nav.SelectedItem?.TestId == PhoneTabs.Id(PhoneTab.Calls);
        OpenTab(PhoneTab.Calls);
        if (!wasCalls) return;
        Data.RefreshLogAsync();
        CallsHub.Of(this).OnCallsShown();
    }

    /// <summary>Opens the Settings page (the call-bar gear).</summary>
    public void OpenSettings()
    {
        var pages = _stack.Pages;
        // Settings is pushed only once. If it is already on the stack but not on top, the page
        // directly above it is passed to Pop so Settings comes back to the top; if it is already
        // on top, nothing changes.
        var at = pages.ToList().FindIndex(p => p is Settings.SettingsPage);
        if (at < 0) _stack.Push(new Settings.SettingsPage(this, _switchLocation, _signOut));
        else if (at < pages.Count - 1) _stack.Pop(pages[at + 1]);
    }

    /// <summary>
    /// Setup Switch — shared phone support, inside the phone shell.
    /// </summary>
    public Task SwitchLocationAsync() => Settings.SettingsPage.SwitchLocationAsync(this, _switchLocation);

    /// <summary>
    /// This view moves to the setup that opened it — the window swaps the session in its own host.
    /// </summary>
    public Task SwitchViewAsync(string place, Action<PhoneShell>? then = null) =>
        _window.SwitchViewAsync(place, then);

    /// <summary>
    /// Disconnect This Phone — revokes this phone's device record and closes this view.
    /// </summary>
    public Task DisconnectThisAsync() => Settings.SettingsPage.DisconnectThisAsync(this, _window.DisconnectViewAsync);

    /// <summary>
    /// Opens the number card pre-filled — pushed over the current page so the caller's screen
    /// stays put. A stacked open keeps the back arrow.
    /// </summary>
    public void OpenNumberCard(string number, string? name, string? line,
        bool stacked = false)
    {
        if (_main.Content != _stack) MinimizeCall();
        CallsPages.NumberCard(this, number, name, line, stacked);
    }

    /// <summary>
    /// Dials a number. An emergency number opens the in-app emergency dialog — the engine never dials SIP for it; an ordinary call opens the call page.
    /// </summary>
    public void Dial(string number, string? name = null, string? source = null,
        IReadOnlyList<(string Name, string Value)>? headers = null)
    {
        if (EmergencyNumbers.IsEmergency(number, EmergencyCountries()))
        {
            // The part after '@' is cut off first, so a SIP-style address is checked and shown by
            // its number alone.
            TelLinksUi.ShowEmergencyAsync(this, EmergencyNumbers.Normalize(number.Split('@')[0]), _host.Log);
            return;
        }
        var engine = _host.Engine;
        if (engine == null) return;
        // A new call while another call is up is refused, and the user is told so.
        if (engine.Calls.Any(c => c.IsTalking || c.State is VoipCallState.Calling or VoipCallState.EarlyMedia))
        {
            GarvoraToasts.Show(this, EndCallFirst);
            return;
        }
        // A null result means the engine made no call from the string.
        if (engine.Dial(number, name, source, headers) == null)
            GarvoraToasts.Show(this, CannotCallNow); // no dial string in it
        else ShowCalls();
    }

    /// <summary>The countries whose emergency numbers apply — the machine's region.</summary>
    public static IReadOnlyList<string> EmergencyCountries() =>
        EmergencyNumbers.Countries(EmergencyNumbers.SystemRegion(), null);

    /// <summary>
    /// Handles a call handoff request from deep links or the shell launcher: an emergency number
    /// shows the in-app emergency dialog (never a SIP call), and any other request opens the call
    /// confirmation.
    /// </summary>
    public void HandleCallRequest(CallRequest r)
    {
        var route = CallRoutes.Of(r, EmergencyCountries());
        switch (route.Kind)
        {
            case CallRouteKind.Emergency:
                TelLinksUi.ShowEmergencyAsync(this, route.Number, _host.Log);
                return;
        }
        ConfirmCall(r);
    }

    /// <summary>
    /// Opens the Dial tab pre-filled from a tel link (no auto-dial). Without a number it says so.
    /// </summary>
    public void OpenDialFromLink(string? number)
    {
        OpenTab(PhoneTab.Dial);
        // Selecting the tab that is already selected may raise no selection change, so the Dial
        // view is built here if it is missing before it is prefilled.
        if (!_tabs.ContainsKey(PhoneTab.Dial)) ShowTab(PhoneTabs.Id(PhoneTab.Dial));
        if (number == null) { GarvoraToasts.Show(this, TelLinkNoNumber); return; }
        if (_tabs.GetValueOrDefault(PhoneTab.Dial) is DialView dial) dial.Prefill(number, true);
    }

    /// <summary>
    /// The call-confirmation dialog — never auto-dials and always names the destination.
    /// </summary>
    public async void ConfirmCall(CallRequest r)
    {
        var opener = CallViaVelreVan;
        // With a display name the destination shows two lines: the name, then the number.
        string dest = r.DisplayName is { } n ? $"{n}\n{r.Number}" : r.Number;
        // Where the request comes from, unless it is a shortcut or a missed call.
        if (r.Source is { } src and not ("shortcut" or "missed"))
            dest += "\n" + WinCallFrom(src switch { "business" => "Garvora Admin", "work" => "Garvora Team", _ => src });
        var dlg = new GarvoraDialog
        {
            Title = opener,
            Content = Kit.Text(dest, "Garvora.Text.Body"),
            PrimaryText = Call,
            SecondaryText = Cancel,
            ShowSecondary = true
        };
        // The call is placed only on the primary button, and it goes through Dial, so the
        // emergency and busy checks apply again.
        if (await GarvoraDialogs.ShowAsync(this, dlg)) Dial(r.Number, r.DisplayName, r.Source);
    }

    /// <summary>Return to the call view (call bar back or tab reselection).</summary>
    public void ShowCalls()
    {
        _callMinimized = false;
        Render();
    }

    /// <summary>From a ringing card: open that call's transfer target page.</summary>
    public void OpenDeflect(string callId)
    {
        ShowCalls();
        // ShowCalls runs first so a CallView exists when a call is active; only a call with this
        // id that is still ringing can be deflected.
        if (_callView == null || _host.Engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsRinging) is not { } call)
            return;
        _callView.OpenDeflect(call);
    }

    /// <summary>Minimize the call view: the tab nav and the call bar come back so the caller
    /// can look up history or configure while the call continues.</summary>
    public void MinimizeCall()
    {
        _callMinimized = true;
        Render();
    }

    private void OnEngineChanged() => Render();

    /// <summary>
    /// Queued onto the dispatcher for the same reason, so the banners are touched only on the UI
    /// thread.
    /// </summary>
    private void OnPaChanged() =>
        Dispatcher.BeginInvoke(() => RenderBanners(_host.Engine?.Line));

    private void OnViewChanged()
    {
        // A new default view for this setup replaces the tab roots: every open tab view drops
        // and is recreated from the new view.
        _tabs.Clear();
        _callView = null;
        ShowTab(_nav.SelectedItem?.TestId);
        Render();
    }

    /// <summary>The Interface language changed: re-stamp the tab titles, rebuild the tab views,
    /// relocalize open pages and re-render.</summary>
    private void OnLanguageChanged(object? sender, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        var selected = _nav.SelectedItem?.TestId;
        // Nav items hold their localized titles, so each one is replaced with a freshly built
        // item.
        for (var i = 0; i < _nav.Items.Count; i++)
            if (PhoneTabs.Of(_nav.Items[i].TestId) is { } tab) _nav.Items[i] = TabItem(tab);
        _tabs.Clear();
        _callView = null;
        // The selection is set again by id after the items are replaced.
        if (selected != null) _nav.Select(selected);
        ShowTab(selected);
        foreach (var page in _stack.Pages.OfType<PhonePage>()) page.Relocalize();
        _stack.RefreshTexts();
        Render();
    });

    /// <summary>Called by the window while the shell is showing (the call view has its own).</summary>
    public void HandleWindowKey(System.Windows.Input.KeyEventArgs e)
    {
        // Hotkeys go to the call view only while it is the displayed content; otherwise the nav
        // handles the key.
        if (_callView is { } cv && _main.Content == cv && cv.HandleHotkey(e)) return;
        _nav.HandleKey(e);
    }

    private void RenderNav() =>
        // The tab nav only at the tab root — a detail or tool page gets the whole window.
        // The call view is not a stack page and keeps the nav hidden.
        _nav.IsNavVisible = _main.Content == _stack && _stack.AtRoot;

    private void Render()
    {
        var engine = _host.Engine;
        var line = engine?.Line;
        _state.Text = PresenceText();
        RenderBanners(line);
        // Only calls marked IsActive decide between the call view and the tab stack.
        var active = (engine?.Calls.Where(c => c.IsActive) ?? []).ToList();
        if (active.Count > 0 && !_callMinimized)
        {
            // The call view is kept across renders while a call lasts, so its open sub-pages and
            // state survive engine updates.
            _callView ??= new CallView(this);
            _main.Content = _callView;
            _callView.Render();
        }
        else
        {
            _main.Content = _stack;
            // With no active call the call view is dropped and the minimized flag resets, so the
            // next call opens full-screen with a fresh CallView.
            if (active.Count == 0) { _callView = null; _callMinimized = false; }
        }
        RenderNav();
        RenderCallBar();
    }

    /// <summary>
    /// The Status page's one-line phone state.
    /// </summary>
    public string PresenceText()
    {
        var engine = _host.Engine;
        var me = Data.Extension;
        var line = engine?.Line;
        // The order sets priority: a revoked device, then a certificate mismatch, then registered
        // states, then reconnecting or failed, with connecting as the fallback.
        if (line is { Revoked: true }) return AppDeviceRevoked;
        if (line is { PinMismatch: true }) return AppStateCertMismatch;
        if (line is { Registered: true })
        {
            // Once registered, an ongoing call wins over self-pause, and self-pause wins over DND.
            if (engine!.Calls.Any(c => c.IsTalking)) return PresenceInCall;
            if (me?.SelfPause?.Paused == true) return AppAwayNow;
            if (me?.Dnd == true) return DndIsOn;
            return ReadyForCalls;
        }
        if (line?.Reconnecting == true) return Reconnecting;
        if (line?.State == SipUaRegistrationState.Failed)
            return AppStateFailed(line.Code is { } code ? $"SIP {code}" : line.Reason ?? "");
        return AppStateConnecting;
    }

    private void RenderBanners(PhoneLineState? line)
    {
        // Banners are rebuilt from scratch each time, so calling this repeatedly never stacks
        // duplicates.
        _banners.Children.Clear();
        var now = _host.Pa.NowMs();
        var grant = _host.Pa.Grant();
        var view = PaStartView.Banner(
            PaStartView.Axes(line, _host.Engine?.LastMediaPath, _host.Connector.Account?.Transport.TurnExpiresAt,
                _host.Circuit.State, grant, now),
            grant, now, GarvoraLanguage.Current);
        if (view.PrimaryText is { } primary)
            _banners.Children.Add(new StateBanner
            {
                Kind = view.Tone switch
                {
                    PaBannerTone.Info => StateBannerKind.Information,
                    PaBannerTone.Waiting => StateBannerKind.Warning,
                    _ => StateBannerKind.Error
                },
                Text = primary
            }.TestId("autonomy_banner"));
        foreach (var (id, text) in view.Chips)
        {
            var chip = Kit.Caption(text, 0);
            chip.Margin = new Thickness(16, 2, 16, 2);
            _banners.Children.Add(chip.TestId("autonomy_chip_" + id));
        }
        // These two primary states already cover lost connectivity, so the offline banner is left
        // out while one of them is shown.
        var below = view.PrimaryId is "cloudDownPhoneWorks" or "checkingAudio";
        if (Data.Offline && !below)
            _banners.Children.Add(new StateBanner { Kind = StateBannerKind.Offline, Text = NoInternet });
    }

    /// <summary>The call widget above the tabs: an active call gets one line — who, the timer or
    /// connecting — that returns to the call view. Hidden on the call page, where the card already is.</summary>
    private void RenderCallBar()
    {
        var engine = _host.Engine;
        var call = engine?.Calls.FirstOrDefault(c => c.IsActive);
        // While the call view covers the content, the bar is hidden and the one-second tick drives
        // the call view's own timer instead.
        if (call == null || _main.Content != _stack)
        {
            _callBar.Visibility = Visibility.Collapsed;
            _callView?.Tick();
            return;
        }
        var who = VelreVan.Calls.CallLine.OneLine(call.Name ?? call.Number, call.Line, call.LineNumber);
        // ConnectedAt is subtracted from the current UTC time, so a call connected 90 seconds ago
        // shows a 90-second span; an unanswered call shows Connecting.
        var duration = call.ConnectedAt is { } t ? Kit.Duration(DateTimeOffset.UtcNow - t) : "";
        var stamp = $"{who} · {(call.ConnectedAt != null ? InCallTimer(duration) : Connecting)} — {BackToCall}";
        _callBar.Child = Kit.Colored(Kit.Text(stamp, "Garvora.Text.Body"), "Garvora.Brand.Bg.Brush");
        AutomationProperties.SetName(_callBar, stamp);
        _callBar.Visibility = Visibility.Visible;
    }
}
