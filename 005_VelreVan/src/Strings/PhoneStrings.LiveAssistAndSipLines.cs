/*
 * Exposes display text for several phone screens as static members of PhoneStrings, each backed by
 * a key lookup in Table from Garvora.UI.Localization. Fixed texts are read-only properties that
 * call Table.Get with one key, and texts with variable parts are methods that pass Table.Format
 * the key plus name/value pairs for its placeholders. Every key literal is spelled exactly like
 * the member that uses it. The members are expression-bodied, so nothing is stored: each read or
 * call goes to Table at that moment, and the class has no state and no required call order.
 */
namespace VelreVan.Strings;

using Garvora.UI.Localization;

public static partial class PhoneStrings
{
    // ── Settings → Call quality ──
    public static string LaQualityA11y(object score, object level) => Table.Format("LaQualityA11y", ("score", score), ("level", level));
    /// <summary>
    /// As an expression-bodied property, this runs Table.Get on every read instead of caching a
    /// string. A caller that keeps the result holds whatever Table returned at that moment.
    /// </summary>
    public static string LaQualitySheetNote => Table.Get("LaQualitySheetNote");
    /// <summary>
    /// The eight LaQf properties from here to LaQfEncryption are fixed labels with no placeholders.
    /// Each key must match a table entry with exactly this spelling, because the code builds no key
    /// from a prefix or a pattern.
    /// </summary>
    public static string LaQfScore => Table.Get("LaQfScore");
    public static string LaQfRtt => Table.Get("LaQfRtt");
    public static string LaQfConcealed => Table.Get("LaQfConcealed");
    public static string LaQfCodec => Table.Get("LaQfCodec");
    public static string LaQfBitrateIn => Table.Get("LaQfBitrateIn");
    public static string LaQfBitrateOut => Table.Get("LaQfBitrateOut");
    public static string LaQfRoute => Table.Get("LaQfRoute");
    public static string LaQfEncryption => Table.Get("LaQfEncryption");
    /// <summary>
    /// The argument is typed object, so an int, a double or an already formatted string passes
    /// through without rounding or unit conversion. LaKbps(64) sends the key "LaKbps" with the
    /// single pair ("n", 64). What appears on screen depends on how Table.Format renders 64.
    /// </summary>
    public static string LaKbps(object n) => Table.Format("LaKbps", ("n", n));
    /// <summary>
    /// The caller chooses between this and LaNotEncrypted below. Nothing here checks method for
    /// null or emptiness before it goes to Table.Format under the placeholder name "method".
    /// </summary>
    public static string LaEncrypted(object method) => Table.Format("LaEncrypted", ("method", method));
    public static string LaNotEncrypted => Table.Get("LaNotEncrypted");
    /// <summary>
    /// This is a plain fixed label. Any decision about when data counts as missing is made by
    /// whoever reads it, not here.
    /// </summary>
    public static string LaNoData => Table.Get("LaNoData");

    // ── Live Assist page ──
    public static string LaChipNoise => Table.Get("LaChipNoise");
    /// <summary>
    /// The three LaChip labels from LaChipNoise to LaChipCoach are separate keys with no arguments.
    /// A chip's label and its on or off state text come from different members.
    /// </summary>
    public static string LaChipTranscript => Table.Get("LaChipTranscript");
    public static string LaChipCoach => Table.Get("LaChipCoach");
    /// <summary>
    /// On and off use two keys that share the placeholder "name", so each state's wording can
    /// differ in the table. The caller supplies name and picks which of the pair to call.
    /// </summary>
    public static string LaChipStateOn(object name) => Table.Format("LaChipStateOn", ("name", name));
    public static string LaChipStateOff(object name) => Table.Format("LaChipStateOff", ("name", name));
    public static string LaChipNeedsConsent => Table.Get("LaChipNeedsConsent");
    public static string LaChipNoiseSettings => Table.Get("LaChipNoiseSettings");
    public static string LaAttaching => Table.Get("LaAttaching");
    public static string LaCatchupPending => Table.Get("LaCatchupPending");
    public static string LaCatchupUnavailable => Table.Get("LaCatchupUnavailable");
    /// <summary>
    /// LaErrLaw through LaErrFailed are six fixed error texts. The code here never selects among
    /// them, so the caller decides which failure maps to which text.
    /// </summary>
    public static string LaErrLaw => Table.Get("LaErrLaw");
    public static string LaErrBudget => Table.Get("LaErrBudget");
    public static string LaErrNoRight => Table.Get("LaErrNoRight");
    public static string LaErrNoCall => Table.Get("LaErrNoCall");
    public static string LaErrFirmware => Table.Get("LaErrFirmware");
    public static string LaErrFailed => Table.Get("LaErrFailed");
    public static string LaTranscriptTitle => Table.Get("LaTranscriptTitle");
    public static string LaSpeakerYou => Table.Get("LaSpeakerYou");
    public static string LaSpeakerGuest => Table.Get("LaSpeakerGuest");
    /// <summary>
    /// LaPartial has no placeholder. Any text it marks must be shown next to it by the caller.
    /// </summary>
    public static string LaPartial => Table.Get("LaPartial");
    public static string LaCatchupTitle => Table.Get("LaCatchupTitle");
    public static string LaTranscriptEmpty => Table.Get("LaTranscriptEmpty");
    public static string LaJumpLatest => Table.Get("LaJumpLatest");
    public static string LaTranscriptOnlyNow => Table.Get("LaTranscriptOnlyNow");
    public static string LaPausedBudget => Table.Get("LaPausedBudget");
    public static string LaChecklistTitle => Table.Get("LaChecklistTitle");
    /// <summary>
    /// The two values are passed separately under "done" and "total", so this method does no
    /// arithmetic. For example, LaChecklistProgress(3, 5) sends ("done", 3) and ("total", 5) in
    /// that tuple order. Where each number appears in the sentence is up to the table text.
    /// </summary>
    public static string LaChecklistProgress(object done, object total) => Table.Format("LaChecklistProgress", ("done", done), ("total", total));
    /// <summary>
    /// The five LaTopic labels run from LaTopicUnknown to LaTopicQuestion and are independent keys.
    /// No member here links a topic to the LaNudge texts that follow.
    /// </summary>
    public static string LaTopicUnknown => Table.Get("LaTopicUnknown");
    public static string LaTopicOrder => Table.Get("LaTopicOrder");
    public static string LaTopicReservation => Table.Get("LaTopicReservation");
    public static string LaTopicComplaint => Table.Get("LaTopicComplaint");
    public static string LaTopicQuestion => Table.Get("LaTopicQuestion");
    /// <summary>
    /// The LaNudge keys group only by their infix in the name: five Order, five Res, four Com and
    /// two Q. All are flat keys, so adding a nudge means adding both a member here and a matching
    /// table entry.
    /// </summary>
    public static string LaNudgeOrderAddress => Table.Get("LaNudgeOrderAddress");
    public static string LaNudgeOrderTime => Table.Get("LaNudgeOrderTime");
    public static string LaNudgeOrderPhone => Table.Get("LaNudgeOrderPhone");
    public static string LaNudgeOrderUpsell => Table.Get("LaNudgeOrderUpsell");
    public static string LaNudgeOrderTotal => Table.Get("LaNudgeOrderTotal");
    public static string LaNudgeResDate => Table.Get("LaNudgeResDate");
    public static string LaNudgeResTime => Table.Get("LaNudgeResTime");
    public static string LaNudgeResGuests => Table.Get("LaNudgeResGuests");
    public static string LaNudgeResName => Table.Get("LaNudgeResName");
    public static string LaNudgeResPhone => Table.Get("LaNudgeResPhone");
    public static string LaNudgeComApology => Table.Get("LaNudgeComApology");
    public static string LaNudgeComDetails => Table.Get("LaNudgeComDetails");
    public static string LaNudgeComEscalation => Table.Get("LaNudgeComEscalation");
    public static string LaNudgeComCompensation => Table.Get("LaNudgeComCompensation");
    public static string LaNudgeQAnswered => Table.Get("LaNudgeQAnswered");
    public static string LaNudgeQOffer => Table.Get("LaNudgeQOffer");
    public static string LaGuestTitle => Table.Get("LaGuestTitle");
    public static string LaGuestNew => Table.Get("LaGuestNew");
    /// <summary>
    /// The count goes through unchanged as "n", and no plural form is chosen here. For
    /// LaGuestOrders(1) against LaGuestOrders(7), only the value of n differs, and any grammar
    /// change depends on Table.Format and the table text.
    /// </summary>
    public static string LaGuestOrders(object n) => Table.Format("LaGuestOrders", ("n", n));
    /// <summary>
    /// when is an object. If a caller passes a date value, its text form is decided by
    /// Table.Format, not by this method.
    /// </summary>
    public static string LaGuestReservation(object when) => Table.Format("LaGuestReservation", ("when", when));
    public static string LaGuestCallback => Table.Get("LaGuestCallback");

    // ── Quick sets ──
    public static string XfTitle => Table.Get("XfTitle");
    public static string XfConfigure => Table.Get("XfConfigure");
    public static string XfEmpty => Table.Get("XfEmpty");
    public static string XfSeparateNote => Table.Get("XfSeparateNote");
    /// <summary>
    /// XfCount passes its count as "n", the same placeholder name used by LaKbps and LaGuestOrders.
    /// Placeholder names apply per key, so reusing "n" across keys causes no clash.
    /// </summary>
    public static string XfCount(object n) => Table.Format("XfCount", ("n", n));
    public static string XfNotSet => Table.Get("XfNotSet");
    public static string XfAdd => Table.Get("XfAdd");
    public static string XfAddColleague => Table.Get("XfAddColleague");
    public static string XfAddGroup => Table.Get("XfAddGroup");
    public static string XfAddExternal => Table.Get("XfAddExternal");
    public static string XfNumber => Table.Get("XfNumber");
    public static string XfNumberHint => Table.Get("XfNumberHint");
    public static string XfLabel => Table.Get("XfLabel");
    public static string XfLabelHint => Table.Get("XfLabelHint");
    public static string XfMoveUp => Table.Get("XfMoveUp");
    public static string XfMoveDown => Table.Get("XfMoveDown");
    public static string XfDragHandle => Table.Get("XfDragHandle");
    public static string XfRemove => Table.Get("XfRemove");
    public static string XfExternalBadge => Table.Get("XfExternalBadge");
    public static string XfExternalOff => Table.Get("XfExternalOff");
    public static string XfAlreadyAdded => Table.Get("XfAlreadyAdded");
    /// <summary>
    /// The limit is not held in this class, so the caller must pass the value actually enforced.
    /// XfMaxReached(10) sends ("max", 10).
    /// </summary>
    public static string XfMaxReached(object max) => Table.Format("XfMaxReached", ("max", max));
    /// <summary>
    /// XfErrBadNumber through XfErrSave are five fixed error texts with no arguments. Details such
    /// as the rejected number are not passed in, so the message cannot include them.
    /// </summary>
    public static string XfErrBadNumber => Table.Get("XfErrBadNumber");
    public static string XfErrBadTarget => Table.Get("XfErrBadTarget");
    public static string XfErrSelf => Table.Get("XfErrSelf");
    public static string XfErrExternal => Table.Get("XfErrExternal");
    public static string XfErrSave => Table.Get("XfErrSave");

    // ── Calls view ──
    public static string ClLineTitle => Table.Get("ClLineTitle");
    /// <summary>
    /// ClLineOnline, ClLinePushOnly, ClLineOffline and ClLineNoPbx are four fixed status labels.
    /// The caller picks one; no state is read here.
    /// </summary>
    public static string ClLineOnline => Table.Get("ClLineOnline");
    public static string ClLinePushOnly => Table.Get("ClLinePushOnly");
    public static string ClLineOffline => Table.Get("ClLineOffline");
    public static string ClLineNoPbx => Table.Get("ClLineNoPbx");
    public static string ClPathDirect => Table.Get("ClPathDirect");
    public static string ClPathCloud => Table.Get("ClPathCloud");
    /// <summary>
    /// Each path label has a separate A11y key instead of reusing the visible text. A screen reader
    /// can therefore get different wording, and both entries must exist in the table.
    /// </summary>
    public static string ClPathDirectA11y => Table.Get("ClPathDirectA11y");
    public static string ClPathCloudA11y => Table.Get("ClPathCloudA11y");
    /// <summary>
    /// The three ClIncoming methods each take one value, but the placeholder is "page" for the
    /// first two and "branch" for the third. The table text for each key must use that exact name.
    /// </summary>
    public static string ClIncomingFromSite(object page) => Table.Format("ClIncomingFromSite", ("page", page));
    public static string ClIncomingFromChat(object page) => Table.Format("ClIncomingFromChat", ("page", page));
    public static string ClIncomingChoice(object branch) => Table.Format("ClIncomingChoice", ("branch", branch));
    public static string ClRecordingHere => Table.Get("ClRecordingHere");
    public static string ClRecordingHereA11y => Table.Get("ClRecordingHereA11y");

    // ── Device & Presence (phone side) ──
    public static string DphTitle => Table.Get("DphTitle");
    public static string DphSettingsHint => Table.Get("DphSettingsHint");
    public static string DphIntro => Table.Get("DphIntro");
    public static string DphPhonesTitle => Table.Get("DphPhonesTitle");
    public static string DphNoPhones => Table.Get("DphNoPhones");
    /// <summary>
    /// DphExt wraps the extension passed in as "ext" and does no checking on it.
    /// </summary>
    public static string DphExt(object ext) => Table.Format("DphExt", ("ext", ext));
    /// <summary>
    /// The three DphBound variants differ only in key, and each passes its argument as "time". The
    /// caller decides which variant applies and formats or passes the time value.
    /// </summary>
    public static string DphBoundDial(object time) => Table.Format("DphBoundDial", ("time", time));
    public static string DphBoundAdmin(object time) => Table.Format("DphBoundAdmin", ("time", time));
    public static string DphBoundOther(object time) => Table.Format("DphBoundOther", ("time", time));
    public static string DphDetach => Table.Get("DphDetach");
    /// <summary>
    /// The same placeholder "place" is used here and in DphDetached. One value can feed both the
    /// confirm title and the result text.
    /// </summary>
    public static string DphDetachConfirmTitle(object place) => Table.Format("DphDetachConfirmTitle", ("place", place));
    public static string DphDetachConfirmText => Table.Get("DphDetachConfirmText");
    public static string DphDetached(object place) => Table.Format("DphDetached", ("place", place));
    public static string DphNotMine => Table.Get("DphNotMine");
    public static string DphRecentTitle => Table.Get("DphRecentTitle");
    public static string DphRecentNotYou => Table.Get("DphRecentNotYou");
    public static string DphRecentGone => Table.Get("DphRecentGone");
    public static string DphJournalUnreadable => Table.Get("DphJournalUnreadable");
    public static string DphPinTitle => Table.Get("DphPinTitle");
    /// <summary>
    /// DphPinHint and DphPinInvalid both take a min and a max under the same placeholder names.
    /// Passing the same bounds to each keeps the hint and the error text in agreement, for example
    /// DphPinHint(4, 8) and DphPinInvalid(4, 8).
    /// </summary>
    public static string DphPinHint(object min, object max) => Table.Format("DphPinHint", ("min", min), ("max", max));
    public static string DphPinSet(object time) => Table.Format("DphPinSet", ("time", time));
    public static string DphPinSetByAdmin(object time) => Table.Format("DphPinSetByAdmin", ("time", time));
    public static string DphPinNotSet => Table.Get("DphPinNotSet");
    public static string DphPinNotSetOpen => Table.Get("DphPinNotSetOpen");
    public static string DphPinNotSetRequired => Table.Get("DphPinNotSetRequired");
    public static string DphPinSetAction => Table.Get("DphPinSetAction");
    public static string DphPinChange => Table.Get("DphPinChange");
    public static string DphPinClear => Table.Get("DphPinClear");
    public static string DphPinField => Table.Get("DphPinField");
    public static string DphPinRepeat => Table.Get("DphPinRepeat");
    public static string DphPinMismatch => Table.Get("DphPinMismatch");
    public static string DphPinInvalid(object min, object max) => Table.Format("DphPinInvalid", ("min", min), ("max", max));
    public static string DphPinSave => Table.Get("DphPinSave");
    public static string DphPinSaved => Table.Get("DphPinSaved");
    public static string DphPinCleared => Table.Get("DphPinCleared");
    public static string DphDialOff => Table.Get("DphDialOff");
    public static string DphDialOffMine => Table.Get("DphDialOffMine");
    public static string DphNoExtension => Table.Get("DphNoExtension");
    public static string DphUnavailable => Table.Get("DphUnavailable");
    public static string DphOffline => Table.Get("DphOffline");
    /// <summary>
    /// Only the code is passed. Any mapping from a code to readable text must already be in the
    /// value handed over or in the table text.
    /// </summary>
    public static string DphFailed(object code) => Table.Format("DphFailed", ("code", code));
    public static string DphChannel => Table.Get("DphChannel");
    public static string DphChannelHint => Table.Get("DphChannelHint");
    public static string DphNoticeDetachFailed => Table.Get("DphNoticeDetachFailed");
    /// <summary>
    /// The DphClaim members cover one button label, one success text with "label", and six fixed
    /// outcome texts from DphClaimAlready to DphClaimFailed. Only the success text carries a value.
    /// </summary>
    public static string DphClaimButton => Table.Get("DphClaimButton");
    public static string DphClaimDone(object label) => Table.Format("DphClaimDone", ("label", label));
    public static string DphClaimAlready => Table.Get("DphClaimAlready");
    public static string DphClaimTaken => Table.Get("DphClaimTaken");
    public static string DphClaimPolicyOff => Table.Get("DphClaimPolicyOff");
    public static string DphClaimNotAllowed => Table.Get("DphClaimNotAllowed");
    public static string DphClaimLimit => Table.Get("DphClaimLimit");
    public static string DphClaimNoCall => Table.Get("DphClaimNoCall");
    public static string DphClaimFailed => Table.Get("DphClaimFailed");

    // ── Simple/Advanced ──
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
    /// Two pairs are sent, "transport" then "server". Tuple order does not set display order,
    /// because the table text places each named placeholder.
    /// </summary>
    public static string SaLineServer(object transport, object server) => Table.Format("SaLineServer", ("transport", transport), ("server", server));
    public static string SaLineRegistered => Table.Get("SaLineRegistered");
    public static string SaLineRegistering => Table.Get("SaLineRegistering");
    /// <summary>
    /// reason is passed as given, so an empty or null reason is forwarded as is. SaLineAuthFailed
    /// is a separate fixed key that needs no reason.
    /// </summary>
    public static string SaLineFailed(object reason) => Table.Format("SaLineFailed", ("reason", reason));
    public static string SaLineAuthFailed => Table.Get("SaLineAuthFailed");
    public static string SaLineDisabled => Table.Get("SaLineDisabled");
    public static string SaLineNoRegister => Table.Get("SaLineNoRegister");
    public static string SaLineNeedPassword => Table.Get("SaLineNeedPassword");
    /// <summary>
    /// The retry time comes from the caller as "time". This member does no counting down, so the
    /// text changes only when it is called again with a new value.
    /// </summary>
    public static string SaLineRetryIn(object time) => Table.Format("SaLineRetryIn", ("time", time));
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
    /// The three transport labels, UDP, TCP and TLS, are separate keys. SaTransportUdpWarn is
    /// another extra key, not a variant of SaTransportUdp.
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
    /// <summary>
    /// SaSrtpOff, SaSrtpSdes and SaSrtpMandatory label three choices for the same field. Adding a
    /// choice means adding a member and a matching table key.
    /// </summary>
    public static string SaSrtpOff => Table.Get("SaSrtpOff");
    public static string SaSrtpSdes => Table.Get("SaSrtpSdes");
    public static string SaSrtpMandatory => Table.Get("SaSrtpMandatory");
    public static string SaFieldDtmf => Table.Get("SaFieldDtmf");
    /// <summary>
    /// The three DTMF labels follow the same pattern as the SRTP ones. Each option has its own
    /// fixed key with no arguments.
    /// </summary>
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
    /// The two TLS trust texts take different placeholders, "reason" and "fingerprint". The
    /// fingerprint is inserted exactly as the caller supplies it, with no reformatting here.
    /// </summary>
    public static string SaTlsUntrusted(object reason) => Table.Format("SaTlsUntrusted", ("reason", reason));
    public static string SaTlsTrustFingerprint(object fingerprint) => Table.Format("SaTlsTrustFingerprint", ("fingerprint", fingerprint));
    public static string SaTlsTrustWarn => Table.Get("SaTlsTrustWarn");
    public static string SaSaveConnect => Table.Get("SaSaveConnect");
    public static string SaSaveOffline => Table.Get("SaSaveOffline");
    public static string SaDeleteLine => Table.Get("SaDeleteLine");
    /// <summary>
    /// The name goes in as "name". A line label that is empty or null is forwarded without
    /// substitution.
    /// </summary>
    public static string SaDeleteLineConfirm(object name) => Table.Format("SaDeleteLineConfirm", ("name", name));
    public static string SaCheckRegister => Table.Get("SaCheckRegister");
    public static string SaCheckOk => Table.Get("SaCheckOk");
    /// <summary>
    /// SaCheckFail mirrors SaLineFailed by passing a single "reason", but it uses its own key, so
    /// the two texts can be worded differently.
    /// </summary>
    public static string SaCheckFail(object reason) => Table.Format("SaCheckFail", ("reason", reason));
    public static string SaCheckSound => Table.Get("SaCheckSound");
    public static string SaErrDomain => Table.Get("SaErrDomain");
    public static string SaErrPort => Table.Get("SaErrPort");
    public static string SaErrUsername => Table.Get("SaErrUsername");
    public static string SaErrSecretStore => Table.Get("SaErrSecretStore");
    public static string SaNeedPasswordHint(object name) => Table.Format("SaNeedPasswordHint", ("name", name));
    public static string SaBgTitle => Table.Get("SaBgTitle");
    public static string SaBgAlways => Table.Get("SaBgAlways");
    public static string SaBgAlwaysHint => Table.Get("SaBgAlwaysHint");
    public static string SaBgWhileOpen => Table.Get("SaBgWhileOpen");
    public static string SaBgWhileOpenHint => Table.Get("SaBgWhileOpenHint");
    /// <summary>
    /// SaBgLimited passes reason unchanged. SaBgIosNote below is a separate fixed note and is not
    /// selected by this method.
    /// </summary>
    public static string SaBgLimited(object reason) => Table.Format("SaBgLimited", ("reason", reason));
    public static string SaBgIosNote => Table.Get("SaBgIosNote");
    /// <summary>
    /// The placeholder here is "line", and the caller supplies its value. This member does not look
    /// up the default line.
    /// </summary>
    public static string SaBgNotifTitle(object line) => Table.Format("SaBgNotifTitle", ("line", line));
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
    /// <summary>
    /// The placeholder "min" here belongs to the key "SaTraceLeft" and does not share meaning with
    /// the "min" in DphPinHint. Each key's table text resolves its own placeholders.
    /// </summary>
    public static string SaTraceLeft(object min) => Table.Format("SaTraceLeft", ("min", min));
    public static string SaTraceStop => Table.Get("SaTraceStop");
    public static string SaTraceClear => Table.Get("SaTraceClear");
    public static string SaTraceEmpty => Table.Get("SaTraceEmpty");
    /// <summary>
    /// SaEchoTest inserts the dialed number as "number". SaFieldEchoTest above is a separate fixed
    /// field label, so changing one key's text leaves the other unchanged.
    /// </summary>
    public static string SaEchoTest(object number) => Table.Format("SaEchoTest", ("number", number));
}
