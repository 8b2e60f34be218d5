/*
 * Closed vocabularies for the selfserve surface are each a sealed record with static instances, an
 * All list and an Of lookup by string id. Of returns the first match in All by case-sensitive
 * string equality, so ids must stay unique within a type. Of returns null for unknown ids on every
 * type except PhoneSsCommerceMode, which falls back to None. Records compare by value, so a newly
 * built record with identical fields equals the static instance.
 */
namespace VelreVan.SelfServe;

/// <summary>
/// Account kinds the selfserve surface dispatches on.
/// </summary>
public sealed record PhoneSsAccountKind(
    string Id,
    string Role,
    bool Bootstrap,
    string? DeletionScope,
    string LabelKey)
{
    /// <summary>
    /// Owner is the only kind with Bootstrap set. Device has a null DeletionScope, so code reading
    /// that field must handle null.
    /// </summary>
    public static readonly PhoneSsAccountKind Owner = new(
        "owner", "owner", true, "owned_account", "ssKindOwner");
    public static readonly PhoneSsAccountKind Staff = new(
        "staff", "staff", false, "self_identity", "ssKindStaff");
    public static readonly PhoneSsAccountKind Device = new(
        "device", "sharedDevice", false, null, "ssKindDevice");

    /// <summary>
    /// All comes after the instances because static initialisers run in textual order. If it were
    /// moved above them, it would capture null entries.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsAccountKind> All = [Owner, Staff, Device];
    /// <summary>
    /// Lookup is case-sensitive: Of("Owner") returns null, not Owner.
    /// </summary>
    public static PhoneSsAccountKind? Of(string id) => All.FirstOrDefault(x => x.Id == id);
}

/// <summary>
/// Server-known route features; each defaults to off.
/// </summary>
public sealed record PhoneSsFlag(string Id, bool Default)
{
    public static readonly PhoneSsFlag RegistrationOpen = new("registrationOpen", false);
    public static readonly PhoneSsFlag MobileMonitor = new("mobileMonitor", false);
    public static readonly PhoneSsFlag NativeManage = new("nativeManage", false);

    public static readonly IReadOnlyList<PhoneSsFlag> All =
        [RegistrationOpen, MobileMonitor, NativeManage];
    public static PhoneSsFlag? Of(string id) => All.FirstOrDefault(x => x.Id == id);
}

/// <summary>
/// Client-known commerce postures. Unknown ids fall back to None.
/// </summary>
public sealed record PhoneSsCommerceMode(
    string Id,
    bool CommercialCta,
    string? OpensIn,
    bool Disclosure,
    string LabelKey,
    string HintKey)
{
    public static readonly PhoneSsCommerceMode None = new(
        "none", false, null, false, "ssCommerceNoneTitle", "ssCommerceNoneBody");
    /// <summary>
    /// External and ProgramExternal share the ssCommerceExternal label and the systemBrowser
    /// target. They differ only in Disclosure and their hint key.
    /// </summary>
    public static readonly PhoneSsCommerceMode External = new(
        "external", true, "systemBrowser", false, "ssCommerceExternal", "ssCommerceExternalHint");
    /// <summary>Program-owned external checkout, with disclosure.</summary>
    public static readonly PhoneSsCommerceMode ProgramExternal = new(
        "program_external", true, "systemBrowser", true, "ssCommerceExternal", "ssCommerceProgramHint");

    public static readonly IReadOnlyList<PhoneSsCommerceMode> All =
        [None, External, ProgramExternal];
    /// <summary>
    /// For example, Of("bogus") yields None, whose CommercialCta is false, so an unknown id hides
    /// the commercial call to action instead of failing.
    /// </summary>
    public static PhoneSsCommerceMode Of(string id) =>
        All.FirstOrDefault(x => x.Id == id) ?? None;
}

/// <summary>
/// Commerce route vocabulary: quote/checkout/invoice are commercial;
/// refund/billing_history are not.
/// </summary>
public sealed record PhoneSsCommerceRoute(string Id, bool Commercial)
{
    public static readonly PhoneSsCommerceRoute Quote = new("quote", true);
    public static readonly PhoneSsCommerceRoute Checkout = new("checkout", true);
    public static readonly PhoneSsCommerceRoute Invoice = new("invoice", true);
    public static readonly PhoneSsCommerceRoute Refund = new("refund", false);
    public static readonly PhoneSsCommerceRoute BillingHistory = new("billing_history", false);

    public static readonly IReadOnlyList<PhoneSsCommerceRoute> All =
        [Quote, Checkout, Invoice, Refund, BillingHistory];
    /// <summary>
    /// Ids use snake_case, so Of("billingHistory") returns null while Of("billing_history") returns
    /// BillingHistory.
    /// </summary>
    public static PhoneSsCommerceRoute? Of(string id) => All.FirstOrDefault(x => x.Id == id);
}

/// <summary>
/// PBX residence states with their label and hint copy keys.
/// </summary>
public sealed record PhoneSsPbxState(string Id, string LabelKey, string HintKey)
{
    /// <summary>
    /// None is an ordinary state with its own copy keys, distinct from Of returning null for an
    /// unrecognised id.
    /// </summary>
    public static readonly PhoneSsPbxState None = new(
        "none", "ssPbxNone", "ssPbxNoneHint");
    public static readonly PhoneSsPbxState Prospect = new(
        "prospect", "ssPbxProspect", "ssPbxProspectHint");
    public static readonly PhoneSsPbxState Ordered = new(
        "ordered", "ssPbxOrdered", "ssPbxOrderedHint");
    public static readonly PhoneSsPbxState Active = new(
        "active", "ssPbxActive", "ssPbxActiveHint");
    public static readonly PhoneSsPbxState Suspended = new(
        "suspended", "ssPbxSuspended", "ssPbxSuspendedHint");
    public static readonly PhoneSsPbxState Ended = new(
        "ended", "ssPbxEnded", "ssPbxEndedHint");

    public static readonly IReadOnlyList<PhoneSsPbxState> All =
        [None, Prospect, Ordered, Active, Suspended, Ended];
    public static PhoneSsPbxState? Of(string id) => All.FirstOrDefault(x => x.Id == id);
}
