/*
 * Runs the main softphone window, which swaps one content host between loading, sign-in, place
 * selection, error and the signed-in shell. Launch and activation arguments are matched to a
 * single kind of request. When the shell does not exist yet, the request is kept in a pending
 * field, and ShowShell replays it once a shell is built. Engine events drive the incoming-call UI,
 * which is a toast or a separate window per ringing call, plus ringtone, tray state and
 * auto-answer. The file also places the window like a phone and replaces system maximize with its
 * own zoom. Closing hides the window to the tray, and only Exit tears everything down.
 */
using System;
using System.ComponentModel;
using System.Net.NetworkInformation;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Threading;
using Garvora.Auth.Screens;
using Garvora.Auth.UI;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Calls;
using VelreVan.Handoff;
using VelreVan.Ui.Ring;
using VelreVan.Device;
using VelreVan.DeskPhones;
using VelreVan.Home;
using VelreVan.Order;
using VelreVan.Session;
using VelreVan.Platform;
using VelreVan.Platform.Headset;
using VelreVan.Push;
using VelreVan.Settings;
using VelreVan.Strings;
using VelreVan.Tasks;
using VelreVan.UiModel;
using VelreVan.Ui.SelfServe;
using VelreVan.Ui.Settings;
using VelreVan.Ui.Tasks;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Linq;
using Drawing = System.Drawing;
using Forms = System.Windows.Forms;

namespace VelreVan.Ui;

/// <summary>
/// Every screen change goes through _screen.Content. A null _shell means no signed-in shell is
/// showing, so anything that needs one is queued or skipped.
/// </summary>
public sealed class PhoneWindow : Window
{
    private readonly PhoneHost _host;
    private readonly ICoreLog _log;
    private readonly PhoneTray _tray;
    private readonly IncomingToast _toast;
    private readonly PhoneWake _wake;
    /// <summary>
    /// One open incoming-call window per call id. An entry is removed when the call stops ringing,
    /// when it is answered or auto-answered, or when all incoming UI is closed.
    /// </summary>
    private readonly Dictionary<string, IncomingWindow> _incoming = new(StringComparer.Ordinal);
    /// <summary>
    /// Ids of calls shown as toasts rather than windows, so that OnEngineChanged and
    /// CloseIncomingUi can remove the toast again.
    /// </summary>
    private readonly HashSet<string> _toasted = new(StringComparer.Ordinal);
    private HeadsetHub? _headset;
    private PhoneShell? _shell;
    /// <summary>
    /// The _pending* fields below hold requests that arrived before a shell existed. ShowShell
    /// consumes each one and nulls it, and a newer request of the same kind replaces an older one.
    /// </summary>
    private TaskToastActions.Click? _pendingTask;
    private (string CallId, string RingKey, string TsIso)? _pendingMissed;
    private PbxEventPush? _pendingPbx;
    private DeskPhoneBindPush? _pendingDesk;
    private readonly DeskPhoneBindNotice _deskNotice;
    private CallRequest? _pendingRequest;
    /// <summary>
    /// Cleared in ShowShell whether or not it was used, and ignored when a pending call request is
    /// present.
    /// </summary>
    private bool _pendingEmptyLink;
    private QuickKind? _pendingQuick;
    private CheckoutReturnLink? _pendingReturn;
    private string? _pendingSocial;
    /// <summary>
    /// Set only while a sign-in screen is showing. Activate uses it to finish a social sign-in that
    /// arrives after the window is already waiting.
    /// </summary>
    private SignInFlow? _signIn;
    private readonly ContentControl _screen = new();
    private readonly PhoneFrame _frame;
    private readonly ScreenScaffold _scaffold;

    /// <summary>
    /// Scales only the scaffold, so the outer frame keeps its size. For example, a percent of 125
    /// gives f = 1.25 and a 1.25× ScaleTransform, while exactly 100 uses the shared Identity
    /// transform.
    /// </summary>
    private void ApplyScale()
    {
        var percent = PhoneUiScales.Percent(_host.View.Scale);
        var f = percent / 100.0;
        _scaffold.LayoutTransform = f == 1
            ? System.Windows.Media.Transform.Identity
            : new System.Windows.Media.ScaleTransform(f, f);
    }

    /// <summary>
    /// A hidden native window created on first use, whose handle is given to the call engine at
    /// start.
    /// </summary>
    private HwndSource? _rtcParent;
    /// <summary>
    /// The bounds to return to on the next zoom toggle. It is null when the window was not zoomed
    /// by ToggleZoom.
    /// </summary>
    private WinRect? _unzoomed;
    /// <summary>
    /// Stops StartAsync from running twice. It is reset to false by sign-out and by session
    /// revocation, so the next BringToFront can start again.
    /// </summary>
    private bool _started;
    /// <summary>
    /// Lets OnClosing tell a real Exit apart from a close that should only hide to the tray.
    /// </summary>
    private bool _exiting;
    /// <summary>
    /// The line key of the account the current shell was built for. OnPlaceLostAsync compares it to
    /// decide whether the viewed place disappeared.
    /// </summary>
    private string? _shellKey;
    private bool _lossShowing;
    /// <summary>
    /// Periodic maintenance, started once an account and shell are shown and stopped on sign-out,
    /// revocation and exit.
    /// </summary>
    private readonly DispatcherTimer _maintain = new() { Interval = TimeSpan.FromMinutes(15) };
    private static readonly TimeSpan ReturnMaintainEvery = TimeSpan.FromMinutes(1);
    /// <summary>
    /// Starts at MinValue, so the first activation after the shell appears always passes the
    /// one-minute throttle in OnWindowReturned.
    /// </summary>
    private DateTimeOffset _lastMaintain = DateTimeOffset.MinValue;
    /// <summary>
    /// Ignores repeated revocation notices until the next successful sign-in clears it.
    /// </summary>
    private bool _revoking;
    private static readonly TimeSpan SignOutRevokeTimeout = TimeSpan.FromSeconds(5);

    /// <summary>
    /// PlaceLikePhone runs first because it sets size limits and position from saved preferences
    /// before any content exists. Every external event handler here is posted to the Dispatcher,
    /// because these events may arrive on other threads.
    /// </summary>
    public PhoneWindow(PhoneHost host, ICoreLog log)
    {
        _host = host;
        _log = log;
        Title = AppTitle;
        PlaceLikePhone();
        _scaffold = new ScreenScaffold { ShowHeader = false, Content = _screen };
        _frame = new PhoneFrame(this, _scaffold);
        _frame.Relocalize();
        // A language change re-localizes the frame asynchronously on the UI thread.
        Garvora.UI.Localization.GarvoraLanguage.Changed += (_, _) =>
            Dispatcher.BeginInvoke(() => _frame.Relocalize());
        ApplyScale();
        _host.ViewChanged += () =>
            Dispatcher.BeginInvoke(ApplyScale);
        Content = _frame;

        // Кнопка «развернуть» в шапке окна углом открывает телефон на весь
        // рабочий стол. Окно без рамки WPF растягивает до бóльшего, чем
        // разрешено: полоска прокрутки уплывает вправо, содержимое режется.
        // Кнопки сворачивания и закрытия поставляет система, —
        // нужна только настоящая кнопка «развернуть».
        SourceInitialized += (_, _) =>
            (HwndSource.FromHwnd(new WindowInteropHelper(this).Handle))?.AddHook(ZoomHook);
        // Catches maximizing that does not go through the system menu, such as snap or
        // double-click, which ZoomHook does not see.
        StateChanged += (_, _) => OnStateChanged();

        // Esc в звонке снимает карточку, открытую в оболочке.
        PreviewKeyDown += (_, e) => _shell?.HandleWindowKey(e);

        // The tray gets three callbacks: bring the window forward, hang up every call, and exit
        // the application.
        _tray = new PhoneTray(BringToFront, () => _host.Engine?.HangupAll(), Exit);
        _toast = new IncomingToast(log);
        _deskNotice = new DeskPhoneBindNotice(host, log);
        // PhoneWake reports back through callbacks: remove a toast, notify a missed wake in the
        // tray, answer a call by id, and handle an exchange event.
        _wake = new PhoneWake(host, log, Dispatcher, id => _toast.Remove(id),
            () => _tray.Notify(PhoneStrings.WakeMissedTitle, PhoneStrings.WakeMissedText),
            id => AnswerCall(id),
            (ev, act) => OnPbxEvent(ev, act));
        Closing += OnClosing;
        _host.Prefs.AutoAnswerChanged += () => Dispatcher.BeginInvoke(TrayAutoAnswer);

        // Runs the action synchronously on the UI thread. It runs inline when already there, and
        // otherwise blocks the caller through Invoke until the action finishes.
        _host.OnUi = action =>
        {
            if (Dispatcher.CheckAccess()) action();
            else Dispatcher.Invoke(action);
        };
        _host.DropPush = () => _wake.DropAsync();
        _host.SessionRevoked += who =>
            Dispatcher.BeginInvoke(async () => await OnSessionRevokedAsync(who));
        _host.Connector.PlaceLost += _ =>
            Dispatcher.BeginInvoke(async () => await OnPlaceLostAsync());
        // Every activation, including clicks on the taskbar or tray, checks for place losses and
        // may run throttled maintenance.
        Activated += (_, _) => OnWindowReturned();

        _maintain.Tick += async (_, _) => await MaintainAsync();
        // An address change passes addressOnly as true. A resume from sleep, below, uses the
        // default of false.
        NetworkChange.NetworkAddressChanged += (_, _) =>
            Dispatcher.BeginInvoke(() => OnNetworkChanged("адрес", true));
        SystemEvents.PowerModeChanged += (_, e) =>
        {
            if (e.Mode == PowerModes.Resume)
                Dispatcher.BeginInvoke(() => OnNetworkChanged("пробуждение"));
        };
    }

    public static string AppTitle => "VelreVan";

    /// <summary>
    /// Handles the first launch's arguments. Desk-phone notices that need no window start hidden
    /// and are handled at once. Everything else is stored as pending, because the shell only
    /// appears after sign-in. Emergency routing still runs right away after Show.
    /// </summary>
    public void ShowFront(string[] args)
    {
        var desk = DeskPhoneBindNotice.Parse(args);
        if (desk != null && DeskInBackground(desk))
        {
            StartHidden();
            OnDeskPhoneNotice(desk);
            return;
        }
        // Parses the arguments again and stores the result. This is null when the arguments carry
        // no desk-phone notice.
        _pendingDesk = DeskPhoneBindNotice.Parse(args);
        _pendingRequest = null;
        var request = Program.CallRequestOf(args);
        _pendingEmptyLink = args.Any(CallRequestParser.IsLinkWithoutNumber);
        _pendingQuick = QuickArgs.Parse(args);
        _pendingSocial = SocialCallback(args);
        _pendingMissed = MissedCallNotice.Parse(args);
        _pendingPbx = PbxEventPush.FromArgs(args);
        _pendingReturn = ReturnLinkOf(args);
        var wake = PhoneWakeActivation.FromArgs(args);
        if (wake != null) _wake.OnActivation(wake, fromStart: true);
        Show();
        // Runs after Show, so an emergency dialog has a visible screen to appear on.
        if (request != null) RouteRequest(request);
        // The returned task is discarded. Start failures are handled inside StartAsync.
        _ = StartAsync();
    }

    // Отвязка и уведомление без аппарата обрабатываются без показа окна.
    private static bool DeskInBackground(DeskPhoneBindPush p)
        => p.Detach && p.CanDetach || p.PhoneId == null;

    /// <summary>
    /// The branches follow DeskInBackground: detach in the background, open admin when no phone id,
    /// and otherwise open the phone in the shell or queue it.
    /// </summary>
    private void OnDeskPhoneNotice(DeskPhoneBindPush p)
    {
        _log.Info("deskphones", "уведомление о привязке аппарата: " +
            (p.Detach ? "отвязать" : "открыть") + " " + p.PhoneId);
        if (p.Detach && p.CanDetach)
        {
            _ = _deskNotice.DetachAsync(p);
            return;
        }
        if (p.PhoneId == null)
        {
            DeskPhoneBindNotice.OpenAdmin(_host, p);
            return;
        }
        BringToFront();
        if (_shell != null) DeskPhoneBindNotice.Open(_shell, p);
        else _pendingDesk = p;
    }

    // Адрес возврата со входа через внешний аккаунт: своя схема, но не
    // заявка на звонок и не возврат из платежа.
    private static string? SocialCallback(IEnumerable<string> args)
        => args.FirstOrDefault(a =>
            a.StartsWith(PhoneHost.Social.Scheme + "://", StringComparison.OrdinalIgnoreCase)
            && CallRequestParser.Parse(a) == null
            && CheckoutReturnLink.Parse(a, null, "velrevan") == null);

    // Возврат из внешнего платежа: ссылка velrevan://…/checkout.
    private static CheckoutReturnLink? ReturnLinkOf(IEnumerable<string> args)
        => args.Select(a => CheckoutReturnLink.Parse(a, null, "velrevan"))
            .FirstOrDefault(l => l != null);

    /// <summary>
    /// Returns silently without a shell. Its callers queue the link in _pendingReturn in that case.
    /// The shell is captured in a local, so the delivery goes to the shell that existed when it was
    /// posted.
    /// </summary>
    private void DeliverReturn(CheckoutReturnLink link)
    {
        var shell = _shell;
        if (shell == null) return;
        // Не ждём: завершение повисшего платежа не должно держать
        // регистрацию, от которой зависит слышимость клиента.
        Dispatcher.BeginInvoke(() => PbxHub.For(shell).DeliverReturn(link));
    }

    // Окно поднимается без показа: регистрация и вход идут в фоне.
    public void StartHidden()
    {
        // Creates the native window without showing it, so tray notices and window handles work
        // while the window stays hidden.
        _ = new WindowInteropHelper(this).EnsureHandle();
        _ = StartAsync();
    }

    /// <summary>
    /// Takes the arguments of a later activation. Only the first matching kind is handled: wake,
    /// exchange event, desk phone, toast, task, missed call, then checkout return. The remaining
    /// kinds (social callback, call request or empty link, quick action) can all apply to the same
    /// arguments. The parameterless Activate() used in BringToFront is the base window method.
    /// </summary>
    public async void Activate(string[] args)
    {
        var wake = PhoneWakeActivation.FromArgs(args);
        if (wake != null)
        {
            BringToFront();
            _wake.OnActivation(wake);
            return;
        }
        var pbx = PbxEventPush.FromArgs(args);
        if (pbx != null)
        {
            BringToFront();
            _log.Info("wake", $"уведомление АТС: {pbx.Kind}");
            OnPbxEvent(pbx, pbx.OnClick());
            return;
        }
        // Аппарат с «Мои устройства» после привязки открывает velrevan:link —
        // то же открытие вкладки «Аппарат», как из «Открыть приложение».
        var desk = DeskPhoneBindNotice.Parse(args);
        if (desk != null)
        {
            OnDeskPhoneNotice(desk);
            return;
        }
        (string CallId, string Action)? toast = IncomingToast.Parse(args);
        if (toast != null)
        {
            OnToastAction(toast.Value.CallId, toast.Value.Action);
            return;
        }
        var task = TaskToast.Parse(args);
        if (task != null)
        {
            BringToFront();
            // OnActivationAsync is started without being awaited.
            if (_shell != null) TaskHub.Of(_shell).OnActivationAsync(task);
            else _pendingTask = task;
            return;
        }
        (string CallId, string RingKey, string TsIso)? missed = MissedCallNotice.Parse(args);
        if (missed != null)
        {
            BringToFront();
            if (_shell != null) CallsHub.Of(_shell).OnNoticeAction(missed.Value.CallId, missed.Value.RingKey, missed.Value.TsIso);
            else _pendingMissed = missed;
            return;
        }
        var ret = ReturnLinkOf(args);
        if (ret != null)
        {
            BringToFront();
            if (_shell != null) DeliverReturn(ret);
            else _pendingReturn = ret;
            return;
        }
        BringToFront();
        // Адрес входа через внешний аккаунт обогнал открытие окна: оно уже
        // стоит в ожидании, и только что вошедшего надо пустить в приложение.
        // Без показа экрана входа — человек туда и не возвращался.
        var social = SocialCallback(args);
        // Completes only while a sign-in flow is open. Otherwise this address is not acted on
        // here.
        if (social != null && _signIn != null)
            await _signIn.CompleteSocialAsync(social);
        var request = Program.CallRequestOf(args);
        if (request != null) RouteRequest(request);
        else if (args.Any(CallRequestParser.IsLinkWithoutNumber))
        {
            if (_shell != null) _shell.OpenDialFromLink(null);
            else _pendingEmptyLink = true;
        }
        var quick = QuickArgs.Parse(args);
        if (quick != null)
        {
            if (_shell != null) HomeShortcuts.Run(_shell, quick.Value);
            else _pendingQuick = quick.Value;
        }
    }

    // Один маршрут для вошедшего и ещё только входящего окна: экстренный
    // номер — не звонок из приложения.
    private void RouteRequest(CallRequest request)
    {
        // The route is computed from the request and the emergency country list provided by
        // PhoneShell.
        var route = CallRoutes.Of(request, PhoneShell.EmergencyCountries());
        if (route is { Kind: CallRouteKind.Emergency })
        {
            TelLinksUi.ShowEmergencyAsync(_screen, route.Number, _log);
            return;
        }
        if (_shell != null) _shell.HandleCallRequest(request);
        else _pendingRequest = request;
    }

    /// <summary>
    /// Shows, restores from minimized and activates the window. It also starts the window if it
    /// never started, for example after sign-out.
    /// </summary>
    public void BringToFront()
    {
        if (!IsVisible) Show();
        if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
        Activate();
        if (!_started) _ = StartAsync();
    }

    // ---- запуск -----------------------------------------------------------

    private async Task StartAsync()
    {
        if (_started) return;
        _started = true;
        _screen.Content = new LoadingBox { Text = PhoneStrings.WinEngineStarting };
        try
        {
            await _host.Auth.Sessions.RestoreAsync();
            if (await _host.Auth.Sessions.IsSignedInAsync())
            {
                await OnSignedInAsync(restoring: true);
                return;
            }
            // Called only on the path where no session exists, before sign-in is shown.
            await _host.Person.EndedWhileAwayAsync();
            ShowSignIn();
        }
        catch (Exception ex)
        {
            _log.Error("start", "старт не удался", ex);
            ShowSignIn();
        }
    }

    /// <summary>
    /// Builds a new flow each time it is called. The SignedIn handler clears _signIn before
    /// continuing. A social callback stored at first launch is consumed here once.
    /// </summary>
    private void ShowSignIn()
    {
        if (!IsVisible) Show();
        var flow = new SignInFlow(new AuthServicesSignInBackend(_host.Auth, "windows"),
            SignInOptions.Staff)
        { Language = GarvoraLanguage.Current };
        flow.SignedIn += async _ => { _signIn = null; await OnSignedInAsync(restoring: false); };
        _signIn = flow;
        _screen.Content = SignInWithLanguage(flow);
        if (_pendingSocial is { } social)
        {
            _pendingSocial = null;
            _ = flow.CompleteSocialAsync(social);
        }
    }

    // Поверх экрана входа — строка «язык · …» для смены языка.
    private System.Windows.UIElement SignInWithLanguage(SignInFlow flow)
    {
        var stack = new PageStack();
        var grid = new Grid();
        grid.Children.Add(new SignInView(flow, AppTitle));
        // The text starts empty, and refresh fills it immediately after.
        var lang = Kit.TextButton("", "sign-in-language", () => { });
        void refresh() => lang.Content = PhoneStrings.LangTitle + " · "
            + LanguagePage.CurrentLabel(_host);
        refresh();
        lang.Click += (_, _) => stack.Push(new LanguagePage(_host, () =>
        {
            flow.Language = GarvoraLanguage.Current;
            refresh();
        }));
        lang.HorizontalAlignment = HorizontalAlignment.Right;
        lang.VerticalAlignment = VerticalAlignment.Top;
        lang.Margin = new Thickness(0, 8, 12, 0);
        grid.Children.Add(lang);
        stack.Root = grid;
        return stack;
    }

    /// <summary>
    /// The order matters. First the person's data is checked on entry and may be wiped. Then the
    /// engine starts; if WebView2 fails, an error screen is shown and nothing else runs. Cached
    /// view settings load before the shell is shown. Engine events are then subscribed, and the
    /// headset hub is created once. Without an account the place picker is shown; otherwise the
    /// engine starts, the shell appears, and maintenance and wake sync run.
    /// </summary>
    private async Task OnSignedInAsync(bool restoring)
    {
        _log.Info("auth", "сессия есть");
        _revoking = false;
        // Set here as well because the interactive sign-in path reaches this method without going
        // through StartAsync's guard.
        _started = true;
        var sub = await _host.CurrentSubAsync();
        if (sub != null)
        {
            if (await _host.Person.EnterAsync(sub, restoring)
                    is PersonChange.Wipe wipe)
                _log.Info("person", wipe.PreviousSub == null
                    ? "след неизвестного человека стёрт до входа"
                    : "след прежнего человека стёрт до входа");
            // FlushPendingAsync is started without being awaited.
            _host.Person.FlushPendingAsync(sub);  // не ждём
        }
        PhoneEngine engine;
        try
        {
            // The engine gets the hidden RTC parent window, and any action it raises is posted to
            // the Dispatcher.
            engine = await _host.StartEngineAsync(RtcParent(), action =>
                Dispatcher.BeginInvoke(action));
        }
        catch (Exception ex)
        {
            _log.Error("rtc", "WebView2: " + ex, null);
            if (!IsVisible) Show();
            _screen.Content = new ErrorBox { Message = PhoneStrings.WinWebView2Missing };
            return;
        }
        // «Вид» с прошлого раза — до первого показа, иначе шапка мигает. Сбой
        // чтения не мешает.
        try { _host.LoadViewLocal(); }
        catch (Exception ex) { _log.Warn("view", "«Вид» с диска: " + ex.Message); }
        // Свежее — с сервера, не ждёт регистрации.
        _ = RefreshViewAsync();

        // Removing before adding keeps a single subscription when this method runs again after
        // sign-out or revocation.
        engine.IncomingCall -= OnIncoming;
        engine.IncomingCall += OnIncoming;
        engine.Changed -= OnEngineChanged;
        engine.Changed += OnEngineChanged;

        // Created once per window lifetime. Signing out does not dispose it; only Exit does.
        if (_headset == null)
        {
            _headset = new HeadsetHub(_host, this, AnswerFromHeadset, _log);
            _headset.Start();
        }

        if (_host.Connector.Account == null)
        {
            if (!IsVisible) Show();
            ShowConnect();
            return;
        }
        engine.Start();
        ShowShell();
        _maintain.Start();
        await MaintainAsync();
        await _wake.SyncAsync(false);
    }

    /// <summary>
    /// A failure is only logged, and the cached view loaded earlier stays in use.
    /// </summary>
    private async Task RefreshViewAsync()
    {
        try { await _host.LoadViewAsync(); }
        catch (Exception ex) { _log.Warn("view", "«Вид»: " + ex.Message); }
    }

    // Переключить просмотр на другое место.
    public async Task SwitchViewAsync(string place, Action<PhoneShell>? then = null)
    {
        var engine = _host.Engine;
        if (engine == null) return;
        var to = _host.Connector.Find(place);
        if (to == null) return;
        var now = _host.Connector.Account;
        if (now != null &&
            PhoneDeviceConnector.LineKey(now) == PhoneDeviceConnector.LineKey(to))
            return;
        var toKey = PhoneDeviceConnector.LineKey(to);

        if (!engine.CanSwitchViewTo(toKey))
        {
            GarvoraToasts.Show(this, PhoneStrings.EndCallFirst, null, null);
            return;
        }
        await CloseManagePageAsync("смена места просмотра");
        // A false result means the connector did not switch, so the engine, rings and shell are
        // left as they were.
        if (!_host.Connector.SwitchView(toKey)) return;
        engine.Register();
        _host.Rings.AccountChanged();
        ShowShell();
        if (_shell != null) then?.Invoke(_shell);
        // Looks for an active call tied to a place, so the person is told that it stays at that
        // place after the switch.
        var away = engine.Calls.FirstOrDefault(c => c.IsActive
            && c.Place != null);
        if (away != null)
            GarvoraToasts.Show(this, PhoneStrings.CallStaysAt(away.Place!), null, null);
        await MaintainAsync();
        await _wake.SyncAsync(fromStart: true);
    }

    // Отключить текущее место просмотра.
    public async Task DisconnectViewAsync()
    {
        var engine = _host.Engine;
        if (engine == null) return;
        await CloseManagePageAsync("отключение места");
        try
        {
            await engine.DisconnectAsync();
        }
        catch (PhoneApiException ex)
        {
            _log.Warn("device", $"отключение: {ex.Status} {ex.Code}");
            GarvoraToasts.Show(this, ex.Offline ? PhoneStrings.AppErrOffline : PhoneStrings.AppErrGeneric(
                ex.Code.Length > 0 ? ex.Code : (object)ex.Status), null, null);
            return;
        }
        _host.Rings.AccountChanged();
        if (_host.Connector.Account == null)
        {
            // Других мест нет: вход без места, звонков здесь не бывает.
            await _wake.DropAsync();
            ShowConnect(adding: false);
            return;
        }
        ShowShell();
        await MaintainAsync();
        await _wake.SyncAsync(fromStart: true);
    }

    // Отзыв сеанса: окно возвращается к экрану входа.
    private async Task OnSessionRevokedAsync(string who)
    {
        if (_revoking) return;
        _revoking = true;
        _maintain.Stop();
        CloseIncomingUi();
        _incoming.Clear();
        await CloseManagePageAsync("отзыв сессии");
        await _host.Person.RevokedAsync(who);
        _shell = null;
        _started = false;
        ShowSignIn();
    }

    // ---- экраны -----------------------------------------------------------

    private void ShowConnect(bool adding = false)
    {
        var view = _host.Connector.Account?.LocationId;
        _shell = null;
        _screen.Content = new ConnectView(_host,
            async locations =>
            {
                _host.Engine.Register();
                // Место сменилось — очередь звонков надо перечитать.
                if (_host.Connector.Account?.LocationId != view) _host.Rings.AccountChanged();
                ShowShell();
                _maintain.Start();
                await MaintainAsync();
                await _wake.SyncAsync(fromStart: true);
            },
            SignOutAsync,
            adding ? () => { ShowShell(); return Task.CompletedTask; } : null);
    }

    // Сменить место: экран выбора места с возвратом в оболочку.
    public Task SwitchLocationAsync()
    {
        ShowConnect(adding: true);
        return Task.CompletedTask;
    }

    /// <summary>
    /// Builds a new shell on every call. It then replays the pending items in a fixed order: call
    /// request or empty link, quick action, task, missed call, exchange event, desk phone, checkout
    /// return. A pending call request takes precedence over an empty link.
    /// </summary>
    private void ShowShell()
    {
        var a = _host.Connector.Account;
        _shellKey = a != null ? PhoneDeviceConnector.LineKey(a) : null;
        _shell = new PhoneShell(_host, this, SwitchLocationAsync, SignOutAsync);
        _screen.Content = _shell;
        // Each new shell's data changes refresh the auto-answer badge in the tray.
        _shell.Data.Changed += TrayAutoAnswer;
        // Ссылка дождалась регистрации: открывает своё.
        if (_pendingRequest is { } r)
        {
            _pendingRequest = null;
            _shell.HandleCallRequest(r);
        }
        else if (_pendingEmptyLink)
        {
            _shell.OpenDialFromLink(null);
        }
        _pendingEmptyLink = false;
        if (_pendingQuick is { } q)
        {
            _pendingQuick = null;
            HomeShortcuts.Run(_shell, q);
        }
        if (_pendingTask is { } tk)
        {
            _pendingTask = null;
            TaskHub.Of(_shell).OnActivationAsync(tk);
        }
        if (_pendingMissed is { } ms)
        {
            _pendingMissed = null;
            CallsHub.Of(_shell).OnNoticeAction(ms.CallId, ms.RingKey, ms.TsIso);
        }
        if (_pendingPbx is { } pe)
        {
            _pendingPbx = null;
            OnPbxEvent(pe, pe.OnClick());
        }
        if (_pendingDesk is { } pd)
        {
            _pendingDesk = null;
            DeskPhoneBindNotice.Open(_shell, pd);
        }
        // Возврат из внешнего платежа, пришедший до оболочки.
        if (_pendingReturn is { } ret)
        {
            _pendingReturn = null;
            DeliverReturn(ret);
        }
    }

    /// <summary>
    /// The timestamp is set first, so a failing run still counts for the activation throttle.
    /// Rings.MaintainAsync is started without being awaited. An engine maintenance failure is
    /// logged and not thrown, so the wake sync still runs.
    /// </summary>
    private async Task MaintainAsync()
    {
        var engine = _host.Engine;
        if (engine == null) return;
        _lastMaintain = DateTimeOffset.UtcNow;
        _host.Rings.MaintainAsync();
        try { await engine.MaintainAsync(); }
        catch (Exception ex) { _log.Warn("device", "сверка: " + ex.Message); }
        await _wake.SyncAsync(false);
    }

    // Окно подняли: сверка нужна только после долгого молчания —
    // у регистрации своя проверка.
    private void OnWindowReturned()
    {
        if (_shell == null) return;
        _ = ShowLossesAsync();
        if (DateTimeOffset.UtcNow - _lastMaintain < ReturnMaintainEvery) return;
        _host.Circuit.RequestProbe();  // пока экран спал, канал вполне мог упасть
        _ = MaintainAsync();
    }

    // Доступ к месту потерян: без места — выбор места, без места просмотра —
    // возврат к своему.
    private async Task OnPlaceLostAsync()
    {
        var engine = _host.Engine;
        if (engine == null || (_shell == null && _host.Connector.Account != null))
            return;
        engine.Register();
        var key = _host.Connector.Account is { } a ? PhoneDeviceConnector.LineKey(a) : null;
        if (key == null)
        {
            if (_shell != null) await CloseManagePageAsync("доступ к месту отключён");
            NotifyLossInTray();
            await _wake.DropAsync();
            ShowConnect();
            return;
        }
        if (_shell != null && key != _shellKey)
        {
            // Ушло место просмотра, а своё осталось: просмотр закрывается,
            // человек снова там, откуда вошёл в приложение.
            await CloseManagePageAsync("доступ к месту отключён");
            _host.Rings.AccountChanged();
            ShowShell();
            _ = MaintainAsync();
            _ = _wake.SyncAsync(fromStart: true);
        }
        await ShowLossesAsync();
    }

    // Скрыто или свёрнуто — плашка в область уведомлений.
    private bool InTray => !IsVisible || WindowState == WindowState.Minimized;

    /// <summary>
    /// Only the most recent loss (tail[^1]) reaches the tray, and only while the window is in the
    /// tray.
    /// </summary>
    private void NotifyLossInTray()
    {
        if (!InTray || _host.Connector.PendingLosses is not { Count: >= 1 } tail) return;
        var loss = tail[^1];
        _tray.Notify(PhoneStrings.BrdPlaceLostTitle(loss.LocationName), PlaceLossText.Reason(loss));
    }

    // Потерянные места показываются диалогами по одному; согласие ведёт к
    // выбору места.
    private async Task ShowLossesAsync()
    {
        if (_lossShowing || _shell == null) return;
        if (InTray)
        {
            NotifyLossInTray();
            return;
        }
        var losses = _host.Connector.PendingLosses;
        if (losses.Count == 0) return;
        _lossShowing = true;
        _host.Connector.AcknowledgeLosses();
        try
        {
            foreach (var l in losses)
            {
                if (_shell == null) return;
                if (await GarvoraDialogs.ShowAsync(_screen, PlaceLossText.Dialog(l)))
                {
                    await SwitchLocationAsync();
                    return;
                }
            }
        }
        finally { _lossShowing = false; }
    }

    /// <summary>
    /// Asks the circuit for a probe, tells the engine about the change, then starts maintenance and
    /// flushes call reports without waiting for either.
    /// </summary>
    private void OnNetworkChanged(string why, bool addressOnly = false)
    {
        var engine = _host.Engine;
        if (engine == null) return;
        _log.Info("net", "сеть сменилась: " + why);
        _host.Circuit.RequestProbe();
        engine.NetworkChanged(why, addressOnly);
        _ = MaintainAsync();
        _ = _host.FlushCallReportsAsync();          // неотправленные карточки — сразу
    }

    /// <summary>
    /// Wake observes the calls first. Then every tracked id, from both windows and toasts, whose
    /// call is gone or no longer ringing loses its ringtone, window and toast. ToList copies the
    /// ids, because the loop removes from both collections.
    /// </summary>
    private void OnEngineChanged()
    {
        var engine = _host.Engine;
        if (engine == null) return;
        _wake.Observe(engine.Calls);
        // Входящий, который больше не звонит: рингтон, окно и плашка уходят.
        foreach (var id in _incoming.Keys.Concat(_toasted).Distinct().ToList())
        {
            var call = engine.Calls.FirstOrDefault(c => c.Id == id);
            if (call == null || !call.IsRinging)
            {
                IncomingRingTone.Stop(id);
                if (_incoming.Remove(id, out var w)) w.Close();
                _toasted.Remove(id);
                _toast.Remove(id);
            }
        }
        IncomingRingTone.Sync(engine.Calls);
        // The tray shows the line, the number of calls and the auto-answer badge.
        _tray.SetState(engine.Line, engine.Calls.Count, AutoAnswer().Badge);
    }

    /// <summary>
    /// Wake's decision comes first and can answer, decline or drop the call outright. Otherwise
    /// auto-answer with no delay answers at once. A delayed auto-answer schedules a timer but still
    /// shows the ringing UI. A toast that is accepted is tracked; if the toast is not shown, a
    /// window opens and the tray gets a notice.
    /// </summary>
    private void OnIncoming(PhoneCallView call)
    {
        _log.Info("call", "входящий");
        switch (_wake.OnInvite(call))
        {
            case WakeInviteAction.Answer:
                AnswerCall(call.Id);
                return;
            case WakeInviteAction.Decline:
                // The second argument is true for Decline and false for Drop, which is the only
                // difference between these two branches.
                _host.Engine?.Reject(call.Id, true);
                return;
            case WakeInviteAction.Drop:
                _host.Engine?.Reject(call.Id, false);
                return;
        }
        var aa = _host.Engine?.AutoAnswerFor(call.Id, AutoAnswer());
        if (aa != null)
        {
            _log.Info("call", $"автоответ: через {aa.DelaySec} с, АТС: " +
                (call.AutoAnswer is { } aap ? aap.Kind ?? "auto" : "—"));
            if (aa.DelaySec == 0)
            {
                AutoAnswerNow(call.Id, aa);
                return;
            }
            ScheduleAutoAnswer(call.Id, aa.DelaySec);
        }
        call = WithBookName(call);
        var ringing = IncomingRingTone.Start(_host, call);
        // The second argument is true when a ringtone started or the ringtone is muted. If Show
        // returns false, the code falls back to the incoming window.
        if (_toast.Show(call, ringing || IncomingRingTone.Muted(_host), ChannelLine(call),
                TranslateAutoRow.Text(call, CallTranslateHub.UiTagOf(_host))))
        {
            _toasted.Add(call.Id);
        }
        else
        {
            ShowIncomingWindow(call);
            _tray.Notify(CallLineRow.IncomingTitle(call), CallLine.OneLine(
                call.Name ?? call.Number, call.Line, call.LineNumber));
        }
    }

    // Картотека — в поле имени: пока оболочка есть, данные сюда подливает
    // NumberCardHub, без неё — голый CNAM от АТС.
    private PhoneCallView WithBookName(PhoneCallView call)
    {
        var name = _shell is { } s ? NumberCardHub.Of(s).CallName(call.Number, call.Name) : call.Name;
        return name == call.Name ? call : call with { Name = name };
    }

    // Строка рингтона и группы — к плашке входящего.
    private string? ChannelLine(PhoneCallView call)
    {
        var ring = IncomingRingTone.Label(_host, call);
        var group = RingHub.Current?.Board.Incoming(call.Id, call.RingKey) is { } r
            ? RingText.Group(r) : null;
        return ring == null ? group : group == null ? ring : ring + " · " + group;
    }

    /// <summary>
    /// Shows at most one window per call id. The deflect action is offered only when the engine
    /// reports that this call can be deflected.
    /// </summary>
    private void ShowIncomingWindow(PhoneCallView call)
    {
        if (_incoming.ContainsKey(call.Id)) return;
        var win = new IncomingWindow(call, _host.View, () => AnswerCall(call.Id), () => _host.Engine?.Reject(call.Id, false),
            IncomingRingTone.Label(_host, call), _host.Prefs.ColorfulCallBackground,
            CallTranslateHub.UiTagOf(_host), ClaimDeskPhoneRow.For(_host, call),
            _host.Engine?.CanDeflect(call.Id) == true ? () =>
            {
                // Перевод — в оболочке, поднятой на первый план.
                BringToFront();
                _shell?.OpenDeflect(call.Id);
            } : null);
        _incoming[call.Id] = win;
        win.Show();
    }

    // Ответ с гарнитуры: тот же шаг, что кнопка «Ответить» карточки, и
    // рингтон тоже гасится.
    private void AnswerFromHeadset(string id)
    {
        if (_incoming.Remove(id, out var w)) w.Close();
        _toasted.Remove(id);
        _toast.Remove(id);
        IncomingRingTone.Stop(id);
        AnswerCall(id);
    }

    // Автоответ с задержкой: решение перечитывается по таймеру.
    private void ScheduleAutoAnswer(string id, int delaySec)
    {
        var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(delaySec) };
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // Настройки перечитываются здесь: автоответ могли выключить.
            if (_host.Engine?.AutoAnswerFor(id, AutoAnswer()) is { } aa) AutoAnswerNow(id, aa);
        };
        timer.Start();
    }

    /// <summary>
    /// Clears every piece of incoming UI and the ringtone, then records the auto-answer, mutes if
    /// the decision asks for it, and answers.
    /// </summary>
    private void AutoAnswerNow(string id, AutoAnswerDecision aa)
    {
        if (_incoming.Remove(id, out var w)) w.Close();
        _toasted.Remove(id);
        _toast.Remove(id);
        IncomingRingTone.Stop(id);
        _host.Engine?.MarkAutoAnswered(id, aa);   // до Answer
        if (aa.Mute) _host.Engine?.Mute(id, true);
        AnswerCall(id, aa);
    }

    // Настройки автоответа с поправкой на статус присутствия из оболочки.
    private AutoAnswerSettings AutoAnswer()
        => PresenceButtons.Effective(_host.Prefs.AutoAnswer, _shell?.Data.Presence);

    private void TrayAutoAnswer()
    {
        var engine = _host.Engine;
        if (engine != null) _tray.SetState(engine.Line, engine.Calls.Count, AutoAnswer().Badge);
    }

    /// <summary>
    /// Answering also brings the window forward and opens the shell's calls view when a shell
    /// exists.
    /// </summary>
    private void AnswerCall(string id, AutoAnswerDecision? auto = null)
    {
        _host.Engine?.Answer(id, auto);
        BringToFront();
        _shell?.ShowCalls();
    }

    // ---- внешние уведомления ----------------------------------------------

    private void OnPbxEvent(PbxEventPush ev, PbxEventAction action)
    {
        if (action == PbxEventAction.None) return;
        var shell = _shell;
        if (shell == null)
        {
            // Без оболочки обновлять журнал нечего; остальное подождёт её.
            if (action != PbxEventAction.RefreshLog) _pendingPbx = ev;
            return;
        }
        if (action == PbxEventAction.RefreshLog)
        {
            shell.Data.RefreshLogAsync(null);
            return;
        }
        if (action == PbxEventAction.OpenAssistantOverview)
        {
            if (AaAbsentEvent.OfPush(ev) is { } absent) shell.Data.OnAaAbsent(absent);
            shell.OpenTab(PhoneTab.Assistant);
            return;
        }
        shell.OpenCallsFresh();
    }

    // ---- кнопки уведомления входящего -------------------------------------

    private void OnToastAction(string callId, string action)
    {
        _log.Info("call", "уведомление входящего: " + (action == "" ? "открыть" : action));
        var engine = _host.Engine;
        // Ответ и отказ — только для ещё звонящего вызова.
        var live = engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsRinging);
        var inPhone = live != null;
        _toasted.Remove(callId);
        _toast.Remove(callId);
        if (inPhone && (action == "answer" || action == "decline"))
            IncomingRingTone.Stop(callId);
        if (live != null && action == "details")
        {
            ShowIncomingWindow(WithBookName(live));
            return;
        }
        if (action == "claim")
        {
            var claimable = engine?.Calls.FirstOrDefault(c => c.Id == callId && c.IsActive);
            if (claimable != null)
            {
                if (claimable.IsRinging) ShowIncomingWindow(WithBookName(claimable));
                else BringToFront();
                // ClaimAsync is started without being awaited.
                _host.Claims.ClaimAsync(claimable);
                return;
            }
        }
        if (inPhone && action == "answer")
        {
            if (_incoming.Remove(callId, out var w)) w.Close();
            AnswerCall(callId);
            return;
        }
        if (inPhone && action == "decline")
        {
            _host.Engine?.Reject(callId, false);
            return;
        }
        BringToFront();
    }

    // Перед выходом или сменой места сеансы страницы АТС отзываются.
    private async Task CloseManagePageAsync(string why)
    {
        if (_shell == null) return;
        var (total, revoked) = await PbxHub.For(_shell)
            .PrepareSignOutAsync(SignOutRevokeTimeout);
        if (total > 0)
            _log.Info("manage", $"{why}: сеансов страницы АТС отозвано {revoked} из {total}");
    }

    /// <summary>
    /// Stops maintenance, drops push, and revokes exchange page sessions before the host signs out.
    /// It then resets the shell and the start guard so sign-in can begin again.
    /// </summary>
    private async Task SignOutAsync()
    {
        _maintain.Stop();
        await _wake.DropAsync();
        await CloseManagePageAsync("выход");
        await _host.SignOutAsync();
        _shell = null;
        _started = false;
        ShowSignIn();
    }

    // ---- окно, как на телефоне -------------------------------------------
    //
    // Ширина — как у экрана телефона, высота — от неё же; минимум — высота,
    // на которой видны все вкладки.
    private void PlaceLikePhone()
    {
        var work = SystemParameters.WorkArea;
        var wa = new WinRect(work.Left, work.Top, work.Width, work.Height);
        var (width, height) = PhoneWindowLayout.DefaultSize(wa);
        var (minW, minH) = PhoneWindowLayout.MinSize(wa);
        MinWidth = minW;
        MinHeight = Math.Min(minH, TestMinHeight ?? minH);
        MaxWidth = 428;   // не шире смартфона
        MaxHeight = Math.Max(minH, 976);

        // После рестарта — там же, где осталось: сохранённое на мониторе,
        // которого теперь нет, перехватывается к ближайшему (Restore).
        var saved = _host.Prefs.Window;
        // The monitors' work areas are converted to device-independent units, so they match the
        // saved bounds.
        var screens = Forms.Screen.AllScreens.Select(m => DipRect(m.WorkingArea)).ToList();
        if (PhoneWindowLayout.Restore(saved, screens) is { } r)
        {
            WindowStartupLocation = WindowStartupLocation.Manual;
            if (saved!.Value.Maximized)
            {
                // Окно распахнуто: _unzoomed — положение, к которому
                // возвращает повторное распахивание.
                _unzoomed = r;
                // The zoom uses the monitor that overlaps the restored rectangle the most.
                r = PhoneWindowLayout.Zoomed(r, screens.MaxBy(m => Overlap(m, r)));
            }
            Left = r.Left;
            Top = r.Top;
            Width = r.Width;
            Height = r.Height;
        }
        else
        {
            Width = width;
            Height = height;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
        }
    }

    // Область экрана — в единицах WPF (dip): в пикселах на HiDPI окно
    // вылезало за свой экран целиком.
    private static WinRect DipRect(Drawing.Rectangle px)
    {
        // Один масштаб WinForms и WPF: первичный.
        var scale = Forms.Screen.PrimaryScreen?.Bounds.Width is > 0 and var w
            ? SystemParameters.PrimaryScreenWidth / w
            : 1.0;
        return new(px.Left * scale, px.Top * scale, px.Width * scale, px.Height * scale);
    }

    /// <summary>
    /// Returns the intersection area of the two rectangles, or 0 when they do not overlap. For
    /// example, (0,0,10,10) and (5,5,10,10) give 5 × 5 = 25.
    /// </summary>
    private static double Overlap(WinRect a, WinRect b)
        => Math.Max(0, Math.Min(a.Right, b.Right) - Math.Max(a.Left, b.Left))
         * Math.Max(0, Math.Min(a.Bottom, b.Bottom) - Math.Max(a.Top, b.Top));

    /// <summary>
    /// The work area of the monitor holding this window, in device-independent units.
    /// </summary>
    private WinRect WorkAreaHere()
        => DipRect(Forms.Screen.FromHandle(new WindowInteropHelper(this).EnsureHandle()).WorkingArea);

    /// <summary>
    /// Before layout, ActualWidth and ActualHeight are 0, so the requested Width and Height are
    /// used.
    /// </summary>
    private WinRect Bounds => new(Left, Top, ActualWidth > 0 ? ActualWidth : Width,
        ActualHeight > 0 ? ActualHeight : Height);

    private void MoveTo(WinRect r)
    {
        Left = r.Left;
        Top = r.Top;
        Width = r.Width;
        Height = r.Height;
    }

    /// <summary>
    /// Static and settable from outside. It only affects windows placed after it is set.
    /// </summary>
    public static double? TestMinHeight { get; set; }

    // Системная команда «развернуть» перехватывается: окно разворачивается
    // по рабочей области само, повтор возвращает прежнее положение.
    private nint ZoomHook(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        const int WM_SYSCOMMAND = 0x0112, SC_MASK = 0xFFF0, SC_MAXIMIZE = 0xF030;
        if (msg == WM_SYSCOMMAND && ((int)wParam & SC_MASK) == SC_MAXIMIZE)
        {
            handled = true;
            ToggleZoom();
        }
        return 0;
    }

    /// <summary>
    /// Restores only when the window is currently zoomed and a previous position exists. Otherwise
    /// the current bounds are saved and the window is zoomed, so moving a zoomed window and
    /// pressing again zooms it again.
    /// </summary>
    private void ToggleZoom()
    {
        var work = WorkAreaHere();
        var cur = Bounds;
        if (PhoneWindowLayout.IsZoomed(cur, work) && _unzoomed is { } back)
        {
            _unzoomed = null;
            MoveTo(back);
        }
        else
        {
            _unzoomed = cur;
            MoveTo(PhoneWindowLayout.Zoomed(cur, work));
        }
    }

    // Системное распахивание (Aero Snap, двойной щелчок) заменяется своим.
    private void OnStateChanged()
    {
        if (WindowState != WindowState.Maximized) return;
        Dispatcher.BeginInvoke(() =>
        {
            if (WindowState != WindowState.Maximized) return;
            WindowState = WindowState.Normal;
            if (!PhoneWindowLayout.IsZoomed(Bounds, WorkAreaHere())) ToggleZoom();
        });
    }

    /// <summary>
    /// Created once and reused for every engine start.
    /// </summary>
    private nint RtcParent()
    {
        _rtcParent ??= new HwndSource(new HwndSourceParameters("VelreVan media")
        {
            WindowStyle = unchecked((int)0x80000000), // WS_POPUP
            ExtendedWindowStyle = 0x08000000 | 0x00000080, // WS_EX_NOACTIVATE | WS_EX_TOOLWINDOW
            Width = 1, Height = 1,
        });
        return _rtcParent.Handle;
    }

    // Пиксели WPF — DIP: на 150% окно вылезало за второй монитор.
    private void RememberPlacement()
    {
        if (!IsLoaded) return;
        var r = WindowState == WindowState.Normal
            ? new Rect(Left, Top, ActualWidth, ActualHeight)
            : RestoreBounds;
        if (r.IsEmpty || r.Width <= 0) return;
        var bounds = new WinRect(r.Left, r.Top, r.Width, r.Height);
        var zoomed = _unzoomed is { } u && PhoneWindowLayout.IsZoomed(bounds, WorkAreaHere());
        try
        {
            _host.Prefs.Window = new SavedWindow(zoomed ? _unzoomed!.Value : bounds, zoomed);
        }
        catch (Exception ex)
        {
            // Положение — удобство, не решение: плохое не обращается в ошибку.
            _log.Warn("window", "положение окна не сохранилось: " + ex.Message);
        }
    }

    /// <summary>
    /// Placement is saved on every close. Unless Exit is running, the close is cancelled and the
    /// window hides to the tray.
    /// </summary>
    private void OnClosing(object? sender, CancelEventArgs e)
    {
        RememberPlacement();
        if (_exiting) return;
        e.Cancel = true;
        Hide();
        _tray.Hint();
        _log.Info("window", "окно скрыто в область уведомлений, регистрация держится");
    }

    // Закрыть все окна и плашки входящих.
    private void CloseIncomingUi()
    {
        foreach (var w in _incoming.Values) w.Close();
        _incoming.Clear();
        foreach (var id in _toasted) _toast.Remove(id);
        _toasted.Clear();
    }

    /// <summary>
    /// Runs only once. _exiting is set before Close, so OnClosing lets the window actually close.
    /// Teardown hangs up every call and disposes the tray, wake and headset before shutting the
    /// application down.
    /// </summary>
    public void Exit()
    {
        if (_exiting) return;
        _exiting = true;
        _maintain.Stop();
        CloseIncomingUi();
        IncomingRingTone.StopAll();
        _host.Engine?.HangupAll();
        _tray.Dispose();
        _wake.Dispose();
        _headset?.Dispose();
        Close();
        System.Windows.Application.Current.Shutdown();
    }
}
