/*
 * Exposes named text entries as static members of one partial class, in two groups marked by the
 * prefixes Ss and Brd. Each property reads its text on every access by passing a literal key to
 * Table.Get. Each method passes its key and an array of (name, value) pairs to Table.Format. In
 * every member here the key literal spells the member's own name. The class holds no fields or
 * state of its own, so the text returned depends only on Table at the moment of the call.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Expression-bodied, so each read calls Table.Get again and nothing is cached here. The key is
    /// a string literal rather than nameof, so renaming the property does not change the key it
    /// looks up.
    /// </summary>
    public static string SsPbxActive => Table.Get("SsPbxActive");
    public static string SsPbxActiveHint => Table.Get("SsPbxActiveHint");
    public static string SsPbxSuspended => Table.Get("SsPbxSuspended");
    public static string SsPbxSuspendedHint => Table.Get("SsPbxSuspendedHint");
    public static string SsPbxSuspendedDebt => Table.Get("SsPbxSuspendedDebt");
    /// <summary>
    /// Takes object so any value can be passed; a value type such as a date struct is boxed into
    /// the tuple. This class does no formatting of the date itself, and Table.Format receives it as
    /// given.
    /// </summary>
    public static string SsPbxGraceUntil(object date) =>
        Table.Format("SsPbxGraceUntil", new (string, object)[] { ("date", date) });
    /// <summary>
    /// The other parts of this partial class share one member namespace. A new entry whose name
    /// already exists in another part will not compile, even though the key string could be the
    /// same.
    /// </summary>
    public static string SsPbxEnded => Table.Get("SsPbxEnded");
    public static string SsPbxEndedHint => Table.Get("SsPbxEndedHint");
    public static string SsSetupCta => Table.Get("SsSetupCta");
    public static string SsOfferTitle => Table.Get("SsOfferTitle");
    public static string SsOfferByoc => Table.Get("SsOfferByoc");
    public static string SsOfferSize => Table.Get("SsOfferSize");
    /// <summary>
    /// These entries take no arguments, so callers choose among them by the state they display.
    /// Nothing in this class links them or picks one.
    /// </summary>
    public static string SsCommerceNoneTitle => Table.Get("SsCommerceNoneTitle");
    public static string SsCommerceNoneBody => Table.Get("SsCommerceNoneBody");
    public static string SsCommerceExternal => Table.Get("SsCommerceExternal");
    public static string SsCommerceExternalHint => Table.Get("SsCommerceExternalHint");
    public static string SsCommerceProgramHint => Table.Get("SsCommerceProgramHint");
    /// <summary>
    /// Each of these reason texts is a separate property, so a caller maps its own reason value to
    /// one of them. No lookup by reason code exists here.
    /// </summary>
    public static string SsWhyStorefrontUnknown => Table.Get("SsWhyStorefrontUnknown");
    public static string SsWhyStorefrontNotEligible => Table.Get("SsWhyStorefrontNotEligible");
    public static string SsWhyMerchantUnavailable => Table.Get("SsWhyMerchantUnavailable");
    public static string SsWhyJurisdictionBlocked => Table.Get("SsWhyJurisdictionBlocked");
    public static string SsWhyCloudMismatch => Table.Get("SsWhyCloudMismatch");
    public static string SsWhySalesClosed => Table.Get("SsWhySalesClosed");
    /// <summary>
    /// Entries that take a value use Table.Format. Entries that take none use Table.Get, even when
    /// they sit next to each other in the same group.
    /// </summary>
    public static string SsQuoteTitle => Table.Get("SsQuoteTitle");
    /// <summary>
    /// The placeholder name is the literal "country", not the parameter. Renaming the C# parameter
    /// leaves the call unchanged, while editing the literal changes the name Table.Format receives.
    /// </summary>
    public static string SsQuoteCountry(object country) =>
        Table.Format("SsQuoteCountry", new (string, object)[] { ("country", country) });
    public static string SsQuotePlacement(object region) =>
        Table.Format("SsQuotePlacement", new (string, object)[] { ("region", region) });
    /// <summary>
    /// The price is handed over untouched as an object. Any currency or number formatting is left
    /// to Table.Format or to the value's own conversion, not done here.
    /// </summary>
    public static string SsQuotePerDay(object price) =>
        Table.Format("SsQuotePerDay", new (string, object)[] { ("price", price) });
    /// <summary>
    /// This method has the same shape as SsQuotePerDay, with the same "price" name, but uses a
    /// different key. The two calls differ only in which stored entry Table.Format is asked for.
    /// </summary>
    public static string SsQuoteEstimate(object price) =>
        Table.Format("SsQuoteEstimate", new (string, object)[] { ("price", price) });
    public static string SsQuoteEstimateHint => Table.Get("SsQuoteEstimateHint");
    public static string SsQuoteTax(object tax) =>
        Table.Format("SsQuoteTax", new (string, object)[] { ("tax", tax) });
    /// <summary>
    /// The same single "price" pair is used here and by the two methods below. Only the key
    /// differs, so swapping keys by mistake would still compile and run.
    /// </summary>
    public static string SsQuoteRequired(object price) =>
        Table.Format("SsQuoteRequired", new (string, object)[] { ("price", price) });
    public static string SsQuoteRecommended(object price) =>
        Table.Format("SsQuoteRecommended", new (string, object)[] { ("price", price) });
    public static string SsQuoteBalance(object price) =>
        Table.Format("SsQuoteBalance", new (string, object)[] { ("price", price) });
    /// <summary>
    /// A call such as SsQuoteChargeRule(3) passes the key "SsQuoteChargeRule" and the array
    /// [("days", 3)], where the int 3 is boxed. Table.Format then gets both.
    /// </summary>
    public static string SsQuoteChargeRule(object days) =>
        Table.Format("SsQuoteChargeRule", new (string, object)[] { ("days", days) });
    public static string SsQuoteOffer => Table.Get("SsQuoteOffer");
    public static string SsQuoteConsent => Table.Get("SsQuoteConsent");
    /// <summary>
    /// The time is passed as an object, so a DateTime or a preformatted string are both accepted.
    /// Which one the caller passes decides what Table.Format has to work with.
    /// </summary>
    public static string SsQuoteValidUntil(object time) =>
        Table.Format("SsQuoteValidUntil", new (string, object)[] { ("time", time) });
    public static string SsQuoteExpired => Table.Get("SsQuoteExpired");
    public static string SsQuoteChanged(object old, object @new) =>
        Table.Format("SsQuoteChanged", new (string, object)[] { ("old", old), ("new", @new) });
    public static string SsQuoteConfirm => Table.Get("SsQuoteConfirm");
    /// <summary>
    /// These, and the rest of the no-argument block down to SsHistoryTitle, each make one Table.Get
    /// call with their own name as key.
    /// </summary>
    public static string SsTopUpTitle => Table.Get("SsTopUpTitle");
    public static string SsTopUpCta => Table.Get("SsTopUpCta");
    public static string SsInvoiceCta => Table.Get("SsInvoiceCta");
    /// <summary>
    /// Each payment state has its own property. A caller showing progress reads a different member
    /// for each state rather than passing the state in.
    /// </summary>
    public static string SsPaymentTitle => Table.Get("SsPaymentTitle");
    public static string SsPaymentChecking => Table.Get("SsPaymentChecking");
    public static string SsPaymentCheckingHint => Table.Get("SsPaymentCheckingHint");
    public static string SsPaymentCredited => Table.Get("SsPaymentCredited");
    public static string SsPaymentFailed => Table.Get("SsPaymentFailed");
    public static string SsPaymentCancelled => Table.Get("SsPaymentCancelled");
    public static string SsPaymentRetry => Table.Get("SsPaymentRetry");
    public static string SsActivate => Table.Get("SsActivate");
    /// <summary>
    /// The step texts are independent properties. Any ordering of the steps comes from the caller,
    /// since this class only supplies text per key.
    /// </summary>
    public static string SsProvTitle => Table.Get("SsProvTitle");
    public static string SsProvRequest => Table.Get("SsProvRequest");
    public static string SsProvMachine => Table.Get("SsProvMachine");
    public static string SsProvNetwork => Table.Get("SsProvNetwork");
    public static string SsProvReady => Table.Get("SsProvReady");
    public static string SsProvRetrying => Table.Get("SsProvRetrying");
    public static string SsProvFailed => Table.Get("SsProvFailed");
    public static string SsProvNoCharge => Table.Get("SsProvNoCharge");
    public static string SsCancelOrder => Table.Get("SsCancelOrder");
    public static string SsHistoryTitle => Table.Get("SsHistoryTitle");
    /// <summary>
    /// These entries come after SsHistoryTitle rather than beside the related quote and payment
    /// entries. Member order in the class has no effect on lookup, which goes only by the key
    /// literal.
    /// </summary>
    public static string SsQuoteTaxIncluded => Table.Get("SsQuoteTaxIncluded");
    /// <summary>
    /// The rate is forwarded unchanged under the name "rate". Whether it arrives as a fraction or a
    /// percentage number is decided by the caller, not here.
    /// </summary>
    public static string SsQuoteTaxOnTop(object rate) =>
        Table.Format("SsQuoteTaxOnTop", new (string, object)[] { ("rate", rate) });
    public static string SsQuoteNotIncluded => Table.Get("SsQuoteNotIncluded");
    public static string SsPaymentSlow => Table.Get("SsPaymentSlow");
    public static string SsPaymentDisputed => Table.Get("SsPaymentDisputed");
    public static string SsPaymentRefunded => Table.Get("SsPaymentRefunded");
    public static string SsCancelOrderConfirm => Table.Get("SsCancelOrderConfirm");
    public static string SsKeepOrder => Table.Get("SsKeepOrder");
    public static string SsHistoryEmpty => Table.Get("SsHistoryEmpty");
    /// <summary>
    /// This method and the other store methods below use the same "store" name, so one store value
    /// can be passed to each of them.
    /// </summary>
    public static string SsIapTitle(object store) =>
        Table.Format("SsIapTitle", new (string, object)[] { ("store", store) });
    public static string SsIapStoreNote(object store) =>
        Table.Format("SsIapStoreNote", new (string, object)[] { ("store", store) });
    /// <summary>
    /// The amount is boxed into the pair as given. SsIapCredit(5m) sends [("amount", 5m)] under the
    /// key "SsIapCredit".
    /// </summary>
    public static string SsIapCredit(object amount) =>
        Table.Format("SsIapCredit", new (string, object)[] { ("amount", amount) });
    public static string SsIapChecking => Table.Get("SsIapChecking");
    public static string SsIapPending => Table.Get("SsIapPending");
    /// <summary>
    /// This method has the same argument shape as SsIapCredit, but Table.Format is asked for the
    /// "SsIapCredited" entry instead.
    /// </summary>
    public static string SsIapCredited(object amount) =>
        Table.Format("SsIapCredited", new (string, object)[] { ("amount", amount) });
    public static string SsIapSaved => Table.Get("SsIapSaved");
    public static string SsIapRestricted => Table.Get("SsIapRestricted");
    public static string SsIapRefunded => Table.Get("SsIapRefunded");
    public static string SsIapStoreCancelled => Table.Get("SsIapStoreCancelled");
    public static string SsIapHeld => Table.Get("SsIapHeld");
    public static string SsIapOtherAccount => Table.Get("SsIapOtherAccount");
    /// <summary>
    /// The store value is the only input, under the same "store" name as the other store methods
    /// above.
    /// </summary>
    public static string SsIapUnavailable(object store) =>
        Table.Format("SsIapUnavailable", new (string, object)[] { ("store", store) });
    /// <summary>
    /// These read with Table.Get, the same as every other no-argument entry in this class.
    /// </summary>
    public static string SsManageTitle => Table.Get("SsManageTitle");
    public static string SsManageReadOnly => Table.Get("SsManageReadOnly");
    public static string SsManageRevoked => Table.Get("SsManageRevoked");
    public static string SsWizardTitle => Table.Get("SsWizardTitle");
    /// <summary>
    /// SsWizardStep(2, 8) sends [("n", 2), ("total", 8)]. This method does no range check, so n
    /// greater than total or a zero total is passed on as is.
    /// </summary>
    public static string SsWizardStep(object n, object total) =>
        Table.Format("SsWizardStep", new (string, object)[] { ("n", n), ("total", total) });
    /// <summary>
    /// Each of these wizard step labels is its own property. The count and order of the steps shown
    /// come from the caller, not from this class.
    /// </summary>
    public static string SsStepNumber => Table.Get("SsStepNumber");
    public static string SsStepOwnerExt => Table.Get("SsStepOwnerExt");
    public static string SsStepTeam => Table.Get("SsStepTeam");
    public static string SsStepInbound => Table.Get("SsStepInbound");
    public static string SsStepHours => Table.Get("SsStepHours");
    public static string SsStepVoicemail => Table.Get("SsStepVoicemail");
    public static string SsStepTestCall => Table.Get("SsStepTestCall");
    public static string SsStepDone => Table.Get("SsStepDone");
    public static string SsNoNumberYet => Table.Get("SsNoNumberYet");
    public static string SsNoNumberHint => Table.Get("SsNoNumberHint");
    /// <summary>
    /// These check-state texts are separate properties. A caller turns its own check status into
    /// one of these reads.
    /// </summary>
    public static string SsCheckMissing => Table.Get("SsCheckMissing");
    public static string SsCheckSaved => Table.Get("SsCheckSaved");
    public static string SsCheckApplied => Table.Get("SsCheckApplied");
    public static string SsCheckVerified => Table.Get("SsCheckVerified");
    public static string SsCheckFailed => Table.Get("SsCheckFailed");
    public static string SsNotTestedYet => Table.Get("SsNotTestedYet");
    public static string SsOpenPhone => Table.Get("SsOpenPhone");
    /// <summary>
    /// These are plain section labels, each one a single Table.Get call by its own name.
    /// </summary>
    public static string SsSettingsTitle => Table.Get("SsSettingsTitle");
    public static string SsTeamTitle => Table.Get("SsTeamTitle");
    public static string SsInvite => Table.Get("SsInvite");
    public static string SsInvitePending => Table.Get("SsInvitePending");
    public static string SsMoneyTitle => Table.Get("SsMoneyTitle");
    public static string SsStopService => Table.Get("SsStopService");
    public static string SsStopServiceHint => Table.Get("SsStopServiceHint");
    public static string SsStopping => Table.Get("SsStopping");
    public static string SsAccountTitle => Table.Get("SsAccountTitle");
    public static string SsDelCompanyTitle => Table.Get("SsDelCompanyTitle");
    public static string SsDelCompanyWarn => Table.Get("SsDelCompanyWarn");
    public static string SsDelActivePbx => Table.Get("SsDelActivePbx");
    /// <summary>
    /// The balance is passed as an object without sign or zero handling here, so a zero or negative
    /// balance goes to Table.Format unchanged.
    /// </summary>
    public static string SsDelMoney(object balance) =>
        Table.Format("SsDelMoney", new (string, object)[] { ("balance", balance) });
    /// <summary>
    /// The deletion flow texts from here down are split into one property or method per state. A
    /// caller picks the member that matches the status it currently holds.
    /// </summary>
    public static string SsDelRetention => Table.Get("SsDelRetention");
    public static string SsDelExport => Table.Get("SsDelExport");
    public static string SsDelReauth => Table.Get("SsDelReauth");
    public static string SsDelConfirm => Table.Get("SsDelConfirm");
    public static string SsDelAccepted => Table.Get("SsDelAccepted");
    public static string SsDelInProgress => Table.Get("SsDelInProgress");
    public static string SsDelStalled => Table.Get("SsDelStalled");
    public static string SsDelCompleted => Table.Get("SsDelCompleted");
    /// <summary>
    /// The id is forwarded under the name "id" exactly as received. A null id is placed into the
    /// tuple like any other value.
    /// </summary>
    public static string SsDelStatusId(object id) =>
        Table.Format("SsDelStatusId", new (string, object)[] { ("id", id) });
    public static string SsDelLoginTitle => Table.Get("SsDelLoginTitle");
    public static string SsDelLoginWarn => Table.Get("SsDelLoginWarn");
    public static string SsDelDeviceTitle => Table.Get("SsDelDeviceTitle");
    /// <summary>
    /// The owner value goes in under the name "owner". Nothing in this method checks or shortens
    /// it.
    /// </summary>
    public static string SsDelDeviceWarn(object owner) =>
        Table.Format("SsDelDeviceWarn", new (string, object)[] { ("owner", owner) });
    public static string SsDelStatusTitle => Table.Get("SsDelStatusTitle");
    /// <summary>
    /// This method has the same shape as SsQuoteValidUntil, with a "time" pair, but a different
    /// key.
    /// </summary>
    public static string SsDelExpected(object time) =>
        Table.Format("SsDelExpected", new (string, object)[] { ("time", time) });
    public static string SsDelMoneyAny => Table.Get("SsDelMoneyAny");
    public static string SsDelOtherWay => Table.Get("SsDelOtherWay");
    public static string SsDelOtherWayAction => Table.Get("SsDelOtherWayAction");
    public static string SsDelWrongAccount => Table.Get("SsDelWrongAccount");
    public static string SsDelSignedOut => Table.Get("SsDelSignedOut");
    public static string SsDelCheckStatus => Table.Get("SsDelCheckStatus");
    /// <summary>
    /// There is one property per refund outcome, so adding an outcome means adding a member here
    /// and an entry for its key in Table.
    /// </summary>
    public static string SsDelRefundPending => Table.Get("SsDelRefundPending");
    public static string SsDelRefundCompleted => Table.Get("SsDelRefundCompleted");
    public static string SsDelRefundFailed => Table.Get("SsDelRefundFailed");
    public static string SsDelStatusUnavailable => Table.Get("SsDelStatusUnavailable");
    public static string SsDelEmployer => Table.Get("SsDelEmployer");
    /// <summary>
    /// This group of entries gives one property per next step. A caller maps its own next-step
    /// value to one member, since no shared lookup exists in this class.
    /// </summary>
    public static string SsNextConfirmEmail => Table.Get("SsNextConfirmEmail");
    public static string SsNextPoll => Table.Get("SsNextPoll");
    public static string SsNextSwitchCloud => Table.Get("SsNextSwitchCloud");
    public static string SsNextReauth => Table.Get("SsNextReauth");
    public static string SsNextQuote => Table.Get("SsNextQuote");
    public static string SsNextConsent => Table.Get("SsNextConsent");
    public static string SsNextTopUp => Table.Get("SsNextTopUp");
    public static string SsNextActivate => Table.Get("SsNextActivate");
    public static string SsNextWaitProvisioning => Table.Get("SsNextWaitProvisioning");
    public static string SsNextConnectDevice => Table.Get("SsNextConnectDevice");
    public static string SsNextRetry => Table.Get("SsNextRetry");
    public static string SsNextPayDebt => Table.Get("SsNextPayDebt");
    public static string SsNextSupport => Table.Get("SsNextSupport");

    /// <summary>
    /// The Brd entries follow the same two patterns as the Ss entries, with the key equal to the
    /// member name.
    /// </summary>
    public static string BrdWallTitle => Table.Get("BrdWallTitle");
    public static string BrdConsoleTitle => Table.Get("BrdConsoleTitle");
    public static string BrdToday(object day) =>
        Table.Format("BrdToday", new (string, object)[] { ("day", day) });
    /// <summary>
    /// The seconds value is boxed as given. BrdUpdatedAgo(42) sends [("sec", 42)], and this method
    /// does no unit conversion or rounding.
    /// </summary>
    public static string BrdUpdatedAgo(object sec) =>
        Table.Format("BrdUpdatedAgo", new (string, object)[] { ("sec", sec) });
    public static string BrdStale => Table.Get("BrdStale");
    /// <summary>
    /// This method uses the same "sec" name as BrdUpdatedAgo, so one seconds value can feed both
    /// the stale label and its hint.
    /// </summary>
    public static string BrdStaleHint(object sec) =>
        Table.Format("BrdStaleHint", new (string, object)[] { ("sec", sec) });
    public static string BrdNoData => Table.Get("BrdNoData");
    public static string BrdNoDataHint => Table.Get("BrdNoDataHint");
    public static string BrdWaiting => Table.Get("BrdWaiting");
    public static string BrdLongestWait => Table.Get("BrdLongestWait");
    public static string BrdReady => Table.Get("BrdReady");
    public static string BrdMissedToday => Table.Get("BrdMissedToday");
    public static string BrdAnswered => Table.Get("BrdAnswered");
    public static string BrdAbandoned => Table.Get("BrdAbandoned");
    /// <summary>
    /// These short metric labels are plain Table.Get reads, the same as the longer entries.
    /// </summary>
    public static string BrdSl => Table.Get("BrdSl");
    public static string BrdAsa => Table.Get("BrdAsa");
    public static string BrdCsat => Table.Get("BrdCsat");
    public static string BrdOutbound => Table.Get("BrdOutbound");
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
    /// This method takes a "time" pair like BrdCallTalking below. The time value is passed through
    /// without any duration formatting here.
    /// </summary>
    public static string BrdCallWaiting(object time) =>
        Table.Format("BrdCallWaiting", new (string, object)[] { ("time", time) });
    public static string BrdCallTalking(object time) =>
        Table.Format("BrdCallTalking", new (string, object)[] { ("time", time) });
    /// <summary>
    /// The names argument is a single object. If a caller passes a collection, it reaches
    /// Table.Format as that collection and is not joined here.
    /// </summary>
    public static string BrdCallRingingAt(object names) =>
        Table.Format("BrdCallRingingAt", new (string, object)[] { ("names", names) });
    public static string BrdCallConference => Table.Get("BrdCallConference");
    public static string BrdCallThreeway => Table.Get("BrdCallThreeway");
    public static string BrdCallWaitingHost => Table.Get("BrdCallWaitingHost");
    public static string BrdCallConfHost => Table.Get("BrdCallConfHost");
    /// <summary>
    /// The count goes in as "n". Zero is not special-cased here, and a separate property,
    /// BrdCallConfAlone, exists as its own entry.
    /// </summary>
    public static string BrdCallConfMembers(object n) =>
        Table.Format("BrdCallConfMembers", new (string, object)[] { ("n", n) });
    public static string BrdCallConfAlone => Table.Get("BrdCallConfAlone");
    /// <summary>
    /// The line value is forwarded under the name "line" without any change.
    /// </summary>
    public static string BrdCallLine(object line) =>
        Table.Format("BrdCallLine", new (string, object)[] { ("line", line) });
    public static string BrdQualityGood => Table.Get("BrdQualityGood");
    public static string BrdQualityPoor => Table.Get("BrdQualityPoor");
    public static string BrdActionsTitle => Table.Get("BrdActionsTitle");
    public static string BrdActReady => Table.Get("BrdActReady");
    public static string BrdActPause => Table.Get("BrdActPause");
    public static string BrdActPauseReason => Table.Get("BrdActPauseReason");
    public static string BrdActDnd => Table.Get("BrdActDnd");
    public static string BrdReserve => Table.Get("BrdReserve");
    public static string BrdReserveHint => Table.Get("BrdReserveHint");
    public static string BrdCmdSending => Table.Get("BrdCmdSending");
    public static string BrdCmdAccepted => Table.Get("BrdCmdAccepted");
    public static string BrdCmdApplied => Table.Get("BrdCmdApplied");
    /// <summary>
    /// The reason object is forwarded unchanged. Whatever the caller passes, such as an exception
    /// message or a code, is what Table.Format receives.
    /// </summary>
    public static string BrdCmdFailed(object reason) =>
        Table.Format("BrdCmdFailed", new (string, object)[] { ("reason", reason) });
    public static string BrdReadOnly => Table.Get("BrdReadOnly");
    public static string BrdOpWrapup => Table.Get("BrdOpWrapup");
    public static string BrdSpeakerGuest => Table.Get("BrdSpeakerGuest");
    /// <summary>
    /// The monitor state texts below are one property per state, plus BrdMonNow, which takes a mode
    /// value.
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
    /// The mode is passed as an object. A caller may pass a text from BrdMonListen, BrdMonWhisper
    /// or BrdMonBarge, or any other value, since no check is made.
    /// </summary>
    public static string BrdMonNow(object mode) =>
        Table.Format("BrdMonNow", new (string, object)[] { ("mode", mode) });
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
    /// These are labels for ordering actions, each one a single keyed read.
    /// </summary>
    public static string BrdOrderToTop => Table.Get("BrdOrderToTop");
    public static string BrdOrderReset => Table.Get("BrdOrderReset");
    public static string BrdOrderHandle => Table.Get("BrdOrderHandle");
    public static string BrdOrderHint => Table.Get("BrdOrderHint");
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
    /// The name pair is forwarded as given. An empty or null name is not replaced with a default
    /// here.
    /// </summary>
    public static string BrdNumShown(object name) =>
        Table.Format("BrdNumShown", new (string, object)[] { ("name", name) });
    /// <summary>
    /// The count goes in under "n", the same name used by BrdCallConfMembers and SsWizardStep, but
    /// each method uses its own key.
    /// </summary>
    public static string BrdNumShared(object n) =>
        Table.Format("BrdNumShared", new (string, object)[] { ("n", n) });
    /// <summary>
    /// This method has the same single "name" pair as BrdNumShown, with a different key.
    /// </summary>
    public static string BrdNumUpdatedBy(object name) =>
        Table.Format("BrdNumUpdatedBy", new (string, object)[] { ("name", name) });
    public static string BrdNumCrmHint => Table.Get("BrdNumCrmHint");
    public static string BrdNumReadOnly => Table.Get("BrdNumReadOnly");
    public static string BrdNumHistory => Table.Get("BrdNumHistory");
    public static string BrdNumHistoryMine => Table.Get("BrdNumHistoryMine");
    public static string BrdNumHistoryNone => Table.Get("BrdNumHistoryNone");
    public static string BrdNumHistoryEmpty => Table.Get("BrdNumHistoryEmpty");
    public static string BrdNumHistoryMore => Table.Get("BrdNumHistoryMore");
    public static string BrdNumPartial => Table.Get("BrdNumPartial");
    /// <summary>
    /// There is one property per error case. A caller maps each failure it detects to one of these,
    /// and the last one, BrdNumErrFailed, is just another keyed read.
    /// </summary>
    public static string BrdNumErrNoAccess => Table.Get("BrdNumErrNoAccess");
    public static string BrdNumErrForbidden => Table.Get("BrdNumErrForbidden");
    public static string BrdNumErrReadOnly => Table.Get("BrdNumErrReadOnly");
    public static string BrdNumErrTooLong => Table.Get("BrdNumErrTooLong");
    public static string BrdNumErrNameTooLong => Table.Get("BrdNumErrNameTooLong");
    public static string BrdNumErrNameRequired => Table.Get("BrdNumErrNameRequired");
    public static string BrdNumErrFull => Table.Get("BrdNumErrFull");
    public static string BrdNumErrPhone => Table.Get("BrdNumErrPhone");
    public static string BrdNumErrOffline => Table.Get("BrdNumErrOffline");
    public static string BrdNumErrFailed => Table.Get("BrdNumErrFailed");
}
