/*
 * Gives the phone screens their text as static members of PhoneStrings. Properties hand a fixed
 * key to Table.Get, and methods hand a key plus named argument pairs to Table.Format; each returns
 * whatever string comes back. In every member here the key text is identical to the member's own
 * name, and in every method each pair's name is identical to the parameter it carries. So the C#
 * name, the key and the placeholder names have to be changed together. Members are
 * expression-bodied, so nothing is stored and each read calls into Table again; the class keeps no
 * state and needs no call order.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Because this is an expression-bodied property and not a field initializer, Table.Get runs
    /// again on every read. Renaming the property leaves the string key "BrdPlacesHint" untouched,
    /// so a rename must also edit the literal, or the lookup keeps using the old key.
    /// </summary>
    public static string BrdPlacesHint => Table.Get("BrdPlacesHint");
    /// <summary>
    /// The parameter is typed object, so an int or a ready-made string can go in as is, boxed
    /// inside the pair, and any conversion to text happens inside Table.Format. For example,
    /// BrdPlacesConnect(3) calls Table.Format("BrdPlacesConnect", ("count", 3)).
    /// </summary>
    public static string BrdPlacesConnect(object count) => Table.Format("BrdPlacesConnect", ("count", count));
    public static string BrdPlacesConnected => Table.Get("BrdPlacesConnected");
    public static string BrdPlacesConnecting => Table.Get("BrdPlacesConnecting");
    public static string BrdPlacesYourNumber(object ext) => Table.Format("BrdPlacesYourNumber", ("ext", ext));
    public static string BrdPlacesNoExtension => Table.Get("BrdPlacesNoExtension");
    public static string BrdPlacesOwnerNoExtension => Table.Get("BrdPlacesOwnerNoExtension");
    public static string BrdPlacesSelfServiceOff => Table.Get("BrdPlacesSelfServiceOff");
    public static string BrdPlacesDeviceLimit(object count) => Table.Format("BrdPlacesDeviceLimit", ("count", count));
    public static string BrdPlacesDeviceDisabled => Table.Get("BrdPlacesDeviceDisabled");
    public static string BrdPlacesStaffEmpty => Table.Get("BrdPlacesStaffEmpty");
    /// <summary>
    /// Two values go in as separate named pairs in parameter order, so BrdPlacesPartial(2, 5) sends
    /// ("done", 2) then ("total", 5). Swapping the arguments at a call site swaps which name each
    /// value is bound to, not just their positions.
    /// </summary>
    public static string BrdPlacesPartial(object done, object total) => Table.Format("BrdPlacesPartial", ("done", done), ("total", total));
    public static string BrdPlacesOffline => Table.Get("BrdPlacesOffline");
    /// <summary>
    /// This is the only member in the BrdPlaceLost run that takes an argument; the others beside it
    /// are fixed keys passed to Table.Get.
    /// </summary>
    public static string BrdPlaceLostTitle(object place) => Table.Format("BrdPlaceLostTitle", ("place", place));
    public static string BrdPlaceLostDeleted => Table.Get("BrdPlaceLostDeleted");
    public static string BrdPlaceLostStaffRemoved => Table.Get("BrdPlaceLostStaffRemoved");
    public static string BrdPlaceLostDeviceRevoked => Table.Get("BrdPlaceLostDeviceRevoked");
    public static string BrdPlaceLostNext => Table.Get("BrdPlaceLostNext");
    public static string BrdPlaceLostPick => Table.Get("BrdPlaceLostPick");
    public static string BrdPlaceLostOk => Table.Get("BrdPlaceLostOk");
    /// <summary>
    /// From here through SseReconciliationMismatch every member is a plain property with no
    /// arguments, so none of these texts can carry a value such as an amount or a name. Giving one
    /// a value means turning it into a method that calls Table.Format with a named pair.
    /// </summary>
    public static string SseUnknown => Table.Get("SseUnknown");
    public static string SseAuthRequired => Table.Get("SseAuthRequired");
    public static string SseSessionExpired => Table.Get("SseSessionExpired");
    public static string SseWebhookUnverified => Table.Get("SseWebhookUnverified");
    public static string SseFundingRequired => Table.Get("SseFundingRequired");
    public static string SseDebtBlocksNewResources => Table.Get("SseDebtBlocksNewResources");
    public static string SseManagedIdentity => Table.Get("SseManagedIdentity");
    public static string SseScopeForbidden => Table.Get("SseScopeForbidden");
    public static string SseOwnerOnly => Table.Get("SseOwnerOnly");
    public static string SseRouteForbidden => Table.Get("SseRouteForbidden");
    public static string SseCommerceNotAllowed => Table.Get("SseCommerceNotAllowed");
    public static string SseJurisdictionBlocked => Table.Get("SseJurisdictionBlocked");
    public static string SseCloudMismatch => Table.Get("SseCloudMismatch");
    public static string SseQuotaExceeded => Table.Get("SseQuotaExceeded");
    public static string SseEmailUnverified => Table.Get("SseEmailUnverified");
    public static string SseBindingMismatch => Table.Get("SseBindingMismatch");
    public static string SseOriginMismatch => Table.Get("SseOriginMismatch");
    public static string SseCsrfInvalid => Table.Get("SseCsrfInvalid");
    public static string SsePolicyForbidden => Table.Get("SsePolicyForbidden");
    public static string SseTargetForbidden => Table.Get("SseTargetForbidden");
    public static string SseResumeForbidden => Table.Get("SseResumeForbidden");
    public static string SseNotFound => Table.Get("SseNotFound");
    public static string SseIdempotencyConflict => Table.Get("SseIdempotencyConflict");
    public static string SseRevisionConflict => Table.Get("SseRevisionConflict");
    public static string SseBootstrapInputConflict => Table.Get("SseBootstrapInputConflict");
    public static string SseReauthRequired => Table.Get("SseReauthRequired");
    public static string SseQuoteStale => Table.Get("SseQuoteStale");
    public static string SseQuoteRequired => Table.Get("SseQuoteRequired");
    public static string SseSalesClosed => Table.Get("SseSalesClosed");
    public static string SsePriceNotApproved => Table.Get("SsePriceNotApproved");
    public static string SsePolicyChanged => Table.Get("SsePolicyChanged");
    public static string SseOrderCancelled => Table.Get("SseOrderCancelled");
    public static string SseOrderNotCancellable => Table.Get("SseOrderNotCancellable");
    public static string SseHandoffUsed => Table.Get("SseHandoffUsed");
    public static string SseMerchantUnavailable => Table.Get("SseMerchantUnavailable");
    public static string SseInvoiceUnavailable => Table.Get("SseInvoiceUnavailable");
    public static string SseNotRefundable => Table.Get("SseNotRefundable");
    public static string SseRefundConflict => Table.Get("SseRefundConflict");
    public static string SseIdentityConflict => Table.Get("SseIdentityConflict");
    public static string SseInvitationUsed => Table.Get("SseInvitationUsed");
    public static string SseTargetOffline => Table.Get("SseTargetOffline");
    public static string SseTargetBusy => Table.Get("SseTargetBusy");
    public static string SseTargetUnsupported => Table.Get("SseTargetUnsupported");
    public static string SseHandoffExpired => Table.Get("SseHandoffExpired");
    public static string SseInvitationExpired => Table.Get("SseInvitationExpired");
    public static string SseValidationFailed => Table.Get("SseValidationFailed");
    public static string SseCurrencyUnsupported => Table.Get("SseCurrencyUnsupported");
    public static string SseProviderUnsupported => Table.Get("SseProviderUnsupported");
    public static string SseAmountInvalid => Table.Get("SseAmountInvalid");
    public static string SseRateLimited => Table.Get("SseRateLimited");
    public static string SseStorageUnavailable => Table.Get("SseStorageUnavailable");
    public static string SseDependencyUnavailable => Table.Get("SseDependencyUnavailable");
    public static string SseBackofficeNotConfigured => Table.Get("SseBackofficeNotConfigured");
    public static string SseBankTxnAlreadyMatched => Table.Get("SseBankTxnAlreadyMatched");
    public static string SseIapAccountMismatch => Table.Get("SseIapAccountMismatch");
    public static string SseIapAlreadyClaimed => Table.Get("SseIapAlreadyClaimed");
    public static string SseIapInvalidPurchase => Table.Get("SseIapInvalidPurchase");
    public static string SseIapSandboxNotAllowed => Table.Get("SseIapSandboxNotAllowed");
    public static string SseIapUnavailable => Table.Get("SseIapUnavailable");
    public static string SseInvoiceAlreadyMatched => Table.Get("SseInvoiceAlreadyMatched");
    public static string SseInvoiceExpired => Table.Get("SseInvoiceExpired");
    public static string SseInvoiceNotMatchable => Table.Get("SseInvoiceNotMatchable");
    public static string SseReconciliationMismatch => Table.Get("SseReconciliationMismatch");
    /// <summary>
    /// Among the Plan members, the formatted ones pass their values through untouched. This code
    /// applies no units, rounding or time formatting to values such as sec, from or to.
    /// </summary>
    public static string PlanEntry => Table.Get("PlanEntry");
    public static string PlanEntryHint => Table.Get("PlanEntryHint");
    public static string PlanIntro => Table.Get("PlanIntro");
    public static string PlanSideGroup => Table.Get("PlanSideGroup");
    public static string PlanSideGroupHint => Table.Get("PlanSideGroupHint");
    public static string PlanSideDirect => Table.Get("PlanSideDirect");
    public static string PlanSideDirectHint => Table.Get("PlanSideDirectHint");
    public static string PlanDirectFollows => Table.Get("PlanDirectFollows");
    /// <summary>
    /// PlanSeconds, PlanLength and PlanAfterEnd each take one value under the same name sec but use
    /// different keys, so the same number can appear in three different texts. For example,
    /// PlanLength(30) sends ("sec", 30) under the key "PlanLength".
    /// </summary>
    public static string PlanSeconds(object sec) => Table.Format("PlanSeconds", ("sec", sec));
    public static string PlanLength(object sec) => Table.Format("PlanLength", ("sec", sec));
    public static string PlanLonger => Table.Get("PlanLonger");
    public static string PlanShorter => Table.Get("PlanShorter");
    public static string PlanAfterEnd(object sec) => Table.Format("PlanAfterEnd", ("sec", sec));
    /// <summary>
    /// The pairs keep parameter order: PlanRun(a, b) binds a to "from" and b to "to", so a caller
    /// that passes them reversed gets them under the wrong names.
    /// </summary>
    public static string PlanRun(object from, object to) => Table.Format("PlanRun", ("from", from), ("to", to));
    public static string PlanRowSilent => Table.Get("PlanRowSilent");
    public static string PlanRowDisabled => Table.Get("PlanRowDisabled");
    public static string PlanRowPaid => Table.Get("PlanRowPaid");
    public static string PlanPaidDenied => Table.Get("PlanPaidDenied");
    public static string PlanThisPhone => Table.Get("PlanThisPhone");
    public static string PlanNoPlanNote => Table.Get("PlanNoPlanNote");
    public static string PlanEmpty => Table.Get("PlanEmpty");
    public static string PlanPaidProblem => Table.Get("PlanPaidProblem");
    public static string PlanSave => Table.Get("PlanSave");
    public static string PlanReset => Table.Get("PlanReset");
    public static string PlanLocked => Table.Get("PlanLocked");
    public static string PlanDirectUnsupported => Table.Get("PlanDirectUnsupported");
    public static string PlanSaved => Table.Get("PlanSaved");
    public static string PlanApplying => Table.Get("PlanApplying");
    public static string PlanConflict => Table.Get("PlanConflict");
    /// <summary>
    /// PlanCellOn and PlanCellOff take the same three arguments and differ only in key, so the
    /// caller chooses the text by choosing the method. PlanCellOn(d, f, t) sends ("device", d),
    /// ("from", f), ("to", t).
    /// </summary>
    public static string PlanCellOn(object device, object from, object to) => Table.Format("PlanCellOn", ("device", device), ("from", from), ("to", to));
    public static string PlanCellOff(object device, object from, object to) => Table.Format("PlanCellOff", ("device", device), ("from", from), ("to", to));
    public static string PlanLegendOn => Table.Get("PlanLegendOn");
    public static string PlanLegendOff => Table.Get("PlanLegendOff");
    public static string PlanLegendPaid => Table.Get("PlanLegendPaid");
    public static string PlanOpen => Table.Get("PlanOpen");
    public static string PlanDiscardTitle => Table.Get("PlanDiscardTitle");
    public static string PlanDiscard => Table.Get("PlanDiscard");
    public static string PlanKeepEditing => Table.Get("PlanKeepEditing");
    public static string PlanOffline => Table.Get("PlanOffline");
    public static string PlanVariantsAdmin => Table.Get("PlanVariantsAdmin");
    /// <summary>
    /// PlanVariantsNow takes a name while PlanVariantsNowMain beside it takes none, so they are two
    /// separate keys rather than one text with an optional value.
    /// </summary>
    public static string PlanVariantsNow(object name) => Table.Format("PlanVariantsNow", ("name", name));
    public static string PlanVariantsNowMain => Table.Get("PlanVariantsNowMain");
    /// <summary>
    /// The argument goes in under the name n; PlanVariantUntitled(2) sends ("n", 2) under the key
    /// "PlanVariantUntitled".
    /// </summary>
    public static string PlanVariantUntitled(object n) => Table.Format("PlanVariantUntitled", ("n", n));
    public static string PlanDirectLocked => Table.Get("PlanDirectLocked");
    public static string PlanWeekEntry => Table.Get("PlanWeekEntry");
    public static string PlanWeekEntryHint => Table.Get("PlanWeekEntryHint");
    public static string PlanWeekTitle => Table.Get("PlanWeekTitle");
    public static string PlanWeekIntro => Table.Get("PlanWeekIntro");
    public static string PlanWeekAll => Table.Get("PlanWeekAll");
    public static string PlanWeekOverviewHint => Table.Get("PlanWeekOverviewHint");
    public static string PlanWeekWorkdays => Table.Get("PlanWeekWorkdays");
    public static string PlanWeekClear => Table.Get("PlanWeekClear");
    public static string PlanWeekReadOnly => Table.Get("PlanWeekReadOnly");
    public static string PlanWeekEmpty => Table.Get("PlanWeekEmpty");
    /// <summary>
    /// Both n and max are passed as given and nothing here compares them, so PlanWeekTooMany(9, 7)
    /// and PlanWeekTooMany(3, 7) are sent alike. Deciding when this text applies is left to the
    /// caller.
    /// </summary>
    public static string PlanWeekTooMany(object n, object max) => Table.Format("PlanWeekTooMany", ("n", n), ("max", max));
    public static string PlanWeekPartial => Table.Get("PlanWeekPartial");
    /// <summary>
    /// PlanWeekCellOn, PlanWeekCellOff and PlanWeekCellPartial share the parameters day, from and
    /// to and differ only in key. They mirror PlanCellOn and PlanCellOff, with day in place of
    /// device.
    /// </summary>
    public static string PlanWeekCellOn(object day, object from, object to) => Table.Format("PlanWeekCellOn", ("day", day), ("from", from), ("to", to));
    public static string PlanWeekCellOff(object day, object from, object to) => Table.Format("PlanWeekCellOff", ("day", day), ("from", from), ("to", to));
    public static string PlanWeekCellPartial(object day, object from, object to) => Table.Format("PlanWeekCellPartial", ("day", day), ("from", from), ("to", to));
    /// <summary>
    /// This sends the same three pairs as the cell texts above, plus a fourth, n, appended last.
    /// PlanWeekCellCount(d, f, t, 4) sends four pairs ending in ("n", 4).
    /// </summary>
    public static string PlanWeekCellCount(object day, object from, object to, object n) => Table.Format("PlanWeekCellCount", ("day", day), ("from", from), ("to", to), ("n", n));
    /// <summary>
    /// phones is passed as one object. If several phones are to appear, the caller has to combine
    /// them into a single value before the call.
    /// </summary>
    public static string PlanWeekAtCell(object day, object from, object to, object phones) => Table.Format("PlanWeekAtCell", ("day", day), ("from", from), ("to", to), ("phones", phones));
    public static string PlanWeekNobody => Table.Get("PlanWeekNobody");
    public static string PlanWeekNow => Table.Get("PlanWeekNow");
    /// <summary>
    /// PlanWeekChanged(0) is passed on like any other count; no branch here picks a different key
    /// for zero or one.
    /// </summary>
    public static string PlanWeekChanged(object n) => Table.Format("PlanWeekChanged", ("n", n));

    /// <summary>
    /// Apart from PaOfflineRemaining and PaDataAge, every member in the Pa run is a fixed key with
    /// no arguments.
    /// </summary>
    public static string PaSignIn => Table.Get("PaSignIn");
    public static string PaNeedOnline => Table.Get("PaNeedOnline");
    public static string PaGrantExpired => Table.Get("PaGrantExpired");
    public static string PaNoConnection => Table.Get("PaNoConnection");
    public static string PaPbxUnreachable => Table.Get("PaPbxUnreachable");
    public static string PaAudioFailed => Table.Get("PaAudioFailed");
    public static string PaCheckingAudio => Table.Get("PaCheckingAudio");
    public static string PaCloudDownPhoneWorks => Table.Get("PaCloudDownPhoneWorks");
    public static string PaPushAtRisk => Table.Get("PaPushAtRisk");
    /// <summary>
    /// time is handed over as an object, so it may be a TimeSpan, a number or prepared text. This
    /// member neither checks nor rounds it before Table.Format receives it.
    /// </summary>
    public static string PaOfflineRemaining(object time) => Table.Format("PaOfflineRemaining", ("time", time));
    public static string PaPrivilegedLocked => Table.Get("PaPrivilegedLocked");
    public static string PaDataStale => Table.Get("PaDataStale");
    /// <summary>
    /// age travels the same way as time above: one named pair, ("age", age), with no conversion
    /// here.
    /// </summary>
    public static string PaDataAge(object age) => Table.Format("PaDataAge", ("age", age));
    /// <summary>
    /// PaSourcePbx, PaSourceCloud and PaSourceCache are three separate keys. Nothing here chooses
    /// among them; a caller reads whichever one it needs.
    /// </summary>
    public static string PaSourcePbx => Table.Get("PaSourcePbx");
    public static string PaSourceCloud => Table.Get("PaSourceCloud");
    public static string PaSourceCache => Table.Get("PaSourceCache");
    /// <summary>
    /// Each reason is its own property rather than an entry looked up by a shared code. Adding a
    /// reason therefore means adding a property whose key literal matches its name.
    /// </summary>
    public static string PaReasonNeedsCloud => Table.Get("PaReasonNeedsCloud");
    public static string PaReasonLeaseExpired => Table.Get("PaReasonLeaseExpired");
    public static string PaReasonNotOnPbx => Table.Get("PaReasonNotOnPbx");
    public static string PaReasonNeedsPbx => Table.Get("PaReasonNeedsPbx");
    public static string PaReasonNoRight => Table.Get("PaReasonNoRight");
    public static string PaReasonUnknownResult => Table.Get("PaReasonUnknownResult");
    public static string PaReasonStorageFull => Table.Get("PaReasonStorageFull");
    public static string PaReasonChanged => Table.Get("PaReasonChanged");
    public static string PaReasonRetryLater => Table.Get("PaReasonRetryLater");
    public static string PaReasonNotFound => Table.Get("PaReasonNotFound");
    public static string PaReasonClock => Table.Get("PaReasonClock");
    public static string PaReasonSpendLimit => Table.Get("PaReasonSpendLimit");
    public static string PaReasonSpendNoLimits => Table.Get("PaReasonSpendNoLimits");
    public static string PaReasonSpendDirection => Table.Get("PaReasonSpendDirection");
    public static string PaReasonSpendCalls => Table.Get("PaReasonSpendCalls");
    public static string PaReasonSpendMinutes => Table.Get("PaReasonSpendMinutes");
    public static string PaPersistentNotice => Table.Get("PaPersistentNotice");
    public static string PaPersistentSetting => Table.Get("PaPersistentSetting");
    public static string PaPersistentOffHint => Table.Get("PaPersistentOffHint");

    /// <summary>
    /// Of the Aa members, only AaDelay, AaStatusLastAt, AaStatusSending, AaStatusSlow,
    /// AaStatusQueueAction, AaStatusStaleAsk and AaStatusFailed take arguments; the rest are fixed
    /// keys.
    /// </summary>
    public static string AaCardTitle => Table.Get("AaCardTitle");
    public static string AaMode => Table.Get("AaMode");
    public static string AaModeHint => Table.Get("AaModeHint");
    public static string AaModeOff => Table.Get("AaModeOff");
    public static string AaModeAll => Table.Get("AaModeAll");
    /// <summary>
    /// AaDelay and AaDelayNow are separate keys. Nothing here routes a zero to AaDelayNow, so
    /// AaDelay(0) still goes through Table.Format with ("n", 0).
    /// </summary>
    public static string AaDelay(object n) => Table.Format("AaDelay", ("n", n));
    public static string AaDelayNow => Table.Get("AaDelayNow");
    public static string AaAllPlaces => Table.Get("AaAllPlaces");
    public static string AaIntercom => Table.Get("AaIntercom");
    public static string AaIntercomHint => Table.Get("AaIntercomHint");
    public static string AaOnBadge => Table.Get("AaOnBadge");
    public static string AaCallIntercom => Table.Get("AaCallIntercom");
    public static string AaCallPage => Table.Get("AaCallPage");
    public static string AaCallAuto => Table.Get("AaCallAuto");
    public static string AaRowLabel => Table.Get("AaRowLabel");
    public static string AaBtnOnSite => Table.Get("AaBtnOnSite");
    public static string AaBtnDnd => Table.Get("AaBtnDnd");
    public static string AaBtnAuto => Table.Get("AaBtnAuto");
    public static string AaPressed => Table.Get("AaPressed");
    public static string AaReleased => Table.Get("AaReleased");
    public static string AaFactDnd => Table.Get("AaFactDnd");
    public static string AaFactAway => Table.Get("AaFactAway");
    public static string AaFactAuto => Table.Get("AaFactAuto");
    public static string AaHintOnSite => Table.Get("AaHintOnSite");
    public static string AaHintDnd => Table.Get("AaHintDnd");
    public static string AaHintAuto => Table.Get("AaHintAuto");
    public static string AaAbsentTitle => Table.Get("AaAbsentTitle");
    public static string AaAbsentText => Table.Get("AaAbsentText");
    public static string AaStatusHeading => Table.Get("AaStatusHeading");
    /// <summary>
    /// AaStatusLastAt takes a time value under the name time, while AaStatusLast beside it is a
    /// separate key that takes no argument.
    /// </summary>
    public static string AaStatusLastAt(object time) => Table.Format("AaStatusLastAt", ("time", time));
    public static string AaStatusLast => Table.Get("AaStatusLast");
    public static string AaStatusPresence => Table.Get("AaStatusPresence");
    public static string AaStatusHere => Table.Get("AaStatusHere");
    public static string AaStatusAway => Table.Get("AaStatusAway");
    public static string AaStatusCallsPaused => Table.Get("AaStatusCallsPaused");
    public static string AaStatusOn => Table.Get("AaStatusOn");
    public static string AaStatusOff => Table.Get("AaStatusOff");
    public static string AaStatusPaused => Table.Get("AaStatusPaused");
    public static string AaStatusUnknown => Table.Get("AaStatusUnknown");
    public static string AaStatusStepAway => Table.Get("AaStatusStepAway");
    public static string AaStatusReturn => Table.Get("AaStatusReturn");
    public static string AaStatusEnable => Table.Get("AaStatusEnable");
    public static string AaStatusDisable => Table.Get("AaStatusDisable");
    public static string AaStatusCheck => Table.Get("AaStatusCheck");
    public static string AaStatusChanging => Table.Get("AaStatusChanging");
    public static string AaStatusQueued => Table.Get("AaStatusQueued");
    public static string AaStatusDeskPhone => Table.Get("AaStatusDeskPhone");
    public static string AaStatusUnavailable => Table.Get("AaStatusUnavailable");
    /// <summary>
    /// AaStatusSending, AaStatusSlow and AaStatusQueueAction each take one value under the name
    /// action and differ only in key, so the same action value can be placed in any of the three.
    /// </summary>
    public static string AaStatusSending(object action) => Table.Format("AaStatusSending", ("action", action));
    public static string AaStatusSlow(object action) => Table.Format("AaStatusSlow", ("action", action));
    public static string AaStatusSavingAuto => Table.Get("AaStatusSavingAuto");
    public static string AaStatusUnconfirmed => Table.Get("AaStatusUnconfirmed");
    public static string AaStatusQueueAction(object action) => Table.Format("AaStatusQueueAction", ("action", action));
    public static string AaStatusCancel => Table.Get("AaStatusCancel");
    public static string AaStatusRetry => Table.Get("AaStatusRetry");
    /// <summary>
    /// This sends two pairs, action then time: AaStatusStaleAsk(a, t) sends ("action", a) and
    /// ("time", t). These are the same names used by the single-value Aa methods, so one action
    /// value can feed both kinds.
    /// </summary>
    public static string AaStatusStaleAsk(object action, object time) => Table.Format("AaStatusStaleAsk", ("action", action), ("time", time));
    public static string AaStatusApply => Table.Get("AaStatusApply");
    public static string AaStatusDiscard => Table.Get("AaStatusDiscard");
    /// <summary>
    /// reason is passed through as an object, so any string, including one read from the PaReason
    /// properties, can be supplied; nothing here restricts or checks it.
    /// </summary>
    public static string AaStatusFailed(object reason) => Table.Format("AaStatusFailed", ("reason", reason));
    public static string AaStatusChangedElsewhere => Table.Get("AaStatusChangedElsewhere");
    public static string AaStatusChangingElsewhere => Table.Get("AaStatusChangingElsewhere");
    public static string AaStatusUnknownHint => Table.Get("AaStatusUnknownHint");
    public static string AaStatusUnknownAuto => Table.Get("AaStatusUnknownAuto");
    public static string AaStatusServiceCall => Table.Get("AaStatusServiceCall");
    public static string AaStatusServiceConfirm => Table.Get("AaStatusServiceConfirm");
    public static string AaStatusContinue => Table.Get("AaStatusContinue");
    public static string AaStatusAfterCall => Table.Get("AaStatusAfterCall");
    public static string AaStatusPauseCodes => Table.Get("AaStatusPauseCodes");
    public static string AaStatusNoDnd => Table.Get("AaStatusNoDnd");
    public static string AaStatusPartial => Table.Get("AaStatusPartial");
    public static string AaStatusPartialFailed => Table.Get("AaStatusPartialFailed");
    public static string AaStatusManualFact => Table.Get("AaStatusManualFact");
    public static string AaStatusAutoFact => Table.Get("AaStatusAutoFact");
    public static string AaStatusAwayFact => Table.Get("AaStatusAwayFact");
    public static string AaStatusDndFact => Table.Get("AaStatusDndFact");
    public static string AaStatusAutoReturns => Table.Get("AaStatusAutoReturns");
    public static string AaStatusAutoBringsBack => Table.Get("AaStatusAutoBringsBack");
    public static string AaStatusReturnClearsDnd => Table.Get("AaStatusReturnClearsDnd");
    public static string AaStatusDndOffAway => Table.Get("AaStatusDndOffAway");
    public static string AaStatusDndOffAuto => Table.Get("AaStatusDndOffAuto");
    public static string AaStatusBothPauses => Table.Get("AaStatusBothPauses");
    public static string AaStatusSound => Table.Get("AaStatusSound");
    public static string AaStatusSetAway => Table.Get("AaStatusSetAway");
}
