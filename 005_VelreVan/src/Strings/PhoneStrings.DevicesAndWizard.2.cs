/*
 * Exposes interface texts as static members, each of which hands a fixed key, spelled the same as
 * the member's own name, to the Table type from the imported localization namespace. Members
 * without parameters are expression-bodied properties that call Table.Get, so nothing is stored
 * here and every read calls Table again. Members that take values call Table.Format with
 * name/value tuples, so the stored text can refer to each value by name. AppQrNotConnected alone
 * uses Table.FormatPositional with a single unnamed argument. The class declares no fields, so no
 * member depends on another or on the order of calls.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

/// <summary>
/// The Phone app's own interface texts.
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// Three named values go into one format call: CqStepFigures(40, 5, 0.5) hands Table.Format the
    /// key plus the pairs (rtt, 40), (jitter, 5) and (loss, 0.5). The stored text can therefore
    /// place each figure by name rather than by position.
    /// </summary>
    public static string CqStepFigures(object rtt, object jitter, object loss) =>
        Table.Format("CqStepFigures", ("rtt", rtt), ("jitter", jitter), ("loss", loss));
    /// <summary>
    /// Passes only the loss pair, under the same placeholder name that CqStepFigures uses, so both
    /// keys expect the same spelling for that value. The argument is typed object, so any value is
    /// accepted, and turning it into text is left to Table.Format.
    /// </summary>
    public static string CqLossOnly(object loss) => Table.Format("CqLossOnly", ("loss", loss));
    /// <summary>
    /// This is a property rather than a method, but its getter body runs on every read. The text is
    /// fetched from Table each time and never held in this class.
    /// </summary>
    public static string CqControlNote => Table.Get("CqControlNote");
    public static string TelLinksTitle => Table.Get("TelLinksTitle");
    public static string TelLinksHandled => Table.Get("TelLinksHandled");
    public static string TelLinksAsk => Table.Get("TelLinksAsk");
    /// <summary>
    /// TelLinksOther fills an app placeholder, whereas TelLinksOtherApp below is a separate
    /// parameterless key. The two share no text through this code, so changing one key's wording
    /// leaves the other untouched.
    /// </summary>
    public static string TelLinksOther(object app) => Table.Format("TelLinksOther", ("app", app));
    public static string TelLinksOtherApp => Table.Get("TelLinksOtherApp");
    public static string TelLinksUnsupported => Table.Get("TelLinksUnsupported");
    public static string TelLinksSipOnly => Table.Get("TelLinksSipOnly");
    public static string TelLinksUnknown => Table.Get("TelLinksUnknown");
    public static string TelLinksOpenSystem => Table.Get("TelLinksOpenSystem");
    public static string TelLinksHowTo => Table.Get("TelLinksHowTo");
    public static string TelLinksWhat => Table.Get("TelLinksWhat");
    public static string TelLinksHowIos => Table.Get("TelLinksHowIos");
    public static string TelLinksHowWindows => Table.Get("TelLinksHowWindows");
    public static string TelLinksHowAndroid => Table.Get("TelLinksHowAndroid");
    public static string TelLinksHowAndroidReset => Table.Get("TelLinksHowAndroidReset");
    public static string TelLinksEmergencyNote => Table.Get("TelLinksEmergencyNote");
    public static string TelHintTitle => Table.Get("TelHintTitle");
    public static string TelHintText => Table.Get("TelHintText");
    public static string TelHintDismiss => Table.Get("TelHintDismiss");
    public static string TelPrefillNote => Table.Get("TelPrefillNote");
    public static string TelLinkNoNumber => Table.Get("TelLinkNoNumber");
    public static string TelEmergencyTitle => Table.Get("TelEmergencyTitle");
    public static string TelEmergencyText => Table.Get("TelEmergencyText");
    public static string TelEmergencyViaPhone => Table.Get("TelEmergencyViaPhone");
    public static string DevicesPropertiesTitle => Table.Get("DevicesPropertiesTitle");
    public static string DevicesEditTitle => Table.Get("DevicesEditTitle");
    /// <summary>
    /// The Open, Edit and Disconnect A11y members each send the same placeholder name, device,
    /// under their own key, so one device value yields three different texts. The string inside the
    /// tuple, not the C# parameter name, is what reaches Table.Format, so renaming the parameter
    /// alone changes nothing for the stored text.
    /// </summary>
    public static string DevicesOpenA11y(object device) => Table.Format("DevicesOpenA11y", ("device", device));
    public static string DevicesEditA11y(object device) => Table.Format("DevicesEditA11y", ("device", device));
    public static string DevicesDisconnectA11y(object device) => Table.Format("DevicesDisconnectA11y", ("device", device));
    public static string DevicesThisComputer => Table.Get("DevicesThisComputer");
    public static string DevicesThisExtension => Table.Get("DevicesThisExtension");
    public static string DevicesThisTab => Table.Get("DevicesThisTab");
    public static string DevicesThisDevice => Table.Get("DevicesThisDevice");
    public static string DevicesAndroid => Table.Get("DevicesAndroid");
    public static string DevicesIos => Table.Get("DevicesIos");
    public static string DevicesDesktop => Table.Get("DevicesDesktop");
    public static string DevicesBrowser => Table.Get("DevicesBrowser");
    public static string DevicesExtension => Table.Get("DevicesExtension");
    public static string DevicesUnknownType => Table.Get("DevicesUnknownType");
    /// <summary>
    /// Two placeholders travel in one call: DevicesFallbackNumber("X", 204) passes (type, "X") and
    /// (number, 204). Both parameters are object, so the caller may pass one of the type texts
    /// above or any other value, and nothing here checks which.
    /// </summary>
    public static string DevicesFallbackNumber(object type, object number) => Table.Format("DevicesFallbackNumber", ("type", type), ("number", number));
    public static string DevicesOnline => Table.Get("DevicesOnline");
    public static string DevicesOffline => Table.Get("DevicesOffline");
    public static string DevicesDisabled => Table.Get("DevicesDisabled");
    public static string DevicesNoLastSeen => Table.Get("DevicesNoLastSeen");
    public static string DevicesScheduleOpen => Table.Get("DevicesScheduleOpen");
    public static string DevicesScheduleClosed => Table.Get("DevicesScheduleClosed");
    public static string DevicesWhenRings => Table.Get("DevicesWhenRings");
    /// <summary>
    /// DevicesScope takes place before extension, while DevicesDisconnectEffect below takes
    /// extension before place. Each pair carries its name, so the stored texts decide word order,
    /// but callers must still pass arguments in each method's own parameter order or the values
    /// land under the wrong names.
    /// </summary>
    public static string DevicesScope(object place, object extension) => Table.Format("DevicesScope", ("place", place), ("extension", extension));
    public static string DevicesConnectedAt(object date) => Table.Format("DevicesConnectedAt", ("date", date));
    public static string DevicesDisconnectExtension => Table.Get("DevicesDisconnectExtension");
    /// <summary>
    /// Uses device and extension, the same spellings as the A11y members and DevicesScope, so one
    /// set of placeholder names spans these device keys.
    /// </summary>
    public static string DevicesDisconnectTitle(object device, object extension) => Table.Format("DevicesDisconnectTitle", ("device", device), ("extension", extension));
    public static string DevicesDisconnectEffect(object extension, object place) => Table.Format("DevicesDisconnectEffect", ("extension", extension), ("place", place));
    public static string DevicesDeskPhone => Table.Get("DevicesDeskPhone");
    public static string DevicesUnknownState => Table.Get("DevicesUnknownState");
    public static string DevicesBackground => Table.Get("DevicesBackground");
    /// <summary>
    /// The time placeholder is shared by DevicesDataAt and the Today, Yesterday and Tomorrow
    /// variants that follow. This code does no date arithmetic, so choosing among them and
    /// preparing the time value happen outside this class.
    /// </summary>
    public static string DevicesDataAt(object time) => Table.Format("DevicesDataAt", ("time", time));
    public static string DevicesTodayAt(object time) => Table.Format("DevicesTodayAt", ("time", time));
    public static string DevicesYesterdayAt(object time) => Table.Format("DevicesYesterdayAt", ("time", time));
    public static string DevicesTomorrowAt(object time) => Table.Format("DevicesTomorrowAt", ("time", time));
    /// <summary>
    /// DevicesNextOpen and DevicesNextClosed are separate keys with the same time placeholder. The
    /// open or closed wording is selected by which member is called, not by an argument.
    /// </summary>
    public static string DevicesNextOpen(object time) => Table.Format("DevicesNextOpen", ("time", time));
    public static string DevicesNextClosed(object time) => Table.Format("DevicesNextClosed", ("time", time));
    /// <summary>
    /// DevicesWorkTimezone fills a timezone placeholder, while DevicesTimezoneMissing is a fixed
    /// key with no value. Deciding which of the two applies is not done here.
    /// </summary>
    public static string DevicesWorkTimezone(object timezone) => Table.Format("DevicesWorkTimezone", ("timezone", timezone));
    public static string DevicesTimezoneMissing => Table.Get("DevicesTimezoneMissing");
    public static string DevicesCallTypes => Table.Get("DevicesCallTypes");
    public static string DevicesRingBoth => Table.Get("DevicesRingBoth");
    public static string DevicesRingDirect => Table.Get("DevicesRingDirect");
    public static string DevicesRingGroup => Table.Get("DevicesRingGroup");
    public static string DevicesRingDirectHint => Table.Get("DevicesRingDirectHint");
    public static string DevicesRingGroupHint => Table.Get("DevicesRingGroupHint");
    public static string DevicesOutOfPlan => Table.Get("DevicesOutOfPlan");
    public static string DevicesOutOfPlanHint => Table.Get("DevicesOutOfPlanHint");
    public static string DevicesPlanVaries => Table.Get("DevicesPlanVaries");
    public static string DevicesApplying => Table.Get("DevicesApplying");
    public static string DevicesConnectionProblem => Table.Get("DevicesConnectionProblem");
    public static string DevicesNoDiagnosticData => Table.Get("DevicesNoDiagnosticData");
    public static string DevicesHealthOk => Table.Get("DevicesHealthOk");
    public static string DevicesReportAt(object time) => Table.Format("DevicesReportAt", ("time", time));
    public static string DevicesLastCheck(object time) => Table.Format("DevicesLastCheck", ("time", time));
    public static string DevicesCheckHere => Table.Get("DevicesCheckHere");
    public static string DevicesDeskPhoneCheck => Table.Get("DevicesDeskPhoneCheck");
    /// <summary>
    /// DevicesQuota(3, 5) passes (used, 3) and (max, 5). Nothing here checks that used does not
    /// exceed max or that either value is a number, since both arrive as object.
    /// </summary>
    public static string DevicesQuota(object used, object max) => Table.Format("DevicesQuota", ("used", used), ("max", max));
    public static string DevicesQuotaHint => Table.Get("DevicesQuotaHint");
    public static string DevicesCountsTowardLimit => Table.Get("DevicesCountsTowardLimit");
    public static string DevicesLimitReached => Table.Get("DevicesLimitReached");
    public static string DevicesSlotStillUsed => Table.Get("DevicesSlotStillUsed");
    /// <summary>
    /// DevicesShowAll and DevicesHiddenProblems below both pass a count placeholder. This code
    /// picks no plural form, so any wording that varies with the count is not produced in this
    /// member.
    /// </summary>
    public static string DevicesShowAll(object count) => Table.Format("DevicesShowAll", ("count", count));
    public static string DevicesCollapse => Table.Get("DevicesCollapse");
    public static string DevicesHiddenProblems(object count) => Table.Format("DevicesHiddenProblems", ("count", count));
    public static string DevicesLoading => Table.Get("DevicesLoading");
    public static string DevicesEmpty => Table.Get("DevicesEmpty");
    public static string DevicesConnectRestricted => Table.Get("DevicesConnectRestricted");
    public static string DevicesLoadFailed => Table.Get("DevicesLoadFailed");
    public static string DevicesAccessLost => Table.Get("DevicesAccessLost");
    public static string DevicesGone => Table.Get("DevicesGone");
    public static string DevicesDisconnectManager => Table.Get("DevicesDisconnectManager");
    public static string DevicesActionUnavailable => Table.Get("DevicesActionUnavailable");
    public static string DevicesEndCallFirst => Table.Get("DevicesEndCallFirst");
    public static string DevicesSaving => Table.Get("DevicesSaving");
    public static string DevicesConflict => Table.Get("DevicesConflict");
    public static string DevicesDisconnecting => Table.Get("DevicesDisconnecting");
    public static string DevicesDisconnectFailed => Table.Get("DevicesDisconnectFailed");
    public static string DevicesSharedConnection => Table.Get("DevicesSharedConnection");
    public static string DevicesMore => Table.Get("DevicesMore");
    public static string DevicesOs(object os) => Table.Format("DevicesOs", ("os", os));
    public static string DevicesAppVersion(object version) => Table.Format("DevicesAppVersion", ("version", version));
    /// <summary>
    /// DevicesShortId passes id exactly as received; any shortening of the identifier is not
    /// performed in this member.
    /// </summary>
    public static string DevicesShortId(object id) => Table.Format("DevicesShortId", ("id", id));
    public static string DevicesLastCall(object time) => Table.Format("DevicesLastCall", ("time", time));
    public static string DevicesNoCalls => Table.Get("DevicesNoCalls");
    public static string DevicesLastCallIncoming => Table.Get("DevicesLastCallIncoming");
    public static string DevicesLastCallOutgoing => Table.Get("DevicesLastCallOutgoing");
    /// <summary>
    /// Passes the count under the same placeholder name as DevicesShowAll and
    /// DevicesHiddenProblems; the keys, not the names, keep these texts apart.
    /// </summary>
    public static string DevicesPhonesOnAccount(object count) => Table.Format("DevicesPhonesOnAccount", ("count", count));
    public static string CmOrderConnect => Table.Get("CmOrderConnect");
    public static string CmOtherNumber => Table.Get("CmOtherNumber");
    public static string CmMyPhoneLabel => Table.Get("CmMyPhoneLabel");
    /// <summary>
    /// CmManualHint places a number into its text. CmRecent and CmRemoveRecent below take last4
    /// instead and forward whatever value the caller supplies under that name, so this code never
    /// cuts a number down to four digits.
    /// </summary>
    public static string CmManualHint(object number) => Table.Format("CmManualHint", ("number", number));
    public static string CmCallMe => Table.Get("CmCallMe");
    public static string CmRecent(object last4) => Table.Format("CmRecent", ("last4", last4));
    public static string CmRemoveRecent(object last4) => Table.Format("CmRemoveRecent", ("last4", last4));
    public static string CmRecentNote => Table.Get("CmRecentNote");
    public static string CmNoLineOffer => Table.Get("CmNoLineOffer");
    public static string CmWhyManualOff => Table.Get("CmWhyManualOff");
    public static string CmWhyMyPhoneInvalid => Table.Get("CmWhyMyPhoneInvalid");
    public static string CmWhySameNumber => Table.Get("CmWhySameNumber");
    public static string LwLine => Table.Get("LwLine");
    public static string LwWaysViaLine => Table.Get("LwWaysViaLine");
    public static string LwInboundOnly => Table.Get("LwInboundOnly");
    public static string LwInboundOnlyHint => Table.Get("LwInboundOnlyHint");
    public static string LwConnectLineAfterUpdate => Table.Get("LwConnectLineAfterUpdate");
    public static string TrSeekHint => Table.Get("TrSeekHint");
    public static string TrPinnedPlayer => Table.Get("TrPinnedPlayer");
    public static string RptTitle => Table.Get("RptTitle");
    /// <summary>
    /// RptSentAt is the only Rpt member that carries a time. RptQueued and RptNever are fixed keys,
    /// so choosing among these three texts happens outside this class.
    /// </summary>
    public static string RptSentAt(object time) => Table.Format("RptSentAt", ("time", time));
    public static string RptQueued => Table.Get("RptQueued");
    public static string RptNever => Table.Get("RptNever");
    public static string RptSendNow => Table.Get("RptSendNow");
    /// <summary>
    /// RptSupportCode, RptReconnects and RptExits each pass one value, under code or n. The name n
    /// is also used by AppEchoLeft, so the key, not the placeholder name, tells these texts apart.
    /// </summary>
    public static string RptSupportCode(object code) => Table.Format("RptSupportCode", ("code", code));
    public static string RptReconnects(object n) => Table.Format("RptReconnects", ("n", n));
    public static string RptExits(object n) => Table.Format("RptExits", ("n", n));
    public static string RpGroupOnlyDirect => Table.Get("RpGroupOnlyDirect");
    public static string RpCallMeNotInPlan => Table.Get("RpCallMeNotInPlan");
    /// <summary>
    /// ChkQuality wraps a quality value, and the five ChkQuality keys that follow are fixed texts.
    /// The code does not link them, so passing one of those texts as the argument is possible but
    /// not enforced.
    /// </summary>
    public static string ChkQuality(object quality) => Table.Format("ChkQuality", ("quality", quality));
    public static string ChkQualityExcellent => Table.Get("ChkQualityExcellent");
    public static string ChkQualityGood => Table.Get("ChkQualityGood");
    public static string ChkQualityFair => Table.Get("ChkQualityFair");
    public static string ChkQualityPoor => Table.Get("ChkQualityPoor");
    public static string ChkQualityUnreachable => Table.Get("ChkQualityUnreachable");
    public static string ZoomTitle => Table.Get("ZoomTitle");
    public static string ZoomHint => Table.Get("ZoomHint");
    public static string ZoomMaxHere => Table.Get("ZoomMaxHere");
    /// <summary>
    /// The parameterless App members are plain keys. Each read reaches Table.Get afresh, and
    /// nothing in this class caches the result.
    /// </summary>
    public static string AppTabMyExtension => Table.Get("AppTabMyExtension");
    public static string AppTabDialer => Table.Get("AppTabDialer");
    public static string AppTabCallLog => Table.Get("AppTabCallLog");
    public static string AppTabContacts => Table.Get("AppTabContacts");
    public static string AppTabMore => Table.Get("AppTabMore");
    public static string AppAppTitle => Table.Get("AppAppTitle");
    public static string AppSignInTitle => Table.Get("AppSignInTitle");
    public static string AppSignInHint => Table.Get("AppSignInHint");
    public static string AppEmail => Table.Get("AppEmail");
    public static string AppPassword => Table.Get("AppPassword");
    public static string AppSignIn => Table.Get("AppSignIn");
    public static string AppSigningIn => Table.Get("AppSigningIn");
    public static string AppBadCredentials => Table.Get("AppBadCredentials");
    public static string AppSignInWithCode => Table.Get("AppSignInWithCode");
    public static string AppSignInWithCodeHint => Table.Get("AppSignInWithCodeHint");
    public static string AppQrCameraPermNeeded => Table.Get("AppQrCameraPermNeeded");
    public static string AppQrGrantPermission => Table.Get("AppQrGrantPermission");
    public static string AppQrEnterManually => Table.Get("AppQrEnterManually");
    public static string AppQrUseScanner => Table.Get("AppQrUseScanner");
    public static string AppQrEnterCodeTitle => Table.Get("AppQrEnterCodeTitle");
    public static string AppQrCodeLabel => Table.Get("AppQrCodeLabel");
    public static string AppQrPinLabel => Table.Get("AppQrPinLabel");
    public static string AppQrAlignHint => Table.Get("AppQrAlignHint");
    public static string AppQrPinRequired => Table.Get("AppQrPinRequired");
    public static string AppQrInvalidPin => Table.Get("AppQrInvalidPin");
    public static string AppQrExpired => Table.Get("AppQrExpired");
    public static string AppQrNotFound => Table.Get("AppQrNotFound");
    /// <summary>
    /// AppQrNotConnected is the one member that calls Table.FormatPositional, passing arg1 with no
    /// name. The value reaches Table without a placeholder name, unlike every Table.Format call in
    /// this class, which names each value.
    /// </summary>
    public static string AppQrNotConnected(object arg1) => Table.FormatPositional("AppQrNotConnected", arg1);
    public static string AppNotNow => Table.Get("AppNotNow");
    public static string AppPickLocationTitle => Table.Get("AppPickLocationTitle");
    public static string AppPickLocationHint => Table.Get("AppPickLocationHint");
    public static string AppNoLocations => Table.Get("AppNoLocations");
    public static string AppLocationsError => Table.Get("AppLocationsError");
    public static string AppRetry => Table.Get("AppRetry");
    public static string AppConnectTitle => Table.Get("AppConnectTitle");
    /// <summary>
    /// The location placeholder also appears in AppConfirmDisconnectThis. A stored text for either
    /// key can use the same spelling for that value.
    /// </summary>
    public static string AppConnectHint(object location) => Table.Format("AppConnectHint", ("location", location));
    public static string AppConnectButton => Table.Get("AppConnectButton");
    public static string AppConnecting => Table.Get("AppConnecting");
    public static string AppConnectedDone => Table.Get("AppConnectedDone");
    public static string AppErrNoExtension => Table.Get("AppErrNoExtension");
    public static string AppErrSelfServiceDisabled => Table.Get("AppErrSelfServiceDisabled");
    public static string AppErrDeviceLimit => Table.Get("AppErrDeviceLimit");
    public static string AppErrNotDeployed => Table.Get("AppErrNotDeployed");
    public static string AppErrPbxNotReady => Table.Get("AppErrPbxNotReady");
    public static string AppErrOffline => Table.Get("AppErrOffline");
    public static string AppErrForbidden => Table.Get("AppErrForbidden");
    /// <summary>
    /// AppErrGeneric carries a code, while the AppErr keys above are fixed texts. Which of them is
    /// shown for a given failure is not decided here.
    /// </summary>
    public static string AppErrGeneric(object code) => Table.Format("AppErrGeneric", ("code", code));
    public static string AppBack => Table.Get("AppBack");
    public static string AppSignOut => Table.Get("AppSignOut");
    public static string AppCancel => Table.Get("AppCancel");
    public static string AppSave => Table.Get("AppSave");
    public static string AppEdit => Table.Get("AppEdit");
    public static string AppDone => Table.Get("AppDone");
    /// <summary>
    /// AppExtensionLabel names its placeholder ext, not extension as the Devices members do. Texts
    /// for the two groups therefore use different spellings for an extension value.
    /// </summary>
    public static string AppExtensionLabel(object ext) => Table.Format("AppExtensionLabel", ("ext", ext));
    public static string AppNoExtensionHere => Table.Get("AppNoExtensionHere");
    public static string AppSwitchLocation => Table.Get("AppSwitchLocation");
    public static string AppConnectAnother => Table.Get("AppConnectAnother");
    public static string AppNotConnectedHere => Table.Get("AppNotConnectedHere");
    public static string AppThisPhone => Table.Get("AppThisPhone");
    public static string AppStateOnline => Table.Get("AppStateOnline");
    public static string AppStateOffline => Table.Get("AppStateOffline");
    public static string AppStateConnecting => Table.Get("AppStateConnecting");
    /// <summary>
    /// AppStateFailed forwards reason unchanged. The other AppState members are fixed keys, so only
    /// this one varies with an argument.
    /// </summary>
    public static string AppStateFailed(object reason) => Table.Format("AppStateFailed", ("reason", reason));
    public static string AppStateCertMismatch => Table.Get("AppStateCertMismatch");
    public static string AppCertMismatchHint => Table.Get("AppCertMismatchHint");
    public static string AppServerSeesThisPhone => Table.Get("AppServerSeesThisPhone");
    public static string AppServerDoesNotSee => Table.Get("AppServerDoesNotSee");
    public static string AppDeviceRevoked => Table.Get("AppDeviceRevoked");
    public static string AppReconnect => Table.Get("AppReconnect");
    public static string AppDisconnectThisPhone => Table.Get("AppDisconnectThisPhone");
    /// <summary>
    /// AppConfirmDisconnectThis takes a location, and AppConfirmDisconnectOther below takes a
    /// device. They are separate keys with different placeholder names, so their wording and
    /// filled-in values can differ.
    /// </summary>
    public static string AppConfirmDisconnectThis(object location) => Table.Format("AppConfirmDisconnectThis", ("location", location));
    public static string AppMainConnection(object state) => Table.Format("AppMainConnection", ("state", state));
    public static string AppExtDisabled => Table.Get("AppExtDisabled");
    /// <summary>
    /// AppExternalExtension uses number, the same placeholder name as DevicesFallbackNumber and
    /// CmManualHint, though each key keeps its own text.
    /// </summary>
    public static string AppExternalExtension(object number) => Table.Format("AppExternalExtension", ("number", number));
    public static string AppStepAway => Table.Get("AppStepAway");
    public static string AppImBack => Table.Get("AppImBack");
    public static string AppAwayNow => Table.Get("AppAwayNow");
    public static string AppAvailableNow => Table.Get("AppAvailableNow");
    public static string AppApplying => Table.Get("AppApplying");
    public static string AppPauseCodesOnly => Table.Get("AppPauseCodesOnly");
    public static string AppDnd => Table.Get("AppDnd");
    public static string AppDndOnText => Table.Get("AppDndOnText");
    public static string AppDndOffText => Table.Get("AppDndOffText");
    public static string AppDndUnknown => Table.Get("AppDndUnknown");
    public static string AppTurnOn => Table.Get("AppTurnOn");
    public static string AppTurnOff => Table.Get("AppTurnOff");
    public static string AppServiceCallRunning => Table.Get("AppServiceCallRunning");
    public static string AppMyConnections => Table.Get("AppMyConnections");
    public static string AppRingingNow => Table.Get("AppRingingNow");
    public static string AppNotRingingNow => Table.Get("AppNotRingingNow");
    public static string AppHoursAlways => Table.Get("AppHoursAlways");
    public static string AppHoursWeekly => Table.Get("AppHoursWeekly");
    public static string AppReadOnlyPaid => Table.Get("AppReadOnlyPaid");
    public static string AppReadOnlyDisabled => Table.Get("AppReadOnlyDisabled");
    public static string AppReadOnlyPolicy => Table.Get("AppReadOnlyPolicy");
    public static string AppConnectionName => Table.Get("AppConnectionName");
    public static string AppHours => Table.Get("AppHours");
    public static string AppAddHours => Table.Get("AppAddHours");
    public static string AppFromTime => Table.Get("AppFromTime");
    public static string AppToTime => Table.Get("AppToTime");
    public static string AppRemoveHours => Table.Get("AppRemoveHours");
    public static string AppApplyPending => Table.Get("AppApplyPending");
    public static string AppRevConflict => Table.Get("AppRevConflict");
    public static string AppUnreadable => Table.Get("AppUnreadable");
    public static string AppMyDevices => Table.Get("AppMyDevices");
    public static string AppThisDevice => Table.Get("AppThisDevice");
    /// <summary>
    /// AppLastSeen fills a time placeholder. As with the Devices time members, any formatting of
    /// the time value is not done in this member.
    /// </summary>
    public static string AppLastSeen(object time) => Table.Format("AppLastSeen", ("time", time));
    public static string AppDisconnect => Table.Get("AppDisconnect");
    public static string AppConfirmDisconnectOther(object device) => Table.Format("AppConfirmDisconnectOther", ("device", device));
    public static string AppChecks => Table.Get("AppChecks");
    public static string AppEchoTest => Table.Get("AppEchoTest");
    public static string AppEchoHint => Table.Get("AppEchoHint");
    /// <summary>
    /// AppEchoLeft(3) passes (n, 3) to Table.Format under the key AppEchoLeft. Like every method in
    /// this class, it adds no logic of its own beyond pairing the key with its named value.
    /// </summary>
    public static string AppEchoLeft(object n) => Table.Format("AppEchoLeft", ("n", n));
}
