/*
 * Loads the places where this device may take calls, lets the user tick some of them, connects the
 * ticked ones in parallel and passes the newly connected locations to a callback. LoadAsync
 * fetches the places, or falls back to the plain location list. It may auto-connect a single
 * place, works out the brand cap and pre-ticks places on first setup. Render then draws brands,
 * owner groups and checkbox rows from the shared fields _places, _picked, _errors and _fresh.
 * ConnectAsync writes each outcome back into those fields and then finishes, shows the
 * device-limit view or draws the list again. Brand hub changes (through the dispatcher) and
 * per-place PBX hub events trigger a redraw or a reload, and _busy blocks both while a connect is
 * running.
 */
using Garvora.Core.Support;
using System.Windows;
using Garvora.Core.Config;
using VelreVan.Api;
using VelreVan.Device;
using VelreVan.Discovery;
using VelreVan.Strings;
using VelreVan.UiModel;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;
using Garvora.UI.Localization;
using System.Windows.Automation;
using C = System.Windows.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Выбор отделений, в которых это устройство принимает звонки.
///
/// Отделения стоят списком с галками: галку не дают, если отделение уже
/// подключено или сервер его не разрешил, а исчерпанный лимит гасит галки
/// прочих мест. Хозяину без добавочного рядом с отделением показывается вход
/// в настройку АТС.
/// </summary>
public sealed class ConnectView : C.UserControl
{
    /// <summary>
    /// Source of the places, connector lines, brand hub, sessions, API and log that every step
    /// reads.
    /// </summary>
    private readonly PhoneHost _host;
    /// <summary>
    /// Receives a copy of _fresh when the screen finishes, either on its own after an error-free
    /// batch or from the Done button.
    /// </summary>
    private readonly Func<IReadOnlyList<PhoneLocation>, Task> _onConnected;
    private readonly Func<Task> _signOut;
    /// <summary>
    /// Non-null means the screen can go back: the footer shows Back instead of Sign out,
    /// AutoConnect is told so, and nothing is pre-ticked.
    /// </summary>
    private readonly Func<Task>? _back;

    /// <summary>
    /// Single content panel; the loading, list, error and device-limit views each clear it and fill
    /// it again.
    /// </summary>
    private readonly C.StackPanel _body = new();
    /// <summary>Ключи выбранных отделений.</summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);
    /// <summary>
    /// Last failure message per PhonePlace.Key. LoadAsync clears it and a successful connect
    /// removes the entry. Together with _fresh it drives the partial banner and whether
    /// ConnectAsync finishes.
    /// </summary>
    private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);
    /// <summary>Отделения, к которым устройство подключилось на этом экране.</summary>
    private readonly List<PhoneLocation> _fresh = new();
    /// <summary>
    /// Current place list; it keeps the previous value when a reload fails.
    /// </summary>
    private IReadOnlyList<PhonePlace> _places = [];
    /// <summary>
    /// Withdrawn pending losses, shown as banners until a successful connect acknowledges them.
    /// </summary>
    private IReadOnlyList<PlaceLoss> _losses = [];
    /// <summary>
    /// One PbxHub per place key, created lazily by PlaceHub; its handlers are detached and the map
    /// is emptied on Unloaded.
    /// </summary>
    private readonly Dictionary<string, PbxHub> _hubs = new(StringComparer.Ordinal);
    /// <summary>
    /// Keys of places where a connect returned NoExtension. This lets OwnerNoNumber hold even for
    /// allowed places, and it outlives reloads until the server reports the place as Allowed.
    /// </summary>
    private readonly HashSet<string> _noNumber = new(StringComparer.Ordinal);
    /// <summary>
    /// Taken from the server result; the fallback path in LoadAsync sets it to false.
    /// </summary>
    private bool _owner;
    /// <summary>
    /// True while ConnectAsync waits on the connects; it disables rows and buttons and makes event
    /// handlers skip redrawing over the loading box.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Set only when AutoConnect returned a place, so a reload that found nothing can still try
    /// again later.
    /// </summary>
    private bool _autoTried;
    /// <summary>
    /// True only while the list drawn by Render is on screen; hub and consent handlers redraw only
    /// then, so loading, error and device-limit views are not replaced.
    /// </summary>
    private bool _listShown;

    /// <summary>Лимит отделений и то, какие места под него отмечены. Собирается
    /// заново при каждой загрузке списка.</summary>
    private DiscoveryPlaces.CapResult? _cap;

    /// <summary>Шел ли поиск брендов при последней проверке: когда он
    /// закончился, список загружается заново.</summary>
    private bool _searchWasRunning;

    /// <summary>Отделения стоят группами по брендам.</summary>
    private bool _grouped;

    /// <summary><c>{Brand}-{LocationId}</c>, когда отделения разных брендов:
    /// одинаковые ID мест разных брендов иначе совпали бы.</summary>
    private string PlaceTag(PhonePlace p)
        => _grouped ? (p.Brand.Length > 0 ? p.Brand : _host.MainBrand) + '-' + p.LocationId : p.LocationId;

    public ConnectView(PhoneHost host,
                       Func<IReadOnlyList<PhoneLocation>, Task> onConnected,
                       Func<Task> signOut,
                       Func<Task>? back = null)
    {
        _host = host;
        _onConnected = onConnected;
        _signOut = signOut;
        _back = back;
        // The panel is centered with a width of 460.
        Content = Kit.Centered(_body, 460);
        // Subscribing in Loaded and unsubscribing in Unloaded keeps the pairs balanced when the
        // control is loaded more than once; each load also fetches the list again.
        Loaded += async (_, _) =>
        {
            _host.BrandHub.Changed += OnBrandsChanged;
            await LoadAsync();
        };
        Unloaded += (_, _) =>
        {
            _host.BrandHub.Changed -= OnBrandsChanged;
            // Hubs are forgotten as well, so PlaceHub creates and subscribes new ones on the next
            // load.
            foreach (PbxHub hub in _hubs.Values)
            {
                hub.Changed -= OnHubChanged;
                hub.WindowsClosed -= OnHubWindowsClosed;
            }
            _hubs.Clear();
        };
    }

    /// <summary>
    /// Ошибка запроса отделений показывается на экране с повтором, а не
    /// уходит наружу.
    /// </summary>
    private async Task LoadAsync()
    {
        // Only withdrawn losses become banners.
        _losses = _host.Connector.PendingLosses.Where(l => l.Withdrawn).ToList();
        // The list is marked hidden before the loading box goes up, so hub events arriving during
        // the request do not draw over it.
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(new LoadingBox());
        // A reload drops earlier failure messages, while _fresh keeps what was already connected
        // on this screen.
        _errors.Clear();
        // Brand state is captured before the request so a search that ends during it can be
        // detected at the end.
        DiscoveryState brandsBefore = _host.BrandHub.State;
        try
        {
            PhonePlacesResult? result = await _host.PlacesAsync();
            if (result is not null)
            {
                _places = result.Places;
                _owner = result.Owner;
            }
            else
            {
                // Сервер без списка мест: берем отделения, сотрудник не хозяин.
                _owner = false;
                IReadOnlyList<PhoneLocation> old = await _host.LocationsAsync();
                // Each old location becomes a PhonePlace with the same id and name and fixed
                // values for the other fields.
                _places = old.Select(l => new PhonePlace(l.Id, l.Name, "unknown", null, null, true, PhonePlaceBlock.None, 0, 0, false))
                             .ToList();
            }
        }
        catch (Exception e)
        {
            // On failure the view shows an error whose retry runs LoadAsync again; _places keeps
            // its previous value.
            _host.Log.Warn("connect", $"места: {e.Message}");
            ShowError(PhoneStrings.AppLocationsError, LoadAsync);
            return;
        }

        // Ticks are rebuilt on every load from the cap below.
        _picked.Clear();
        List<PhonePlace> selectable = _places.Where(Selectable).ToList();
        // Пока поиск брендов идет, автоподключение не пробуем.
        _searchWasRunning = _host.BrandHub.State.Running;
        // AutoConnect receives the places, the current line count, whether Back exists and the
        // connector's HeldOff value. When it returns a place, that place is connected at once and
        // the list is never drawn.
        if (!_autoTried && !_searchWasRunning)
        {
            PhonePlace? hit = PhonePlaces.AutoConnect(_places, _host.Connector.Lines.Count,
                                                      _back is not null, _host.Connector.HeldOff);
            if (hit is not null)
            {
                _autoTried = true;
                await ConnectAsync(new[] { hit });
                return;
            }
        }

        // Connected places are collected by PlaceKey, the key Cap works with, whereas _picked
        // holds Key.
        HashSet<string> connected = _places.Where(Connected).Select(p => p.PlaceKey).ToHashSet(StringComparer.Ordinal);
        // The cap of 20 matches the check in Toggle, which counts connected plus picked places.
        _cap = DiscoveryPlaces.Cap(_places, connected, _host.MainBrand, _host.BrandHub.State.All, 20);

        // On first setup, with no Back and no lines yet, the places Cap marked as checked start
        // ticked.
        if (_back is null && _host.Connector.Lines.Count == 0)
            foreach (PhonePlace p in selectable)
                if (_cap.Checked.Contains(p.PlaceKey))
                    _picked.Add(p.Key);

        // Отделения, которым номер уже дали, больше не считаются без номера.
        _noNumber.RemoveWhere(k => _places.Any(p => p.Key == k && p.Allowed));

        // Starts a hub refresh for each owner place without an extension; a resulting Changed
        // event redraws the row through OnHubChanged.
        foreach (PhonePlace p in _places.Where(OwnerNoNumber))
            PlaceHub(p)?.RefreshAsync();

        Render();
        // The search was running at the start and stopped while places loaded, and the state
        // object was replaced, so a reload picks up places from newly found brands.
        if (brandsBefore.Running && !_host.BrandHub.State.Running
            && !ReferenceEquals(brandsBefore, _host.BrandHub.State))
            LoadAsync();
    }

    /// <summary>
    /// A line matches on location id and, when the place has an owner, on the same owner; a place
    /// without an owner matches any line at that location.
    /// </summary>
    private bool Connected(PhonePlace p)
        => _host.Connector.Lines.Any(l => l.LocationId == p.LocationId
                                          && (p.OwnerId.Length == 0 || l.OwnerId == p.OwnerId));

    /// <summary>
    /// Only allowed places that are not yet connected can be ticked.
    /// </summary>
    private bool Selectable(PhonePlace p) => p.Allowed && !Connected(p);

    private void Render()
    {
        // Marks the list as on screen, which lets hub and consent handlers redraw it.
        _listShown = true;
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PhoneStrings.WhereYouTakeCalls, "Garvora.Text.Title"));

        foreach (PlaceLoss loss in _losses)
            _body.Children.Add(PlaceLossText.Banner(loss));

        // With no places the empty view replaces hint, brands and buttons.
        if (_places.Count == 0) { RenderEmpty(); return; }

        _body.Children.Add(Kit.Caption(PhoneStrings.BrdPlacesHint, 4));
        // Часть отделений встала, часть нет.
        if (_errors.Count > 0 && _fresh.Count > 0)
            _body.Children.Add(Kit.Colored(
                Kit.Text(PhoneStrings.BrdPlacesPartial(_fresh.Count, _fresh.Count + _errors.Count), "Garvora.Text.Body", 12),
                "Garvora.Brand.Danger.Brush"));

        RenderBrands();

        // The click connects the places whose Key is in _picked, in _places order.
        C.Button connect = Kit.Button(PhoneStrings.BrdPlacesConnect(_picked.Count), _fresh.Count == 0, "connect-places-go",
            () => ConnectAsync(_places.Where(p => _picked.Contains(p.Key)).ToList()));
        connect.Margin = new Thickness(0, 16, 0, 0);
        connect.IsEnabled = _picked.Count > 0 && !_busy;
        // Once something is connected, this button appears only while new ticks exist, and Done
        // takes over as the main action.
        if (_fresh.Count == 0 || _picked.Count > 0)
            _body.Children.Add(connect);

        if (_fresh.Count > 0)
        {
            // Done hands over a copy of every place connected on this screen.
            C.Button done = Kit.Button(PhoneStrings.AppDone, true, "connect-places-done",
                () => _onConnected(_fresh.ToList()));
            done.Margin = new Thickness(0, 12, 0, 0);
            _body.Children.Add(done);
        }

        Footer();
    }

    /// <summary>Отделения по брендам: у каждого бренда свой заголовок со входом.
    /// Один бренд рисуется без заголовка.</summary>
    private void RenderBrands()
    {
        // Cap snapshot from the last LoadAsync.
        DiscoveryPlaces.CapResult? cap = _cap;
        string main = _host.MainBrand;
        BrandHub hub = _host.BrandHub;
        bool running = hub.State.Running;
        (BrandCircuit cloud, IReadOnlyList<string> saw)? question = hub.ConsentQuestion();
        if (question is { } q)
            _body.Children.Add(BrandRows.Consent(q.saw,
                () => ConsentAsync(q.cloud, true), () => ConsentAsync(q.cloud, false)));

        // Лимит ставим до списка: отказ одним взглядом, а не после прокрутки.
        if (cap is not null && cap.Capped)
            _body.Children.Add(BrandRows.Limit(SelectedCount(), cap.Total));

        // Desks are the brands with visible outcomes plus the brands of the places, where an empty
        // brand counts as main. Example: no outcomes and only unbranded places gives just main, so
        // no headers are drawn.
        IReadOnlyList<BrandOutcome> outcomes = hub.Visible();
        List<string> desks = outcomes.Select(o => o.Brand)
            .Concat(_places.Select(p => p.Brand.Length > 0 ? p.Brand : main)).Distinct(StringComparer.Ordinal).ToList();
        // The main brand is always present and comes first when it was missing.
        if (!desks.Contains(main)) desks.Insert(0, main);
        // _grouped is set here and read by PlaceTag, so row test ids depend on this running before
        // the rows are built.
        bool grouped = desks.Count > 1; _grouped = grouped;
        // A single brand has no header, so the search status is shown as a caption instead.
        if (!grouped && running)
            _body.Children.Add(Kit.Caption(PhoneStrings.MbStatusSearching, 8).TestId(BrandRows.Anchor(PhoneUiElement.PlacesBrandStatus, main)));

        foreach (string brand in desks)
        {
            List<PhonePlace> places = _places
                .Where(p => (p.Brand.Length > 0 ? p.Brand : main) == brand).ToList();
            BrandOutcome? outcome = outcomes.FirstOrDefault(x => x.Brand == brand);

            // Headers carry sign-in and reconnect actions for their brand.
            if (grouped)
                _body.Children.Add(BrandRows.Header(brand, outcome, running,
                    (b, pw) => _host.BrandHub.SignInBrandAsync(b, pw),
                    b => _host.BrandHub.ReconnectAsync(b)));

            // Within a brand, places are grouped by owner; a group with a title gets a label
            // tagged with its owner id.
            foreach (PhonePlaceGroup group in PhonePlaces.Groups(places))
            {
                if (group.Title is { } title)
                    _body.Children.Add(Kit.Label(title, 16).TestId($"connect-owner-{group.OwnerId}"));
                foreach (PhonePlace p in group.Places)
                    _body.Children.Add(PlaceRow(p));
            }
        }
    }

    /// <summary>Сколько отделений в счет лимита: уже подключенные плюс выбранные.</summary>
    private int SelectedCount() => _places.Count(Connected) + _picked.Count;

    /// <summary>
    /// Declining drops the held credential and redraws only if the list is shown and idle.
    /// Accepting starts the brand search, whose Changed events then redraw or reload.
    /// </summary>
    private async Task ConsentAsync(BrandCircuit cloud, bool yes)
    {
        _host.BrandHub.SetConsent(cloud, yes);
        if (!yes) { _host.DropHeldCredential(); if (_listShown && !_busy) Render(); return; }
        await _host.StartBrandsAsync();
    }

    /// <summary>Изменения брендов приходят не из UI-потока: перерисовка идет через
    /// диспетчер. Когда поиск закончился, список загружается заново.</summary>
    private void OnBrandsChanged()
    {
        // BeginInvoke moves the work to the UI thread.
        Dispatcher.BeginInvoke(() =>
        {
            // Returning here skips updating _searchWasRunning, so a finished search is still
            // caught by a later event.
            if (!IsLoaded || _busy) return;
            bool running = _host.BrandHub.State.Running;
            // A search that has just ended reloads the list so new brands' places appear.
            if (_searchWasRunning && !running)
                LoadAsync();
            else if (_listShown)
                Render();
            _searchWasRunning = running;
        });
    }

    private UIElement PlaceRow(PhonePlace p)
    {
        // Connected places show as ticked but cannot be changed, because Selectable excludes them.
        bool isConnected = Connected(p);
        bool canPick = Selectable(p);
        bool choice = isConnected || _picked.Contains(p.Key);

        var label = new C.StackPanel();
        label.Children.Add(Kit.Text(p.Name, "Garvora.Text.Body"));
        // Status precedence: connected, then the last connect error, then the block reason, then
        // the user's own extension.
        string? status = isConnected
            ? PhoneStrings.BrdPlacesConnected
            : _errors.TryGetValue(p.Key, out string? error) ? error
            : !p.Allowed ? Reason(p)
            : p.Extension is { } ownExt ? PhoneStrings.BrdPlacesYourNumber(ownExt) : null;
        if (status is not null)
        {
            C.TextBlock text = Kit.Caption(status);
            // Only connect errors are colored as danger.
            if (_errors.ContainsKey(p.Key)) Kit.Colored(text, "Garvora.Brand.Danger.Brush");
            label.Children.Add(text);
        }
        // IsChecked is set before the handlers are attached, so building the row does not fire
        // Toggle.
        var pick = new C.CheckBox { Content = label, IsChecked = choice, IsEnabled = canPick && !_busy };
        pick.Margin = new Thickness(0, 12, 0, 0);
        pick.VerticalContentAlignment = VerticalAlignment.Center;
        // The tag is prefixed with the brand when grouped, so equal location ids of different
        // brands stay distinct.
        pick.TestId("connect-place-" + PlaceTag(p));
        // Screen readers get the name together with the status text.
        AutomationProperties.SetName(pick, status is null ? p.Name : $"{p.Name} · {status}");
        pick.Checked += (_, _) => Toggle(p, true);
        pick.Unchecked += (_, _) => Toggle(p, false);
        // The setup entry is added only for owner places without an extension, and only once a hub
        // exists; PlaceHub returns null before the control is in a window.
        if (!OwnerNoNumber(p) || PlaceHub(p) is not { } hub) return pick;
        var stack = new C.StackPanel();
        stack.Children.Add(pick);
        stack.Children.Add(ManageEntry(p, hub));
        return stack;
    }

    /// <summary>Отделение хозяина без добавочного номера: рядом с ним показывается
    /// вход в настройку АТС.</summary>
    private bool OwnerNoNumber(PhonePlace p)
        => _owner && !Connected(p) && p.OwnerId.Length > 0
           && (_noNumber.Contains(p.Key) || p is { Allowed: false, Block: PhonePlaceBlock.NoExtension });

    /// <summary>Одна помощь на место, заводится при первом обращении.</summary>
    private VelreVan.Ui.SelfServe.PbxHub? PlaceHub(PhonePlace p)
    {
        if (_hubs.TryGetValue(p.Key, out VelreVan.Ui.SelfServe.PbxHub? hub)) return hub;
        // The hub needs an owning window, so nothing is created until the control is attached to
        // one.
        if (Window.GetWindow(this) is not Window owner) return null;
        hub = VelreVan.Ui.SelfServe.PbxHub.ForPlace(_host, owner, p.OwnerId, p.LocationId, p.Name,
                                                        () => BackFromManageAsync());
        hub.Changed += OnHubChanged;
        hub.WindowsClosed += OnHubWindowsClosed;
        _hubs[p.Key] = hub;
        return hub;
    }

    /// <summary>Кнопка входа в настройку АТС и, если есть, пояснение под ней.</summary>
    private UIElement ManageEntry(PhonePlace p, VelreVan.Ui.SelfServe.PbxHub hub)
    {
        // The entry comes from the hub's current context, which may be stale until OpenManageAsync
        // fetches it again.
        VelreVan.SelfServe.PlaceManageEntry entry =
            VelreVan.SelfServe.PlaceManageEntry.Of(hub.Context);
        var down = new C.StackPanel { Margin = new Thickness(28, 4, 0, 0) };
        C.Button setup = Kit.Button(SsText.T(entry.LabelKey), false, "connect-place-setup-" + PlaceTag(p),
                                  () => OpenManageAsync(p, hub));
        setup.HorizontalAlignment = HorizontalAlignment.Left;
        // The button is disabled when the entry kind is Off or a connect is running.
        setup.IsEnabled = entry.Kind != VelreVan.SelfServe.PlaceManageKind.Off && !_busy;
        down.Children.Add(setup);
        // When there is an explanation it becomes the button's help text and a caption below it.
        if (entry.WhyKey is { } whyKey)
        {
            string why = SsText.T(whyKey);
            AutomationProperties.SetHelpText(setup, why);
            down.Children.Add(Kit.Caption(why, 4).TestId($"connect-place-setup-why-{p.LocationId}"));
        }
        return down;
    }

    /// <summary>Открывает настройку АТС: мастер, если он не закончен, иначе панель.</summary>
    private async Task OpenManageAsync(PhonePlace p, VelreVan.Ui.SelfServe.PbxHub hub)
    {
        // Fetches a fresh context before opening, since the drawn entry may be outdated.
        VelreVan.SelfServe.PhoneContextResult setup = await hub.FetchAsync();
        if (setup is VelreVan.SelfServe.PhoneContextResult.Unavailable)
        {
            GarvoraToasts.Show(this, PhoneStrings.AppErrOffline);
            return;
        }

        VelreVan.SelfServe.PlaceManageEntry entry =
            VelreVan.SelfServe.PlaceManageEntry.Of(setup);
        // When setup has turned Off, a redraw disables the button.
        if (entry.Kind == VelreVan.SelfServe.PlaceManageKind.Off)
        {
            if (_listShown) Render();
            return;
        }

        // This stays null when the entry is not Manage, the hub has no location, or the
        // progress fetch fails. OpensWizard then decides without it. Cancellation is not caught.
        bool? unfinished = null;
        if (entry.Kind == VelreVan.SelfServe.PlaceManageKind.Manage && hub.LocationId is { } locationId)
        {
            try
            {
                VelreVan.Manage.Pbx.PbxSetupState state = await _host.PbxManage.SetupAsync(
                    VelreVan.Manage.Pbx.PbxHubModel.Scope(hub.OwnerId, locationId, _host.Sub));
                unfinished = VelreVan.Manage.Pbx.PbxHubModel.SetupUnfinished(state);
            }
            catch (Exception e) when (e is not OperationCanceledException)
            {
                _host.Log.Warn("connect", $"прогресс мастера: {e.Message}");
            }
        }

        // The log shows "?" when wizard progress is unknown.
        _host.Log.Info("connect", $"место {p.Key}: вход АТС {entry.Kind}, мастер не закончен: {unfinished?.ToString() ?? "?"}");

        // OpensWizard chooses between the web setup wizard and the management panel.
        if (VelreVan.SelfServe.PlaceManageEntry.OpensWizard(entry.Kind, unfinished))
        {
            hub.OpenManageWeb(VelreVan.Manage.ManagePurpose.Setup, null);
            return;
        }

        hub.OpenManage();
    }

    private void OnHubChanged()
    {
        // Hub state feeds the setup entries, so the list is redrawn when it is visible and idle.
        if (_listShown && !_busy) Render();
    }

    private void OnHubWindowsClosed()
    {
        // Closing setup windows may have changed extensions, so the list is loaded again.
        if (_listShown && !_busy) LoadAsync();
    }

    /// <summary>Возврат из настройки АТС: окно выходит вперед, список загружается заново.</summary>
    private async Task BackFromManageAsync()
    {
        (Window.GetWindow(this) as PhoneWindow)?.BringToFront();
        // The reload is skipped while unloaded or while a connect is running.
        if (IsLoaded && !_busy) await LoadAsync();
    }

    private void Toggle(PhonePlace p, bool on)
    {
        // Лимит проверяется здесь, а не только кнопкой «Подключить»: иначе можно
        // отметить сколько угодно и ничего не произойдет.
        if (on && !_picked.Contains(p.Key) && SelectedCount() >= 20)
        {
            Render(); // галка возвращается на место
            return;
        }
        // Every accepted change redraws so the button count and cap line stay current.
        if (on) _picked.Add(p.Key);
        else _picked.Remove(p.Key);
        Render();
    }

    /// <summary>Почему место нельзя выбрать.</summary>
    private string Reason(PhonePlace p) => p.Block switch
    {
        PhonePlaceBlock.SelfServiceDisabled => PhoneStrings.BrdPlacesSelfServiceOff,
        PhonePlaceBlock.DeviceLimit => PhoneStrings.BrdPlacesDeviceLimit(p.MaxDevices > 0 ? p.MaxDevices : p.Devices),
        PhonePlaceBlock.DeviceDisabled => PhoneStrings.BrdPlacesDeviceDisabled,
        _ => _owner ? PhoneStrings.BrdPlacesOwnerNoExtension : PhoneStrings.BrdPlacesNoExtension,
    };

    private void RenderEmpty()
    {
        if (_owner)
        {
            // Owners get a button that opens the brand's admin web telephony page in the current
            // UI language.
            _body.Children.Add(Kit.Text(PhoneStrings.AppErrNoExtension, "Garvora.Text.Body", 8));
            C.Button bind = Kit.Button(PhoneStrings.ConnectTelephony, true, "connect-telephony",
                () =>
                {
                    PbxHub.OpenExternal(_host.Auth.Sessions.Brand.AdminWebBase + '/' + GarvoraLanguage.Current + "/telephony");
                });
            bind.Margin = new Thickness(0, 16, 0, 0);
            _body.Children.Add(bind);
        }
        else
        {
            // Staff get only a message and the retry.
            _body.Children.Add(Kit.Text(PhoneStrings.BrdPlacesStaffEmpty, "Garvora.Text.Body", 8));
        }
        // Retry runs the full LoadAsync again.
        C.Button retry = Kit.TextButton(PhoneStrings.AppRetry, "connect-retry", () => LoadAsync());
        retry.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(retry);
        Footer();
    }

    /// <summary>
    /// Подключает выбранные места параллельно (<c>Task.WhenAll</c>). Владелец
    /// берется с места, а если его нет, из текущей сессии.
    /// </summary>
    private async Task ConnectAsync(IReadOnlyList<PhonePlace> places)
    {
        // Empty batches and re-entry while busy are ignored.
        if (places.Count == 0 || _busy) return;
        _busy = true;
        // The list is hidden so hub events do not draw over the connecting box.
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(new LoadingBox { Text = PhoneStrings.BrdPlacesConnecting });

        string? session = null;
        // The session owner is fetched only when some place has no owner. A failure clears _busy
        // and offers a retry of the same batch.
        if (places.Any(p => p.OwnerId.Length == 0))
        {
            try { session = await _host.Auth.Sessions.CurrentOwnerIdAsync(); }
            catch (Exception e)
            {
                _busy = false;
                _host.Log.Warn("connect", $"владелец: {e.Message}");
                ShowError(PhoneStrings.AppErrOffline, () => ConnectAsync(places));
                return;
            }
        }
        // Every place in the batch is connected under the same device label, taken from the
        // machine name.
        string label = PhoneDeviceConnector.DeviceLabel(Environment.MachineName);
        // All places are connected in parallel; results come back in the order of places.
        ValueTuple<PhonePlace, ConnectOutcome>[] results = await Task.WhenAll(places.Select(async p =>
        {
            string? owner = p.OwnerId.Length > 0
                ? p.OwnerId
                : session;
            return (p, outcome: await _host.ConnectPlaceAsync(owner, p.Location, p.Brand, label, false));
        }));

        // Cleared before the outcomes are applied, so the next Render enables controls again.
        _busy = false;
        var connected = new List<PhoneLocation>();
        ConnectOutcome.DeviceLimit? firstLimit = null;
        PhonePlace? firstFull = null;
        foreach ((PhonePlace p, ConnectOutcome outcome) in results)
        {
            _host.Log.Info("connect", $"место {p.Key}: {outcome.GetType().Name}");
            // Every attempted place loses its tick, whether it succeeded or not.
            _picked.Remove(p.Key);
            if (outcome is ConnectOutcome.Connected)
            {
                _errors.Remove(p.Key);
                connected.Add(p.Location);
                continue;
            }
            // NoExtension also marks the place as lacking a number, which shows the setup entry
            // for owners.
            if (outcome is ConnectOutcome.NoExtension) _noNumber.Add(p.Key);
            _errors[p.Key] = Message(outcome);
            // Only the first device-limit outcome is kept.
            if (firstLimit is null && outcome is ConnectOutcome.DeviceLimit limit)
            { firstLimit = limit; firstFull = p; }
        }

        // _fresh accumulates across batches until the screen finishes.
        _fresh.AddRange(connected);
        // Одно место уперлось в лимит устройств: сразу показываем устройства,
        // которые можно отключить.
        if (firstLimit is not null && firstFull is not null && connected.Count == 0 && results.Length == 1)
        {
            ShowDeviceLimit(firstFull, firstLimit.Devices);
            return;
        }
        // Any success acknowledges the pending losses and removes their banners.
        if (connected.Count > 0 && _losses.Count > 0)
        {
            _host.Connector.AcknowledgeLosses();
            _losses = Array.Empty<PlaceLoss>();
        }
        // Finishes only when no error remains at all. Example: A failed in an earlier batch and B
        // connects now, so A's error keeps the list open with the partial banner.
        if (_errors.Count == 0)
        {
            await _onConnected(_fresh.ToList());
            return;
        }
        Render();
    }

    /// <summary>Формулировка отказа для сотрудника.</summary>
    private static string Message(ConnectOutcome outcome) => outcome switch
    {
        ConnectOutcome.NoExtension => PhoneStrings.AppErrNoExtension,
        ConnectOutcome.SelfServiceDisabled => PhoneStrings.AppErrSelfServiceDisabled,
        ConnectOutcome.DeviceLimit => PhoneStrings.AppErrDeviceLimit,
        ConnectOutcome.NotDeployed => PhoneStrings.AppErrNotDeployed,
        ConnectOutcome.PbxNotReady => PhoneStrings.AppErrPbxNotReady,
        ConnectOutcome.Offline => PhoneStrings.AppErrOffline,
        ConnectOutcome.Failed f => f.Status == 403
            ? PhoneStrings.AppErrForbidden
            : PhoneStrings.AppErrGeneric(f.Code.Length > 0 ? f.Code : f.Status),
        _ => PhoneStrings.CbWhyGeneric,
    };

    /// <summary>
    /// Лимит устройств места исчерпан: список устройств с кнопкой отключения.
    /// После отключения место подключается снова.
    /// </summary>
    private void ShowDeviceLimit(PhonePlace place, IReadOnlyList<PhoneDevice> devices)
    {
        // Hidden list status keeps hub events from replacing this view.
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PhoneStrings.AppErrDeviceLimit, "Garvora.Text.Title"));
        _body.Children.Add(Kit.Caption(place.Name, 4));
        foreach (PhoneDevice d in devices)
        {
            // Each device gets a disconnect button guarded by an irreversible-action confirmation.
            C.Button remove = Kit.TextButton(PhoneStrings.AppDisconnect, "device-disconnect-" + d.ConnectionId, async () =>
            {
                if (!await GarvoraDialogs.ConfirmIrreversibleAsync(this, PhoneStrings.DeviceDisconnectTitle(d.Label),
                        PhoneStrings.DisconnectDeviceConfirm(d.Label), PhoneStrings.AppDisconnect))
                    return;
                try
                {
                    // The owner comes from the place, or else from the current session.
                    string? owner = place.OwnerId.Length > 0
                        ? place.OwnerId
                        : await _host.Auth.Sessions.CurrentOwnerIdAsync();
                    await _host.Api.DeviceDisconnectAsync(
                        owner, place.LocationId, d.DeviceId, PhoneApi.NewRequestId());
                    // After disconnecting, the place's error is cleared and the place is connected
                    // again as a new one-place batch.
                    _errors.Remove(place.Key);
                    await ConnectAsync([place]);
                }
                catch (PhoneApiException e)
                {
                    // API errors show offline or code-or-status text, with a retry that connects
                    // the place again.
                    ShowError(e.Offline ? PhoneStrings.AppErrOffline
                        : PhoneStrings.AppErrGeneric(e.Code.Length > 0 ? e.Code : e.Status),
                        () => ConnectAsync([place]));
                }
            });
            remove.TestId(PhoneUiElements.Id(PhoneUiElement.DevicesDisconnect));
            // The row shows the label, or the platform when the label is empty, plus the last-seen
            // time.
            _body.Children.Add(Kit.Row(null, d.Label.Length > 0 ? d.Label : d.Platform, d.LastSeenAt, remove));
        }
        // Back redraws the list; the place was already unticked by ConnectAsync.
        _body.Children.Add(Kit.TextButton(PhoneStrings.AppBack, "connect-back", Render));
    }

    private void ShowError(string message, Func<Task> retry)
    {
        // Hiding the list keeps hub events from redrawing over the error.
        _listShown = false;
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(message, "Garvora.Text.Body"));
        // The retry callback decides what is repeated: a load or a connect.
        C.Button again = Kit.Button(PhoneStrings.AppRetry, true, "connect-retry", () => retry());
        again.Margin = new Thickness(0, 16, 0, 0);
        _body.Children.Add(again);
        Footer();
    }

    /// <summary>С возвратом на этом экране кнопка «назад», иначе «выйти».</summary>
    private void Footer()
    {
        // Back is offered when a back callback exists, otherwise Sign out.
        if (_back is not null)
        {
            _body.Children.Add(Kit.TextButton(PhoneStrings.AppBack, "connect-back", () => _back()));
            return;
        }
        _body.Children.Add(Kit.TextButton(PhoneStrings.AppSignOut, "connect-sign-out", () => _signOut()));
    }
}
