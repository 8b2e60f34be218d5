/*
 * Holds the self-serve contract as static lookup tables and turns raw inputs into stable values: a
 * country code into a routing row, a cloud name into a brand host, and a commerce reason or server
 * error code into a localization key. Each lookup normalizes or checks its input and falls back to
 * a fixed default instead of failing, so null or unknown input still gives a usable value. The
 * jurisdiction record uses DefaultCloud for its Cloud fallback, and BrandFor needs Brands to hold
 * that same key.
 */
namespace VelreVan.SelfServe;

/// <summary>The 10 board tiles in <c>content/contracts/self-serve-v1.json</c>
/// order (S16, S34, S37).</summary>
public sealed record PhoneSsWallTile(string Id, bool Primary, bool NeedsSample, string LabelKey)
{
    public static readonly PhoneSsWallTile Waiting = new("waiting", true, false, "brdWaiting");
    public static readonly PhoneSsWallTile LongestWait = new("longestWait", true, false, "brdLongestWait");
    public static readonly PhoneSsWallTile Ready = new("ready", true, false, "brdReady");
    public static readonly PhoneSsWallTile Missed = new("missed", true, false, "brdMissedToday");
    public static readonly PhoneSsWallTile Answered = new("answered", false, false, "brdAnswered");
    public static readonly PhoneSsWallTile Abandoned = new("abandoned", false, false, "brdAbandoned");
    public static readonly PhoneSsWallTile Sl = new("sl", false, true, "brdSl");
    public static readonly PhoneSsWallTile Asa = new("asa", false, true, "brdAsa");
    public static readonly PhoneSsWallTile Csat = new("csat", false, true, "brdCsat");
    public static readonly PhoneSsWallTile Outbound = new("outbound", false, false, "brdOutbound");

    /// <summary>
    /// Lists the ten tiles in contract order by hand, so a new static tile must be appended here
    /// too.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsWallTile> All =
        [Waiting, LongestWait, Ready, Missed, Answered, Abandoned, Sl, Asa, Csat, Outbound];
}

/// <summary>Four live-console sections (S10) — labels only.</summary>
public sealed record PhoneSsConsoleSection(string Id, string LabelKey)
{
    public static readonly PhoneSsConsoleSection Summary = new("summary", "brdSummary");
    public static readonly PhoneSsConsoleSection LiveCalls = new("liveCalls", "brdLiveCalls");
    public static readonly PhoneSsConsoleSection Operators = new("operators", "brdOperators");
    public static readonly PhoneSsConsoleSection Queues = new("queues", "brdQueues");

    /// <summary>
    /// Written out by hand like the tile list, so a new section must be added here as well.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsConsoleSection> All =
        [Summary, LiveCalls, Operators, Queues];
}

/// <summary>Per-country routing data — the value half of the contract's
/// <c>jurisdictionsForV1</c>. RU is the only country that resolves
/// to the sovereign dedicated cloud (S2).</summary>
public sealed record PhoneSsJurisdiction(
    string Country, bool DedicatedAllowed, string? RequiredCloud, string ReasonKey, string? TextKey)
{
    /// <summary>Required substrate: the dedicated cloud where one is
    /// named, the shared default (<see cref="PhoneSelfServeModel.DefaultCloud"/>)
    /// where nothing is named (S2).</summary>
    public string Cloud => RequiredCloud ?? PhoneSelfServeModel.DefaultCloud;
}

/// <summary>The self-serve contract model: jurisdictions, brands,
/// commerce reasons and error keys (S16, S34).</summary>
public static class PhoneSelfServeModel
{
    public const string ContractVersion = "ss-2026-10-v1";
    public const int SetupScreens = 5;
    public const int BoardStaleAfterSec = 60;
    public const int BoardWatchIntervalSec = 20;

    /// <summary>S2 — the shared substrate: every country without a
    /// required cloud lands on the PUBLIC cloud, named (S30).</summary>
    public const string DefaultCloud = "aws";

    /// <summary>
    /// Trimming and upper-casing come first, so " ru " finds the RU row, whose Cloud is "yc".
    /// Anything that is not then exactly two ASCII letters, such as null, "" or "USA", gives a row
    /// with an empty Country. A well-formed code missing from the table, such as "de", gives a new
    /// row with Country "DE". Both fallbacks allow dedicated, name no cloud (so Cloud is
    /// DefaultCloud), have no text key and use the reason "sharedRetired".
    /// </summary>
    public static PhoneSsJurisdiction Jurisdiction(string? country)
    {
        string code = (country ?? "").Trim().ToUpperInvariant();
        if (code.Length != 2 || !code.All(ch => ch >= 'A' && ch <= 'Z'))
        {
            return new PhoneSsJurisdiction("", true, null, "sharedRetired", null);
        }
        // The table keys are upper-case, which is why this lookup must follow normalization.
        return Countries.TryGetValue(code, out PhoneSsJurisdiction? row)
            ? row
            : new PhoneSsJurisdiction(code, true, null, "sharedRetired", null);
    }

    /// <summary>Brand host for a cloud (S30) — a value, no state.
    /// Unmapped falls back to the shared brand (S2).</summary>
    public static string BrandFor(string? cloud)
    {
        // A null or unmapped cloud, including a differently cased name, falls back to the
        // DefaultCloud entry. The indexer throws if that key is ever removed from Brands.
        return cloud is not null && Brands.TryGetValue(cloud, out string? brand) ? brand : Brands[DefaultCloud];
    }

    /// <summary>Named commerce reason → its localization key; absent or
    /// unmapped → <c>ssCommerceNoneBody</c>; <c>allowed</c> has no key (S61).</summary>
    public static string? CommerceReasonKey(string? reason)
    {
        // "allowed" is found with a null value, so it returns null rather than the fallback, and
        // callers must handle that. Several reasons share a key: channel_unverified gives
        // ssWhyStorefrontUnknown, like storefront_unknown.
        return reason is not null && CommerceReasons.TryGetValue(reason, out string? key) ? key : "ssCommerceNoneBody";
    }

    /// <summary>Machine code → localization key: the ONE authoritative
    /// table (contract <c>errorCodes</c>, S50). The wire-alias table maps
    /// the service-/endpoint-qualified CODES the API emits onto the
    /// contract codes; unknown → the locale-stable <c>sseUnknown</c>
    /// (never raw server text, S62/S89).</summary>
    public static string ErrorKey(string? code)
    {
        if (code is null)
        {
            return "sseUnknown";
        }
        // Aliases resolve one step only, and the target must itself be in ErrorCodes or the result
        // is sseUnknown.
        string normalized = ErrorAliases.TryGetValue(code, out string? alias) ? alias : code;
        // Known codes capitalize each underscore-separated part and add the prefix sse, so
        // sip_owner_only → owner_only → sseOwnerOnly. Empty parts from doubled underscores stay
        // empty, so p[0] is never read on an empty string. Matching is case-sensitive, so
        // "OWNER_ONLY" gives sseUnknown.
        return ErrorCodes.Contains(normalized)
            ? "sse" + string.Concat(normalized.Split('_').Select(p => p.Length == 0 ? p : char.ToUpperInvariant(p[0]) + p[1..]))
            : "sseUnknown";
    }

    /// <summary>
    /// Must keep the DefaultCloud key, because BrandFor indexes it directly as the fallback.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Brands = new Dictionary<string, string>
    {
        ["aws"] = "garvora.com",
        ["yc"] = "garvora.ru",
    };

    /// <summary>
    /// Only RU names a required cloud. Every other row forbids dedicated and carries a reason and
    /// text key.
    /// </summary>
    private static readonly Dictionary<string, PhoneSsJurisdiction> Countries = new()
    {
        ["RU"] = new("RU", true, "yc", "dedicatedOnly", null),
        ["AE"] = new("AE", false, null, "licensedOperatorsOnly", "ssJurLicensedOnly"),
        ["QA"] = new("QA", false, null, "licensedOperatorsOnly", "ssJurLicensedOnly"),
        ["OM"] = new("OM", false, null, "licensedOperatorsOnly", "ssJurLicensedOnly"),
        ["KW"] = new("KW", false, null, "licensedOperatorsOnly", "ssJurLicensedOnly"),
        ["TR"] = new("TR", false, null, "localLicenseRequired", "ssJurLocalLicense"),
        ["BY"] = new("BY", false, null, "localLicenseRequired", "ssJurLocalLicense"),
        ["CN"] = new("CN", false, null, "localLicenseRequired", "ssJurLocalLicense"),
        ["EG"] = new("EG", false, null, "localLicenseRequired", "ssJurLocalLicense"),
        ["IR"] = new("IR", false, null, "sanctions", "ssJurSanctions"),
        ["KP"] = new("KP", false, null, "sanctions", "ssJurSanctions"),
        ["CU"] = new("CU", false, null, "sanctions", "ssJurSanctions"),
        ["SY"] = new("SY", false, null, "sanctions", "ssJurSanctions"),
    };

    /// <summary>
    /// allowed maps to null, and CommerceReasonKey returns that null unchanged.
    /// </summary>
    private static readonly Dictionary<string, string?> CommerceReasons = new()
    {
        ["allowed"] = null,
        ["storefront_unknown"] = "ssWhyStorefrontUnknown",
        ["storefront_not_eligible"] = "ssWhyStorefrontNotEligible",
        ["program_not_enrolled"] = "ssWhyStorefrontNotEligible",
        ["merchant_unavailable"] = "ssWhyMerchantUnavailable",
        ["jurisdiction_blocked"] = "ssWhyJurisdictionBlocked",
        ["cloud_mismatch"] = "ssWhyCloudMismatch",
        ["sales_closed"] = "ssWhySalesClosed",
        ["channel_unverified"] = "ssWhyStorefrontUnknown",
    };

    /// <summary>
    /// Each target here is in ErrorCodes, which ErrorKey needs so that an alias yields a real key.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> ErrorAliases = new Dictionary<string, string>
    {
        ["telephony_debt_blocks_new_resources"] = "debt_blocks_new_resources",
        ["telephony_entitlement_scope"] = "scope_forbidden",
        ["sip_owner_only"] = "owner_only",
        ["telephony_price_not_approved"] = "price_not_approved",
    };

    /// <summary>
    /// Membership decides whether ErrorKey derives a key or returns sseUnknown.
    /// </summary>
    private static readonly HashSet<string> ErrorCodes =
    [
        "auth_required", "session_expired", "webhook_unverified", "funding_required",
        "debt_blocks_new_resources", "managed_identity", "scope_forbidden", "owner_only",
        "route_forbidden", "commerce_not_allowed", "jurisdiction_blocked", "cloud_mismatch",
        "quota_exceeded", "email_unverified", "binding_mismatch", "origin_mismatch",
        "csrf_invalid", "policy_forbidden", "target_forbidden", "resume_forbidden",
        "iap_account_mismatch", "iap_sandbox_not_allowed", "not_found", "idempotency_conflict",
        "revision_conflict", "bootstrap_input_conflict", "reauth_required", "quote_stale",
        "quote_required", "sales_closed", "price_not_approved", "policy_changed",
        "order_cancelled", "order_not_cancellable", "handoff_used", "merchant_unavailable",
        "invoice_unavailable", "invoice_not_matchable", "invoice_already_matched", "bank_txn_already_matched",
        "invoice_expired", "not_refundable", "refund_conflict", "iap_unavailable",
        "iap_already_claimed", "identity_conflict", "invitation_used", "target_offline",
        "target_busy", "target_unsupported", "handoff_expired", "invitation_expired",
        "validation_failed", "currency_unsupported", "provider_unsupported", "amount_invalid",
        "iap_invalid_purchase", "reconciliation_mismatch", "rate_limited", "backoffice_not_configured",
        "storage_unavailable", "dependency_unavailable",
    ];
}
