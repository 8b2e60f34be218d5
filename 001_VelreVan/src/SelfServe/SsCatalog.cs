namespace VelreVan.SelfServe;

/// <summary>
/// Kontoart im Selfserve: Role · Bootstrap · Löschscope · Label-Key.
/// </summary>
public sealed record PhoneSsAccountKind(
    string Id,
    string Role,
    bool Bootstrap,
    // "owned_account" (Eigentümer löscht das eigene Bootstrap-Konto ganz) ·
    // "self_identity" (Mitarbeiter löscht eigenes Konto UND adressierbare Identität) · null (Gerät).
    string? DeletionScope,
    string LabelKey)
{
    /// <summary>
    /// Owner is the only kind with Bootstrap = true.
    /// </summary>
    public static readonly PhoneSsAccountKind Owner = new("owner", "owner", true, "owned_account", "ssKindOwner");
    public static readonly PhoneSsAccountKind Staff = new("staff", "staff", false, "self_identity", "ssKindStaff");
    /// <summary>
    /// Device is the only kind with a null DeletionScope, so code switching on the scope must
    /// handle null.
    /// </summary>
    public static readonly PhoneSsAccountKind Device = new("device", "sharedDevice", false, null, "ssKindDevice");

    /// <summary>
    /// Lookups walk this list in order, so a duplicate Id would be shadowed by the earlier entry.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsAccountKind> All = [Owner, Staff, Device];

    /// <summary>
    /// Matching is ordinal and case-sensitive on Id, so "Owner" returns null. Role is not searched:
    /// Device has Id "device" but Role "sharedDevice".
    /// </summary>
    public static PhoneSsAccountKind? Of(string id) => All.FirstOrDefault(k => k.Id == id);
}

/// <summary>
/// Entwicklungs-Schalter (Feature-Andockpunkte) — nie Nutzerpräferenzen.
/// </summary>
public sealed record PhoneSsFlag(string Id, bool Default)
{
    public static readonly PhoneSsFlag RegistrationOpen = new("registrationOpen", false);
    public static readonly PhoneSsFlag MobileMonitor = new("mobileMonitor", false);

    public static readonly IReadOnlyList<PhoneSsFlag> All = [RegistrationOpen, MobileMonitor];

    /// <summary>
    /// Returns null for an unknown id instead of a default flag; both defined flags default to off.
    /// </summary>
    public static PhoneSsFlag? Of(string id) => All.FirstOrDefault(f => f.Id == id);
}

/// <summary>
/// Zulässiger Commerce-Modus eines Buy-Landings; unbekannte Ids fallen auf "none" zurück.
/// </summary>
public sealed record PhoneSsCommerceMode(
    string Id,
    bool CommercialCta,
    string? OpensIn,
    bool Disclosure,
    string LabelKey,
    string HintKey)
{
    /// <summary>
    /// OpensIn is null only here, together with CommercialCta = false; callers reading OpensIn must
    /// expect null when no purchase is offered.
    /// </summary>
    public static readonly PhoneSsCommerceMode None = new("none", false, null, false, "ssCommerceNoneTitle", "ssCommerceNoneBody");
    public static readonly PhoneSsCommerceMode External = new("external", true, "systemBrowser", false, "ssCommerceExternal", "ssCommerceExternalHint");
    /// <summary>
    /// Differs from External only by Disclosure = true and its hint key; both reuse the same label
    /// key and open in the system browser.
    /// </summary>
    public static readonly PhoneSsCommerceMode ProgramExternal = new("program_external", true, "systemBrowser", true, "ssCommerceExternal", "ssCommerceProgramHint");

    public static readonly IReadOnlyList<PhoneSsCommerceMode> All = [None, External, ProgramExternal];

    /// <summary>
    /// Unlike the other lookups, this never returns null: an unknown, misspelled or differently
    /// cased id falls back to None, so no buy button and no browser target are shown.
    /// </summary>
    public static PhoneSsCommerceMode Of(string id) =>
        All.FirstOrDefault(c => c.Id == id) ?? None;
}

/// <summary>
/// Route eines Secondary-Commerce-Konsumationsflusses — CTA nur für zahlungsmotivierende Pfade.
/// </summary>
public sealed record PhoneSsCommerceRoute(string Id, bool Commercial)
{
    public static readonly PhoneSsCommerceRoute Quote = new("quote", true);
    public static readonly PhoneSsCommerceRoute Checkout = new("checkout", true);
    public static readonly PhoneSsCommerceRoute Invoice = new("invoice", true);
    /// <summary>
    /// Refund and BillingHistory are the non-commercial routes and get no buy button.
    /// </summary>
    public static readonly PhoneSsCommerceRoute Refund = new("refund", false);
    public static readonly PhoneSsCommerceRoute BillingHistory = new("billing_history", false);

    public static readonly IReadOnlyList<PhoneSsCommerceRoute> All = [Quote, Checkout, Invoice, Refund, BillingHistory];

    public static PhoneSsCommerceRoute? Of(string id) => All.FirstOrDefault(r => r.Id == id);
}

/// <summary>
/// PBX-Lebenszyklus im Selfserve (none bis ended).
/// </summary>
public sealed record PhoneSsPbxState(string Id, string LabelKey, string HintKey)
{
    public static readonly PhoneSsPbxState None = new("none", "ssPbxNone", "ssPbxNoneHint");
    public static readonly PhoneSsPbxState Prospect = new("prospect", "ssPbxProspect", "ssPbxProspectHint");
    public static readonly PhoneSsPbxState Ordered = new("ordered", "ssPbxOrdered", "ssPbxOrderedHint");
    public static readonly PhoneSsPbxState Active = new("active", "ssPbxActive", "ssPbxActiveHint");
    public static readonly PhoneSsPbxState Suspended = new("suspended", "ssPbxSuspended", "ssPbxSuspendedHint");
    public static readonly PhoneSsPbxState Ended = new("ended", "ssPbxEnded", "ssPbxEndedHint");

    /// <summary>
    /// Order follows the lifecycle from none to ended, but no transition rule is enforced here.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsPbxState> All =
        [None, Prospect, Ordered, Active, Suspended, Ended];

    public static PhoneSsPbxState? Of(string id) => All.FirstOrDefault(p => p.Id == id);
}

/// <summary>
/// Identifizierter Selfserve-Screen: id · Surface (nativer Screen, eingebettete
/// Fläche, Systembrowser) · Kopftitel-Key.
/// </summary>
public sealed record PhoneSsScreen(string Id, string Surface, string LabelKey)
{
    public static readonly PhoneSsScreen Start = new("start", "native", "ssStartTitle");
    public static readonly PhoneSsScreen Signup = new("signup", "native", "ssCompanyTitle");
    public static readonly PhoneSsScreen Home = new("home", "native", "tabHome");
    public static readonly PhoneSsScreen Order = new("order", "native", "ssOfferTitle");
    /// <summary>
    /// Checkout is the only screen opened in the system browser and Manage the only embedded one;
    /// screen ids "checkout" and route "checkout" are separate catalogs.
    /// </summary>
    public static readonly PhoneSsScreen Checkout = new("checkout", "systemBrowser", "ssTopUpTitle");
    public static readonly PhoneSsScreen Manage = new("manage", "embeddedWeb", "ssManageTitle");
    public static readonly PhoneSsScreen Wall = new("wall", "native", "brdWallTitle");
    public static readonly PhoneSsScreen Console = new("console", "native", "brdConsoleTitle");
    public static readonly PhoneSsScreen Account = new("account", "native", "ssAccountTitle");

    public static readonly IReadOnlyList<PhoneSsScreen> All =
        [Start, Signup, Home, Order, Checkout, Manage, Wall, Console, Account];

    /// <summary>
    /// Returns null for an unknown id.
    /// </summary>
    public static PhoneSsScreen? Of(string id) => All.FirstOrDefault(s => s.Id == id);
}
