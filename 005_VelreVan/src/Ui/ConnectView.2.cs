/*
 * Lets a signed-in phone user choose the locations where they take calls, and connects each chosen
 * one. On load it fetches the places, or falls back to plain locations when no places result comes
 * back. If a single place qualifies, it connects automatically once; otherwise it draws checkbox
 * rows, and each tick updates _picked and redraws. ConnectAsync connects the picked places in
 * parallel, stores each failure in _errors and each success in _fresh, then either passes _fresh
 * to the callback or redraws with the reasons. Every screen (loading, list, error, device limit)
 * clears and refills the one _body panel.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using VelreVan.Api;
using VelreVan.Device;
using VelreVan.Strings;
using VelreVan.UiModel;
using Garvora.UI.Localization;
using Garvora.Core.Support;
using Garvora.UI.Controls;

namespace VelreVan.Ui;

/// <summary>
/// Где телефон забирает вызовы.
/// </summary>
public sealed class ConnectView : UserControl
{
    private readonly PhoneHost _host;
    /// <summary>
    /// Receives every location connected during this visit, either when no errors remain or when
    /// Done is pressed.
    /// </summary>
    private readonly Func<IReadOnlyList<PhoneLocation>, Task> _onConnected;
    private readonly Func<Task> _signOut;
    /// <summary>
    /// When set, the footer shows Back instead of Sign out, and places are not pre-ticked on the
    /// first load.
    /// </summary>
    private readonly Func<Task>? _back;
    private readonly StackPanel _body = new();
    /// <summary>
    /// Comes from the places result and is false on the location fallback; it picks the owner or
    /// staff wording in Reason and RenderEmpty.
    /// </summary>
    private bool _owner;

    /// <summary>
    /// Точки, выбранные галочками.
    /// </summary>
    private readonly HashSet<string> _picked = new(StringComparer.Ordinal);

    /// <summary>
    /// Причина отказа по ключу точки (device_limit и соседи).
    /// </summary>
    private readonly Dictionary<string, string> _errors = new(StringComparer.Ordinal);

    /// <summary>
    /// Точки, к которым подключились за этот заход.
    /// </summary>
    private readonly List<PhoneLocation> _fresh = new();
    /// <summary>
    /// The keys in _picked and _errors are PhonePlace.Key values of these entries.
    /// </summary>
    private IReadOnlyList<PhonePlace> _places = [];

    /// <summary>
    /// Отозванные места — показываются баннером, пока не подключится новая точка.
    /// </summary>
    private IReadOnlyList<PlaceLoss> _losses = [];
    /// <summary>
    /// Blocks re-entry into ConnectAsync and disables rows and the connect button while a connect
    /// is running.
    /// </summary>
    private bool _busy;
    /// <summary>
    /// Auto-connect is tried at most once per view, so a reload after a failed attempt shows the
    /// list instead of retrying again.
    /// </summary>
    private bool _autoTried;

    public ConnectView(
        PhoneHost host,
        Func<IReadOnlyList<PhoneLocation>, Task> onConnected,
        Func<Task> signOut,
        Func<Task>? back = null)
    {
        _host = host;
        _onConnected = onConnected;
        _signOut = signOut;
        _back = back;
        Content = Kit.Centered(_body, 460);

        // Каждый показ загружает список заново.
        Loaded += async (_, _) => await LoadAsync();
    }

    /// <summary>
    /// Список + авто-вход, если точка одна.
    /// </summary>
    private async Task LoadAsync()
    {
        // Only withdrawn losses are kept; the list is read again on every load.
        _losses = _host.Connector.PendingLosses.Where(l => l.Withdrawn).ToList();
        _body.Children.Clear();
        _body.Children.Add(new LoadingBox());
        // Old server errors are cleared, but _fresh is kept, so earlier successes still count
        // toward Done.
        _errors.Clear();
        try
        {
            var placesResult = await _host.PlacesAsync();
            // A null result switches to LocationsAsync, and each location becomes a place that is
            // always Allowed.
            if (placesResult != null)
            {
                _places = placesResult.Places;
                _owner = placesResult.Owner;
            }
            else
            {
                _owner = false;
                IReadOnlyList<PhoneLocation> locations = await _host.LocationsAsync();
                _places = locations.Select(l => new PhonePlace(
                    l.Id, l.Name, "unknown", null, null, Allowed: true)).ToList();
            }
        }
        catch (Exception ex)
        {
            _host.Log.Warn("connect", "места: " + ex.Message);
            // The retry reruns the whole load; _places keeps its earlier value until a fetch
            // succeeds.
            ShowError(PhoneStrings.AppLocationsError, LoadAsync);
            return;
        }

        // Picks are reset only after a successful fetch.
        _picked.Clear();
        List<PhonePlace> selectable = _places.Where(Selectable).ToList();

        // У одной точки выбирать нечего: сразу в телефонию.
        if (!_autoTried
            && PhonePlaces.AutoConnect(_places, _host.Connector.Lines.Count, _back != null, _host.Connector.HeldOff) is { } only)
        {
            // Set before the await, so a later Loaded or retry will not auto-connect again.
            _autoTried = true;
            await ConnectAsync([only]);
            return;
        }

        // При первом подключении все доступные точки отмечены сразу.
        if (_back == null && _host.Connector.Lines.Count == 0)
        {
            foreach (PhonePlace p in selectable)
                _picked.Add(p.Key);
        }

        Render();
    }

    /// <summary>
    /// A line counts as this place's line when the location matches; a place with an empty OwnerId
    /// matches a line of any owner.
    /// </summary>
    private bool Connected(PhonePlace p) => _host.Connector.Lines.Any(
        l => l.LocationId == p.LocationId && (p.OwnerId.Length == 0 || l.OwnerId == p.OwnerId));

    /// <summary>
    /// Выбрать можно разрешённую и ещё не подключённую точку.
    /// </summary>
    private bool Selectable(PhonePlace p) => p.Allowed && !Connected(p);

    /// <summary>
    /// Точки с галочками, филиалы врачей свёрнуты, подключить можно только своё.
    /// </summary>
    private void Render()
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PhoneStrings.WhereYouTakeCalls, "Garvora.Text.Title", 0));
        foreach (PlaceLoss loss in _losses)
            _body.Children.Add(PlaceLossText.Banner(loss));

        if (_places.Count == 0)
        {
            RenderEmpty();
            return;
        }

        _body.Children.Add(Kit.Caption(PhoneStrings.BrdPlacesHint, 4));
        // Partial banner, for example 2 connected and 1 failed gives 2 of 3; _errors may still
        // hold failures from earlier attempts in this load.
        if (_errors.Count > 0 && _fresh.Count > 0)
        {
            _body.Children.Add(Kit.Colored(
                Kit.Text(PhoneStrings.BrdPlacesPartial(_fresh.Count, _fresh.Count + _errors.Count), "Garvora.Text.Body", 12),
                "Garvora.Brand.Danger.Brush"));
        }

        foreach (PhonePlaceGroup group in PhonePlaces.Groups(_places))
        {
            if (group.Title is { } title)
                _body.Children.Add(Kit.Label(title, 16).TestId("connect-owner-" + group.OwnerId));
            foreach (PhonePlace place in group.Places)
                _body.Children.Add(PlaceRow(place));
        }

        var go = Kit.Button(PhoneStrings.BrdPlacesConnect(_picked.Count), _fresh.Count == 0, "connect-places-go", () =>
        {
            // Rebuilt from _places, so places connect in list order, not in the order they were
            // ticked.
            var places = _places.Where(p => _picked.Contains(p.Key)).ToList();
            _ = ConnectAsync(places);
        });
        go.Margin = new Thickness(0, 16, 0, 0);
        // Disabled when nothing is ticked.
        go.IsEnabled = _picked.Count > 0 && !_busy;
        // Once something has connected, the connect button shows only while new places are ticked;
        // Done takes its place.
        if (_fresh.Count == 0 || _picked.Count > 0)
            _body.Children.Add(go);

        if (_fresh.Count > 0)
        {
            // Passes a copy, so later additions to _fresh do not change what the callback got.
            var done = Kit.Button(PhoneStrings.AppDone, true, "connect-places-done",
                () => _onConnected(_fresh.ToList()));
            done.Margin = new Thickness(0, 12, 0, 0);
            _body.Children.Add(done);
        }
        Footer();
    }

    /// <summary>
    /// Галочка с подписью: подключена, отказ сервера, причина блокировки или свой номер.
    /// </summary>
    private UIElement PlaceRow(PhonePlace p)
    {
        bool connected = Connected(p);
        bool selectable = Selectable(p);
        var caption = new StackPanel();
        caption.Children.Add(Kit.Text(p.Name, "Garvora.Text.Body", 0));
        // Note priority: connected, then server error, then block reason, then own extension
        // number, otherwise none.
        string? note = connected ? PhoneStrings.BrdPlacesConnected
            : _errors.TryGetValue(p.Key, out string? err) ? err
            : !p.Allowed ? Reason(p)
            : p.Extension is { } ext ? PhoneStrings.BrdPlacesYourNumber(ext) : null;
        if (note != null)
        {
            var hint = Kit.Caption(note, 0);
            // Only server errors are shown in the danger colour.
            if (_errors.ContainsKey(p.Key))
                Kit.Colored(hint, "Garvora.Brand.Danger.Brush");
            caption.Children.Add(hint);
        }

        // Connected rows appear ticked but disabled, because Selectable excludes them; IsChecked
        // is set before the handlers are attached, so building the row does not call Toggle.
        var check = new CheckBox { Content = caption, IsChecked = connected || _picked.Contains(p.Key), IsEnabled = selectable && !_busy };
        check.Margin = new Thickness(0, 12, 0, 0);
        check.VerticalContentAlignment = VerticalAlignment.Center;
        check.TestId("connect-place-" + p.LocationId);
        // Screen readers get the name together with the note.
        AutomationProperties.SetName(check, note == null ? p.Name : p.Name + " · " + note);
        check.Checked += (_, _) => Toggle(p, true);
        check.Unchecked += (_, _) => Toggle(p, false);
        return check;
    }

    private void Toggle(PhonePlace p, bool on)
    {
        if (on)
            _picked.Add(p.Key);
        else
            _picked.Remove(p.Key);
        // A full redraw also refreshes the count and enabled state of the connect button.
        Render();
    }

    /// <summary>
    /// Причина блокировки филиала.
    /// </summary>
    private string Reason(PhonePlace p) => p.Block switch
    {
        PhonePlaceBlock.SelfServiceDisabled => PhoneStrings.BrdPlacesSelfServiceOff,
        PhonePlaceBlock.DeviceLimit => PhoneStrings.BrdPlacesDeviceLimit(p.MaxDevices > 0 ? p.MaxDevices : p.Devices),
        PhonePlaceBlock.DeviceDisabled => PhoneStrings.BrdPlacesDeviceDisabled,
        _ => _owner ? PhoneStrings.BrdPlacesOwnerNoExtension : PhoneStrings.BrdPlacesNoExtension,
    };

    /// <summary>
    /// Сотруднику номер выдают; владельцу — заводит в телефонии.
    /// </summary>
    private void RenderEmpty()
    {
        if (_owner)
        {
            _body.Children.Add(Kit.Text(PhoneStrings.AppErrNoExtension, "Garvora.Text.Body", 8));
            // Opens the admin web telephony page, with the current language as a path segment.
            var tele = Kit.Button(PhoneStrings.ConnectTelephony, true, "connect-telephony", () =>
                SelfServe.PbxHub.OpenExternal(_host.Auth.Sessions.Brand.AdminWebBase + "/" + GarvoraLanguage.Current + "/telephony"));
            tele.Margin = new Thickness(0, 16, 0, 0);
            _body.Children.Add(tele);
        }
        else
        {
            _body.Children.Add(Kit.Text(PhoneStrings.BrdPlacesStaffEmpty, "Garvora.Text.Body", 8));
        }

        // Reloads the list, for example after an extension has been assigned.
        var retry = Kit.TextButton(PhoneStrings.AppRetry, "connect-retry", () => _ = LoadAsync());
        retry.Margin = new Thickness(0, 8, 0, 0);
        _body.Children.Add(retry);
        Footer();
    }

    /// <summary>
    /// Точки подключаются параллельно: у каждой своя линия на своём сервере, ждать их
    /// по очереди незачем. Сессия сотрудника спрашивается один раз на всех, владельцу
    /// она не нужна.
    /// </summary>
    private async Task ConnectAsync(IReadOnlyList<PhonePlace> places)
    {
        // Calls with an empty list, or while a connect is running, are ignored.
        if (places.Count == 0 || _busy)
            return;
        _busy = true;
        _body.Children.Clear();
        _body.Children.Add(new LoadingBox { Text = PhoneStrings.BrdPlacesConnecting });

        string? session = null;
        // Places with an empty OwnerId use the session's owner id, fetched once for all of them.
        if (places.Any(p => p.OwnerId.Length == 0))
        {
            try
            {
                session = await _host.Auth.Sessions.CurrentOwnerIdAsync();
            }
            catch (Exception ex)
            {
                // Reset before the error screen, so its retry can run again.
                _busy = false;
                _host.Log.Warn("connect", "владелец: " + ex.Message);
                ShowError(PhoneStrings.AppErrOffline, () => ConnectAsync(places));
                return;
            }
        }

        // Every place gets the same device label, taken from this machine's name.
        string label = PhoneDeviceConnector.DeviceLabel(Environment.MachineName);
        (PhonePlace Place, ConnectOutcome Outcome)[] results = await Task.WhenAll(
            places.Select(async p => (p, await _host.Connector.ConnectAsync(
                p.OwnerId.Length > 0 ? p.OwnerId : session, p.Location, label))));
        _busy = false;

        var done = new List<PhoneLocation>();
        ConnectOutcome.DeviceLimit? limit = null;
        PhonePlace? limitPlace = null;
        foreach ((PhonePlace p, ConnectOutcome result) in results)
        {
            _host.Log.Info("connect", "место " + p.Key + ": " + result.GetType().Name);
            // Every attempted place is unticked whatever the outcome, so a failed place must be
            // ticked again to retry.
            _picked.Remove(p.Key);
            if (result is ConnectOutcome.Connected)
            {
                // A success clears any earlier error for that place.
                _errors.Remove(p.Key);
                done.Add(p.Location);
            }
            else
            {
                _errors[p.Key] = Message(result);
                // Only the first device-limit result is kept for the device list.
                if (result is ConnectOutcome.DeviceLimit dl && limit == null)
                    (limit, limitPlace) = (dl, p);
            }
        }
        _fresh.AddRange(done);

        // Одно выбранное место и лимит устройств у него — список устройств, а не абзац
        // ошибки про лимит, из которого выхода нет.
        if (limit != null && limitPlace != null && done.Count == 0 && results.Length == 1)
        {
            ShowDeviceLimit(limitPlace, limit.Devices);
            return;
        }
        // Loss banners are acknowledged and hidden only once some place connects.
        if (done.Count > 0 && _losses.Count > 0)
        {
            _host.Connector.AcknowledgeLosses();
            _losses = [];
        }

        // Без отказов сразу дальше; иначе список с причинами.
        if (_errors.Count == 0)
            await _onConnected(_fresh.ToList());
        else
            Render();
    }

    private static string Message(ConnectOutcome outcome) => outcome switch
    {
        ConnectOutcome.NoExtension => PhoneStrings.AppErrNoExtension,
        ConnectOutcome.SelfServiceDisabled => PhoneStrings.AppErrSelfServiceDisabled,
        ConnectOutcome.DeviceLimit => PhoneStrings.AppErrDeviceLimit,
        ConnectOutcome.NotDeployed => PhoneStrings.AppErrNotDeployed,
        ConnectOutcome.PbxNotReady => PhoneStrings.AppErrPbxNotReady,
        ConnectOutcome.Offline => PhoneStrings.AppErrOffline,
        ConnectOutcome.Failed f => f.Status == 403 ? PhoneStrings.AppErrForbidden : PhoneStrings.AppErrGeneric(f.Code.Length > 0 ? f.Code : (object)f.Status),
        _ => PhoneStrings.AppErrGeneric(outcome.GetType().Name),
    };

    /// <summary>
    /// Лимит устройств: список занятых устройств, каждое можно отключить по одному;
    /// после отключения подключение повторяется.
    /// </summary>
    private void ShowDeviceLimit(PhonePlace place, IReadOnlyList<PhoneDevice> devices)
    {
        // Replaces the list with one row per device on the limited place, each with its own
        // disconnect button.
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(PhoneStrings.AppErrDeviceLimit, "Garvora.Text.Title", 0));
        _body.Children.Add(Kit.Caption(place.Name, 4));

        foreach (PhoneDevice d in devices)
        {
            var disconnect = Kit.TextButton(PhoneStrings.AppDisconnect, "device-disconnect-" + d.ConnectionId, async () =>
            {
                // Cancelling the confirmation leaves this screen unchanged.
                if (!await GarvoraDialogs.ConfirmIrreversibleAsync(
                        this,
                        PhoneStrings.DeviceDisconnectTitle(d.Label),
                        PhoneStrings.DisconnectDeviceConfirm(d.Label),
                        PhoneStrings.AppDisconnect))
                {
                    return;
                }

                try
                {
                    // Uses the place's owner, or the session owner when the place has none.
                    string owner = place.OwnerId.Length > 0
                        ? place.OwnerId
                        : await _host.Auth.Sessions.CurrentOwnerIdAsync();
                    await _host.Api.DeviceDisconnectAsync(owner, place.LocationId, d.DeviceId, PhoneApi.NewRequestId());
                    _errors.Remove(place.Key);
                    // Retries only this place; if it is still full, the device list opens again.
                    await ConnectAsync([place]);
                }
                catch (PhoneApiException apiEx)
                {
                    // Only PhoneApiException is handled here, and its retry reruns the connect,
                    // not the disconnect.
                    ShowError(apiEx.Offline ? PhoneStrings.AppErrOffline : PhoneStrings.AppErrGeneric(apiEx.Code.Length > 0 ? apiEx.Code : (object)apiEx.Status), () => ConnectAsync([place]));
                }
            });
            disconnect.TestId(PhoneUiElements.Id(PhoneUiElement.DeviceDisconnect));
            _body.Children.Add(Kit.Row(null, d.Label.Length > 0 ? d.Label : d.Platform, d.LastSeenAt, disconnect));
        }
        // Back redraws the list, with this place's limit error still in its note.
        _body.Children.Add(Kit.TextButton(PhoneStrings.AppBack, "connect-back", Render));
    }

    /// <summary>
    /// Shows the message with a Retry button that calls the given callback, plus the usual footer.
    /// </summary>
    private void ShowError(string message, Func<Task> retry)
    {
        _body.Children.Clear();
        _body.Children.Add(Kit.Text(message, "Garvora.Text.Body", 0));
        var retryButton = Kit.Button(PhoneStrings.AppRetry, true, "connect-retry", () => retry());
        retryButton.Margin = new Thickness(0, 16, 0, 0);
        _body.Children.Add(retryButton);
        Footer();
    }

    /// <summary>
    /// Назад (из обзора) или выход.
    /// </summary>
    private void Footer()
    {
        // Back (when a back callback was given) and Sign out never appear together.
        if (_back != null)
        {
            _body.Children.Add(Kit.TextButton(PhoneStrings.AppBack, "connect-back", () => _back()));
            return;
        }
        _body.Children.Add(Kit.TextButton(PhoneStrings.AppSignOut, "connect-sign-out", () => _signOut()));
    }
}
