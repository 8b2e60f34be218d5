/*
 * Drives the concierge side of a paired intercom: a page on the shell's stack that waits for a
 * staff session, shows pairing, guest and language state, and opens the microphone only while the
 * talk button or space bar is held. Open pushes the page at once and attaches the session when it
 * arrives, so the constructor's first render shows the connecting state. Session and hub Changed
 * events, window size changes and a one-second timer all funnel into Queue, which batches them
 * into one Render; Render clears the panels and Fill rebuilds them from the current IntercomView.
 * OnShown and OnClosed subscribe and unsubscribe, and every path that hides or leaves the page
 * goes through Release so the mic is closed.
 */
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using VelreVan.Intercom;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.Platform.Power;
using Garvora.UI.Controls;
using Garvora.Voip.Intercom;

namespace VelreVan.Ui;

// сторінка пульта консьєржа
public sealed class IntercomStaffPage : StackPage
{
    /// <summary>
    /// Nothing is opened when the host has no intercom hub. The page is pushed before the session
    /// is awaited, and Attach runs only if OnClosed has not cleared _open in the meantime, so a
    /// page closed while pairing never subscribes to the session.
    /// </summary>
    public static async void Open(PhoneShell shell, string? preferDevice = null, bool byCode = false)
    {
        var hub = shell.Host.Intercom;
        if (hub is null) return;
        // подвійний тап: маршрут уже той — не пушимо другу копію
        if (shell.Pages.Top is IntercomStaffPage) return;
        // byCode preselects the pairing-code box, which Fill shows while _codeOpen is set.
        var page = new IntercomStaffPage(shell) { _codeOpen = byCode };
        shell.Pages.Push(page);
        page._hub = hub;
        page._s = await hub.OpenPairAsync(preferDevice);
        if (page._open) page.Attach();
    }

    private readonly PhoneShell _shell;

    private readonly StackPanel _body = new StackPanel();
    private readonly StackPanel _top = new StackPanel();
    private readonly StackPanel _talkBox = new StackPanel { Visibility = Visibility.Collapsed };
    private readonly StackPanel _bottom = new StackPanel();
    private readonly Button _talk;
    private readonly TextBlock _talkState;
    private readonly TextBox _code = new TextBox
    {
        FontSize = 18,
        MinHeight = 36,
        MaxLength = 24,
        CharacterCasing = CharacterCasing.Upper,
    };
    /// <summary>
    /// Drives OnTick once a second; it runs only while a session is attached and the page is open.
    /// </summary>
    private readonly DispatcherTimer _tick = new DispatcherTimer { Interval = System.TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Current staff session; null until OpenPairAsync completes, and OnShown may swap it for a
    /// newer staff session taken from the hub.
    /// </summary>
    private IntercomSession? _s;
    private bool _picking;       // показано список мов (picker)
    /// <summary>
    /// Set while a Render is already posted to the dispatcher, so bursts of change events cost one
    /// redraw.
    /// </summary>
    private bool _queued;
    private bool _userOff;       // вимкнувся вручну: не вмикати знов сам
    /// <summary>
    /// Cleared by OnClosed and set again by OnShown; checked by Open, auto-start and SyncAwake.
    /// </summary>
    private bool _open = true;
    private bool _autoBusy;      // зараз триває авто-вмикання режиму
    /// <summary>
    /// Screen keep-awake handle from KeepAwake.Hold; at most one is held and it is disposed when no
    /// longer wanted or on close.
    /// </summary>
    private System.IDisposable? _awake;
    /// <summary>
    /// Kept so the exact same delegate can be removed from the session's Changed event; null means
    /// no session subscription.
    /// </summary>
    private System.Action<IntercomView>? _onChanged;
    /// <summary>
    /// Window whose Deactivated event is hooked while the page is loaded.
    /// </summary>
    private Window? _win;
    private bool _held;          // ми тримаємо мікрофон (натиснута кнопка або пробіл)
    /// <summary>
    /// True only while the space bar, not the pointer, holds the mic, so losing keyboard focus can
    /// release it.
    /// </summary>
    private bool _keyHeld;
    private bool _codeOpen;
    /// <summary>
    /// Expanded state of the "More" disclosure, kept across redraws that rebuild it.
    /// </summary>
    private bool _moreOpen;
    /// <summary>
    /// Once set, further ToHub calls on this page do nothing.
    /// </summary>
    private bool _leaving;
    /// <summary>
    /// Shows the auto-off stop notice until mode comes back on or the user dismisses it.
    /// </summary>
    private bool _stopShown;
    /// <summary>
    /// Id of a collapsed language offer the user expanded, so it stays expanded after redraws.
    /// </summary>
    private string? _offerOpenId;
    /// <summary>
    /// When the current language-change notice was first shown; OnTick dismisses it 10 seconds
    /// later.
    /// </summary>
    private System.DateTimeOffset? _noticeAt;
    /// <summary>
    /// Live text of the auto-off warning band, updated in place by OnTick; reset on each Render.
    /// </summary>
    private TextBlock? _warnText;
    private bool _warnShown;
    private IntercomHub? _hub;
    /// <summary>
    /// Hub Changed handler, stored so HookHub can remove it.
    /// </summary>
    private System.Action? _onHub;

    private IntercomStaffPage(PhoneShell shell)
    {
        _shell = shell;
        Title = PhoneStrings.CtrIcTitle;
        this.TestId("icom-staff");
        _code.TestId("icom-pair-code").A11yName(PhoneStrings.CtrIcCode)
            .KeyDown += (_, e) => { if (e.Key == Key.Enter) _ = Claim(); };
        _body.Children.Add(_top);
        _body.Children.Add(_talkBox);
        _body.Children.Add(_bottom);

        // кнопка тримається мишею / пальцем / пробілом.
        // мікрофон відкритий, поки вона затиснута; будь-який реліз чи втрата захоплення — закрито.
        _talk = new Button { Content = Kit.Text(PhoneStrings.CtrIcTalk, "Garvora.Text.Title", 0), HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 16, 0, 0) };
        _talk.SetResourceReference(StyleProperty, "Garvora.Style.PrimaryButton");
        // Mouse capture keeps the release event coming to the button even when the pointer slides
        // off it; Hold(false) also runs on LostMouseCapture, so any way the capture ends closes
        // the mic.
        _talk.PreviewMouseLeftButtonDown += (_, e) => { Hold(true); _talk.CaptureMouse(); e.Handled = true; };
        _talk.PreviewMouseLeftButtonUp += (_, e) => { Hold(false); _talk.ReleaseMouseCapture(); e.Handled = true; };
        _talk.LostMouseCapture += (_, _) => Hold(false);
        // Touch follows the same pattern per touch device, so a finger lifted outside the button
        // still releases.
        _talk.TouchDown += (_, e) => { Hold(true); _talk.CaptureTouch(e.TouchDevice); e.Handled = true; };
        _talk.TouchUp += (_, e) => { Hold(false); _talk.ReleaseTouchCapture(e.TouchDevice); e.Handled = true; };
        _talk.LostTouchCapture += (_, _) => Hold(false);
        AutomationProperties.SetHelpText(_talk, PhoneStrings.CtrIcTalkHint);
        _talk.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomTalk));
        _talkBox.Children.Add(_talk);
        _talkState = Kit.Caption("", 6);
        _talkState.HorizontalAlignment = HorizontalAlignment.Center;
        _talkBox.Children.Add(_talkState.TestId("icom-talk-state"));

        var scroll = new ScrollViewer { Focusable = false, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        scroll.Content = new Border { MaxWidth = 600, Padding = new Thickness(16, 12, 20, 24), Child = _body };
        Content = scroll;
        // The talk button's side is computed from ActualWidth and ActualHeight inside Fill, so a
        // resize needs a redraw.
        SizeChanged += (_, _) => Queue();   // ширина кнопки (квадрат зі сторони екрана)
        // пробіл: тримає мікрофон
        PreviewKeyDown += (_, e) =>
        {
            // Auto-repeat key-downs are ignored, and space typed into the code box stays text
            // rather than opening the mic.
            if (e.Key != Key.Space || e.IsRepeat || _code.IsKeyboardFocusWithin) return;
            // Space only holds the mic when the talk box is shown and the button is enabled,
            // matching what a pointer could press.
            if (_talkBox.Visibility != Visibility.Visible || !_talk.IsEnabled) return;
            _keyHeld = true; Hold(true); e.Handled = true;
        };
        // Key-up releases whenever a session exists; Hold ignores it if the mic is already closed.
        PreviewKeyUp += (_, e) => { if (e.Key != Key.Space || _s is null) return; _keyHeld = false; Hold(false); e.Handled = true; };
        // If focus leaves the page while space is held, the key-up would arrive elsewhere, so the
        // mic is released here.
        IsKeyboardFocusWithinChanged += (_, e) => { if (e.NewValue is bool on && !on && _keyHeld) { _keyHeld = false; Hold(false); } };
        // пішла з екрана або вікно втратило фокус — гасимо мікрофон
        IsVisibleChanged += (_, e) => { if (e.NewValue is false) Release(); };
        // Deactivation of the host window releases the mic; the handler is removed on Unloaded so
        // the window stops calling into a page that has left the tree.
        Loaded += (_, _) => { _win = Window.GetWindow(this); if (_win is not null) _win.Deactivated += OnDeactivated; };
        Unloaded += (_, _) => { if (_win is not null) _win.Deactivated -= OnDeactivated; _win = null; };
        _tick.Tick += (_, _) => OnTick();
        // _s is still null at this point, so this first render shows the connecting caption.
        Render();
    }

    private void OnDeactivated(object? sender, System.EventArgs e) => Release();

    // знімає мікрофон: неактивне вікно, прихована сторінка, вихід. ідемпотентне
    private void Release()
    {
        _keyHeld = false;
        if (_talk.IsMouseCaptured) _talk.ReleaseMouseCapture();
        _talk.ReleaseAllTouchCaptures();
        Hold(false);
    }

    // лише на зміну: повтор того самого стану в сесію не йде
    private void Hold(bool down)
    {
        if (_held == down) return;
        _held = down;
        _s?.Talk(down);
    }

    private void Attach()
    {
        // The hub is hooked first so a session that arrives later still triggers redraws.
        HookHub(true);
        if (_s is null) { Render(); return; }               // сесії ще нема: малюємо очікування
        // Every session change only queues a redraw; the view is read fresh in Fill.
        _onChanged = _ => Queue();
        _s.Changed += _onChanged;
        _tick.Start();
        Render();
    }

    // хаб змінився → перемальовуємо; при закритті відписуємось
    private void HookHub(bool on)
    {
        // The old handler is always removed before a new one is added, so Attach and OnShown can
        // both call this without double subscription.
        if (_hub is null) return;
        if (_onHub is not null) _hub.Changed -= _onHub;
        _onHub = null;
        if (!on) return;
        _onHub = Queue;
        _hub.Changed += _onHub;
    }

    private void Queue()
    {
        // _queued is cleared before Render runs, so a change raised during Render schedules one
        // more pass instead of being lost.
        if (_queued) return;
        _queued = true;
        Dispatcher.BeginInvoke(new System.Action(() => { _queued = false; Render(); }));
    }

    protected override void OnShown()
    {
        _open = true;
        _userOff = false; // повернулись на сторінку — авто-вмикання знову дозволене
        if (_s is not null) _tick.Start();
        HookHub(true);
        // з'єднання встигло доїхати, поки нас не було: беремо його зараз
        var cur = _hub?.Session;
        // Only a staff-role session different from the current one is adopted; the old session's
        // handler is removed first so its events stop reaching this page.
        if (cur is not null && cur.Role == IcomRole.Staff && !ReferenceEquals(cur, _s))
        {
            if (_s is not null && _onChanged is not null) _s.Changed -= _onChanged;
            _s = cur;
            _onChanged ??= _ => Queue();
            _s.Changed += _onChanged;
        }
        else if (_s is not null && _onChanged is null)      // показали знов — приймаємо зміни
        {
            _onChanged = _ => Queue();
            _s.Changed += _onChanged;
        }
        Queue();
    }

    protected override void OnClosed()
    {
        // Closing stops the timer, closes the mic, drops both subscriptions and lets the screen
        // sleep again.
        _open = false;
        _tick.Stop();
        Release();
        if (_s is not null && _onChanged is not null) _s.Changed -= _onChanged;
        _onChanged = null;
        HookHub(false);
        _awake?.Dispose();
        _awake = null;
    }

    private void OnTick()
    {
        var s = _s;
        if (s is null) return;
        // смужка попередження щосекунди: поява чи зникнення — перемальовування, інакше лише текст
        var x = WarnSec(s);
        // Comparison binds before inequality: a redraw happens only when the band should appear or
        // disappear; otherwise just its seconds text changes.
        if (x > 0 != _warnShown) Queue();
        else if (x > 0 && _warnText is not null) _warnText.Text = PhoneStrings.CtrIcAutoOffWarn(x);
        if (_noticeAt is { } at && System.DateTimeOffset.UtcNow - at >= System.TimeSpan.FromSeconds(10))
        { _noticeAt = null; s.DismissLangNotice(); }    // повідомлення про зміну мови — 10 с
        // «Гість під'єднався» — 4 с, потім прибираємо
        if (_hub?.GuestJoinedAt is { } j && System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - j >= 4000)
            _hub.GuestJoinedShown();
    }

    // секунди до авто-вимкнення, якщо вже в межах попередження; інакше 0
    private static int WarnSec(IntercomSession s)
    {
        // No scheduled auto-off time means no warning.
        if (s.AutoOffAt is not { } end) return 0;
        var left = end - System.DateTimeOffset.UtcNow;
        if (left <= System.TimeSpan.Zero || left > IntercomSession.AutoOffWarnBefore) return 0;
        // Rounds up: with 12.3 s left the band reads 13, and with 0.2 s left it reads 1, so it
        // never reads 0 while time remains.
        return (int)System.Math.Ceiling(left.TotalSeconds);
    }

    private async Task Claim()
    {
        if (_s is null) return;
        // Only a successful claim clears the code and closes the box; on false the typed code
        // stays for editing.
        if (await _s.ClaimAsync(_code.Text))
        {
            _code.Text = "";
            _codeOpen = false;
        }
    }

    // екран не гасне, поки так велить KioskAwake
    private void SyncAwake(bool mode)
    {
        // Whether to hold the screen awake comes from KioskAwake.Staff, given the mode flag and
        // whether the page is open and visible.
        var want = VelreVan.Intercom.KioskAwake.Staff(mode, _open && IsVisible);
        if (want && _awake is null) _awake = KeepAwake.Hold("intercom-staff");
        else if (!want && _awake is not null) { _awake.Dispose(); _awake = null; }
    }

    private void Render()
    {
        // фокус переживає перемальовування
        var preserve = IntercomFocus.Capture(this);
        // поле коду одне: виймаємо його з попереднього батька
        if (_code.Parent is Panel prev) prev.Children.Remove(_code);
        _top.Children.Clear();
        _bottom.Children.Clear();
        // The old warning text block is discarded with the panels, so OnTick must not keep writing
        // to it.
        _warnText = null;
        _warnShown = false;

        Fill();
        IntercomFocus.Restore(this, preserve);
    }

    private void Fill()
    {
        _top.Children.Add(Kit.Caption(PhoneStrings.CtrIcIntro, 0));
        var s = _s;
        // While there is no session or the view is still loading, only the connecting caption is
        // shown and the talk box is hidden.
        if (s is null || s.View.Loading)
        {
            HideTalk();
            _top.Children.Add(Kit.Caption(PhoneStrings.CtrIcConnecting, 12));
            return;
        }
        var v = s.View;
        SyncAwake(v.Mode);
        // авто-вимкнення спрацювало: само не вмикаємо, показуємо причину
        if (v.AutoOff) { _userOff = true; _stopShown = true; }
        if (v.Mode) _stopShown = false;
        // авто-вмикання режиму — лише коли попереднє вже завершилось
        if (_open && !_autoBusy && IntercomAutoStart.Should(v, _userOff))
        {
            _autoBusy = true;
            // ContinueWith runs whether the call succeeded or failed, then returns to the
            // dispatcher to clear the flag and redraw.
            s.SetModeAsync(true).ContinueWith(_ => Dispatcher.BeginInvoke(
                new System.Action(() => { _autoBusy = false; Queue(); })),
                TaskScheduler.Default);
        }
        if (!v.Available)
        {
            HideTalk();
            _top.Children.Add(Kit.Text(IntercomUi.ReasonText(v.Reason) ?? PhoneStrings.CtrIcWhyOff, "Garvora.Text.Body", 12));
            return;
        }
        // вибір мови гостя
        if (_picking)
        {
            HideTalk();
            _top.Children.Add(Kit.TextButton("‹ " + PhoneStrings.CtrIcTitle, "icom-lang-back", () => { _picking = false; Render(); }));
            // The current guest language is marked only when the staff or the guest picked it; for
            // any other source null is passed.
            _top.Children.Add(IntercomUi.LangList(v.PeerLangSource is "by_staff" or "picked" ? v.PeerLang : null,
                l => { _picking = false; s.PickGuestLang(l); Render(); }, true, "icom-lang-list", "icom-lang-auto"));
            return;
        }
        // доступність гостя: з огляду хаба, інакше з Entry
        var guest = _hub?.Overview?.Policy.Guest ?? _hub?.Entry.Guest;
        if (v.Pair == IntercomPairState.None)
        {
            HideTalk();
            var hub = _hub;
            var onFreshReuse = hub is not null && hub.GuestEnded;
            // After a guest session ends, the stop notice offers the next guest only when a guest
            // code is available; that action dismisses the flag before opening the code page.
            if (hub is not null && hub.GuestEnded)
                _top.Children.Add(IntercomBlocks.StopReason(PhoneStrings.CtrIcGwOver,
                    guest is { Available: true } ? PhoneStrings.CtrIcGuestNext : null,
                    () => { hub.DismissGuestEnded(); IntercomGuestCodePage.Open(_shell, false); }, hub.DismissGuestEnded));
            if (_codeOpen) _top.Children.Add(PairBox(v, PhoneUiElements.Id(PhoneUiElement.IntercomEntry)));
            if (!onFreshReuse && !_codeOpen)
            {
                // пристрою нема, а ми зверху — до хаба; інакше чекаємо
                if (s.HasDevice || !ReferenceEquals(Stack?.Top, this))
                    _top.Children.Add(Kit.Caption(PhoneStrings.CtrIcConnecting, 12));
                else ToHub();
                return;
            }
            var hubBtn = Kit.NavRow(PhoneStrings.CtrIsHubTitle, null, "icom-hub-open", ToHub, null);
            hubBtn.Margin = new Thickness(0, 12, 0, 0);
            _top.Children.Add(hubBtn);
            return;
        }
        // With a guest on the line the live guest controls replace the pair status and the code
        // box.
        if (v.Guest)
            _top.Children.Add(GuestLive());
        else
        {
            _top.Children.Add(Status(v, guest));
            if (_codeOpen) _top.Children.Add(PairBox(v, "icom-pair-another"));
        }
        // The stop notice's Start action clears both flags so auto-start is allowed again and
        // turns mode on.
        if (_stopShown && !v.Mode)
            _top.Children.Add(IntercomBlocks.StopReason(
                PhoneStrings.CtrIcAutoOff(15), PhoneStrings.CtrIcStart,
                () => { _stopShown = false; _userOff = false; s.SetModeAsync(true); },
                () => { _stopShown = false; Render(); }));
        // Only one problem line is shown: a mic issue first, then a lost line with a reconnect
        // button, then the media error when mode is off.
        if (v.MicIssue is { } issue) _top.Children.Add(IntercomBlocks.Issue(IntercomBlocks.MicIssueText(issue),
            issue == "mic_denied" ? PhoneStrings.CtrFixOpenSettings : null, issue == "mic_denied" ? IntercomBlocks.OpenMicSettings : null));
        else if (v.LineLost)
        {
            _top.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.CtrIcLinkLost, 6), "Garvora.Brand.Danger.Brush").TestId("icom-line-lost"));
            var reconnect = Kit.TextButton(PhoneStrings.CtrIcReconnect, "icom-reconnect", s.Reconnect);
            reconnect.HorizontalAlignment = HorizontalAlignment.Left;
            _top.Children.Add(reconnect);
        }
        else if (v.Error == "media" && !v.Mode)
            _top.Children.Add(Kit.Colored(Kit.Caption(PhoneStrings.CtrIcMicNeeded, 6), "Garvora.Brand.Danger.Brush").TestId("icom-mic-needed"));
        if (v.Connecting) _top.Children.Add(Kit.Caption(PhoneStrings.CtrIcConnecting, 6));
        // The reason text is shown in danger colour only while mode is on.
        if (IntercomUi.ReasonText(v.Reason) is { } why && v.Mode) _top.Children.Add(Kit.Colored(Kit.Caption(why, 6), "Garvora.Brand.Danger.Brush"));
        if (v.Mode)
        {
            var warn = WarnSec(s);
            if (warn > 0)
            {
                // Tapping the warning asks the session to stay on and redraws at once instead of
                // waiting for the next tick.
                _top.Children.Add(IntercomBlocks.AutoOffWarn(out var t, warn, () => { s.KeepOn(); Render(); }));  // тап — лишитися ввімкненим
                _warnText = t; _warnShown = true;
            }
        }

        var langRow = Kit.NavRow(v.PeerLang is { Length: > 0 } l ? PhoneStrings.CtrIsGuestLang(IntercomUi.LangName(l)) : PhoneStrings.CtrIsGuestLangAuto,
            null, PhoneUiElements.Id(PhoneUiElement.IntercomPeerLang), () => { _picking = true; Render(); }, null);
        langRow.Margin = new Thickness(0, 12, 0, 0);
        _top.Children.Add(langRow);

        var offer = v.LangOffer;
        if (offer is not null)
        {
            // розгорнута пропозиція лишається розгорнутою між перемальовуваннями
            if (!offer.Collapsed || _offerOpenId == offer.Id)
                _top.Children.Add(IntercomBlocks.Offer(offer, yes =>
                { _offerOpenId = null; s.AnswerLangOffer(offer.Id, yes); }));
            else
                _top.Children.Add(IntercomBlocks.Chip(offer, () => { _offerOpenId = offer.Id; Render(); }));
        }
        if (v.LangNotice is { Kind: "changed" } n)
        {
            // ??= keeps the first display time across redraws; the else branch resets it so the
            // next notice gets its own 10 seconds.
            _noticeAt ??= System.DateTimeOffset.UtcNow; // відлік — з першого показу
            _top.Children.Add(IntercomBlocks.Notice(PhoneStrings.CtrIcNoticePeerPicked(IntercomUi.LangName(n.Lang)), n.Prev, () => s.RevertLangNotice(), () => s.DismissLangNotice()));
        }
        else _noticeAt = null;

        // кнопка — квадрат; до першого виміру беремо 400×600, ширина не більше 600
        var side = VelreVan.Intercom.KioskLayout.TalkSize(
            System.Math.Min(ActualWidth > 0 ? ActualWidth : 400, 600),
            ActualHeight > 0 ? ActualHeight : 600);
        _talk.Width = _talk.Height = side;
        // In mode the button is disabled only while the peer is talking; outside mode it is
        // enabled only when paired.
        _talk.IsEnabled = v.Mode ? v.Talk != IntercomTalkState.PeerTalking : v.Pair == IntercomPairState.Paired;
        // Label priority: connecting while mode starts or the link connects, then the talk state's
        // label, then the hint.
        _talkState.Text = v.ModeStarting || v.Connecting ? PhoneStrings.CtrIcConnecting
            : v.Mode ? PhoneStrings.Table.Get(IntercomKeys.LabelKey(v.Talk))
            : PhoneStrings.CtrIcTalkHint;
        _talkBox.Visibility = Visibility.Visible;
        // кнопку вимкнено під час тримання — відпускаємо
        if (!_talk.IsEnabled && _held) Release();

        _bottom.Children.Add(IntercomUi.Feed(v.Feed, false, PhoneUiElements.Id(PhoneUiElement.IntercomFeed)));
        _bottom.Children.Add(More(s, v, guest));
    }

    // стан пари з пристроєм; для чужої пари — перехід до хаба і QR гостя
    private FrameworkElement Status(IntercomView v, IntercomGuestAvail? guest)
    {
        // An empty or missing device label falls back to the generic point title.
        var dev = v.DeviceLabel is { Length: > 0 } d ? d : PhoneStrings.CtrIcPointTitle;
        var col = new IdStack { Margin = new Thickness(0, 12, 0, 0) };
        // ok may be cleared by IntercomPointMic.Status through out; false paints the status in the
        // danger brush.
        bool ok = true;
        // For Paired, a point-mic status message replaces the plain online text when Status
        // returns one.
        var stateText = v.PairShown switch
        {
            IntercomPairState.PeerOffline => PhoneStrings.CtrIsStandNotOnline(dev),
            IntercomPairState.Paired =>
                IntercomPointMic.Status(v.PointMic, dev, out ok) is { } c
                    ? IntercomSimpleUi.Text(c)
                    : PhoneStrings.CtrIsStatusOnline(dev),
            _ => IntercomUi.PairText(v.PairShown, v.DeviceLabel),
        };
        // An offline peer always paints the status in the danger brush.
        if (v.PairShown == IntercomPairState.PeerOffline) ok = false;
        var text = Kit.Text(stateText, "Garvora.Text.Body", 0).TestId(PhoneUiElements.Id(PhoneUiElement.IntercomMode));
        text.TextWrapping = TextWrapping.Wrap;
        if (!ok) text.SetResourceReference(TextBlock.ForegroundProperty, "Garvora.Brand.Danger.Brush");
        // Polite live setting lets screen readers announce status changes without interrupting.
        AutomationProperties.SetLiveSetting(text, AutomationLiveSetting.Polite);
        col.Children.Add(text);
        // An offline peer gets a way to another stand and, when guests are available, to the guest
        // QR page.
        if (v.PairShown == IntercomPairState.PeerOffline)
        {
            var row = new WrapPanel { Margin = new Thickness(0, 4, 0, 0) };
            row.Children.Add(Kit.TextButton(PhoneStrings.CtrIsOtherStand, "icom-status-other-stand", ToHub));
            if (guest is { Available: true })
                row.Children.Add(Kit.TextButton(PhoneStrings.CtrIcGuestQr, "icom-status-guest-qr",
                    () => IntercomGuestCodePage.Open(_shell, false)));
            col.Children.Add(row);
        }
        return col.TestId("icom-pair-state");
    }

    // додаткові дії під «Ще»
    private FrameworkElement More(IntercomSession s, IntercomView v, IntercomGuestAvail? guest)
    {
        // The open state is passed in and written back through the callback so the rebuilt
        // disclosure keeps its expanded state.
        return Kit.Disclosure(PhoneStrings.CtrIsMore, "icom-more",
            () =>
            {
                var col = new IdStack();
                void act(string text, string id, System.Action onClick, bool danger = false)
                {
                    var b = Kit.TextButton(text, id, onClick);
                    b.HorizontalAlignment = HorizontalAlignment.Left;
                    if (danger) b.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.Danger.Brush");
                    col.Children.Add(b);
                }
                act(PhoneStrings.CtrIsGuestLangPick, "icom-more-guest-lang", () => { _picking = true; Render(); });
                var me = Kit.Caption(PhoneStrings.CtrIsMyLang(IntercomUi.LangName(IntercomDeviceLang.LangForTag(IntercomUi.UiTag) ?? IntercomUi.UiTag)), 4);
                me.Margin = new Thickness(12, 4, 0, 4);
                col.Children.Add(me.TestId("icom-more-my-lang"));
                act(PhoneStrings.CtrIsOtherStand, "icom-more-other-stand", ToHub);
                // With a guest on the line the disconnect action ends the guest; otherwise it
                // unpairs the stand after confirmation.
                if (v.Guest)
                    act(PhoneStrings.CtrIcGuestEnd, "icom-more-disconnect", () => _hub?.EndGuestAsync());
                else
                    act(PhoneStrings.CtrIsDisconnectStand, "icom-more-disconnect", () => _ = ConfirmUnpair(s, v.DeviceLabel), danger: true);
                if (guest is not null)
                    act(PhoneStrings.CtrIcGuestQr, "icom-more-guest-qr", () =>
                    {
                        // When guests are unavailable the action explains why instead, telling the
                        // explainer whether the user is the owner.
                        if (guest.Available) IntercomGuestCodePage.Open(_shell, false);
                        else IntercomUi.GuestWhy(_shell, guest.Reason, _hub?.Entry.Owner == true);
                    });
                // Switching mode off by hand sets _userOff so auto-start does not turn it back on.
                if (v.Mode) act(PhoneStrings.CtrIcEnd, "icom-more-off", () => { _userOff = true; s.SetModeAsync(false); });
                if (_hub?.Entry.Owner == true)
                    act(PhoneStrings.CtrIsSettings, "icom-more-settings", () =>
                        IntercomSimpleUi.OpenAdmin(_shell, "/intercom/?modal=icom-settings"));
                return col.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomMore));
            },
            _moreOpen, open => _moreOpen = open);
    }

    private void ToHub()
    {
        // Fill can call this on every redraw while unpaired; _leaving lets only the first call
        // act.
        if (_leaving || Stack is not { } stack) return;
        _leaving = true;
        // Deferred to the dispatcher so the stack is not changed in the middle of Render.
        Dispatcher.BeginInvoke(new System.Action(() =>
        {
            // The page below is read before the pop; the hub is opened only if that page is not
            // already the hub.
            var back = stack.Pages.Count > 1 ? stack.Pages[stack.Pages.Count - 2] : null;
            if (ReferenceEquals(stack.Top, this)) stack.Pop(this);
            // під нами не хаб — відкриваємо хаб
            if (back is not IntercomHubPage) IntercomHubPage.Open(_shell);
        }));
    }

    // гість на лінії: завершити / наступний гість
    private FrameworkElement GuestLive()
    {
        var col = new StackPanel { Margin = new Thickness(0, 12, 0, 0) };
        // The joined banner shows while GuestJoinedAt is set; OnTick clears it through the hub
        // after 4 seconds.
        if (_hub?.GuestJoinedAt is not null)
        {
            var joined = Kit.Colored(Kit.Text(PhoneStrings.CtrIcGuestJoined, "Garvora.Text.Section", 0), "Garvora.Brand.Success.Brush").TestId("icom-guest-joined");
            AutomationProperties.SetLiveSetting(joined, AutomationLiveSetting.Polite);
            col.Children.Add(joined);
        }
        col.Children.Add(Kit.Text(PhoneStrings.CtrIcGuestLabel, "Garvora.Text.Body", 0).TestId("icom-guest-chip"));
        var row = new WrapPanel { Margin = new Thickness(0, 8, 0, 0) };
        var end = Kit.Button(PhoneStrings.CtrIcGuestEnd, false, "icom-guest-end", () => _hub?.EndGuestAsync());
        end.Margin = new Thickness(0, 0, 8, 4);
        row.Children.Add(end);
        var next = Kit.Button(PhoneStrings.CtrIcGuestNext, false, "icom-guest-next",
            () => IntercomGuestCodePage.Open(_shell, false, true));
        next.Margin = new Thickness(0, 0, 8, 4);
        row.Children.Add(next);
        col.Children.Add(row);
        return col.TestId(PhoneUiElements.Id(PhoneUiElement.IntercomGuestLive));
    }

    private void HideTalk()
    {
        // The mic is released only if the talk box was showing, then the box is collapsed.
        if (_talkBox.Visibility == Visibility.Visible) Release();
        _talkBox.Visibility = Visibility.Collapsed;
    }

    private StackPanel PairBox(IntercomView v, string testId)
    {
        var box = new StackPanel();
        box.Children.Add(Kit.Label(PhoneStrings.CtrIcPair, 12));
        box.Children.Add(Kit.Caption(PhoneStrings.CtrIcPairHint, 0));
        box.Children.Add(Kit.Caption(PhoneStrings.CtrIcCode, 8));
        box.Children.Add(_code);
        box.Children.Add(Kit.Button(PhoneStrings.CtrIcPair, true, "icom-pair-submit", () => _ = Claim()));
        // A media error is left out here because Fill reports it separately; other errors fall
        // back to the raw code when no reason text exists.
        if (v.Error is { } err && err != "media")
            box.Children.Add(Kit.Colored(Kit.Caption(IntercomUi.ReasonText(err) ?? err, 6), "Garvora.Brand.Danger.Brush"));
        return box.TestId(testId);
    }

    // unpair runs only on explicit confirm
    private async Task ConfirmUnpair(IntercomSession s, string? device)
    {
        // An empty or missing device label falls back to the generic point title in the
        // confirmation text.
        var dev = device is { Length: > 0 } ? device : PhoneStrings.CtrIcPointTitle;
        var dialog = new GarvoraDialog
        {
            Title = PhoneStrings.CtrIsDisconnectStand,
            Content = GarvoraDialogs.Message(PhoneStrings.CtrIcUnpairConfirm(dev)),
            PrimaryText = PhoneStrings.CtrIsDisconnectStand,
            SecondaryText = PhoneStrings.CtrIcCancel,
            IsDestructive = true,
            PrimaryTestId = "icom-unpair-yes",
            SecondaryTestId = "icom-unpair-cancel",
        }.TestId("icom-unpair-confirm");
        // Cancelling or closing the dialog returns without unpairing.
        if (!await GarvoraDialogs.ShowAsync(this, dialog)) return;
        await s.UnpairAsync();
    }
}
