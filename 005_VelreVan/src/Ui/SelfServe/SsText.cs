using System.Globalization;
using Garvora.Core.I18n;
using VelreVan.Strings;

namespace VelreVan.Ui.SelfServe;

/// <summary>
/// Тексты self-serve plane. Ключи спроса наружу — section/lowerCamel, но «таблица»
/// — PhoneStrings с PascalCase-ключом и en-дефолтом. Поэтому перевод сначала ищется
/// под PascalCase-ключом, затем — по прямой карте в зарегистрированный экранный ключ.
///
/// Отсутствующий ключ: sse-ключ → LoadFailed, иначе — Summary.
/// </summary>
internal static class SsText
{
    /// <summary>
    /// Ordinal comparison makes lookups case-sensitive, so only the exact lowerCamel contract key
    /// matches. Many keys share one target; for example, every ssWhy* key resolves to
    /// AppErrForbidden. Targets are passed to PhoneStrings.Table.Get unchanged, so each one must be
    /// a registered screen key.
    /// </summary>
    private static readonly Dictionary<string, string> Fallback = new(StringComparer.Ordinal)
    {
        // ключи контракта → экранные ключи PhoneStrings
        ["noInternet"] = "NoInternet",
        ["dndUnavailable"] = "DndUnavailable",
        ["presenceAvailable"] = "PresenceAvailable",
        ["presenceRinging"] = "PresenceRinging",
        ["presenceInCall"] = "PresenceInCall",
        ["presenceOffline"] = "PresenceOffline",
        ["presenceAway"] = "PresenceAway",
        ["dnd"] = "Dnd",

        // self-serve, en-дефолты — у PhoneStrings.
        ["ssPbxCardTitle"] = "RptPbxTitle",
        ["ssPbxNone"] = "CbWhyPbxOffline",
        ["ssPbxNoneHint"] = "AppErrPbxNotReady",
        ["ssPbxProspect"] = "WaitingConfirmation",
        ["ssPbxProspectHint"] = "WaitingConfirmation",
        ["ssPbxOrdered"] = "WaitingConfirmation",
        ["ssPbxOrderedHint"] = "WaitingConfirmation",
        ["ssPbxActive"] = "RptPbxOk",
        ["ssPbxActiveHint"] = "RptPbxOk",
        ["ssPbxSuspended"] = "ChkProbPbxOffline",
        ["ssPbxSuspendedHint"] = "ChkProbPbxOffline",
        ["ssPbxEnded"] = "CbWhyPbxOffline",
        ["ssPbxEndedHint"] = "CbWhyPbxOffline",
        ["ssSetupCta"] = "Settings",
        ["ssManageTitle"] = "Settings",
        ["ssManageReadOnly"] = "AppUnreadable",
        ["ssManageRevoked"] = "AccessDisabled",
        ["ssWizardTitle"] = "Settings",
        ["ssSettingsTitle"] = "Settings",
        ["ssTeamTitle"] = "Favorites",
        ["ssMoneyTitle"] = "OpenInWeb",
        ["ssOfferTitle"] = "RptPbxTitle",
        ["ssOfferSize"] = "SizeTitle",
        ["ssOfferByoc"] = "AppErrPbxNotReady",
        ["ssCommerceNoneTitle"] = "CbWhyPbxOffline",
        ["ssCommerceNoneBody"] = "AppErrForbidden",
        ["ssCommerceExternal"] = "OpenInWeb",
        ["ssCommerceExternalHint"] = "OpenInWeb",
        ["ssCommerceProgramHint"] = "OpenInWeb",
        ["ssWhyStorefrontUnknown"] = "AppErrForbidden",
        ["ssWhyStorefrontNotEligible"] = "AppErrForbidden",
        ["ssWhyMerchantUnavailable"] = "AppErrForbidden",
        ["ssWhyJurisdictionBlocked"] = "AppErrForbidden",
        ["ssWhyCloudMismatch"] = "AppErrForbidden",
        ["ssWhySalesClosed"] = "AppErrForbidden",
        ["ssQuoteTitle"] = "Summary",
        ["ssQuoteConsent"] = "AiConsentAllow",
        ["ssQuoteConfirm"] = "Done",
        ["ssQuoteExpired"] = "LoadFailed",
        ["ssQuoteEstimateHint"] = "Summary",
        ["ssQuoteNotIncluded"] = "Summary",
        ["ssQuoteOffer"] = "OpenInWeb",
        ["ssTopUpTitle"] = "OpenInWeb",
        ["ssTopUpCta"] = "OpenInWeb",
        ["ssInvoiceCta"] = "OpenInWeb",
        ["ssPaymentTitle"] = "Summary",
        ["ssPaymentChecking"] = "WaitingConfirmation",
        ["ssPaymentCheckingHint"] = "WaitingConfirmation",
        ["ssPaymentCredited"] = "Done",
        ["ssPaymentFailed"] = "LoadFailed",
        ["ssPaymentRetry"] = "Retry",
        ["ssPaymentSlow"] = "WaitingConfirmation",
        ["ssPaymentDisputed"] = "AppErrForbidden",
        ["ssPaymentRefunded"] = "Cancel",
        ["ssActivate"] = "TrStart",
        ["ssProvTitle"] = "WaitingConfirmation",
        ["ssProvRequest"] = "WaitingConfirmation",
        ["ssProvMachine"] = "WaitingConfirmation",
        ["ssProvNetwork"] = "WaitingConfirmation",
        ["ssProvReady"] = "RptPbxOk",
        ["ssProvRetrying"] = "WaitingConfirmation",
        ["ssProvFailed"] = "LoadFailed",
        ["ssProvNoCharge"] = "Summary",
        ["ssCancelOrder"] = "Cancel",
        ["ssCancelOrderConfirm"] = "Cancel",
        ["ssKeepOrder"] = "Back",
        ["ssHistoryTitle"] = "Summary",
        ["ssHistoryEmpty"] = "StatusNotKnownYet",
        ["ssNextRetry"] = "Retry",
        ["ssNextQuote"] = "Summary",
        ["ssBack"] = "Back",
        ["ssQuoteTaxIncluded"] = "Summary",

        // доска, en-дефолты — у PhoneStrings.
        ["brdWallTitle"] = "TogHomeQueueLoad",
        ["brdConsoleTitle"] = "Summary",
        ["brdStale"] = "StatusNotKnownYet",
        ["brdStaleHint"] = "StatusNotKnownYet",
        ["brdNoData"] = "StatusNotKnownYet",
        ["brdNoDataHint"] = "StatusNotKnownYet",
        ["brdWaiting"] = "RingStripInQueue",
        ["brdLongestWait"] = "RingStripInQueue",
        ["brdReady"] = "ReadyForCalls",
        ["brdMissedToday"] = "FilterMissed",
        ["brdAnswered"] = "OutcomeAnswered",
        ["brdAbandoned"] = "FilterMissed",
        ["brdSl"] = "Summary",
        ["brdAsa"] = "Summary",
        ["brdCsat"] = "Summary",
        ["brdOutbound"] = "Summary",
        ["brdSummary"] = "Summary",
        ["brdLiveCalls"] = "ShowAllCalls",
        ["brdNoLiveCalls"] = "StatusNotKnownYet",
        ["brdOperators"] = "Favorites",
        ["brdMoreOperators"] = "Favorites",
        ["brdQueues"] = "RingStripInQueue",
        ["brdNoQueues"] = "StatusNotKnownYet",
        ["brdQualityGood"] = "RptPbxOk",
        ["brdQualityPoor"] = "ChkProbPbxOffline",
        ["brdActReady"] = "ComeBack",
        ["brdActPause"] = "Pause",
        ["brdActPauseReason"] = "Pause",
        ["brdActDnd"] = "Dnd",
        ["brdReserve"] = "AskManager",
        ["brdReserveHint"] = "AskManager",
        ["brdCmdSending"] = "QsWaiting",
        ["brdCmdAccepted"] = "WaitingConfirmation",
        ["brdCmdApplied"] = "Done",
        ["brdReadOnly"] = "ManagerCanChange",
        ["brdOpWrapup"] = "GridPaused",
        ["brdMonitorTitle"] = "Listen",
        ["brdMonListen"] = "Listen",
        ["brdMonWhisper"] = "Listen",
        ["brdMonBarge"] = "Listen",
        ["brdMonThisPhone"] = "SipListening",
        ["brdMonOffline"] = "PresenceOffline",
        ["brdMonBusy"] = "PresenceInCall",
        ["brdMonUnsupported"] = "AppErrPbxNotReady",
        ["brdMonPolicy"] = "AppErrForbidden",
        ["brdMonRinging"] = "SipListening",
        ["brdMonStopping"] = "WaitingConfirmation",
        ["brdMonEnded"] = "Done",
        ["brdMonCallEnded"] = "Done",
        ["brdMonNoAnswer"] = "LoadFailed",
        ["brdMonNeedsTalk"] = "PresenceInCall",
        ["brdMonAlready"] = "SipListening",
        ["brdMonOtherSession"] = "SipListening",
        ["brdMonStop"] = "SipClose",
        ["brdMonEndMyCall"] = "Listen",
        ["brdMonEndMyCallHint"] = "PresenceInCall",
        ["brdMonConfirmWhisper"] = "Listen",
        ["brdMonConfirmBarge"] = "Listen",
        ["brdMonKeepOpen"] = "SipListening",
        ["brdFullscreen"] = "Summary",
        ["brdKeepAwake"] = "Summary",

        // умолчания sseErrorMessages.
        ["sseUnknown"] = "LoadFailed",
        ["sseScopeForbidden"] = "AppErrForbidden",
        ["sseTargetForbidden"] = "AppErrForbidden",
        ["sseOwnerOnly"] = "AppErrForbidden",
        ["sseRouteForbidden"] = "AppErrForbidden",
        ["ssePolicyForbidden"] = "AppErrForbidden",
        ["sseCommerceNotAllowed"] = "AppErrForbidden",
        ["sseTargetUnsupported"] = "AppErrPbxNotReady",
        ["sseRateLimited"] = "LoadFailed",
        ["sseDependencyUnavailable"] = "AppErrOffline",
        ["sseStorageUnavailable"] = "AppErrOffline",
        ["sseAuthRequired"] = "AppErrForbidden",
        ["sseSessionExpired"] = "AppErrForbidden",
        ["sseQuoteStale"] = "LoadFailed",
        ["sseNotFound"] = "LoadFailed",
    };

    public static string T(string key)
    {
        // For example, "ssPbxActive" becomes "SsPbxActive"; the rest of the key is left as it is.
        var pascal = Pascal(key);
        // A registered English entry under the PascalCase key takes priority over the map.
        if (PhoneStrings.Table.HasOwn(pascal, "en"))
        {
            return PhoneStrings.Table.Get(pascal);
        }
        // Without a registered entry, "ssPbxActive" resolves through the map to RptPbxOk. An
        // unmapped "sseFoo" yields LoadFailed, and any other unmapped key, such as
        // "brdSpeakerGuest", yields Summary.
        return Fallback.TryGetValue(key, out var mapped)
            ? PhoneStrings.Table.Get(mapped)
            : key.StartsWith("sse", StringComparison.Ordinal)
                ? PhoneStrings.Table.Get("LoadFailed")
                : PhoneStrings.Table.Get("Summary");
    }

    /// <summary>
    /// Formats a key with named values, falling back to joining the values when no registered
    /// format exists for the key.
    /// </summary>
    public static string F(string key, params (string Name, object Value)[] values)
    {
        // Uses the same PascalCase lookup as T, so T, F and Has agree on what counts as
        // registered.
        var pascal = Pascal(key);
        // Зарегистрированный формат — напрямую; иначе непустые значения
        // склеиваются через « · », с заголовком из карты, если он там есть.
        if (PhoneStrings.Table.HasOwn(pascal, "en"))
        {
            // Only a registered format consumes the value names; the fallback branches below use
            // the values alone.
            return PhoneStrings.Table.Format(pascal, values);
        }
        // Each value is converted with the current culture, and values that convert to null or an
        // empty string are dropped. For example, (12, "", "EUR") becomes "12 · EUR".
        var rest = string.Join(" · ", values
            .Select(v => Convert.ToString(v.Value, CultureInfo.CurrentCulture))
            .Where(s => !string.IsNullOrEmpty(s)));
        // When every value is empty, the result is the plain text of the key and no separator is
        // left dangling.
        if (rest.Length == 0)
        {
            // This delegates to T, so an unmapped key still falls back by prefix.
            return T(key);
        }
        return Fallback.ContainsKey(key) ? $"{T(key)}: {rest}" : rest;
    }

    /// <summary>
    /// Reports true only for keys with a real registered English entry; a key served by the map or
    /// by a generic fallback reports false.
    /// </summary>
    public static bool Has(string key) => PhoneStrings.Table.HasOwn(Pascal(key), "en");

    /// <summary>
    /// An empty key is returned as-is, which avoids indexing key[0]. Only the first character is
    /// upper-cased, using invariant rules.
    /// </summary>
    private static string Pascal(string key) => key.Length == 0
        ? key
        : char.ToUpperInvariant(key[0]) + key[1..];
}
