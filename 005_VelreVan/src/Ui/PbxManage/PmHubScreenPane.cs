/*
 * Builds and keeps up a per-location status screen: it fetches a self-serve context through the
 * hub, reads an overview for the current scope, and redraws two panels from an immutable view
 * record whenever state changes. ReloadAsync is the entry point. It clears cached scope and setup
 * state when the hub's location changes, fetches the context, asks about setup once, then calls
 * RefreshAsync. A DispatcherTimer calls RefreshAsync on each tick while the visible callback
 * returns true, and a generation counter drops results that a newer reload has overtaken. Compose
 * is static and rebuilds every child of both panels from the view and the action bundle alone.
 */
using VelreVan.Device;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Strings;
using VelreVan.Ui.SelfServe;
using VelreVan.UiModel;
using Garvora.UI.Controls;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Threading;

namespace VelreVan.Ui.PbxManage;

/// <summary>
/// The status hub. One pane per location: a small switcher, service lights onto
/// the detail screens, attention rows and a row of quick actions. It owns the STATE and RENDERS
/// declarative views; the host wires the actions and fetches.
/// </summary>
internal sealed class PmHubScreenPane
{
    public const string HeaderBack = "\uE72B";

    /// <summary>
    /// A lookup with no arguments goes through SsText.T; any arguments go through SsText.F, which
    /// fills them into the keyed text.
    /// </summary>
    public static readonly PbxText Text = new((key, args) => args.Length == 0 ? SsText.T(key) : SsText.F(key, args));

    private readonly PbxHub _hub;
    private readonly PmHubActions _actions;
    /// <summary>
    /// Runs on the dispatcher thread and only between the host's Start and Stop calls.
    /// </summary>
    private readonly DispatcherTimer _poll;

    /// <summary>
    /// Starts in Loading with no context or overview, so a Compose before the first reload shows
    /// only the progress bar.
    /// </summary>
    private PmHubView _view = new(PbxHubLoad.Loading, null, null, DateTimeOffset.UtcNow, null, null, false, false);
    /// <summary>
    /// The location id that _scope and _setupAsked belong to; ReloadAsync compares it with the
    /// hub's current id to detect a switch.
    /// </summary>
    private string _location;
    /// <summary>
    /// Filled lazily by Scope() and reset to null on a location change, so the next read builds a
    /// scope for the new location.
    /// </summary>
    private PbxScope _scope;
    private bool _setupAsked;
    /// <summary>
    /// Each ReloadAsync increments this counter. Async steps capture it before awaiting and drop
    /// their result if it has moved, so a slow fetch for an old location cannot overwrite a newer
    /// view. RefreshAsync captures it without incrementing, so overlapping refreshes within one
    /// reload may both render.
    /// </summary>
    private int _gen;

    public PmHubScreenPane(PbxHub hub, Action<PbxOpen> open, Action<string> why,
                           Action<string> toast, Func<bool> visible)
    {
        _hub = hub;
        // Retry maps to a full ReloadAsync and the day/night switch to SetClosedAsync, both
        // fire-and-forget; the other callbacks pass straight through to the caller and the hub.
        _actions = new PmHubActions(open, why, () => _ = ReloadAsync(), c => _ = SetClosedAsync(c, toast),
            hub.OpenConsole, hub.OpenWall, hub.SwitchPlace, hub.ConnectPlace);
        ListPart = new IdStack { Margin = new Thickness(16, 8, 16, 16) }.TestId(PhoneUiElements.Id(PhoneUiElement.PmHubView));
        CardPart = new StackPanel { Margin = new Thickness(16, 8, 16, 16) };
        _poll = new DispatcherTimer { Interval = PbxHubModel.PollInterval };
        // Ticks while the pane is hidden do nothing. A tick can start a refresh while an earlier
        // one is still awaiting.
        _poll.Tick += (_, _) => { if (visible()) _ = RefreshAsync(); };
    }

    /// <summary>The list part (switcher, lights, sections); hosts swap between the two parts.</summary>
    public StackPanel ListPart { get; }
    /// <summary>
    /// Receives the attention list and the quick actions; ListPart receives everything else.
    /// </summary>
    public StackPanel CardPart { get; }

    /// <summary>Fired when the Self-Serve context loads — lets the shell show its "Self-Serve" entry.</summary>
    public event Action ContextChanged;

    /// <summary>
    /// Both read the current view, so Ctx is set even when access is revoked, while Overview
    /// becomes null on a location change until the next successful read.
    /// </summary>
    public PhoneSsContext Ctx => _view.Ctx;
    public PbxOverview Overview => _view.Overview;

    public void Start() => _poll.Start();
    public void Stop() => _poll.Stop();

    /// <summary>Drop the cache on a location change, fetch again and rerun setup once per load.</summary>
    public async Task ReloadAsync()
    {
        // Incrementing first makes any reload or refresh already in flight see a different
        // generation and discard its result.
        var gen = ++_gen;
        // Only a location switch drops the scope, the setup flag and the cache. Reloading the same
        // location renders nothing here, so the last view stays on screen during the fetch.
        if (_hub.LocationId != _location)
        {
            _location = _hub.LocationId;
            _scope = null;
            _setupAsked = false;
            _hub.Host.PbxManage.Canon.Reset(_location);
            Render(_view with { Load = PbxHubLoad.Loading, Overview = null, SetupUnfinished = false });
        }
        var result = await _hub.FetchAsync();
        // A newer reload started while this fetch awaited; its result wins.
        if (gen != _gen) return;
        if (result is PhoneContextResult.Unavailable)
        {
            Render(_view with { Load = PbxHubLoad.Unavailable });
            return;
        }
        var ctx = result.ContextOrNull;
        // A missing context, or one without Read, shows the revoked message. The context is still
        // stored so Ctx and the ContextChanged listeners see it.
        if (ctx is null || !ctx.Has(PhoneSsCapability.Read))
        {
            Render(_view with { Load = PbxHubLoad.Revoked, Ctx = ctx });
            ContextChanged?.Invoke();
            return;
        }
        // Stored without rendering; the render in RefreshAsync shows the context, name and places
        // together with the overview.
        _view = _view with { Ctx = ctx, LocationName = _hub.LocationName, Places = Places() };
        ContextChanged?.Invoke();
        // Setup is awaited before the refresh so SetupUnfinished is already in the view when the
        // overview first renders.
        await LoadSetupOnceAsync(ctx);
        await RefreshAsync();
    }

    /// <summary>Re-read the account-defined state. Failure keeps the cached data.</summary>
    public async Task RefreshAsync()
    {
        var scope = Scope();
        // With no location or no context there is nothing to read, and the view is left untouched.
        if (scope is null || _view.Ctx is null) return;
        var gen = _gen;
        try
        {
            var overview = await _hub.Host.PbxManage.OverviewAsync(scope);
            if (gen != _gen) return;
            // Now is stamped at render time and later passed to Lights.
            Render(_view with { Load = PbxHubLoad.Ready, Overview = overview, Now = DateTimeOffset.UtcNow });
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            if (gen != _gen) return;
            // The Overview field is not touched, so the load state derived from the error is
            // rendered alongside the last cached overview.
            var load = PbxHubModel.LoadOf(ex);
            Render(_view with { Load = load });
            // The device link changed details — re-resolve so the shell's fault state is real.
            if (load == PbxHubLoad.Revoked) _hub.RefreshAsync();
        }
    }

    /// <summary>`PhoneSetup` flags unfinished setup — asked once per load, never as a block.</summary>
    private async Task LoadSetupOnceAsync(PhoneSsContext ctx)
    {
        // Asked at most once per location, and only for a context with Write; read-only users
        // never see the setup card.
        if (_setupAsked || !ctx.Has(PhoneSsCapability.Write)) return;
        if (Scope() is not { } scope) return;
        // Set before the await, so a reload during the read does not ask again, and a failed read
        // is not retried until the location changes.
        _setupAsked = true;
        try
        {
            var setup = await _hub.Host.PbxManage.SetupAsync(scope);
            // Stored without a render; ReloadAsync renders it through the RefreshAsync that
            // follows.
            _view = _view with { SetupUnfinished = PbxHubModel.SetupUnfinished(setup) };
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // A failed read keeps the setup card out of the way.
        }
    }

    /// <summary>Sets the day/night switch; a failure is reported as a toast.</summary>
    private async Task SetClosedAsync(bool closed, Action<string> toast)
    {
        // The busy flag drops further taps while a send is in flight; without a scope there is
        // nothing to send to.
        if (_view.DaynightBusy || Scope() is not { } scope) return;
        // Rendering busy turns the quick action off with the busy reason until the send finishes.
        Render(_view with { DaynightBusy = true });
        try
        {
            await _hub.Host.PbxManage.SendAsync("daynight.set", scope,
                new System.Text.Json.Nodes.JsonObject { ["closed"] = closed },
                null, null, null, null, true);
            toast(SsText.T("pmSaved"));
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            // DaynightMessage picks the message key from the exception, so every failure shows a
            // toast before any further handling.
            toast(SsText.T(PbxHubModel.DaynightMessage(ex)));
            // The device link changed details: re-resolve so the shell's fault state is the real one.
            if (ex is PbxManageException { Action: PbxErrorAction.CloseForm }) { Render(_view with { DaynightBusy = false, Load = PbxHubLoad.Revoked }); _hub.RefreshAsync(); return; }
        }
        // Reached on success or a non-CloseForm failure; busy is cleared without a render, and the
        // refresh's render shows it.
        _view = _view with { DaynightBusy = false };
        await RefreshAsync();
    }

    /// <summary>
    /// Built once from owner id, location id and Sub, then cached until the location changes. With
    /// no location it returns null and caches nothing.
    /// </summary>
    private PbxScope Scope()
    {
        if (_scope is not null) return _scope;
        var location = _hub.LocationId;
        return location is null ? null : _scope = PbxHubModel.Scope(_hub.OwnerId, location, _hub.Host.Sub);
    }

    // ---------------------------------------------------------------- places

    private List<PmHubPlace> Places()
    {
        var connector = _hub.Host.Connector;
        // A detached hub lists no places, so the header shows no switcher; otherwise there is one
        // entry per other connector line, marked when that line is revoked.
        return _hub.Detached
            ? []
            : connector.Others.Select(o => new PmHubPlace(PhoneDeviceConnector.LineKey(o), o.LocationId,
                                                          o.LocationName, connector.IsRevoked(o))).ToList();
    }

    // -------------------------------------------------------------- render

    private void Render(PmHubView v)
    {
        // Every visible state change goes through here, so _view always matches what the panels
        // show.
        _view = v;
        Compose(v, _actions, ListPart, CardPart);
    }

    /// <summary>Pure declarative composition: the view model into the two panels.</summary>
    public static void Compose(PmHubView v, PmHubActions a, Panel list, Panel card)
    {
        // Both panels are cleared first, so each call rebuilds from nothing; the early returns
        // below leave the card panel empty.
        list.Children.Clear(); card.Children.Clear();
        if (v.Load == PbxHubLoad.Loading)
        {
            list.Children.Add(new ProgressBar { IsIndeterminate = true, Height = 4 }.TestId("pm_hub_loading"));
            return;
        }
        if (v.Load == PbxHubLoad.Unavailable)
        {
            var stack = new IdStack();
            stack.Children.Add(Kit.Text(PhoneStrings.ManageUnavailable, "Garvora.Text.Body"));
            var retry = Kit.Button(PhoneStrings.Retry, true, "manage-retry", a.Retry);
            retry.Margin = new Thickness(0, 12, 0, 0);
            stack.Children.Add(retry);
            list.Children.Add(stack.TestId(PhoneUiElements.Id(PhoneUiElement.ManageUnavailable)));
            return;
        }
        // Revoked, a missing context or a missing overview all show the same revoked text, so even
        // Ready renders it until an overview exists.
        if (v.Load == PbxHubLoad.Revoked || v.Ctx is not { } ctx || v.Overview is not { } o)
        {
            list.Children.Add(Kit.Text(SsText.T("ssManageRevoked"), "Garvora.Text.Body").TestId("manage-revoked"));
            return;
        }
        // Every gated control takes its enabled state and reason key from this lookup, keyed by a
        // right name and judged against the context and overview.
        PbxElementState StateOf(string right) => PbxHubModel.State(right, ctx, o);
        var em = PbxHubModel.Empty(ctx, o);

        list.Children.Add(LocationHeader(v, a).TestId("pm_hub_location"));
        // A location still being prepared gets only the header and an order card; lights,
        // attention and actions are skipped.
        if (em.Preparing)
        {
            var prep = new StackPanel();
            prep.Children.Add(Kit.Text(SsText.T("ssProvTitle"), "Garvora.Text.Section"));
            prep.Children.Add(Kit.Caption(SsText.T(""), 4));
            prep.Children.Add(Action(SsText.T("pmHubOrderLink"), StateOf("more.billing"),
                                     "pm_hub_order", true, () => a.Open(new PbxOpen(PbxTarget.Order)), a.Why));
            list.Children.Add(Kit.Card(prep, 12).TestId("pm_hub_preparing"));
            return;   // no counters on resources that do not exist yet
        }
        if (v.SetupUnfinished)
            list.Children.Add(Kit.Card(Action(SsText.T("pmHubContinueSetup"), StateOf("more.wizard"),
                                              "pm_hub_setup_continue", true,
                                              () => a.Open(new PbxOpen(PbxTarget.Wizard)), a.Why), 12)
                                 .TestId("pm_hub_setup"));

        // ---- lights, one card ----
        var lights = PbxHubModel.Lights(o, Text, v.Now);
        var lightStack = new StackPanel();
        // An empty trunk or staff list replaces that light with a call to action. For example,
        // with NoTrunks set the trunks light becomes a connect-number button gated by the
        // add-trunk right.
        foreach (var light in lights)
        {
            if (light.Id is "trunks" && em.NoTrunks)
                lightStack.Children.Add(Action(SsText.T("pmHubConnectNumber"), StateOf("hub.quick.addTrunk"), "pm_hub_empty_trunks", true,
                                               () => a.Open(new PbxOpen(PbxTarget.TrunkAdd)), a.Why));
            else if (light.Id is "phones" && em.NoStaff)
                lightStack.Children.Add(Action(SsText.T("pmHubAddFirstStaff"), StateOf("hub.quick.addStaff"), "pm_hub_empty_staff", true,
                                               () => a.Open(new PbxOpen(PbxTarget.StaffAdd)), a.Why));
            else
                lightStack.Children.Add(LightRow(light, a.Retry));
        }
        var fresh = PbxHubModel.Freshness(o, Text);
        // The freshness caption appears only when Freshness returns text.
        if (fresh is not null) lightStack.Children.Add(Kit.Caption(fresh, 8).TestId("pm_hub_fresh"));
        list.Children.Add(Kit.Card(lightStack, 12).TestId("pm_hub_lights").A11yName(SsText.T("pmTrkState")));

        // ---- attention ----
        var attnStack = new IdStack();
        attnStack.Children.Add(Kit.Text(SsText.T("pmAttnTitle"), "Garvora.Text.Section"));
        // At most three attention rows are shown. The none caption appears only when there are no
        // rows and o.Failed is empty.
        var rows = PbxHubModel.Attention(o, Text, 3);
        if (rows.Count == 0 && o.Failed.Count == 0)
            attnStack.Children.Add(Kit.Caption(SsText.T("pmAttnNone"), 4).TestId("pm_hub_attention_none"));
        for (var i = 0; i < rows.Count; i++)
        {
            var row = rows[i];
            // The row index goes into the test id, and each row opens its own target.
            attnStack.Children.Add(Row(row.Text, null, row.Error ? PbxLevel.Error : PbxLevel.Warn,
                                       $"pm_hub_attention_{i}", () => a.Open(row.Open)));
        }
        var hidden = PbxHubModel.AttentionMore(o);
        // The hidden-row count, when above zero, becomes a link to the diagnostics screen.
        if (hidden > 0)
            attnStack.Children.Add(Kit.TextButton(SsText.F("pmAttnMore", ("n", hidden)), "pm_hub_attention_more",
                                                  () => a.Open(new PbxOpen(PbxTarget.Diag))));
        card.Children.Add(attnStack.TestId("pm_hub_attention"));

        // ---- quick actions: a single day switch edit ----
        var closed = PbxHubModel.ClosedNow(o);
        var daynightRight = StateOf("hub.daynight");
        // Checks run in order: a denied right wins with its own reason, then a send in flight,
        // then an unknown closed state. For example, with the right granted and ClosedNow null,
        // the switch is off with pmWhyUnknown.
        var daynight = !daynightRight.IsEnabled ? daynightRight
            : v.DaynightBusy ? PbxElementState.Off("pmWhyBusy")
            : closed is null ? PbxElementState.Off("pmWhyUnknown") : PbxElementState.Enabled;
        var adds = StateOf("hub.quick.addStaff");
        var trks = StateOf("hub.quick.addTrunk");
        var diag = StateOf("hub.quick.selftest");
        var qa = new IdStack { Margin = new Thickness(0, 16, 0, 0) };
        var qrow = new WrapPanel();
        // When closed is true the button reads open-now and sends closed = false; when it is false
        // or unknown it reads close-day and sends closed = true.
        qrow.Children.Add(Quick(SsText.T(closed == true ? "pmOpenNow" : "pmCloseDay"), daynight,
                                PhoneUiElements.Id(PhoneUiElement.PmHubDaynight), () => a.SetClosed(closed != true)));
        qrow.Children.Add(Quick(SsText.T("pmQuickAddStaff"), adds, PhoneUiElements.Id(PhoneUiElement.PmHubQuickAddStaff),
                                () => a.Open(new PbxOpen(PbxTarget.StaffAdd))));
        qrow.Children.Add(Quick(SsText.T("pmQuickAddTrunk"), trks, PhoneUiElements.Id(PhoneUiElement.PmHubQuickAddTrunk),
                                () => a.Open(new PbxOpen(PbxTarget.TrunkAdd))));
        qrow.Children.Add(Quick(SsText.T("pmDiagChainTitle"), diag, PhoneUiElements.Id(PhoneUiElement.PmHubQuickSelftest), () => a.Open(new PbxOpen(PbxTarget.DiagChain))));
        var adm = new IdStack { Orientation = Orientation.Horizontal };
        // Console and wall buttons appear only when their entries are visible for the context, are
        // always enabled, and are grouped only if at least one exists.
        if (PhoneSsEntry.PbxConsole.Visible(ctx))
            adm.Children.Add(Quick(SsText.T("brdConsoleTitle"), PbxElementState.Enabled, "pm_hub_console", a.OpenConsole));
        if (PhoneSsEntry.PbxWall.Visible(ctx))
            adm.Children.Add(Quick(SsText.T("brdWallTitle"), PbxElementState.Enabled, "pm_hub_wall", a.OpenWall));
        if (adm.Children.Count > 0) qrow.Children.Add(adm.TestId(PhoneUiElements.Id(PhoneUiElement.PmHubQuickBoard)));
        qa.Children.Add(qrow);
        // Reason lines for the four gated quick actions are deduplicated, and OfType drops null
        // reasons. If add-staff and add-trunk are denied with the same key, one line appears.
        foreach (var why in new[] { daynight, adds, trks, diag }.Select(x => x.Why).OfType<string>().Distinct())
            qa.Children.Add(WhyLine(why, a.Why));
        card.Children.Add(qa.TestId("pm_hub_quick").A11yName(SsText.T("brdActionsTitle")));

        // ---- sections (Action-gated -> disabled with the reason) ----
        var sections = new IdStack { Margin = new Thickness(0, 12, 0, 0) };
        // An enabled section shows its count; a disabled one shows its translated reason instead,
        // or nothing when it has none. Any target outside the four named ones gets the diagnostics
        // title.
        foreach (var s in PbxHubModel.Sections(o, Text))
        {
            var state = StateOf(s.Right);
            var title = SsText.T(s.Target switch
            {
                PbxTarget.Staff => "pmStaffTitle", PbxTarget.Trunks => "pmTrunksTitle",
                PbxTarget.Routes => "pmRoutesTitle", PbxTarget.Rules => "pmRulesTitle",
                _ => "pmDiagTitle"
            });
            var target = s.Target;
            sections.Children.Add(Nav(title,
                state.IsEnabled ? s.Count : state.Why is { } w ? SsText.T(w) : null,
                state, $"pm_hub_section_{target.ToString().ToLowerInvariant()}",
                () => a.Open(new PbxOpen(target, null)), a.Why));
        }
        list.Children.Add(sections.TestId("pm_hub_sections").A11yName(SsText.T("ssManageTitle")));

        // ---- more ----
        var more = new IdStack { Margin = new Thickness(0, 12, 0, 0) };
        more.Children.Add(Kit.Text(SsText.T("pmMoreTitle"), "Garvora.Text.Section"));
        // These rows carry a subtitle only while disabled, and the subtitle is the reason.
        more.Children.Add(Nav(SsText.T("ssWizardTitle"), WhyText(StateOf("more.wizard")), StateOf("more.wizard"),
                              PhoneUiElements.Id(PhoneUiElement.PmMoreWizard), () => a.Open(new PbxOpen(PbxTarget.Wizard)), a.Why));
        more.Children.Add(Nav(SsText.T("ssMoneyTitle"), WhyText(StateOf("more.billing")), StateOf("more.billing"),
                              PhoneUiElements.Id(PhoneUiElement.PmMoreBilling), () => a.Open(new PbxOpen(PbxTarget.Billing)), a.Why));
        more.Children.Add(Nav(SsText.T("pmMoreWebAdmin"), WhyText(StateOf("more.webAdmin")), StateOf("more.webAdmin"),
                              PhoneUiElements.Id(PhoneUiElement.PmMoreWebAdmin), () => a.Open(new PbxOpen(PbxTarget.WebAdmin)), a.Why));
        list.Children.Add(more.TestId("pm_hub_more"));
    }

    /// <summary>The location name large, then the place switcher when other places exist.</summary>
    private static FrameworkElement LocationHeader(PmHubView v, PmHubActions a)
    {
        var dock = new IdStack();
        // A missing location name shows as an empty title rather than failing.
        dock.Children.Add(Kit.Text(v.LocationName ?? "", "Garvora.Text.Title"));
        if (v.Places is { Count: > 0 })
        {
            // The button's own action is empty; the Click handler added below opens the menu.
            var switcher = Kit.TextButton(SsText.T("pmHubSwitchLocation"), "pm_hub_switch", () => { });
            switcher.Margin = new Thickness(-14, 0, 0, 0);
            var menu = new ContextMenu { PlacementTarget = switcher, Placement = PlacementMode.Bottom };
            foreach (var place in v.Places)
            {
                // Revoked places keep their entry but carry the device-disabled suffix.
                var item = new MenuItem { Header = place.Revoked ? $"{place.Name} · {PhoneStrings.BrdPlacesDeviceDisabled}" : place.Name };
                item.TestId("pm_hub_place_" + place.LocationId);
                // Switching passes the line key, not the location id, which only feeds the test
                // id.
                var key = place.Key;
                item.Click += (_, _) => a.SwitchPlace(key);
                menu.Items.Add(item);
            }
            // Connecting another place is always the last menu entry.
            var another = new MenuItem { Header = PhoneStrings.ConnectAnotherPlace };
            another.TestId("pm_hub_place_another"); another.Click += (_, _) => a.ConnectAnother();
            menu.Items.Add(another);
            switcher.ContextMenu = menu;
            // The first click opens the menu.
            switcher.Click += (_, _) => menu.IsOpen = true;
            dock.Children.Add(switcher);
        }
        return dock;
    }

    private static FrameworkElement LightRow(PbxLight light, Action retry)
    {
        // Any id other than pbx, trunks or phones gets the inbound title.
        var title = SsText.T(light.Id switch
        {
            "pbx" => "pmLightPbx", "trunks" => "pmLightTrunks",
            "phones" => "pmLightPhones", _ => "pmLightInbound"
        });
        var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        text.Children.Add(Kit.Caption(title));
        text.Children.Add(Kit.Text(light.Text, "Garvora.Text.Body"));
        if (light.Detail is not null) text.Children.Add(Kit.Caption(light.Detail));
        // Three columns: the dot, the text taking the remaining width, and an optional retry
        // button.
        var dock = new Grid { Margin = new Thickness(0, 6, 0, 6) };
        dock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        dock.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        dock.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        var dot = Dot(light.Level);
        dot.Margin = new Thickness(0, 4, 12, 0); dot.VerticalAlignment = VerticalAlignment.Top;
        dock.Children.Add(dot);
        Grid.SetColumn(text, 1);
        dock.Children.Add(text);
        // Only an Unknown level offers retry, and retry is the pane's full reload.
        if (light.Level == PbxLevel.Unknown)
        {
            var retryButton = Kit.TextButton(SsText.T("pmRetry"), "pm_hub_light_retry_" + light.Id, retry);
            retryButton.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(retryButton, 2);
            dock.Children.Add(retryButton);
        }
        // Announced with the level, never as colour alone.
        var announced = string.Join(", ", new[] { title, light.Text, light.Detail }.Where(x => !string.IsNullOrEmpty(x)));
        // Focusable so keyboard and screen-reader users can reach each light. The item status is
        // the level name in lower case, for example "warn".
        var border = new IdBorder { Child = dock, Focusable = true }.TestId("pm_hub_light_" + light.Id);
        AutomationProperties.SetName(border, announced);
        AutomationProperties.SetItemStatus(border, light.Level.ToString().ToLowerInvariant());
        return border;
    }

    /// <summary>
    /// Unknown, and any level not listed, draws grey.
    /// </summary>
    private static Ellipse Dot(PbxLevel level) =>
        new() { Width = 12, Height = 12, Fill = level switch
        {
            PbxLevel.Ok => Kit.Green, PbxLevel.Warn => Kit.Amber,
            PbxLevel.Error => Kit.Red, _ => Kit.Gray
        } };

    private static Button Row(string title, string subtitle, PbxLevel level, string testId, Action open)
    {
        var b = Kit.NavRow(title, subtitle, testId, open);
        // The dot is added only when NavRow's content is a DockPanel, inserted first and docked
        // left ahead of the title.
        if (b.Content is DockPanel dock)
        {
            var dot = Dot(level);
            dot.Margin = new Thickness(0, 0, 12, 0); dot.VerticalAlignment = VerticalAlignment.Center;
            DockPanel.SetDock(dot, Dock.Left);
            dock.Children.Insert(0, dot);
        }
        return b;
    }

    private static Button Nav(string title, string subtitle, PbxElementState state, string testId, Action open, Action<string> why)
    {
        // The row stays clickable when disabled, so a click reports the reason key instead of
        // opening; with no reason it does nothing.
        var b = Kit.NavRow(title, subtitle, testId, () => { if (state.IsEnabled) open(); else if (state.Why is { } key) why(key); });
        Grey(b, state);
        return b;
    }

    /// <summary>An action button; when disabled it is greyed and followed by its reason.</summary>
    private static FrameworkElement Action(string label, PbxElementState state, string testId, bool primary, Action open, Action<string> why)
    {
        // Primary styling is kept only while enabled, so a disabled primary action is drawn as a
        // plain button.
        var b = Kit.Button(label, primary && state.IsEnabled, testId, open);
        b.Margin = new Thickness(0, 8, 0, 0);
        // Enabled actions are returned bare; disabled ones are wrapped together with their reason
        // line.
        if (state.IsEnabled) return b;
        Grey(b, state);
        var stack = new StackPanel();
        stack.Children.Add(b);
        if (state.Why is { } key) stack.Children.Add(WhyLine(key, why));
        return stack;
    }

    private static Button Quick(string label, PbxElementState state, string testId, Action act)
    {
        // Never primary; Grey disables it when the state is off.
        var b = Kit.Button(label, false, testId, act);
        b.Margin = new Thickness(0, 4, 8, 4);
        Grey(b, state);
        return b;
    }

    /// <summary>Disabled navigation: visibly grey + the reason as a tooltip.</summary>
    private static void Grey(Button b, PbxElementState state)
    {
        if (state.IsEnabled) return;
        var why = state.Why is { } key ? SsText.T(key) : null;
        // The whole row button participates; the inline why line says the reason as text too.
        if (b.Content is DockPanel) b.Opacity = 0.55; else { b.IsEnabled = false; ToolTipService.SetShowOnDisabled(b, true); }
        if (why is not null) { b.ToolTip = why; AutomationProperties.SetHelpText(b, why); }
    }

    private static Button WhyLine(string key, Action<string> why)
    {
        // The test id is derived from the reason key, and clicking hands that key to the why
        // callback.
        var b = Kit.TextButton(SsText.T(key), "pm_hub_why_" + key, () => why(key));
        b.HorizontalContentAlignment = HorizontalAlignment.Left;
        // Plain string content is swapped for a wrapping TextBlock so long reasons wrap instead of
        // being clipped.
        if (b.Content is string text) b.Content = new TextBlock { Text = text, TextWrapping = TextWrapping.Wrap };
        b.Padding = new Thickness(0, 4, 0, 4);
        b.SetResourceReference(Control.ForegroundProperty, "Garvora.Brand.TextMuted.Brush");
        return b;
    }

    /// <summary>
    /// Returns null when enabled or when no reason is given; otherwise the translated reason.
    /// </summary>
    private static string WhyText(PbxElementState st) => st.IsEnabled || st.Why is not { } k ? null : SsText.T(k);
}
