/*
 * Runs the device-status section. It builds a DeviceScreenPane whose buttons call back into
 * diagnostics, reset, revoke, reload and copy, and it re-renders that pane from the section's own
 * fields after each change of state. Loads and diagnostic polls carry generation numbers (_gen,
 * _diagGen), so work started earlier stops writing once a newer load or Stop bumps the number.
 * Edits go through RunAsync, which marks the section busy, records errors, awaits host.Changed and
 * then reloads. Revoked access on any path calls Stop and then host.Revoked.
 */
using System;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.PbxManage;

// Секция «состояние устройства».
// Движок отдаёт решения хозяину (PmDeviceHost), а не вызывает ShowDialog или Close.
// Отмену получает через Stop.
internal sealed class PmDeviceSection
{
    private readonly PbxHub _hub;
    private readonly Func<VelreVan.SelfServe.PhoneSsContext> _ctx;
    private readonly Func<VelreVan.Manage.Pbx.PbxOverview> _overview;
    private readonly PmDeviceHost _host;
    private readonly DeviceScreenPane _pane;
    private VelreVan.Manage.Pbx.PbxStaffOp _op;
    private VelreVan.Manage.Pbx.PbxDeviceRef _dev;
    private VelreVan.Manage.Pbx.PbxDeviceReport _report;
    /// <summary>
    /// True when the report read threw, as distinct from a report that was never requested, where
    /// both the report and this flag stay empty.
    /// </summary>
    private bool _reportFailed;
    private VelreVan.Manage.Pbx.PbxStability _stability;
    private System.Collections.Generic.IReadOnlyList<VelreVan.Manage.Pbx.PbxDeviceRegEvent> _history;
    private VelreVan.Manage.Pbx.PbxPushChannel _push;
    private VelreVan.Manage.Pbx.PbxDiagPhase _phase;
    private bool _busy;
    private string _message;
    private string _error;
    /// <summary>
    /// Credentials from the last reset, shown once; their password is wiped when they are replaced,
    /// on revoke and on Stop.
    /// </summary>
    private PmOneTime _oneTime;
    /// <summary>
    /// Each LoadAsync takes a new value, and Stop bumps it too; a load writes its results only if
    /// its value is still current.
    /// </summary>
    private int _gen;
    /// <summary>
    /// Identifies the current polling loop; Stop bumps it so a running loop returns at its next
    /// check.
    /// </summary>
    private int _diagGen;
    private bool _stopped;

    public PmDeviceSection(PbxHub hub, Func<VelreVan.SelfServe.PhoneSsContext> ctx, Func<VelreVan.Manage.Pbx.PbxOverview> overview, PmDeviceHost host, VelreVan.Manage.Pbx.PbxStaffOp op, VelreVan.Manage.Pbx.PbxDeviceRef dev)
    {
        _hub = hub;
        _ctx = ctx;
        _overview = overview;
        _host = host;
        _op = op;
        _dev = dev;
        // The discards start each async action without awaiting it, so a click does not wait on
        // the network.
        _pane = new DeviceScreenPane(new PmDeviceActions(() => _ = DiagAsync(), () => _ = ResetAsync(), () => _ = RevokeAsync(), () => _ = LoadAsync(), host.Why, Copy));
    }

    public UIElement Root { get { return _pane.Root; } }

    public string ConnectionId { get { return _dev.ConnectionId; } }

    public string Title { get { return DeviceScreenPane.TitleOf(_op, _dev); } }

    public void Start()
    {
        // Clears the stop flag so Render and new loads work again after an earlier Stop.
        _stopped = false;
        Render();
        _ = LoadAsync();
    }

    // Гасит всё, что секция ещё может делать: загрузку, опрос диагностики, одноразовый пароль.
    public void Stop()
    {
        _stopped = true;
        // Bumping both counters makes an in-flight load or poll see a mismatch and return without
        // touching fields.
        _gen++;
        _diagGen++;
        _phase = VelreVan.Manage.Pbx.PbxDiagPhase.Idle;
        _oneTime?.Password?.Wipe();
        _oneTime = null;
    }

    // Владелец передал заново выгруженный срез; если устройства в нём нет — false.
    public bool Update(VelreVan.Manage.Pbx.PbxStaffOp op)
    {
        if (op == null)
        {
            return false;
        }

        // The device is looked up by connection id; on false, _op and _dev stay unchanged.
        var dev = VelreVan.Manage.Pbx.PbxDeviceModel.RefOf(op, _dev.ConnectionId);
        if (dev == null)
        {
            return false;
        }

        _op = op;
        _dev = dev;
        Render();
        return true;
    }

    private VelreVan.Api.PbxManageApi Api { get { return _hub.Host.PbxManage; } }

    private VelreVan.Manage.Pbx.PbxScope Scope()
    {
        var loc = _hub.LocationId;
        // A hub without a location gives a null scope, and every network path then returns early.
        return loc == null ? null : VelreVan.Manage.Pbx.PbxHubModel.Scope(_hub.OwnerId, loc, _hub.Host.Sub);
    }

    // Время события показывается в зоне ПБХ, не зрителя.
    private System.TimeZoneInfo Zone { get { return VelreVan.Manage.Pbx.PbxHubModel.ZoneOf(_overview()); } }

    private void Render()
    {
        if (_stopped)
        {
            return;
        }

        // Every field goes into one view snapshot; _ctx and _overview are called on each render,
        // so the pane sees their latest values.
        _pane.Render(new PmDeviceView(_ctx(), _overview(), _op, _dev, _report, _reportFailed, _stability, _history, _push, Zone, _loading, _phase, _busy, _message, _error, _oneTime));
    }

    // Собирает новый срез пачкой — до четырёх запросов разом — и показывает его целиком.
    // Ответ устаревшей загрузки (_gen сменился) отбрасывается.
    private bool _loading = true; // first load: show a blank, not 'past attempt'
    private async Task LoadAsync()
    {
        var scope = Scope();
        if (scope == null)
        {
            return;
        }

        // Example: load A takes gen 3 and load B starts later with gen 4; when A finishes, 3 != 4,
        // so A's results are dropped.
        var gen = ++_gen;
        _loading = true;
        Render();

        // The report and push channel are read only for non-legacy app devices, history only for
        // non-legacy ones, and stability always; skipped reads complete at once as (null, false).
        var reportT = _dev.App && !_dev.Legacy
            ? Try(() => VelreVan.Manage.Pbx.PbxDeviceApi.DeviceReportAsync(Api, scope, _dev.ConnectionId))
            : Task.FromResult<(VelreVan.Manage.Pbx.PbxDeviceReport, bool)>((null, false));

        var stabT = Try(() => VelreVan.Manage.Pbx.PbxDeviceApi.StabilityAsync(Api, scope, _dev));
        var histT = !_dev.Legacy
            ? Try(() => VelreVan.Manage.Pbx.PbxDeviceApi.RegHistoryAsync(Api, scope, _dev.ConnectionId))
            : Task.FromResult<(System.Collections.Generic.IReadOnlyList<VelreVan.Manage.Pbx.PbxDeviceRegEvent>, bool)>((null, false));
        var pushT = _dev.App && !_dev.Legacy
            ? Try(() => VelreVan.Manage.Pbx.PbxDeviceApi.PushChannelAsync(Api, scope, _dev.OperatorId, _dev.ConnectionId))
            : Task.FromResult<(VelreVan.Manage.Pbx.PbxPushChannel, bool)>((null, false));

        // Try turns every failure except cancellation into a result, so WhenAll throws only on
        // cancellation.
        await Task.WhenAll(reportT, stabT, histT, pushT);
        if (gen != _gen)
        {
            return;
        }
        (_report, var reportBad) = reportT.Result;
        // Only the report keeps its failure flag; the other reads that fail just leave their field
        // null.
        _reportFailed = reportBad;
        (_stability, _) = stabT.Result;
        (_history, _) = histT.Result;
        (_push, _) = pushT.Result;
        _loading = false;
        Render();
    }

    // Чтение: любой отказ, кроме отмены, даёт (null, true). Отозванный доступ гасит секцию.
    // Отмена уходит наружу.
    private async Task<(T Value, bool Caught)> Try<T>(Func<Task<T>> f) where T : class
    {
        try
        {
            return (await f(), false);
        }
        catch (VelreVan.Manage.Pbx.PbxManageException e) when (e.Action == VelreVan.Manage.Pbx.PbxErrorAction.CloseForm)
        {
            // Revoked calls Stop, which bumps _gen, so the caller's generation check then discards
            // this read.
            Revoked();
            return (null, true);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            return (null, true);
        }
    }

    // --- Диагностика ---
    // POST только ставит задачу; отчёт добирает опрос. Секция остановлена — опрос прекращается.
    private async Task DiagAsync()
    {
        // Blocks a second request while one is in flight or a poll is waiting.
        if (_busy || _phase == VelreVan.Manage.Pbx.PbxDiagPhase.Waiting)
        {
            return;
        }

        var scope = Scope();
        if (scope == null)
        {
            return;
        }

        _busy = true;
        _error = null;
        _message = null;
        Render();
        string requestId;
        try
        {
            requestId = await VelreVan.Manage.Pbx.PbxDeviceApi.DeviceDiagAsync(Api, scope, _dev.ConnectionId);
        }
        catch (VelreVan.Manage.Pbx.PbxManageException e)
        {
            _busy = false;
            if (e.Action == VelreVan.Manage.Pbx.PbxErrorAction.CloseForm)
            {
                Revoked();
                return;
            }
            // The error text is set and then shown by the reload's render, since LoadAsync does
            // not clear _error.
            _error = VelreVan.Manage.Pbx.PbxDeviceModel.DiagError(e, PmKit.T);
            await LoadAsync();
            return;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _busy = false;
            // Any other failure shows the generic text without reloading.
            _error = SsText.T("pmErrGeneric");
            Render();
            return;
        }

        _busy = false;
        if (requestId == null)
        {
            // Without a request id there is no task to poll; a reload shows the current state.
            await LoadAsync();
            return;
        }

        _phase = VelreVan.Manage.Pbx.PbxDiagPhase.Waiting;
        Render();
        var gen = ++_diagGen;
        // The start time lets DiagPhase judge how long the wait has run.
        var started = DateTimeOffset.UtcNow;
        while (!_stopped && gen == _diagGen)
        {
            // The delay comes first, so the first report is read one poll interval after the
            // request.
            await Task.Delay(VelreVan.Manage.Pbx.PbxDeviceModel.DiagPoll);
            if (_stopped || gen != _diagGen)
            {
                return;
            }
            // After each await the stop flag and generation are rechecked, because Stop may have
            // run in the meantime.
            var (rep, _) = await Try(() => VelreVan.Manage.Pbx.PbxDeviceApi.DeviceReportAsync(Api, scope, _dev.ConnectionId));
            if (_stopped || gen != _diagGen)
            {
                return;
            }
            if (rep != null)
            {
                // A failed or empty poll keeps the previous report, so the pane does not go blank.
                _report = rep;
            }

            // The phase is derived from the request id, the start time, the latest report and the
            // current time. The loop keeps polling only while it stays Waiting.
            _phase = VelreVan.Manage.Pbx.PbxDeviceModel.DiagPhase(requestId, started, rep, DateTimeOffset.UtcNow);
            if (_phase != VelreVan.Manage.Pbx.PbxDiagPhase.Waiting)
            {
                if (_phase == VelreVan.Manage.Pbx.PbxDiagPhase.Timeout)
                {
                    // Timeout is shown as Idle; any other final phase is kept for the view.
                    _phase = VelreVan.Manage.Pbx.PbxDiagPhase.Idle;
                }
                await LoadAsync();
                return;
            }
            Render();
        }
    }

    // --- Действия ---
    // Общий ход правки: ошибка попадает в _error, затем хозяин узнаёт о смене,
    // а страница пересчитывается.
    private async Task<bool> RunAsync(Func<VelreVan.Manage.Pbx.PbxScope, Task> act)
    {
        var scope = Scope();
        // Shares _busy with DiagAsync, so only one action runs at a time.
        if (_busy || scope == null)
        {
            return false;
        }

        _busy = true;
        _error = null;
        _message = null;
        Render();
        var ok = false;
        try
        {
            await act(scope);
            ok = true;
        }
        catch (VelreVan.Manage.Pbx.PbxManageException e)
        {
            if (e.Action == VelreVan.Manage.Pbx.PbxErrorAction.CloseForm)
            {
                _busy = false;
                Revoked();
                return false;
            }
            // ReloadCanon gets the changed-elsewhere text; any other action uses the exception's
            // own key.
            _error = SsText.T(e.Action == VelreVan.Manage.Pbx.PbxErrorAction.ReloadCanon ? "pmErrChangedElsewhere" : e.Key);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _error = SsText.T("pmErrGeneric");
        }

        _busy = false;
        // The host is told even after a failure, so the owner re-reads its data whatever the
        // outcome.
        await _host.Changed();
        if (!_stopped)
        {
            await LoadAsync();
        }
        // True only when the action finished without throwing.
        return ok;
    }

    private async Task ResetAsync()
    {
        VelreVan.Manage.Pbx.PbxAddedOperator got = null;
        // _stopped is checked because the awaited host.Changed may have stopped the section.
        if (!await RunAsync(async scope => got = await VelreVan.Manage.Pbx.PbxDeviceApi.ResetDeviceAsync(Api, scope, _dev)) || got == null || _stopped)
        {
            return;
        }
        // Старый пароль стирается; новый показывается один раз. Если нет ни пароля,
        // ни логина — показывать нечего.
        _oneTime?.Password?.Wipe();
        _oneTime = got.Password == null && got.Login == null ? null : new PmOneTime(got.Login, got.Server, got.Password);
        _message = SsText.T("pmNewPasswordDone");
        Render();
    }

    private async Task RevokeAsync()
    {
        if (!await RunAsync(scope => VelreVan.Manage.Pbx.PbxDeviceApi.RevokeDeviceAsync(Api, scope, _dev)) || _stopped)
        {
            return;
        }
        _oneTime?.Password?.Wipe();
        _oneTime = null;
        // A successful revoke drops any shown credentials and reports the disabled state as a
        // toast.
        _host.Toast(SsText.T("pmStateDisabled"));
    }

    // Доступ отозван: секция гаснет, дальше решает хозяин.
    private void Revoked()
    {
        Stop();
        _host.Revoked();
    }

    // Буфер обмена может быть занят другим процессом — тогда без сообщения.
    private void Copy(string value)
    {
        try
        {
            // The toast appears only if setting the clipboard did not throw.
            Clipboard.SetText(value);
            _host.Toast(SsText.T("pmCopied"));
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException or
                                     InvalidOperationException)
        {
            // Буфер занят: следующая попытка — по кнопке.
        }
    }
}
