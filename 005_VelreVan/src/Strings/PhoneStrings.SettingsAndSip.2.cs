/*
 * Exposes the phone app's user-facing texts as static members of PhoneStrings. They are grouped by
 * key prefix into App, Settings and Sip texts. Every member is an expression-bodied one-liner that
 * hands a string key to Table. Fixed texts go through Table.Get with the key alone. Texts that
 * take values go through Table.Format with the key plus one or two (name, value) pairs. No member
 * stores a result, so each read is a fresh call into Table, and in every member shown here the key
 * literal repeats the member's own name.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Because this is an expression-bodied property rather than a field, every read of AppCallMe
    /// calls Table.Get again instead of reusing a captured value. Any change Table makes to what it
    /// returns is seen on the next read. Renaming the property does not rename the key literal, so
    /// both must be edited together to keep the name and the key matching.
    /// </summary>
    public static string AppCallMe => Table.Get("AppCallMe");
    public static string AppCallMeStarted => Table.Get("AppCallMeStarted");
    public static string AppNotSupported => Table.Get("AppNotSupported");
    public static string AppLegacyAccount => Table.Get("AppLegacyAccount");
    public static string AppLegacyHint => Table.Get("AppLegacyHint");
    /// <summary>
    /// The first parameterized text. The argument is typed object, so a DateTime, int or string is
    /// passed boxed and unformatted, and how it turns into text is left to Table.Format. For
    /// example, AppOfflineCached(t) calls Table.Format("AppOfflineCached", ("time", t)).
    /// </summary>
    public static string AppOfflineCached(object time) => Table.Format("AppOfflineCached", ("time", time));
    public static string AppNotSignedIn => Table.Get("AppNotSignedIn");
    public static string AppConferences => Table.Get("AppConferences");
    public static string AppDiagnostics => Table.Get("AppDiagnostics");
    public static string AppTelephonyCheck => Table.Get("AppTelephonyCheck");
    public static string AppChannelTest => Table.Get("AppChannelTest");
    public static string AppSettings => Table.Get("AppSettings");
    public static string AppCallViaPhone => Table.Get("AppCallViaPhone");
    /// <summary>
    /// The pair name "app" is a separate string literal from the C# parameter name. Renaming the
    /// parameter with a refactoring tool leaves "app" unchanged, and changing the literal changes
    /// what Format receives.
    /// </summary>
    public static string AppCallRequestedBy(object app) => Table.Format("AppCallRequestedBy", ("app", app));
    public static string AppCall => Table.Get("AppCall");
    public static string AppLineToCall => Table.Get("AppLineToCall");
    public static string AppNoLines => Table.Get("AppNoLines");
    public static string AppAccountTitle => Table.Get("AppAccountTitle");
    /// <summary>
    /// Passes the email value as given, with no null check or trimming here. Whatever Table.Format
    /// does with a null argument decides the output when no address is available.
    /// </summary>
    public static string AppSignedInAs(object email) => Table.Format("AppSignedInAs", ("email", email));
    public static string AppSignOutConfirm => Table.Get("AppSignOutConfirm");
    /// <summary>
    /// Takes a count as object named "n", like several other count texts in this class. Any plural
    /// wording depends on Table.Format and the stored text, because this method does nothing with
    /// the number itself.
    /// </summary>
    public static string AppSignOutPending(object n) => Table.Format("AppSignOutPending", ("n", n));
    public static string AppThirdPartyRetiredTitle => Table.Get("AppThirdPartyRetiredTitle");
    /// <summary>
    /// The Title and Body texts are separate keys. Only the body takes the count n, so a caller
    /// showing both makes two independent calls into Table.
    /// </summary>
    public static string AppThirdPartyRetiredBody(object n) => Table.Format("AppThirdPartyRetiredBody", ("n", n));
    public static string AppGotIt => Table.Get("AppGotIt");
    public static string AppEchoTitle => Table.Get("AppEchoTitle");
    public static string AppHardwareAec => Table.Get("AppHardwareAec");
    public static string AppHardwareAecHint => Table.Get("AppHardwareAecHint");
    public static string AppPushIncomingPending => Table.Get("AppPushIncomingPending");
    /// <summary>
    /// AppVoicemailNew(3) calls Table.Format("AppVoicemailNew", ("n", 3)), with 3 boxed as object.
    /// The fixed voicemail texts below it are plain Table.Get lookups, one per state.
    /// </summary>
    public static string AppVoicemailNew(object n) => Table.Format("AppVoicemailNew", ("n", n));
    public static string AppVoicemailWaiting => Table.Get("AppVoicemailWaiting");
    public static string AppVoicemailListen => Table.Get("AppVoicemailListen");
    public static string AppVoicemailLocalReady => Table.Get("AppVoicemailLocalReady");
    public static string AppVoicemailCloudOnly => Table.Get("AppVoicemailCloudOnly");
    public static string AppVoicemailNotReady => Table.Get("AppVoicemailNotReady");
    public static string AppVoicemailGone => Table.Get("AppVoicemailGone");
    public static string AppVoicemailLocked => Table.Get("AppVoicemailLocked");
    public static string AppVoicemailMore => Table.Get("AppVoicemailMore");
    public static string AppVoicemailUnknownCaller => Table.Get("AppVoicemailUnknownCaller");
    public static string AppVoicemailDeleteConfirm => Table.Get("AppVoicemailDeleteConfirm");
    /// <summary>
    /// Each AppTerm text is its own key with no parameters. Every use of a term goes through the
    /// same lookup, so changing the stored text for one key updates every place that reads that
    /// property.
    /// </summary>
    public static string AppTermGuest => Table.Get("AppTermGuest");
    public static string AppTermVisits => Table.Get("AppTermVisits");
    public static string AppTermProvider => Table.Get("AppTermProvider");
    public static string AppTermPlace => Table.Get("AppTermPlace");
    public static string AppTermItem => Table.Get("AppTermItem");

    /// <summary>
    /// The key literal repeats "Settings" because it is the prefix plus the name "SettingsTitle";
    /// the key must match the property name exactly, doubled word included.
    /// </summary>
    public static string SettingsSettingsTitle => Table.Get("SettingsSettingsTitle");
    public static string SettingsEngineStateTitle => Table.Get("SettingsEngineStateTitle");
    /// <summary>
    /// Takes the engine state as an object, while the four texts below are separate fixed keys for
    /// Stopped, Starting, Started and Error. Nothing in this class links them, so the caller
    /// decides which state text, if any, it passes in as the state value.
    /// </summary>
    public static string SettingsEngineLine(object state) => Table.Format("SettingsEngineLine", ("state", state));
    public static string SettingsEngineStopped => Table.Get("SettingsEngineStopped");
    public static string SettingsEngineStarting => Table.Get("SettingsEngineStarting");
    public static string SettingsEngineStarted => Table.Get("SettingsEngineStarted");
    public static string SettingsEngineError => Table.Get("SettingsEngineError");
    /// <summary>
    /// Pairs are passed in the order ("ok", …), ("total", …). SettingsAccountsRegistered(2, 3)
    /// becomes Table.Format("SettingsAccountsRegistered", ("ok", 2), ("total", 3)). Swapping the
    /// two arguments at a call site is not caught, since both are typed object.
    /// </summary>
    public static string SettingsAccountsRegistered(object ok, object total) => Table.Format("SettingsAccountsRegistered", ("ok", ok), ("total", total));
    public static string SettingsAccountsFailed(object n) => Table.Format("SettingsAccountsFailed", ("n", n));
    public static string SettingsRefresh => Table.Get("SettingsRefresh");
    public static string SettingsDiagnostics => Table.Get("SettingsDiagnostics");
    public static string SettingsWifiKeepAliveTitle => Table.Get("SettingsWifiKeepAliveTitle");
    public static string SettingsWifiKeepAwake => Table.Get("SettingsWifiKeepAwake");
    public static string SettingsWifiKeepAliveHint => Table.Get("SettingsWifiKeepAliveHint");
    public static string SettingsWifiHighPerf => Table.Get("SettingsWifiHighPerf");
    public static string SettingsWifiHighPerfHint => Table.Get("SettingsWifiHighPerfHint");
    public static string SettingsCallScreenTitle => Table.Get("SettingsCallScreenTitle");
    public static string SettingsThemeTitle => Table.Get("SettingsThemeTitle");
    public static string SettingsThemeSystem => Table.Get("SettingsThemeSystem");
    public static string SettingsThemeDark => Table.Get("SettingsThemeDark");
    public static string SettingsThemeLight => Table.Get("SettingsThemeLight");
    public static string SettingsCallerAvatar => Table.Get("SettingsCallerAvatar");
    public static string SettingsCallerAvatarHint => Table.Get("SettingsCallerAvatarHint");
    public static string SettingsShowNumber => Table.Get("SettingsShowNumber");
    public static string SettingsShowNumberHint => Table.Get("SettingsShowNumberHint");
    public static string SettingsColorfulBackground => Table.Get("SettingsColorfulBackground");
    public static string SettingsColorfulBackgroundHint => Table.Get("SettingsColorfulBackgroundHint");
    public static string SettingsRingSoundTitle => Table.Get("SettingsRingSoundTitle");
    public static string SettingsPlayRingtone => Table.Get("SettingsPlayRingtone");
    public static string SettingsPlayRingtoneHint => Table.Get("SettingsPlayRingtoneHint");
    public static string SettingsRingtoneMelody => Table.Get("SettingsRingtoneMelody");
    public static string SettingsRingtoneSystemDefault => Table.Get("SettingsRingtoneSystemDefault");
    public static string SettingsRingtonePickerTitle => Table.Get("SettingsRingtonePickerTitle");
    /// <summary>
    /// The volume is passed as object under the name "n". No range is checked or clamped here, so a
    /// value such as 150 or -1 reaches Table.Format unchanged.
    /// </summary>
    public static string SettingsRingVolume(object n) => Table.Format("SettingsRingVolume", ("n", n));
    public static string SettingsRingCrescendo => Table.Get("SettingsRingCrescendo");
    public static string SettingsRingCrescendoHint => Table.Get("SettingsRingCrescendoHint");
    public static string SettingsRingOnSpeaker => Table.Get("SettingsRingOnSpeaker");
    public static string SettingsRingOnSpeakerHint => Table.Get("SettingsRingOnSpeakerHint");
    public static string SettingsVibration => Table.Get("SettingsVibration");
    public static string SettingsVibrationHint => Table.Get("SettingsVibrationHint");
    public static string SettingsVibrationPatternTitle => Table.Get("SettingsVibrationPatternTitle");
    /// <summary>
    /// These four SettingsVib keys are distinct from the SipVibration keys further down, even
    /// though their names describe the same patterns. Each key is looked up on its own, so editing
    /// the text of one set leaves the other as it was.
    /// </summary>
    public static string SettingsVibSingle => Table.Get("SettingsVibSingle");
    public static string SettingsVibDouble => Table.Get("SettingsVibDouble");
    public static string SettingsVibHeartbeat => Table.Get("SettingsVibHeartbeat");
    public static string SettingsVibIntense => Table.Get("SettingsVibIntense");
    public static string SettingsTranscriptionTitle => Table.Get("SettingsTranscriptionTitle");
    public static string SettingsTranscriptionOnDevice => Table.Get("SettingsTranscriptionOnDevice");
    public static string SettingsTranscriptionUnavailable => Table.Get("SettingsTranscriptionUnavailable");
    public static string SettingsTranscriptionAutoHint => Table.Get("SettingsTranscriptionAutoHint");
    public static string SettingsSystemTitle => Table.Get("SettingsSystemTitle");
    public static string SettingsBatteryOptimization => Table.Get("SettingsBatteryOptimization");
    public static string SettingsBatteryOptimizationOff => Table.Get("SettingsBatteryOptimizationOff");
    public static string SettingsBatteryOptimizationOn => Table.Get("SettingsBatteryOptimizationOn");
    public static string SettingsDefaultDialerHint => Table.Get("SettingsDefaultDialerHint");
    public static string SettingsNewContact => Table.Get("SettingsNewContact");
    public static string SettingsContactTitle => Table.Get("SettingsContactTitle");
    public static string SettingsBack => Table.Get("SettingsBack");
    public static string SettingsDelete => Table.Get("SettingsDelete");
    public static string SettingsSave => Table.Get("SettingsSave");
    public static string SettingsContactName => Table.Get("SettingsContactName");
    public static string SettingsContactNumber => Table.Get("SettingsContactNumber");
    public static string SettingsContactSecondNumber => Table.Get("SettingsContactSecondNumber");
    public static string SettingsPersonalRingtone => Table.Get("SettingsPersonalRingtone");
    public static string SettingsContactRingtoneLabel => Table.Get("SettingsContactRingtoneLabel");
    public static string SettingsContactRingtoneHint => Table.Get("SettingsContactRingtoneHint");
    public static string SettingsConferencesTitle => Table.Get("SettingsConferencesTitle");
    public static string SettingsNoCameraJoinedWithoutVideo => Table.Get("SettingsNoCameraJoinedWithoutVideo");
    public static string SettingsNoRooms => Table.Get("SettingsNoRooms");
    public static string SettingsNoAccountForRoom => Table.Get("SettingsNoAccountForRoom");
    /// <summary>
    /// Passes the room extension under "ext". The Max variant below adds a second pair "n" after
    /// "ext" in its own key, so the two texts can word the extension differently.
    /// </summary>
    public static string SettingsRoomExtension(object ext) => Table.Format("SettingsRoomExtension", ("ext", ext));
    public static string SettingsRoomExtensionMax(object ext, object n) => Table.Format("SettingsRoomExtensionMax", ("ext", ext), ("n", n));
    public static string SettingsBadgeVideo => Table.Get("SettingsBadgeVideo");
    /// <summary>
    /// The PIN goes to Table.Format as an object without masking or validation here.
    /// SettingsPinAfterConnect and SipPinSent pass it the same way under the name "pin".
    /// </summary>
    public static string SettingsBadgePin(object pin) => Table.Format("SettingsBadgePin", ("pin", pin));
    public static string SettingsBadgeDisabled => Table.Get("SettingsBadgeDisabled");
    public static string SettingsEnterRoom => Table.Get("SettingsEnterRoom");
    public static string SettingsDialingRoom(object ext) => Table.Format("SettingsDialingRoom", ("ext", ext));
    public static string SettingsPinAfterConnect(object pin) => Table.Format("SettingsPinAfterConnect", ("pin", pin));
    public static string SettingsWithVideo => Table.Get("SettingsWithVideo");
    public static string SettingsWithoutVideo => Table.Get("SettingsWithoutVideo");
    /// <summary>
    /// Takes the location used to pick the account, passed as object under "location". The text
    /// itself comes only from the key "SettingsAccountGuessed".
    /// </summary>
    public static string SettingsAccountGuessed(object location) => Table.Format("SettingsAccountGuessed", ("location", location));
    public static string SettingsCallingFrom => Table.Get("SettingsCallingFrom");
    public static string SettingsEnter => Table.Get("SettingsEnter");
    public static string SettingsCancel => Table.Get("SettingsCancel");
    public static string SettingsConfSignIn => Table.Get("SettingsConfSignIn");
    public static string SettingsConfNoLocations => Table.Get("SettingsConfNoLocations");
    /// <summary>
    /// Takes two counts, shown and total, in that order. For example,
    /// SettingsConfFirstLocations(10, 42) calls Table.Format("SettingsConfFirstLocations",
    /// ("shown", 10), ("total", 42)). This class does not check that shown is at most total.
    /// </summary>
    public static string SettingsConfFirstLocations(object shown, object total) => Table.Format("SettingsConfFirstLocations", ("shown", shown), ("total", total));
    public static string SettingsConfNoRoomsHint => Table.Get("SettingsConfNoRoomsHint");
    public static string SettingsHotelPhoneEntry => Table.Get("SettingsHotelPhoneEntry");
    public static string SettingsHotelPhoneEntryHint => Table.Get("SettingsHotelPhoneEntryHint");
    public static string SettingsHotelPhoneTitle => Table.Get("SettingsHotelPhoneTitle");
    public static string SettingsHotelPhoneScanHint => Table.Get("SettingsHotelPhoneScanHint");
    public static string SettingsHotelPhoneCameraNeeded => Table.Get("SettingsHotelPhoneCameraNeeded");
    public static string SettingsHotelPhoneGrantCamera => Table.Get("SettingsHotelPhoneGrantCamera");
    public static string SettingsHotelPhoneEnterCode => Table.Get("SettingsHotelPhoneEnterCode");
    public static string SettingsHotelPhoneCodeLabel => Table.Get("SettingsHotelPhoneCodeLabel");
    public static string SettingsHotelPhoneUseScanner => Table.Get("SettingsHotelPhoneUseScanner");
    public static string SettingsHotelPhoneConnect => Table.Get("SettingsHotelPhoneConnect");
    public static string SettingsHotelPhoneConnecting => Table.Get("SettingsHotelPhoneConnecting");
    /// <summary>
    /// Hotel phone texts with values pass them under "label", "room", "ext" or "date". Connected
    /// and Summary take the same (room, ext) pair in the same order but use different keys, so
    /// their wording can differ.
    /// </summary>
    public static string SettingsHotelPhoneRoomLabel(object label) => Table.Format("SettingsHotelPhoneRoomLabel", ("label", label));
    public static string SettingsHotelPhoneConnected(object room, object ext) => Table.Format("SettingsHotelPhoneConnected", ("room", room), ("ext", ext));
    public static string SettingsHotelPhoneSummary(object room, object ext) => Table.Format("SettingsHotelPhoneSummary", ("room", room), ("ext", ext));
    public static string SettingsHotelPhoneConnectedHint => Table.Get("SettingsHotelPhoneConnectedHint");
    /// <summary>
    /// The date is passed as an object, not as a preformatted string. Any culture-specific
    /// rendering of it is up to Table.Format.
    /// </summary>
    public static string SettingsHotelPhoneActiveUntil(object date) => Table.Format("SettingsHotelPhoneActiveUntil", ("date", date));
    public static string SettingsHotelPhoneNotConnected => Table.Get("SettingsHotelPhoneNotConnected");
    public static string SettingsHotelPhoneDone => Table.Get("SettingsHotelPhoneDone");
    public static string SettingsHotelPhoneDisconnect => Table.Get("SettingsHotelPhoneDisconnect");
    /// <summary>
    /// The disconnect confirmation names the room under "room", the same pair name used by the
    /// Connected and Summary texts above.
    /// </summary>
    public static string SettingsHotelPhoneDisconnectConfirm(object room) => Table.Format("SettingsHotelPhoneDisconnectConfirm", ("room", room));
    public static string SettingsHotelPhoneNotOurQr => Table.Get("SettingsHotelPhoneNotOurQr");
    /// <summary>
    /// One fixed key per failure outcome of the hotel phone connection. This class holds no mapping
    /// from error codes to these properties, so choosing among them is the caller's job.
    /// </summary>
    public static string SettingsHotelPhoneErrInvalid => Table.Get("SettingsHotelPhoneErrInvalid");
    public static string SettingsHotelPhoneErrNotFound => Table.Get("SettingsHotelPhoneErrNotFound");
    public static string SettingsHotelPhoneErrExpired => Table.Get("SettingsHotelPhoneErrExpired");
    public static string SettingsHotelPhoneErrStayEnded => Table.Get("SettingsHotelPhoneErrStayEnded");
    public static string SettingsHotelPhoneErrLimit => Table.Get("SettingsHotelPhoneErrLimit");
    public static string SettingsHotelPhoneErrPbx => Table.Get("SettingsHotelPhoneErrPbx");
    public static string SettingsHotelPhoneErrNetwork => Table.Get("SettingsHotelPhoneErrNetwork");
    public static string SettingsHotelPhoneErrNotDeployed => Table.Get("SettingsHotelPhoneErrNotDeployed");
    public static string SettingsHotelPhoneErrServer => Table.Get("SettingsHotelPhoneErrServer");
    /// <summary>
    /// EndedTitle is shared, while each Ended text after it is a separate key for one reason the
    /// session stopped. EndedUnknown is the key for a reason the caller does not match to any of
    /// the others.
    /// </summary>
    public static string SettingsHotelPhoneEndedTitle => Table.Get("SettingsHotelPhoneEndedTitle");
    public static string SettingsHotelPhoneEndedCheckedOut => Table.Get("SettingsHotelPhoneEndedCheckedOut");
    public static string SettingsHotelPhoneEndedNewStay => Table.Get("SettingsHotelPhoneEndedNewStay");
    public static string SettingsHotelPhoneEndedRevoked => Table.Get("SettingsHotelPhoneEndedRevoked");
    public static string SettingsHotelPhoneEndedExpired => Table.Get("SettingsHotelPhoneEndedExpired");
    public static string SettingsHotelPhoneEndedLeft => Table.Get("SettingsHotelPhoneEndedLeft");
    public static string SettingsHotelPhoneEndedUnknown => Table.Get("SettingsHotelPhoneEndedUnknown");
    public static string SettingsHotelPhoneChannel => Table.Get("SettingsHotelPhoneChannel");
    public static string SettingsManageWebViewUpdate => Table.Get("SettingsManageWebViewUpdate");
    /// <summary>
    /// A short seconds label taking the count as "n". For example, SettingsSecondsShort(5) calls
    /// Table.Format("SettingsSecondsShort", ("n", 5)).
    /// </summary>
    public static string SettingsSecondsShort(object n) => Table.Format("SettingsSecondsShort", ("n", n));

    /// <summary>
    /// From here on the key prefix is "Sip"; as in the groups above, the prefix is part of the key
    /// string and not added by Table.
    /// </summary>
    public static string SipTabCall => Table.Get("SipTabCall");
    public static string SipTabCallLog => Table.Get("SipTabCallLog");
    public static string SipTabAccounts => Table.Get("SipTabAccounts");
    public static string SipChannelQuality => Table.Get("SipChannelQuality");
    public static string SipNumberOrSipAddress => Table.Get("SipNumberOrSipAddress");
    public static string SipCallAction => Table.Get("SipCallAction");
    public static string SipBackspace => Table.Get("SipBackspace");
    /// <summary>
    /// Takes the conference extension under the same pair name "ext" as the Settings room texts,
    /// though it reads its own key "SipConferenceSubtitle".
    /// </summary>
    public static string SipConferenceSubtitle(object ext) => Table.Format("SipConferenceSubtitle", ("ext", ext));
    public static string SipJoinParties => Table.Get("SipJoinParties");
    public static string SipCtlMicrophone => Table.Get("SipCtlMicrophone");
    public static string SipCtlAudio => Table.Get("SipCtlAudio");
    public static string SipCtlHold => Table.Get("SipCtlHold");
    public static string SipCtlTransfer => Table.Get("SipCtlTransfer");
    public static string SipCtlKeypad => Table.Get("SipCtlKeypad");
    public static string SipCtlTranscript => Table.Get("SipCtlTranscript");
    public static string SipCtlVideo => Table.Get("SipCtlVideo");
    public static string SipCtlCamera => Table.Get("SipCtlCamera");
    /// <summary>
    /// Each call status is a separate fixed key. Nothing here maps a call state to one of these
    /// properties.
    /// </summary>
    public static string SipStatusIncoming => Table.Get("SipStatusIncoming");
    public static string SipStatusCalling => Table.Get("SipStatusCalling");
    public static string SipStatusRinging => Table.Get("SipStatusRinging");
    public static string SipStatusTalking => Table.Get("SipStatusTalking");
    public static string SipStatusOnHold => Table.Get("SipStatusOnHold");
    public static string SipStatusEnded => Table.Get("SipStatusEnded");
    public static string SipStatusError => Table.Get("SipStatusError");
    public static string SipTransferTitle => Table.Get("SipTransferTitle");
    public static string SipTransferHint => Table.Get("SipTransferHint");
    public static string SipTransferAsk => Table.Get("SipTransferAsk");
    public static string SipTransferNow => Table.Get("SipTransferNow");
    /// <summary>
    /// SipCancel and SettingsCancel are separate keys. Changing one cancel text does not affect the
    /// other screen's button.
    /// </summary>
    public static string SipCancel => Table.Get("SipCancel");
    public static string SipAudioRouteTitle => Table.Get("SipAudioRouteTitle");
    public static string SipSelected => Table.Get("SipSelected");
    public static string SipRouteEarpiece => Table.Get("SipRouteEarpiece");
    public static string SipRouteSpeaker => Table.Get("SipRouteSpeaker");
    public static string SipRouteBluetooth => Table.Get("SipRouteBluetooth");
    public static string SipRouteWired => Table.Get("SipRouteWired");
    /// <summary>
    /// SipPinSent and SipPinWillBeAsked both take the PIN under "pin" but read different keys. The
    /// caller picks one based on whether the PIN has already been sent.
    /// </summary>
    public static string SipPinSent(object pin) => Table.Format("SipPinSent", ("pin", pin));
    public static string SipPinWillBeAsked(object pin) => Table.Format("SipPinWillBeAsked", ("pin", pin));
    public static string SipPinHint => Table.Get("SipPinHint");
    public static string SipPinSentButton => Table.Get("SipPinSentButton");
    public static string SipSendPin => Table.Get("SipSendPin");
    public static string SipListening => Table.Get("SipListening");
    public static string SipCallQuality => Table.Get("SipCallQuality");
    /// <summary>
    /// The quality score alone goes under "score". The WithLoss variant below adds a "loss" pair
    /// after it. For example, SipQualityScoreWithLoss(4.2, 1.5) calls
    /// Table.Format("SipQualityScoreWithLoss", ("score", 4.2), ("loss", 1.5)), with both numbers
    /// boxed.
    /// </summary>
    public static string SipQualityScore(object score) => Table.Format("SipQualityScore", ("score", score));
    public static string SipQualityScoreWithLoss(object score, object loss) => Table.Format("SipQualityScoreWithLoss", ("score", score), ("loss", loss));
    public static string SipCallLogTitle => Table.Get("SipCallLogTitle");
    public static string SipFilterAll => Table.Get("SipFilterAll");
    /// <summary>
    /// Takes an account identifier under "id". No formatting or zero-padding is applied here, so
    /// the value reaches Format as given.
    /// </summary>
    public static string SipAccountNumbered(object id) => Table.Format("SipAccountNumbered", ("id", id));
    public static string SipTranscriptTitle => Table.Get("SipTranscriptTitle");
    public static string SipTranscript => Table.Get("SipTranscript");
    public static string SipTranscriptNotFound => Table.Get("SipTranscriptNotFound");
    public static string SipCopy => Table.Get("SipCopy");
    public static string SipClose => Table.Get("SipClose");
    public static string SipPresenceAvailable => Table.Get("SipPresenceAvailable");
    public static string SipPresenceRinging => Table.Get("SipPresenceRinging");
    public static string SipPresenceBusy => Table.Get("SipPresenceBusy");
    public static string SipPresenceDnd => Table.Get("SipPresenceDnd");
    public static string SipPresenceOffline => Table.Get("SipPresenceOffline");
    public static string SipPresenceUnknown => Table.Get("SipPresenceUnknown");
    public static string SipRingtoneDefault => Table.Get("SipRingtoneDefault");
    public static string SipRingtoneSelected => Table.Get("SipRingtoneSelected");
    public static string SipRingtonePick => Table.Get("SipRingtonePick");
    public static string SipDtmfAuto => Table.Get("SipDtmfAuto");
    public static string SipDtmfInband => Table.Get("SipDtmfInband");
    public static string SipVibrationSingle => Table.Get("SipVibrationSingle");
    public static string SipVibrationDouble => Table.Get("SipVibrationDouble");
    public static string SipVibrationHeartbeat => Table.Get("SipVibrationHeartbeat");
    public static string SipVibrationIntense => Table.Get("SipVibrationIntense");
    /// <summary>
    /// Service and Incoming each have a name key and a separate Desc key. The two strings of a pair
    /// are read independently.
    /// </summary>
    public static string SipChannelService => Table.Get("SipChannelService");
    public static string SipChannelServiceDesc => Table.Get("SipChannelServiceDesc");
    public static string SipChannelIncoming => Table.Get("SipChannelIncoming");
    public static string SipChannelIncomingDesc => Table.Get("SipChannelIncomingDesc");
    public static string SipIncomingCallTitle => Table.Get("SipIncomingCallTitle");
    public static string SipServiceStarting => Table.Get("SipServiceStarting");
    public static string SipServiceNoAccounts => Table.Get("SipServiceNoAccounts");
    /// <summary>
    /// Uses the same pair names and order ("ok", then "total") as SettingsAccountsRegistered, but a
    /// different key. The two screens can phrase the same registration count differently.
    /// </summary>
    public static string SipServiceRegistered(object ok, object total) => Table.Format("SipServiceRegistered", ("ok", ok), ("total", total));
    public static string SipNotSignedIn => Table.Get("SipNotSignedIn");
    /// <summary>
    /// Each outcome of a registration test has its own fixed key, from success through
    /// authentication, SIP, digest, algorithm, timeout and DNS failures. Selecting the right one
    /// from a test result happens outside these properties.
    /// </summary>
    public static string SipTestRegisterOk => Table.Get("SipTestRegisterOk");
    public static string SipTestAuthFailed => Table.Get("SipTestAuthFailed");
    public static string SipTestSipError => Table.Get("SipTestSipError");
    public static string SipTestNoDigest => Table.Get("SipTestNoDigest");
    public static string SipTestUnsupportedAlgorithm => Table.Get("SipTestUnsupportedAlgorithm");
    public static string SipTestTimeout => Table.Get("SipTestTimeout");
    public static string SipTestDnsError => Table.Get("SipTestDnsError");
}
