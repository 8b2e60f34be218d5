using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using VelreVan.Api;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>The staff section: a list of operators with the selected
/// operator's card beside it, and right-side sheets for adding, translate
/// settings, deleting and a phone's registration. A failed load clears the
/// card and the list; a change that succeeds is reconciled by reading back.
/// The per-operator translate-access read supplies the fields the canon
/// lacks; it failing hides only that part, never the card.</summary>
internal sealed class PmStaffSection
{
    /// <summary>The pushed right side view owned by this section.</summary>
    private enum Sheet
    {
        /// <summary>No right side content is pushed; the card roster is current.</summary>
        None,
        /// <summary>The adding wizard.</summary>
        Add,
        /// <summary>The advanced translate manager.</summary>
        Translate,
        /// <summary>The destructive delete manager.</summary>
        Delete,
        /// <summary>A live per-phone registration dialog.</summary>
        Device,
    }

    private readonly PbxHub hub;
    private readonly Func<PhoneSsContext> ctx;
    private readonly Func<PbxOverview> overview;
    private readonly PmStaffHost host;

    /// <summary>The operator roster and its search/filter boundary.</summary>
    private readonly StaffListScreenPane _list;

    /// <summary>The selected operator card and its in-panel identity editor.</summary>
    private readonly StaffCardScreenPane _card;

    /// <summary>The adding wizard, hosted inside the right sheet.</summary>
    private readonly StaffAddSheetPane _add;

    /// <summary>The advanced right-side translate manager carrier.</summary>
    private readonly TranslateRightSheetPane _translate;

    /// <summary>The destructive delete manager carrier.</summary>
    private readonly StaffDeleteSheetPane _delete;

    private PbxHubLoad _load = PbxHubLoad.Loading;
    /// <summary>
    /// Null until a status read succeeds and again after one fails; most actions need it.
    /// </summary>
    private JsonElement? _canon;
    /// <summary>Per-operator translate access, read once each; what the
    /// canon lacks comes from here.</summary>
    private readonly Dictionary<string, JsonElement?> _access = new(StringComparer.Ordinal);
    private IReadOnlyList<PbxStaffOp> _ops = [];
    private IReadOnlyList<PbxDeviceHealth>? _health;
    private IReadOnlyList<PbxRegDevice>? _regs;
    private IReadOnlyList<PbxPerson>? _people;
    private PbxStaffFilter _filter;
    private string? _selected;
    private string _query = "";
    private Sheet _sheet = Sheet.None;
    private bool _busy;
    private string? _message;
    private string? _error;
    private string? _errorField;
    private PmOneTime? _oneTime;
    private PmStaffAddView? _addView;
    private PmTranslateView? _trView;
    private PmDeleteView? _delView;
    /// <summary>
    /// Idempotency key of an invitation send in progress.
    /// </summary>
    private string? _inviteKey;
    private PmDeviceSection? _device;
    /// <summary>
    /// A phone dialog to open after the next load, once its operator is known.
    /// </summary>
    private string? _pendingDevice;
    /// <summary>
    /// Load generation: each load takes the next number and drops its results if the number has
    /// moved on by the time they arrive. Wipe also bumps it, so no load started before a sign-out
    /// writes back afterwards.
    /// </summary>
    private int _gen;

    public PmStaffSection(
        PbxHub hub,
        Func<PhoneSsContext> ctx,
        Func<PbxOverview> overview,
        PmStaffHost host)
    {
        this.hub = hub;
        this.ctx = ctx;
        this.overview = overview;
        this.host = host;

        _list = new StaffListScreenPane(new PmStaffListActions(
            OpenAdd,
            q => { _query = q; RenderList(); },
            f => { _filter = f; RenderList(); },
            Select,
            host.Why,
            () => _ = LoadAsync()));

        _card = new StaffCardScreenPane(new PmStaffCardActions(
            (n, e, p, pc) => _ = SaveHeadAsync(n, e, p, pc),
            OpenDevice,
            OpenConnectMore,
            (conn, on) => _ = RingAsync(conn, on),
            OpenTranslate,
            () => _ = ResetAsync(),
            () => _ = DisableAsync(),
            OpenDelete,
            () => this.host.OpenAdmin("/calls"),
            () => this.host.OpenAdmin("/staff"),
            host.Why,
            Copy));

        _add = new StaffAddSheetPane(new PmStaffAddActions(
            (ext, n, e, p, num, t) => _ = CreateAsync(ext, n, e, p, num, t),
            e => _ = InviteAsync(e),
            () => _ = DeskPasswordAsync(),
            AddDone,
            CloseSheet,
            host.Why,
            Copy));

        _translate = new TranslateRightSheetPane(new PmTranslateActions(
            m => _ = SetPersonAsync(m),
            m => _ = SetSharedAsync(m),
            l => _ = SetLangAsync(l),
            () => this.host.Open(new PbxOpen(PbxTarget.Rules, "translate", null)),
            CloseSheet,
            host.Why));

        _delete = new StaffDeleteSheetPane(new PmDeleteActions(
            () => _ = DisableAsync(fromDelete: true),
            () => _ = DeleteAsync(false),
            () => _ = DeleteAsync(true),
            () => this.host.OpenAdmin("/telephony"),
            () => this.host.Open(new PbxOpen(PbxTarget.DiagChain, null, null)),
            CloseSheet,
            host.Why));
    }

    /// <summary>Opens the section on an operator, optionally with the adding
    /// wizard or a phone's dialog to follow; the load then fills it.</summary>
    public PmDeskPage Page(
        string? operatorId = null, bool add = false, string? deviceConnectionId = null)
    {
        // As in Select: opening on another operator drops the shown password, message, error and
        // an edit in progress.
        if (_selected != operatorId)
        {
            WipeSecrets();
            _message = null;
            _error = null;
            _card.Editing = false;
        }
        _selected = operatorId;
        _sheet = Sheet.None;
        StopDevice();
        // A phone dialog can be restored only together with an operator.
        _pendingDevice = operatorId is null ? null : deviceConnectionId;
        RenderList();
        // The page starts with the list alone; the card is added once the load finds the selected
        // operator.
        var page = new PmDeskPage(SsText.T("pmStaffTitle"), _list.Root, null);
        _ = LoadAsync(add);
        return page;
    }

    /// <summary>GoBack while a section sheet is open closes that sheet and keeps
    /// the page.</summary>
    public void OnBack()
    {
        if (_sheet == Sheet.None) return;
        if (_sheet == Sheet.Device) StopDevice();
        _sheet = Sheet.None;
        _error = null;
        _errorField = null;
        AfterSheet();
    }

    /// <summary>Final sign-out or workspace replacement clears every one-time
    /// credential, stops a live phone dialog and drops in-flight loads.</summary>
    public void Wipe()
    {
        WipeSecrets();
        StopDevice();
        // Bumped so loads still in flight discard their results.
        _gen++;
    }

    private void StopDevice()
    {
        _device?.Stop();
        _device = null;
    }

    /// <summary>Wipes all one-time credentials.</summary>
    private void WipeSecrets()
    {
        // Both the card's password and the wizard's are wiped. The wizard keeps its view but its
        // password no longer holds the value.
        _oneTime?.Password?.Wipe();
        _oneTime = null;
        _addView?.OneTime?.Password?.Wipe();
    }

    // ===== data =====

    private PbxManageApi Api => hub.Host.PbxManage;

    private PbxScope? Scope()
    {
        var location = hub.LocationId;
        // Without a location there is no scope, and loads and changes do nothing.
        return location is null ? null : PbxHubModel.Scope(hub.OwnerId, location, hub.Host.Sub);
    }

    private PbxStaffOp? Op()
    {
        var id = _selected;
        // Null when nothing is selected or the selection is not in the latest load.
        return id is null ? null : _ops.FirstOrDefault(o => o.Id == id);
    }

    private TimeZoneInfo Zone => PbxHubModel.ZoneOf(overview());

    private async Task LoadAsync(bool openAdd = false)
    {
        var scope = Scope();
        if (scope is null) return;
        var gen = ++_gen;
        // Wait is shown only before the first successful load; a reload keeps the current list on
        // screen until the new data replaces it.
        if (!_canon.HasValue) { _load = PbxHubLoad.Loading; RenderList(); }
        try
        {
            var status = await Api.StatusAsync(scope);
            if (gen != _gen) return;
            _canon = status.Raw;
            _ops = PbxStaffModel.Operators(status.Raw);
            _load = PbxHubLoad.Ready;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen != _gen) return;
            _load = PbxHubModel.LoadOf(e);
            _canon = null;
            _ops = [];
            RenderList();
            host.ShowCard(null);
            if (_load == PbxHubLoad.Revoked) host.Revoked();
            return;
        }

        // The three optional reads: each can fail on its own and hides
        // only its part; people are read only with that capability.
        var can = ctx()?.Has(PhoneSsCapability.Invite) == true;
        // The optional reads run together. Try turns each failure into null, which hides only that
        // part. Without the people capability the people read resolves to null without calling.
        var healthT = Try(() => PbxStaffApi.DeviceHealthAsync(Api, scope, default));
        var regsT = Try(() => PbxStaffApi.RegistrationsAsync(Api, scope, default));
        var peopleT = can ? Try(() => Api.PeopleAsync(scope, default)) : Task.FromResult<IReadOnlyList<PbxPerson>?>(null);
        await Task.WhenAll(healthT, regsT, peopleT);
        if (gen != _gen) return;
        _health = healthT.Result;
        _regs = regsT.Result;
        _people = peopleT.Result;
        // A vanished person clears the panel rather than lingering.
        if (_selected is not null && Op() is null) _selected = null;
        RenderList();
        // A device dialog whose operator or phone no longer resolves closes with a notice instead
        // of showing old data.
        if (_sheet == Sheet.Device && _device is not null && !_device.Update(Op()))
        {
            CloseSheet();
            host.Toast(SsText.T("pmErrGone"));
        }

        // The adding wizard wins over a pending phone dialog. The pending phone is used once, only
        // with no sheet open and its operator still present.
        if (openAdd) OpenAdd();
        else if (_sheet == Sheet.None && _pendingDevice is { } deviceForRestore
            && Op() is not null)
        {
            _pendingDevice = null;
            await ShowSelectedAsync();
            OpenDevice(deviceForRestore);
        }
        else if (_sheet == Sheet.None) await ShowSelectedAsync();
    }

    /// <summary>
    /// Cancellation still propagates; every other failure becomes null.
    /// </summary>
    private static async Task<T?> Try<T>(Func<Task<T>> f) where T : class
    {
        try { return await f(); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>Renders the list from the loaded canon.</summary>
    private void RenderList()
    {
        // Without a loaded canon the list is empty, whatever health, registrations or people hold.
        var rows = _canon is null ? []
            : PbxStaffModel.Rows(_ops, _health, _regs, _people);
        _list.Render(new PmStaffListView(
            _load, ctx(), overview(), rows, _filter, _selected, Zone, _query));
    }

    // ===== selection and the card =====

    private void Select(string operatorId)
    {
        if (_sheet != Sheet.None)
        {
            if (_sheet == Sheet.Device) StopDevice();
            _sheet = Sheet.None;
            host.Back();
        }
        // Moving to another operator drops the shown password, message, error and an edit in
        // progress; picking the same one keeps them.
        if (_selected != operatorId)
        {
            WipeSecrets();
            _message = null;
            _error = null;
            _card.Editing = false;
        }
        _selected = operatorId;
        RenderList();
        _ = ShowSelectedAsync();
    }

    /// <summary>Puts the card beside the list, kicking the access read;
    /// what it needs already arrived with the load.</summary>
    private async Task ShowSelectedAsync()
    {
        var op = Op();
        // An operator not found clears the card rather than showing an old one.
        if (op is null) { host.ShowCard(null); return; }
        RenderCard();
        host.ShowCard(_card.Root);
        await LoadAccessAsync(op);
    }

    /// <summary>The translate-access read once each; null marks a failure.</summary>
    private async Task LoadAccessAsync(PbxStaffOp op)
    {
        // One read per person. A cached null (a failed read) also counts as read, so a failure is
        // not retried until its entry is removed. Nothing is read for an operator without a
        // person, or without a location.
        if (op.StaffSub is not { } sub || _access.ContainsKey(sub) || Scope() is not { } scope) return;
        _access[sub] = await TryJson(() => PbxStaffApi.TranslateAccessAsync(Api, scope, sub));
        Refresh();
    }

    /// <summary>Back on the card once a sheet closes; a deleted operator
    /// leaves none.</summary>
    private void AfterSheet()
    {
        // The card is re-rendered so it drops a sheet's error and reflects the state after the
        // sheet.
        if (Op() is null) host.ShowCard(null);
        else RenderCard();
        _list.FocusSelected();
    }

    private static async Task<JsonElement?> TryJson(Func<Task<JsonElement>> f)
    {
        try { return await f(); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>The read-view over the canon row and the fetched access</summary>
    private PbxTranslateLine TranslateLine(PbxStaffOp op) =>
        PbxStaffModel.TranslateLine(op, _access.TryGetValue(op.StaffSub ?? "", out var a) ? a : null,
            hub.LocationId ?? "");

    private void RenderCard()
    {
        var op = Op();
        if (op is null || _canon is null) return;
        var row = PbxStaffModel.Row(op, _health, _regs, _people);
        // Errors go on the card only when no sheet is open, so a sheet's error is not shown twice.
        _card.Render(new PmStaffCardView(
            ctx(), overview(), row, _health, _regs,
            TranslateLine(op), _people, Zone, _busy, _message,
            _sheet == Sheet.None ? _error : null, _errorField,
            _oneTime));
    }

    // ===== the sheets =====

    /// <summary>Pushes a sheet beside the list, replacing any open one.</summary>
    private void Push(Sheet sheet, string title, UIElement root)
    {
        // At most one sheet is on the host's stack: an open one is popped before the new one is
        // pushed.
        if (_sheet == Sheet.Device) StopDevice();
        if (_sheet != Sheet.None) host.Back();
        _sheet = sheet;
        _error = null;
        _errorField = null;
        host.Push(new PmDeskPage(title, _list.Root, root));
    }

    /// <summary>Closes the open sheet and returns to the card.</summary>
    private void CloseSheet()
    {
        if (_sheet == Sheet.None) return;
        if (_sheet == Sheet.Device) StopDevice();
        _sheet = Sheet.None;
        host.Back();
        AfterSheet();
    }

    private void OpenAdd()
    {
        if (_canon is not { } canon) return;
        // A fresh wizard starts without an invitation key.
        _inviteKey = null;
        _addView = new PmStaffAddView(
            ctx(), overview(), 1,
            PbxStaffModel.SuggestExtension(canon), _people,
            PbxStaffModel.Trunks(canon), PbxStaffModel.SelfConnectOff(canon),
            false, null, null, null, null, false, false);
        _add.Render(_addView);
        Push(Sheet.Add, SsText.T("pmStaffAddTitle"), _add.Root);
    }

    /// <summary>The same adding form, opened at its second step on the
    /// chosen operator to connect another phone.</summary>
    private void OpenConnectMore()
    {
        if (_canon is not { } canon || Op() is not { } op) return;
        _inviteKey = null;
        _addView = new PmStaffAddView(
            ctx(), overview(), 2,
            PbxStaffModel.SuggestExtension(canon), _people,
            PbxStaffModel.Trunks(canon), PbxStaffModel.SelfConnectOff(canon),
            false, null, null, op, null, false, true);
        _add.Render(_addView);
        Push(Sheet.Add, SsText.T("pmAddHow"), _add.Root);
    }

    private void RenderAdd(Func<PmStaffAddView, PmStaffAddView> change)
    {
        if (_addView is null) return;
        _addView = change(_addView);
        // The view is updated even with the wizard closed, but is drawn only while its sheet is
        // open.
        if (_sheet == Sheet.Add) _add.Render(_addView);
    }

    private void AddDone()
    {
        // Read before the view is dropped. Selecting after closing puts the new operator's card on
        // screen.
        var created = _addView?.Created?.Id;
        _addView?.OneTime?.Password?.Wipe();
        _addView = null;
        CloseSheet();
        if (created is not null) Select(created);
    }

    /// <summary>A per-phone registration dialog for the current operator;
    /// a revocation inside it signs the section out.</summary>
    private void OpenDevice(string connectionId)
    {
        if (Op() is not { } op || PbxDeviceModel.RefOf(op, connectionId) is not { } d) return;
        var view = new PmDeviceSection(hub, ctx, overview,
            new PmDeviceHost(host.Why, host.Toast, () =>
            {
                Wipe();
                if (_sheet != Sheet.None) CloseSheet();
                _load = PbxHubLoad.Revoked;
                host.Revoked();
            }, () => LoadAsync()),
            op, d);
        // Push must come before _device is set: Push stops the device of a sheet it replaces, so
        // setting _device first would stop this new dialog. The dialog starts only once its sheet
        // is shown.
        Push(Sheet.Device, view.Title, view.Root);
        _device = view;
        view.Start();
    }

    /// <summary>The manager of how calls use this line.</summary>
    private void OpenTranslate()
    {
        if (Op() is not { } op) return;
        _trView = TrView(op);
        _translate.Render(_trView);
        Push(Sheet.Translate, SsText.T("pmTranslateRightTitle"), _translate.Root);
    }

    private PmTranslateView TrView(PbxStaffOp op)
    {
        var access = _access.TryGetValue(op.StaffSub ?? "", out var a) ? a : null;
        // Setting the person's own mode needs a matching person flagged owner; with people not
        // loaded it is false.
        var canPerson = op.StaffSub is { } sub
            && _people?.FirstOrDefault(p => p.Sub == sub)?.Owner == true;
        return new PmTranslateView(ctx(), overview(), op,
            PbxStaffModel.PersonMode(op.StaffSub, _people, access), canPerson,
            TranslateLine(op), _busy, _error);
    }

    private void OpenDelete()
    {
        if (Op() is not { } op || _canon is not { } canon) return;
        _delView = new PmDeleteView(ctx(), overview(), op,
            PbxStaffModel.Effects(canon, op, hub.Host.Sub),
            new PbxDeleteState(PbxDeleteStep.Confirm, [], 0, null),
            Busy: false, Error: null);
        _delete.Render(_delView);
        Push(Sheet.Delete, SsText.F("pmDelStaffTitle", ("ext", op.Extension), ("name", op.Display)), _delete.Root);
    }

    // ===== the rails of every mutation =====

    /// <summary>The one path that changes the scope: one call at a time
    /// (returning whether it ran), a refusal mapped to its error, or a
    /// revocation that signs the section out; then the load reconciles.</summary>
    private async Task<bool> RunAsync(
        Func<PbxScope, Task> act, Action<PbxManageException>? onError = null)
    {
        // Only one change runs at a time. A second request while one is busy returns false at once
        // and is dropped, not queued, and its onError is not called.
        if (_busy || Scope() is not { } scope) return false;
        _busy = true;
        _error = null;
        _errorField = null;
        _message = null;
        // Re-render before awaiting so the open controls show busy and the cleared error.
        Refresh();
        try
        {
            await act(scope);
        }
        catch (PbxManageException e) when (e.Action == PbxErrorAction.CloseForm)
        {
            Wipe();
            if (_sheet != Sheet.None) CloseSheet();
            _load = PbxHubLoad.Revoked;
            host.Revoked();
            return false;
        }
        catch (PbxManageException e)
        {
            // onError runs after _error is set, so a caller's handler can overwrite or clear it.
            _error = e.Action == PbxErrorAction.ReloadCanon ? "pmErrChangedElsewhere" : e.Key;
            onError?.Invoke(e);
            _busy = false;
            Refresh();
            return false;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _error = "pmErrGeneric";
            _busy = false;
            Refresh();
            return false;
        }
        finally { _busy = false; }
        // Only a change that succeeded reads back; a failure leaves the loaded state as it was.
        await LoadAsync();
        Refresh();
        return true;
    }

    /// <summary>Re-renders the card and any open sheet; the shared busy
    /// and error are app state the desk passes to the open controls.</summary>
    private void Refresh()
    {
        RenderCard();
        switch (_sheet)
        {
            case Sheet.Add:
                // The wizard keeps its own steps and fields and takes the shared context, busy,
                // error and people.
                RenderAdd(v => v with { Ctx = ctx(), Overview = overview(), Busy = _busy, Error = _error, ErrorField = _errorField, People = _people });
                break;
            case Sheet.Translate when Op() is { } op:
                _trView = TrView(op);
                _translate.Render(_trView);
                break;
            case Sheet.Delete when _delView is not null:
                // The manager's step is kept; only busy and error follow the shared state.
                _delView = _delView with { Busy = _busy, Error = _error };
                _delete.Render(_delView);
                break;
        }
    }

    private async Task SaveHeadAsync(string name, string ext, string? personSub, bool personChanged)
    {
        if (Op() is not { } op) return;
        // A blank name compares as null, so clearing a name counts as a change only when the
        // operator had one.
        var nameChanged = (string.IsNullOrWhiteSpace(name) ? null : name.Trim()) != op.Name;
        // An empty extension means unchanged. A changed one is checked locally before any call.
        var extChanged = ext.Trim().Length > 0 && ext.Trim() != op.Extension;
        if (extChanged && !PbxStaffModel.ValidExtension(ext.Trim()))
        {
            _error = "pmErrInvalidField";
            _errorField = "extension";
            RenderCard();
            return;
        }

        if (await RunAsync(async scope =>
        {
            var change = new JsonObject();
            if (nameChanged) change["displayName"] = name.Trim();
            // The person link is sent only when it was edited and differs; a null sub goes out as
            // JSON null.
            if (personChanged && personSub != op.StaffSub) change["staffSub"] = personSub;
            // The field update runs before the rename, both inside one RunAsync, so a single busy
            // state and error cover the pair.
            if (change.Count > 0)
                await PbxStaffApi.UpdateOperatorAsync(Api, scope, op.Id, change);
            if (extChanged)
                await PbxStaffApi.RenameOperatorAsync(Api, scope, op.Id, ext.Trim());
        }, e => _errorField = PbxStaffModel.AddErrorField(e)))
        {
            _message = SsText.T("pmSaved");
            _card.Editing = false;
            // op is the snapshot from before the save, so this drops the previous person's cached
            // access and the next show reads it again.
            if (op.StaffSub is { } changedSub) _access.Remove(changedSub);
            await ShowSelectedAsync();
        }
        else if (_error is not null && _errorField is null
            && _error.StartsWith("pmErrExtension", StringComparison.Ordinal))
            // A rename the directory refused under the generic body is
            // inline on the extension field, not a detached banner.
            _errorField = "extension";
        RenderCard();
    }

    private async Task ResetAsync()
    {
        if (Op() is not { } op) return;
        PbxAddedOperator? got = null;
        // A reset that returns nothing shows nothing.
        if (!await RunAsync(async scope => got = await PbxStaffApi.ResetCredentialsAsync(Api, scope, op.Id))
            || got is null)
            return;
        // The new password supersedes the old shown one; only the newest
        // is ever held, and it wipes on sign-out or a change of operator.
        _oneTime?.Password?.Wipe();
        // The card holds this password until the next reset, a change of operator or a wipe.
        _oneTime = new(got.Login, got.Server, got.Password);
        _message = SsText.T("pmNewPasswordDone");
        RenderCard();
    }

    /// <summary>Revokes the operator's credential; from the delete manager
    /// it also closes that sheet.</summary>
    private async Task DisableAsync(bool fromDelete = false)
    {
        if (Op() is not { } op) return;
        if (!await RunAsync(scope => PbxStaffApi.RevokeOperatorAsync(Api, scope, op.Id))) return;
        // The delete sheet closes only when the revoke succeeded.
        if (fromDelete) CloseSheet();
        _message = SsText.F("pmDisabledDone", ("ext", op.Extension));
        RenderCard();
    }

    private async Task RingAsync(string connectionId, bool on)
    {
        if (Op() is not { } op) return;
        await RunAsync(scope =>
            PbxStaffApi.SetPhoneRingsAsync(Api, scope, op.Id, connectionId, on));
    }

    /// <summary>Deletes the operator from the open delete manager, by force
    /// if asked; a refusal moves the manager on to its next state.</summary>
    private async Task DeleteAsync(bool force)
    {
        if (_delView is not { } dv) return;
        JsonElement body = default;
        PbxDeleteState? next = null;
        var ok = await RunAsync(async scope =>
            {
                body = await Api.DeleteOperatorAsync(scope, dv.Op.Id, force);
            }, e =>
            {
                // A refusal that maps to a next step of the manager clears the error, so the step
                // is shown instead of a banner.
                var p = PbxStaffModel.OnDeleteError(e, PmKit.T);
                if (p is not null) { next = p; _error = null; }
            });
        // On success the manager moves to the deleted state taken from the returned body.
        if (ok) next = PbxStaffModel.Deleted(body);
        if (next is { } state && _delView is not null)
        {
            _delView = _delView with { State = state, Busy = false, Error = _error };
            if (_sheet == Sheet.Delete) _delete.Render(_delView);
        }
        if (!ok) return;
        // The deleted operator's selection is dropped; the manager stays open on its final state.
        _selected = null;
        RenderList();
        ToastDeleted(dv.Op);
    }

    private void ToastDeleted(PbxStaffOp op) =>
        host.Toast(SsText.F("pmDelDone",
            ("ext", op.Extension)));

    /// <summary>Adds the operator from the wizard's fields; a taken extension
    /// moves the suggestion on to the next free one.</summary>
    private async Task CreateAsync(
        bool external, string name, string ext, string personSub,
        string number, string trunkId)
    {
        if (_addView is not { } v) return;
        PbxAddedOperator? got = null;
        var body = PbxStaffModel.AddBody(
            external, name, ext, v.Suggested, personSub, number, trunkId);
        if (!await RunAsync(async scope =>
            {
                got = await PbxStaffApi.AddOperatorAsync(Api, scope, body);
            },
            e =>
            {
                _error = PbxStaffModel.AddError(e);
                _errorField = PbxStaffModel.AddErrorField(e);
                // The suggestion moves past the extension that was tried, typed or suggested. For
                // example, if 105 was taken, the next free one after 105 is offered.
                if (e.Code == "extension_taken" && _canon is { } canon)
                    RenderAdd(x => x with { Suggested = PbxStaffModel.NextAfter(canon, ext.Length > 0 ? ext : x.Suggested) });
            })
            || got is null)
            return;

        // ONE load: the new operator's identity arrives in the body
        // the add already read back; a body without it takes it from
        // the load's own canon by its extension.
        var created = got.Operator
            ?? _ops.FirstOrDefault(o => o.Extension == (ext.Length > 0 ? ext : v.Suggested));
        RenderAdd(x => x with
        {
            Step = 2, Created = created, OneTime = got.Password is null && got.Login is null
                ? null : new(got.Login, got.Server, got.Password),
            Error = null, ErrorField = null
        });
        // The new operator becomes the selection, so the list marks them while the wizard shows
        // step 2.
        if (created is not null) _selected = created.Id;
        RenderList();
    }

    private async Task InviteAsync(string email)
    {
        var op = _addView?.Created;
        if (op is null) return;
        // Only the presence of '@' is checked here.
        if (!email.Contains('@'))
        {
            RenderAdd(x => x with { Error = "pmErrInvalidField", ErrorField = "email" });
            return;
        }
        // The key stays while set, so the send reuses it. It is cleared after success or failure,
        // so the next send gets a fresh one.
        _inviteKey ??= PbxManageApi.NewIdempotencyKey();
        if (!await RunAsync(scope =>
                PbxStaffApi.InviteAsync(Api, scope, email, op.Display, op.Id, _inviteKey),
            e =>
            {
                _error = PbxStaffModel.InviteError(e);
                _errorField = e.Field == "email" || e.Code == "identity_conflict"
                    ? "email" : null;
                _inviteKey = null;
            })) return;
        _inviteKey = null;
        RenderAdd(x => x with { InviteSent = true, Error = null, ErrorField = null });
    }

    /// <summary>Reveals, not consumes: the new password is shown to be
    /// read aloud and held only to be wiped.</summary>
    private async Task DeskPasswordAsync()
    {
        // Each press replaces the wizard's shown password with a newly reset one.
        if (_addView?.Created is not { } op) return;
        PbxAddedOperator? got = null;
        if (!await RunAsync(async scope =>
                got = await PbxStaffApi.ResetCredentialsAsync(Api, scope, op.Id))
            || got is null) return;
        RenderAdd(x => x with { OneTime = new(got.Login, got.Server, got.Password) });
    }

    /// <summary>Sets the person's own translate mode, then reads their
    /// access again.</summary>
    private async Task SetPersonAsync(string mode)
    {
        if (Op() is not { StaffSub: { } sub }) return;
        var ok = await RunAsync(scope =>
            Api.SetPersonTranslateAsync(scope, sub, mode));
        // The cached access is dropped even when the change failed, so the card re-reads what the
        // server now holds.
        _access.Remove(sub);
        if (Op() is { } op) await LoadAccessAsync(op);
        if (ok) host.Toast(SsText.T("pmSaved"));
    }

    /// <summary>Sets the shared translate mode of this line.</summary>
    private async Task SetSharedAsync(string mode)
    {
        if (Op() is not { } op) return;
        if (await RunAsync(scope => PbxStaffApi.UpdateOperatorAsync(
            Api, scope, op.Id, new JsonObject { ["callTranslate"] = mode })))
            host.Toast(SsText.T("pmSaved"));
    }

    /// <summary>Sets the translate language of this line.</summary>
    private async Task SetLangAsync(string lang)
    {
        if (Op() is not { } op) return;
        if (await RunAsync(scope => PbxStaffApi.UpdateOperatorAsync(
            Api, scope, op.Id, new JsonObject { ["translateLang"] = lang })))
            host.Toast(SsText.T("pmSaved"));
    }

    /// <summary>Copies a value to the clipboard. A held clipboard refuses
    /// quietly.</summary>
    private void Copy(string value)
    {
        try
        {
            // The notice is shown only when the copy succeeded.
            System.Windows.Clipboard.SetText(value);
            host.Toast(SsText.T("pmCopied"));
        }
        catch (Exception e) when (e is System.Runtime.InteropServices.COMException
            or InvalidOperationException) { }
    }
}
