/*
 * The main WPF window of the phone client. It switches a single content host between a loading
 * box, sign-in, the connect view, the full shell and a SIP-only shell, depending on the session
 * and account state. It routes launch and activation arguments (toasts, push wakes, deep links,
 * desk-phone and PBX notices) to the shell, or parks them in pending fields until ShowShell
 * consumes them. Engine events drive incoming-call handling: wake and auto-answer checks first,
 * then a toast or a separate IncomingWindow, which OnEngineChanged closes once the call stops
 * ringing. Closing hides the window to the tray, and only Exit shuts the application down.
 */
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Contacts;
using VelreVan.Device;
using VelreVan.Discovery;
using VelreVan.Handoff;
using VelreVan.Calllog;
using VelreVan.Home;
using VelreVan.Ring;
using VelreVan.Ui.Ring;
using VelreVan.Ui.Settings;
using VelreVan.Ui.Tasks;
using VelreVan.Tasks;
using VelreVan.Platform.Headset;
using Garvora.Voip;
using Garvora.Voip.Local;
using Garvora.Voip.Rtc;
using Microsoft.Win32;
using Forms = System.Windows.Forms; // for Screen
using System.ComponentModel;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Threading;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using VelreVan.Ui.P2p;
using VelreVan.Ui.SipMode;
using VelreVan.Order;
using VelreVan.Push;
using VelreVan.Session;
using VelreVan.Settings;
using VelreVan.Strings;
using VelreVan.UiModel;
using System.Net.NetworkInformation;
using System.Windows;
using VelreVan.Platform;
using VelreVan.DeskPhones;

namespace VelreVan.Ui;

public sealed class PhoneWindow : Window
{
    /// <summary>
    /// Used as the window title and passed to the sign-in view.
    /// </summary>
    public static string AppTitle => "VelreVan";

    /// <summary>
    /// Minimum gap between upkeep runs triggered by the window being activated; activations sooner
    /// than this after the last MaintainAsync only recheck place losses.
    /// </summary>
    private static readonly TimeSpan ReturnMaintainEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Time budget given to PBX page closing and session revocation in CloseSelfServeAsync and
    /// after connecting a place.
    /// </summary>
    private static readonly TimeSpan SignOutRevokeTimeout = TimeSpan.FromSeconds(5);

    private readonly PhoneHost _host;
    private readonly ICoreLog _log;
    private readonly PhoneTray _tray;
    private readonly IncomingToast _toast;
    private readonly PhoneWake _wake;
    /// <summary>
    /// Created on the first successful sign-in and kept across later sign-ins; disposed only in
    /// Exit.
    /// </summary>
    private HeadsetHub? _headset;
    /// <summary>
    /// Null while loading, signed out, on the connect screen or in SIP mode; most activation paths
    /// check it to choose between acting now and storing a pending action.
    /// </summary>
    private PhoneShell? _shell;
    /// <summary>
    /// This and the other _pending fields hold an activation that arrived before a shell existed;
    /// ShowShell consumes and clears each one, except _pendingSocial, which ShowSignIn consumes. A
    /// newer activation of the same kind overwrites an older one.
    /// </summary>
    private TaskToastActions.Click? _pendingTask;
    /// <summary>
    /// Party, number and call id from a missed-call notice, in that order.
    /// </summary>
    private (string, string, string)? _pendingMissed;
    private PbxEventPush? _pendingPbx;
    private DeskPhoneBindPush? _pendingDesk;
    private readonly DeskPhoneBindNotice _deskNotice;
    private CallRequest? _pendingRequest;
    /// <summary>
    /// Set when a call link carried no number; ShowShell then opens the dial pad instead of
    /// dialing.
    /// </summary>
    private bool _pendingEmptyLink;
    private QuickKind? _pendingQuick;
    private CheckoutReturnLink? _pendingReturn;
    private string? _pendingSocial;
    /// <summary>
    /// The one host whose Content is swapped by every Show* method; dialogs are also anchored to
    /// it.
    /// </summary>
    private readonly ContentControl _screen = new();
    /// <summary>
    /// Periodic upkeep; started once an account is connected and stopped on sign-out, session
    /// revocation and exit.
    /// </summary>
    private readonly DispatcherTimer _maintain = new() { Interval = TimeSpan.FromMinutes(15) };
    /// <summary>
    /// Open incoming-call windows keyed by call id with ordinal comparison, at most one window per
    /// id.
    /// </summary>
    private readonly Dictionary<string, IncomingWindow> _incoming = new(StringComparer.Ordinal);
    /// <summary>
    /// Call ids currently shown as a toast instead of a window; together with _incoming these are
    /// the ids OnEngineChanged rechecks.
    /// </summary>
    private readonly HashSet<string> _toasted = new(StringComparer.Ordinal);
    /// <summary>
    /// Starts at MinValue so the first activation after sign-in passes the ReturnMaintainEvery
    /// check until MaintainAsync stamps it.
    /// </summary>
    private DateTimeOffset _lastMaintain = DateTimeOffset.MinValue;
    private readonly OpenClientOnAnswer _openOnAnswer = new();

    public PhoneWindow(PhoneHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        Title = AppTitle;
        // Runs before the content is built and reads the saved placement through _host, so _host
        // must already be assigned.
        PlaceLikePhone();

        _scaffold = new ScreenScaffold { ShowHeader = false, Content = _screen };
        _frame = new PhoneFrame(this, _scaffold);
        _frame.Relocalize();
        // Language and view changes are marshalled onto this window's dispatcher before the frame
        // or scale is touched.
        GarvoraLanguage.Changed += delegate { Dispatcher.BeginInvoke(() => _frame.Relocalize()); };
        ApplyScale();
        _host.ViewChanged += () => Dispatcher.BeginInvoke(ApplyScale);
        Content = _frame;
        // The zoom hook needs the native window, which exists only once SourceInitialized fires.
        SourceInitialized += delegate { HwndSource.FromHwnd(new WindowInteropHelper(this).Handle)?.AddHook(ZoomHook); };
        StateChanged += delegate { OnStateChanged(); };
        PreviewKeyDown += (_, e) => _shell?.HandleWindowKey(e);

        // Tray actions, in order: bring the window forward, hang up every call, exit the
        // application.
        _tray = new PhoneTray(BringToFront, () => _host.Engine?.HangupAll(), Exit);
        _toast = new IncomingToast(log);
        _deskNotice = new DeskPhoneBindNotice(host, log);
        // PhoneWake shares the dispatcher and is given callbacks to remove a toast, show a tray
        // notice for a missed wake, answer a call and handle a PBX event.
        _wake = new PhoneWake(host, log, Dispatcher,
            id => _toast.Remove(id),
            () => _tray.Notify(PhoneStrings.WakeMissedTitle, PhoneStrings.WakeMissedText),
            id => AnswerCall(id),
            (ev, action) => OnPbxEvent(ev, action));
        // Intercepted so the close button hides the window instead of quitting.
        Closing += OnClosing;
        _host.Prefs.AutoAnswerChanged += () => Dispatcher.BeginInvoke(TrayAutoAnswer);
        // Runs the action inline when already on the UI thread; otherwise Invoke blocks the caller
        // until the UI thread has run it.
        _host.OnUi = run => { if (Dispatcher.CheckAccess()) run(); else Dispatcher.Invoke(run); };
        _host.DropPush = () => _wake.DropAsync();
        _host.ResyncPush = () => _wake.SyncAsync(force: true);
        // Колбэк может прилететь из любого потока.
        _host.RequestSignIn = () => Dispatcher.BeginInvoke(ShowSignIn);
        _host.SessionRevoked += who => Dispatcher.BeginInvoke(() => OnSessionRevokedAsync(who));
        _host.Connector.PlaceLost += _ => Dispatcher.BeginInvoke(() => OnPlaceLostAsync());
        // Each time the window gains focus, losses are rechecked and upkeep may run.
        Activated += delegate { OnWindowReturned(); };
        IntercomKnockNotice.Bind(this);
        _maintain.Tick += async (_, _) => await MaintainAsync();
        // An address change is passed with addressOnly set; a resume from sleep below goes through
        // the same handler with addressOnly false.
        NetworkChange.NetworkAddressChanged += delegate { Dispatcher.BeginInvoke(() => OnNetworkChanged("адрес", addressOnly: true)); };
        // После сна сокеты Windows и голосовой медиа-стек обычно уже мертвы, а изменения сетевого адреса может и не быть — возобновление отдельное событие.
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume) Dispatcher.BeginInvoke(() => OnNetworkChanged("пробуждение"));
        };
    }

    private void ApplyScale()
    {
        // Percent is turned into a factor, e.g. 125 becomes 1.25; exactly 1 uses the identity
        // transform so no scaling layout pass is added.
        var scale = PhoneUiScales.Percent(_host.View.Scale) / 100d;
        _scaffold.LayoutTransform = scale == 1 ? Transform.Identity : new ScaleTransform(scale, scale);
        // The view's theme goes to the kit; System follows the Windows app theme.
        var theme = Garvora.UI.Theme.GarvoraTheme.Preferences with { Dark = _host.View.Theme == PhoneUiTheme.System ? null : _host.View.Theme == PhoneUiTheme.Dark };
        Garvora.UI.Theme.GarvoraTheme.Apply(theme);
    }

    // MARK: context handoff

    public void ShowFront(string[] args)
    {
        var desk = DeskPhoneBindNotice.Parse(args);
        if (desk != null && DeskInBackground(desk))
        {
            StartHidden();
            OnDeskPhoneNotice(desk);
            return;
        }
        _pendingDesk = DeskPhoneBindNotice.Parse(args);
        // Cleared here because RouteRequest, called after Show, refills it when the request is not
        // an emergency.
        _pendingRequest = null;
        var request = Program.CallRequestOf(args);
        _pendingEmptyLink = args.Any(CallRequestParser.IsLinkWithoutNumber);
        _pendingQuick = QuickArgs.Parse(args);
        // Обратный вызов соцсети — разбирается до показа окна, как обычный вход.
        _pendingSocial = SocialCallback(args);
        _pendingMissed = MissedCallNotice.Parse(args);
        _pendingPbx = PbxEventPush.FromArgs(args);
        _pendingReturn = ReturnLinkOf(args);
        // The true flag marks a wake delivered at launch; Activate passes false for a running app.
        if (PhoneWakeActivation.FromArgs(args) is { } wake) _wake.OnActivation(wake, true);
        Show();
        // Routed only after Show so an emergency dialog has a visible screen to attach to.
        if (request != null) RouteRequest(request);
        _ = StartAsync();
    }

    /// <summary>
    /// &amp;&amp; binds tighter than ||, so this is true when detaching is requested and allowed,
    /// or when no phone id is given. Example: Detach true, CanDetach false, PhoneId "x" gives
    /// false, so the window is shown.
    /// </summary>
    private static bool DeskInBackground(DeskPhoneBindPush p) =>
        p.Detach && p.CanDetach || p.PhoneId == null;

    private void OnDeskPhoneNotice(DeskPhoneBindPush p)
    {
        // Handles the same three cases DeskInBackground separates: allowed detach, no phone id
        // (admin page), or a specific phone, which is opened in the shell now or stored as
        // pending.
        _log.Info("deskphones", "уведомление о привязке аппарата: " + (p.Detach ? "отвязать" : "открыть") + " " + p.PhoneId);
        if (p.Detach && p.CanDetach) _ = _deskNotice.DetachAsync(p);
        else if (p.PhoneId == null) DeskPhoneBindNotice.OpenAdmin(_host, p);
        else
        {
            BringToFront();
            if (_shell != null) DeskPhoneBindNotice.Open(_shell, p);
            else _pendingDesk = p;
        }
    }

    /// <summary>
    /// Takes the first argument with the social scheme that is neither a call request nor a
    /// checkout return link, so those links sharing the scheme are not mistaken for a sign-in
    /// callback.
    /// </summary>
    private static string? SocialCallback(IEnumerable<string> args) =>
        args.FirstOrDefault(a => a.StartsWith(PhoneHost.Social.Scheme + "://", StringComparison.OrdinalIgnoreCase)
            && CallRequestParser.Parse(a) == null
            && CheckoutReturnLink.Parse(a, null, "velrevan") == null);

    /// <summary>
    /// Returns the first argument that parses as a checkout return link, or null.
    /// </summary>
    private static CheckoutReturnLink? ReturnLinkOf(IEnumerable<string> args) =>
        args.Select(a => CheckoutReturnLink.Parse(a, null, "velrevan")).FirstOrDefault(l => l != null);

    private void DeliverReturn(CheckoutReturnLink link)
    {
        // Without a shell the link is dropped here; callers that need it later store it in
        // _pendingReturn themselves.
        if (_shell is not { } shell) return;
        Dispatcher.BeginInvoke(() => PbxHub.For(shell).DeliverReturn(link));
    }

    // MARK: окно
    public void StartHidden()
    {
        // Creates the native window handle without showing the window, so startup and sign-in
        // restore can run in the background.
        _ = new WindowInteropHelper(this).EnsureHandle();
        _ = StartAsync();
    }

    /// <summary>
    /// Overload of Window.Activate for a running instance; the parameterless Activate in
    /// BringToFront still reaches the base method. Argument kinds are checked in a fixed order and
    /// the first match returns. Only the social callback, call request or empty link, and quick
    /// action at the end can apply together.
    /// </summary>
    public async void Activate(string[] args)
    {
        if (PhoneWakeActivation.FromArgs(args) is { } wake)
        {
            BringToFront();
            _wake.OnActivation(wake, false);
            return;
        }
        if (PbxEventPush.FromArgs(args) is { } pbxEvent)
        {
            BringToFront();
            _log.Info("wake", $"уведомление АТС: {pbxEvent.Kind}");
            OnPbxEvent(pbxEvent, pbxEvent.OnClick());
            return;
        }
        if (DeskPhoneBindNotice.Parse(args) is { } deskP)
        {
            OnDeskPhoneNotice(deskP);
            return;
        }
        // Toast clicks go to OnToastAction without bringing the window forward first, because some
        // actions (answer, decline) act without it.
        if (IncomingToast.Parse(args) is (var callId, var action)) { OnToastAction(callId, action); return; }
        if (IntercomKnockNotice.Parse(args) is (var inviteId, var callerId))
        {
            BringToFront();
            IntercomKnockNotice.OnActivation(_shell, inviteId, callerId);
            return;
        }
        if (TaskToast.Parse(args) is { } task)
        {
            BringToFront();
            if (_shell != null) _ = TaskHub.Of(_shell).OnActivationAsync(task);
            else _pendingTask = task;
            return;
        }
        // Уведомление о пропущенном звонке. Без входа клик запоминается и обрабатывается после входа.
        if (MissedCallNotice.Parse(args) is (var cParty, var cNumber, var cId))
        {
            BringToFront();
            if (_shell != null) CallsHub.Of(_shell).OnNoticeAction(cParty, cNumber, cId);
            else _pendingMissed = (cParty, cNumber, cId);
            return;
        }
        if (ReturnLinkOf(args) is { } returnLink)
        {
            BringToFront();
            if (_shell != null) DeliverReturn(returnLink);
            else _pendingReturn = returnLink;
            return;
        }
        // Обратный вызов соцсети: код ушёл в браузер, сюда возвращается та же запись по протоколу.
        BringToFront();
        // The social callback is completed only while a sign-in flow is on screen; otherwise it is
        // not kept.
        if (SocialCallback(args) is { } callback && _signIn != null)
            await _signIn.CompleteSocialAsync(callback, CancellationToken.None);
        if (Program.CallRequestOf(args) is { } request) RouteRequest(request);
        else if (args.Any(CallRequestParser.IsLinkWithoutNumber))
        {
            if (_shell != null) _shell.OpenDialFromLink(null);
            else _pendingEmptyLink = true;
        }
        if (QuickArgs.Parse(args) is { } quick)
        {
            if (_shell != null) HomeShortcuts.Run(_shell, quick);
            else _pendingQuick = quick;
        }
    }

    private void RouteRequest(CallRequest request)
    {
        // Emergency numbers, judged against the shell's emergency-country list, always go to the
        // dedicated dialog, even before sign-in.
        var route = CallRoutes.Of(request, PhoneShell.EmergencyCountries());
        if (route is { Kind: CallRouteKind.Emergency })
        {
            _ = TelLinksUi.ShowEmergencyAsync(_screen, route.Number, _log);
            return;
        }
        // Only the latest non-emergency request is kept while no shell exists.
        if (_shell != null) _shell.HandleCallRequest(request);
        else _pendingRequest = request;
    }

    public void BringToFront()
    {
        if (!IsVisible) Show();
        // Minimized windows are restored first, otherwise activating them would leave them
        // minimized.
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        // Lets a tray or toast click on a hidden, never-started window start the session restore.
        if (!_started) _ = StartAsync();
    }

    // MARK: вход и сборка реальных экранов

    private async Task StartAsync()
    {
        // _started is set before the first await, so re-entrant calls from BringToFront during the
        // restore return at once.
        if (_started) return;
        _started = true;
        _screen.Content = new LoadingBox { Text = PhoneStrings.WinEngineStarting };
        try
        {
            await _host.Auth.Sessions.RestoreAsync();
            var signedIn = await _host.Auth.Sessions.IsSignedInAsync();
            // Not signed in: the person-ended-while-away handling runs before the signed-out
            // screen appears.
            if (!signedIn) { await _host.Person.EndedWhileAwayAsync(); ShowSignedOut(); return; }
            await OnSignedInAsync(true);
        }
        catch (Exception e) { _log.Error("start", "старт не удался", e); ShowSignedOut(); }
    }

    /// <summary>
    /// The sign-in flow currently on screen, or null; Activate uses it to complete social
    /// callbacks.
    /// </summary>
    private SignInFlow? _signIn;
    private readonly PhoneFrame _frame;
    private readonly ScreenScaffold _scaffold;
    /// <summary>
    /// Hidden native window created on first use and handed to the media engine, peer mode and P2P
    /// onboarding as their parent.
    /// </summary>
    private HwndSource? _rtcParent;
    /// <summary>
    /// Bounds to return to when leaving the custom zoom; null when the window is not zoomed by
    /// ToggleZoom.
    /// </summary>
    private WinRect? _unzoomed;

    /// <summary>
    /// Reset on sign-out and session revocation so the next BringToFront runs StartAsync again.
    /// </summary>
    private bool _started;

    /// <summary>
    /// Set only by Exit so OnClosing lets the real close through.
    /// </summary>
    private bool _exiting;
    private string? _shellKey; // место, для которого собран экран: отличие от активного означает переход, и экран перестраивается
    private bool _lossShowing; // диалог потери места уже открыт: одновременно не больше одного
    private SipShell? _sipShell;
    private bool _revoking; // отзыв сессии обработан один раз: повторные события от запросов старого сеанса и смены учётной записи не запускают цепочку снова

    private void ShowSignIn()
    {
        if (!IsVisible) Show(); // войти можно, только когда окно строит вход, то есть оно видно

        // Built fresh each time, so an older flow's SignedIn handler belongs to a flow no longer
        // on screen.
        var flow = new SignInFlow(new AuthServicesSignInBackend(_host.Auth, "windows", null), SignInOptions.Staff)
        {
            Language = GarvoraLanguage.Current,
        };
        var typed = "";
        // Only non-empty values overwrite typed, so a password field cleared later does not erase
        // the captured password before SignedIn fires.
        flow.PropertyChanged += (_, a) => { if (a.PropertyName == nameof(SignInFlow.Password) && flow.Password.Length > 0) typed = flow.Password; };
        flow.SignedIn += async e =>
        {
            _signIn = null;
            var password = typed;
            typed = "";
            // A discovery credential is built only for password sign-ins with a captured password;
            // typed is cleared as soon as it is copied.
            var credential = e.Via == SignInVia.Password && password.Length > 0
                ? new DiscoveryCredential.Password(flow.Email.Trim(), password.AsSpan())
                : null;
            await OnSignedInAsync(false, credential);
        };
        _signIn = flow;
        _sipShell = null;
        _screen.Content = SignInWithLanguage(flow);
        // A social callback that arrived at launch is finished in this new flow and then cleared.
        if (_pendingSocial is { } social) { _pendingSocial = null; _ = flow.CompleteSocialAsync(social, CancellationToken.None); }
    }

    /// <summary>
    /// Builds a page stack whose root grid layers the sign-in view, a language button at the top
    /// right, and a bottom panel with P2P onboarding and the own-SIP button.
    /// </summary>
    private UIElement SignInWithLanguage(SignInFlow flow)
    {
        var stack = new PageStack();
        var grid = new Grid();
        grid.Children.Add(new SignInView(flow, AppTitle));
        // The click action passed here is empty; the real handler is attached through Click below,
        // because it needs the page stack.
        var lang = Kit.TextButton("", "sign-in-language", () => { });
        void paintLang() => lang.Content = PhoneStrings.LangTitle + " · " + LanguagePage.CurrentLabel(_host);
        paintLang();
        // After the language page returns, the flow's language and the button label are both
        // refreshed.
        void repaintLang() { flow.Language = GarvoraLanguage.Current; paintLang(); }
        lang.Click += (_, _) => stack.Push(new LanguagePage(_host, repaintLang));
        lang.HorizontalAlignment = HorizontalAlignment.Right;
        lang.VerticalAlignment = VerticalAlignment.Top;
        lang.Margin = new Thickness(0, 8, 12, 0);
        grid.Children.Add(lang);
        // Saving a SIP account from this page switches the window to SIP mode on the UI thread.
        var sip = Kit.TextButton(PhoneStrings.SaOnbOwnSip, PhoneUiElements.Id(PhoneUiElement.GlobalSipOnboarding), () => stack.Push(new SipAccountPage(_host, null, _ => Dispatcher.BeginInvoke(ShowSipMode))));
        sip.ToolTip = PhoneStrings.SaOnbOwnSipHint;
        sip.HorizontalAlignment = HorizontalAlignment.Center;
        sip.VerticalAlignment = VerticalAlignment.Bottom;
        sip.Margin = new Thickness(0, 0, 0, 12);
        var side = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Bottom, MaxWidth = 420 };
        // P2P onboarding enables peer mode with the media parent window, then switches to SIP mode
        // and opens the add-device page.
        side.Children.Add(P2pUi.Onboarding(() => _host.EnablePeerAsync(RtcParent()), () => Dispatcher.BeginInvoke(() =>
        {
            ShowSipMode();
            _sipShell?.OpenAddDevice();
        })));
        sip.VerticalAlignment = VerticalAlignment.Top;
        sip.Margin = new Thickness(0, 8, 0, 12);
        side.Children.Add(sip);
        grid.Children.Add(side);
        stack.Root = grid;
        return stack;
    }

    /// <summary>
    /// restoring is true when called from StartAsync and false after an interactive sign-in. Engine
    /// start failure leaves an error screen and skips everything after it; otherwise the connect
    /// screen appears when no account is linked, or the engine, shell, upkeep timer and push sync
    /// start.
    /// </summary>
    private async Task OnSignedInAsync(bool restoring, DiscoveryCredential? credential = null)
    {
        _log.Info("auth", "сессия есть");
        // Re-arms session revocation handling for the new session.
        _revoking = false;
        _started = true;
        _host.SignedIn = true;
        _sipShell = null;
        var sub = await _host.CurrentSubAsync();
        if (sub != null)
        {
            if (await _host.Person.EnterAsync(sub, restoring) is PersonChange.Wipe wipe)
                _log.Info("person", wipe.PreviousSub == null ? "след неизвестного человека стёрт до входа" : "след прежнего человека стёрт до входа");
            _host.Person.FlushPendingAsync(sub);
        }
        // Not awaited; StartBrandsAsync catches and logs its own errors.
        StartBrandsAsync(credential);

        PhoneEngine engine;
        try { engine = await _host.StartEngineAsync(RtcParent(), a => Dispatcher.BeginInvoke(a)); }
        catch (Exception e)
        {
            _log.Error("rtc", "WebView2: " + e, null);
            if (!IsVisible) Show();
            _screen.Content = new ErrorBox { Message = PhoneStrings.WinWebView2Missing };
            return;
        }
        // The locally stored view is applied first and RefreshViewAsync then fetches the remote
        // one in the background.
        try { _host.LoadViewLocal(); } catch (Exception e) { _log.Warn("view", "«Вид» с диска: " + e.Message); }
        _ = RefreshViewAsync();
        // Removing before adding keeps exactly one subscription when the same engine instance
        // comes back on a later sign-in.
        engine.IncomingCall -= OnIncoming;
        engine.IncomingCall += OnIncoming;
        engine.Changed -= OnEngineChanged;
        engine.Changed += OnEngineChanged;
        // Only one headset hub is ever created; later sign-ins reuse it.
        if (_headset == null) { _headset = new HeadsetHub(_host, this, AnswerFromHeadset, _log); _headset.Start(); }
        if (_host.Connector.Account == null)
        {
            if (!IsVisible) Show();
            ShowConnect();
        }
        else
        {
            engine.Start();
            ShowShell();
            _maintain.Start();
            await MaintainAsync();
            await _wake.SyncAsync(force: false);
        }
    }

    private string WithBrand(PhoneCallView call, string? channel)
    {
        var brand = _host.CallBrandLine(call);
        return brand == null ? channel! : channel == null ? brand : brand + "\n" + channel;
    }

    private async Task StartBrandsAsync(DiscoveryCredential? credential)
    {
        // Errors are logged as warnings and not rethrown, so callers may fire and forget.
        try { await _host.StartBrandsAsync(credential); }
        catch (Exception e) { _log.Warn("brands", "поиск брендов: " + e.Message); }
    }

    private async Task RefreshViewAsync()
    {
        // Errors are logged as warnings; the local view stays in effect.
        try { await _host.LoadViewAsync(); }
        catch (Exception e) { _log.Warn("view", "«Вид»: " + e.Message); }
    }

    /// <summary>
    /// _shell is nulled so activations arriving while the connect view is shown become pending.
    /// With adding set, the view gets a cancel action that returns to a new shell.
    /// </summary>
    private void ShowConnect(bool adding = false)
    {
        // Location before connecting; rings are reset after connecting only if the location id
        // changed.
        var view = _host.Connector.Account?.LocationId;
        _shell = null;
        _screen.Content = new ConnectView(_host, async _ =>
        {
            _host.Engine!.Register();
            if (_host.Connector.Account?.LocationId != view) _host.Rings.AccountChanged();
            ShowShell();
            // Closes PBX pages, passing the new location id; runs after ShowShell, so the new
            // shell is already on screen.
            await PbxHub.ClosePlacesAsync(SignOutRevokeTimeout, _host.Connector.Account?.LocationId);
            _maintain.Start();
            await MaintainAsync();
            await _wake.SyncAsync(force: true);
        }, SignOutAsync, adding ? () => { ShowShell(); return Task.CompletedTask; } : null);
    }

    private void ShowShell()
    {
        // Remembers which line the shell was built for; OnPlaceLostAsync rebuilds when the active
        // line key differs.
        _shellKey = _host.Connector.Account is { } account ? PhoneDeviceConnector.LineKey(account) : null;
        // A new shell is built on every call; no state is carried over from the previous one.
        _shell = new PhoneShell(_host, this, () => SwitchLocationAsync(), SignOutAsync);
        _screen.Content = _shell;
        _shell.Data.Changed += TrayAutoAnswer;
        // A call request takes precedence over an empty link, and the empty-link flag is cleared
        // in either case.
        if (_pendingRequest is { } request) { _pendingRequest = null; _shell.HandleCallRequest(request); }
        else if (_pendingEmptyLink)
        {
            _pendingEmptyLink = false;
            _shell.OpenDialFromLink(null);
        }
        _pendingEmptyLink = false;
        if (_pendingQuick is { } quick) { _pendingQuick = null; HomeShortcuts.Run(_shell, quick); }
        if (_pendingTask is { } taskClick) { _pendingTask = null; TaskHub.Of(_shell).OnActivationAsync(taskClick); }
        // Уведомление о пропущенном звонке: без входа — запомненное действие.
        if (_pendingMissed is (var mParty, var mNumber, var mId)) { _pendingMissed = null; CallsHub.Of(_shell).OnNoticeAction(mParty, mNumber, mId); }
        if (_pendingPbx is { } pbxEvent) { _pendingPbx = null; OnPbxEvent(pbxEvent, pbxEvent.OnClick()); }
        if (_pendingDesk is { } desk) { _pendingDesk = null; DeskPhoneBindNotice.Open(_shell, desk); }
        if (_pendingReturn is { } return_) { _pendingReturn = null; DeliverReturn(return_); }
    }

    /// <summary>
    /// No engine, no upkeep. _lastMaintain is stamped before the awaits so activations during a
    /// slow run do not start another one within ReturnMaintainEvery.
    /// </summary>
    private async Task MaintainAsync()
    {
        if (_host.Engine is not { } engine) return;
        _lastMaintain = DateTimeOffset.UtcNow;
        // Ring upkeep is not awaited; engine upkeep errors are logged, and the push sync still
        // runs afterwards.
        _ = _host.Rings.MaintainAsync();
        try { await engine.MaintainAsync(); }
        catch (Exception e) { _log.Warn("device", "сверка: " + e.Message); }
        await _wake.SyncAsync(force: false);
    }

    private void OnWindowReturned()
    {
        if (_shell == null) return;
        _ = ShowLossesAsync();
        // Example: a return 40 seconds after the last upkeep only rechecks losses; one after 2
        // minutes also probes the circuit and runs upkeep.
        if (DateTimeOffset.UtcNow - _lastMaintain < ReturnMaintainEvery) return;
        _host.Circuit.RequestProbe();
        _ = MaintainAsync();
    }

    private async Task OnPlaceLostAsync()
    {
        // Returns when there is no engine, or when an account exists but no shell is built
        // (connect screen or SIP mode).
        if (_host.Engine is not { } engine || _shell == null && _host.Connector.Account != null) return;
        engine.Register();
        var key = _host.Connector.Account is { } account ? PhoneDeviceConnector.LineKey(account) : null;
        // No line key means no account is left: PBX pages are closed, the loss is reported in the
        // tray, push is dropped and the connect screen is shown.
        if (key == null)
        {
            if (_shell != null) await CloseSelfServeAsync("доступ к месту отключён");
            NotifyLossInTray();
            await _wake.DropAsync();
            ShowConnect();
            return;
        }
        // The account now points at another line than the shell was built for, so the shell is
        // rebuilt for it with rings reset and a forced push sync.
        if (_shell != null && key != _shellKey)
        {
            await CloseSelfServeAsync("доступ к месту отключён");
            _host.Rings.AccountChanged();
            ShowShell();
            _ = MaintainAsync();
            _ = _wake.SyncAsync(force: true);
        }
        await ShowLossesAsync();
    }

    /// <summary>
    /// True when the window is hidden or minimized; losses are then reported in the tray instead of
    /// dialogs.
    /// </summary>
    private bool InTray => !IsVisible || WindowState == WindowState.Minimized;

    private void NotifyLossInTray()
    {
        // Only the most recent loss is shown in the tray, and nothing is acknowledged, so the
        // dialogs still appear when the window returns.
        if (!InTray || _host.Connector.PendingLosses is not { Count: > 0 } losses) return;
        var loss = losses[losses.Count - 1];
        _tray.Notify(PhoneStrings.BrdPlaceLostTitle(loss.LocationName), PlaceLossText.Reason(loss));
    }

    private async Task ShowLossesAsync()
    {
        // At most one loss dialog sequence at a time, and only with a shell.
        if (_lossShowing || _shell == null) return;
        if (InTray) { NotifyLossInTray(); return; }
        var losses = _host.Connector.PendingLosses;
        if (losses.Count == 0) return;
        _lossShowing = true;
        // All pending losses are acknowledged before the dialogs open, so later returns do not
        // show them again even if this run stops early.
        _host.Connector.AcknowledgeLosses();
        try
        {
            foreach (var loss in losses)
            {
                if (_shell == null) break;
                // A positive answer opens place switching and skips the remaining losses; the loop
                // also stops if the shell goes away between dialogs.
                if (await GarvoraDialogs.ShowAsync(_screen, PlaceLossText.Dialog(loss)))
                {
                    await SwitchLocationAsync();
                    return;
                }
            }
        }
        finally { _lossShowing = false; }
    }

    private void OnNetworkChanged(string why, bool addressOnly = false)
    {
        // Peer mode is told about the change even when no engine is running.
        _host.Peer.OnNetworkChanged();
        if (_host.Engine is not { } engine) return;
        _log.Info("net", "сеть сменилась: " + why);
        _host.Circuit.RequestProbe();
        engine.NetworkChanged(why, addressOnly);
        _ = MaintainAsync();
        _ = _host.FlushCallReportsAsync();
    }

    /// <summary>
    /// Runs on every engine change: feeds calls to the wake logic, refreshes dossier windows, tears
    /// down incoming UI for calls that stopped ringing, then syncs ring tones and the tray.
    /// </summary>
    private void OnEngineChanged()
    {
        if (_host.Engine is not { } engine) return;
        _wake.Observe(engine.Calls);
        // ToList takes a snapshot of both id sets because the loop body removes from _incoming and
        // _toasted.
        foreach (var id in _incoming.Keys.Concat(_toasted).Distinct().ToList())
        {
            var call = engine.Calls.FirstOrDefault(c => c.Id == id);
            // A window showing the dossier is updated even when the call is gone, so it can show
            // the ended state.
            if (_incoming.TryGetValue(id, out var window) && window.DossierShown)
                window.CallChanged(DossierInputFor(id), call);
            if (call == null || !call.IsRinging)
            {
                IncomingRingTone.Stop(id);
                // CloseIncoming leaves dossier windows open; the toast and tracking are removed
                // either way.
                CloseIncoming(id);
                _toasted.Remove(id);
                _toast.Remove(id);
            }
        }
        IncomingRingTone.Sync(engine.Calls);
        _tray.SetState(engine.Line, engine.Calls.Count, AutoAnswer().Badge);
    }

    /// <summary>
    /// Order matters: the wake logic may answer or reject outright; otherwise auto-answer is
    /// checked, then kiosk suppression, then a toast, and only if no toast is shown, an incoming
    /// window with a tray notice.
    /// </summary>
    private void OnIncoming(PhoneCallView call)
    {
        _log.Info("call", "входящий");
        switch (_wake.OnInvite(call))
        {
            case WakeInviteAction.Answer:
                AnswerCall(call.Id);
                return;
            case WakeInviteAction.RejectBusy:
                _host.Engine?.Reject(call.Id, true);
                return;
            case WakeInviteAction.RejectDecline:
                _host.Engine?.Reject(call.Id, false);
                return;
            case WakeInviteAction.RejectDeclineAll:
                _host.Engine?.DeclineAll(call.Id, true);
                return;
        }
        var decision = _host.Engine?.AutoAnswerFor(call.Id, AutoAnswer());
        if (decision != null)
        {
            var pbx = call.AutoAnswer == null ? "—" : call.AutoAnswer.Kind ?? "auto";
            _log.Info("call", $"автоответ: через {decision.DelaySec} с, АТС: {pbx}");
            // A zero delay answers at once and skips all incoming UI; a positive delay schedules
            // the answer and still shows the ringing UI meanwhile.
            if (decision.DelaySec == 0) { AutoAnswerNow(call.Id, decision); return; }
            ScheduleAutoAnswer(call.Id, decision.DelaySec);
        }
        if (IntercomKioskWindow.SuppressesIncoming)
        {
            _log.Info("call", "входящий не показан: открыта закреплённая стойка переводчика");
            return;
        }
        // Keeps the call as signaled, before WithCallerName replaces its display data, for the
        // caller lookup below.
        var signaled = call;
        call = WithCallerName(call);
        var ringing = IncomingRingTone.Start(_host, call);
        // A true result means the toast took over, so no incoming window is opened.
        if (_toast.Show(call, ringing || IncomingRingTone.Muted(_host), WithBrand(call, ChannelLine(call)), TranslateAutoRow.Text(call, CallTranslateHub.UiTagOf(_host))))
        {
            _toasted.Add(call.Id);
            _ = FollowCallerAsync(signaled);
            return;
        }
        ShowIncomingWindow(call);
        _tray.Notify(CallLineRow.IncomingTitle(call), call.OneLineName);
    }

    /// <summary>
    /// Without a shell there is no caller hub, so the call is returned unchanged.
    /// </summary>
    private PhoneCallView WithCallerName(PhoneCallView call) =>
        _shell == null ? call : IncomingCallerHub.Of(_shell).Apply(call);

    /// <summary>
    /// For external numbers only, waits for a caller card and refreshes the toast when it arrives,
    /// either through the awaited lookup or a CardArrived event for the same number.
    /// </summary>
    private async Task FollowCallerAsync(PhoneCallView signaled)
    {
        if (_shell is not { } shell || !IncomingCaller.External(signaled.Number)) return;
        var hub = IncomingCallerHub.Of(shell);

        void refresh()
        {
            // The toast is updated only while it is still tracked and the call is still ringing.
            if (!_toasted.Contains(signaled.Id)) return;
            var ringing = _host.Engine?.Calls.FirstOrDefault(c => c.Id == signaled.Id && c.IsRinging);
            if (ringing == null) return;
            _toast.UpdateCaller(hub.Apply(ringing), hub.Lines(ringing, ringing.Name).Reason);
        }

        void onCard(string number)
        {
            if (number == signaled.Number) refresh();
        }

        hub.CardArrived += onCard;
        try
        {
            if (await hub.CardFor(signaled.Number, signaled.Id) != null) refresh();
        }
        finally { hub.CardArrived -= onCard; }
    }

    private string? ChannelLine(PhoneCallView call)
    {
        var label = IncomingRingTone.Label(_host, call);
        var group = RingHub.Current?.Board.Incoming(call.Id, call.RingKey) is { } ring ? RingText.Group(ring) : null;
        if (label == null) return group;
        // Label and ring group are joined with " · ", e.g. "Sales" and "Group 2" give "Sales ·
        // Group 2"; either one alone is returned as is.
        return group == null ? label : label + " · " + group;
    }

    private void ShowIncomingWindow(PhoneCallView call, bool dossier = false)
    {
        // The dossier opens when explicitly asked for or when the view setting allows it.
        var open = dossier || _host.View.Visible(PhoneUiElement.CallDossierOpen, true, true);
        // One window per call id; a repeat call only opens the dossier in the existing window.
        if (_incoming.TryGetValue(call.Id, out var shown))
        {
            if (open) shown.OpenDossier(null);
            return;
        }
        var w = new IncomingWindow(call, _host.View,
            () => AnswerCall(call.Id),
            () => _host.Engine?.Reject(call.Id, false),
            IncomingRingTone.Label(_host, call),
            _host.Prefs.ColorfulCallBackground,
            CallTranslateHub.UiTagOf(_host),
            ClaimDeskPhoneRow.For(_host, call),
            (_host.Engine?.CanDeflect(call.Id) ?? false) ? () => { BringToFront(); _shell?.OpenDeflect(call.Id); } : null,
            _shell == null ? null : IncomingCallerHub.Of(_shell),
            _shell == null ? null : () => { BringToFront(); _shell?.ShowCalls(); _sipShell?.ShowCall(); },
            DossierFor(call),
            open,
            DeclineCallbackMenu.For(_shell, call, () => _host.Engine?.Reject(call.Id, false)),
            () => { BringToFront(); return _screen; },
            DeviceTimeZone.IanaId(),
            _host.CallBrandLine(call),
            () => _host.Engine?.DeclineAll(call.Id, false));
        _incoming[call.Id] = w;
        w.Closed += (_, _) =>
        {
            // The entry is removed only if it still holds this same window, so a newer window
            // stored under the same id is not lost.
            if (_incoming.TryGetValue(call.Id, out var current) && ReferenceEquals(current, w)) _incoming.Remove(call.Id);
        };
        w.Show();
    }

    private void CloseIncoming(string id)
    {
        // Windows showing the dossier are left open and stay in _incoming.
        if (!_incoming.TryGetValue(id, out var w) || w.DossierShown) return;
        _incoming.Remove(id);
        w.Close();
    }

    private DossierBarInput DossierInputFor(string id)
    {
        var engine = _host.Engine;
        var live = engine?.Calls.FirstOrDefault(c => c.Id == id);
        var recent = engine?.Recent.FirstOrDefault(c => c.Id == id);
        // A live call is preferred; the recent list covers calls that have just ended.
        var call = live ?? recent;
        var answeredBy = call == null ? null : RingHub.Current?.Board.Incoming(id, call.RingKey)?.AnsweredBy;
        return new DossierBarInput(
            DossierBar.CallOf(live, recent, false),
            Locked: false,
            Deflect: live?.IsRinging == true && (engine?.CanDeflect(id) ?? false),
            Tasks: _shell?.Host.Connector.Account != null && SaveContactLogic.ExternalNumber(call?.Number) != null,
            HasNumber: IncomingCaller.External(call?.Number),
            AnsweredBy: answeredBy);
    }

    private DossierHandlers? DossierFor(PhoneCallView call)
    {
        // The shell is captured now, so these handlers keep acting on it even after a later
        // rebuild.
        var shell = _shell;
        if (shell == null) return null;
        var phone = SaveContactLogic.ExternalNumber(call.Number);
        var hasAccount = shell.Host.Connector.Account != null;
        return new DossierHandlers
        {
            Close = () => { },
            Answer = () => AnswerCall(call.Id),
            Decline = () => _host.Engine?.Reject(call.Id, false),
            DeclineMenu = anchor =>
            {
                if (DeclineCallbackMenu.For(shell, call, () => _host.Engine?.Reject(call.Id, false)) is { } choose)
                    DeclineCallbackMenu.Open(anchor, choose, DeviceTimeZone.IanaId(), () => _screen);
            },
            Deflect = () =>
            {
                BringToFront();
                shell.OpenDeflect(call.Id);
            },
            Mute = on => _host.Engine?.Mute(call.Id, on),
            Audio = () => { _ = AudioPickerAsync(); },
            End = () => _host.Engine?.Hangup(call.Id),
            CallBack = phone == null ? null : () =>
            {
                BringToFront();
                shell.Dial(phone, call.Name, null, null);
            },
            TaskCallBack = phone == null || !hasAccount ? null : () =>
            {
                BringToFront();
                TaskForms.Open(shell, new TaskPrefill { Phone = phone, Name = call.Name ?? "" });
            },
            NumberCard = phone == null || !hasAccount ? null : () =>
            {
                BringToFront();
                NumberCardHub.Open(shell, phone, call.Name, call.Line);
            },
            Business = !hasAccount ? null : OpenClientCard,
            AllCalls = () =>
            {
                BringToFront();
                CallsPages.AllCalls(shell, call.Number);
            },
            OpenCall = id =>
            {
                BringToFront();
                // Finds the log entry for this call id, or one that is a transfer of it; without a
                // match, all calls for the number are shown.
                var entry = shell.Data.Log?.Items.FirstOrDefault(x => x.CallId == id || x.TransferOf == id);
                if (entry != null) CallsPages.Detail(shell, new LogItem.Server(entry), false, false);
                else CallsPages.AllCalls(shell, call.Number);
            },
        };
    }

    private async Task AudioPickerAsync()
    {
        // Without a media layer there is no device list, so nothing is shown.
        if (_host.Media is not { } media) return;
        var devices = await media.DevicesAsync();
        BringToFront();
        await GarvoraDialogs.ShowAsync(_screen, AudioDevicesUi.Picker(_host, devices));
    }

    /// <summary>
    /// Clears every incoming UI for the call (window, toast, ring tone) before answering.
    /// </summary>
    private void AnswerFromHeadset(string id)
    {
        CloseIncoming(id);
        _toasted.Remove(id);
        _toast.Remove(id);
        IncomingRingTone.Stop(id);
        AnswerCall(id);
    }

    private void ScheduleAutoAnswer(string id, int delaySec)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delaySec) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // The decision is asked for again when the timer fires, and the call is answered only
            // if AutoAnswerFor still returns one.
            if (_host.Engine?.AutoAnswerFor(id, AutoAnswer()) is { } decision) AutoAnswerNow(id, decision);
        };
        timer.Start();
    }

    private void AutoAnswerNow(string id, AutoAnswerDecision aa)
    {
        CloseIncoming(id);
        _toasted.Remove(id);
        _toast.Remove(id);
        IncomingRingTone.Stop(id);
        // The call is marked auto-answered and muted, if requested, before the answer is sent.
        _host.Engine?.MarkAutoAnswered(id, aa);
        if (aa.Mute) _host.Engine?.Mute(id, true);
        AnswerCall(id, aa);
    }

    private AutoAnswerSettings AutoAnswer() =>
        PresenceButtons.Effective(_host.Prefs.AutoAnswer, _shell?.Data.Presence);

    private void TrayAutoAnswer()
    {
        if (_host.Engine is { } engine) _tray.SetState(engine.Line, engine.Calls.Count, AutoAnswer().Badge);
    }

    private void AnswerCall(string id, AutoAnswerDecision? auto = null)
    {
        // Captured before Answer, since after answering the call is no longer looked up as
        // ringing; only calls that were ringing may open the client card.
        var ringing = _host.Engine?.Calls.FirstOrDefault(c => c.Id == id && c.IsRinging);
        _host.Engine?.Answer(id, auto);
        if (ringing != null) _ = OpenClientOnAnswerAsync(ringing);
        BringToFront();
        _shell?.ShowCalls();
        _sipShell?.ShowCall();
    }

    private async Task OpenClientOnAnswerAsync(PhoneCallView call)
    {
        if (!_host.Prefs.OpenClientOnAnswer || _shell is not { } shell || !IncomingCaller.External(call.Number)) return;
        // Waits at most 3 seconds for the caller card; a timeout or failed lookup becomes null
        // through ContinueWith instead of throwing.
        var card = await IncomingCallerHub.Of(shell).CardFor(call.Number, null)
            .WaitAsync(TimeSpan.FromSeconds(3))
            .ContinueWith(t => t.IsCompletedSuccessfully ? t.Result : null);
        // Decide may return null, in which case no card is opened.
        var counterparty = _openOnAnswer.Decide(call.Id, _host.Prefs.OpenClientOnAnswer, true, call.Outgoing, card);
        if (counterparty == null) return;
        _log.Info("call", "открываю карточку звонящего при ответе");
        OpenClientCard(counterparty);
    }

    private void OpenClientCard(string counterpartyId)
    {
        var url = OpenClientOnAnswer.Url(_host.Auth.Sessions.Brand.AdminWebBase, GarvoraLanguage.Current, counterpartyId);
        // A null URL opens nothing.
        if (url != null) PbxHub.OpenExternal(url);
    }

    private void OnPbxEvent(PbxEventPush ev, PbxEventAction action)
    {
        // None is ignored everywhere. Without a shell, any action other than a log refresh is
        // stored for ShowShell; log refreshes are dropped.
        if (action == PbxEventAction.None) return;
        if (_shell is not { } shell)
        {
            if (action != PbxEventAction.RefreshLog) _pendingPbx = ev;
            return;
        }
        if (action == PbxEventAction.RefreshLog)
        {
            _ = shell.Data.RefreshLogAsync(null);
            return;
        }
        if (action == PbxEventAction.AaAbsent)
        {
            if (AaAbsentEvent.OfPush(ev) is { } absent) shell.Data.OnAaAbsent(absent);
            shell.OpenTab(PhoneTab.Home);
            return;
        }
        shell.OpenCallsFresh();
    }

    private void OnToastAction(string callId, string? action)
    {
        // A null action means the toast body was clicked, and it ends at BringToFront.
        _log.Info("call", "уведомление входящего: " + (action ?? "открыть"));
        var ringing = _host.Engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsRinging);
        var wasRinging = ringing != null;
        _toasted.Remove(callId);
        // The toast is removed for every action, but the ring tone stops only for answer and
        // decline.
        _toast.Remove(callId);
        if (action is "answer" or "decline") IncomingRingTone.Stop(callId);
        if (ringing != null && action == "details")
        {
            ShowIncomingWindow(WithCallerName(ringing), true);
            return;
        }
        // A claim applies to any active call: still ringing opens its window, otherwise the main
        // window comes forward.
        if (action == "claim" && _host.Engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsActive) is { } active)
        {
            if (active.IsRinging) ShowIncomingWindow(WithCallerName(active));
            else BringToFront();
            _ = _host.Claims.ClaimAsync(active);
            return;
        }
        // Answer and decline act only if the call was still ringing when the toast was clicked;
        // otherwise they fall through to BringToFront.
        if (wasRinging && action == "answer")
        {
            CloseIncoming(callId);
            AnswerCall(callId);
            return;
        }
        if (wasRinging && action == "decline")
        {
            _host.Engine?.Reject(callId, false);
            return;
        }
        BringToFront();
    }

    private async Task CloseSelfServeAsync(string why)
    {
        // All places are closed first with no location filter; session revocation for the shell's
        // PBX pages follows only when a shell exists.
        await PbxHub.ClosePlacesAsync(SignOutRevokeTimeout, null);
        if (_shell is not { } shell) return;
        var (total, revoked) = await PbxHub.For(shell).PrepareSignOutAsync(SignOutRevokeTimeout);
        // Counts are logged only when at least one page session existed.
        if (total > 0) _log.Info("manage", $"{why}: сеансов страницы АТС отозвано {revoked} из {total}");
    }

    public Task SwitchLocationAsync()
    {
        // Opens the connect view in adding mode, whose cancel action returns to a new shell.
        ShowConnect(adding: true);
        return Task.CompletedTask;
    }

    public async Task SwitchViewAsync(string? place, Action<PhoneShell>? then = null)
    {
        // Returns silently without an engine, for an unknown place, or when the target is already
        // the active line.
        if (_host.Engine is not { } engine || _host.Connector.Find(place) is not { } target) return;
        if (_host.Connector.Account is { } current && PhoneDeviceConnector.LineKey(current) == PhoneDeviceConnector.LineKey(target)) return;
        var key = PhoneDeviceConnector.LineKey(target);
        // The engine can refuse the switch, e.g. while a call is in progress, and the user is told
        // to end the call first.
        if (!engine.CanSwitchViewTo(key))
        {
            GarvoraToasts.Show(this, PhoneStrings.EndCallFirst);
            return;
        }
        await CloseSelfServeAsync("смена места просмотра");
        // PBX pages are closed before switching; if the connector refuses the switch, nothing else
        // changes.
        if (!_host.Connector.SwitchView(key)) return;
        engine.Register();
        _host.Rings.AccountChanged();
        ShowShell();
        // then runs against the newly built shell.
        if (_shell != null) then?.Invoke(_shell);
        // Warns when an active call stays attached to a place.
        if (engine.Calls.FirstOrDefault(c => c.IsActive && c.Place != null) is { } moved)
            GarvoraToasts.Show(this, PhoneStrings.CallStaysAt(moved.Place));
        await MaintainAsync();
        await _wake.SyncAsync(force: true);
    }

    /// <summary>
    /// On an API error the user sees offline or a generic message, preferring the error code over
    /// the status when the code is non-empty, and the screen is left as is.
    /// </summary>
    public async Task DisconnectViewAsync()
    {
        if (_host.Engine is not { } engine) return;
        await CloseSelfServeAsync("отключение места");
        try { await engine.DisconnectAsync(); }
        catch (PhoneApiException e)
        {
            _log.Warn("device", $"отключение: {e.Status} {e.Code}");
            GarvoraToasts.Show(this, e.Offline ? PhoneStrings.AppErrOffline : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status));
            return;
        }
        _host.Rings.AccountChanged();
        // With no account left, push is dropped and the connect screen shown; otherwise the shell
        // is rebuilt for the remaining account.
        if (_host.Connector.Account == null)
        {
            await _wake.DropAsync(); // своего устройства больше нет, запись спит до следующего подключения
            ShowConnect();
        }
        else
        {
            ShowShell();
            await MaintainAsync();
            await _wake.SyncAsync(force: true);
        }
    }

    private async Task OnSessionRevokedAsync(string who)
    {
        // Runs only once per session; OnSignedInAsync resets _revoking.
        if (_revoking) return;
        _revoking = true;
        _maintain.Stop();
        // Incoming windows and toasts are closed before the PBX and person cleanup, so no call UI
        // outlives the session.
        CloseIncomingUi();
        _incoming.Clear();
        await CloseSelfServeAsync("отзыв сессии");
        await _host.Person.RevokedAsync(who);
        _shell = null;
        // Resetting _started lets the next BringToFront or sign-in restart cleanly.
        _started = false;
        ShowSignedOut();
    }

    private async Task SignOutAsync()
    {
        // Same teardown order as revocation, but push is dropped first and the host performs the
        // sign-out.
        _maintain.Stop();
        await _wake.DropAsync();
        await CloseSelfServeAsync("выход");
        await _host.SignOutAsync();
        _shell = null;
        _started = false;
        ShowSignedOut();
    }

    private void ShowSignedOut()
    {
        _host.SignedIn = false;
        // With stored local SIP accounts or peer mode enabled, the signed-out state is the SIP
        // shell instead of the sign-in screen.
        if (_host.Local.Store.Any() || _host.Peer.Enabled) ShowSipMode();
        else ShowSignIn();
    }

    private void ShowSipMode()
    {
        if (!IsVisible) Show();
        _signIn = null;
        _shell = null;
        _host.SignedIn = false;
        // The SIP engine gets the same single-subscription handling as the full engine in
        // OnSignedInAsync.
        var engine = _host.StartSipEngine(a => Dispatcher.BeginInvoke(a));
        engine.IncomingCall -= OnIncoming;
        engine.IncomingCall += OnIncoming;
        engine.Changed -= OnEngineChanged;
        engine.Changed += OnEngineChanged;
        _host.StartPeerAsync(RtcParent(), engine);
        // Signing in from the SIP shell returns to the sign-in screen.
        _sipShell = new SipShell(_host, () => { ShowSignIn(); return Task.CompletedTask; });
        _screen.Content = _sipShell;
    }

    // MARK: расположение окна

    public static double? TestMinHeight { get; set; }

    /// <summary>
    /// Sets size limits from the work area, then restores the saved placement if PhoneWindowLayout
    /// accepts it against the current monitors' work areas; otherwise uses the default size
    /// centered on screen.
    /// </summary>
    private void PlaceLikePhone()
    {
        var work = SystemParameters.WorkArea;
        var area = new WinRect(work.Left, work.Top, work.Width, work.Height);
        var (width, height) = PhoneWindowLayout.DefaultSize(area);
        var (minW, minH) = PhoneWindowLayout.MinSize(area);
        // The test floor can only lower the minimum height, never raise it.
        MinWidth = minW; MinHeight = TestMinHeight is { } floor ? Math.Min(minH, floor) : minH;
        MaxWidth = 428;
        // Keeps MaxHeight at least MinHeight on tall minimums.
        MaxHeight = Math.Max(minH, 976);
        // Запомненный размер: выходит на тот же рабочий стол, если прямоугольник остался на месте — иначе размер по умолчанию и центр.
        var saved = _host.Prefs.Window;
        var areas = System.Windows.Forms.Screen.AllScreens.Select(m => DipRect(m.WorkingArea)).ToList();
        if (PhoneWindowLayout.Restore(saved, areas) is { } desired)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            // A saved zoomed window stores its pre-zoom rect, which becomes _unzoomed, and is
            // zoomed again on the monitor it overlaps most.
            if (saved!.Value.Maximized)
            {
                _unzoomed = desired;
                desired = PhoneWindowLayout.Zoomed(desired, areas.MaxBy(m => Overlap(m, desired)));
            }
            Left = desired.Left; Top = desired.Top; Width = desired.Width; Height = desired.Height;
            return;
        }
        Width = width; Height = height; WindowStartupLocation = WindowStartupLocation.CenterScreen;
    }

    private static WinRect DipRect(System.Drawing.Rectangle px)
    {
        // Scale from the primary screen: DIP width over pixel width. Example: 1920 pixels at 150%
        // gives 1280 / 1920 ≈ 0.667, so a 1920-pixel-wide area becomes 1280 DIPs; 1.0 is used when
        // there is no primary screen or its width is 0.
        var zoom = Forms.Screen.PrimaryScreen?.Bounds.Width > 0
            ? SystemParameters.PrimaryScreenWidth / Forms.Screen.PrimaryScreen!.Bounds.Width
            : 1.0;
        return new WinRect(px.Left * zoom, px.Top * zoom, px.Width * zoom, px.Height * zoom);
    }

    /// <summary>
    /// Area of the intersection, clamped to 0 when the rectangles do not meet. Example: x 0–100 and
    /// 50–150 with equal y 0–100 give 50 × 100 = 5000.
    /// </summary>
    private static double Overlap(WinRect a, WinRect b) =>
        Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left))
        * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

    private WinRect WorkAreaHere()
    {
        // Work area of the monitor the window is currently on, in DIPs.
        var source = new WindowInteropHelper(this).EnsureHandle();
        return DipRect(Forms.Screen.FromHandle(source).WorkingArea);
    }

    /// <summary>
    /// Before layout the Actual sizes are 0, so the requested Width and Height are used instead.
    /// </summary>
    private WinRect Bounds => new(Left, Top, ActualWidth > 0 ? ActualWidth : Width, ActualHeight > 0 ? ActualHeight : Height);

    private void MoveTo(WinRect r)
    {
        Left = r.Left; Top = r.Top; Width = r.Width; Height = r.Height;
    }

    private IntPtr ZoomHook(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
    {
        // The low four bits of wParam are masked off before comparing, so every variant of the
        // command matches.
        if (msg == 0x0112 && ((int)wParam & 0xFFF0) == 0xF030)
        {
            handled = true; // встроенный переключатель оставил бы окно на узком минимуме
            ToggleZoom();
        }
        return IntPtr.Zero;
    }

    private void ToggleZoom()
    {
        // When zoomed with a remembered rect, it returns to that rect; zoomed without one, it
        // falls through and re-zooms from the current bounds, remembering them.
        var area = WorkAreaHere();
        var current = Bounds;
        if (PhoneWindowLayout.IsZoomed(current, area))
        {
            if (_unzoomed is { } back) { _unzoomed = null; MoveTo(back); return; }
        }
        _unzoomed = current;
        MoveTo(PhoneWindowLayout.Zoomed(current, area));
    }

    /// <summary>
    /// A Maximized state reached by a route the hook does not intercept is reverted to Normal and
    /// turned into the custom zoom.
    /// </summary>
    private void OnStateChanged()
    {
        if (WindowState != WindowState.Maximized) return;
        Dispatcher.BeginInvoke(() =>
        {
            // Deferred and rechecked, since the state may have changed again before the dispatcher
            // runs this.
            if (WindowState != WindowState.Maximized) return;
            WindowState = WindowState.Normal;
            if (!PhoneWindowLayout.IsZoomed(Bounds, WorkAreaHere())) ToggleZoom();
        });
    }

    private nint RtcParent()
    {
        // Created once, 1 × 1, and reused for the window's lifetime.
        if (_rtcParent == null)
        {
            _rtcParent = new HwndSource(new HwndSourceParameters("VelreVan media")
            {
                WindowStyle = unchecked((int)0x80000000),
                ExtendedWindowStyle = 0x08000080,
                Width = 1, Height = 1,
            });
        }
        return _rtcParent.Handle;
    }

    /// <summary>
    /// Saves the live bounds in Normal state, otherwise RestoreBounds; empty or zero-width rects
    /// are not saved.
    /// </summary>
    private void RememberPlacement()
    {
        if (!IsLoaded) return;
        var wide = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        if (wide.IsEmpty || wide.Width <= 0) return;
        var frame = new WinRect(wide.Left, wide.Top, wide.Width, wide.Height);
        // Marked maximized only while the custom zoom is active, and then the pre-zoom rect is
        // saved, matching how PlaceLikePhone restores it.
        var maximized = _unzoomed != null && PhoneWindowLayout.IsZoomed(frame, WorkAreaHere());
        try
        {
            _host.Prefs.Window = new SavedWindow(maximized ? _unzoomed!.Value : frame, maximized);
        }
        catch (Exception e) { _log.Warn("window", "положение окна не сохранилось: " + e.Message); }
    }

    private void OnClosing(object? sender, CancelEventArgs e)
    {
        // Placement is saved on every close attempt, including those that only hide to the tray.
        RememberPlacement();
        if (_exiting) return;           // выход из трея: закрывается всё
        e.Cancel = true;                // крестик сворачивает в трей; регистрация держится
        Hide();
        _tray.Hint();
        _log.Info("window", "окно скрыто в область уведомлений, регистрация держится");
    }

    private void CloseIncomingUi()
    {
        // Closes every incoming window, including those showing the dossier, and every tracked
        // toast.
        foreach (var w in _incoming.Values) w.Close();
        _incoming.Clear();
        foreach (var id in _toasted) _toast.Remove(id);
        _toasted.Clear();
    }

    public void Exit()
    {
        // Idempotent; the kiosk guard may postpone the exit and is handed Exit so it can call it
        // again later.
        if (_exiting) return;
        if (IntercomKioskWindow.GuardExit(Exit)) return;
        _exiting = true;
        _maintain.Stop();
        CloseIncomingUi();
        IncomingRingTone.StopAll();
        _host.Engine?.HangupAll();
        _tray.Dispose();
        _wake.Dispose();
        _headset?.Dispose();
        // Close now goes through because _exiting is set, and the application is then shut down.
        Close();
        Application.Current.Shutdown();
    }
}
