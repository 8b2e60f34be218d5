/*
 * Holds fixed lookup tables for the self-serve phone flow and turns raw inputs into string keys.
 * Wall tiles and console sections are closed sets of records: each value is a static instance, all
 * of them are listed in an All array, and Of finds one by Id or returns null. PhoneSelfServeModel
 * maps a country code to a jurisdiction record, a cloud key to a brand and a currency, and
 * commerce reasons and error codes to localization keys. Its lookup methods return a default for
 * unknown input instead of throwing. No method here modifies the tables after type initialization,
 * so all callers read the same values.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace VelreVan.SelfServe;

/// <summary>Плитка табло: значение <c>focus</c> и ключ подписи — зеркало браузера.</summary>
public sealed record PhoneSsWallTile(string Id, bool Primary, bool NeedsSample, string LabelKey)
{
    /// <summary>
    /// Of the ten tiles, Primary is set only on the first four, and NeedsSample only on Sl, Asa and
    /// Csat.
    /// </summary>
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
    /// Of scans this list in order, so ids must stay unique; a second tile with an existing id
    /// could never be returned by Of.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsWallTile> All =
        [Waiting, LongestWait, Ready, Missed, Answered, Abandoned, Sl, Asa, Csat, Outbound];

    /// <summary>
    /// The match uses string equality, so it is ordinal and case-sensitive: "Waiting" returns null.
    /// A null id also returns null, because every tile has a non-null Id.
    /// </summary>
    public static PhoneSsWallTile? Of(string id) => All.FirstOrDefault(x => x.Id == id);
}

/// <summary>Неизменяемые разделы консоли доски.</summary>
public sealed record PhoneSsConsoleSection(string Id, string LabelKey)
{
    /// <summary>
    /// Section ids follow the same rules as tile ids: they must be unique, and Of matches them
    /// exactly, case included.
    /// </summary>
    public static readonly PhoneSsConsoleSection Summary = new("summary", "brdSummary");
    public static readonly PhoneSsConsoleSection LiveCalls = new("liveCalls", "brdLiveCalls");
    public static readonly PhoneSsConsoleSection Operators = new("operators", "brdOperators");
    public static readonly PhoneSsConsoleSection Queues = new("queues", "brdQueues");

    /// <summary>
    /// All fixes the order of the four sections, Summary first and Queues last.
    /// </summary>
    public static readonly IReadOnlyList<PhoneSsConsoleSection> All = [Summary, LiveCalls, Operators, Queues];

    /// <summary>
    /// Returns null for a null, unknown or differently cased id.
    /// </summary>
    public static PhoneSsConsoleSection? Of(string id) => All.FirstOrDefault(x => x.Id == id);
}

/// <summary>Реестр юрисдикций по странам iso2, зеркало <c>contracts/self-serve-profiles.json</c>.
/// Неизвестная страна — общий кластер.</summary>
public sealed record PhoneSsJurisdiction(
    string Country,
    bool DedicatedAllowed,
    string? RequiredCloud,
    string ReasonKey,
    string? TextKey)
{
    /// <summary>
    /// Falls back to DefaultCloud when the jurisdiction names no cloud. For example, RU yields
    /// "yc", while AE and any unlisted country yield "aws".
    /// </summary>
    public string Cloud => RequiredCloud ?? PhoneSelfServeModel.DefaultCloud;
}

/// <summary>Статическая модель самообслуживания — зеркало браузера: бренд, таблицы причин commerce,
/// коды ошибок и страна→юрисдикция (<c>contracts/self-serve-profiles.json</c>).</summary>
public static class PhoneSelfServeModel
{
    /// <summary>
    /// ContractVersion is a fixed string and is not checked anywhere in this code.
    /// </summary>
    public const string ContractVersion = "ss-2026-10-v1";
    public const int SetupScreens = 5;
    /// <summary>
    /// At these values the stale threshold equals three watch intervals (60 / 20 = 3).
    /// </summary>
    public const int BoardStaleAfterSec = 60;
    public const int BoardWatchIntervalSec = 20;
    /// <summary>
    /// Must remain a key of Brands, because BrandFor indexes Brands with it directly and would
    /// throw otherwise.
    /// </summary>
    public const string DefaultCloud = "aws";

    /// <summary>
    /// Brands and Currencies share the same cloud keys, so a new cloud needs an entry in both. Keys
    /// are matched case-sensitively.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Brands =
        new Dictionary<string, string> { ["aws"] = "garvora.com", ["yc"] = "garvora.ru" };

    public static readonly IReadOnlyDictionary<string, string> Currencies =
        new Dictionary<string, string> { ["aws"] = "USD", ["yc"] = "RUB" };

    /// <summary>
    /// Only these countries get a non-shared record. RU is the only one that allows dedicated and
    /// requires a cloud. Every other listed country has dedicated disallowed and a text key, and
    /// the reason key groups the countries.
    /// </summary>
    private static readonly Dictionary<string, PhoneSsJurisdiction> Countries =
        new()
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

    /// <summary>Юрисдикция по iso2; неизвестная или некорректная страна — общий кластер.</summary>
    public static PhoneSsJurisdiction Jurisdiction(string? country)
    {
        // Null becomes an empty string before trimming and uppercasing, so " ru " resolves the
        // same as "RU".
        var normalized = (country ?? "").Trim().ToUpperInvariant();
        // Any input that is not exactly two letters A–Z after normalization, such as "", "RUS" or
        // "R1", gets a new shared record with an empty Country.
        if (normalized.Length != 2 || !normalized.All(ch => ch is >= 'A' and <= 'Z'))
            return new("", true, null, "sharedRetired", null);
        // A listed code returns the same static instance each time. A well-formed unlisted code
        // such as "DE" gets a new shared record that keeps the normalized code, allows dedicated
        // and requires no cloud.
        return Countries.TryGetValue(normalized, out var jurisdiction)
            ? jurisdiction
            : new(normalized, true, null, "sharedRetired", null);
    }

    /// <summary>
    /// A null or unknown cloud falls back to the default brand. Because matching is case-sensitive,
    /// "AWS" falls back as well.
    /// </summary>
    public static string BrandFor(string? cloud) =>
        cloud != null && Brands.TryGetValue(cloud, out var brand) ? brand : Brands[DefaultCloud];

    /// <summary>
    /// "allowed" maps to null, so CommerceReasonKey returns null for an allowed intent but
    /// "ssCommerceNoneBody" for a null or unrecognized reason; callers must tell these two cases
    /// apart. Several reasons share one key. For example, channel_unverified reuses the
    /// storefront_unknown key, and program_not_enrolled reuses storefront_not_eligible.
    /// </summary>
    private static readonly Dictionary<string, string?> CommerceReasons =
        new()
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

    /// <summary>Ключ строки для reason commerce-intent, незнакомый — ветка «нет».</summary>
    public static string? CommerceReasonKey(string? reason) =>
        reason != null && CommerceReasons.TryGetValue(reason, out var key)
            ? key
            : "ssCommerceNoneBody";

    /// <summary>Старые телефонные коды ошибок алиасятся на каноничные.</summary>
    public static readonly IReadOnlyDictionary<string, string> ErrorAliases =
        new Dictionary<string, string>
        {
            ["telephony_debt_blocks_new_resources"] = "debt_blocks_new_resources",
            ["telephony_entitlement_scope"] = "scope_forbidden",
            ["sip_owner_only"] = "owner_only",
            ["telephony_price_not_approved"] = "price_not_approved",
        };

    /// <summary>
    /// ErrorKey first rewrites a legacy code through ErrorAliases and then looks the result up
    /// here. For example, "sip_owner_only" becomes "owner_only", which gives "sseOwnerOnly".
    /// Aliasing takes only one step, so every alias target must be a key of this table or the code
    /// ends in "sseUnknown". Canonical codes skip the alias step and are looked up directly. Null,
    /// unknown and differently cased codes all give "sseUnknown".
    /// </summary>
    private static readonly Dictionary<string, string> ErrorKeys =
        new()
        {
            ["auth_required"] = "sseAuthRequired",
            ["session_expired"] = "sseSessionExpired",
            ["webhook_unverified"] = "sseWebhookUnverified",
            ["funding_required"] = "sseFundingRequired",
            ["debt_blocks_new_resources"] = "sseDebtBlocksNewResources",
            ["managed_identity"] = "sseManagedIdentity",
            ["scope_forbidden"] = "sseScopeForbidden",
            ["owner_only"] = "sseOwnerOnly",
            ["route_forbidden"] = "sseRouteForbidden",
            ["commerce_not_allowed"] = "sseCommerceNotAllowed",
            ["jurisdiction_blocked"] = "sseJurisdictionBlocked",
            ["cloud_mismatch"] = "sseCloudMismatch",
            ["quota_exceeded"] = "sseQuotaExceeded",
            ["email_unverified"] = "sseEmailUnverified",
            ["binding_mismatch"] = "sseBindingMismatch",
            ["origin_mismatch"] = "sseOriginMismatch",
            ["csrf_invalid"] = "sseCsrfInvalid",
            ["policy_forbidden"] = "ssePolicyForbidden",
            ["target_forbidden"] = "sseTargetForbidden",
            ["resume_forbidden"] = "sseResumeForbidden",
            ["iap_account_mismatch"] = "sseIapAccountMismatch",
            ["iap_sandbox_not_allowed"] = "sseIapSandboxNotAllowed",
            ["not_found"] = "sseNotFound",
            ["idempotency_conflict"] = "sseIdempotencyConflict",
            ["revision_conflict"] = "sseRevisionConflict",
            ["bootstrap_input_conflict"] = "sseBootstrapInputConflict",
            ["reauth_required"] = "sseReauthRequired",
            ["quote_stale"] = "sseQuoteStale",
            ["quote_required"] = "sseQuoteRequired",
            ["sales_closed"] = "sseSalesClosed",
            ["price_not_approved"] = "ssePriceNotApproved",
            ["policy_changed"] = "ssePolicyChanged",
            ["order_cancelled"] = "sseOrderCancelled",
            ["order_not_cancellable"] = "sseOrderNotCancellable",
            ["handoff_used"] = "sseHandoffUsed",
            ["merchant_unavailable"] = "sseMerchantUnavailable",
            ["invoice_unavailable"] = "sseInvoiceUnavailable",
            ["invoice_not_matchable"] = "sseInvoiceNotMatchable",
            ["invoice_already_matched"] = "sseInvoiceAlreadyMatched",
            ["bank_txn_already_matched"] = "sseBankTxnAlreadyMatched",
            ["invoice_expired"] = "sseInvoiceExpired",
            ["not_refundable"] = "sseNotRefundable",
            ["refund_conflict"] = "sseRefundConflict",
            ["iap_unavailable"] = "sseIapUnavailable",
            ["iap_already_claimed"] = "sseIapAlreadyClaimed",
            ["identity_conflict"] = "sseIdentityConflict",
            ["invitation_used"] = "sseInvitationUsed",
            ["target_offline"] = "sseTargetOffline",
            ["target_busy"] = "sseTargetBusy",
            ["target_unsupported"] = "sseTargetUnsupported",
            ["handoff_expired"] = "sseHandoffExpired",
            ["invitation_expired"] = "sseInvitationExpired",
            ["validation_failed"] = "sseValidationFailed",
            ["currency_unsupported"] = "sseCurrencyUnsupported",
            ["provider_unsupported"] = "sseProviderUnsupported",
            ["amount_invalid"] = "sseAmountInvalid",
            ["iap_invalid_purchase"] = "sseIapInvalidPurchase",
            ["reconciliation_mismatch"] = "sseReconciliationMismatch",
            ["rate_limited"] = "sseRateLimited",
            ["backoffice_not_configured"] = "sseBackofficeNotConfigured",
            ["storage_unavailable"] = "sseStorageUnavailable",
            ["dependency_unavailable"] = "sseDependencyUnavailable",
        };

    /// <summary>Ключ строки для кода ошибки (алиасы → каноничный), неизвестный — <c>sseUnknown</c>.</summary>
    public static string ErrorKey(string? code) =>
        code != null && ErrorKeys.TryGetValue(ErrorAliases.TryGetValue(code, out var alias) ? alias : code, out var key)
            ? key
            : "sseUnknown";
}
