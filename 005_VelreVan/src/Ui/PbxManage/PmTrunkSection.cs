/*
 * Runs the trunk screens of the PBX workbench. It loads trunk status and an overview for the hub's
 * current scope, draws a list and a card, and pushes at most one sub-page onto the host: edit,
 * inbound numbers, diagnostics, delete, or the add wizard. Most writes go through RunAsync, which
 * holds a string busy key, keeps a localisation error key and usually reloads afterwards; a
 * CloseForm error leads to Revoke. The counter _gen lets Wipe and newer loads discard answers from
 * older LoadAsync calls. Password forms switch on screen protection, and a five-second timer
 * erases typed passwords once the app has been in the background long enough.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Windows;
using System.Windows.Threading;
using VelreVan.Api;
using VelreVan.Ui.SelfServe;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;

namespace VelreVan.Ui.PbxManage;

/// <summary>The trunk workbench: list beside card, the card's own pages (edit, inbound numbers, diagnostics, delete) and
/// the add wizard. A sub-page returns to the live card; a failed sign-in clears every open page, not one.</summary>
internal sealed class PmTrunkSection
{
    /// <summary>
    /// Which sub-page sits over the card; None means the card itself, or an empty card area, is
    /// showing.
    /// </summary>
    private enum Sub
    {
        None,
        Add,
        Edit,
        Numbers,
        Diag,
        Delete,
    }

    private readonly PbxHub _hub;
    private readonly Func<PhoneSsContext> _ctx;
    private readonly Func<PbxOverview?> _hubOverview;
    private readonly PmTrunkHost _host;
    private readonly TrunkListScreenPane _list;
    private readonly TrunkCardScreenPane _card;
    private readonly TrunkEditScreenPane _edit;
    private readonly TrunkNumbersScreenPane _numbers;
    private readonly TrunkDiagScreenPane _diag;
    private readonly TrunkDeleteSheetPane _delete;
    private readonly TrunkAddScreenPane _add;
    /// <summary>
    /// Started when the edit page or the add wizard opens, and stopped by LeaveSub and Wipe; each
    /// tick calls BackgroundWipe.
    /// </summary>
    private readonly DispatcherTimer _wipeTimer = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Keys of actions now running ("save", "line", "toggle", "delete", "test", "call",
    /// "register"). RunAsync refuses a key that is already here, and the views read the set to show
    /// busy state.
    /// </summary>
    private readonly HashSet<string> _busy = new(StringComparer.Ordinal);
    /// <summary>
    /// Last probe answer per trunk id, drawn on the card; the entry is removed when that trunk is
    /// deleted.
    /// </summary>
    private readonly Dictionary<string, bool> _probe = new(StringComparer.Ordinal);

    /// <summary>
    /// _canon is the parsed status and stays null until a load succeeds; _overview is this
    /// section's own read, which Overview prefers over the hub's.
    /// </summary>
    private PbxHubLoad _load;
    private PbxTrunkCanon? _canon;
    private PbxOverview? _overview;
    /// <summary>
    /// Trunk id of the card; LoadAsync clears it when the trunk no longer appears in the status.
    /// </summary>
    private string? _selected;
    private Sub _sub = Sub.None;
    /// <summary>
    /// Root of the pushed sub-page; OnBack compares it by reference to tell whether the page being
    /// popped is this section's sub-page.
    /// </summary>
    private UIElement? _subRoot;
    private bool _callAsk;
    /// <summary>
    /// Localisation key of the last failure; the card shows it only while no sub-page is open,
    /// otherwise the sub-page shows it.
    /// </summary>
    private string? _error;
    private string? _editField;
    /// <summary>
    /// Set when BackgroundWipe has erased the edit form's password, so the form can say so.
    /// </summary>
    private bool _erased;
    private IReadOnlyList<PbxDiscovered>? _discovered;
    private PbxTrunkDiag? _diagDoc;
    /// <summary>
    /// True once the stored report has been read, even if that read failed, so the view stops
    /// waiting.
    /// </summary>
    private bool _diagRead;
    private bool _diagRunning;
    private string? _diagError;
    private IReadOnlyList<PbxTrunkRegEvent>? _history;
    /// <summary>
    /// Token of the current diagnostic run; only the run that still owns it clears _diagRunning.
    /// </summary>
    private CancellationTokenSource? _diagCts;
    private PbxTrunkDeleteFlow? _delFlow;

    // The one add in flight.
    private PmTrunkAddView? _addView;
    private PbxCatalogIndex? _index;
    /// <summary>
    /// _savedRev, _savedAtMs and _isNew come from the last wizard save and are handed to
    /// PbxTrunkCheck.RunAsync.
    /// </summary>
    private long? _savedRev;
    private long? _savedAtMs;
    private bool _isNew;
    private CancellationTokenSource? _checkCts;
    /// <summary>
    /// When the timer first found the app inactive; null while active or after leaving a sub-page.
    /// </summary>
    private DateTime? _inactiveSince;
    /// <summary>
    /// Mirrors the last protection state so Protect calls the platform only on a change.
    /// </summary>
    private bool _protected;
    /// <summary>
    /// Bumped by Wipe and by each LoadAsync; a load whose captured value no longer matches drops
    /// its result.
    /// </summary>
    private int _gen;

    public PmTrunkSection(PbxHub hub, Func<PhoneSsContext> ctx, Func<PbxOverview?> overview, PmTrunkHost host)
    {
        _hub = hub;
        _ctx = ctx;
        _hubOverview = overview;
        _host = host;
        // List pane wiring; Retry starts a fresh load and discards the task.
        _list = new TrunkListScreenPane(new PmTrunkListActions(
            Add: OpenAdd,
            Select: Select,
            Why: host.Why,
            Retry: () => { _ = LoadAsync(); }));
        // Register and AutoTranslate go through Run, which toasts only on success; Inbound and
        // Outbound both open Routes for the selected trunk.
        _card = new TrunkCardScreenPane(new PmTrunkCardActions(
            Register: () => Run("register", s => PbxTrunkApi.RegisterTrunkAsync(Api, s, Id), "pmChecking"),
            Probe: () => { _ = ProbeAsync(); },
            CallAsk: on => { _callAsk = on; RenderCard(); },
            TestCall: number => { _ = TestCallAsync(number); },
            Numbers: () => OpenSub(Sub.Numbers),
            Why: host.Why,
            Inbound: () => host.Open(new PbxOpen(PbxTarget.Routes, _selected)),
            Outbound: () => host.Open(new PbxOpen(PbxTarget.Routes, _selected)),
            AutoTranslate: on => Run("toggle", s => PbxTrunkApi.SetTrunkAutoTranslateAsync(Api, s, Id, on), "pmSaved"),
            Edit: () => OpenSub(Sub.Edit),
            Diag: () => OpenSub(Sub.Diag),
            SetEnabled: on => { _ = SetEnabledAsync(on); },
            Delete: () => OpenSub(Sub.Delete)));

        // The edit pane hands back the form and a separate password secret to SaveEditAsync.
        _edit = new TrunkEditScreenPane(new PmTrunkEditActions(
            Save: (form, password) => SaveEditAsync(form, password),
            EditWeb: () => host.OpenAdmin("/telephony"),
            Why: host.Why));

        // Line edits and additions both go through the "line" busy key, so only one line write
        // runs at a time.
        _numbers = new TrunkNumbersScreenPane(new PmTrunkNumbersActions(
            Update: (line, label, enabled, language) => UpdateLine(line, label, enabled, language),
            Add: AddLine,
            Found: (number, action) => { _ = FoundAsync(number, action); },
            Why: host.Why));

        // Diagnostics pane: Run starts a new run; Share copies text through Copy.
        _diag = new TrunkDiagScreenPane(new PmTrunkDiagActions(
            Run: () => { _ = RunDiagAsync(); },
            Share: Copy,
            Why: host.Why));

        // Disable passes fromDelete so the sheet closes once the trunk is switched off.
        _delete = new TrunkDeleteSheetPane(new PmTrunkDeleteActions(
            Disable: () => { _ = SetEnabledAsync(false, fromDelete: true); },
            Delete: force => { _ = DeleteAsync(force); },
            Staff: op => host.Open(new PbxOpen(PbxTarget.Staff, null, op)),
            Close: CloseSub,
            Why: host.Why));

        // AddNumber, TestCall and Done all go through AfterAdd, which closes the wizard and shows
        // the saved trunk's card.
        _add = new TrunkAddScreenPane(new PmTrunkAddActions(
            Country: cc => { _ = LoadCountryAsync(cc); },
            Choose: Choose,
            Save: (form, password) => SaveAddAsync(form, password),
            BackStep: BackStep,
            Recheck: StartCheck,
            FixData: FixData,
            AddNumber: () => AfterAdd(numbers: true),
            Inbound: () => host.Open(new PbxOpen(PbxTarget.Routes, _addView?.TrunkId)),
            TestCall: () => AfterAdd(call: true),
            Done: () => AfterAdd(),
            Guide: host.OpenUrl,
            Copy: Copy,
            Why: host.Why));
        _wipeTimer.Tick += (_, _) => BackgroundWipe();
    }

    /// <summary>One trunk card, or the add wizard when <paramref name="add"/>.</summary>
    public PmDeskPage Page(string? trunkId = null, bool add = false)
    {
        // Entering the section resets to the card level and draws the list at once with whatever
        // state it already holds.
        _selected = trunkId;
        _sub = Sub.None;
        RenderList();
        // With add set, the wizard opens once the load completes, in place of the usual Refresh.
        _ = LoadAsync(then: add ? OpenAdd : null);
        return new PmDeskPage(SsText.T("pmTrunksTitle"), _list.Root, null);
    }

    public void OnBack(PmDeskPage page)
    {
        // Only a page carrying this section's own sub-page is handled here; after the add wizard
        // the card of the trunk it saved is shown, if it saved one.
        if (_sub != Sub.None && ReferenceEquals(page.Card, _subRoot))
        {
            var returnTo = _sub == Sub.Add ? _addView?.TrunkId : null;
            LeaveSub();
            if (returnTo != null) Select(returnTo);
            else AfterSub();
            return;
        }
        // Popping the list page with no sub-page open means leaving the section, so typed data and
        // running checks are wiped.
        if (ReferenceEquals(page.List, _list.Root) && _sub == Sub.None) Wipe();
    }

    /// <summary>Wipe open forms and cancel running checks; answers still in flight are dropped. Never raises.</summary>
    public void Wipe()
    {
        _edit.Wipe();
        _add.Wipe();
        _checkCts?.Cancel();
        _diagCts?.Cancel();
        _wipeTimer.Stop();
        Protect(false);
        // Bumping the generation makes any LoadAsync still awaiting discard its answer.
        _gen++;
    }

    private PbxManageApi Api => _hub.Host.PbxManage;

    private PbxScope? Scope()
    {
        var location = _hub.LocationId;
        // Null when the hub has no location; every read and action returns early then.
        return location == null ? null : PbxHubModel.Scope(_hub.OwnerId, location, _hub.Host.Sub);
    }

    /// <summary>
    /// Empty string when nothing is selected, so API calls are given a blank id rather than null.
    /// </summary>
    private string Id => _selected ?? "";
    private PbxTrunk? Trunk() => _canon?.Trunk(_selected);
    private PbxOverview? Overview => _overview ?? _hubOverview();

    // ---------- reads ----------

    private async Task LoadAsync(Action? then = null)
    {
        var scope = Scope();
        if (scope == null) return;
        // Captured before the awaits and compared afterwards, so only the newest load applies its
        // result.
        var gen = ++_gen;
        // The loading state shows only on the first load; later reloads keep the current rows
        // visible.
        if (_canon == null)
        {
            _load = PbxHubLoad.Loading;
            RenderList();
        }
        try
        {
            // The overview is started alongside status and its failure is swallowed by Try as
            // null; only a status failure reaches the catch.
            var overviewT = Try(() => Api.OverviewAsync(scope));
            var canon = await Api.StatusAsync(scope);
            var overview = await overviewT;
            if (gen != _gen) return;
            _canon = PbxTrunkCanon.Parse(canon.Raw);
            _overview = overview;
            _load = PbxHubLoad.Ready;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (gen != _gen) return;
            // LoadOf turns the exception into a load state such as Revoked, which then runs the
            // full Revoke.
            _load = PbxHubModel.LoadOf(e);
            _canon = null;
            RenderList();
            if (_sub == Sub.None) _host.ShowCard(null);
            if (_load == PbxHubLoad.Revoked) Revoke();
            return;
        }
        // If the selected trunk vanished, a trunk-bound sub-page closes; the add wizard is left
        // open.
        if (_selected != null && Trunk() == null)
        {
            _selected = null;
            if (_sub is Sub.Edit or Sub.Numbers or Sub.Diag or Sub.Delete) CloseSub();
            else if (_sub == Sub.None) _host.ShowCard(null);
        }
        RenderList();
        // Callers pass an empty action to skip the Refresh, as SaveAddAsync and RunCheckAsync do.
        if (then != null) then(); else Refresh();
    }

    private static async Task<T?> Try<T>(Func<Task<T?>> f) where T : class
    {
        // Any failure except cancellation becomes null, so the caller can go on without that
        // value.
        try { return await f(); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    private void RenderList()
    {
        var overview = Overview;
        // No rows are drawn until a status has been parsed.
        var rows = _canon != null ? PbxTrunkModel.Rows(_canon, overview) : Array.Empty<PbxTrunkRow>();
        _list.Render(new PmTrunkListView(_load, _ctx(), overview, rows, _selected));
    }

    private void Select(string trunkId)
    {
        // Choosing a trunk from within a sub-page pops that page first.
        if (_sub != Sub.None) _host.Back();
        // The call prompt and error are cleared only when the trunk changes; reselecting the same
        // one keeps them.
        if (_selected != trunkId)
        {
            _callAsk = false;
            _error = null;
        }
        _selected = trunkId;
        RenderList();
        // An id that is not in the status leaves the card area empty.
        if (Trunk() == null)
        {
            _host.ShowCard(null);
            return;
        }
        RenderCard();
        _host.ShowCard(_card.Root);
    }

    private void RenderCard()
    {
        var trunk = Trunk();
        // Nothing is drawn without both a live trunk and a parsed status.
        if (trunk == null || _canon == null) return;
        var overview = Overview;
        var items = PbxTrunkItem.Of(overview);
        var status = PbxTrunkModel.Status(trunk, items.GetValueOrDefault(trunk.Id));
        _card.Render(new PmTrunkCardView(_ctx(), overview, _canon, trunk, status, _busy,
            _probe.TryGetValue(trunk.Id, out var answers) ? answers : null, _callAsk,
            Error: _sub == Sub.None ? _error : null));
    }

    private void Refresh()
    {
        // Redraws whichever page is current; a case is skipped when its trunk or flow is gone.
        switch (_sub)
        {
            case Sub.None:
                if (Trunk() != null) { RenderCard(); _host.ShowCard(_card.Root); }
                break;
            case Sub.Edit:
                if (Trunk() is { } t)
                    _edit.Render(new PmTrunkEditView(_ctx(), Overview, t, _busy.Contains("save"), _error, _editField, _erased));
                break;
            case Sub.Numbers:
                if (Trunk() is { } trk && _canon != null)
                    _numbers.Render(new PmTrunkNumbersView(_ctx(), Overview, trk, _canon.LinesOf(trk.Id), PbxTrunkModel.GoesTo(Overview),
                        _discovered, _busy.Contains("line"), _error));
                break;
            case Sub.Diag:
                if (Trunk() is { } diagTrunk)
                    _diag.Render(new PmTrunkDiagView(_ctx(), Overview, diagTrunk.Name, _diagDoc, _diagRead, _diagRunning,
                        _diagError ?? _error, _history));
                break;
            case Sub.Delete:
                if (Trunk() is { } delTrunk && _canon != null && _delFlow is { } flow)
                    _delete.Render(new PmTrunkDeleteView(_ctx(), Overview, delTrunk, PbxTrunkModel.DeleteEffects(_canon, delTrunk.Id), flow,
                        _busy.Contains("delete") || _busy.Contains("toggle"), _error));
                break;
            // The add view is refreshed with the current context and overview each time it is
            // drawn.
            case Sub.Add when _addView is { } a:
                _addView = a with { Ctx = _ctx(), Overview = Overview };
                _add.Render(_addView);
                break;
        }
    }

    private void OpenSub(Sub sub)
    {
        // Trunk pages need a live selected trunk; the add wizard does not.
        if (sub != Sub.Add && Trunk() == null) return;
        // A new sub-page replaces any open one instead of stacking on it.
        if (_sub != Sub.None) _host.Back();
        _sub = sub;
        _error = null;
        _editField = null;
        _erased = false;
        var (title, view) = sub switch
        {
            Sub.Edit => (SsText.T("pmTrunkEditTitle"), (UIElement)_edit.Root),
            Sub.Numbers => (SsText.T("pmTrunkNumbersTitle"), _numbers.Root),
            Sub.Diag => (SsText.T("pmTrunkDiagTitle"), _diag.Root),
            Sub.Delete => (SsText.F("pmDelTrunkTitle", ("name", Trunk()!.Name)), _delete.Root),
            _ => (SsText.T("pmTrunkAddTitle"), _add.Root),
        };
        // Per-page setup: edit protects the screen and starts the wipe timer, numbers and
        // diagnostics clear old data and start their reads, delete starts a fresh flow, and add
        // only starts the timer.
        switch (sub)
        {
            case Sub.Edit:
                _edit.Open(Trunk()!);
                Protect(true);
                _wipeTimer.Start();
                break;
            case Sub.Numbers:
                _numbers.Reset();
                _discovered = null;
                _ = LoadDiscoveredAsync();
                break;
            case Sub.Diag:
                _diagDoc = null;
                _diagRead = false;
                _diagError = null;
                _history = null;
                _ = OpenDiagAsync();
                break;
            case Sub.Delete:
                _delFlow = new PbxTrunkDeleteFlow(Id, Array.Empty<PbxUsageLine>(), false, false, null);
                break;
            case Sub.Add:
                _wipeTimer.Start();
                break;
        }
        // Recorded before the page is pushed so OnBack can recognise it.
        _subRoot = view;
        Refresh();
        // The list stays as the page's list and the sub-page takes the card slot.
        _host.Push(new PmDeskPage(title, _list.Root, view));
    }

    private void CloseSub()
    {
        if (_sub == Sub.None) return;
        // Closing asks the host to go back; this method clears no state itself.
        _host.Back();
    }

    private void LeaveSub()
    {
        // Resets every piece of sub-page state and cancels checks; unlike Wipe it leaves _gen
        // alone, so a list load in flight still lands.
        _edit.Wipe();
        _add.Wipe();
        _checkCts?.Cancel();
        _diagCts?.Cancel();
        _wipeTimer.Stop();
        _inactiveSince = null;
        Protect(false);
        _sub = Sub.None;
        _subRoot = null;
        _error = null;
        _editField = null;
        _erased = false;
        _delFlow = null;
        _diagRunning = false;
    }

    private void AfterSub()
    {
        // Shows the live card, or an empty card area if the trunk is gone, and returns focus to
        // its list row.
        if (Trunk() == null) _host.ShowCard(null);
        else
        {
            RenderCard();
            _host.ShowCard(_card.Root);
        }
        _list.FocusSelected();
    }

    // ---------- actions ----------

    /// <summary>Run one action under a busy key. A failed sign-in revokes; the list reloads afterwards unless told not to.</summary>
    private async Task<bool> RunAsync(string key, Func<PbxScope, Task> act, Action<PbxManageException>? onError = null, bool reload = true)
    {
        // Returns false without running when the key is already busy or there is no scope, so a
        // second click while running is ignored.
        if (_busy.Contains(key) || Scope() is not { } scope) return false;
        _busy.Add(key);
        _error = null;
        // Drawn before the await so the views show the busy key.
        Refresh();
        var ok = false;
        var reloadNow = reload;
        try
        {
            await act(scope);
            ok = true;
        }
        catch (PbxManageException e)
        {
            // A CloseForm failure revokes at once and skips the reload.
            if (e.Action == PbxErrorAction.CloseForm)
            {
                _busy.Remove(key);
                Revoke();
                return false;
            }
            _error = PbxTrunkModel.FailureKey(e);
            // a conflict always re-reads
            if (e.Action == PbxErrorAction.ReloadCanon) reloadNow = true;
            onError?.Invoke(e);
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            _error = "pmErrGeneric";
        }
        catch (OperationCanceledException)
        {
            // On cancellation the key is freed and the exception is rethrown, with no reload.
            _busy.Remove(key);
            Refresh();
            throw;
        }
        _busy.Remove(key);
        // LoadAsync with no action ends in Refresh, so both branches redraw the current page; true
        // is returned only when the action completed.
        if (reloadNow) await LoadAsync();
        else Refresh();
        return ok;
    }

    private async Task Run(string key, Func<PbxScope, Task> act, string done)
    {
        // The done text is toasted only after success.
        if (await RunAsync(key, act)) _host.Toast(SsText.T(done));
    }

    private void Revoke()
    {
        // Wipes first so answers in flight are dropped, then closes any sub-page and tells the
        // host.
        Wipe();
        if (_sub != Sub.None) CloseSub();
        _load = PbxHubLoad.Revoked;
        _canon = null;
        RenderList();
        _host.ShowCard(null);
        _host.Revoked();
    }

    // ---------- card actions ----------

    private async Task ProbeAsync()
    {
        // Captured before the await so the answer is stored under the trunk that was probed, even
        // if the selection changes.
        var id = Id;
        var answers = false;
        if (!await RunAsync("test", async s => answers = await PbxTrunkApi.ProbeTrunkAsync(Api, s, id), reload: false)) return;
        _probe[id] = answers;
        RenderCard();
        _host.Toast(SsText.T(answers ? "pmTrkProbeOk" : "pmTrkFixServer"));
    }

    /// <summary>Place a test call over the trunk as saved.</summary>
    private async Task TestCallAsync(string number)
    {
        var id = Id;
        // An invalid number is ignored without a message.
        if (!PbxTrunkModel.NumberOk(number)) return;
        if (!await RunAsync("call", s => PbxTrunkApi.TrunkTestCallAsync(Api, s, id, number), reload: false)) return;
        _callAsk = false;
        RenderCard();
        _host.Toast(SsText.T("pmTrkTestCall"));
    }

    private async Task SetEnabledAsync(bool on, bool fromDelete = false)
    {
        var id = Id;
        if (!await RunAsync("toggle", s => PbxTrunkApi.SetTrunkEnabledAsync(Api, s, id, on))) return;
        // The sheet closes only when the switch-off came from it and it is still open.
        if (fromDelete && _sub == Sub.Delete) CloseSub();
        _host.Toast(SsText.T(on ? "pmSaved" : "pmTrkSwitchedOffDone"));
    }

    // ---------- edit ----------

    /// <summary>Merge the edited fields onto the trunk as Status reports it. Only what changed is sent; a password typed into
    /// the field is its own Secret and never rides the Json. A Validation failure keeps the form open with its reason.</summary>
    private async Task SaveEditAsync(PbxTrunkForm form, PbxSecret? password)
    {
        // The password is wiped on every path out of this method.
        if (Trunk() is not { } trunk)
        {
            password?.Wipe();
            return;
        }
        // Problem is told whether a new password was typed and whether the trunk already has one
        // stored.
        var field = form.Problem(password != null, trunk.PasswordSet);
        if (field != null)
        {
            password?.Wipe();
            _editField = field;
            _error = "pmErrInvalidField";
            Refresh();
            return;
        }
        var body = form.Body(trunk);
        // Nothing changed and no password typed: the page closes with no request.
        if (body.Count == 0 && password == null)
        {
            CloseSub();
            return;
        }
        _editField = null;
        try
        {
            // A failure marks the field the error names; success closes the page only if it is
            // still the edit page.
            if (await RunAsync("save", s => Api.UpdateTrunkAsync(s, trunk.Id, body, password),
                onError: e => _editField = PbxTrunkForm.FieldOf(e)) && _sub == Sub.Edit)
            {
                CloseSub();
                _host.Toast(SsText.T("pmSaved"));
            }
        }
        finally { password?.Wipe(); }
    }

    // ---------- inbound numbers ----------

    private async Task LoadDiscoveredAsync()
    {
        if (Scope() is not { } scope) return;
        var id = Id;
        var found = await Try(() => PbxTrunkApi.DiscoveredAsync(Api, scope, id));
        // The result is dropped if the numbers page was left or the trunk changed during the read;
        // a failed read leaves it null.
        if (_sub != Sub.Numbers || id != Id) return;
        _discovered = found;
        Refresh();
    }

    private void UpdateLine(PbxLine line, string label, bool enabled, string language)
    {
        // A null patch means nothing to send.
        if (PbxTrunkModel.LinePatch(line, label, enabled, language) is not { } patch) return;
        _ = Run("line", s => PbxTrunkApi.UpsertLineAsync(Api, s, patch), "pmSaved");
    }

    private void AddLine(string number, string label)
    {
        // An invalid number is ignored; the new line is built for the selected trunk.
        if (!PbxTrunkModel.NumberOk(number)) return;
        var line = PbxTrunkModel.NewLine(Id, number, label);
        _ = Run("line", s => PbxTrunkApi.UpsertLineAsync(Api, s, line), "pmSaved");
    }

    private async Task FoundAsync(string number, string action)
    {
        var id = Id;
        if (!await RunAsync("line", s => PbxTrunkApi.DiscoveredActionAsync(Api, s, id, number, action))) return;
        _host.Toast(SsText.T("pmSaved"));
        // RunAsync has already reloaded the status; the discovered list is read again as well.
        await LoadDiscoveredAsync();
    }

    // ---------- diagnostics ----------

    /// <summary>Read the last diagnostic report, then the registration history.</summary>
    private async Task OpenDiagAsync()
    {
        if (Scope() is not { } scope) return;
        var id = Id;
        try
        {
            // Reads the stored report for the trunk captured above.
            var doc = await PbxTrunkApi.TrunkDiagAsync(Api, scope, id);
            if (_sub != Sub.Diag || id != Id) return;
            _diagDoc = doc;
            _diagError = null;
        }
        catch (PbxManageException e) when (e.Action == PbxErrorAction.CloseForm)
        {
            Revoke();
            return;
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            if (_sub != Sub.Diag || id != Id) return;
            _diagError = (e as PbxManageException)?.Key ?? "pmErrGeneric";
        }
        // Marked read even after a failure, so the page stops showing its wait state.
        _diagRead = true;
        Refresh();
        // History is read after the report; a failed read leaves it null.
        var history = await Try(() => PbxTrunkApi.TrunkRegHistoryAsync(Api, scope, id));
        if (_sub != Sub.Diag || id != Id) return;
        _history = history;
        Refresh();
    }

    /// <summary>Start a diagnostic run and poll until its report is done or the time runs out.</summary>
    private async Task RunDiagAsync()
    {
        // Only one run at a time; a click while running does nothing.
        if (_diagRunning || Scope() is not { } scope) return;
        var id = Id;
        // Any earlier token is cancelled so its polling loop stops.
        _diagCts?.Cancel();
        var cts = _diagCts = new CancellationTokenSource();
        _diagRunning = true;
        _diagError = null;
        Refresh();
        try
        {
            var commandId = await PbxTrunkApi.RunTrunkDiagAsync(Api, scope, id, cts.Token);
            // Polls every DiagPoll until DiagMax has passed; Task.Delay throws on cancellation,
            // which ends the loop quietly.
            var deadline = DateTime.UtcNow + PbxTrunkModel.DiagMax;
            while (DateTime.UtcNow < deadline)
            {
                await Task.Delay(PbxTrunkModel.DiagPoll, cts.Token);
                PbxTrunkDiag? doc;
                try { doc = await PbxTrunkApi.TrunkDiagAsync(Api, scope, id, cts.Token); }
                catch (PbxManageException e) when (e.Action != PbxErrorAction.CloseForm) { continue; }
                // A report counts only when it is done and its id matches the started command, or
                // when no command id came back; a finished earlier report with another id keeps
                // the loop polling.
                if (doc is { Done: true } && (commandId == null || doc.Id == commandId))
                {
                    _diagDoc = doc;
                    _diagRead = true;
                    return;
                }
            }
            // Reached only when the deadline passes without a matching report.
            _diagError = "pmErrGeneric";
        }
        catch (PbxManageException e) when (e.Action == PbxErrorAction.CloseForm)
        {
            _diagRunning = false;
            Revoke();
        }
        catch (PbxManageException e)
        {
            _diagError = PbxTrunkModel.DiagError(e);
        }
        catch (OperationCanceledException) { }
        catch (Exception e) when (e is HttpRequestException or IOException)
        {
            _diagError = "pmErrOffline";
        }
        finally
        {
            // The return on success still passes through here; a newer run owning _diagCts keeps
            // its running flag.
            if (_diagCts == cts)
            {
                _diagRunning = false;
                if (_sub == Sub.Diag) Refresh();
            }
        }
    }

    // ---------- delete ----------

    private async Task DeleteAsync(bool force)
    {
        if (Trunk() is not { } trunk) return;
        // Filled from onError when the model turns the failure into the next step of the delete
        // flow.
        PbxTrunkDeleteFlow? flow = null;
        var ok = await RunAsync("delete", s => Api.DeleteTrunkAsync(s, trunk.Id, force), onError: e =>
        {
            if (PbxTrunkModel.OnDeleteError(trunk.Id, e) is { } next)
            {
                flow = next;
                // That step replaces the error message.
                _error = null;
            }
        });
        // The new flow applies only while the sheet is still open.
        if (flow != null && _sub == Sub.Delete)
        {
            _delFlow = flow;
            Refresh();
        }
        if (!ok) return;
        // After success the card is cleared and the trunk's probe answer forgotten.
        if (_sub == Sub.Delete) CloseSub();
        _selected = null;
        _probe.Remove(trunk.Id);
        RenderList();
        _host.ShowCard(null);
        _host.Toast(SsText.F("pmDelTrunkDone", ("name", trunk.Name)));
    }

    // ---------- add ----------

    private void OpenAdd()
    {
        // The wizard needs a completed load.
        if (_canon == null && _load != PbxHubLoad.Ready) return;
        _add.Reset();
        _savedRev = null;
        _savedAtMs = null;
        _isNew = false;
        // Starts at the Provider step with no country yet and the registrar host from the status.
        _addView = new PmTrunkAddView(_ctx(), Overview, PmAddStep.Provider, "",
            Array.Empty<string>(), null, false, null, true, _canon?.RegistrarHost, false, null);
        // The catalog is fetched after the page is pushed, so the wizard shows while it loads.
        OpenSub(Sub.Add); _ = StartCatalogAsync();
    }

    /// <summary>Fetch the catalog index, guess the country from the tenant's lines, the region and the brand, fill the list,
    /// then fetch that country's operators and the PBX address.</summary>
    private async Task StartCatalogAsync()
    {
        string? region;
        // CurrentRegion can throw ArgumentException; the region is then treated as unknown.
        try { region = System.Globalization.RegionInfo.CurrentRegion.TwoLetterISORegionName; }
        catch (ArgumentException) { region = null; }
        var cc = PbxTrunkCatalog.GuessCountry(_canon?.Lines ?? Array.Empty<PbxLine>(), region,
            PbxTrunkCatalog.BrandCountry(_hub.Host.Auth.Sessions.Brand.AdminWebBase));
        // The guessed country is set before any fetch so the picker shows it at once.
        SetAdd(v => v with { Country = cc });

        // a missing catalog leaves an empty country list
        var indexJson = await StaticAsync("/sip-operators/index.json");
        _index = indexJson is { } d ? PbxCatalogIndex.Parse(d) : null;
        SetAdd(v => v with { Countries = _index?.Countries.Keys.ToList() ?? new List<string>() });
        await LoadCountryAsync(cc);

        // The PBX address is filled only when that read returns a value.
        if (Scope() is { } scope && await TryString(() => PbxTrunkApi.PbxStaticIpAsync(Api, scope)) is { } ip)
            SetAdd(v => v with { PbxAddress = ip });
    }

    private async Task LoadCountryAsync(string cc)
    {
        // Clears the old operators so the list shows as loading for the new country.
        SetAdd(v => v with { Country = cc, Operators = null, CatalogFailed = false });
        var path = PbxTrunkCatalog.CountryPath(_index, cc);
        var json = path == null ? null : await StaticAsync(path);
        // A reply for a country the user has since left is dropped.
        if (_addView?.Country != cc) return;
        var list = json is { } j ? PbxTrunkCatalog.Operators(j) : Array.Empty<PbxCatalogOperator>();
        // CatalogFailed is set only when a path existed but its fetch returned null; a country
        // with no path gives an empty list without the flag.
        SetAdd(v => v with { Operators = list, CatalogFailed = path != null && json == null });
    }

    private Task<JsonElement?> StaticAsync(string path)
        => Api.StaticJsonAsync(_hub.Host.Auth.Sessions.Brand.AdminWebBase.TrimEnd('/') + path);

    private static async Task<string?> TryString(Func<Task<string?>> f)
    {
        // Same rule as Try, for strings.
        try { return await f(); }
        catch (Exception e) when (e is not OperationCanceledException) { return null; }
    }

    /// <summary>Change the add view; it is drawn only while the wizard is open.</summary>
    private void SetAdd(Func<PmTrunkAddView, PmTrunkAddView> change)
    {
        // No-op when no wizard view exists; the view still changes while the wizard is closed but
        // is drawn only when open.
        if (_addView == null) return;
        _addView = change(_addView);
        if (_sub == Sub.Add) _add.Render(_addView);
    }

    private void Choose(PbxCatalogOperator? op)
    {
        // No operator means a blank manual form with port 5060 over udp; otherwise the form is
        // filled from the catalog entry.
        var form = op == null
            ? new PbxTrunkForm("", "", "5060", "udp", "", true, "", "", "", "",
                "off", "")
            : PbxTrunkForm.Of(op);
        // The second argument tells whether the operator supplied a host.
        _add.StartData(form, op?.Host != null);
        Protect(true);
        SetAdd(v => v with { Step = PmAddStep.Data, Operator = op, Register = form.Register, Error = null, ErrorField = null, Erased = false });
    }

    private void BackStep()
    {
        // Back only works from the Data step before the trunk is saved; after a save the wizard
        // returns to the form through FixData.
        if (_addView is not { Step: PmAddStep.Data, TrunkId: null }) return;
        _add.Wipe();
        Protect(false);
        SetAdd(v => v with { Step = PmAddStep.Provider, Error = null, ErrorField = null, Erased = false });
    }

    /// <summary>Save the form, adding the trunk or updating the one this wizard already saved, then start the check. A
    /// conflict re-reads the trunks.</summary>
    private async Task SaveAddAsync(PbxTrunkForm form, PbxSecret? password)
    {
        // A save while one is running is ignored, and its password wiped.
        if (_addView is not { Saving: false } view || Scope() is not { } scope)
        {
            password?.Wipe();
            return;
        }
        // Once the wizard has saved the trunk, a stored password may exist, so leaving the field
        // blank can pass.
        var problem = form.Problem(password != null, view.TrunkId != null);
        if (problem != null)
        {
            password?.Wipe();
            SetAdd(v => v with { ErrorField = problem, Error = "pmErrInvalidField" });
            return;
        }
        SetAdd(v => v with { Saving = true, Error = null, ErrorField = null });
        try
        {
            var existing = view.TrunkId;
            // The saved trunk is read fresh from status so the body is diffed against current
            // server state; if it has vanished, a new trunk is added.
            var based = existing == null ? null
                : PbxTrunkCanon.Parse((await Api.StatusAsync(scope)).Raw).Trunk(existing);
            var saved = based == null
                ? await Api.AddTrunkAsync(scope, form.Body(null), password)
                : await Api.UpdateTrunkAsync(scope, based.Id, form.Body(based), password);
            var (id, rev, at) = PbxTrunkModel.Saved(saved);
            // A save reply without an id keeps the id this wizard already had.
            id ??= view.TrunkId;
            _savedRev = rev;
            _savedAtMs = at;
            // Stays true once this wizard has added the trunk, even across later updates.
            _isNew = based == null || _isNew;
            Protect(false);
            SetAdd(v => v with { Saving = false, TrunkId = id, Step = PmAddStep.Check, Register = form.Register,
                Saved = PbxStep.Ok, Answers = PbxStep.Running, Registered = PbxStep.Running, FailKey = null,
                FixKey = null, AppliedAfter = null });
            _selected = id;
            // Reloads without redrawing the current page, then starts the registration check.
            await LoadAsync(() => { });
            StartCheck();
        }
        catch (PbxManageException e) when (e.Action == PbxErrorAction.CloseForm)
        {
            Revoke();
        }
        catch (PbxManageException e)
        {
            // A conflict shows the changed-elsewhere message and re-reads the trunks.
            SetAdd(v => v with { Saving = false, Error = e.Action == PbxErrorAction.ReloadCanon ? "pmErrChangedElsewhere" : e.Key,
                ErrorField = PbxTrunkForm.FieldOf(e) });
            if (e.Action == PbxErrorAction.ReloadCanon) await LoadAsync(() => { });
        }
        catch (Exception e) when (e is not OperationCanceledException)
        {
            SetAdd(v => v with { Saving = false, Error = "pmErrGeneric" });
        }
        finally { password?.Wipe(); }
    }

    private void StartCheck()
    {
        // Needs a saved trunk id; a new check cancels any earlier one.
        if (_addView is not { TrunkId: { } id } || Scope() is not { } scope) return;
        _checkCts?.Cancel();
        var cts = _checkCts = new CancellationTokenSource();
        var check = new PbxTrunkCheck(() => PbxTrunkApi.ProbeTrunkAsync(Api, scope, id, cts.Token),
            () => PbxTrunkApi.MachineTrunkAsync(Api, scope, id, cts.Token));
        check.Changed += () =>
        {
            // Changes reported after cancellation are ignored so a stale check cannot overwrite
            // the view.
            if (cts.IsCancellationRequested) return;
            SetAdd(v => v with { Answers = check.Answers, Registered = check.Registered, Applying = check.Applying,
                AppliedAfter = check.AppliedAfter, FailKey = check.FailKey, FailCode = check.FailCode, FixKey = check.FixKey });
        };
        _ = RunCheckAsync(check, _addView.Register, cts);
    }

    private async Task RunCheckAsync(PbxTrunkCheck check, bool register, CancellationTokenSource cts)
    {
        try
        {
            await check.RunAsync(_savedRev, register, cts.Token, _savedAtMs, _isNew);
            // Reloads the list after the check unless it was cancelled.
            if (!cts.IsCancellationRequested) await LoadAsync(() => { });
        }
        catch (OperationCanceledException) { }
        catch (PbxManageException e) when (e.Action == PbxErrorAction.CloseForm) { Revoke(); }
    }

    /// <summary>Back to the form over a saved trunk; the running check stops and nothing changes until the next Save.</summary>
    private void FixData()
    {
        // Stops the check and protects the screen again, since the form takes a password.
        _checkCts?.Cancel();
        Protect(true);
        SetAdd(v => v with { Step = PmAddStep.Data, Error = null, ErrorField = null });
    }

    private void AfterAdd(bool numbers = false, bool call = false)
    {
        var id = _addView?.TrunkId;
        // Does nothing until the wizard has saved a trunk.
        if (id == null) return;
        CloseSub();
        if (_selected != id) Select(id);
        if (numbers)
        {
            // Opens the numbers page with a new line already being added.
            OpenSub(Sub.Numbers);
            _numbers.StartAdding();
        }
        else if (call)
        {
            // Shows the card with the test-call prompt open.
            _callAsk = true;
            RenderCard();
        }
    }

    /// <summary>Switch the window's screen protection on or off, once per change.</summary>
    private void Protect(bool on)
    {
        // Repeated calls with the same state do nothing.
        if (_protected == on) return;
        _protected = on;
        PmSecureScreen.Protect(_host.Window(), on);
    }

    /// <summary>The edit form and a half-built trunk both erase their typed password when the app has been in the
    /// background that long.</summary>
    private void BackgroundWipe()
    {
        if (PmSecureScreen.AppActive())
        {
            _inactiveSince = null;
            return;
        }
        // The first inactive tick starts the clock; the erase happens on the first tick after
        // BackgroundWipe has passed, up to one five-second tick late.
        _inactiveSince ??= DateTime.UtcNow;
        if (DateTime.UtcNow - _inactiveSince < PbxTrunkModel.BackgroundWipe) return;
        // Only a form that still holds a password is wiped, and it is flagged so it can say so.
        if (_sub == Sub.Edit && _edit.HasPassword)
        {
            _edit.Wipe();
            _erased = true;
            Refresh();
        }
        if (_sub == Sub.Add && _add.HasPassword)
        {
            _add.Wipe();
            SetAdd(v => v with { Erased = true });
        }
    }

    private void Copy(string text)
    {
        // The toast appears only when the copy succeeded.
        if (PmSecureScreen.Copy(text)) _host.Toast(SsText.T("pmCopied"));
    }
}
