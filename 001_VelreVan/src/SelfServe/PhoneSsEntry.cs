using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.SelfServe;

// The catalogue pattern of OnboardingFeature.cs, grown past flat: two axes. A screen is
// the WHERE; an entry is the LENGTH and gating inside a screen. One resolver, no branching: every
// screen asks its context for the rows that are true now, and every entry's `Visible` predicate
// is exactly four reads of that context — kind, then flag, then needs, then route/commerce —
// followed by the PBX-state clause. Entries are singletons; classified by identity, never by
// numeric range.
public sealed class PhoneSsEntry {
    /// <summary>
    /// Stands in for a missing tenant kind, so a null Kind is matched against entries that list
    /// this id. It must never collide with a real kind id.
    /// </summary>
    public const string SignedOut = "signedOut";

    /// <summary>
    /// Sign-in and the employer code have no flag, so they stay reachable even when registration is
    /// closed. Creating a company needs RegistrationOpen.
    /// </summary>
    public static readonly PhoneSsEntry StartSignIn = new("start.signIn", PhoneSsScreen.Start, [SignedOut], [], null, null, [], "ssStartSignIn");
    public static readonly PhoneSsEntry StartCreateCompany = new("start.createCompany", PhoneSsScreen.Start, [SignedOut], [], null, PhoneSsFlag.RegistrationOpen, [], "ssStartCreate");
    public static readonly PhoneSsEntry StartEmployerCode = new("start.employerCode", PhoneSsScreen.Start, [SignedOut], [], null, null, [], "ssStartEmployerCode");

    // ---- signup ------------------------------------------------------------------------------
    public static readonly PhoneSsEntry SignupCompany = new("signup.company", PhoneSsScreen.Signup, [SignedOut], [], null, PhoneSsFlag.RegistrationOpen, [], "ssCompanyTitle");
    /// <summary>
    /// Every signup row except Creating is gated by RegistrationOpen, so closing registration
    /// empties the signed-out half of the Signup screen.
    /// </summary>
    public static readonly PhoneSsEntry SignupAccount = new("signup.account", PhoneSsScreen.Signup, [SignedOut], [], null, PhoneSsFlag.RegistrationOpen, [], "ssAccountStepTitle");
    // Signed out already has account, device and a live cloud session: with only this row a lost
    // confirm leg is resumable and a reinstall is not. Owner is listed because the no-cache
    // restore signals the exact state being fixed.
    public static readonly PhoneSsEntry SignupConfirmEmail = new("signup.confirmEmail", PhoneSsScreen.Signup, [SignedOut, "owner"], [], null, PhoneSsFlag.RegistrationOpen, [], "ssConfirmTitle");
    /// <summary>
    /// Owner only and with no flag: once the company exists, the creating step stays visible even
    /// if registration is later closed.
    /// </summary>
    public static readonly PhoneSsEntry SignupCreating = new("signup.creating", PhoneSsScreen.Signup, ["owner"], [], null, null, [], "ssCreatingTitle");

    // The RESOLVER completion rows live on ENTRY screens (Home/Start), never on the flow: the first
    // /v2/me re-resolution rehosts onto Home, so a flow-screen row leaves the wizard.
    public static readonly PhoneSsEntry SignupContinueSetup = new("signup.continueSetup", PhoneSsScreen.Start, ["owner"], [], null, null, [], "ssContinueSetup");
    /// <summary>
    /// Staff and device share this row. A device kind never reaches the Pbx or Order rows, whose
    /// kind lists omit it.
    /// </summary>
    public static readonly PhoneSsEntry SignupWaitEmployer = new("signup.waitEmployer", PhoneSsScreen.Start, ["staff", "device"], [], null, null, [], "ssWaitEmployer");

    // ---- the PBX state machine on Home -------------------------------------------------------
    public static readonly PhoneSsEntry PbxCard = new("pbx.card", PhoneSsScreen.Home, ["owner", "staff"], [PhoneSsCapability.Read], null, null, [], "ssPbxCardTitle");
    /// <summary>
    /// Only the Active state admits setup. The empty-set rule below would make this row visible in
    /// every state, so removing Active widens it.
    /// </summary>
    public static readonly PhoneSsEntry PbxSetup = new("pbx.setup", PhoneSsScreen.Home, ["owner", "staff"], [PhoneSsCapability.Write], null, null, [PhoneSsPbxState.Active], "ssSetupCta");
    /// <summary>
    /// Ordered is included so an order another device started can be followed from Home before it
    /// goes live.
    /// </summary>
    public static readonly PhoneSsEntry PbxManage = new("pbx.manage", PhoneSsScreen.Home, ["owner", "staff"], [PhoneSsCapability.Read], null, null, [PhoneSsPbxState.Ordered, PhoneSsPbxState.Active, PhoneSsPbxState.Suspended], "ssManageTitle");
    // Both LAUNCH the dispatch provider.
    public static readonly PhoneSsEntry PbxWall = new("pbx.wall", PhoneSsScreen.Home, ["owner", "staff"], [PhoneSsCapability.Board], null, null, [PhoneSsPbxState.Active, PhoneSsPbxState.Suspended], "brdWallTitle");
    /// <summary>
    /// Wall and console share the Board need and the state set. Suspended keeps them reachable
    /// while the PBX is paused.
    /// </summary>
    public static readonly PhoneSsEntry PbxConsole = new("pbx.console", PhoneSsScreen.Home, ["owner", "staff"], [PhoneSsCapability.Board], null, null, [PhoneSsPbxState.Active, PhoneSsPbxState.Suspended], "brdConsoleTitle");

    // ---- the Order route subtree (ONE OR MANY — explicit flow selection) ---------------------
    // Box Prospect is the gap the entry predicate closes: a quote-accepted order is otherwise
    // invisible on Home. Box Active is a FORCE-ORDER resolution — the gateway refuses a second
    // active order per tenant, yet Home shows PBX active whenever a VM already exists (an exited
    // employee or a freed seat) — so an active tenant must re-enter Manage's provision-more leg
    // and THEN choose to FORCE, never meet this leg at the door. An in-flight state
    // (Proceeding/Provisioning/Running) NEVER admits an entry: the read model carries no
    // quote-vs-activate stage, so offering a leg there would offer a purchase that looks capable
    // of starting while it is already in flight.
    public static readonly PhoneSsEntry OrderOffer = new("order.offer", PhoneSsScreen.Order, ["owner"], [PhoneSsCapability.Order], null, null, [PhoneSsPbxState.None, PhoneSsPbxState.Prospect, PhoneSsPbxState.Ended], "ssOfferTitle");
    /// <summary>
    /// Same state set as OrderOffer plus the Quote route. The route is commercial when its
    /// Commercial bit is set, and then it also needs the commerce CTA switch.
    /// </summary>
    public static readonly PhoneSsEntry OrderQuote = new("order.quote", PhoneSsScreen.Order, ["owner"], [PhoneSsCapability.Order], PhoneSsCommerceRoute.Quote, null, [PhoneSsPbxState.None, PhoneSsPbxState.Prospect, PhoneSsPbxState.Ended], "ssQuoteTitle");
    /// <summary>
    /// No state clause, so top-up is reachable in any state, including in-flight ones, as long as
    /// the Checkout route is granted.
    /// </summary>
    public static readonly PhoneSsEntry OrderTopUp = new("order.topUp", PhoneSsScreen.Checkout, ["owner"], [PhoneSsCapability.Order], PhoneSsCommerceRoute.Checkout, null, [], "ssTopUpTitle");
    public static readonly PhoneSsEntry OrderInvoice = new("order.invoice", PhoneSsScreen.Checkout, ["owner"], [PhoneSsCapability.Order], PhoneSsCommerceRoute.Invoice, null, [], "ssInvoiceCta");
    /// <summary>
    /// The only Order row with neither a route nor a state gate. Kind plus the Order capability is
    /// enough.
    /// </summary>
    public static readonly PhoneSsEntry OrderIap = new("order.iap", PhoneSsScreen.Order, ["owner"], [PhoneSsCapability.Order], null, null, [], "ssIapTitle");
    // Admitted from Prospect (quote accepted → activate) and Ordered (the activate leg of an
    // order another device started).
    public static readonly PhoneSsEntry OrderPayment = new("order.payment", PhoneSsScreen.Order, ["owner"], [PhoneSsCapability.Order], null, null, [PhoneSsPbxState.Prospect, PhoneSsPbxState.Ordered], "ssPaymentTitle");
    // Re-entrant through Ordered: an activation FAILURE offers Retry onto Payment instead of
    // parking on a spinner.
    public static readonly PhoneSsEntry OrderProvisioning = new("order.provisioning", PhoneSsScreen.Order, ["owner", "staff"], [PhoneSsCapability.Read], null, null, [PhoneSsPbxState.Ordered], "ssProvTitle");
    /// <summary>
    /// Billing history has no state clause, so it stays visible after a tenant Ends, as long as the
    /// route is granted.
    /// </summary>
    public static readonly PhoneSsEntry OrderHistory = new("order.history", PhoneSsScreen.Order, ["owner"], [PhoneSsCapability.Order], PhoneSsCommerceRoute.BillingHistory, null, [], "ssHistoryTitle");

    // ---- the telephony wizard and the live screen (LAUNCH-CARD row) --------------------------
    public static readonly PhoneSsEntry ManageWizard = new("manage.wizard", PhoneSsScreen.Manage, ["owner", "staff"], [PhoneSsCapability.Write], null, null, [PhoneSsPbxState.Active], "ssWizardTitle");

    /// <summary>
    /// Settings stay readable while Suspended. Wizard and Team need Active.
    /// </summary>
    /// <summary>
    /// The native PBX hub view (<see cref="Manage.Pbx.PbxHubModel.Native"/>); not a row of its own, so it
    /// stays out of <see cref="All"/>.
    /// </summary>
    public static readonly PhoneSsEntry PmHubView = new("pm.hubView", PhoneSsScreen.Manage, ["owner", "staff"], [PhoneSsCapability.Read], null, null, [PhoneSsPbxState.Active, PhoneSsPbxState.Suspended], "ssManageTitle");

    public static readonly PhoneSsEntry ManageSettings = new("manage.settings", PhoneSsScreen.Manage, ["owner", "staff"], [PhoneSsCapability.Read], null, null, [PhoneSsPbxState.Active, PhoneSsPbxState.Suspended], "ssSettingsTitle");
    // Team life (invite / key regenerate) is gated by the invite capability.
    public static readonly PhoneSsEntry ManageTeam = new("manage.team", PhoneSsScreen.Manage, ["owner", "staff"], [PhoneSsCapability.Invite], null, null, [PhoneSsPbxState.Active], "ssTeamTitle");
    /// <summary>
    /// Owner-only and gated on Order, unlike the other Manage rows, which admit staff.
    /// </summary>
    public static readonly PhoneSsEntry ManageMoney = new("manage.money", PhoneSsScreen.Manage, ["owner"], [PhoneSsCapability.Order], null, null, [PhoneSsPbxState.Ordered, PhoneSsPbxState.Active, PhoneSsPbxState.Suspended], "ssMoneyTitle");
    // ---- the live operator screens -----------------------------------------------------------
    // Owner is not excluded: the wallboard is a read-only dispatch screen and an owner-managed PBX
    // with no staff must not strand there.
    public static readonly PhoneSsEntry WallScreen = new("wall.screen", PhoneSsScreen.Wall, ["owner", "staff"], [PhoneSsCapability.Board], null, null, [], "brdWallTitle");

    /// <summary>
    /// The operator screens carry no state clause: once opened from a Pbx launch card they do not
    /// collapse when the state leaves Active or Suspended.
    /// </summary>
    public static readonly PhoneSsEntry ConsoleScreen = new("console.screen", PhoneSsScreen.Console, ["owner", "staff"], [PhoneSsCapability.Board], null, null, [], "brdConsoleTitle");
    /// <summary>
    /// Two needs: every listed capability must be present, so Board alone shows the console but
    /// hides operator actions and reserve.
    /// </summary>
    public static readonly PhoneSsEntry ConsoleOperatorActions = new("console.operatorActions", PhoneSsScreen.Console, ["owner", "staff"], [PhoneSsCapability.Board, PhoneSsCapability.Write], null, null, [], "brdActionsTitle");
    public static readonly PhoneSsEntry ConsoleReserve = new("console.reserve", PhoneSsScreen.Console, ["owner", "staff"], [PhoneSsCapability.Board, PhoneSsCapability.Write], null, null, [], "brdReserve");
    // Gated by the mobileMonitor flag: with the flag off the entry does not render.
    public static readonly PhoneSsEntry ConsoleMonitor = new("console.monitor", PhoneSsScreen.Console, ["owner", "staff"], [PhoneSsCapability.Board, PhoneSsCapability.Monitor], null, PhoneSsFlag.MobileMonitor, [], "brdMonitorTitle");

    // ---- the account screen ------------------------------------------------------------------
    // A signed-out account deletion is not a screen.
    public static readonly PhoneSsEntry AccountScreen = new("account.screen", PhoneSsScreen.Account, ["owner", "staff", "device"], [], null, null, [], "ssAccountTitle");

    /// <summary>
    /// One deletion row per kind, each listing a single kind, so exactly one of the three is
    /// visible for any signed-in kind.
    /// </summary>
    public static readonly PhoneSsEntry AccountDeleteCompany = new("account.deleteCompany", PhoneSsScreen.Account, ["owner"], [], null, null, [], "ssDelCompanyTitle");
    public static readonly PhoneSsEntry AccountDeleteLogin = new("account.deleteLogin", PhoneSsScreen.Account, ["staff"], [], null, null, [], "ssDelLoginTitle");
    public static readonly PhoneSsEntry AccountDisconnectDevice = new("account.disconnectDevice", PhoneSsScreen.Account, ["device"], [], null, null, [], "ssDelDeviceTitle");

    /// <summary>
    /// Order here is the render order VisibleOn returns within a screen. Of also scans it, so a
    /// duplicated Id would shadow the later entry.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsEntry> All =
    [
        StartSignIn, StartCreateCompany, StartEmployerCode,
        SignupCompany, SignupAccount, SignupConfirmEmail, SignupCreating, SignupContinueSetup, SignupWaitEmployer,
        PbxCard, PbxSetup, PbxManage, PbxWall, PbxConsole,
        OrderOffer, OrderQuote, OrderTopUp, OrderInvoice, OrderIap, OrderPayment, OrderProvisioning, OrderHistory,
        ManageWizard, ManageSettings, ManageTeam, ManageMoney,
        WallScreen, ConsoleScreen, ConsoleOperatorActions, ConsoleReserve, ConsoleMonitor,
        AccountScreen, AccountDeleteCompany, AccountDeleteLogin, AccountDisconnectDevice,
    ];

    /// <summary>
    /// Private: the static fields are the only instances, which is what makes comparing entries by
    /// reference valid.
    /// </summary>
    private PhoneSsEntry(
        string id, PhoneSsScreen screen, string[] kinds, PhoneSsCapability[] needs,
        PhoneSsCommerceRoute? route, PhoneSsFlag? flag, PhoneSsPbxState[] pbx, string labelKey)
    {
        // The arrays are stored without copying, so the read-only list views are backed by the
        // array literals above.
        Id = id;
        Screen = screen;
        Kinds = kinds;
        Needs = needs;
        Route = route;
        Flag = flag;
        Pbx = pbx;
        LabelKey = labelKey;
    }

    public string Id { get; }
    public PhoneSsScreen Screen { get; }
    public IReadOnlyList<string> Kinds { get; }
    public IReadOnlyList<PhoneSsCapability> Needs { get; }
    public PhoneSsCommerceRoute? Route { get; }
    public PhoneSsFlag? Flag { get; }
    // The fourth `Visible` clause: the tenant's OWN PBX state must be one of these.
    // The empty set means "this clause is vacuous, evaluation ends at route/commerce"; an entry
    // carrying a set collapses for an operator with no parsed tenant state (`null`).
    public IReadOnlyList<PhoneSsPbxState> Pbx { get; }
    public string LabelKey { get; }

    /// <summary>
    /// Returns null for an unknown id. Linear scan over a list of about 35 entries.
    /// </summary>
    public static PhoneSsEntry? Of(string id) => All.FirstOrDefault(e => e.Id == id);

    /// <summary>
    /// A fresh list is returned on each call. An unknown screen or a context that matches nothing
    /// yields an empty list, not null.
    /// </summary>
    public static IReadOnlyList<PhoneSsEntry> VisibleOn(PhoneSsScreen screen, PhoneSsContext ctx) =>
        All.Where(e => e.Screen == screen && e.Visible(ctx)).ToList();

    // Reads in order: the tenant kind (else the entry contributes nothing, sign-in parity
    // included), the set-wide server flag, every per-entry need against the token, then the
    // commerce route — a commercial destination ALSO demands `commerceCtaEnabled` even when the
    // token names the route. Then the fourth clause: a state set demands the operator HAVE a
    // parsed state AND that state be in it.
    public bool Visible(PhoneSsContext ctx)
    {
        // A null kind counts as signed out. For example, StartSignIn ([signedOut]) shows only with
        // no kind, and PbxCard never does.
        if (!Kinds.Contains(ctx.Kind?.Id ?? SignedOut)) return false;
        // Checks only this entry's own flag. Other flags in the context have no effect.
        if (Flag != null && !ctx.Flags.Contains(Flag)) return false;
        // An empty Needs passes trivially, which is how the signup and account rows ignore
        // capabilities.
        if (Needs.Any(n => !ctx.Capabilities.Contains(n))) return false;
        var r = Route;
        // For example, OrderQuote with the Quote route granted but CommercialCta off stays hidden
        // when that route is commercial.
        if (r != null && (!ctx.Routes.Contains(r) || (r.Commercial && !ctx.Commerce.CommercialCta))) return false;
        // Set membership, not ordering: PhoneSsPbxState values are compared only for equality.
        return Pbx.Count == 0 || (ctx.Pbx != null && Pbx.Contains(ctx.Pbx));
    }

    public override string ToString() => Id;
}
