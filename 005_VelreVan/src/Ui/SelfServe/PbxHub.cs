namespace VelreVan.Ui.SelfServe;

using System.Diagnostics;
using System.IO;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows.Threading;
using Garvora.Core.Support;
using VelreVan;
using VelreVan.Api;
using VelreVan.Board;
using VelreVan.Device;
using VelreVan.Manage;
using VelreVan.Manage.Pbx;
using VelreVan.Order;
using VelreVan.SelfServe;
using VelreVan.Ui.PbxManage;
using Garvora.UI.Localization;
using Garvora.Voip;

/// <summary>
/// Хаб АТС телефона: один на точку — опрос табло, контекст входов владельца и
/// порты управления. Секции главной берут хаб через <see cref="For"/>;
/// окна (Управление/Стена/Консоль/Оформление) открываются от хаба.
/// </summary>
internal sealed class PbxHub
{
    /// <summary>
    /// Один хаб на оболочку: живёт вместе с ней, таблица не удерживает оболочку.
    /// </summary>
    private static readonly ConditionalWeakTable<PhoneShell, PbxHub> ByShell = new();

    /// <summary>
    /// Хабы точек без оболочки (окна держит хост-окно). Ключ — <c>ownerId:locationId</c>.
    /// </summary>
    private static readonly Dictionary<string, PbxHub> ByPlace = new(StringComparer.Ordinal);

    /// <summary>Хаб оболочки (один на оболочку).</summary>
    public static PbxHub For(PhoneShell shell) => ByShell.GetValue(shell, s => new PbxHub(s.Host, s, null, null));

    /// <summary>
    /// Хаб БЕЗ оболочки для точки, где окна держит хост-окно <paramref name="anchor"/>.
    /// Один на точку; <paramref name="connectPlace"/> — действие «подключить точку».
    /// </summary>
    public static PbxHub ForPlace(PhoneHost host, System.Windows.Window anchor, string ownerId, string locationId, string name, Action connectPlace)
    {
        var key = $"{ownerId}:{locationId}";
        // An existing hub is reused and only its connect action is replaced. Host, anchor and name
        // keep the values from the first call.
        if (!ByPlace.TryGetValue(key, out var hub)) ByPlace[key] = hub = new PbxHub(host, null, anchor, new PbxPlace(ownerId, locationId, name));
        hub._connectPlace = connectPlace;
        return hub;
    }

    /// <summary>
    /// Закрыть хабы точек и их окна. <paramref name="keepLocation"/> — точка,
    /// хаб которой остаётся.
    /// </summary>
    public static async Task ClosePlacesAsync(TimeSpan timeout, string? keepLocation = null)
    {
        // A snapshot is taken because entries are removed while iterating. Hubs close one after
        // another, each given the same timeout.
        foreach (var (key, hub) in ByPlace.ToList())
            if (keepLocation is null || hub.LocationId != keepLocation)
            {
                // Ключ снимается синхронно, до await: новый хаб на том же ключе,
                // созданный во время ожидания, не будет удалён.
                ByPlace.Remove(key);
                await hub.PrepareSignOutAsync(timeout);
            }
    }
    private readonly PhoneShell? _shell;
    private readonly PhoneHost _host;
    /// <summary>Хост-окно точки без оболочки: владелец окон АТС; null у хаба оболочки.</summary>
    private readonly System.Windows.Window? _anchor;
    /// <summary>Точка хаба без оболочки.</summary>
    private readonly PbxPlace? _place;
    /// <summary>«Подключить точку» у хаба без оболочки; null у хаба оболочки.</summary>
    private Action? _connectPlace;
    private string? _boundLocation;
    private int _contextGen;
    private bool _attached;

    private PbxHub(PhoneHost host, PhoneShell? shell, System.Windows.Window? anchor, PbxPlace? place)
    {
        _host = host;
        _shell = shell;
        _anchor = anchor;
        _place = place;
        // For sets the shell and ForPlace sets the anchor, so exactly one is present. Board
        // callbacks are posted to its dispatcher so they run on the UI thread.
        var post = (shell as DispatcherObject ?? anchor)!.Dispatcher;
        Board = new BoardPoller(new PhoneBoardSource(() => host.Api), null, null,
            new PaBoardSource(host.PaChannel, null, m => host.Log.Info("board", m)),
            a => post.BeginInvoke(a));
        ManagePorts = new PhoneManagePorts(() => host.Api, Client, WebViewRuntimePresent);
        Monitor = new MonitorHub(this);
        _refresh.Tick += (_, _) => RefreshAsync();
        // A hub without a shell binds once and loads once. It never attaches, so the five-minute
        // timer never starts and account data changes are not followed.
        if (shell is null)
        {
            _boundLocation = LocationId;
            Board.Bind(OwnerId, LocationId);
            RefreshAsync();
            return;
        }
        shell.Loaded += (_, _) => Attach();
        shell.Unloaded += (_, _) => Detach();
        // A shell that is already loaded will not raise Loaded for this subscription, so the hub
        // attaches now.
        if (shell.IsLoaded) Attach();
    }

    public PhoneShell? Shell => _shell;
    public bool Detached => _shell is null;
    public PhoneHost Host => _host;

    public BoardPoller Board { get; }

    public PhoneManagePorts ManagePorts { get; }

    public MonitorHub Monitor { get; }

    /// <summary>Подключить точку: у оболочки — смена точки, без оболочки — действие хоста.</summary>
    public void ConnectPlace()
    {
        if (_shell is not null) _ = _shell.SwitchLocationAsync();
        else _connectPlace?.Invoke();
    }

    /// <summary>Переключить вид оболочки; без оболочки ничего не делает.</summary>
    public void SwitchPlace(string key) { if (_shell is not null) _ = _shell.SwitchViewAsync(key); }

    /// <summary>Последний результат запроса контекста (null — ещё не загружен).</summary>
    public PhoneContextResult? Context { get; private set; }

    /// <summary>Последний контекст владельца (null — ещё не загружен или недоступен).</summary>
    public PhoneSsContext? Ctx => Context?.ContextOrNull;

    /// <summary>Контекст мониторинга: контекст владельца, пропущенный через гейт сборки.</summary>
    public PhoneSsContext? MonitorCtx => MonitorGate.Context(Ctx, MonitorBuildAllowed);

    /// <summary>Мониторинг разрешён, только когда <c>VELREVAN_MONITOR</c> равно «1».</summary>
    public static bool MonitorBuildAllowed => System.Environment.GetEnvironmentVariable("VELREVAN_MONITOR") == "1";

    /// <summary>Идентичность точки: у хаба без оболочки — его точка, иначе — учётка устройства.</summary>
    public string? OwnerId => _place?.OwnerId ?? _host.Connector.Account?.OwnerId;
    public string? LocationId => _place?.LocationId ?? _host.Connector.Account?.LocationId;
    public string? LocationName => _place?.Name ?? _host.Connector.Account?.LocationName;

    /// <summary>Подменный владелец для запросов контекста; <c>null</c>, пока владелец неизвестен.</summary>
    public string? ForeignOwnerId => OwnerId is { } o ? _host.ForeignOwner(o, LocationId) : null;

    /// <summary>Канал команд табло для владельца и точки; null — канала нет.</summary>
    public Func<string, System.Text.Json.Nodes.JsonObject?, Task<PaOutcome>>? PbxBoard(string ownerId, string locationId)
    {
        var acct = _host.Connector.Account;
        if (!PaBoardCommands.Routes(Board.Local, acct is not null && acct.OwnerId == ownerId
            && acct.LocationId == locationId))
            return null;
        var ch = _host.PaChannel;
        return (op, args) => PaPhoneChannelCalls.CallAsync(ch, op, args);
    }

    public event Action? Changed;

    /// <summary>Все окна АТС закрылись (кроме массового закрытия при выходе).</summary>
    public event Action? WindowsClosed;

    public PhoneSsClient Client() => new("web", Program.Version, GarvoraLanguage.Current);

    private void Attach()
    {
        if (_attached || _shell is null) return;
        _attached = true;
        _shell.Data.Changed += OnDataChanged;
        _refresh.Start();
        OnDataChanged();
        RefreshAsync();
    }

    private void Detach()
    {
        if (!_attached || _shell is null) return;
        _attached = false;
        _shell.Data.Changed -= OnDataChanged;
        _refresh.Stop();
    }

    private void OnDataChanged()
    {
        Board.Bind(OwnerId, LocationId);
        // Context is dropped only when the location really changes. The section then shows
        // nothing, rather than the old location's entries, while the new one loads.
        if (LocationId != _boundLocation)
        {
            _boundLocation = LocationId;
            Context = null;
            Changed?.Invoke();
            RefreshAsync();
        }
    }

    /// <summary>
    /// Предельный возраст сохранённой копии контекста точки — сутки.
    /// </summary>
    private const long ContextCopyMaxAgeMs = 86_400_000;

    public async Task RefreshAsync()
    {
        // The generation is bumped before the first await. A refresh started earlier finds a
        // different number when its answer arrives and drops it.
        var generation = ++_contextGen;
        var loc = LocationId;
        if (loc is null)
        {
            Context = null;
            Changed?.Invoke();
            return;
        }
        var key = ContextCopyKey(loc);
        PhoneContextResult result;
        try
        {
            string? raw;
            (result, raw) = await _host.Api.PhoneContextRawAsync(loc, Client(), foreignOwnerId: ForeignOwnerId);
            if (key is not null)
            {
                // Only an Ok reply with a body refreshes the copy. Denied deletes it, so a later
                // outage cannot bring back entries the cloud refused; other results keep it.
                if (result is PhoneContextResult.Ok && raw is not null) _host.Cache.Put(key, raw);
                else if (result is PhoneContextResult.Denied) _host.Cache.Forget(key);
            }
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { result = new PhoneContextResult.Unavailable("offline"); }
        // Опоздавший старый ответ не затирает ответ для новой точки.
        if (generation != _contextGen || loc != LocationId) return;
        // Облако не ответило, а свежая копия контекста этой точки есть:
        // входы секции берутся из копии.
        if (result is PhoneContextResult.Unavailable && Context is null
            && key is not null
            && _host.Cache.Peek(key, e => e.GetRawText()) is { } copy
            && DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - copy.Item2 <= ContextCopyMaxAgeMs
            && PhoneContextResult.Classify(200, copy.Item1) is PhoneContextResult.Ok ok)
        {
            // The copy is used only while nothing is shown yet, only when it is at most a day old,
            // and only when it classifies as Ok like a 200 reply. For example, a copy stored 25
            // hours ago is ignored.
            _host.Log.Info("ss", "phone-context: облако не ответило — входы по копии");
            result = ok;
        }
        // Уже показанный успешный контекст не сбрасывается недоступностью облака.
        if (result is PhoneContextResult.Unavailable && Context is PhoneContextResult.Ok) return;
        // Reached with Ok, with Denied, or with Unavailable while no Ok context is shown. A Denied
        // reply does replace a shown Ok context.
        Context = result;
        Changed?.Invoke();
    }

    /// <summary>Ключ сохранённой копии контекста: подписчик, владелец, точка.</summary>
    private string? ContextCopyKey(string loc)
    {
        var sub = _host.Sub;
        var owner = OwnerId;
        return sub is { Length: > 0 } && owner is not null ? $"ctx:{sub}:{owner}:{loc}" : null;
    }

    /// <summary>Разовый запрос контекста с ожиданием результата.</summary>
    public async Task<PhoneContextResult> FetchAsync()
    {
        // Unlike RefreshAsync, this neither bumps the generation nor touches the copy. A refresh
        // already in flight can still overwrite the result applied here.
        var loc = LocationId;
        if (loc is null) return new PhoneContextResult.Unavailable("no_location");
        try
        {
            var result = await _host.Api.PhoneContextAsync(loc, Client(), ownerId: ForeignOwnerId);
            if (loc == LocationId && result is not PhoneContextResult.Unavailable)
            {
                Context = result;
                Changed?.Invoke();
            }
            return result;
        }
        catch (Exception ex) when (ex is not OperationCanceledException) { return new PhoneContextResult.Unavailable("offline"); }
    }

    // ===== Окна и жизненный цикл =====

    /// <summary>Хранилище попытки оформления: файл на подписчика, без подписчика — в памяти.</summary>
    public IOrderAttemptStore OrderStore()
    {
        var sub = _host.Sub;
        return sub is { Length: > 0 }
            ? new FileOrderAttemptStore(Path.Combine(_host.Layout.Root, "order-" + Safe(sub) + ".json"))
            : new MemoryOrderAttemptStore();
    }
    private static string Safe(string s) => new(s.Select(c => char.IsLetterOrDigit(c) || c is '-' or '_' ? c : '_').ToArray());

    /// <summary>Установлен ли рантайм WebView2.</summary>
    private static bool WebViewRuntimePresent()
    {
        try { return !string.IsNullOrEmpty(Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString()); }
        catch (Exception) { return false; }
    }

    private readonly Dictionary<string, System.Windows.Window> _windows = new(StringComparer.Ordinal);

    /// <summary>
    /// «АТС и номера»: нативное окно, когда модель хаба это допускает, иначе —
    /// окно управления на вебе.
    /// </summary>
    public void OpenManage()
    {
        // Native or web is decided only when the window is created. An already open manage window
        // is reused whatever the current context says.
        Show("manage", () => VelreVan.Manage.Pbx.PbxHubModel.Native(Ctx)
            ? new VelreVan.Ui.PbxManage.PbxManageWindow(this)
            : new ManageHubWindow(this));
    }

    /// <summary>
    /// Управление по цели и секции: маршруты из <see cref="ManageWebRetire.Route"/>
    /// ведут в нативное окно (мастер или раздел), остальное — в веб-окно, которое
    /// пересоздаётся при каждом открытии.
    /// </summary>
    public void OpenManageWeb(ManagePurpose purpose, string? section)
    {
        var route = ManageWebRetire.Route(Ctx, purpose, section);
        if (route is { } native)
        {
            OpenManage();
            // If the open manage window is the web hub, neither the wizard nor the section is
            // opened; the window is only brought forward.
            if (_windows.TryGetValue("manage", out var win) && win is PbxManageWindow pm)
            {
                if (native == ManageWebRetire.Native.Wizard) pm.OpenWizard();
                else if (ManageWebRetire.Open(native) is { } open) pm.Navigate(open);
            }
            return;
        }

        Show("manage-web", () => new ManageWebWindow(
            this,
            new ManageRequest(purpose, LocationId ?? "", section)
        ), replace: true);
    }

    /// <summary>Окно оформления: одно на хаб.</summary>
    public void OpenOrder() => Show("order", () => new OrderWindow(this));

    /// <summary>Пришла ссылка возврата с оплаты, а окно оформления уже открыто.</summary>
    public event Action? ReturnArrived;

    /// <summary>Принять ссылку возврата с оплаты: только для попытки этой точки;
    /// иначе ссылка пропускается.</summary>
    public bool DeliverReturn(CheckoutReturnLink link)
    {
        var attempt = OrderStore().Load();
        // The link must not belong to another attempt, and the stored attempt must be for this
        // hub's location. With no stored attempt and a known location, the link is skipped.
        if (ReturnMatches.Of(link, attempt) == ReturnMatch.Ignored || attempt?.LocationId != LocationId)
        {
            _host.Log.Info("order", "ссылка возврата не к этой попытке — пропущена");
            return false;
        }
        // Stored before opening so the order window can take it with TakeReturn. An already open
        // window is only activated by OpenOrder, so it is told through ReturnArrived.
        _pendingReturn = link;
        if (_windows.ContainsKey("order")) ReturnArrived?.Invoke();
        OpenOrder();
        return true;
    }

    private CheckoutReturnLink? _pendingReturn;

    public CheckoutReturnLink? TakeReturn()
    {
        var link = _pendingReturn;
        _pendingReturn = null;
        return link;
    }

    public void OpenWall() => Show("wall", () => new WallWindow(this));

    public void OpenConsole() => Show("console", () => new ConsoleWindow(this));

    private void Show(string key, Func<System.Windows.Window> create, bool replace = false)
    {
        // Без точки ни одно окно не открывается.
        if (LocationId is null) return;
        if (_windows.TryGetValue(key, out var existing))
        {
            if (!replace)
            {
                if (existing.WindowState == System.Windows.WindowState.Minimized) existing.WindowState = System.Windows.WindowState.Normal;
                existing.Activate();
                return;
            }
            existing.Close(); // пересоздать окно со свежими данными
        }
        var window = create();
        window.Owner = _shell is not null ? System.Windows.Window.GetWindow(_shell) : _anchor;
        _windows[key] = window;
        window.Closed += (_, _) =>
        {
            // Compared by reference, so a window closed after being replaced under the same key
            // does not remove its successor.
            if (_windows.TryGetValue(key, out var cur) && ReferenceEquals(cur, window)) _windows.Remove(key);
            if (_windows.Count == 0 && !_closingAll) WindowsClosed?.Invoke();
        };
        window.Show();
        window.Activate();
    }

    /// <summary>Подготовка к выходу из аккаунта: отозвать активное устройство,
    /// затем закрыть все окна АТС хаба.</summary>
    public async Task<(int Total, int Ports)> PrepareSignOutAsync(TimeSpan timeout)
    {
        // The device is revoked first, while the windows are still open. They are closed only
        // after the revoke call returns.
        var revoke = await ManagePorts.RevokeActiveBeforeSignOutAsync(timeout);
        // The flag is set around the loop because Closed handlers run inside Close. While it is
        // set they do not raise WindowsClosed.
        _closingAll = true;
        foreach (var win in _windows.Values.ToList()) win.Close();
        // Cleared even when a window cancelled its closing, so the hub holds no window after this.
        _windows.Clear();
        _closingAll = false;
        return revoke;
    }

    /// <summary>Идёт массовое закрытие окон (выход из аккаунта).</summary>
    private bool _closingAll;

    /// <summary>Открыть адрес во внешнем обработчике системы.</summary>
    public static void OpenExternal(string url)
    {
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true }); }
        catch (Exception) { }
    }

    private readonly DispatcherTimer _refresh = new() { Interval = TimeSpan.FromMinutes(5) };
}
