/*
 * Exposes each of these UI texts as a static member of the partial PhoneStrings class, and each
 * member asks Table for the entry whose key is the member's own name. Texts without values are
 * read-only properties that call Table.Get. Texts that embed values are methods that call
 * Table.Format with name–value pairs, except one that calls Table.FormatPositional. Nothing is
 * cached or stored here: every access calls Table again, so callers can use the members in any
 * order and always get whatever Table returns at that moment.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

/// <summary>
/// String keys for VelreVan's own UI — the windows and dialogues on top of the
/// phone (dial links, devices, settings menu, the first-run wizard, the connection
/// manager).
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// The key comes from nameof, so renaming this method also renames the lookup key. For example,
    /// CqStepFigures(40, 5, 0.2) calls Table.Format("CqStepFigures", ("rtt", 40), ("jitter", 5),
    /// ("loss", 0.2)), with the pairs passed in that fixed order.
    /// </summary>
    public static string CqStepFigures(object rtt, object jitter, object loss) => Table.Format(nameof(CqStepFigures), ("rtt", rtt), ("jitter", jitter), ("loss", loss));
    /// <summary>
    /// The placeholder names in these tuples are plain string literals that nameof does not cover.
    /// Renaming the loss parameter leaves "loss" unchanged, and that is the name the table entry is
    /// filled by.
    /// </summary>
    public static string CqLossOnly(object loss) => Table.Format(nameof(CqLossOnly), ("loss", loss));
    /// <summary>
    /// An expression-bodied property has no backing field, so each read of CqControlNote calls
    /// Table.Get again instead of reusing an earlier result.
    /// </summary>
    public static string CqControlNote => Table.Get(nameof(CqControlNote));
    /// <summary>
    /// The TelLinks members share one prefix, but each one is still a separate key. Adding an entry
    /// means adding both a member here and a table row with exactly the same name.
    /// </summary>
    public static string TelLinksTitle => Table.Get(nameof(TelLinksTitle));
    public static string TelLinksHandled => Table.Get(nameof(TelLinksHandled));
    public static string TelLinksAsk => Table.Get(nameof(TelLinksAsk));
    /// <summary>
    /// The app argument is typed as object and passed to Table.Format unchanged. Any conversion to
    /// text, such as calling ToString on a custom type, happens inside Table.Format and not here.
    /// </summary>
    public static string TelLinksOther(object app) => Table.Format(nameof(TelLinksOther), ("app", app));
    public static string TelLinksOtherApp => Table.Get(nameof(TelLinksOtherApp));
    public static string TelLinksUnsupported => Table.Get(nameof(TelLinksUnsupported));
    public static string TelLinksSipOnly => Table.Get(nameof(TelLinksSipOnly));
    public static string TelLinksUnknown => Table.Get(nameof(TelLinksUnknown));
    public static string TelLinksOpenSystem => Table.Get(nameof(TelLinksOpenSystem));
    public static string TelLinksHowTo => Table.Get(nameof(TelLinksHowTo));
    public static string TelLinksWhat => Table.Get(nameof(TelLinksWhat));
    /// <summary>
    /// The platform-specific variants (Ios, Windows, Android, AndroidReset) are independent
    /// properties. Nothing here picks between them, so the caller chooses which one to read.
    /// </summary>
    public static string TelLinksHowIos => Table.Get(nameof(TelLinksHowIos));
    public static string TelLinksHowWindows => Table.Get(nameof(TelLinksHowWindows));
    public static string TelLinksHowAndroid => Table.Get(nameof(TelLinksHowAndroid));
    public static string TelLinksHowAndroidReset => Table.Get(nameof(TelLinksHowAndroidReset));
    /// <summary>
    /// A plain Get lookup with no arguments, so the text returned depends only on the key and on
    /// Table.
    /// </summary>
    public static string TelLinksEmergencyNote => Table.Get(nameof(TelLinksEmergencyNote));
    public static string TelHintTitle => Table.Get(nameof(TelHintTitle));
    public static string TelHintText => Table.Get(nameof(TelHintText));
    public static string TelHintDismiss => Table.Get(nameof(TelHintDismiss));
    public static string TelPrefillNote => Table.Get(nameof(TelPrefillNote));
    /// <summary>
    /// Like the other Tel members, this property passes its own name through nameof, so the
    /// compiler keeps the key string in step with the member name.
    /// </summary>
    public static string TelLinkNoNumber => Table.Get(nameof(TelLinkNoNumber));
    public static string TelEmergencyTitle => Table.Get(nameof(TelEmergencyTitle));
    public static string TelEmergencyText => Table.Get(nameof(TelEmergencyText));
    public static string TelEmergencyViaPhone => Table.Get(nameof(TelEmergencyViaPhone));
    /// <summary>
    /// The Devices group begins here and continues to DevicesPhonesOnAccount. It mixes Get
    /// properties and Format methods under one name prefix.
    /// </summary>
    public static string DevicesPropertiesTitle => Table.Get(nameof(DevicesPropertiesTitle));
    public static string DevicesEditTitle => Table.Get(nameof(DevicesEditTitle));
    /// <summary>
    /// The three A11y methods each take a single device value under the placeholder name "device".
    /// Each formats its own key, so they can differ in wording while sharing the same argument.
    /// </summary>
    public static string DevicesOpenA11y(object device) => Table.Format(nameof(DevicesOpenA11y), ("device", device));
    public static string DevicesEditA11y(object device) => Table.Format(nameof(DevicesEditA11y), ("device", device));
    public static string DevicesDisconnectA11y(object device) => Table.Format(nameof(DevicesDisconnectA11y), ("device", device));
    /// <summary>
    /// DevicesThisComputer, DevicesThisExtension, DevicesThisTab and DevicesThisDevice are separate
    /// keys. This class does not decide which one applies, so the caller does.
    /// </summary>
    public static string DevicesThisComputer => Table.Get(nameof(DevicesThisComputer));
    public static string DevicesThisExtension => Table.Get(nameof(DevicesThisExtension));
    public static string DevicesThisTab => Table.Get(nameof(DevicesThisTab));
    public static string DevicesThisDevice => Table.Get(nameof(DevicesThisDevice));
    public static string DevicesAndroid => Table.Get(nameof(DevicesAndroid));
    public static string DevicesIos => Table.Get(nameof(DevicesIos));
    public static string DevicesDesktop => Table.Get(nameof(DevicesDesktop));
    public static string DevicesBrowser => Table.Get(nameof(DevicesBrowser));
    public static string DevicesExtension => Table.Get(nameof(DevicesExtension));
    public static string DevicesUnknownType => Table.Get(nameof(DevicesUnknownType));
    /// <summary>
    /// Two values are formatted here. DevicesFallbackNumber("Desktop", 2) calls
    /// Table.Format("DevicesFallbackNumber", ("type", "Desktop"), ("number", 2)).
    /// </summary>
    public static string DevicesFallbackNumber(object type, object number) => Table.Format(nameof(DevicesFallbackNumber), ("type", type), ("number", number));
    /// <summary>
    /// DevicesOnline, DevicesOffline and DevicesDisabled are independent lookups. Reading one does
    /// not affect the others.
    /// </summary>
    public static string DevicesOnline => Table.Get(nameof(DevicesOnline));
    public static string DevicesOffline => Table.Get(nameof(DevicesOffline));
    public static string DevicesDisabled => Table.Get(nameof(DevicesDisabled));
    public static string DevicesNoLastSeen => Table.Get(nameof(DevicesNoLastSeen));
    public static string DevicesScheduleOpen => Table.Get(nameof(DevicesScheduleOpen));
    public static string DevicesScheduleClosed => Table.Get(nameof(DevicesScheduleClosed));
    public static string DevicesWhenRings => Table.Get(nameof(DevicesWhenRings));
    /// <summary>
    /// The parameter order is place then extension, and DevicesDisconnectEffect below takes
    /// extension then place. Because the placeholders are named, swapping the call arguments would
    /// swap the values, but it would not change where the table entry puts them.
    /// </summary>
    public static string DevicesScope(object place, object extension) => Table.Format(nameof(DevicesScope), ("place", place), ("extension", extension));
    /// <summary>
    /// The date is passed as an object, so any date or time formatting is left to Table.Format. The
    /// caller may also pass a string it has already formatted.
    /// </summary>
    public static string DevicesConnectedAt(object date) => Table.Format(nameof(DevicesConnectedAt), ("date", date));
    public static string DevicesDisconnectExtension => Table.Get(nameof(DevicesDisconnectExtension));
    /// <summary>
    /// This takes the device and the extension under their own names. The title and its effect text
    /// are two separate lookups that the caller combines.
    /// </summary>
    public static string DevicesDisconnectTitle(object device, object extension) => Table.Format(nameof(DevicesDisconnectTitle), ("device", device), ("extension", extension));
    public static string DevicesDisconnectEffect(object extension, object place) => Table.Format(nameof(DevicesDisconnectEffect), ("extension", extension), ("place", place));
    public static string DevicesDeskPhone => Table.Get(nameof(DevicesDeskPhone));
    public static string DevicesUnknownState => Table.Get(nameof(DevicesUnknownState));
    public static string DevicesBackground => Table.Get(nameof(DevicesBackground));
    /// <summary>
    /// DevicesDataAt and the Today, Yesterday and Tomorrow variants that follow all use the single
    /// placeholder "time". Choosing between them, for example by comparing calendar days, is left
    /// to the caller.
    /// </summary>
    public static string DevicesDataAt(object time) => Table.Format(nameof(DevicesDataAt), ("time", time));
    public static string DevicesTodayAt(object time) => Table.Format(nameof(DevicesTodayAt), ("time", time));
    public static string DevicesYesterdayAt(object time) => Table.Format(nameof(DevicesYesterdayAt), ("time", time));
    public static string DevicesTomorrowAt(object time) => Table.Format(nameof(DevicesTomorrowAt), ("time", time));
    public static string DevicesNextOpen(object time) => Table.Format(nameof(DevicesNextOpen), ("time", time));
    public static string DevicesNextClosed(object time) => Table.Format(nameof(DevicesNextClosed), ("time", time));
    /// <summary>
    /// The timezone argument goes through Format without any change. The parameterless
    /// DevicesTimezoneMissing right after it is a separate key, available for when no zone value
    /// can be supplied.
    /// </summary>
    public static string DevicesWorkTimezone(object timezone) => Table.Format(nameof(DevicesWorkTimezone), ("timezone", timezone));
    public static string DevicesTimezoneMissing => Table.Get(nameof(DevicesTimezoneMissing));
    public static string DevicesCallTypes => Table.Get(nameof(DevicesCallTypes));
    /// <summary>
    /// The Ring entries come as three labels plus two hints. Each is a plain Get, so they can be
    /// shown in any combination.
    /// </summary>
    public static string DevicesRingBoth => Table.Get(nameof(DevicesRingBoth));
    public static string DevicesRingDirect => Table.Get(nameof(DevicesRingDirect));
    public static string DevicesRingGroup => Table.Get(nameof(DevicesRingGroup));
    public static string DevicesRingDirectHint => Table.Get(nameof(DevicesRingDirectHint));
    public static string DevicesRingGroupHint => Table.Get(nameof(DevicesRingGroupHint));
    /// <summary>
    /// DevicesOutOfPlan and its hint are two separate keys, so renaming one member leaves the
    /// other's lookup unaffected.
    /// </summary>
    public static string DevicesOutOfPlan => Table.Get(nameof(DevicesOutOfPlan));
    public static string DevicesOutOfPlanHint => Table.Get(nameof(DevicesOutOfPlanHint));
    public static string DevicesPlanVaries => Table.Get(nameof(DevicesPlanVaries));
    public static string DevicesApplying => Table.Get(nameof(DevicesApplying));
    public static string DevicesConnectionProblem => Table.Get(nameof(DevicesConnectionProblem));
    public static string DevicesNoDiagnosticData => Table.Get(nameof(DevicesNoDiagnosticData));
    /// <summary>
    /// The diagnostic texts in this run, from DevicesConnectionProblem to DevicesDeskPhoneCheck,
    /// mix constant lines with the time-stamped DevicesReportAt and DevicesLastCheck.
    /// </summary>
    public static string DevicesHealthOk => Table.Get(nameof(DevicesHealthOk));
    public static string DevicesReportAt(object time) => Table.Format(nameof(DevicesReportAt), ("time", time));
    public static string DevicesLastCheck(object time) => Table.Format(nameof(DevicesLastCheck), ("time", time));
    public static string DevicesCheckHere => Table.Get(nameof(DevicesCheckHere));
    public static string DevicesDeskPhoneCheck => Table.Get(nameof(DevicesDeskPhoneCheck));
    /// <summary>
    /// DevicesQuota(3, 5) calls Table.Format("DevicesQuota", ("used", 3), ("max", 5)). The two
    /// numbers are passed as they are, and nothing here checks that used is at most max.
    /// </summary>
    public static string DevicesQuota(object used, object max) => Table.Format(nameof(DevicesQuota), ("used", used), ("max", max));
    public static string DevicesQuotaHint => Table.Get(nameof(DevicesQuotaHint));
    public static string DevicesCountsTowardLimit => Table.Get(nameof(DevicesCountsTowardLimit));
    public static string DevicesLimitReached => Table.Get(nameof(DevicesLimitReached));
    public static string DevicesSlotStillUsed => Table.Get(nameof(DevicesSlotStillUsed));
    /// <summary>
    /// The count is passed as an object. Any choice of plural form based on the number would have
    /// to happen inside Table.Format, because this method does not branch on it.
    /// </summary>
    public static string DevicesShowAll(object count) => Table.Format(nameof(DevicesShowAll), ("count", count));
    public static string DevicesCollapse => Table.Get(nameof(DevicesCollapse));
    public static string DevicesHiddenProblems(object count) => Table.Format(nameof(DevicesHiddenProblems), ("count", count));
    /// <summary>
    /// The list-state texts that follow (loading, empty, restricted, load failed, access lost,
    /// gone) are each a separate key with no arguments.
    /// </summary>
    public static string DevicesLoading => Table.Get(nameof(DevicesLoading));
    public static string DevicesEmpty => Table.Get(nameof(DevicesEmpty));
    public static string DevicesConnectRestricted => Table.Get(nameof(DevicesConnectRestricted));
    public static string DevicesLoadFailed => Table.Get(nameof(DevicesLoadFailed));
    public static string DevicesAccessLost => Table.Get(nameof(DevicesAccessLost));
    public static string DevicesGone => Table.Get(nameof(DevicesGone));
    public static string DevicesDisconnectManager => Table.Get(nameof(DevicesDisconnectManager));
    public static string DevicesActionUnavailable => Table.Get(nameof(DevicesActionUnavailable));
    /// <summary>
    /// Like the status texts near it, this property has no argument and returns Table.Get's result
    /// unchanged.
    /// </summary>
    public static string DevicesEndCallFirst => Table.Get(nameof(DevicesEndCallFirst));
    public static string DevicesSaving => Table.Get(nameof(DevicesSaving));
    public static string DevicesConflict => Table.Get(nameof(DevicesConflict));
    public static string DevicesDisconnecting => Table.Get(nameof(DevicesDisconnecting));
    public static string DevicesDisconnectFailed => Table.Get(nameof(DevicesDisconnectFailed));
    public static string DevicesSharedConnection => Table.Get(nameof(DevicesSharedConnection));
    public static string DevicesMore => Table.Get(nameof(DevicesMore));
    /// <summary>
    /// The DevicesOs, DevicesAppVersion and DevicesShortId methods each wrap a single value under
    /// their own placeholder name: os, version and id.
    /// </summary>
    public static string DevicesOs(object os) => Table.Format(nameof(DevicesOs), ("os", os));
    public static string DevicesAppVersion(object version) => Table.Format(nameof(DevicesAppVersion), ("version", version));
    public static string DevicesShortId(object id) => Table.Format(nameof(DevicesShortId), ("id", id));
    /// <summary>
    /// The last-call time goes under "time". DevicesNoCalls and the Incoming and Outgoing labels
    /// below are separate keys that the caller picks between.
    /// </summary>
    public static string DevicesLastCall(object time) => Table.Format(nameof(DevicesLastCall), ("time", time));
    public static string DevicesNoCalls => Table.Get(nameof(DevicesNoCalls));
    public static string DevicesLastCallIncoming => Table.Get(nameof(DevicesLastCallIncoming));
    public static string DevicesLastCallOutgoing => Table.Get(nameof(DevicesLastCallOutgoing));
    public static string DevicesPhonesOnAccount(object count) => Table.Format(nameof(DevicesPhonesOnAccount), ("count", count));
    /// <summary>
    /// The Cm group uses the same two patterns: Get for fixed texts and Format for texts that embed
    /// a number.
    /// </summary>
    public static string CmOrderConnect => Table.Get(nameof(CmOrderConnect));
    public static string CmOtherNumber => Table.Get(nameof(CmOtherNumber));
    public static string CmMyPhoneLabel => Table.Get(nameof(CmMyPhoneLabel));
    public static string CmManualHint(object number) => Table.Format(nameof(CmManualHint), ("number", number));
    public static string CmCallMe => Table.Get(nameof(CmCallMe));
    /// <summary>
    /// The placeholder is named last4, but this method passes any object through untouched. Cutting
    /// a value down to its last four characters, if that is wanted, is up to the caller.
    /// </summary>
    public static string CmRecent(object last4) => Table.Format(nameof(CmRecent), ("last4", last4));
    public static string CmRemoveRecent(object last4) => Table.Format(nameof(CmRemoveRecent), ("last4", last4));
    public static string CmRecentNote => Table.Get(nameof(CmRecentNote));
    public static string CmNoLineOffer => Table.Get(nameof(CmNoLineOffer));
    /// <summary>
    /// The three CmWhy texts are separate parameterless keys. The code that decides which reason
    /// applies lives elsewhere.
    /// </summary>
    public static string CmWhyManualOff => Table.Get(nameof(CmWhyManualOff));
    public static string CmWhyMyPhoneInvalid => Table.Get(nameof(CmWhyMyPhoneInvalid));
    public static string CmWhySameNumber => Table.Get(nameof(CmWhySameNumber));
    /// <summary>
    /// The Lw entries are plain Get lookups keyed by their member names.
    /// </summary>
    public static string LwLine => Table.Get(nameof(LwLine));
    public static string LwWaysViaLine => Table.Get(nameof(LwWaysViaLine));
    public static string LwInboundOnly => Table.Get(nameof(LwInboundOnly));
    public static string LwInboundOnlyHint => Table.Get(nameof(LwInboundOnlyHint));
    public static string LwConnectLineAfterUpdate => Table.Get(nameof(LwConnectLineAfterUpdate));
    /// <summary>
    /// The Tr entries follow the same pattern: two fixed texts, each fetched fresh on every read.
    /// </summary>
    public static string TrSeekHint => Table.Get(nameof(TrSeekHint));
    public static string TrPinnedPlayer => Table.Get(nameof(TrPinnedPlayer));
    /// <summary>
    /// The Rpt group mixes fixed texts with RptSentAt, RptSupportCode, RptReconnects and RptExits,
    /// which each embed one value.
    /// </summary>
    public static string RptTitle => Table.Get(nameof(RptTitle));
    public static string RptSentAt(object time) => Table.Format(nameof(RptSentAt), ("time", time));
    public static string RptQueued => Table.Get(nameof(RptQueued));
    public static string RptNever => Table.Get(nameof(RptNever));
    public static string RptSendNow => Table.Get(nameof(RptSendNow));
    public static string RptSupportCode(object code) => Table.Format(nameof(RptSupportCode), ("code", code));
    /// <summary>
    /// The placeholder here is the single letter "n" for both RptReconnects and RptExits. The two
    /// keys are still separate, so each entry can word the count differently.
    /// </summary>
    public static string RptReconnects(object n) => Table.Format(nameof(RptReconnects), ("n", n));
    public static string RptExits(object n) => Table.Format(nameof(RptExits), ("n", n));
    /// <summary>
    /// The two Rp entries have no arguments and are looked up only by their member names.
    /// </summary>
    public static string RpGroupOnlyDirect => Table.Get(nameof(RpGroupOnlyDirect));
    public static string RpCallMeNotInPlan => Table.Get(nameof(RpCallMeNotInPlan));
    /// <summary>
    /// ChkQuality takes the quality value as an object. The caller can pass one of the ChkQuality
    /// level texts below as that argument, or any other value.
    /// </summary>
    public static string ChkQuality(object quality) => Table.Format(nameof(ChkQuality), ("quality", quality));
    public static string ChkQualityExcellent => Table.Get(nameof(ChkQualityExcellent));
    public static string ChkQualityGood => Table.Get(nameof(ChkQualityGood));
    public static string ChkQualityFair => Table.Get(nameof(ChkQualityFair));
    public static string ChkQualityPoor => Table.Get(nameof(ChkQualityPoor));
    public static string ChkQualityUnreachable => Table.Get(nameof(ChkQualityUnreachable));
    /// <summary>
    /// The Zoom texts are three independent Get lookups.
    /// </summary>
    public static string ZoomTitle => Table.Get(nameof(ZoomTitle));
    public static string ZoomHint => Table.Get(nameof(ZoomHint));
    public static string ZoomMaxHere => Table.Get(nameof(ZoomMaxHere));
    /// <summary>
    /// LogDetailMore and LogDetailLess are a pair of separate keys, so which one is shown depends
    /// entirely on the caller.
    /// </summary>
    public static string LogDetailMore => Table.Get(nameof(LogDetailMore));
    public static string LogDetailLess => Table.Get(nameof(LogDetailLess));
    /// <summary>
    /// The App group begins here and runs to the end of the class. The AppTab entries are the first
    /// run of plain labels.
    /// </summary>
    public static string AppTabMyExtension => Table.Get(nameof(AppTabMyExtension));
    public static string AppTabDialer => Table.Get(nameof(AppTabDialer));
    public static string AppTabCallLog => Table.Get(nameof(AppTabCallLog));
    public static string AppTabContacts => Table.Get(nameof(AppTabContacts));
    public static string AppTabMore => Table.Get(nameof(AppTabMore));
    /// <summary>
    /// The key is the full member name, AppAppTitle, including the repeated App, because nameof
    /// uses the member name exactly as it is written.
    /// </summary>
    public static string AppAppTitle => Table.Get(nameof(AppAppTitle));
    public static string AppSignInTitle => Table.Get(nameof(AppSignInTitle));
    public static string AppSignInHint => Table.Get(nameof(AppSignInHint));
    public static string AppEmail => Table.Get(nameof(AppEmail));
    public static string AppPassword => Table.Get(nameof(AppPassword));
    public static string AppSignIn => Table.Get(nameof(AppSignIn));
    public static string AppSigningIn => Table.Get(nameof(AppSigningIn));
    public static string AppBadCredentials => Table.Get(nameof(AppBadCredentials));
    /// <summary>
    /// The sign-in texts in this run are all parameterless Get lookups.
    /// </summary>
    public static string AppSignInWithCode => Table.Get(nameof(AppSignInWithCode));
    public static string AppSignInWithCodeHint => Table.Get(nameof(AppSignInWithCodeHint));
    /// <summary>
    /// The AppQr texts from here to AppQrNotFound are fixed strings. Each is fetched fresh every
    /// time it is read.
    /// </summary>
    public static string AppQrCameraPermNeeded => Table.Get(nameof(AppQrCameraPermNeeded));
    public static string AppQrGrantPermission => Table.Get(nameof(AppQrGrantPermission));
    public static string AppQrEnterManually => Table.Get(nameof(AppQrEnterManually));
    public static string AppQrUseScanner => Table.Get(nameof(AppQrUseScanner));
    public static string AppQrEnterCodeTitle => Table.Get(nameof(AppQrEnterCodeTitle));
    public static string AppQrCodeLabel => Table.Get(nameof(AppQrCodeLabel));
    public static string AppQrPinLabel => Table.Get(nameof(AppQrPinLabel));
    public static string AppQrAlignHint => Table.Get(nameof(AppQrAlignHint));
    public static string AppQrPinRequired => Table.Get(nameof(AppQrPinRequired));
    public static string AppQrInvalidPin => Table.Get(nameof(AppQrInvalidPin));
    public static string AppQrExpired => Table.Get(nameof(AppQrExpired));
    public static string AppQrNotFound => Table.Get(nameof(AppQrNotFound));
    /// <summary>
    /// This is the only member in the class that calls FormatPositional. arg1 is passed without a
    /// placeholder name, so it is matched to the table entry by position rather than by name. For
    /// example, AppQrNotConnected("x") calls Table.FormatPositional("AppQrNotConnected", "x").
    /// </summary>
    public static string AppQrNotConnected(object arg1) => Table.FormatPositional(nameof(AppQrNotConnected), arg1);
    public static string AppNotNow => Table.Get(nameof(AppNotNow));
    /// <summary>
    /// The location-picking texts include AppRetry, a generic label that sits in this run but is
    /// keyed independently.
    /// </summary>
    public static string AppPickLocationTitle => Table.Get(nameof(AppPickLocationTitle));
    public static string AppPickLocationHint => Table.Get(nameof(AppPickLocationHint));
    public static string AppNoLocations => Table.Get(nameof(AppNoLocations));
    public static string AppLocationsError => Table.Get(nameof(AppLocationsError));
    public static string AppRetry => Table.Get(nameof(AppRetry));
    public static string AppConnectTitle => Table.Get(nameof(AppConnectTitle));
    /// <summary>
    /// The location is passed as an object under "location". AppConfirmDisconnectThis further down
    /// uses the same placeholder name under its own key.
    /// </summary>
    public static string AppConnectHint(object location) => Table.Format(nameof(AppConnectHint), ("location", location));
    public static string AppConnectButton => Table.Get(nameof(AppConnectButton));
    public static string AppConnecting => Table.Get(nameof(AppConnecting));
    public static string AppConnectedDone => Table.Get(nameof(AppConnectedDone));
    /// <summary>
    /// Each AppErr text is its own key. AppErrGeneric, after the fixed errors, is the one that
    /// embeds a value, which it does under the name "code".
    /// </summary>
    public static string AppErrNoExtension => Table.Get(nameof(AppErrNoExtension));
    public static string AppErrSelfServiceDisabled => Table.Get(nameof(AppErrSelfServiceDisabled));
    public static string AppErrDeviceLimit => Table.Get(nameof(AppErrDeviceLimit));
    public static string AppErrNotDeployed => Table.Get(nameof(AppErrNotDeployed));
    public static string AppErrPbxNotReady => Table.Get(nameof(AppErrPbxNotReady));
    public static string AppErrOffline => Table.Get(nameof(AppErrOffline));
    public static string AppErrForbidden => Table.Get(nameof(AppErrForbidden));
    public static string AppErrGeneric(object code) => Table.Format(nameof(AppErrGeneric), ("code", code));
    /// <summary>
    /// Generic action labels such as back, sign out, cancel, save, edit and done are plain Get
    /// lookups with no arguments.
    /// </summary>
    public static string AppBack => Table.Get(nameof(AppBack));
    public static string AppSignOut => Table.Get(nameof(AppSignOut));
    public static string AppCancel => Table.Get(nameof(AppCancel));
    public static string AppSave => Table.Get(nameof(AppSave));
    public static string AppEdit => Table.Get(nameof(AppEdit));
    public static string AppDone => Table.Get(nameof(AppDone));
    /// <summary>
    /// The extension value goes in under the short placeholder name "ext", which differs from the
    /// "extension" name used by the Devices methods.
    /// </summary>
    public static string AppExtensionLabel(object ext) => Table.Format(nameof(AppExtensionLabel), ("ext", ext));
    public static string AppNoExtensionHere => Table.Get(nameof(AppNoExtensionHere));
    public static string AppSwitchLocation => Table.Get(nameof(AppSwitchLocation));
    public static string AppConnectAnother => Table.Get(nameof(AppConnectAnother));
    public static string AppNotConnectedHere => Table.Get(nameof(AppNotConnectedHere));
    public static string AppThisPhone => Table.Get(nameof(AppThisPhone));
    /// <summary>
    /// The AppState texts are fixed except AppStateFailed, which embeds a reason value.
    /// </summary>
    public static string AppStateOnline => Table.Get(nameof(AppStateOnline));
    public static string AppStateOffline => Table.Get(nameof(AppStateOffline));
    public static string AppStateConnecting => Table.Get(nameof(AppStateConnecting));
    /// <summary>
    /// The reason is forwarded as an object, so exception messages, codes or already-formatted
    /// strings all pass through unchanged.
    /// </summary>
    public static string AppStateFailed(object reason) => Table.Format(nameof(AppStateFailed), ("reason", reason));
    public static string AppStateCertMismatch => Table.Get(nameof(AppStateCertMismatch));
    public static string AppCertMismatchHint => Table.Get(nameof(AppCertMismatchHint));
    public static string AppServerSeesThisPhone => Table.Get(nameof(AppServerSeesThisPhone));
    public static string AppServerDoesNotSee => Table.Get(nameof(AppServerDoesNotSee));
    public static string AppDeviceRevoked => Table.Get(nameof(AppDeviceRevoked));
    public static string AppReconnect => Table.Get(nameof(AppReconnect));
    public static string AppDisconnectThisPhone => Table.Get(nameof(AppDisconnectThisPhone));
    public static string AppConfirmDisconnectThis(object location) => Table.Format(nameof(AppConfirmDisconnectThis), ("location", location));
    /// <summary>
    /// AppMainConnection(state) formats a single value under "state". The caller can pass one of
    /// the AppState texts as that value.
    /// </summary>
    public static string AppMainConnection(object state) => Table.Format(nameof(AppMainConnection), ("state", state));
    public static string AppExtDisabled => Table.Get(nameof(AppExtDisabled));
    public static string AppExternalExtension(object number) => Table.Format(nameof(AppExternalExtension), ("number", number));
    /// <summary>
    /// The away and availability texts are four independent keys. This class keeps no record of
    /// which one applies.
    /// </summary>
    public static string AppStepAway => Table.Get(nameof(AppStepAway));
    public static string AppImBack => Table.Get(nameof(AppImBack));
    public static string AppAwayNow => Table.Get(nameof(AppAwayNow));
    public static string AppAvailableNow => Table.Get(nameof(AppAvailableNow));
    public static string AppApplying => Table.Get(nameof(AppApplying));
    public static string AppPauseCodesOnly => Table.Get(nameof(AppPauseCodesOnly));
    /// <summary>
    /// The Dnd texts include separate On, Off and Unknown variants. Choosing between them is left
    /// to the caller.
    /// </summary>
    public static string AppDnd => Table.Get(nameof(AppDnd));
    public static string AppDndOnText => Table.Get(nameof(AppDndOnText));
    public static string AppDndOffText => Table.Get(nameof(AppDndOffText));
    public static string AppDndUnknown => Table.Get(nameof(AppDndUnknown));
    public static string AppTurnOn => Table.Get(nameof(AppTurnOn));
    public static string AppTurnOff => Table.Get(nameof(AppTurnOff));
    public static string AppServiceCallRunning => Table.Get(nameof(AppServiceCallRunning));
    public static string AppMyConnections => Table.Get(nameof(AppMyConnections));
    public static string AppRingingNow => Table.Get(nameof(AppRingingNow));
    public static string AppNotRingingNow => Table.Get(nameof(AppNotRingingNow));
    /// <summary>
    /// AppHoursAlways and AppHoursWeekly are sibling keys with no arguments.
    /// </summary>
    public static string AppHoursAlways => Table.Get(nameof(AppHoursAlways));
    public static string AppHoursWeekly => Table.Get(nameof(AppHoursWeekly));
    /// <summary>
    /// The three AppReadOnly texts are independent lookups keyed by their suffixes Paid, Disabled
    /// and Policy.
    /// </summary>
    public static string AppReadOnlyPaid => Table.Get(nameof(AppReadOnlyPaid));
    public static string AppReadOnlyDisabled => Table.Get(nameof(AppReadOnlyDisabled));
    public static string AppReadOnlyPolicy => Table.Get(nameof(AppReadOnlyPolicy));
    /// <summary>
    /// The editing texts from here to AppRemoveHours are fixed labels, all fetched with Get.
    /// </summary>
    public static string AppConnectionName => Table.Get(nameof(AppConnectionName));
    public static string AppHours => Table.Get(nameof(AppHours));
    public static string AppAddHours => Table.Get(nameof(AppAddHours));
    public static string AppFromTime => Table.Get(nameof(AppFromTime));
    public static string AppToTime => Table.Get(nameof(AppToTime));
    public static string AppRemoveHours => Table.Get(nameof(AppRemoveHours));
    /// <summary>
    /// AppApplyPending, AppRevConflict and AppUnreadable are parameterless status texts, each keyed
    /// by its own name.
    /// </summary>
    public static string AppApplyPending => Table.Get(nameof(AppApplyPending));
    public static string AppRevConflict => Table.Get(nameof(AppRevConflict));
    public static string AppUnreadable => Table.Get(nameof(AppUnreadable));
    public static string AppMyDevices => Table.Get(nameof(AppMyDevices));
    public static string AppThisDevice => Table.Get(nameof(AppThisDevice));
    /// <summary>
    /// The last-seen time is passed under "time" and formatted inside Table.Format.
    /// </summary>
    public static string AppLastSeen(object time) => Table.Format(nameof(AppLastSeen), ("time", time));
    public static string AppDisconnect => Table.Get(nameof(AppDisconnect));
    /// <summary>
    /// The placeholder "device" here is the same name the Devices A11y methods use. The key,
    /// however, is AppConfirmDisconnectOther, so its entry is separate.
    /// </summary>
    public static string AppConfirmDisconnectOther(object device) => Table.Format(nameof(AppConfirmDisconnectOther), ("device", device));
    /// <summary>
    /// The final texts are plain Get properties, following the same name-as-key rule as every other
    /// member of this class.
    /// </summary>
    public static string AppChecks => Table.Get(nameof(AppChecks));
    public static string AppEchoTest => Table.Get(nameof(AppEchoTest));
    public static string AppEchoHint => Table.Get(nameof(AppEchoHint));
}
