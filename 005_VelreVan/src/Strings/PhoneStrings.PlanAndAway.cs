namespace VelreVan.Strings;
public static partial class PhoneStrings
{
    /// <summary>
    /// Each plain property passes a string literal equal to its own member name to Table.Get, and
    /// does so on every read because nothing is cached in this class. The compiler does not tie the
    /// literal to the member name. Renaming a property without changing its literal, or the
    /// reverse, silently points it at a different key.
    /// </summary>
    public static string BrdNumErrOffline { get => Table.Get("BrdNumErrOffline"); }
    public static string BrdNumErrFailed { get => Table.Get("BrdNumErrFailed"); }

    // The hint over the places list.
    public static string BrdPlacesHint { get => Table.Get("BrdPlacesHint"); }
    /// <summary>
    /// Members that take arguments call Table.Format instead of Table.Get. They pass the key
    /// followed by one (name, value) tuple per parameter, so BrdPlacesConnect(3) hands Table.Format
    /// the key "BrdPlacesConnect" and the tuple ("count", 3). The tuple name is a string literal,
    /// so renaming the C# parameter leaves the name Table receives unchanged.
    /// </summary>
    public static string BrdPlacesConnect(object count) => Table.Format("BrdPlacesConnect", ("count", count));
    /// <summary>
    /// BrdPlacesConnected and BrdPlacesConnecting are separate keys with no arguments. The caller
    /// chooses which one to read; this class holds no connection state.
    /// </summary>
    public static string BrdPlacesConnected { get => Table.Get("BrdPlacesConnected"); }
    public static string BrdPlacesConnecting { get => Table.Get("BrdPlacesConnecting"); }
    /// <summary>
    /// The parameter is typed object, so a caller may pass an int, a string or any other value
    /// without converting it first. Boxing a value type happens at the call. Turning the value into
    /// text is left entirely to Table.Format, because nothing here calls ToString or applies a
    /// culture.
    /// </summary>
    public static string BrdPlacesYourNumber(object ext) => Table.Format("BrdPlacesYourNumber", ("ext", ext));
    public static string BrdPlacesNoExtension { get => Table.Get("BrdPlacesNoExtension"); }
    public static string BrdPlacesOwnerNoExtension { get => Table.Get("BrdPlacesOwnerNoExtension"); }
    public static string BrdPlacesSelfServiceOff { get => Table.Get("BrdPlacesSelfServiceOff"); }
    /// <summary>
    /// BrdPlacesDeviceLimit uses the same tuple name "count" as BrdPlacesConnect but a different
    /// key. BrdPlacesDeviceLimit(5) therefore sends ("count", 5) under "BrdPlacesDeviceLimit", and
    /// the two members never share stored text.
    /// </summary>
    public static string BrdPlacesDeviceLimit(object count) => Table.Format("BrdPlacesDeviceLimit", ("count", count));
    public static string BrdPlacesDeviceDisabled { get => Table.Get("BrdPlacesDeviceDisabled"); }
    public static string BrdPlacesStaffEmpty { get => Table.Get("BrdPlacesStaffEmpty"); }
    /// <summary>
    /// The tuple order follows the parameter order, so BrdPlacesPartial(2, 5) sends ("done", 2) and
    /// then ("total", 5). Both parameters are object, so swapping the arguments still compiles and
    /// quietly sends the numbers under the wrong names. Nothing here checks that done is not larger
    /// than total.
    /// </summary>
    public static string BrdPlacesPartial(object done, object total) => Table.Format("BrdPlacesPartial", ("done", done), ("total", total));
    public static string BrdPlacesOffline { get => Table.Get("BrdPlacesOffline"); }

    /// <summary>
    /// BrdPlaceLostTitle takes the place as an object and forwards it as ("place", place). The
    /// BrdPlaceLost properties that follow are plain keys, and the caller decides which of them to
    /// show alongside the title.
    /// </summary>
    public static string BrdPlaceLostTitle(object place) => Table.Format("BrdPlaceLostTitle", ("place", place));
    public static string BrdPlaceLostDeleted { get => Table.Get("BrdPlaceLostDeleted"); }
    public static string BrdPlaceLostStaffRemoved { get => Table.Get("BrdPlaceLostStaffRemoved"); }
    public static string BrdPlaceLostDeviceRevoked { get => Table.Get("BrdPlaceLostDeviceRevoked"); }
    public static string BrdPlaceLostNext { get => Table.Get("BrdPlaceLostNext"); }
    public static string BrdPlaceLostPick { get => Table.Get("BrdPlaceLostPick"); }
    public static string BrdPlaceLostOk { get => Table.Get("BrdPlaceLostOk"); }

    /// <summary>
    /// The BrdOpenIn group mixes plain keys with one formatted member. Every member reads Table
    /// afresh, so values returned by these properties are not kept anywhere in this class.
    /// </summary>
    public static string BrdOpenIn { get => Table.Get("BrdOpenIn"); }
    public static string BrdOpenInSetup { get => Table.Get("BrdOpenInSetup"); }
    public static string BrdOpenInSetupTitle { get => Table.Get("BrdOpenInSetupTitle"); }
    public static string BrdOpenInSetupHint { get => Table.Get("BrdOpenInSetupHint"); }
    public static string BrdOpenInNone { get => Table.Get("BrdOpenInNone"); }
    /// <summary>
    /// BrdOpenInNotInstalled(app) forwards its argument as ("app", app). Whatever the caller
    /// passes, whether a name string or another object, reaches Table.Format unchanged.
    /// </summary>
    public static string BrdOpenInNotInstalled(object app) => Table.Format("BrdOpenInNotInstalled", ("app", app));
    public static string BrdOpenInMaxCopied { get => Table.Get("BrdOpenInMaxCopied"); }

    /// <summary>
    /// The Sse block is a long run of plain keys without arguments. This class offers no lookup
    /// from a code or enum value to one of these properties. Each entry is reached only through its
    /// member name, so any mapping from a status to its text has to be written by the caller.
    /// </summary>
    public static string SseUnknown { get => Table.Get("SseUnknown"); }
    public static string SseAuthRequired { get => Table.Get("SseAuthRequired"); }
    public static string SseSessionExpired { get => Table.Get("SseSessionExpired"); }
    public static string SseWebhookUnverified { get => Table.Get("SseWebhookUnverified"); }
    public static string SseFundingRequired { get => Table.Get("SseFundingRequired"); }
    public static string SseDebtBlocksNewResources { get => Table.Get("SseDebtBlocksNewResources"); }
    public static string SseManagedIdentity { get => Table.Get("SseManagedIdentity"); }
    public static string SseScopeForbidden { get => Table.Get("SseScopeForbidden"); }
    public static string SseOwnerOnly { get => Table.Get("SseOwnerOnly"); }
    public static string SseRouteForbidden { get => Table.Get("SseRouteForbidden"); }
    public static string SseCommerceNotAllowed { get => Table.Get("SseCommerceNotAllowed"); }
    public static string SseJurisdictionBlocked { get => Table.Get("SseJurisdictionBlocked"); }
    public static string SseCloudMismatch { get => Table.Get("SseCloudMismatch"); }
    public static string SseQuotaExceeded { get => Table.Get("SseQuotaExceeded"); }
    public static string SseEmailUnverified { get => Table.Get("SseEmailUnverified"); }
    public static string SseBindingMismatch { get => Table.Get("SseBindingMismatch"); }
    public static string SseOriginMismatch { get => Table.Get("SseOriginMismatch"); }
    public static string SseCsrfInvalid { get => Table.Get("SseCsrfInvalid"); }
    public static string SsePolicyForbidden { get => Table.Get("SsePolicyForbidden"); }
    public static string SseTargetForbidden { get => Table.Get("SseTargetForbidden"); }
    public static string SseResumeForbidden { get => Table.Get("SseResumeForbidden"); }
    public static string SseNotFound { get => Table.Get("SseNotFound"); }
    /// <summary>
    /// SseIdempotencyConflict, SseRevisionConflict and SseBootstrapInputConflict are three distinct
    /// keys. Choosing between them is the caller's job, because nothing in this class distinguishes
    /// the cases.
    /// </summary>
    public static string SseIdempotencyConflict { get => Table.Get("SseIdempotencyConflict"); }
    public static string SseRevisionConflict { get => Table.Get("SseRevisionConflict"); }
    public static string SseBootstrapInputConflict { get => Table.Get("SseBootstrapInputConflict"); }
    public static string SseReauthRequired { get => Table.Get("SseReauthRequired"); }
    public static string SseQuoteStale { get => Table.Get("SseQuoteStale"); }
    public static string SseQuoteRequired { get => Table.Get("SseQuoteRequired"); }
    public static string SseSalesClosed { get => Table.Get("SseSalesClosed"); }
    public static string SsePriceNotApproved { get => Table.Get("SsePriceNotApproved"); }
    public static string SsePolicyChanged { get => Table.Get("SsePolicyChanged"); }
    public static string SseOrderCancelled { get => Table.Get("SseOrderCancelled"); }
    public static string SseOrderNotCancellable { get => Table.Get("SseOrderNotCancellable"); }
    public static string SseHandoffUsed { get => Table.Get("SseHandoffUsed"); }
    public static string SseMerchantUnavailable { get => Table.Get("SseMerchantUnavailable"); }
    public static string SseInvoiceUnavailable { get => Table.Get("SseInvoiceUnavailable"); }
    public static string SseNotRefundable { get => Table.Get("SseNotRefundable"); }
    public static string SseRefundConflict { get => Table.Get("SseRefundConflict"); }
    public static string SseIdentityConflict { get => Table.Get("SseIdentityConflict"); }
    public static string SseInvitationUsed { get => Table.Get("SseInvitationUsed"); }
    public static string SseTargetOffline { get => Table.Get("SseTargetOffline"); }
    public static string SseTargetBusy { get => Table.Get("SseTargetBusy"); }
    public static string SseTargetUnsupported { get => Table.Get("SseTargetUnsupported"); }
    public static string SseHandoffExpired { get => Table.Get("SseHandoffExpired"); }
    public static string SseInvitationExpired { get => Table.Get("SseInvitationExpired"); }
    public static string SseValidationFailed { get => Table.Get("SseValidationFailed"); }
    public static string SseCurrencyUnsupported { get => Table.Get("SseCurrencyUnsupported"); }
    public static string SseProviderUnsupported { get => Table.Get("SseProviderUnsupported"); }
    public static string SseAmountInvalid { get => Table.Get("SseAmountInvalid"); }
    /// <summary>
    /// Like every other Sse member, SseRateLimited takes no argument, so no wait time or count can
    /// be passed into its text through this class.
    /// </summary>
    public static string SseRateLimited { get => Table.Get("SseRateLimited"); }
    public static string SseStorageUnavailable { get => Table.Get("SseStorageUnavailable"); }
    public static string SseDependencyUnavailable { get => Table.Get("SseDependencyUnavailable"); }
    public static string SseBackofficeNotConfigured { get => Table.Get("SseBackofficeNotConfigured"); }
    public static string SseBankTxnAlreadyMatched { get => Table.Get("SseBankTxnAlreadyMatched"); }
    public static string SseIapAccountMismatch { get => Table.Get("SseIapAccountMismatch"); }
    public static string SseIapAlreadyClaimed { get => Table.Get("SseIapAlreadyClaimed"); }
    public static string SseIapInvalidPurchase { get => Table.Get("SseIapInvalidPurchase"); }
    public static string SseIapSandboxNotAllowed { get => Table.Get("SseIapSandboxNotAllowed"); }
    public static string SseIapUnavailable { get => Table.Get("SseIapUnavailable"); }
    public static string SseInvoiceAlreadyMatched { get => Table.Get("SseInvoiceAlreadyMatched"); }
    public static string SseInvoiceExpired { get => Table.Get("SseInvoiceExpired"); }
    public static string SseInvoiceNotMatchable { get => Table.Get("SseInvoiceNotMatchable"); }
    /// <summary>
    /// SseReconciliationMismatch is the last Sse member. Its getter body spans two lines, but it
    /// reads Table.Get with its own name exactly as the others do.
    /// </summary>
    public static string SseReconciliationMismatch { get => Table.Get("SseReconciliationMismatch");
    }
    /// <summary>
    /// The Plan group begins here. Its members follow the same two patterns: a plain key read with
    /// Table.Get, or a key plus named arguments sent to Table.Format.
    /// </summary>
    public static string PlanEntry { get => Table.Get("PlanEntry"); }
    public static string PlanEntryHint { get => Table.Get("PlanEntryHint"); }
    public static string PlanIntro { get => Table.Get("PlanIntro"); }
    public static string PlanSideGroup { get => Table.Get("PlanSideGroup"); }
    public static string PlanSideGroupHint { get => Table.Get("PlanSideGroupHint"); }
    public static string PlanSideDirect { get => Table.Get("PlanSideDirect"); }
    public static string PlanSideDirectHint { get => Table.Get("PlanSideDirectHint"); }
    public static string PlanDirectFollows { get => Table.Get("PlanDirectFollows"); }
    /// <summary>
    /// PlanSeconds, PlanLength and PlanAfterEnd all send their single argument under the name
    /// "sec", but each under its own key. PlanSeconds(30) and PlanLength(30) send the same tuple,
    /// ("sec", 30), to two different keys.
    /// </summary>
    public static string PlanSeconds(object sec) => Table.Format("PlanSeconds", ("sec", sec));
    public static string PlanLength(object sec) => Table.Format("PlanLength", ("sec", sec));
    public static string PlanLonger { get => Table.Get("PlanLonger"); }
    public static string PlanShorter { get => Table.Get("PlanShorter"); }
    public static string PlanAfterEnd(object sec) => Table.Format("PlanAfterEnd", ("sec", sec));
    /// <summary>
    /// PlanRun(from, to) sends ("from", from) and then ("to", to). Both parameters are object, so
    /// the caller may pass times, numbers or preformatted strings. Nothing here checks that from
    /// comes before to.
    /// </summary>
    public static string PlanRun(object from, object to) => Table.Format("PlanRun", ("from", from), ("to", to));
    public static string PlanRowSilent { get => Table.Get("PlanRowSilent"); }
    public static string PlanRowDisabled { get => Table.Get("PlanRowDisabled"); }
    public static string PlanRowPaid { get => Table.Get("PlanRowPaid"); }
    /// <summary>
    /// PlanPaidDenied and PlanPaidProblem are separate plain keys from PlanRowPaid and
    /// PlanLegendPaid. Each is read independently.
    /// </summary>
    public static string PlanPaidDenied { get => Table.Get("PlanPaidDenied"); }
    public static string PlanThisPhone { get => Table.Get("PlanThisPhone"); }
    public static string PlanNoPlanNote { get => Table.Get("PlanNoPlanNote"); }
    public static string PlanEmpty { get => Table.Get("PlanEmpty"); }
    public static string PlanPaidProblem { get => Table.Get("PlanPaidProblem"); }
    public static string PlanSave { get => Table.Get("PlanSave"); }
    public static string PlanReset { get => Table.Get("PlanReset"); }
    public static string PlanLocked { get => Table.Get("PlanLocked"); }
    public static string PlanDirectUnsupported { get => Table.Get("PlanDirectUnsupported"); }
    public static string PlanSaved { get => Table.Get("PlanSaved"); }
    public static string PlanApplying { get => Table.Get("PlanApplying"); }
    public static string PlanConflict { get => Table.Get("PlanConflict"); }
    /// <summary>
    /// PlanCellOn and PlanCellOff take the same three arguments in the same order (device, from,
    /// to) and differ only in their key. A caller can therefore choose between them with a single
    /// condition and pass identical arguments to either.
    /// </summary>
    public static string PlanCellOn(object device, object from, object to) => Table.Format("PlanCellOn", ("device", device), ("from", from), ("to", to));
    public static string PlanCellOff(object device, object from, object to) => Table.Format("PlanCellOff", ("device", device), ("from", from), ("to", to));
    public static string PlanLegendOn { get => Table.Get("PlanLegendOn"); }
    public static string PlanLegendOff { get => Table.Get("PlanLegendOff"); }
    public static string PlanLegendPaid { get => Table.Get("PlanLegendPaid"); }
    public static string PlanOpen { get => Table.Get("PlanOpen"); }
    public static string PlanDiscardTitle { get => Table.Get("PlanDiscardTitle"); }
    public static string PlanDiscard { get => Table.Get("PlanDiscard"); }
    public static string PlanKeepEditing { get => Table.Get("PlanKeepEditing"); }
    public static string PlanOffline { get => Table.Get("PlanOffline"); }
    public static string PlanVariantsAdmin { get => Table.Get("PlanVariantsAdmin"); }
    /// <summary>
    /// PlanVariantsNow(name) forwards ("name", name). Its neighbour PlanVariantsNowMain takes no
    /// argument at all, so the caller decides which of the two applies; nothing here inspects name.
    /// </summary>
    public static string PlanVariantsNow(object name) => Table.Format("PlanVariantsNow", ("name", name));
    public static string PlanVariantsNowMain { get => Table.Get("PlanVariantsNowMain"); }
    /// <summary>
    /// PlanVariantUntitled(n) forwards ("n", n), so PlanVariantUntitled(2) sends ("n", 2). Any
    /// numbering scheme, whether zero- or one-based, is whatever the caller passes.
    /// </summary>
    public static string PlanVariantUntitled(object n) => Table.Format("PlanVariantUntitled", ("n", n));
    public static string PlanDirectLocked { get => Table.Get("PlanDirectLocked"); }
    public static string PlanWeekEntry { get => Table.Get("PlanWeekEntry"); }
    public static string PlanWeekEntryHint { get => Table.Get("PlanWeekEntryHint"); }
    public static string PlanWeekTitle { get => Table.Get("PlanWeekTitle"); }
    public static string PlanWeekIntro { get => Table.Get("PlanWeekIntro"); }
    public static string PlanWeekAll { get => Table.Get("PlanWeekAll"); }
    public static string PlanWeekOverviewHint { get => Table.Get("PlanWeekOverviewHint"); }
    public static string PlanWeekWorkdays { get => Table.Get("PlanWeekWorkdays"); }
    public static string PlanWeekClear { get => Table.Get("PlanWeekClear"); }
    public static string PlanWeekReadOnly { get => Table.Get("PlanWeekReadOnly"); }
    public static string PlanWeekEmpty { get => Table.Get("PlanWeekEmpty"); }
    /// <summary>
    /// PlanWeekTooMany(12, 10) sends ("n", 12) and ("max", 10). The method does not compare the two
    /// values, so checking n against max belongs to the caller. The order n then max must be kept
    /// at call sites, because both parameters are object.
    /// </summary>
    public static string PlanWeekTooMany(object n, object max) => Table.Format("PlanWeekTooMany", ("n", n), ("max", max));
    public static string PlanWeekPartial { get => Table.Get("PlanWeekPartial"); }
    /// <summary>
    /// The three PlanWeekCell methods share the parameter list (day, from, to) and differ only by
    /// key. A caller can switch among on, off and partial without changing its arguments.
    /// </summary>
    public static string PlanWeekCellOn(object day, object from, object to) => Table.Format("PlanWeekCellOn", ("day", day), ("from", from), ("to", to));
    public static string PlanWeekCellOff(object day, object from, object to) => Table.Format("PlanWeekCellOff", ("day", day), ("from", from), ("to", to));
    public static string PlanWeekCellPartial(object day, object from, object to) => Table.Format("PlanWeekCellPartial", ("day", day), ("from", from), ("to", to));
    /// <summary>
    /// PlanWeekCellCount adds a fourth argument, n, after the three shared ones.
    /// PlanWeekCellCount(day, from, to, 3) sends ("n", 3) as the last tuple.
    /// </summary>
    public static string PlanWeekCellCount(object day, object from, object to, object n) => Table.Format("PlanWeekCellCount", ("day", day), ("from", from), ("to", to), ("n", n));
    /// <summary>
    /// phones is forwarded as a single object under ("phones", phones). If the caller has several
    /// phones, it must combine them into one value first, because no joining or counting happens
    /// here.
    /// </summary>
    public static string PlanWeekAtCell(object day, object from, object to, object phones) => Table.Format("PlanWeekAtCell", ("day", day), ("from", from), ("to", to), ("phones", phones));
    public static string PlanWeekNobody { get => Table.Get("PlanWeekNobody"); }
    public static string PlanWeekNow { get => Table.Get("PlanWeekNow"); }
    /// <summary>
    /// PlanWeekChanged(n) forwards the changed count as ("n", n). A value of zero is passed through
    /// like any other, because no branching on the count happens in this class.
    /// </summary>
    public static string PlanWeekChanged(object n) => Table.Format("PlanWeekChanged", ("n", n));
    /// <summary>
    /// The Pa group starts here and uses the same two lookup patterns. Only PaOfflineRemaining and
    /// PaDataAge take arguments.
    /// </summary>
    public static string PaSignIn { get => Table.Get("PaSignIn"); }
    public static string PaNeedOnline { get => Table.Get("PaNeedOnline"); }
    public static string PaGrantExpired { get => Table.Get("PaGrantExpired"); }
    public static string PaNoConnection { get => Table.Get("PaNoConnection");
    }
    public static string PaPbxUnreachable { get => Table.Get("PaPbxUnreachable"); }
    public static string PaAudioFailed { get => Table.Get("PaAudioFailed"); }
    public static string PaCheckingAudio { get => Table.Get("PaCheckingAudio"); }
    public static string PaCloudDownPhoneWorks { get => Table.Get("PaCloudDownPhoneWorks"); }
    public static string PaPushAtRisk { get => Table.Get("PaPushAtRisk"); }
    /// <summary>
    /// time is an object, so a TimeSpan, a number or a preformatted string all compile. Whatever
    /// arrives is sent unchanged as ("time", time), and no rounding or unit conversion happens in
    /// this method.
    /// </summary>
    public static string PaOfflineRemaining(object time) => Table.Format("PaOfflineRemaining", ("time", time));
    public static string PaPrivilegedLocked { get => Table.Get("PaPrivilegedLocked"); }
    public static string PaDataStale { get => Table.Get("PaDataStale"); }
    /// <summary>
    /// PaDataAge(age) forwards ("age", age). PaDataStale is a separate plain key, so the caller
    /// decides whether to show the age, the stale notice or both.
    /// </summary>
    public static string PaDataAge(object age) => Table.Format("PaDataAge", ("age", age));
    /// <summary>
    /// The PaSource properties are three separate keys. Picking the one that matches where data
    /// came from is left to the caller, because this class keeps no record of a source.
    /// </summary>
    public static string PaSourcePbx { get => Table.Get("PaSourcePbx"); }
    public static string PaSourceCloud { get => Table.Get("PaSourceCloud");
    }
    public static string PaSourceCache { get => Table.Get("PaSourceCache");
    }
    /// <summary>
    /// The PaReason properties are plain keys without arguments, like the Sse block. No member here
    /// maps a failure cause to one of them.
    /// </summary>
    public static string PaReasonNeedsCloud { get => Table.Get("PaReasonNeedsCloud"); }
    public static string PaReasonLeaseExpired { get => Table.Get("PaReasonLeaseExpired"); }
    public static string PaReasonNotOnPbx { get => Table.Get("PaReasonNotOnPbx"); }
    public static string PaReasonNeedsPbx { get => Table.Get("PaReasonNeedsPbx"); }
    public static string PaReasonNoRight { get => Table.Get("PaReasonNoRight"); }
    public static string PaReasonUnknownResult { get => Table.Get("PaReasonUnknownResult"); }
    public static string PaReasonStorageFull { get => Table.Get("PaReasonStorageFull"); }
    public static string PaReasonChanged { get => Table.Get("PaReasonChanged"); }
    public static string PaReasonRetryLater { get => Table.Get("PaReasonRetryLater"); }
    public static string PaReasonNotFound { get => Table.Get("PaReasonNotFound"); }
    public static string PaReasonClock { get => Table.Get("PaReasonClock"); }
    /// <summary>
    /// The four PaReasonSpend keys carry no numbers. Any limit value would have to be shown through
    /// a different string, because these getters accept no argument.
    /// </summary>
    public static string PaReasonSpendLimit { get => Table.Get("PaReasonSpendLimit"); }
    public static string PaReasonSpendNoLimits { get => Table.Get("PaReasonSpendNoLimits"); }
    public static string PaReasonSpendDirection { get => Table.Get("PaReasonSpendDirection"); }
    public static string PaReasonSpendCalls { get => Table.Get("PaReasonSpendCalls"); }
    public static string PaReasonSpendMinutes { get => Table.Get("PaReasonSpendMinutes");
    }
    /// <summary>
    /// The PaPersistent entries are plain keys. Their getters read Table on every access, the same
    /// as every other member.
    /// </summary>
    public static string PaPersistentNotice { get => Table.Get("PaPersistentNotice"); }
    public static string PaPersistentSetting { get => Table.Get("PaPersistentSetting"); }
    public static string PaPersistentOffHint { get => Table.Get("PaPersistentOffHint");
    }
    /// <summary>
    /// The Aa group begins here. It contains plain keys and several formatted members that take an
    /// action, a time or a reason.
    /// </summary>
    public static string AaCardTitle { get => Table.Get("AaCardTitle"); }
    public static string AaMode { get => Table.Get("AaMode"); }
    public static string AaModeHint { get => Table.Get("AaModeHint"); }
    public static string AaModeOff { get => Table.Get("AaModeOff"); }
    public static string AaModeAll { get => Table.Get("AaModeAll"); }
    /// <summary>
    /// Two members share this line. AaDelay(n) forwards ("n", n), so AaDelay(5) sends ("n", 5),
    /// while AaDelayNow is a plain key. Nothing here decides that a zero delay should use
    /// AaDelayNow; that choice belongs to the caller.
    /// </summary>
    public static string AaDelay(object n) => Table.Format("AaDelay", ("n", n)); public static string AaDelayNow { get => Table.Get("AaDelayNow"); }
    public static string AaAllPlaces { get => Table.Get("AaAllPlaces"); }
    public static string AaIntercom { get => Table.Get("AaIntercom"); }
    public static string AaIntercomHint { get => Table.Get("AaIntercomHint"); }
    public static string AaOnBadge { get => Table.Get("AaOnBadge"); }
    public static string AaCallIntercom { get => Table.Get("AaCallIntercom"); }
    public static string AaCallPage { get => Table.Get("AaCallPage"); }
    public static string AaCallAuto { get => Table.Get("AaCallAuto"); }
    public static string AaRowLabel { get => Table.Get("AaRowLabel"); }
    public static string AaBtnOnSite { get => Table.Get("AaBtnOnSite"); }
    public static string AaBtnDnd { get => Table.Get("AaBtnDnd"); }
    public static string AaBtnAuto { get => Table.Get("AaBtnAuto"); }
    public static string AaPressed { get => Table.Get("AaPressed"); }
    public static string AaReleased { get => Table.Get("AaReleased"); }
    public static string AaFactDnd { get => Table.Get("AaFactDnd"); }
    public static string AaFactAway { get => Table.Get("AaFactAway"); }
    public static string AaFactAuto { get => Table.Get("AaFactAuto"); }
    public static string AaHintOnSite { get => Table.Get("AaHintOnSite"); }
    public static string AaHintDnd { get => Table.Get("AaHintDnd"); }
    public static string AaHintAuto { get => Table.Get("AaHintAuto"); }
    public static string AaAbsentTitle { get => Table.Get("AaAbsentTitle"); }
    public static string AaAbsentText { get => Table.Get("AaAbsentText"); }
    public static string AaStatusHeading { get => Table.Get("AaStatusHeading"); }
    /// <summary>
    /// AaStatusLastAt(time) forwards ("time", time), and AaStatusLast is the same idea without an
    /// argument. The caller picks one depending on whether it has a time to pass.
    /// </summary>
    public static string AaStatusLastAt(object time) => Table.Format("AaStatusLastAt", ("time", time));
    public static string AaStatusLast { get => Table.Get("AaStatusLast"); }
    public static string AaStatusPresence { get => Table.Get("AaStatusPresence"); }
    public static string AaStatusHere { get => Table.Get("AaStatusHere"); }
    public static string AaStatusAway { get => Table.Get("AaStatusAway"); }
    public static string AaStatusCallsPaused { get => Table.Get("AaStatusCallsPaused"); }
    public static string AaStatusOn { get => Table.Get("AaStatusOn"); }
    public static string AaStatusOff { get => Table.Get("AaStatusOff"); }
    public static string AaStatusPaused { get => Table.Get("AaStatusPaused"); }
    public static string AaStatusUnknown { get => Table.Get("AaStatusUnknown"); }
    public static string AaStatusStepAway { get => Table.Get("AaStatusStepAway"); }
    public static string AaStatusReturn { get => Table.Get("AaStatusReturn"); }
    public static string AaStatusEnable { get => Table.Get("AaStatusEnable"); }
    public static string AaStatusDisable { get => Table.Get("AaStatusDisable"); }
    public static string AaStatusCheck { get => Table.Get("AaStatusCheck"); }
    public static string AaStatusChanging { get => Table.Get("AaStatusChanging"); }
    public static string AaStatusQueued { get => Table.Get("AaStatusQueued"); }
    public static string AaStatusDeskPhone { get => Table.Get("AaStatusDeskPhone"); }
    public static string AaStatusUnavailable { get => Table.Get("AaStatusUnavailable"); }
    /// <summary>
    /// AaStatusSending, AaStatusSlow and AaStatusQueueAction each send their argument under the
    /// name "action". Because the parameter is object, the text returned by another property of
    /// this class can be passed in as the action.
    /// </summary>
    public static string AaStatusSending(object action) => Table.Format("AaStatusSending", ("action", action));
    public static string AaStatusSlow(object action) => Table.Format("AaStatusSlow", ("action", action));
    public static string AaStatusSavingAuto { get => Table.Get("AaStatusSavingAuto"); }
    public static string AaStatusUnconfirmed { get => Table.Get("AaStatusUnconfirmed"); }
    public static string AaStatusQueueAction(object action) => Table.Format("AaStatusQueueAction", ("action", action));
    public static string AaStatusCancel { get => Table.Get("AaStatusCancel"); }
    public static string AaStatusRetry { get => Table.Get("AaStatusRetry"); }
    /// <summary>
    /// AaStatusStaleAsk(action, time) sends ("action", action) followed by ("time", time). Swapping
    /// the two arguments compiles, because both are object, but it sends each value under the
    /// other's name.
    /// </summary>
    public static string AaStatusStaleAsk(object action, object time) => Table.Format("AaStatusStaleAsk", ("action", action), ("time", time));
    public static string AaStatusApply { get => Table.Get("AaStatusApply"); }
    public static string AaStatusDiscard { get => Table.Get("AaStatusDiscard"); }
    /// <summary>
    /// AaStatusFailed(reason) forwards ("reason", reason) unchanged. A string from one of the Sse
    /// or PaReason properties can be passed as reason, since the parameter accepts any object.
    /// </summary>
    public static string AaStatusFailed(object reason) => Table.Format("AaStatusFailed", ("reason", reason));
    public static string AaStatusChangedElsewhere { get => Table.Get("AaStatusChangedElsewhere"); }
    public static string AaStatusChangingElsewhere { get => Table.Get("AaStatusChangingElsewhere"); }
    public static string AaStatusUnknownHint { get => Table.Get("AaStatusUnknownHint"); }
    public static string AaStatusUnknownAuto { get => Table.Get("AaStatusUnknownAuto"); }
    public static string AaStatusServiceCall { get => Table.Get("AaStatusServiceCall"); }
    /// <summary>
    /// AaStatusServiceCall, AaStatusServiceConfirm and AaStatusContinue are independent plain keys.
    /// Any order in which they are shown is set by the caller, not here.
    /// </summary>
    public static string AaStatusServiceConfirm { get => Table.Get("AaStatusServiceConfirm"); }
    public static string AaStatusContinue { get => Table.Get("AaStatusContinue"); }
    public static string AaStatusAfterCall { get => Table.Get("AaStatusAfterCall"); }
    public static string AaStatusPauseCodes { get => Table.Get("AaStatusPauseCodes"); }
    public static string AaStatusNoDnd { get => Table.Get("AaStatusNoDnd"); }
    public static string AaStatusPartial { get => Table.Get("AaStatusPartial"); }
    public static string AaStatusPartialFailed { get => Table.Get("AaStatusPartialFailed"); }
    public static string AaStatusManualFact { get => Table.Get("AaStatusManualFact"); }
    /// <summary>
    /// AaStatusAutoFact is the last member. Like every plain property in this class, it returns
    /// whatever Table.Get gives for its own name on each read.
    /// </summary>
    public static string AaStatusAutoFact { get => Table.Get("AaStatusAutoFact");
    }
}
