using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelreVan.Calls;
using VelreVan.LocalSip;
using VelreVan.P2p;
using VelreVan.Strings;
using VelreVan.UiModel;
using VelreVan.Ui.P2p;
using VelreVan.Ui.Settings;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Garvora.UI.Navigation;
using Garvora.Voip.Local;

namespace VelreVan.Ui.SipMode;

/// <summary>The SIP shell: nav tabs with a page stack per tab. Persistent chrome, responsive.</summary>
public sealed class SipShell : UserControl
{
    /// <summary>The host with the engine, the lines, the peers and the preferences.</summary>
    private readonly PhoneHost _host;

    /// <summary>The sign-in flow, handed to the settings page.</summary>
    private readonly Func<Task> _signIn;

    /// <summary>The navigation frame holding the tabs.</summary>
    private readonly NavigationShell _nav = new();

    /// <summary>The page stack: the chrome with the tab content at its root.</summary>
    private readonly PageStack _stack = new();

    /// <summary>The content of the current tab.</summary>
    private readonly ContentControl _tabContent = new();

    /// <summary>The title of the current tab.</summary>
    private readonly TextBlock _title = new() { FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center };

    /// <summary>The main area: the page stack, or the call screen.</summary>
    private readonly ContentControl _main = new();

    /// <summary>The tab currently shown.</summary>
    private PhoneTab _tab = PhoneTab.Home;

    /// <summary>Create the shell.</summary>
    public SipShell(PhoneHost host, Func<Task> signIn)
    {
        _host = host;
        _signIn = signIn;
        foreach (var tab in Enum.GetValues<PhoneTab>())
        {
            _nav.Items.Add(tab switch
            {
                PhoneTab.Home => new NavItem(PhoneTabs.Id(tab), PhoneStrings.TabHome, "home"),
                PhoneTab.Dial => new NavItem(PhoneTabs.Id(tab), PhoneStrings.TabDial, "dialpad"),
                PhoneTab.Calls => new NavItem(PhoneTabs.Id(tab), PhoneStrings.TabCalls, "history"),
                _ => new NavItem(PhoneTabs.Id(PhoneTab.Contacts), PhoneStrings.SaBlfTitle, "contacts")
            });
        }

        _nav.Mode = NavMode.Icons;
        _nav.TestId(PhoneUiElements.Id(PhoneUiElement.GlobalTabs));
        _nav.SelectionChanged += (_, e) =>
        {
            if (PhoneTabs.Of(e.Item2?.TestId) is { } tab)
            {
                _tab = tab;
                RenderTab();
            }
        };

        var top = new DockPanel { MinHeight = 56 };
        var settings = new Button { Content = new GarvoraIcon { Concept = "settings" }, ToolTip = PhoneStrings.Settings }.TestId(PhoneUiElements.Id(PhoneUiElement.GlobalSettingsButton)).A11yName(PhoneStrings.Settings);
        settings.SetResourceReference(FrameworkElement.StyleProperty, "Garvora.Style.IconButton");
        // The settings page's callback re-renders the tab through the dispatcher, after the page's
        // own work is done.
        settings.Click += (_, _) => _stack.Push(new SipSettingsPage(_host, _signIn, () => Dispatcher.BeginInvoke(RenderTab)));
        DockPanel.SetDock(settings, Dock.Right);
        top.Children.Add(settings);
        _title.SetResourceReference(TextBlock.FontSizeProperty, "Garvora.Density.TitleFontSize");
        top.Children.Add(_title.TestId("tab_title"));
        var chrome = new DockPanel();
        var bar = new Border { Padding = new Thickness(16, 4, 8, 4), Child = top };
        DockPanel.SetDock(bar, Dock.Top);
        chrome.Children.Add(bar);
        chrome.Children.Add(_tabContent);
        _stack.Root = chrome;
        _stack.Changed += (_, _) =>
        {
            _nav.IsNavVisible = _stack.AtRoot && (_call is null || _callMinimized);
        };
        _main.Content = _stack;
        _nav.Content = _main;
        Content = _nav;
        // The timer only ticks the call panel; it does nothing while idle.
        _tick.Tick += (_, _) => _call?.Tick();
        Loaded += (_, _) =>
        {
            if (_host.Engine is { } engine)
            {
                engine.Changed += OnEngineChanged;
            }
            _host.Local.LinesChanged += OnLocalChanged;
            _host.Local.Log.Changed += OnLocalChanged;
            _host.Peer.Log.Changed += OnLocalChanged;
            _host.Peer.Changed += OnPeerChanged;
            _host.Prefs.GesturesChanged += OnLocalChanged;
            GarvoraLanguage.Changed += OnLanguage;
            _tick.Start();
            // The first Select raises SelectionChanged, which renders Home. On a later Load the
            // previous tab stays.
            if (_nav.SelectedItem is null)
            {
                _nav.Select(PhoneTabs.Id(PhoneTab.Home));
            }

            // This picks up a call that was already active before the shell was shown.
            OnEngineChanged();
        };
        // These handlers match the Loaded subscriptions one for one, so an unloaded shell gets no
        // host events and its timer stops.
        Unloaded += (_, _) =>
        {
            if (_host.Engine is { } engineEvents)
            {
                engineEvents.Changed -= OnEngineChanged;
            }
            _host.Local.LinesChanged -= OnLocalChanged;
            _host.Local.Log.Changed -= OnLocalChanged;
            _host.Peer.Log.Changed -= OnLocalChanged;
            _host.Peer.Changed -= OnPeerChanged;
            _host.Prefs.GesturesChanged -= OnLocalChanged;
            GarvoraLanguage.Changed -= OnLanguage;
            _tick.Stop();
        };
    }

    /// <summary>Apply a language change: the chrome, every pushed page, and the tab content, all re-read their texts.</summary>
    private void OnLanguage(object? _, EventArgs e) => Dispatcher.BeginInvoke(() =>
    {
        _stack.RefreshTexts();
        RenderTab();
    });

    private void OnLocalChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (_tab == PhoneTab.Dial)
        {
            // On the Dial tab only the line list is rebuilt. The number box and keypad stay in
            // place, so typed digits and focus survive.
            RenderDialLines();
        }
        else
        {
            RenderTab();
        }
    });

    /// <summary>Peers came and went: refresh the Home tab.</summary>
    private void OnPeerChanged() => Dispatcher.BeginInvoke(() =>
    {
        if (_tab == PhoneTab.Home)
        {
            RenderTab();
        }
    });

    /// <summary>The Home page's peer row: push "add a device" onto the home stack.</summary>
    public void OpenAddDevice() => _stack.Push(new P2p.P2pAddDevicePage(_host));

    /// <summary>Re-render: the call panel when a call is active and not minimized, the current tab otherwise.</summary>
    private void OnEngineChanged() => Dispatcher.BeginInvoke(() =>
    {
        // Only active calls count. When none is left, the call panel is dropped, the page stack
        // comes back and the minimized flag resets.
        var calls = _host.Engine?.Calls.Where(c => c.IsActive).ToList() ?? new List<PhoneCallView>();
        if (calls.Count == 0)
        {
            if (_call is not null)
            {
                _call = null;
                _callMinimized = false;
                _main.Content = _stack;
                _nav.IsNavVisible = _stack.AtRoot;
            }

            return;
        }

        if (_call is null)
        {
            _call = new SipCallPanel(_host, () =>
            {
                _callMinimized = true;
                _main.Content = _stack;
                _nav.IsNavVisible = _stack.AtRoot;
            });
            // Adding a device during a call minimizes the call first, so the pushed page is
            // visible in the main area.
            _call.OpenAddDevice = () =>
            {
                _callMinimized = true;
                _main.Content = _stack;
                OpenAddDevice();
            };
            // A new call panel always opens full screen.
            _callMinimized = false;
        }

        _call.Render(calls);
        // A minimized call is still rendered, so its panel is current when ShowCall brings it
        // back.
        if (!_callMinimized)
        {
            _main.Content = _call;
            _nav.IsNavVisible = false;
        }
    });

    /// <summary>Show the in-call screen again (from the notification).</summary>
    public void ShowCall()
    {
        // This reuses the engine render, so nothing is shown when no call is active.
        _callMinimized = false;
        OnEngineChanged();
    }

    /// <summary>Switch to the dial pad, the number filled: the BLF's directed call.</summary>
    public void Dial(string number)
    {
        // The text is set before switching tabs. The rebuilt Dial tab reuses the same box, so the
        // number carries over.
        _number.Text = number;
        _nav.Select(PhoneTabs.Id(PhoneTab.Dial));
    }

    /// <summary>Build the current tab's content.</summary>
    private void RenderTab()
    {
        _title.Text = _tab switch
        {
            PhoneTab.Home => PhoneStrings.TabHome,
            PhoneTab.Dial => PhoneStrings.TabDial,
            PhoneTab.Calls => PhoneStrings.TabCalls,
            _ => PhoneStrings.SaBlfTitle
        };
        _tabContent.Content = _tab switch
        {
            PhoneTab.Home => Home(),
            PhoneTab.Dial => DialTab(),
            PhoneTab.Calls => Calls(),
            _ => new BlfView(_host, Array.Empty<LampRow>, true,
                p => _stack.Push(p),
                (n, line) => Call(n, line), null)
        };
    }

    /// <summary>Wrap tab content into a padded scroll area (the page-wide responsive cap).</summary>
    private static ScrollViewer Scroll(UIElement content) => new()
    {
        VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
        Content = new Border { Child = content, Padding = new Thickness(16, 8, 20, 16) }
    };

    /// <summary>The Home tab: the lines group up, the peer row if enabled.</summary>
    private UIElement Home()
    {
        var panel = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.HomeSipLines));
        panel.Children.Add(Kit.Label(PhoneStrings.SaHomeLines));
        var states = _host.Local.States;
        // All() is true on an empty list, so the no-lines caption also shows when no line exists
        // at all.
        if (states.All(s => !s.Registered))
        {
            panel.Children.Add(Kit.Caption(PhoneStrings.SaHomeNoLines, 4));
        }

        // The test id takes characters 6 to 13 of the line id, eight in all. An id shorter than 14
        // characters throws here.
        var rows = states.Select(s => Kit.NavRow(s.Line.Title, Settings.SipLineText.State(s),
            "home_sip_line_" + s.Id[6..14], () => _stack.Push(new SipAccountPage(_host, s.Line)))).ToList();
        rows.Add(Kit.NavRow(PhoneStrings.SaLinesTitle, null, PhoneUiElements.Id(PhoneUiElement.SettingsSipLines), () => _stack.Push(new SipLinesPage(_host))));
        if (_host.Peer.Enabled)
        {
            rows.Add(P2pUi.SettingsRow(_host, p => _stack.Push(p)));
        }

        panel.Children.Add(Kit.Group(null, rows, 8));
        if (!_host.Local.Store.Secrets.Persistent)
        {
            panel.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.WinSaSecretMemoryOnly, 12), "Garvora.Brand.Warning.Brush")
                .TestId(PhoneUiElements.Id(PhoneUiElement.GlobalSipSecretMemoryOnly)));
        }

        panel.Children.Add(Kit.Caption(PhoneStrings.SaLinesLocalNote, 12));
        return Scroll(panel);
    }

    /// <summary>The Dial tab: the number, the keypad (the numpad of the call control), line, call.</summary>
    private UIElement DialTab()
    {
        var panel = new StackPanel();
        (_number.Parent as Panel)?.Children.Remove(_number);
        panel.Children.Add(_number.TestId("dial_number"));
        AutomationProperties.SetName(_number, PhoneStrings.TabDial);
        _number.KeyDown += (_, e) =>
        {
            if (e.Key == Key.Enter)
            {
                DialNow();
                e.Handled = true;
            }
        };
        var pad = new System.Windows.Controls.Primitives.UniformGrid { Columns = 3, Margin = new Thickness(0, 8, 0, 8), MaxWidth = 280, HorizontalAlignment = HorizontalAlignment.Left };
        foreach (char key in "123456789*0#")
        {
            var b = new Button { Content = key.ToString(), MinHeight = 44, Margin = new Thickness(4) }
                .TestId("dial_key_" + key switch { '#' => "hash", '*' => "star", _ => key.ToString() });
            b.Click += (_, _) => _number.AppendText(key.ToString());
            pad.Children.Add(b);
        }

        panel.Children.Add(pad);
        (_lines.Parent as Panel)?.Children.Remove(_lines);
        panel.Children.Add(_lines.TestId("dial_line"));
        RenderDialLines();
        panel.Children.Add(Kit.Button(PhoneStrings.SaActCall, true, "dial_call", DialNow).With(b => b.Margin = new Thickness(0, 12, 0, 0)));
        return Scroll(panel);
    }

    /// <summary>The dial lines: every registered one (the pick place follows the sign-in form, the rule of a new outgoing call).</summary>
    private void RenderDialLines()
    {
        // The selection is read before Items.Clear() wipes it. The current pick comes first, then
        // the last line used for a call.
        var keep = (_lines.SelectedItem as ComboBoxItem)?.Tag as string ?? _dialLine;
        _lines.Items.Clear();
        foreach (var state in _host.Local.States.Where(s => s.Registered))
        {
            _lines.Items.Add(new ComboBoxItem { Content = PhoneStrings.SaDialFromLine(state.Line.Title), Tag = state.Id });
        }

        var index = _lines.Items.Cast<ComboBoxItem>().ToList().FindIndex(i => i.Tag as string == keep);
        // If the kept line is gone, the first line is picked, or none (-1) when no line is
        // registered.
        _lines.SelectedIndex = index >= 0 ? index : _lines.Items.Count > 0 ? 0 : -1;
        // The combo is locked when there is no real choice, meaning one line or none.
        _lines.IsEnabled = _lines.Items.Count > 1;
    }

    /// <summary>Call the number the way the BLF does (peers, the chosen line).</summary>
    private void DialNow()
    {
        var picked = _lines.SelectedItem as ComboBoxItem;
        if (picked?.Tag is not string line)
        {
            GarvoraToasts.Show(this, PhoneStrings.SaHomeNoLines);
            return;
        }

        // The line is remembered even if the call fails. The number is cleared only when the call
        // starts.
        _dialLine = line;
        if (Call(_number.Text, line))
        {
            _number.Text = "";
        }
    }

    /// <summary>Start a call (shared by the Dial tab and the Calls rows): a peer number dials the P2P name, else the engine with the line.</summary>
    private bool Call(string number, string? line)
    {
        if (PhoneEngine.IsPeer(number))
        {
            // The first four characters are dropped before the peer lookup; the Calls rows slice
            // peer numbers the same way.
            if (_host.Peer.Call(number[4..]) is null)
            {
                GarvoraToasts.Show(this, PhoneStrings.PpUnreachable);
                return false;
            }

            ShowCall();
            return true;
        }

        // A null line falls back to the default line. With no default line, or when the engine
        // refuses the dial, the no-lines toast is shown.
        line ??= _host.Local.DefaultLine?.Id;
        if (line is null || _host.Engine?.Dial(number, null, null, null, line) is null)
        {
            GarvoraToasts.Show(this, PhoneStrings.SaHomeNoLines);
            return false;
        }

        ShowCall();
        return true;
    }

    /// <summary>The Calls tab: the call log, newest first, a bound row per entry (a peer row in P2P mode, shown by its name).</summary>
    private UIElement Calls()
    {
        var panel = new StackPanel().TestId(PhoneUiElements.Id(PhoneUiElement.CallsLocalLog));
        // Both logs are merged into one list, newest first.
        var log = _host.Local.Log.Entries().Concat(_host.Peer.Log.Entries()).OrderByDescending(e => e.At).ToList();
        if (log.Count == 0)
        {
            panel.Children.Add(new EmptyState { Title = PhoneStrings.NoCallsYet });
            return Scroll(panel);
        }

        var gestures = _host.Prefs.Gestures;
        // ToDictionary throws on a duplicate line id. An entry whose line is no longer stored gets
        // no line title, and calling it back uses the default line.
        var lines = _host.Local.Store.List().ToDictionary(l => l.Id, l => l.Title, StringComparer.Ordinal);
        var rows = new List<UIElement>();
        foreach (var e in log)
        {
            var who = e.Name ?? e.Number;
            if (PhoneEngine.IsPeer(e.Number))
            {
                // A peer is shown by its device name, then by the logged name, then as a stranger.
                who = _host.Peer.Device(e.Number[4..])?.Shown ?? e.Name ?? PhoneStrings.PpStranger;
            }

            var when = e.At.ToLocalTime().ToString("g", System.Globalization.CultureInfo.CurrentCulture);
            // Outgoing is checked before missed, so only incoming calls can show the missed mark.
            // A duration is added only when it is above zero.
            var caption = (e.Outgoing ? "↗ " : e.Missed ? "✕ " : "↙ ") + (PhoneEngine.IsPeer(e.Number) ? PhoneStrings.PpSettingsTitle : e.Number) + " · " + when
                + (e.DurationSec > 0 ? " · " + Kit.Duration(TimeSpan.FromSeconds(e.DurationSec)) : "") + (lines.TryGetValue(e.LineId, out var title) ? " · " + title : "");
            var row = Kit.Row(null, who, caption);
            if (e.Missed)
            {
                // This assumes the row's first StackPanel holds only TextBlocks, the first being
                // the name. First() and the cast throw if Kit.Row builds it otherwise.
                row.Children.OfType<System.Windows.Controls.StackPanel>().First().Children.Cast<TextBlock>().First()
                    .SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
            }

            var context = new SwipeRules.Item(true, "local", null, false, null, false, false);
            // The left swipe, the calls-list configuration: the call action.
            var left = SwipeRules.Action(SwipeRules.ListKind.Calls, SwipeDir.Start, context, gestures) is not null
                ? new RowAction("call", PhoneStrings.SaActCall, () => Call(e.Number, lines.ContainsKey(e.LineId) ? e.LineId : null))
                : null;
            var delete = new RowAction("delete", PhoneStrings.SaActDelete, () => Delete(e));
            var right = SwipeRules.Action(SwipeRules.ListKind.Calls, SwipeDir.End, context, gestures) is not null ? delete : null;
            // The menu's call passes no line, so it leaves on the default line. The swipe call
            // keeps the entry's line when that line still exists.
            rows.Add(RowActions.Wrap(row, PhoneUiElements.Id(PhoneUiElement.CallsRowBasics) + "-" + e.Id, who, left, right,
                gestures, new[] { new RowAction("call", PhoneStrings.SaActCall, () => Call(e.Number, null)), delete }));
        }

        panel.Children.Add(Kit.Group(null, rows, 0));
        return Scroll(panel);
    }

    /// <summary>Delete one call entry (the log of its side: P2P entries live in the peer's) and offer undo.</summary>
    private void Delete(LocalCallEntry e)
    {
        // The log is chosen by the same peer test used when listing, so the delete reaches the log
        // the entry came from.
        LocalCallLog log = PhoneEngine.IsPeer(e.Number) ? _host.Peer.Log : _host.Local.Log;
        var gone = log.Delete(e.Id);
        // Null means the entry was already gone, so no undo toast is shown.
        if (gone is null)
        {
            return;
        }

        GarvoraToasts.Show(this, PhoneStrings.SaEntryDeleted, PhoneStrings.SaActUndo, () => log.Restore(gone));
    }

    /// <summary>The active call screen (null when idle, or minimized while a call is still up).</summary>
    private SipCallPanel? _call;

    /// <summary>The call is minimized to a bell: the nav shows, the call keeps ringing or running.</summary>
    private bool _callMinimized;

    /// <summary>The one-second tick driving the call timer.</summary>
    private readonly DispatcherTimer _tick = new() { Interval = TimeSpan.FromSeconds(1) };

    /// <summary>The number box of the dial tab.</summary>
    private readonly TextBox _number = new() { MinHeight = 36, FontSize = 20 };

    /// <summary>The dial line of the dial tab: the account the call leaves on (default remembered past the keypad).</summary>
    private readonly ComboBox _lines = new() { MinWidth = 220, HorizontalAlignment = HorizontalAlignment.Left };

    /// <summary>The last used dial line: the remembered default of the combo, for later visits to the dial tab.</summary>
    private string? _dialLine;
}
