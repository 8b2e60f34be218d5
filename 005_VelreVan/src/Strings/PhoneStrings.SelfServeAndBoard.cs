/*
 * Exposes localized UI text as static members of PhoneStrings, each a thin pass-through to Table.
 * Parameterless properties call Table.Get with a key. Methods call Table.Format with the same kind
 * of key plus one or two (placeholder, value) tuples. The class keeps no text, and
 * expression-bodied members run again on every read, so each access makes a fresh lookup and
 * returns whatever Table gives at that moment. Members form two runs by key prefix, Ss first and
 * then Brd.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Keys are plain string literals rather than nameof expressions. In every member here the
    /// literal is spelled exactly like the member name. Renaming a property therefore leaves the
    /// entry it reads unchanged, while editing the literal quietly points the member at a different
    /// entry. Keep the two spelled alike when adding or renaming members.
    /// </summary>
    public static string SsPbxOrdered        => Table.Get("SsPbxOrdered");
    /// <summary>
    /// Several keys come in pairs where the second adds a Hint suffix to the first, as with
    /// SsPbxOrdered and SsPbxOrderedHint. Each member is its own lookup, so a caller wanting both
    /// texts reads both properties.
    /// </summary>
    public static string SsPbxOrderedHint    => Table.Get("SsPbxOrderedHint");
    public static string SsPbxActive         => Table.Get("SsPbxActive");
    public static string SsPbxActiveHint     => Table.Get("SsPbxActiveHint");
    public static string SsPbxSuspended      => Table.Get("SsPbxSuspended");
    public static string SsPbxSuspendedHint  => Table.Get("SsPbxSuspendedHint");
    public static string SsPbxSuspendedDebt  => Table.Get("SsPbxSuspendedDebt");
    /// <summary>
    /// Formatted members take their argument as object and hand it to Table.Format inside a (name,
    /// value) tuple. The tuple's first item is the placeholder name, and in every member here it
    /// matches the parameter name. For example, SsPbxGraceUntil(d) passes ("date", d). How d
    /// becomes text is decided by Table.Format, not here.
    /// </summary>
    public static string SsPbxGraceUntil(object date) => Table.Format("SsPbxGraceUntil", ("date", date));
    public static string SsPbxEnded          => Table.Get("SsPbxEnded");
    public static string SsPbxEndedHint      => Table.Get("SsPbxEndedHint");
    public static string SsSetupCta          => Table.Get("SsSetupCta");
    public static string SsOfferTitle        => Table.Get("SsOfferTitle");
    public static string SsOfferByoc         => Table.Get("SsOfferByoc");
    public static string SsOfferSize         => Table.Get("SsOfferSize");
    public static string SsCommerceNoneTitle => Table.Get("SsCommerceNoneTitle");
    public static string SsCommerceNoneBody  => Table.Get("SsCommerceNoneBody");
    public static string SsCommerceExternal  => Table.Get("SsCommerceExternal");
    public static string SsCommerceExternalHint => Table.Get("SsCommerceExternalHint");
    public static string SsCommerceProgramHint  => Table.Get("SsCommerceProgramHint");
    /// <summary>
    /// The six SsWhy members are parameterless lookups with no logic of their own. Which one
    /// appears is decided by the caller; this class only maps each key to text.
    /// </summary>
    public static string SsWhyStorefrontUnknown => Table.Get("SsWhyStorefrontUnknown");
    public static string SsWhyStorefrontNotEligible => Table.Get("SsWhyStorefrontNotEligible");
    public static string SsWhyMerchantUnavailable   => Table.Get("SsWhyMerchantUnavailable");
    public static string SsWhyJurisdictionBlocked   => Table.Get("SsWhyJurisdictionBlocked");
    public static string SsWhyCloudMismatch         => Table.Get("SsWhyCloudMismatch");
    public static string SsWhySalesClosed           => Table.Get("SsWhySalesClosed");
    public static string SsQuoteTitle            => Table.Get("SsQuoteTitle");
    /// <summary>
    /// SsQuoteCountry passes a single ("country", value) tuple and SsQuotePlacement a single
    /// ("region", value) tuple. The value is forwarded exactly as received, with no check for null
    /// or empty.
    /// </summary>
    public static string SsQuoteCountry(object country) => Table.Format("SsQuoteCountry", ("country", country));
    public static string SsQuotePlacement(object region)  => Table.Format("SsQuotePlacement", ("region", region));
    /// <summary>
    /// SsQuotePerDay, SsQuoteEstimate, SsQuoteRequired, SsQuoteRecommended and SsQuoteBalance all
    /// use the placeholder name price. One formatted amount can be handed to any of them, and only
    /// the key differs. For example, SsQuoteBalance(p) sends ("price", p).
    /// </summary>
    public static string SsQuotePerDay(object price)      => Table.Format("SsQuotePerDay", ("price", price));
    public static string SsQuoteEstimate(object price)    => Table.Format("SsQuoteEstimate", ("price", price));
    public static string SsQuoteEstimateHint              => Table.Get("SsQuoteEstimateHint");
    /// <summary>
    /// SsQuoteTax uses the placeholder tax. SsQuoteTaxOnTop further down uses rate instead, so the
    /// two are different entries and their argument names are not interchangeable.
    /// </summary>
    public static string SsQuoteTax(object tax) => Table.Format("SsQuoteTax", ("tax", tax));
    public static string SsQuoteRequired(object price)    => Table.Format("SsQuoteRequired", ("price", price));
    public static string SsQuoteRecommended(object price) => Table.Format("SsQuoteRecommended", ("price", price));
    public static string SsQuoteBalance(object price)     => Table.Format("SsQuoteBalance", ("price", price));
    /// <summary>
    /// Passing an int such as SsQuoteChargeRule(30) boxes it to object and sends ("days", 30). Any
    /// number formatting applied to it is whatever Table.Format does.
    /// </summary>
    public static string SsQuoteChargeRule(object days)   => Table.Format("SsQuoteChargeRule", ("days", days));
    public static string SsQuoteOffer            => Table.Get("SsQuoteOffer");
    public static string SsQuoteConsent          => Table.Get("SsQuoteConsent");
    /// <summary>
    /// Because the parameter is object, the compiler accepts a DateTime, a preformatted string or
    /// null alike. Picking the form the table entry is written for is the caller's job.
    /// </summary>
    public static string SsQuoteValidUntil(object time) => Table.Format("SsQuoteValidUntil", ("time", time));
    public static string SsQuoteExpired          => Table.Get("SsQuoteExpired");
    public static string SsQuoteChanged(object old, object @new) => Table.Format("SsQuoteChanged", ("old", old), ("new", @new));
    public static string SsQuoteConfirm          => Table.Get("SsQuoteConfirm");
    public static string SsTopUpTitle            => Table.Get("SsTopUpTitle");
    public static string SsTopUpCta              => Table.Get("SsTopUpCta");
    public static string SsInvoiceCta            => Table.Get("SsInvoiceCta");
    public static string SsPaymentTitle          => Table.Get("SsPaymentTitle");
    /// <summary>
    /// The SsPayment members are separate parameterless lookups, one per key. SsPaymentSlow,
    /// SsPaymentDisputed and SsPaymentRefunded further down extend the same prefix.
    /// </summary>
    public static string SsPaymentChecking       => Table.Get("SsPaymentChecking");
    public static string SsPaymentCheckingHint   => Table.Get("SsPaymentCheckingHint");
    public static string SsPaymentCredited       => Table.Get("SsPaymentCredited");
    public static string SsPaymentFailed         => Table.Get("SsPaymentFailed");
    public static string SsPaymentCancelled      => Table.Get("SsPaymentCancelled");
    public static string SsPaymentRetry          => Table.Get("SsPaymentRetry");
    public static string SsActivate              => Table.Get("SsActivate");
    /// <summary>
    /// The SsProv members are plain lookups. Their order in the class has no effect, since each
    /// reads only its own key.
    /// </summary>
    public static string SsProvTitle             => Table.Get("SsProvTitle");
    public static string SsProvRequest           => Table.Get("SsProvRequest");
    public static string SsProvMachine           => Table.Get("SsProvMachine");
    public static string SsProvNetwork           => Table.Get("SsProvNetwork");
    public static string SsProvReady             => Table.Get("SsProvReady");
    public static string SsProvRetrying          => Table.Get("SsProvRetrying");
    public static string SsProvFailed            => Table.Get("SsProvFailed");
    public static string SsProvNoCharge          => Table.Get("SsProvNoCharge");
    public static string SsCancelOrder           => Table.Get("SsCancelOrder");
    public static string SsHistoryTitle          => Table.Get("SsHistoryTitle");
    /// <summary>
    /// Most members from here to SsHistoryEmpty reuse the SsQuote, SsPayment, SsCancelOrder and
    /// SsHistory prefixes seen above. Their placement away from those runs does not change lookup.
    /// </summary>
    public static string SsQuoteTaxIncluded => Table.Get("SsQuoteTaxIncluded");
    /// <summary>
    /// Sends ("rate", value). This differs from SsQuoteTax, which sends ("tax", value), while
    /// SsQuoteTaxIncluded takes no argument at all.
    /// </summary>
    public static string SsQuoteTaxOnTop(object rate) => Table.Format("SsQuoteTaxOnTop", ("rate", rate));
    public static string SsQuoteNotIncluded => Table.Get("SsQuoteNotIncluded");
    public static string SsPaymentSlow => Table.Get("SsPaymentSlow");
    public static string SsPaymentDisputed => Table.Get("SsPaymentDisputed");
    public static string SsPaymentRefunded => Table.Get("SsPaymentRefunded");
    public static string SsCancelOrderConfirm => Table.Get("SsCancelOrderConfirm");
    public static string SsKeepOrder => Table.Get("SsKeepOrder");
    public static string SsHistoryEmpty => Table.Get("SsHistoryEmpty");
    /// <summary>
    /// SsIapTitle, SsIapStoreNote and SsIapUnavailable all use the placeholder store. SsIapCredit
    /// and SsIapCredited use amount. For example, SsIapCredited(5) sends ("amount", 5).
    /// </summary>
    public static string SsIapTitle(object store)       => Table.Format("SsIapTitle", ("store", store));
    public static string SsIapStoreNote(object store)    => Table.Format("SsIapStoreNote", ("store", store));
    public static string SsIapCredit(object amount)      => Table.Format("SsIapCredit", ("amount", amount));
    public static string SsIapChecking                   => Table.Get("SsIapChecking");
    public static string SsIapPending                    => Table.Get("SsIapPending");
    public static string SsIapCredited(object amount)    => Table.Format("SsIapCredited", ("amount", amount));
    public static string SsIapSaved                      => Table.Get("SsIapSaved");
    public static string SsIapRestricted                 => Table.Get("SsIapRestricted");
    public static string SsIapRefunded                   => Table.Get("SsIapRefunded");
    public static string SsIapStoreCancelled             => Table.Get("SsIapStoreCancelled");
    public static string SsIapHeld                       => Table.Get("SsIapHeld");
    public static string SsIapOtherAccount               => Table.Get("SsIapOtherAccount");
    public static string SsIapUnavailable(object store)  => Table.Format("SsIapUnavailable", ("store", store));
    public static string SsManageTitle           => Table.Get("SsManageTitle");
    public static string SsManageReadOnly        => Table.Get("SsManageReadOnly");
    public static string SsManageRevoked         => Table.Get("SsManageRevoked");
    public static string SsWizardTitle           => Table.Get("SsWizardTitle");
    /// <summary>
    /// Sends two placeholders, n then total. For example, SsWizardStep(2, 7) sends ("n", 2) and
    /// ("total", 7). No range check is done here, so a zero, negative or larger-than-total n
    /// reaches Table.Format unchanged.
    /// </summary>
    public static string SsWizardStep(object n, object total) => Table.Format("SsWizardStep", ("n", n), ("total", total));
    /// <summary>
    /// The eight SsStep members are independent lookups. Nothing in this class ties their number to
    /// the total passed to SsWizardStep.
    /// </summary>
    public static string SsStepNumber            => Table.Get("SsStepNumber");
    public static string SsStepOwnerExt          => Table.Get("SsStepOwnerExt");
    public static string SsStepTeam              => Table.Get("SsStepTeam");
    public static string SsStepInbound           => Table.Get("SsStepInbound");
    public static string SsStepHours             => Table.Get("SsStepHours");
    public static string SsStepVoicemail         => Table.Get("SsStepVoicemail");
    public static string SsStepTestCall          => Table.Get("SsStepTestCall");
    public static string SsStepDone              => Table.Get("SsStepDone");
    public static string SsNoNumberYet           => Table.Get("SsNoNumberYet");
    public static string SsNoNumberHint          => Table.Get("SsNoNumberHint");
    /// <summary>
    /// The five SsCheck members are parameterless lookups. Choosing among them is left entirely to
    /// callers.
    /// </summary>
    public static string SsCheckMissing          => Table.Get("SsCheckMissing");
    public static string SsCheckSaved            => Table.Get("SsCheckSaved");
    public static string SsCheckApplied          => Table.Get("SsCheckApplied");
    public static string SsCheckVerified         => Table.Get("SsCheckVerified");
    public static string SsCheckFailed           => Table.Get("SsCheckFailed");
    public static string SsNotTestedYet          => Table.Get("SsNotTestedYet");
    public static string SsOpenPhone             => Table.Get("SsOpenPhone");
    public static string SsSettingsTitle         => Table.Get("SsSettingsTitle");
    public static string SsTeamTitle             => Table.Get("SsTeamTitle");
    public static string SsInvite                => Table.Get("SsInvite");
    public static string SsInvitePending         => Table.Get("SsInvitePending");
    public static string SsMoneyTitle            => Table.Get("SsMoneyTitle");
    public static string SsStopService           => Table.Get("SsStopService");
    public static string SsStopServiceHint       => Table.Get("SsStopServiceHint");
    public static string SsStopping              => Table.Get("SsStopping");
    public static string SsAccountTitle          => Table.Get("SsAccountTitle");
    /// <summary>
    /// The SsDel run mixes plain lookups with four formatted members: SsDelMoney(balance),
    /// SsDelStatusId(id), SsDelDeviceWarn(owner) and SsDelExpected(time).
    /// </summary>
    public static string SsDelCompanyTitle       => Table.Get("SsDelCompanyTitle");
    public static string SsDelCompanyWarn        => Table.Get("SsDelCompanyWarn");
    public static string SsDelActivePbx          => Table.Get("SsDelActivePbx");
    /// <summary>
    /// Sends ("balance", value). SsDelMoneyAny further down reads a separate key and takes no
    /// argument.
    /// </summary>
    public static string SsDelMoney(object balance) => Table.Format("SsDelMoney", ("balance", balance));
    public static string SsDelRetention          => Table.Get("SsDelRetention");
    public static string SsDelExport             => Table.Get("SsDelExport");
    public static string SsDelReauth             => Table.Get("SsDelReauth");
    public static string SsDelConfirm            => Table.Get("SsDelConfirm");
    public static string SsDelAccepted           => Table.Get("SsDelAccepted");
    public static string SsDelInProgress         => Table.Get("SsDelInProgress");
    public static string SsDelStalled            => Table.Get("SsDelStalled");
    public static string SsDelCompleted          => Table.Get("SsDelCompleted");
    /// <summary>
    /// The id is forwarded as an object under the placeholder id. For example, SsDelStatusId(42)
    /// sends ("id", 42).
    /// </summary>
    public static string SsDelStatusId(object id) => Table.Format("SsDelStatusId", ("id", id));
    public static string SsDelLoginTitle         => Table.Get("SsDelLoginTitle");
    public static string SsDelLoginWarn          => Table.Get("SsDelLoginWarn");
    public static string SsDelDeviceTitle        => Table.Get("SsDelDeviceTitle");
    /// <summary>
    /// Sends ("owner", value) with no null or empty check.
    /// </summary>
    public static string SsDelDeviceWarn(object owner) => Table.Format("SsDelDeviceWarn", ("owner", owner));
    public static string SsDelStatusTitle        => Table.Get("SsDelStatusTitle");
    /// <summary>
    /// Sends ("time", value). Like the other time placeholders in this class, the argument type is
    /// object, so its text form depends on what the caller passes and on Table.Format.
    /// </summary>
    public static string SsDelExpected(object time) => Table.Format("SsDelExpected", ("time", time));
    public static string SsDelMoneyAny           => Table.Get("SsDelMoneyAny");
    public static string SsDelOtherWay           => Table.Get("SsDelOtherWay");
    public static string SsDelOtherWayAction     => Table.Get("SsDelOtherWayAction");
    public static string SsDelWrongAccount       => Table.Get("SsDelWrongAccount");
    public static string SsDelSignedOut          => Table.Get("SsDelSignedOut");
    public static string SsDelCheckStatus        => Table.Get("SsDelCheckStatus");
    public static string SsDelRefundPending      => Table.Get("SsDelRefundPending");
    public static string SsDelRefundCompleted    => Table.Get("SsDelRefundCompleted");
    public static string SsDelRefundFailed       => Table.Get("SsDelRefundFailed");
    public static string SsDelStatusUnavailable  => Table.Get("SsDelStatusUnavailable");
    public static string SsDelEmployer           => Table.Get("SsDelEmployer");
    /// <summary>
    /// The thirteen SsNext members are parameterless lookups that share one prefix.
    /// </summary>
    public static string SsNextConfirmEmail      => Table.Get("SsNextConfirmEmail");
    public static string SsNextPoll              => Table.Get("SsNextPoll");
    public static string SsNextSwitchCloud       => Table.Get("SsNextSwitchCloud");
    public static string SsNextReauth            => Table.Get("SsNextReauth");
    public static string SsNextQuote             => Table.Get("SsNextQuote");
    public static string SsNextConsent           => Table.Get("SsNextConsent");
    public static string SsNextTopUp             => Table.Get("SsNextTopUp");
    public static string SsNextActivate          => Table.Get("SsNextActivate");
    public static string SsNextWaitProvisioning  => Table.Get("SsNextWaitProvisioning");
    public static string SsNextConnectDevice     => Table.Get("SsNextConnectDevice");
    public static string SsNextRetry             => Table.Get("SsNextRetry");
    public static string SsNextPayDebt           => Table.Get("SsNextPayDebt");
    public static string SsNextSupport           => Table.Get("SsNextSupport");

    /// <summary>
    /// From here the keys use the Brd prefix. They are read through the same Table as the Ss
    /// members, and the distinct prefixes keep the two runs' keys apart.
    /// </summary>
    public static string BrdWallTitle => Table.Get("BrdWallTitle");
    public static string BrdConsoleTitle => Table.Get("BrdConsoleTitle");
    /// <summary>
    /// Sends ("day", value).
    /// </summary>
    public static string BrdToday(object day) => Table.Format("BrdToday", ("day", day));
    /// <summary>
    /// BrdUpdatedAgo and BrdStaleHint both use the placeholder sec. For example, BrdUpdatedAgo(45)
    /// sends ("sec", 45). Any cutoff between showing one text or the other lies with the caller,
    /// not here.
    /// </summary>
    public static string BrdUpdatedAgo(object sec) => Table.Format("BrdUpdatedAgo", ("sec", sec));
    public static string BrdStale => Table.Get("BrdStale");
    public static string BrdStaleHint(object sec) => Table.Format("BrdStaleHint", ("sec", sec));
    public static string BrdNoData => Table.Get("BrdNoData");
    public static string BrdNoDataHint => Table.Get("BrdNoDataHint");
    public static string BrdWaiting => Table.Get("BrdWaiting");
    public static string BrdLongestWait => Table.Get("BrdLongestWait");
    public static string BrdReady => Table.Get("BrdReady");
    public static string BrdMissedToday => Table.Get("BrdMissedToday");
    public static string BrdAnswered => Table.Get("BrdAnswered");
    public static string BrdAbandoned => Table.Get("BrdAbandoned");
    public static string BrdSl => Table.Get("BrdSl");
    public static string BrdAsa => Table.Get("BrdAsa");
    public static string BrdCsat => Table.Get("BrdCsat");
    public static string BrdOutbound => Table.Get("BrdOutbound");
    /// <summary>
    /// BrdNoSample, like the other Brd labels around it, is a fixed lookup with no argument.
    /// </summary>
    public static string BrdNoSample => Table.Get("BrdNoSample");
    public static string BrdFullscreen => Table.Get("BrdFullscreen");
    public static string BrdKeepAwake => Table.Get("BrdKeepAwake");
    public static string BrdSummary => Table.Get("BrdSummary");
    public static string BrdLiveCalls => Table.Get("BrdLiveCalls");
    public static string BrdNoLiveCalls => Table.Get("BrdNoLiveCalls");
    public static string BrdOperators => Table.Get("BrdOperators");
    public static string BrdMoreOperators => Table.Get("BrdMoreOperators");
    public static string BrdQueues => Table.Get("BrdQueues");
    public static string BrdNoQueues => Table.Get("BrdNoQueues");
    /// <summary>
    /// BrdCallWaiting and BrdCallTalking each send a single ("time", value) tuple. Formatting a
    /// duration into readable text happens before the call or in Table.Format.
    /// </summary>
    public static string BrdCallWaiting(object time) => Table.Format("BrdCallWaiting", ("time", time));
    public static string BrdCallTalking(object time) => Table.Format("BrdCallTalking", ("time", time));
    /// <summary>
    /// A single object carries all names under one placeholder. The method forwards that object as
    /// received, so joining several names into one string happens before the call or in
    /// Table.Format.
    /// </summary>
    public static string BrdCallRingingAt(object names) => Table.Format("BrdCallRingingAt", ("names", names));
    public static string BrdCallConference => Table.Get("BrdCallConference");
    public static string BrdCallThreeway => Table.Get("BrdCallThreeway");
    public static string BrdCallWaitingHost => Table.Get("BrdCallWaitingHost");
    public static string BrdCallConfHost => Table.Get("BrdCallConfHost");
    /// <summary>
    /// Sends ("n", value). For example, BrdCallConfMembers(3) sends ("n", 3). BrdCallConfAlone is a
    /// separate parameterless key.
    /// </summary>
    public static string BrdCallConfMembers(object n) => Table.Format("BrdCallConfMembers", ("n", n));
    public static string BrdCallConfAlone => Table.Get("BrdCallConfAlone");
    /// <summary>
    /// Sends ("line", value).
    /// </summary>
    public static string BrdCallLine(object line) => Table.Format("BrdCallLine", ("line", line));
    public static string BrdQualityGood => Table.Get("BrdQualityGood");
    public static string BrdQualityPoor => Table.Get("BrdQualityPoor");
    public static string BrdActionsTitle => Table.Get("BrdActionsTitle");
    public static string BrdActReady => Table.Get("BrdActReady");
    public static string BrdActPause => Table.Get("BrdActPause");
    public static string BrdActPauseReason => Table.Get("BrdActPauseReason");
    public static string BrdActDnd => Table.Get("BrdActDnd");
    public static string BrdReserve => Table.Get("BrdReserve");
    public static string BrdReserveHint => Table.Get("BrdReserveHint");
    /// <summary>
    /// BrdCmdSending, BrdCmdAccepted and BrdCmdApplied are plain lookups. BrdCmdFailed is the only
    /// member of the BrdCmd run that takes an argument.
    /// </summary>
    public static string BrdCmdSending => Table.Get("BrdCmdSending");
    public static string BrdCmdAccepted => Table.Get("BrdCmdAccepted");
    public static string BrdCmdApplied => Table.Get("BrdCmdApplied");
    /// <summary>
    /// Sends ("reason", value). The reason object is forwarded as received.
    /// </summary>
    public static string BrdCmdFailed(object reason) => Table.Format("BrdCmdFailed", ("reason", reason));
    public static string BrdReadOnly => Table.Get("BrdReadOnly");
    public static string BrdOpWrapup => Table.Get("BrdOpWrapup");
    public static string BrdSpeakerGuest => Table.Get("BrdSpeakerGuest");
    /// <summary>
    /// Within the BrdMon run, BrdMonNow is the only formatted member and all others are
    /// parameterless lookups.
    /// </summary>
    public static string BrdMonitorTitle => Table.Get("BrdMonitorTitle");
    public static string BrdMonListen => Table.Get("BrdMonListen");
    public static string BrdMonWhisper => Table.Get("BrdMonWhisper");
    public static string BrdMonBarge => Table.Get("BrdMonBarge");
    public static string BrdMonThisPhone => Table.Get("BrdMonThisPhone");
    public static string BrdMonOffline => Table.Get("BrdMonOffline");
    public static string BrdMonBusy => Table.Get("BrdMonBusy");
    public static string BrdMonUnsupported => Table.Get("BrdMonUnsupported");
    public static string BrdMonPolicy => Table.Get("BrdMonPolicy");
    /// <summary>
    /// Sends ("mode", value). For example, BrdMonNow(x) sends ("mode", x), and the text x becomes
    /// is decided by Table.Format.
    /// </summary>
    public static string BrdMonNow(object mode) => Table.Format("BrdMonNow", ("mode", mode));
    public static string BrdMonRinging => Table.Get("BrdMonRinging");
    public static string BrdMonStopping => Table.Get("BrdMonStopping");
    public static string BrdMonEnded => Table.Get("BrdMonEnded");
    public static string BrdMonCallEnded => Table.Get("BrdMonCallEnded");
    public static string BrdMonNoAnswer => Table.Get("BrdMonNoAnswer");
    public static string BrdMonNeedsTalk => Table.Get("BrdMonNeedsTalk");
    public static string BrdMonAlready => Table.Get("BrdMonAlready");
    public static string BrdMonOtherSession => Table.Get("BrdMonOtherSession");
    public static string BrdMonStop => Table.Get("BrdMonStop");
    public static string BrdMonEndMyCall => Table.Get("BrdMonEndMyCall");
    public static string BrdMonEndMyCallHint => Table.Get("BrdMonEndMyCallHint");
    public static string BrdMonConfirmWhisper => Table.Get("BrdMonConfirmWhisper");
    public static string BrdMonConfirmBarge => Table.Get("BrdMonConfirmBarge");
    public static string BrdMonKeepOpen => Table.Get("BrdMonKeepOpen");
    /// <summary>
    /// The four BrdOrder members are plain lookups.
    /// </summary>
    public static string BrdOrderToTop => Table.Get("BrdOrderToTop");
    public static string BrdOrderReset => Table.Get("BrdOrderReset");
    public static string BrdOrderHandle => Table.Get("BrdOrderHandle");
    public static string BrdOrderHint => Table.Get("BrdOrderHint");
    /// <summary>
    /// The BrdNum run is made up of parameterless lookups plus three formatted members:
    /// BrdNumShown, BrdNumShared and BrdNumUpdatedBy.
    /// </summary>
    public static string BrdNumOpen => Table.Get("BrdNumOpen");
    public static string BrdNumTitle => Table.Get("BrdNumTitle");
    public static string BrdNumBook => Table.Get("BrdNumBook");
    public static string BrdNumNameLabel => Table.Get("BrdNumNameLabel");
    public static string BrdNumNameHint => Table.Get("BrdNumNameHint");
    public static string BrdNumDescLabel => Table.Get("BrdNumDescLabel");
    public static string BrdNumSave => Table.Get("BrdNumSave");
    public static string BrdNumRevert => Table.Get("BrdNumRevert");
    public static string BrdNumSaved => Table.Get("BrdNumSaved");
    public static string BrdNumRemove => Table.Get("BrdNumRemove");
    public static string BrdNumRemoveConfirm => Table.Get("BrdNumRemoveConfirm");
    public static string BrdNumRemoved => Table.Get("BrdNumRemoved");
    public static string BrdNumNotInBook => Table.Get("BrdNumNotInBook");
    /// <summary>
    /// BrdNumShown and BrdNumUpdatedBy both use the placeholder name. BrdNumShared uses n. For
    /// example, BrdNumShared(4) sends ("n", 4).
    /// </summary>
    public static string BrdNumShown(object name) => Table.Format("BrdNumShown", ("name", name));
    public static string BrdNumShared(object n) => Table.Format("BrdNumShared", ("n", n));
    public static string BrdNumUpdatedBy(object name) => Table.Format("BrdNumUpdatedBy", ("name", name));
    public static string BrdNumCrmHint => Table.Get("BrdNumCrmHint");
    public static string BrdNumReadOnly => Table.Get("BrdNumReadOnly");
    public static string BrdNumHistory => Table.Get("BrdNumHistory");
    public static string BrdNumHistoryMine => Table.Get("BrdNumHistoryMine");
    public static string BrdNumHistoryNone => Table.Get("BrdNumHistoryNone");
    public static string BrdNumHistoryEmpty => Table.Get("BrdNumHistoryEmpty");
    public static string BrdNumHistoryMore => Table.Get("BrdNumHistoryMore");
    public static string BrdNumPartial => Table.Get("BrdNumPartial");
    /// <summary>
    /// The eight BrdNumErr members are plain lookups. Mapping a failure to one of them is done by
    /// callers.
    /// </summary>
    public static string BrdNumErrNoAccess => Table.Get("BrdNumErrNoAccess");
    public static string BrdNumErrForbidden => Table.Get("BrdNumErrForbidden");
    public static string BrdNumErrReadOnly => Table.Get("BrdNumErrReadOnly");
    public static string BrdNumErrTooLong => Table.Get("BrdNumErrTooLong");
    public static string BrdNumErrNameTooLong => Table.Get("BrdNumErrNameTooLong");
    public static string BrdNumErrNameRequired => Table.Get("BrdNumErrNameRequired");
    public static string BrdNumErrFull => Table.Get("BrdNumErrFull");
    public static string BrdNumErrPhone => Table.Get("BrdNumErrPhone");
}
