/*
 * Hosts PBX management in a two-pane window whose root page is the hub pane. Open routes each
 * PbxOpen target: it first applies the billing gate, then tries a native page, and otherwise sends
 * the request to the manage web, the order flow or the admin site. Native sections are created
 * lazily on first use and cached. Popped notifies them when the user goes back. They are wiped
 * when the window closes, and also wiped and dropped when the hub location changes. A context that
 * is not native closes this window and reopens management through the hub.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using VelreVan.Device;
using VelreVan.Manage.Pbx;
using VelreVan.SelfServe;
using VelreVan.Ui.SelfServe;
using Garvora.UI.Controls;

namespace VelreVan.Ui.PbxManage;

internal sealed class PbxManageWindow : SsWindow
{
    PmHubScreenPane HubPane;
    readonly PmTwoPane _panes = new();
    /// <summary>
    /// This is the location the cached sections were built for, and OnHubChanged compares it with
    /// the hub's location.
    /// </summary>
    string _location;
    DateTime _activatedAt;
    /// <summary>
    /// This flag is set once a close-and-reopen has been scheduled, so later ContextChanged events
    /// don't queue another one.
    /// </summary>
    bool _swapped;
    PmStaffSection _staff;
    PmTrunkSection _trunks;
    PmRouteSection _routes;
    PmRulesSection _rules;
    PmSetupStore _setup;
    PbxWizardScreenPane _wizard;
    PmDeskPage _wizardPage;
    PmDiagSection _diag;

    public PbxManageWindow(PbxHub hub)
        : base(hub, SsText.T("ssManageTitle"), 980, 720)
    {
        // The window is fitted to the work area minus a 32-pixel margin, but never below its
        // minimum size. For example, a work area 900 wide gives min(980, max(MinWidth, 868)),
        // which is 868 when MinWidth is smaller.
        var work = SystemParameters.WorkArea;
        Width = Math.Min(Width, Math.Max(MinWidth, work.Width - 32));
        Height = Math.Min(Height, Math.Max(MinHeight, work.Height - 32));
        Scaffold.Content = _panes.TestId("pbx.manage.screen");
        Scaffold.BackCommand = new SsCommand(GoBack);
        _panes.TitleChanged += t => Scaffold.Title = t;
        // The wizard store reloads only when going back lands on the wizard page from a page above
        // it. The wizard stops when its own page is the one popped.
        _panes.Popped += page =>
        {
            _staff?.OnBack();
            _trunks?.OnBack(page);
            _routes?.OnBack(page);
            if (_wizardPage is not null && _panes.Top == _wizardPage && page != _wizardPage)
                _setup?.ReloadAsync();
            if (page == _wizardPage) _wizard?.Stop();
            _diag?.OnBack(page);
        };
        KeyDown += (_, e) =>
        {
            // Escape goes back only when nothing else has handled it, the window itself is the
            // source, and no modifier keys are held.
            if (e.Handled || e.OriginalSource != this || e.Key != System.Windows.Input.Key.Escape
                || System.Windows.Input.Keyboard.Modifiers != System.Windows.Input.ModifierKeys.None)
                return;
            e.Handled = true;
            GoBack();
        };
        HubPane = new PmHubScreenPane(hub, Open, o => _ = ShowWhyAsync(o), Toast,
            () => IsVisible && WindowState != WindowState.Minimized);
        HubPane.ContextChanged += OnContextChanged;
        _panes.Reset(new PmDeskPage(SsText.T("ssManageTitle"), HubPane.ListPart, HubPane.CardPart));
        _location = hub.LocationId;
        Loaded += (_, _) =>
        {
            Hub.Changed += OnHubChanged;
            HubPane.Start();
            _ = HubPane.ReloadAsync();
        };
        Closed += (_, _) =>
        {
            Hub.Changed -= OnHubChanged;
            HubPane.Stop();
            // PBX data and setup wizard state wipe when the window closes.
            _staff?.Wipe();
            _trunks?.Wipe();
            _routes?.Wipe();
            _rules?.Wipe();
            _wizard?.Stop();
            _setup?.Wipe();
            _diag?.Wipe();
        };
        Activated += (_, _) =>
        {
            // Activation reloads are skipped before the window has loaded and within 5 seconds of
            // the previous one.
            if (!IsLoaded || DateTime.UtcNow - _activatedAt < TimeSpan.FromSeconds(5)) return;
            _activatedAt = DateTime.UtcNow;
            _ = HubPane.ReloadAsync();
        };
    }

    public PmTwoPane Panes => _panes;

    public void Push(PmDeskPage page) => _panes.Push(page);

    public void ShowCard(UIElement card) => _panes.ShowCard(card);

    public void GoBack()
    {
        // When the panes report they could not go back, the window closes instead.
        if (!_panes.Back()) Close();
    }

    void Open(PbxOpen open)
    {
        var ctx = HubPane.Ctx;
        var billing = PbxHubModel.State("more.billing", ctx, HubPane.Overview);
        // Billing is checked before any routing. If it is disabled with no Why key, the request is
        // dropped without a message.
        if (open.Target == PbxTarget.Billing && !billing.IsEnabled)
        {
            if (billing.Why is { } why) _ = ShowWhyAsync(why);
            return;
        }
        if (NativePage(open) is { } page)
        {
            _panes.Push(page);
            return;
        }
        // Invite capability counts as absent when there is no context. A destination that matches
        // none of the cases does nothing.
        switch (PbxHubModel.Dest(open, ctx?.Has(PhoneSsCapability.Invite) ?? false))
        {
            case PbxHubDest.Web web:
                Hub.OpenManageWeb(web.Purpose, web.Section);
                break;
            case PbxHubDest.Order:
                Hub.OpenOrder();
                break;
            case PbxHubDest.Browser browser:
                OpenAdmin(browser.Path);
                break;
        }
    }

    /// <summary>
    /// For Staff, an OperatorId becomes the main id and ObjectId moves to the third argument.
    /// Without one, ObjectId is the main id and the third argument is null. All three diagnostics
    /// targets share one section.
    /// </summary>
    PmDeskPage NativePage(PbxOpen open) => open.Target switch
    {
        PbxTarget.Staff => Staff().Page(open.OperatorId ?? open.ObjectId, false, open.OperatorId != null ? open.ObjectId : null),
        PbxTarget.StaffAdd => Staff().Page(null, true, null),
        PbxTarget.Trunks => Trunks().Page(open.ObjectId, false),
        PbxTarget.TrunkAdd => Trunks().Page(null, true),
        PbxTarget.Routes => Routes().Page(open.ObjectId, false),
        PbxTarget.RouteCheck => Routes().Page(open.ObjectId, true),
        PbxTarget.Rules => Rules().Page(PbxRulesModel.CardOf(open.ObjectId)),
        PbxTarget.DiagServer or PbxTarget.Diag or PbxTarget.DiagChain => Diag().Page(open.Target),
        PbxTarget.Wizard => WizardPage(),
        _ => null,
    };

    PmStaffSection Staff() => _staff ??= new PmStaffSection(Hub, () => HubPane.Ctx, () => HubPane.Overview, new PmStaffHost(
        p => _panes.Push(p), GoBack, c => _panes.ShowCard(c),
        o => _ = ShowWhyAsync(o), Toast, OpenAdmin, Open, () => _ = HubPane.ReloadAsync()));

    PmTrunkSection Trunks() => _trunks ??= new PmTrunkSection(Hub, () => HubPane.Ctx, () => HubPane.Overview,
        new PmTrunkHost(p => _panes.Push(p), GoBack, c => _panes.ShowCard(c),
            o => _ = ShowWhyAsync(o), Toast, OpenAdmin, PbxHub.OpenExternal, Open, () => this, () => _ = HubPane.ReloadAsync()));

    PmRulesSection Rules() => _rules ??= new PmRulesSection(Hub, () => HubPane.Ctx, () => HubPane.Overview,
        new PmRulesHost(c => _panes.ShowCard(c), o => _ = ShowWhyAsync(o), Toast, OpenAdmin,
            Open, () => _ = HubPane.ReloadAsync()));

    /// <summary>
    /// The store and wizard are reused, but each call resets the wizard and builds a new page
    /// object, so the identity checks against _wizardPage refer to the latest page.
    /// </summary>
    PmDeskPage WizardPage()
    {
        _setup ??= NewSetupStore();
        if (_wizard is null)
        {
            _wizard = new PbxWizardScreenPane(_setup, new PmWizardHost(
                o => _ = ShowWhyAsync(o), Toast, OpenAdmin, Open, GoBack,
                () => _ = HubPane.ReloadAsync(), () => IsVisible && WindowState != WindowState.Minimized,
                () => Hub.Host.Connector.Lines.Any(l => l.LocationId == Hub.LocationId),
                Hub.ConnectPlace));
        }
        _wizard.Reset();
        _wizardPage = new PmDeskPage(SsText.T("ssWizardTitle"), _wizard.ListPart, _wizard.CardPart);
        _wizard.Render();
        _ = _setup.ReloadAsync();
        return _wizardPage;
    }

    PmSetupStore NewSetupStore()
    {
        var setup = new PmSetupStore(Hub, () => HubPane.Ctx, () => HubPane.Overview);
        // The null-conditional is needed because the store is created before the wizard that
        // renders it.
        setup.Changed += () => _wizard?.Render();
        setup.Message += key => Toast(SsText.T(key));
        setup.Revoked += () => _ = HubPane.ReloadAsync();
        return setup;
    }

    public void Navigate(PbxOpen open) => Open(open);

    public void OpenWizard()
    {
        // If the wizard is already on top, it is only reloaded, so a second copy is not pushed.
        if (_wizardPage is not null && _panes.Top == _wizardPage)
        {
            _ = _setup?.ReloadAsync();
            return;
        }
        Open(new PbxOpen(PbxTarget.Wizard, null, null));
    }

    PmDiagSection Diag() => _diag ??= new PmDiagSection(Hub, () => HubPane.Ctx, () => HubPane.Overview,
        new PmDiagHost(() => _panes.Top, c => _panes.ShowCard(c),
            o => _ = ShowWhyAsync(o), OpenAdmin, Open, () => _ = HubPane.ReloadAsync(), ThisPhone));

    void ThisPhone()
    {
        if (Hub.Shell is { } shell)
        {
            CallHelpPage.Open(shell);
            (Window.GetWindow(shell) as PhoneWindow)?.BringToFront();
            return;
        }
        (Owner as PhoneWindow)?.BringToFront();
    }

    PmRouteSection Routes() => _routes ??= new PmRouteSection(Hub, () => HubPane.Ctx, () => HubPane.Overview,
        new PmRouteHost(() => _panes.Top, c => _panes.ShowCard(c),
            o => _ = ShowWhyAsync(o), Toast, OpenAdmin, Open, () => _ = HubPane.ReloadAsync()));

    /// <summary>
    /// The URL is the admin base with any trailing slash removed, then the current language, then
    /// the path. For a language "en" and a path "/telephony", it ends in "/en/telephony".
    /// </summary>
    void OpenAdmin(string path) => PbxHub.OpenExternal(
        $"{Hub.Host.Auth.Sessions.Brand.AdminWebBase.TrimEnd('/')}/{Garvora.UI.Localization.GarvoraLanguage.Current}{path}");

    async Task ShowWhyAsync(string key)
    {
        // Only the web-only reason offers to open the admin telephony page. Any other key gets a
        // plain alert.
        if (key == "pmWhyWebOnly")
        {
            if (await GarvoraDialogs.ShowAsync(Scaffold, new GarvoraDialog
            {
                Title = SsText.T("pmWhyTitle"),
                Content = GarvoraDialogs.Message(SsText.T(key)),
                PrimaryText = SsText.T("pmOpenWeb"),
            }.TestId("pm_hub_why"))) OpenAdmin("/telephony");
        }
        else
        {
            await GarvoraDialogs.AlertAsync(Scaffold, SsText.T("pmWhyTitle"),
                SsText.T(key), "pm_hub_why");
        }
    }

    void OnContextChanged()
    {
        if (_swapped) return;
        var ctx = HubPane.Ctx;
        if (ctx is null || PbxHubModel.Native(ctx)) return;
        _swapped = true;
        // Closing and reopening is deferred to Background priority on the dispatcher, so it runs
        // after the current handler returns instead of inside it.
        Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Background, () =>
        {
            Close();
            Hub.OpenManage();
        });
    }

    void OnHubChanged()
    {
        // On a location change, every section is wiped and set to null so the next open rebuilds
        // it for the new location. The panes then return to the hub root and the hub reloads.
        if (Hub.LocationId == _location) return;
        _location = Hub.LocationId;
        _staff?.Wipe(); _staff = null;
        _trunks?.Wipe(); _trunks = null;
        _routes?.Wipe(); _routes = null;
        _rules?.Wipe(); _rules = null;
        _wizard?.Stop(); _wizard = null; _wizardPage = null;
        _setup?.Wipe(); _setup = null;
        _diag?.Wipe(); _diag = null;
        _panes.Reset(new PmDeskPage(SsText.T("ssManageTitle"), HubPane.ListPart, HubPane.CardPart));
        _ = HubPane.ReloadAsync();
    }
}
