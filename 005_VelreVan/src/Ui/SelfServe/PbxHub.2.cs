/*
 * Keeps one PBX hub per phone shell, shared by the home section and the scenario windows. It holds
 * the latest server context for the account's current location and refreshes it on attach, on a
 * location change, every five minutes and on demand. It raises Changed after each accepted update.
 * It opens scenario windows, one per key, each owned by the shell's window. It also keeps a
 * checkout return link until the order scenario takes it, and picks the order-attempt store from
 * Host.Sub.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Manage;
using VelreVan.Order;
using VelreVan.SelfServe;
using Microsoft.Web.WebView2.Core;

namespace VelreVan.Ui.SelfServe;

/// <summary>Хаб модулей ВАТС на оболочку: контекст, его обновление и окна сценариев.</summary>
internal sealed class PbxHub
{
    /// <summary>
    /// The weak table ties each hub's lifetime to its shell: For returns the same hub for the same
    /// shell, and a collected shell no longer keeps its hub reachable.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, PbxHub> ByShell = new();

    private const string KeyManage = "manage";
    private const string KeyManageWeb = "manage-web";
    private const string KeyOrder = "order";
    private const string KeyWall = "wall";
    private const string KeyConsole = "console";
    private const string CatOrder = "order";

    /// <summary>Будит уже открытое окно закупки, когда пришла новая ссылка возврата.</summary>
    public event Action? ReturnArrived;

    private CheckoutReturnLink? _pendingReturn;

    /// <summary>Принимает ссылку возврата, только если она относится к сохранённой попытке этой локации.</summary>
    public bool DeliverReturn(CheckoutReturnLink link)
    {
        // A link is accepted only when it matches the saved attempt and that attempt belongs to
        // the current location; otherwise it is logged and dropped, and the pending link is left
        // unchanged.
        var attempt = OrderStore().Load();
        var match = ReturnMatches.Of(link, attempt);
        if (match == ReturnMatch.Unknown || attempt?.LocationId != LocationId)
        {
            Host.Log.Info(CatOrder, "ссылка возврата не к этой попытке — пропущена");
            return false;
        }
        _pendingReturn = link;
        // An order window that is already open is woken through ReturnArrived, because OpenOrder
        // will only activate that window, not create a new one.
        if (_windows.ContainsKey(KeyOrder)) ReturnArrived?.Invoke();
        OpenOrder();
        return true;
    }

    /// <summary>Сценарий вынимает ссылку ОДИН раз.</summary>
    public CheckoutReturnLink? TakeReturn()
    {
        // Clearing after reading means a second call returns null until another link is delivered.
        var link = _pendingReturn;
        _pendingReturn = null;
        return link;
    }

    public static PbxHub For(PhoneShell shell) =>
        ByShell.GetValue(shell, static s => new PbxHub(s));

    public PhoneShell Shell { get; }
    public PhoneHost Host => Shell.Host;

    public BoardPoller Board { get; }
    public PhoneManagePorts ManagePorts { get; }
    public MonitorHub Monitor { get; }

    /// <summary>
    /// The monitor is allowed only when the VELREVAN_MONITOR environment variable is exactly "1".
    /// </summary>
    public static bool MonitorBuildAllowed =>
        Environment.GetEnvironmentVariable("VELREVAN_MONITOR") == "1";

    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMinutes(5) };

    /// <summary>Одно окно на ключ.</summary>
    private readonly Dictionary<string, Window> _windows = new(StringComparer.Ordinal);

    private PbxHub(PhoneShell shell)
    {
        Shell = shell;
        var host = shell.Host;
        // The last argument posts the board's callbacks onto the shell's dispatcher through
        // BeginInvoke.
        Board = new BoardPoller(
            new PhoneBoardSource(() => host.Api),
            null,
            null,
            new PaBoardSource(host.PaChannel, null, m => host.Log.Info("board", m)),
            a => shell.Dispatcher.BeginInvoke(a));

        ManagePorts = new PhoneManagePorts(() => host.Api, Client, WebViewRuntimePresent, null);
        Monitor = new MonitorHub(this);

        // The task is discarded; RefreshAsync itself turns failures other than cancellation into
        // an Unavailable result.
        _refresh.Tick += (_, _) => _ = RefreshAsync();

        shell.Loaded += (_, _) => Attach();
        shell.Unloaded += (_, _) => Detach();
        // A shell that is already loaded will not raise Loaded again, so the hub attaches at once.
        if (shell.IsLoaded) Attach();
    }

    /// <summary>Последний контекст, который принёс сервер. <c>Unavailable</c> здесь НЕ затирает <c>Ok</c> —
    /// таймаут не должен выглядеть как «ваш доступ к ВАТС исчез».</summary>
    public PhoneContextResult? Context { get; private set; }
    public PhoneSsContext? Ctx => Context?.ContextOrNull;
    public PhoneSsContext? MonitorCtx => MonitorGate.Context(Ctx, MonitorBuildAllowed);

    public string? OwnerId => Host.Connector.Account?.OwnerId;
    public string? LocationId => Host.Connector.Account?.LocationId;
    public string? ForeignOwnerId => OwnerId is { } o ? Host.ForeignOwner(o) : null;

    public PhoneSsClient Client() => new("web", Program.Version, Garvora.UI.Localization.GarvoraLanguage.Current);

    public event Action? Changed;

    private bool _attached;

    private void Attach()
    {
        // The flag makes Attach and Detach idempotent, so repeated Loaded or Unloaded events never
        // add duplicate handlers or restart the timer.
        if (_attached) return;
        _attached = true;
        Shell.Data.Changed += OnDataChanged;
        _refresh.Start();
        // This binds the board and records the location before the first fetch. If the location
        // changed it already starts a refresh, and the call below supersedes that refresh through
        // the generation counter.
        OnDataChanged();
        _ = RefreshAsync();
    }

    private void Detach()
    {
        if (!_attached) return;
        _attached = false;
        Shell.Data.Changed -= OnDataChanged;
        _refresh.Stop();
    }

    private string? _boundLocation;

    // Поколение запроса: ответы устаревших запросов отбрасываются.
    private int _contextGen;

    private void OnDataChanged()
    {
        // The board is rebound on every data change. The context is cleared and refetched only
        // when the location id actually differs, so the old location's state is never shown for
        // the new one.
        Board.Bind(OwnerId, LocationId);
        if (LocationId != _boundLocation)
        {
            _boundLocation = LocationId;
            Context = null;
            Changed?.Invoke();
            _ = RefreshAsync();
        }
    }

    public async Task RefreshAsync()
    {
        // Each call takes a new generation. If calls 1 and 2 overlap and call 1 finishes last, its
        // gen 1 no longer equals 2, so its result is ignored.
        var gen = ++_contextGen;
        var loc = LocationId;
        if (loc is null)
        {
            // No location means no context; listeners are still notified so they can clear their
            // view.
            Context = null;
            Changed?.Invoke();
            return;
        }

        PhoneContextResult result;
        try
        {
            result = await Host.Api.PhoneContextAsync(loc, Client(), default, ForeignOwnerId);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            result = new PhoneContextResult.Unavailable("offline");
        }

        // Старое окружение (ВАТС иной учётки), запоздавший ответ и Unavailable поверх «знаем состояние»
        // отбрасываются — вместо показа чужого/устаревшего состояния.
        if (gen != _contextGen || loc != LocationId) return;
        if (result is PhoneContextResult.Unavailable && Context is PhoneContextResult.Ok) return;

        Context = result;
        Changed?.Invoke();
    }

    /// <summary>
    /// Unlike RefreshAsync, this returns the result to the caller even when it is not stored. Only
    /// a non-Unavailable result for an unchanged location replaces Context, and there is no
    /// generation check.
    /// </summary>
    public async Task<PhoneContextResult> FetchAsync()
    {
        var loc = LocationId;
        if (loc is null) return new PhoneContextResult.Unavailable("no_location");
        try
        {
            var result = await Host.Api.PhoneContextAsync(loc, Client(), default, ForeignOwnerId);
            if (loc == LocationId && !(result is PhoneContextResult.Unavailable))
            {
                Context = result;
                Changed?.Invoke();
            }
            return result;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return new PhoneContextResult.Unavailable("offline");
        }
    }

    public IOrderAttemptStore OrderStore()
    {
        var sub = Host.Sub;
        // A non-empty Sub gives a file-backed store under the layout root; otherwise each call
        // creates a new in-memory store.
        return sub is { Length: > 0 }
            ? new FileOrderAttemptStore(System.IO.Path.Combine(Host.Layout.Root, $"order-{Safe(sub)}.json"))
            : new MemoryOrderAttemptStore(null);
    }

    /// <summary>
    /// Keeps letters, digits, '-' and '_' and turns every other character into '_', so "a.b@c"
    /// becomes "a_b_c" and can be used in a file name.
    /// </summary>
    private static string Safe(string s) => new(Array.ConvertAll(s.ToCharArray(), c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_'));

    private static bool WebViewRuntimePresent()
    {
        try
        {
            // An empty version string, or any exception from the WebView2 probe, counts as no
            // runtime.
            return !string.IsNullOrEmpty(CoreWebView2Environment.GetAvailableBrowserVersionString());
        }
        catch (Exception) { return false; }
    }

    public void OpenManage() => Show(KeyManage, () => new ManageHubWindow(this));

    public void OpenManageWeb(ManagePurpose purpose, string? section) =>
        Show(KeyManageWeb, () => new ManageWebWindow(this, new ManageRequest(purpose, LocationId ?? "", section)), replace: true);

    public void OpenOrder() => Show(KeyOrder, () => new OrderWindow(this));

    public void OpenWall() => Show(KeyWall, () => new WallWindow(this));
    public void OpenConsole() => Show(KeyConsole, () => new ConsoleWindow(this));

    /// <summary>Открывает окно сценария с владельцем-оболочкой и запоминает его по ключу.</summary>
    /// <param name="replace">Закрыть уже открытое окно этого ключа и открыть новое.</param>
    private void Show(string key, Func<Window> create, bool replace = false)
    {
        // Without a location nothing opens, and the call is silently ignored.
        if (LocationId is null) return;
        if (_windows.TryGetValue(key, out var open))
        {
            if (!replace)
            {
                if (open.WindowState == WindowState.Minimized) open.WindowState = WindowState.Normal;
                open.Activate();
                return;
            }
            open.Close();
        }

        var window = create();
        window.Owner = Window.GetWindow(Shell);
        _windows[key] = window;
        // The reference check stops a replaced window, as it closes, from removing the newer
        // window stored under the same key.
        window.Closed += (_, _) => { if (_windows.TryGetValue(key, out var o) && ReferenceEquals(o, window)) _windows.Remove(key); };
        window.Show();
        window.Activate();
    }

    /// <summary>Перед выходом из учётки отзывает активное и закрывает открытые окна.</summary>
    public async Task<(int Stopped, int Failed)> PrepareSignOutAsync(TimeSpan timeout)
    {
        var result = await ManagePorts.RevokeActiveBeforeSignOutAsync(timeout);
        // The values are copied first because each window's Closed handler removes its own entry
        // from the dictionary during the loop; Clear then drops anything left.
        foreach (var window in System.Linq.Enumerable.ToList(_windows.Values)) window.Close();
        _windows.Clear();
        return result;
    }

    public static void OpenExternal(string url)
    {
        try
        {
            // UseShellExecute hands the URL to the shell's registered handler, and any failure to
            // launch is ignored.
            System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch (Exception) { }
    }
}

/// <summary>
/// Runs its action on every Execute. CanExecute is always true, so the change event has empty
/// accessors and never fires.
/// </summary>
internal sealed class SsCommand : System.Windows.Input.ICommand
{
    private readonly Action _run;
    public SsCommand(Action run) => _run = run;

    public event EventHandler? CanExecuteChanged
    {
        add { } remove { }
    }

    public bool CanExecute(object? parameter) => true;
    public void Execute(object? parameter) => _run();
}
