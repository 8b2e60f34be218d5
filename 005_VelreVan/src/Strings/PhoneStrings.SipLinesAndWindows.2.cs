/*
 * Exposes each localized phone string as a static member that looks itself up in the shared Table
 * under a key spelled the same as the member's name. Plain entries are expression-bodied
 * properties that call Table.Get with that key. Entries that carry values are methods that call
 * Table.Format with the key and an array of name/value pairs, one pair per parameter. Nothing is
 * cached in these members, so every read repeats the lookup. The module initializer at the end
 * registers Table with GarvoraStrings before other code in the module runs, so these members can
 * be read from the first access on.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Each property's key string matches its own name character for character. Renaming the
    /// property without editing the string leaves it reading the old key, and a typo in the string
    /// makes it read a key other than the one its name suggests. Because the getter is
    /// expression-bodied, Table.Get runs on every access, so reading the same property twice does
    /// two lookups.
    /// </summary>
    public static string DphPinClear => Table.Get("DphPinClear");
    public static string DphPinField => Table.Get("DphPinField");
    public static string DphPinRepeat => Table.Get("DphPinRepeat");
    public static string DphPinMismatch => Table.Get("DphPinMismatch");
    /// <summary>
    /// Format entries take object parameters, so value types such as ints are boxed on the call and
    /// passed through unchanged. DphPinInvalid(4, 8) becomes Table.Format("DphPinInvalid", [("min",
    /// 4), ("max", 8)]), with the pairs in parameter order. The name strings are what Format
    /// receives, so changing "min" here changes which name it is asked to fill.
    /// </summary>
    public static string DphPinInvalid(object min, object max) => Table.Format("DphPinInvalid", new (string, object)[] { ("min", min), ("max", max) });
    public static string DphPinSave => Table.Get("DphPinSave");
    public static string DphPinSaved => Table.Get("DphPinSaved");
    public static string DphPinCleared => Table.Get("DphPinCleared");
    /// <summary>
    /// DphDialOff and DphDialOffMine are separate keys with separate lookups. Nothing here links
    /// them, so a caller picks one or the other.
    /// </summary>
    public static string DphDialOff => Table.Get("DphDialOff");
    public static string DphDialOffMine => Table.Get("DphDialOffMine");
    public static string DphNoExtension => Table.Get("DphNoExtension");
    public static string DphUnavailable => Table.Get("DphUnavailable");
    public static string DphOffline => Table.Get("DphOffline");
    /// <summary>
    /// A single pair is still passed as an array. DphFailed(42) yields Table.Format("DphFailed",
    /// [("code", 42)]). A new array is built on each call, so callers share no state through it.
    /// </summary>
    public static string DphFailed(object code) => Table.Format("DphFailed", new (string, object)[] { ("code", code) });
    public static string DphChannel => Table.Get("DphChannel");
    public static string DphChannelHint => Table.Get("DphChannelHint");
    public static string DphNoticeDetachFailed => Table.Get("DphNoticeDetachFailed");
    public static string DphClaimButton => Table.Get("DphClaimButton");
    /// <summary>
    /// The label argument is passed as given, with no null check or conversion here. Any handling
    /// of a null label is up to Table.Format.
    /// </summary>
    public static string DphClaimDone(object label) => Table.Format("DphClaimDone", new (string, object)[] { ("label", label) });
    public static string DphClaimAlready => Table.Get("DphClaimAlready");
    public static string DphClaimTaken => Table.Get("DphClaimTaken");
    public static string DphClaimPolicyOff => Table.Get("DphClaimPolicyOff");
    public static string DphClaimNotAllowed => Table.Get("DphClaimNotAllowed");
    public static string DphClaimLimit => Table.Get("DphClaimLimit");
    public static string DphClaimNoCall => Table.Get("DphClaimNoCall");
    public static string DphClaimFailed => Table.Get("DphClaimFailed");
    /// <summary>
    /// Keys starting with Sa begin here and run down to SaBgReasonBattery. Declaration order has no
    /// effect on lookups, because each member names its key directly.
    /// </summary>
    public static string SaOnbGarvora => Table.Get("SaOnbGarvora");
    public static string SaOnbGarvoraHint => Table.Get("SaOnbGarvoraHint");
    public static string SaOnbOwnSip => Table.Get("SaOnbOwnSip");
    public static string SaOnbOwnSipHint => Table.Get("SaOnbOwnSipHint");
    public static string SaSignInGarvora => Table.Get("SaSignInGarvora");
    public static string SaSignOutKeepsLocal => Table.Get("SaSignOutKeepsLocal");
    public static string SaLinesTitle => Table.Get("SaLinesTitle");
    public static string SaLinesAdd => Table.Get("SaLinesAdd");
    public static string SaLinesEmpty => Table.Get("SaLinesEmpty");
    public static string SaLinesLocalNote => Table.Get("SaLinesLocalNote");
    public static string SaLineDefault => Table.Get("SaLineDefault");
    public static string SaLineMakeDefault => Table.Get("SaLineMakeDefault");
    /// <summary>
    /// This entry sends two pairs. SaLineServer(a, b) produces [("transport", a), ("server", b)].
    /// Swapping the arguments at a call site swaps which value each name carries, and neither the
    /// compiler nor this method will notice, because both parameters are object.
    /// </summary>
    public static string SaLineServer(object transport, object server) => Table.Format("SaLineServer", new (string, object)[] { ("transport", transport), ("server", server) });
    public static string SaLineRegistered => Table.Get("SaLineRegistered");
    public static string SaLineRegistering => Table.Get("SaLineRegistering");
    /// <summary>
    /// The reason argument goes through as an object, so whatever the caller passes (text, an enum,
    /// a number) reaches Table.Format unconverted.
    /// </summary>
    public static string SaLineFailed(object reason) => Table.Format("SaLineFailed", new (string, object)[] { ("reason", reason) });
    public static string SaLineAuthFailed => Table.Get("SaLineAuthFailed");
    public static string SaLineDisabled => Table.Get("SaLineDisabled");
    public static string SaLineNoRegister => Table.Get("SaLineNoRegister");
    public static string SaLineNeedPassword => Table.Get("SaLineNeedPassword");
    /// <summary>
    /// Time is taken as object and not converted here. The caller decides whether it passes a
    /// number, a TimeSpan or preformatted text, and Format receives exactly that.
    /// </summary>
    public static string SaLineRetryIn(object time) => Table.Format("SaLineRetryIn", new (string, object)[] { ("time", time) });
    public static string SaWipeLocal => Table.Get("SaWipeLocal");
    public static string SaWipeLocalHint => Table.Get("SaWipeLocalHint");
    public static string SaWipeLocalConfirm => Table.Get("SaWipeLocalConfirm");
    public static string SaWipeLocalDone => Table.Get("SaWipeLocalDone");
    public static string SaEditTitleNew => Table.Get("SaEditTitleNew");
    public static string SaEditTitle => Table.Get("SaEditTitle");
    public static string SaPreset => Table.Get("SaPreset");
    public static string SaPresetCustom => Table.Get("SaPresetCustom");
    public static string SaPresetHint => Table.Get("SaPresetHint");
    public static string SaFieldLabel => Table.Get("SaFieldLabel");
    public static string SaFieldLabelHint => Table.Get("SaFieldLabelHint");
    public static string SaFieldDomain => Table.Get("SaFieldDomain");
    public static string SaFieldDomainHint => Table.Get("SaFieldDomainHint");
    public static string SaFieldUsername => Table.Get("SaFieldUsername");
    public static string SaFieldPassword => Table.Get("SaFieldPassword");
    public static string SaFieldShowPassword => Table.Get("SaFieldShowPassword");
    public static string SaFieldTransport => Table.Get("SaFieldTransport");
    /// <summary>
    /// The three transport keys are independent entries. Adding a transport means adding a new
    /// property with a matching key string.
    /// </summary>
    public static string SaTransportUdp => Table.Get("SaTransportUdp");
    public static string SaTransportTcp => Table.Get("SaTransportTcp");
    public static string SaTransportTls => Table.Get("SaTransportTls");
    public static string SaTransportUdpWarn => Table.Get("SaTransportUdpWarn");
    public static string SaAdvanced => Table.Get("SaAdvanced");
    public static string SaFieldAuthId => Table.Get("SaFieldAuthId");
    public static string SaFieldAuthIdHint => Table.Get("SaFieldAuthIdHint");
    public static string SaFieldDisplayName => Table.Get("SaFieldDisplayName");
    public static string SaFieldRegistrar => Table.Get("SaFieldRegistrar");
    public static string SaFieldRegistrarHint => Table.Get("SaFieldRegistrarHint");
    public static string SaFieldPort => Table.Get("SaFieldPort");
    public static string SaFieldPortHint => Table.Get("SaFieldPortHint");
    public static string SaFieldOutboundProxy => Table.Get("SaFieldOutboundProxy");
    public static string SaFieldRegister => Table.Get("SaFieldRegister");
    public static string SaFieldRegisterOffHint => Table.Get("SaFieldRegisterOffHint");
    public static string SaFieldExpires => Table.Get("SaFieldExpires");
    public static string SaFieldKeepAlive => Table.Get("SaFieldKeepAlive");
    public static string SaKeepAliveAuto => Table.Get("SaKeepAliveAuto");
    public static string SaKeepAliveOff => Table.Get("SaKeepAliveOff");
    public static string SaFieldStun => Table.Get("SaFieldStun");
    public static string SaFieldStunHint => Table.Get("SaFieldStunHint");
    public static string SaFieldCodecs => Table.Get("SaFieldCodecs");
    public static string SaFieldSrtp => Table.Get("SaFieldSrtp");
    public static string SaSrtpOff => Table.Get("SaSrtpOff");
    public static string SaSrtpSdes => Table.Get("SaSrtpSdes");
    public static string SaSrtpMandatory => Table.Get("SaSrtpMandatory");
    public static string SaFieldDtmf => Table.Get("SaFieldDtmf");
    public static string SaDtmfRfc => Table.Get("SaDtmfRfc");
    public static string SaDtmfInfo => Table.Get("SaDtmfInfo");
    public static string SaDtmfInband => Table.Get("SaDtmfInband");
    public static string SaFieldVoicemail => Table.Get("SaFieldVoicemail");
    public static string SaFieldEchoTest => Table.Get("SaFieldEchoTest");
    public static string SaFieldPickupPrefix => Table.Get("SaFieldPickupPrefix");
    public static string SaFieldPickupPrefixHint => Table.Get("SaFieldPickupPrefixHint");
    public static string SaFieldGroupPickup => Table.Get("SaFieldGroupPickup");
    public static string SaFieldBlfPresence => Table.Get("SaFieldBlfPresence");
    public static string SaFieldUserAgent => Table.Get("SaFieldUserAgent");
    public static string SaFieldTlsVerify => Table.Get("SaFieldTlsVerify");
    /// <summary>
    /// SaTlsUntrusted and SaTlsTrustFingerprint use different pair names, "reason" and
    /// "fingerprint". Each name is paired with its own key only, so reusing one method's name
    /// string in the other would send Format a name it is not asked for under that key.
    /// </summary>
    public static string SaTlsUntrusted(object reason) => Table.Format("SaTlsUntrusted", new (string, object)[] { ("reason", reason) });
    public static string SaTlsTrustFingerprint(object fingerprint) => Table.Format("SaTlsTrustFingerprint", new (string, object)[] { ("fingerprint", fingerprint) });
    public static string SaTlsTrustWarn => Table.Get("SaTlsTrustWarn");
    public static string SaSaveConnect => Table.Get("SaSaveConnect");
    public static string SaSaveOffline => Table.Get("SaSaveOffline");
    public static string SaDeleteLine => Table.Get("SaDeleteLine");
    /// <summary>
    /// Several keys, such as SaDeleteLineConfirm and SaNeedPasswordHint, use the pair name "name".
    /// They still pass different keys, so the same argument can produce different text depending on
    /// the method called.
    /// </summary>
    public static string SaDeleteLineConfirm(object name) => Table.Format("SaDeleteLineConfirm", new (string, object)[] { ("name", name) });
    public static string SaCheckRegister => Table.Get("SaCheckRegister");
    public static string SaCheckOk => Table.Get("SaCheckOk");
    /// <summary>
    /// SaCheckFail, SaLineFailed, SaBgLimited and SaTlsUntrusted all pass a "reason" pair. Each
    /// pair goes with its own key, so changing one of these methods does not affect the others.
    /// </summary>
    public static string SaCheckFail(object reason) => Table.Format("SaCheckFail", new (string, object)[] { ("reason", reason) });
    public static string SaCheckSound => Table.Get("SaCheckSound");
    public static string SaErrDomain => Table.Get("SaErrDomain");
    public static string SaErrPort => Table.Get("SaErrPort");
    public static string SaErrUsername => Table.Get("SaErrUsername");
    public static string SaErrSecretStore => Table.Get("SaErrSecretStore");
    public static string SaNeedPasswordHint(object name) => Table.Format("SaNeedPasswordHint", new (string, object)[] { ("name", name) });
    public static string SaBgTitle => Table.Get("SaBgTitle");
    public static string SaBgAlways => Table.Get("SaBgAlways");
    public static string SaBgAlwaysHint => Table.Get("SaBgAlwaysHint");
    public static string SaBgWhileOpen => Table.Get("SaBgWhileOpen");
    public static string SaBgWhileOpenHint => Table.Get("SaBgWhileOpenHint");
    public static string SaBgLimited(object reason) => Table.Format("SaBgLimited", new (string, object)[] { ("reason", reason) });
    public static string SaBgIosNote => Table.Get("SaBgIosNote");
    /// <summary>
    /// The "line" pair name also appears in SaDialFromLine. Each method builds its own array for
    /// its own key.
    /// </summary>
    public static string SaBgNotifTitle(object line) => Table.Format("SaBgNotifTitle", new (string, object)[] { ("line", line) });
    public static string SaBgStopped => Table.Get("SaBgStopped");
    public static string SaDiagTitle => Table.Get("SaDiagTitle");
    public static string SaDiagRun => Table.Get("SaDiagRun");
    public static string SaTraceToggle => Table.Get("SaTraceToggle");
    public static string SaTraceHint => Table.Get("SaTraceHint");
    public static string SaTraceExport => Table.Get("SaTraceExport");
    public static string SaTracePreview => Table.Get("SaTracePreview");
    public static string SaReportSave => Table.Get("SaReportSave");
    public static string SaErrorReports => Table.Get("SaErrorReports");
    public static string SaErrorReportsHint => Table.Get("SaErrorReportsHint");
    public static string SaOneWayAudio => Table.Get("SaOneWayAudio");
    public static string SaBlfTitle => Table.Get("SaBlfTitle");
    public static string SaBlfColleagues => Table.Get("SaBlfColleagues");
    public static string SaBlfFilterAll => Table.Get("SaBlfFilterAll");
    public static string SaBlfFilterPeople => Table.Get("SaBlfFilterPeople");
    public static string SaBlfFilterServices => Table.Get("SaBlfFilterServices");
    public static string SaBlfFilterInCall => Table.Get("SaBlfFilterInCall");
    public static string SaBlfFilterFree => Table.Get("SaBlfFilterFree");
    public static string SaBlfGrid => Table.Get("SaBlfGrid");
    public static string SaBlfList => Table.Get("SaBlfList");
    public static string SaBlfFullScreen => Table.Get("SaBlfFullScreen");
    public static string SaBlfEmptySip => Table.Get("SaBlfEmptySip");
    public static string SaLampIdle => Table.Get("SaLampIdle");
    public static string SaLampRinging => Table.Get("SaLampRinging");
    public static string SaLampBusy => Table.Get("SaLampBusy");
    public static string SaLampHold => Table.Get("SaLampHold");
    public static string SaLampDnd => Table.Get("SaLampDnd");
    public static string SaLampOffline => Table.Get("SaLampOffline");
    public static string SaLampUnknown => Table.Get("SaLampUnknown");
    public static string SaLampStale => Table.Get("SaLampStale");
    public static string SaLampUnsupported => Table.Get("SaLampUnsupported");
    public static string SaLampForbidden => Table.Get("SaLampForbidden");
    /// <summary>
    /// SaLampRingingFrom and SaLampSince each wrap one value in a single pair. SaLampSince(t) gives
    /// [("time", t)], in the same form as SaLineRetryIn but under a different key.
    /// </summary>
    public static string SaLampRingingFrom(object peer) => Table.Format("SaLampRingingFrom", new (string, object)[] { ("peer", peer) });
    public static string SaLampSince(object time) => Table.Format("SaLampSince", new (string, object)[] { ("time", time) });
    public static string SaLampAdd => Table.Get("SaLampAdd");
    public static string SaLampTarget => Table.Get("SaLampTarget");
    public static string SaLampName => Table.Get("SaLampName");
    public static string SaLampLine => Table.Get("SaLampLine");
    /// <summary>
    /// The count is passed as object, so SaLampLimit(12) yields [("count", 12)], with the int
    /// boxed. No range check happens here, and zero or negative values go through as given.
    /// </summary>
    public static string SaLampLimit(object count) => Table.Format("SaLampLimit", new (string, object)[] { ("count", count) });
    public static string SaLampPin => Table.Get("SaLampPin");
    public static string SaActCall => Table.Get("SaActCall");
    public static string SaActPickup => Table.Get("SaActPickup");
    public static string SaActTransfer => Table.Get("SaActTransfer");
    public static string SaActTransferBlind => Table.Get("SaActTransferBlind");
    public static string SaActTransferAttended => Table.Get("SaActTransferAttended");
    public static string SaActEdit => Table.Get("SaActEdit");
    public static string SaActRemove => Table.Get("SaActRemove");
    public static string SaActDelete => Table.Get("SaActDelete");
    public static string SaActCallbackLater => Table.Get("SaActCallbackLater");
    public static string SaActSms => Table.Get("SaActSms");
    public static string SaActUndo => Table.Get("SaActUndo");
    public static string SaEntryDeleted => Table.Get("SaEntryDeleted");
    public static string SaPickupFailed => Table.Get("SaPickupFailed");
    public static string SaTransferOtherPbx => Table.Get("SaTransferOtherPbx");
    public static string SaGestures => Table.Get("SaGestures");
    public static string SaSwipeEnabled => Table.Get("SaSwipeEnabled");
    public static string SaSwipeRightCall => Table.Get("SaSwipeRightCall");
    public static string SaSwipeLeft => Table.Get("SaSwipeLeft");
    public static string SaSwipeLeftCalls => Table.Get("SaSwipeLeftCalls");
    public static string SaSwipeLeftContacts => Table.Get("SaSwipeLeftContacts");
    public static string SaSwipeLeftLamps => Table.Get("SaSwipeLeftLamps");
    public static string SaSwipeLeftAuto => Table.Get("SaSwipeLeftAuto");
    public static string SaSwipeLeftNone => Table.Get("SaSwipeLeftNone");
    public static string SaSwipeFull => Table.Get("SaSwipeFull");
    public static string SaSwipeFullOffHint => Table.Get("SaSwipeFullOffHint");
    public static string SaSwipeHint => Table.Get("SaSwipeHint");
    public static string SaIncomingGesture => Table.Get("SaIncomingGesture");
    public static string SaIncomingAuto => Table.Get("SaIncomingAuto");
    public static string SaIncomingPill => Table.Get("SaIncomingPill");
    public static string SaIncomingButtons => Table.Get("SaIncomingButtons");
    public static string SaPillAnswer => Table.Get("SaPillAnswer");
    public static string SaPillDecline => Table.Get("SaPillDecline");
    public static string SaHomeLines => Table.Get("SaHomeLines");
    public static string SaHomeNoLines => Table.Get("SaHomeNoLines");
    public static string SaVoicemailListen => Table.Get("SaVoicemailListen");
    public static string SaDialFromLine(object line) => Table.Format("SaDialFromLine", new (string, object)[] { ("line", line) });
    public static string SaErrPassword => Table.Get("SaErrPassword");
    /// <summary>
    /// Keys containing digits, such as SaPresetWarnBlf489, follow the same rule as the rest: the
    /// string literal must equal the property name exactly, digits included.
    /// </summary>
    public static string SaPresetWarnBlfNoReplaces => Table.Get("SaPresetWarnBlfNoReplaces");
    public static string SaPresetWarnBlf489 => Table.Get("SaPresetWarnBlf489");
    public static string SaPresetWarnRemoteAdmin => Table.Get("SaPresetWarnRemoteAdmin");
    public static string SaPresetWarnLockout => Table.Get("SaPresetWarnLockout");
    public static string SaPresetWarnLatinName => Table.Get("SaPresetWarnLatinName");
    /// <summary>
    /// The three SaBgReason entries are plain lookups, separate from SaBgLimited. A caller that
    /// wants one of them inside SaBgLimited's text reads the property first and passes the result
    /// as the reason argument.
    /// </summary>
    public static string SaBgReasonWhileOpen => Table.Get("SaBgReasonWhileOpen");
    public static string SaBgReasonNotifications => Table.Get("SaBgReasonNotifications");
    public static string SaBgReasonBattery => Table.Get("SaBgReasonBattery");
    /// <summary>
    /// Keys starting with Win begin here and continue through WinTabWindowsContacts. They use the
    /// same Get and Format pattern as the groups above.
    /// </summary>
    public static string WinTrayOpen => Table.Get("WinTrayOpen");
    public static string WinTrayExit => Table.Get("WinTrayExit");
    public static string WinTrayHint => Table.Get("WinTrayHint");
    public static string WinAutostart => Table.Get("WinAutostart");
    public static string WinAutostartHint => Table.Get("WinAutostartHint");
    public static string WinAutostartLocked => Table.Get("WinAutostartLocked");
    public static string WinAudioDevices => Table.Get("WinAudioDevices");
    public static string WinSpeaker => Table.Get("WinSpeaker");
    public static string WinSystemDefault => Table.Get("WinSystemDefault");
    public static string WinMicPrivacy => Table.Get("WinMicPrivacy");
    public static string WinWebView2Missing => Table.Get("WinWebView2Missing");
    /// <summary>
    /// WinCallFrom passes the app argument under the pair name "app". For WinCallFrom(x) the call
    /// is Table.Format("WinCallFrom", [("app", x)]).
    /// </summary>
    public static string WinCallFrom(object app) => Table.Format("WinCallFrom", new (string, object)[] { ("app", app) });
    public static string WinEngineStarting => Table.Get("WinEngineStarting");
    public static string WinHeadsetButtons => Table.Get("WinHeadsetButtons");
    public static string WinHeadsetButtonsHint => Table.Get("WinHeadsetButtonsHint");
    public static string WinMediaKeyAnswer => Table.Get("WinMediaKeyAnswer");
    public static string WinMediaKeyAnswerHint => Table.Get("WinMediaKeyAnswerHint");
    public static string WinRingVolume => Table.Get("WinRingVolume");
    public static string WinRingVolumeHint => Table.Get("WinRingVolumeHint");
    /// <summary>
    /// WinRsPbxSignalsHint and WinRsSignalsOff are plain Get lookups, taken exactly as their names
    /// spell them.
    /// </summary>
    public static string WinRsPbxSignalsHint => Table.Get("WinRsPbxSignalsHint");
    public static string WinRsSignalsOff => Table.Get("WinRsSignalsOff");
    public static string WinReportCopied => Table.Get("WinReportCopied");
    public static string WinTabWindowsContacts => Table.Get("WinTabWindowsContacts");
    /// <summary>
    /// Keys starting with Attn begin here. AttnTitle and the later plain entries use Get, while the
    /// methods use Format.
    /// </summary>
    public static string AttnTitle => Table.Get("AttnTitle");
    /// <summary>
    /// AttnContact, AttnNote, AttnLink and AttnAddNoteTo all pass a "name" pair, while AttnBook
    /// passes "phone". Calling AttnBook with a name value still sends it under "phone", because the
    /// pair name is fixed in each method.
    /// </summary>
    public static string AttnContact(object name) => Table.Format("AttnContact", new (string, object)[] { ("name", name) });
    public static string AttnNote(object name) => Table.Format("AttnNote", new (string, object)[] { ("name", name) });
    public static string AttnLink(object name) => Table.Format("AttnLink", new (string, object)[] { ("name", name) });
    public static string AttnBook(object phone) => Table.Format("AttnBook", new (string, object)[] { ("phone", phone) });
    public static string AttnAddNoteTo(object name) => Table.Format("AttnAddNoteTo", new (string, object)[] { ("name", name) });
    public static string AttnFix => Table.Get("AttnFix");
    public static string AttnSaveAsNew => Table.Get("AttnSaveAsNew");
    public static string AttnSendNow => Table.Get("AttnSendNow");
    /// <summary>
    /// This is the last string entry. Any new entry goes above the registration method and follows
    /// the same pattern: a key string equal to the member name, plus one name/value pair per
    /// parameter for Format entries.
    /// </summary>
    public static string AttnWaiting => Table.Get("AttnWaiting");

    /// <summary>
    /// Runs once when this module loads, before any code in the module touches these strings, so
    /// the shared table is registered with GarvoraStrings before the first lookup. Calling
    /// RegisterTable again yourself would register the same Table a second time.
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void RegisterTable() => GarvoraStrings.Register(Table);
}
