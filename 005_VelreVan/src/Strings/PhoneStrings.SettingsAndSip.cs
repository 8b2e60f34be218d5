/*
 * Maps each user-visible text of the application, settings, contact, conference, room-phone and
 * calling screens to a lookup in the shared localization Table, with one static member per text.
 * Fixed texts are read-only properties that call Table.Get with a key literal equal to the
 * member's own name. Texts with substitutions are methods that pass that key, plus pairs of
 * placeholder name and value, to Table.Format. No member stores a result, so every read or call
 * goes back to Table and returns whatever Table yields for that key at that moment. The class is
 * partial, so more members may be declared elsewhere under the same conventions.
 */
namespace VelreVan.Strings;

using Garvora.UI.Localization;

/// <summary>
/// Здесь живёт только переводимый статический текст (то, что видит
/// пользователь): заголовки, подсказки, кнопки.
///
/// Соглашения:
/// - ключ в таблице совпадает с именем свойства или метода;
/// - шаблоны с подстановкой — методом, а не свойством:
///   <c>Table.Format("AppEchoLeft", ("n", seconds))</c>.
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// The key and the placeholder name "n" are plain string literals, not nameof, so renaming this
    /// method or its parameter leaves both unchanged; the rule that the key equals the member name
    /// has to be kept by hand. The parameter is typed object, so a count such as 12 is boxed and
    /// handed over as is, and Table.Format decides how it is written into the text.
    /// </summary>
    public static string AppEchoLeft(object n) { return Table.Format("AppEchoLeft", ("n", n)); }
    /// <summary>
    /// Each get runs a fresh Table.Get instead of reading a cached field. A caller that keeps the
    /// returned string in its own variable keeps that exact text, even if Table later returns
    /// something else for "AppCallMe".
    /// </summary>
    public static string AppCallMe { get { return Table.Get("AppCallMe"); } }
    public static string AppCallMeStarted { get { return Table.Get("AppCallMeStarted"); } }
    public static string AppNotSupported { get { return Table.Get("AppNotSupported"); } }
    public static string AppLegacyAccount { get { return Table.Get("AppLegacyAccount"); } }
    public static string AppLegacyHint { get { return Table.Get("AppLegacyHint"); } }
    /// <summary>
    /// The placeholder here is "time", not "n". The name in the tuple has to match the name used by
    /// the AppOfflineCached template, because Table.Format receives only this one name and value
    /// pair to substitute.
    /// </summary>
    public static string AppOfflineCached(object time) { return Table.Format("AppOfflineCached", ("time", time)); }
    public static string AppNotSignedIn { get { return Table.Get("AppNotSignedIn"); } }
    public static string AppConferences { get { return Table.Get("AppConferences"); } }
    public static string AppDiagnostics { get { return Table.Get("AppDiagnostics"); } }
    public static string AppTelephonyCheck { get { return Table.Get("AppTelephonyCheck"); } }
    public static string AppChannelTest { get { return Table.Get("AppChannelTest"); } }
    public static string AppSettings { get { return Table.Get("AppSettings"); } }
    public static string AppCallViaPhone { get { return Table.Get("AppCallViaPhone"); } }
    /// <summary>
    /// The only member in this part whose placeholder is named "app". Adding another substitution
    /// means adding another tuple to the Format call and another parameter here, since the method
    /// forwards exactly what it receives.
    /// </summary>
    public static string AppCallRequestedBy(object app) { return Table.Format("AppCallRequestedBy", ("app", app)); }
    public static string AppCall { get { return Table.Get("AppCall"); } }
    public static string AppLineToCall { get { return Table.Get("AppLineToCall"); } }
    public static string AppNoLines { get { return Table.Get("AppNoLines"); } }
    public static string AppAccountTitle { get { return Table.Get("AppAccountTitle"); } }
    /// <summary>
    /// The caller's value travels under the placeholder name "email". The parameter name and the
    /// placeholder name match only by convention, and Table.Format sees just the literal string in
    /// the tuple.
    /// </summary>
    public static string AppSignedInAs(object email) { return Table.Format("AppSignedInAs", ("email", email)); }
    public static string AppSignOutConfirm { get { return Table.Get("AppSignOutConfirm"); } }
    /// <summary>
    /// AppSignOutPending and AppSignOutConfirm use separate keys, so the confirmation text and the
    /// text carrying the pending count are translated independently. Here the count is passed under
    /// "n".
    /// </summary>
    public static string AppSignOutPending(object n) { return Table.Format("AppSignOutPending", ("n", n)); }
    public static string AppThirdPartyRetiredTitle { get { return Table.Get("AppThirdPartyRetiredTitle"); } }
    /// <summary>
    /// The title is a property and the body is a method, because only the body takes a substituted
    /// value, "n". The two keys are independent, so a screen showing both makes one Get and one
    /// Format call.
    /// </summary>
    public static string AppThirdPartyRetiredBody(object n) { return Table.Format("AppThirdPartyRetiredBody", ("n", n)); }
    public static string AppGotIt { get { return Table.Get("AppGotIt"); } }
    public static string AppEchoTitle { get { return Table.Get("AppEchoTitle"); } }
    public static string AppHardwareAec { get { return Table.Get("AppHardwareAec"); } }
    public static string AppHardwareAecHint { get { return Table.Get("AppHardwareAecHint"); } }
    public static string AppPushIncomingPending { get { return Table.Get("AppPushIncomingPending"); } }
    /// <summary>
    /// AppVoicemailNew(3) calls Table.Format("AppVoicemailNew", ("n", 3)). The neighbouring
    /// voicemail texts take no values and are plain properties.
    /// </summary>
    public static string AppVoicemailNew(object n) { return Table.Format("AppVoicemailNew", ("n", n)); }
    public static string AppVoicemailWaiting { get { return Table.Get("AppVoicemailWaiting"); } }
    public static string AppVoicemailListen { get { return Table.Get("AppVoicemailListen"); } }
    public static string AppVoicemailLocalReady { get { return Table.Get("AppVoicemailLocalReady"); } }
    public static string AppVoicemailCloudOnly { get { return Table.Get("AppVoicemailCloudOnly"); } }
    public static string AppVoicemailNotReady { get { return Table.Get("AppVoicemailNotReady"); } }
    public static string AppVoicemailGone { get { return Table.Get("AppVoicemailGone"); } }
    public static string AppVoicemailLocked { get { return Table.Get("AppVoicemailLocked"); } }
    public static string AppVoicemailMore { get { return Table.Get("AppVoicemailMore"); } }
    public static string AppVoicemailUnknownCaller { get { return Table.Get("AppVoicemailUnknownCaller"); } }
    public static string AppVoicemailDeleteConfirm { get { return Table.Get("AppVoicemailDeleteConfirm"); } }
    /// <summary>
    /// These term texts are ordinary lookups like the rest. Each read of, for example, AppTermGuest
    /// performs Table.Get("AppTermGuest").
    /// </summary>
    public static string AppTermGuest { get { return Table.Get("AppTermGuest"); } }
    public static string AppTermVisits { get { return Table.Get("AppTermVisits"); } }
    public static string AppTermProvider { get { return Table.Get("AppTermProvider"); } }
    public static string AppTermPlace { get { return Table.Get("AppTermPlace"); } }
    public static string AppTermItem { get { return Table.Get("AppTermItem"); } }

    /// <summary>
    /// The Settings-prefixed keys start here. The prefix is part of both the member name and the
    /// key literal, so SettingsSettingsTitle really looks up "SettingsSettingsTitle", repeated word
    /// included.
    /// </summary>
    public static string SettingsSettingsTitle { get { return Table.Get("SettingsSettingsTitle"); } }
    public static string SettingsEngineStateTitle { get { return Table.Get("SettingsEngineStateTitle"); } }
    /// <summary>
    /// Takes the state text as an object and passes it under "state". A caller may pass one of the
    /// four engine texts below, such as SettingsEngineStarted, but nothing here limits the value to
    /// those.
    /// </summary>
    public static string SettingsEngineLine(object state) { return Table.Format("SettingsEngineLine", ("state", state)); }
    public static string SettingsEngineStopped { get { return Table.Get("SettingsEngineStopped"); } }
    public static string SettingsEngineStarting { get { return Table.Get("SettingsEngineStarting"); } }
    public static string SettingsEngineStarted { get { return Table.Get("SettingsEngineStarted"); } }
    public static string SettingsEngineError { get { return Table.Get("SettingsEngineError"); } }
    /// <summary>
    /// One of the methods with two placeholders. SettingsAccountsRegistered(2, 3) produces
    /// Table.Format("SettingsAccountsRegistered", ("ok", 2), ("total", 3)). The pairs are named, so
    /// the template may place them in any order, but swapping the arguments at the call site swaps
    /// the numbers shown.
    /// </summary>
    public static string SettingsAccountsRegistered(object ok, object total) { return Table.Format("SettingsAccountsRegistered", ("ok", ok), ("total", total)); }
    /// <summary>
    /// Uses its own key, separate from SettingsAccountsRegistered, so a screen reporting both
    /// successes and failures makes two separate Table calls.
    /// </summary>
    public static string SettingsAccountsFailed(object n) { return Table.Format("SettingsAccountsFailed", ("n", n)); }
    public static string SettingsRefresh { get { return Table.Get("SettingsRefresh"); } }
    public static string SettingsDiagnostics { get { return Table.Get("SettingsDiagnostics"); } }
    public static string SettingsWifiKeepAliveTitle { get { return Table.Get("SettingsWifiKeepAliveTitle"); } }
    public static string SettingsWifiKeepAwake { get { return Table.Get("SettingsWifiKeepAwake"); } }
    public static string SettingsWifiKeepAliveHint { get { return Table.Get("SettingsWifiKeepAliveHint"); } }
    public static string SettingsWifiHighPerf { get { return Table.Get("SettingsWifiHighPerf"); } }
    public static string SettingsWifiHighPerfHint { get { return Table.Get("SettingsWifiHighPerfHint"); } }
    public static string SettingsCallScreenTitle { get { return Table.Get("SettingsCallScreenTitle"); } }
    public static string SettingsThemeTitle { get { return Table.Get("SettingsThemeTitle"); } }
    public static string SettingsThemeSystem { get { return Table.Get("SettingsThemeSystem"); } }
    public static string SettingsThemeDark { get { return Table.Get("SettingsThemeDark"); } }
    public static string SettingsThemeLight { get { return Table.Get("SettingsThemeLight"); } }
    public static string SettingsCallerAvatar { get { return Table.Get("SettingsCallerAvatar"); } }
    public static string SettingsCallerAvatarHint { get { return Table.Get("SettingsCallerAvatarHint"); } }
    public static string SettingsShowNumber { get { return Table.Get("SettingsShowNumber"); } }
    public static string SettingsShowNumberHint { get { return Table.Get("SettingsShowNumberHint"); } }
    public static string SettingsColorfulBackground { get { return Table.Get("SettingsColorfulBackground"); } }
    public static string SettingsColorfulBackgroundHint { get { return Table.Get("SettingsColorfulBackgroundHint"); } }
    public static string SettingsRingSoundTitle { get { return Table.Get("SettingsRingSoundTitle"); } }
    public static string SettingsPlayRingtone { get { return Table.Get("SettingsPlayRingtone"); } }
    public static string SettingsPlayRingtoneHint { get { return Table.Get("SettingsPlayRingtoneHint"); } }
    public static string SettingsRingtoneMelody { get { return Table.Get("SettingsRingtoneMelody"); } }
    public static string SettingsRingtoneSystemDefault { get { return Table.Get("SettingsRingtoneSystemDefault"); } }
    public static string SettingsRingtonePickerTitle { get { return Table.Get("SettingsRingtonePickerTitle"); } }
    /// <summary>
    /// The volume value goes in under "n". The parameter is object, so whether a caller passes a
    /// percentage such as 80 or some other form is up to the caller, and this method does not
    /// convert it.
    /// </summary>
    public static string SettingsRingVolume(object n) { return Table.Format("SettingsRingVolume", ("n", n)); }
    public static string SettingsRingCrescendo { get { return Table.Get("SettingsRingCrescendo"); } }
    public static string SettingsRingCrescendoHint { get { return Table.Get("SettingsRingCrescendoHint"); } }
    public static string SettingsRingOnSpeaker { get { return Table.Get("SettingsRingOnSpeaker"); } }
    public static string SettingsRingOnSpeakerHint { get { return Table.Get("SettingsRingOnSpeakerHint"); } }
    public static string SettingsVibration { get { return Table.Get("SettingsVibration"); } }
    public static string SettingsVibrationHint { get { return Table.Get("SettingsVibrationHint"); } }
    public static string SettingsVibrationPatternTitle { get { return Table.Get("SettingsVibrationPatternTitle"); } }
    /// <summary>
    /// These four vibration texts have their own keys, distinct from the SipVibration keys further
    /// down. Editing the translation of SettingsVibSingle therefore does not change
    /// SipVibrationSingle.
    /// </summary>
    public static string SettingsVibSingle { get { return Table.Get("SettingsVibSingle"); } }
    public static string SettingsVibDouble { get { return Table.Get("SettingsVibDouble"); } }
    public static string SettingsVibHeartbeat { get { return Table.Get("SettingsVibHeartbeat"); } }
    public static string SettingsVibIntense { get { return Table.Get("SettingsVibIntense"); } }
    public static string SettingsTranscriptionTitle { get { return Table.Get("SettingsTranscriptionTitle"); } }
    public static string SettingsTranscriptionOnDevice { get { return Table.Get("SettingsTranscriptionOnDevice"); } }
    public static string SettingsTranscriptionUnavailable { get { return Table.Get("SettingsTranscriptionUnavailable"); } }
    public static string SettingsTranscriptionAutoHint { get { return Table.Get("SettingsTranscriptionAutoHint"); } }
    public static string SettingsSystemTitle { get { return Table.Get("SettingsSystemTitle"); } }
    /// <summary>
    /// The title and the Off and On state texts are three independent lookups. Choosing which state
    /// text to show is left to the caller.
    /// </summary>
    public static string SettingsBatteryOptimization { get { return Table.Get("SettingsBatteryOptimization"); } }
    public static string SettingsBatteryOptimizationOff { get { return Table.Get("SettingsBatteryOptimizationOff"); } }
    public static string SettingsBatteryOptimizationOn { get { return Table.Get("SettingsBatteryOptimizationOn"); } }
    public static string SettingsDefaultDialerHint { get { return Table.Get("SettingsDefaultDialerHint"); } }

    /// <summary>
    /// Texts for the contact editor screen. SettingsBack, SettingsDelete and SettingsSave are
    /// separate keys from any other back, delete or save text in this class.
    /// </summary>
    public static string SettingsNewContact { get { return Table.Get("SettingsNewContact"); } }
    public static string SettingsContactTitle { get { return Table.Get("SettingsContactTitle"); } }
    public static string SettingsBack { get { return Table.Get("SettingsBack"); } }
    public static string SettingsDelete { get { return Table.Get("SettingsDelete"); } }
    public static string SettingsSave { get { return Table.Get("SettingsSave"); } }
    public static string SettingsContactName { get { return Table.Get("SettingsContactName"); } }
    public static string SettingsContactNumber { get { return Table.Get("SettingsContactNumber"); } }
    public static string SettingsContactSecondNumber { get { return Table.Get("SettingsContactSecondNumber"); } }
    /// <summary>
    /// SettingsPersonalRingtone and SettingsContactRingtoneLabel are two separate keys. Neither is
    /// derived from the ringtone texts of the ring-sound section above.
    /// </summary>
    public static string SettingsPersonalRingtone { get { return Table.Get("SettingsPersonalRingtone"); } }
    public static string SettingsContactRingtoneLabel { get { return Table.Get("SettingsContactRingtoneLabel"); } }
    public static string SettingsContactRingtoneHint { get { return Table.Get("SettingsContactRingtoneHint"); } }

    public static string SettingsConferencesTitle { get { return Table.Get("SettingsConferencesTitle"); } }
    public static string SettingsNoCameraJoinedWithoutVideo { get { return Table.Get("SettingsNoCameraJoinedWithoutVideo"); } }
    public static string SettingsNoRooms { get { return Table.Get("SettingsNoRooms"); } }
    public static string SettingsNoAccountForRoom { get { return Table.Get("SettingsNoAccountForRoom"); } }
    /// <summary>
    /// Passes the extension under "ext". SettingsRoomExtensionMax below reuses the same placeholder
    /// name but has its own key and template.
    /// </summary>
    public static string SettingsRoomExtension(object ext) { return Table.Format("SettingsRoomExtension", ("ext", ext)); }
    /// <summary>
    /// Two placeholders: SettingsRoomExtensionMax("700", 10) calls
    /// Table.Format("SettingsRoomExtensionMax", ("ext", "700"), ("n", 10)). It is a distinct key
    /// from SettingsRoomExtension, so a caller picks one method or the other rather than combining
    /// them.
    /// </summary>
    public static string SettingsRoomExtensionMax(object ext, object n) { return Table.Format("SettingsRoomExtensionMax", ("ext", ext), ("n", n)); }
    public static string SettingsBadgeVideo { get { return Table.Get("SettingsBadgeVideo"); } }
    /// <summary>
    /// Placeholder "pin". SipPinSent and SipPinWillBeAsked further down use the same placeholder
    /// name under different keys, so each text is translated on its own.
    /// </summary>
    public static string SettingsBadgePin(object pin) { return Table.Format("SettingsBadgePin", ("pin", pin)); }
    public static string SettingsBadgeDisabled { get { return Table.Get("SettingsBadgeDisabled"); } }
    public static string SettingsEnterRoom { get { return Table.Get("SettingsEnterRoom"); } }
    /// <summary>
    /// Same "ext" placeholder as the room extension texts, under its own key SettingsDialingRoom.
    /// </summary>
    public static string SettingsDialingRoom(object ext) { return Table.Format("SettingsDialingRoom", ("ext", ext)); }
    public static string SettingsPinAfterConnect(object pin) { return Table.Format("SettingsPinAfterConnect", ("pin", pin)); }
    public static string SettingsWithVideo { get { return Table.Get("SettingsWithVideo"); } }
    public static string SettingsWithoutVideo { get { return Table.Get("SettingsWithoutVideo"); } }
    /// <summary>
    /// Passes the caller's value under "location". It is the only member in this part with that
    /// placeholder name.
    /// </summary>
    public static string SettingsAccountGuessed(object location) { return Table.Format("SettingsAccountGuessed", ("location", location)); }
    public static string SettingsCallingFrom { get { return Table.Get("SettingsCallingFrom"); } }
    public static string SettingsEnter { get { return Table.Get("SettingsEnter"); } }
    public static string SettingsCancel { get { return Table.Get("SettingsCancel"); } }
    public static string SettingsConfSignIn { get { return Table.Get("SettingsConfSignIn"); } }
    public static string SettingsConfNoLocations { get { return Table.Get("SettingsConfNoLocations"); } }
    /// <summary>
    /// SettingsConfFirstLocations(20, 57) calls Table.Format("SettingsConfFirstLocations",
    /// ("shown", 20), ("total", 57)). The method does not check that shown is not larger than
    /// total; it forwards both values unchanged.
    /// </summary>
    public static string SettingsConfFirstLocations(object shown, object total) { return Table.Format("SettingsConfFirstLocations", ("shown", shown), ("total", total)); }
    public static string SettingsConfNoRoomsHint { get { return Table.Get("SettingsConfNoRoomsHint"); } }

    /// <summary>
    /// The room-phone entry, scan, connect, error and ended texts all follow the same
    /// one-key-per-member pattern. Nine members below carry an Err prefix and six carry an Ended
    /// prefix, each with its own key.
    /// </summary>
    public static string SettingsHotelPhoneEntry { get { return Table.Get("SettingsHotelPhoneEntry"); } }
    public static string SettingsHotelPhoneEntryHint { get { return Table.Get("SettingsHotelPhoneEntryHint"); } }
    public static string SettingsHotelPhoneTitle { get { return Table.Get("SettingsHotelPhoneTitle"); } }
    public static string SettingsHotelPhoneScanHint { get { return Table.Get("SettingsHotelPhoneScanHint"); } }
    public static string SettingsHotelPhoneCameraNeeded { get { return Table.Get("SettingsHotelPhoneCameraNeeded"); } }
    public static string SettingsHotelPhoneGrantCamera { get { return Table.Get("SettingsHotelPhoneGrantCamera"); } }
    public static string SettingsHotelPhoneEnterCode { get { return Table.Get("SettingsHotelPhoneEnterCode"); } }
    public static string SettingsHotelPhoneCodeLabel { get { return Table.Get("SettingsHotelPhoneCodeLabel"); } }
    public static string SettingsHotelPhoneUseScanner { get { return Table.Get("SettingsHotelPhoneUseScanner"); } }
    public static string SettingsHotelPhoneConnect { get { return Table.Get("SettingsHotelPhoneConnect"); } }
    public static string SettingsHotelPhoneConnecting { get { return Table.Get("SettingsHotelPhoneConnecting"); } }
    /// <summary>
    /// Placeholder "label". This is the only room-phone text that takes a single label value.
    /// </summary>
    public static string SettingsHotelPhoneRoomLabel(object label) { return Table.Format("SettingsHotelPhoneRoomLabel", ("label", label)); }
    /// <summary>
    /// Connected and Summary both take room and ext and pass them as ("room", room), ("ext", ext),
    /// but under different keys. The same two values can therefore appear in two differently worded
    /// texts.
    /// </summary>
    public static string SettingsHotelPhoneConnected(object room, object ext) { return Table.Format("SettingsHotelPhoneConnected", ("room", room), ("ext", ext)); }
    public static string SettingsHotelPhoneSummary(object room, object ext) { return Table.Format("SettingsHotelPhoneSummary", ("room", room), ("ext", ext)); }
    public static string SettingsHotelPhoneConnectedHint { get { return Table.Get("SettingsHotelPhoneConnectedHint"); } }
    /// <summary>
    /// Placeholder "date". The value is forwarded as an object, so how a date value is written into
    /// the text is up to Table.Format, not this method.
    /// </summary>
    public static string SettingsHotelPhoneActiveUntil(object date) { return Table.Format("SettingsHotelPhoneActiveUntil", ("date", date)); }
    public static string SettingsHotelPhoneNotConnected { get { return Table.Get("SettingsHotelPhoneNotConnected"); } }
    public static string SettingsHotelPhoneDone { get { return Table.Get("SettingsHotelPhoneDone"); } }
    public static string SettingsHotelPhoneDisconnect { get { return Table.Get("SettingsHotelPhoneDisconnect"); } }
    /// <summary>
    /// The room value is passed under "room", the same placeholder name used by
    /// SettingsHotelPhoneConnected and SettingsHotelPhoneSummary, but under the key
    /// SettingsHotelPhoneDisconnectConfirm.
    /// </summary>
    public static string SettingsHotelPhoneDisconnectConfirm(object room) { return Table.Format("SettingsHotelPhoneDisconnectConfirm", ("room", room)); }
    public static string SettingsHotelPhoneNotOurQr { get { return Table.Get("SettingsHotelPhoneNotOurQr"); } }
    /// <summary>
    /// One property per error outcome. Mapping a particular failure to one of these members is done
    /// by the caller, and this class only supplies the text.
    /// </summary>
    public static string SettingsHotelPhoneErrInvalid { get { return Table.Get("SettingsHotelPhoneErrInvalid"); } }
    public static string SettingsHotelPhoneErrNotFound { get { return Table.Get("SettingsHotelPhoneErrNotFound"); } }
    public static string SettingsHotelPhoneErrExpired { get { return Table.Get("SettingsHotelPhoneErrExpired"); } }
    public static string SettingsHotelPhoneErrStayEnded { get { return Table.Get("SettingsHotelPhoneErrStayEnded"); } }
    public static string SettingsHotelPhoneErrLimit { get { return Table.Get("SettingsHotelPhoneErrLimit"); } }
    public static string SettingsHotelPhoneErrPbx { get { return Table.Get("SettingsHotelPhoneErrPbx"); } }
    public static string SettingsHotelPhoneErrNetwork { get { return Table.Get("SettingsHotelPhoneErrNetwork"); } }
    public static string SettingsHotelPhoneErrNotDeployed { get { return Table.Get("SettingsHotelPhoneErrNotDeployed"); } }
    public static string SettingsHotelPhoneErrServer { get { return Table.Get("SettingsHotelPhoneErrServer"); } }
    /// <summary>
    /// The ended title and the six reason texts are separate lookups. A caller shows the title
    /// together with the text for one reason, making two Table.Get calls.
    /// </summary>
    public static string SettingsHotelPhoneEndedTitle { get { return Table.Get("SettingsHotelPhoneEndedTitle"); } }
    public static string SettingsHotelPhoneEndedCheckedOut { get { return Table.Get("SettingsHotelPhoneEndedCheckedOut"); } }
    public static string SettingsHotelPhoneEndedNewStay { get { return Table.Get("SettingsHotelPhoneEndedNewStay"); } }
    public static string SettingsHotelPhoneEndedRevoked { get { return Table.Get("SettingsHotelPhoneEndedRevoked"); } }
    public static string SettingsHotelPhoneEndedExpired { get { return Table.Get("SettingsHotelPhoneEndedExpired"); } }
    public static string SettingsHotelPhoneEndedLeft { get { return Table.Get("SettingsHotelPhoneEndedLeft"); } }
    public static string SettingsHotelPhoneEndedUnknown { get { return Table.Get("SettingsHotelPhoneEndedUnknown"); } }
    public static string SettingsHotelPhoneChannel { get { return Table.Get("SettingsHotelPhoneChannel"); } }
    public static string SettingsManageWebViewUpdate { get { return Table.Get("SettingsManageWebViewUpdate"); } }

    /// <summary>
    /// Short seconds text, taking its count under "n". SettingsSecondsShort(30) calls
    /// Table.Format("SettingsSecondsShort", ("n", 30)).
    /// </summary>
    public static string SettingsSecondsShort(object n) { return Table.Format("SettingsSecondsShort", ("n", n)); }

    /// <summary>
    /// The Sip-prefixed keys start here. Several of them, such as SipCancel, SipNotSignedIn and
    /// SipRingtoneDefault, have Settings or App counterparts with different keys, so they are
    /// translated separately.
    /// </summary>
    public static string SipTabCall { get { return Table.Get("SipTabCall"); } }
    public static string SipTabCallLog { get { return Table.Get("SipTabCallLog"); } }
    public static string SipTabAccounts { get { return Table.Get("SipTabAccounts"); } }
    public static string SipChannelQuality { get { return Table.Get("SipChannelQuality"); } }
    public static string SipNumberOrSipAddress { get { return Table.Get("SipNumberOrSipAddress"); } }
    public static string SipCallAction { get { return Table.Get("SipCallAction"); } }
    public static string SipBackspace { get { return Table.Get("SipBackspace"); } }
    /// <summary>
    /// Placeholder "ext", the same name the room texts above use, under the key
    /// SipConferenceSubtitle.
    /// </summary>
    public static string SipConferenceSubtitle(object ext) { return Table.Format("SipConferenceSubtitle", ("ext", ext)); }
    public static string SipJoinParties { get { return Table.Get("SipJoinParties"); } }
    public static string SipCtlMicrophone { get { return Table.Get("SipCtlMicrophone"); } }
    public static string SipCtlAudio { get { return Table.Get("SipCtlAudio"); } }
    public static string SipCtlHold { get { return Table.Get("SipCtlHold"); } }
    public static string SipCtlTransfer { get { return Table.Get("SipCtlTransfer"); } }
    public static string SipCtlKeypad { get { return Table.Get("SipCtlKeypad"); } }
    public static string SipCtlTranscript { get { return Table.Get("SipCtlTranscript"); } }
    public static string SipCtlVideo { get { return Table.Get("SipCtlVideo"); } }
    public static string SipCtlCamera { get { return Table.Get("SipCtlCamera"); } }
    /// <summary>
    /// Status texts for a call. Each is a separate key, and choosing one from the current call
    /// state happens in the caller.
    /// </summary>
    public static string SipStatusIncoming { get { return Table.Get("SipStatusIncoming"); } }
    public static string SipStatusCalling { get { return Table.Get("SipStatusCalling"); } }
    public static string SipStatusRinging { get { return Table.Get("SipStatusRinging"); } }
    public static string SipStatusTalking { get { return Table.Get("SipStatusTalking"); } }
    public static string SipStatusOnHold { get { return Table.Get("SipStatusOnHold"); } }
    public static string SipStatusEnded { get { return Table.Get("SipStatusEnded"); } }
    public static string SipStatusError { get { return Table.Get("SipStatusError"); } }
    public static string SipTransferTitle { get { return Table.Get("SipTransferTitle"); } }
    public static string SipTransferHint { get { return Table.Get("SipTransferHint"); } }
    public static string SipTransferAsk { get { return Table.Get("SipTransferAsk"); } }
    public static string SipTransferNow { get { return Table.Get("SipTransferNow"); } }
    public static string SipCancel { get { return Table.Get("SipCancel"); } }
    public static string SipAudioRouteTitle { get { return Table.Get("SipAudioRouteTitle"); } }
    public static string SipSelected { get { return Table.Get("SipSelected"); } }
    /// <summary>
    /// Route texts are fetched one per route. SipSelected is a separate text, so a picker that
    /// marks the current route reads it as well as the route name.
    /// </summary>
    public static string SipRouteEarpiece { get { return Table.Get("SipRouteEarpiece"); } }
    public static string SipRouteSpeaker { get { return Table.Get("SipRouteSpeaker"); } }
    public static string SipRouteBluetooth { get { return Table.Get("SipRouteBluetooth"); } }
    public static string SipRouteWired { get { return Table.Get("SipRouteWired"); } }
    /// <summary>
    /// SipPinSent("1234") passes ("pin", "1234") under the key SipPinSent, and SipPinWillBeAsked
    /// passes the same pair under its own key. The two methods differ only in the key literal.
    /// </summary>
    public static string SipPinSent(object pin) { return Table.Format("SipPinSent", ("pin", pin)); }
    public static string SipPinWillBeAsked(object pin) { return Table.Format("SipPinWillBeAsked", ("pin", pin)); }
    public static string SipPinHint { get { return Table.Get("SipPinHint"); } }
    public static string SipPinSentButton { get { return Table.Get("SipPinSentButton"); } }
    public static string SipSendPin { get { return Table.Get("SipSendPin"); } }
    public static string SipListening { get { return Table.Get("SipListening"); } }
    public static string SipCallQuality { get { return Table.Get("SipCallQuality"); } }
    /// <summary>
    /// Two quality texts: one with a score only and one with a score and a loss value. A caller
    /// that has a loss figure calls SipQualityScoreWithLoss, which passes ("score", score) and
    /// ("loss", loss).
    /// </summary>
    public static string SipQualityScore(object score) { return Table.Format("SipQualityScore", ("score", score)); }
    public static string SipQualityScoreWithLoss(object score, object loss) { return Table.Format("SipQualityScoreWithLoss", ("score", score), ("loss", loss)); }
    public static string SipCallLogTitle { get { return Table.Get("SipCallLogTitle"); } }
    public static string SipFilterAll { get { return Table.Get("SipFilterAll"); } }
    /// <summary>
    /// Placeholder "id". SipAccountNumbered(2) calls Table.Format("SipAccountNumbered", ("id", 2)).
    /// </summary>
    public static string SipAccountNumbered(object id) { return Table.Format("SipAccountNumbered", ("id", id)); }
    public static string SipTranscriptTitle { get { return Table.Get("SipTranscriptTitle"); } }
    public static string SipTranscript { get { return Table.Get("SipTranscript"); } }
    public static string SipTranscriptNotFound { get { return Table.Get("SipTranscriptNotFound"); } }
    public static string SipCopy { get { return Table.Get("SipCopy"); } }
    public static string SipClose { get { return Table.Get("SipClose"); } }
    /// <summary>
    /// Six presence texts, each its own key. The mapping from a presence state to one of them lies
    /// outside this class.
    /// </summary>
    public static string SipPresenceAvailable { get { return Table.Get("SipPresenceAvailable"); } }
    public static string SipPresenceRinging { get { return Table.Get("SipPresenceRinging"); } }
    public static string SipPresenceBusy { get { return Table.Get("SipPresenceBusy"); } }
    public static string SipPresenceDnd { get { return Table.Get("SipPresenceDnd"); } }
    public static string SipPresenceOffline { get { return Table.Get("SipPresenceOffline"); } }
    public static string SipPresenceUnknown { get { return Table.Get("SipPresenceUnknown"); } }
    public static string SipRingtoneDefault { get { return Table.Get("SipRingtoneDefault"); } }
    public static string SipRingtoneSelected { get { return Table.Get("SipRingtoneSelected"); } }
    public static string SipRingtonePick { get { return Table.Get("SipRingtonePick"); } }
    /// <summary>
    /// SipDtmfAuto and SipDtmfInband are the only two DTMF mode texts here, each a separate lookup.
    /// </summary>
    public static string SipDtmfAuto { get { return Table.Get("SipDtmfAuto"); } }
    public static string SipDtmfInband { get { return Table.Get("SipDtmfInband"); } }
    /// <summary>
    /// These keys are distinct from SettingsVibSingle and the other Settings vibration keys above,
    /// even though the members look alike.
    /// </summary>
    public static string SipVibrationSingle { get { return Table.Get("SipVibrationSingle"); } }
    public static string SipVibrationDouble { get { return Table.Get("SipVibrationDouble"); } }
    public static string SipVibrationHeartbeat { get { return Table.Get("SipVibrationHeartbeat"); } }
    public static string SipVibrationIntense { get { return Table.Get("SipVibrationIntense"); } }
    /// <summary>
    /// Channel names and descriptions come in pairs of properties. Each name and its description
    /// are independent lookups.
    /// </summary>
    public static string SipChannelService { get { return Table.Get("SipChannelService"); } }
    public static string SipChannelServiceDesc { get { return Table.Get("SipChannelServiceDesc"); } }
    public static string SipChannelIncoming { get { return Table.Get("SipChannelIncoming"); } }
    public static string SipChannelIncomingDesc { get { return Table.Get("SipChannelIncomingDesc"); } }
    public static string SipIncomingCallTitle { get { return Table.Get("SipIncomingCallTitle"); } }
    public static string SipServiceStarting { get { return Table.Get("SipServiceStarting"); } }
    public static string SipServiceNoAccounts { get { return Table.Get("SipServiceNoAccounts"); } }
    /// <summary>
    /// The same ok and total placeholder names as SettingsAccountsRegistered, but under the key
    /// SipServiceRegistered. SipServiceRegistered(1, 2) calls Table.Format("SipServiceRegistered",
    /// ("ok", 1), ("total", 2)).
    /// </summary>
    public static string SipServiceRegistered(object ok, object total) { return Table.Format("SipServiceRegistered", ("ok", ok), ("total", total)); }
    public static string SipNotSignedIn { get { return Table.Get("SipNotSignedIn"); } }
    /// <summary>
    /// Result texts for a registration test, one key per outcome. Picking the outcome is done by
    /// the caller.
    /// </summary>
    public static string SipTestRegisterOk { get { return Table.Get("SipTestRegisterOk"); } }
    public static string SipTestAuthFailed { get { return Table.Get("SipTestAuthFailed"); } }
    public static string SipTestSipError { get { return Table.Get("SipTestSipError"); } }
    public static string SipTestNoDigest { get { return Table.Get("SipTestNoDigest"); } }
    public static string SipTestUnsupportedAlgorithm { get { return Table.Get("SipTestUnsupportedAlgorithm"); } }
}
