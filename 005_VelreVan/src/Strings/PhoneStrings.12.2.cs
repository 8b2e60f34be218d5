using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    // --- диагностика: проверка канала и аналитика доступности ---
    public static string DiagCheckSummaryWarn(object n) => Table.Format("DiagCheckSummaryWarn", ("n", n));
    /// <summary>
    /// Every property here is expression-bodied, so each read calls Table.Get again rather than
    /// caching. Text shown after a language switch follows the current table, and no value is held
    /// in this class.
    /// </summary>
    public static string DiagCheckSummaryOk => Table.Get("DiagCheckSummaryOk");
    public static string DiagCheckSummaryPending => Table.Get("DiagCheckSummaryPending");
    public static string DiagChannelTitle => Table.Get("DiagChannelTitle");
    public static string DiagChannelReportTitle => Table.Get("DiagChannelReportTitle");
    public static string DiagChannelShareChooser => Table.Get("DiagChannelShareChooser");
    public static string DiagChannelIntro => Table.Get("DiagChannelIntro");
    public static string DiagChannelTesting => Table.Get("DiagChannelTesting");
    public static string DiagChannelRun => Table.Get("DiagChannelRun");
    public static string DiagChannelPreparing => Table.Get("DiagChannelPreparing");
    public static string DiagChannelNoAccounts => Table.Get("DiagChannelNoAccounts");
    public static string DiagChannelNotRun => Table.Get("DiagChannelNotRun");
    public static string DiagAnalyticsTitle => Table.Get("DiagAnalyticsTitle");
    public static string DiagAnalyticsNoDataTitle => Table.Get("DiagAnalyticsNoDataTitle");
    public static string DiagAnalyticsNoDataHint => Table.Get("DiagAnalyticsNoDataHint");
    public static string DiagAnalyticsDay => Table.Get("DiagAnalyticsDay");
    public static string DiagAnalyticsWeek => Table.Get("DiagAnalyticsWeek");
    public static string DiagAnalyticsLegendHint => Table.Get("DiagAnalyticsLegendHint");
    public static string DiagLegendUp => Table.Get("DiagLegendUp");
    public static string DiagLegendDown => Table.Get("DiagLegendDown");
    public static string DiagLegendProgress => Table.Get("DiagLegendProgress");
    public static string DiagLegendNoData => Table.Get("DiagLegendNoData");
    public static string DiagUptimeNoData => Table.Get("DiagUptimeNoData");
    /// <summary>
    /// The argument is passed as a boxed object under the name "pct". The template must use that
    /// placeholder name, and any number formatting is left to the table's formatting.
    /// </summary>
    public static string DiagUptimePct(object pct) => Table.Format("DiagUptimePct", ("pct", pct));
    public static string DiagAllAccounts => Table.Get("DiagAllAccounts");
    public static string DiagLastDay => Table.Get("DiagLastDay");
    /// <summary>
    /// The seven day-of-week keys are separate properties. A caller that maps a day index to them
    /// decides where the week starts; nothing here orders them.
    /// </summary>
    public static string DiagDowMon => Table.Get("DiagDowMon");
    public static string DiagDowTue => Table.Get("DiagDowTue");
    public static string DiagDowWed => Table.Get("DiagDowWed");
    public static string DiagDowThu => Table.Get("DiagDowThu");
    public static string DiagDowFri => Table.Get("DiagDowFri");
    public static string DiagDowSat => Table.Get("DiagDowSat");
    public static string DiagDowSun => Table.Get("DiagDowSun");

    // --- «Гид для гостей» ---
    public static string CtrMenu => Table.Get("CtrMenu");
    public static string CtrTitle => Table.Get("CtrTitle");
    public static string CtrIntro => Table.Get("CtrIntro");
    public static string CtrSwitch => Table.Get("CtrSwitch");
    public static string CtrTurnOn => Table.Get("CtrTurnOn");
    public static string CtrTurnOff => Table.Get("CtrTurnOff");
    public static string CtrTurningOn => Table.Get("CtrTurningOn");
    public static string CtrTurningOff => Table.Get("CtrTurningOff");
    public static string CtrRetry => Table.Get("CtrRetry");
    public static string CtrMyLang => Table.Get("CtrMyLang");
    public static string CtrGuestLang => Table.Get("CtrGuestLang");
    public static string CtrAuto => Table.Get("CtrAuto");
    public static string CtrAutoWaiting => Table.Get("CtrAutoWaiting");
    /// <summary>
    /// The tuple name "lang" is the placeholder the template refers to. Changing the name here
    /// without changing the template breaks the substitution for this text.
    /// </summary>
    public static string CtrAutoDetected(object lang) => Table.Format("CtrAutoDetected", ("lang", lang));
    public static string CtrPickTitle => Table.Get("CtrPickTitle");
    public static string CtrSearch => Table.Get("CtrSearch");
    public static string CtrRecent => Table.Get("CtrRecent");
    public static string CtrAllLangs => Table.Get("CtrAllLangs");
    public static string CtrNoMatch => Table.Get("CtrNoMatch");
    public static string CtrStateOff => Table.Get("CtrStateOff");
    public static string CtrStateConnecting => Table.Get("CtrStateConnecting");
    public static string CtrStateLive => Table.Get("CtrStateLive");
    public static string CtrStateStopping => Table.Get("CtrStateStopping");
    public static string CtrStateError => Table.Get("CtrStateError");
    public static string CtrLine(object lang) => Table.Format("CtrLine", ("lang", lang));
    public static string CtrLineConnecting => Table.Get("CtrLineConnecting");
    public static string CtrLineError => Table.Get("CtrLineError");
    public static string CtrSwitching => Table.Get("CtrSwitching");
    public static string CtrDisclose => Table.Get("CtrDisclose");
    /// <summary>
    /// The price reaches the template unformatted as an object. Currency and decimal formatting
    /// must already be applied by the caller or by the template.
    /// </summary>
    public static string CtrPrice(object price) => Table.Format("CtrPrice", ("price", price));
    public static string CtrWhyNoBalance => Table.Get("CtrWhyNoBalance");
    public static string CtrWhyCapReached => Table.Get("CtrWhyCapReached");
    public static string CtrWhyNoCall => Table.Get("CtrWhyNoCall");
    public static string CtrWhyAmbiguous => Table.Get("CtrWhyAmbiguous");
    public static string CtrFailed => Table.Get("CtrFailed");
    public static string CtrUnavailable => Table.Get("CtrUnavailable");
    public static string CtrDone => Table.Get("CtrDone");
    public static string CtrSourceTrunk => Table.Get("CtrSourceTrunk");
    /// <summary>Гостевая линия гида — <c>{lang}</c> — язык линии.</summary>
    public static string CtrLineTrunk(object lang) => Table.Format("CtrLineTrunk", ("lang", lang));
    /// <summary>Бейдж перевода входящих на этот номер — «→ {язык}».</summary>
    public static string CtrIncomingLang(object lang) => Table.Format("CtrIncomingLang", ("lang", lang));
    /// <summary>Бейдж входящих без выбранного языка — «→ язык авто».</summary>
    public static string CtrIncomingAuto => Table.Get("CtrIncomingAuto");
    /// <summary>«Язык входящих звонков» — выбор перевода входящего на этот номер.</summary>
    public static string CtrSetLangTitle => Table.Get("CtrSetLangTitle");
    /// <summary>Строка «как у локации» без своего языка — <c>{lang}</c> — язык локации.</summary>
    public static string CtrSetLangAsLocation(object lang) => Table.Format("CtrSetLangAsLocation", ("lang", lang));
    public static string CtrSetLangHint => Table.Get("CtrSetLangHint");
    public static string CtrSetLangReadOnly => Table.Get("CtrSetLangReadOnly");
    public static string CtrSetLangByAdmin => Table.Get("CtrSetLangByAdmin");
    public static string CtrSetLangFailed => Table.Get("CtrSetLangFailed");
    public static string CtrSetLangSoundHint => Table.Get("CtrSetLangSoundHint");
    /// <summary>
    /// Чип гида в шапке окна. Тултип — <see cref="CtrChipHint"/>.
    /// </summary>
    public static string CtrChip => Table.Get("CtrChip");
    /// <summary>Тултип чипа гида.</summary>
    public static string CtrChipHint(object lang) => Table.Format("CtrChipHint", ("lang", lang));
    public static string CtrChipDetecting => Table.Get("CtrChipDetecting");
    public static string CtrChipConnecting => Table.Get("CtrChipConnecting");
    public static string CtrChipA11yOff => Table.Get("CtrChipA11yOff");
    /// <summary>
    /// The three accessibility variants pair with the visual chip states. The hint and live states
    /// take a language, while the off and error states take none.
    /// </summary>
    public static string CtrChipA11yHint(object lang) => Table.Format("CtrChipA11yHint", ("lang", lang));
    public static string CtrChipA11yLive(object lang) => Table.Format("CtrChipA11yLive", ("lang", lang));
    public static string CtrChipA11yError => Table.Get("CtrChipA11yError");
    /// <summary>Приписка к тултипу чипа про хоткей (<c>{key}</c> — форматированный хоткей).</summary>
    public static string CtrChipHotkey(object key) => Table.Format("CtrChipHotkey", ("key", key));
    public static string CtrSuggestTitle => Table.Get("CtrSuggestTitle");
    public static string CtrSuggestA11y(object lang) => Table.Format("CtrSuggestA11y", ("lang", lang));
    /// <summary>
    /// The preroll pair takes the same "text" placeholder for the translated line and for the
    /// original line. Only the key differs between them.
    /// </summary>
    public static string CtrPrerollText(object text) => Table.Format("CtrPrerollText", ("text", text));
    public static string CtrPrerollOriginal(object text) => Table.Format("CtrPrerollOriginal", ("text", text));

    // --- «Телефон на столе» ---
    public static string DtButton => Table.Get("DtButton");
    /// <summary>Тултип кнопки, устройство привязано — <c>{lang}</c> — язык устройства.</summary>
    public static string DtButtonOn(object lang) => Table.Format("DtButtonOn", ("lang", lang));
    public static string DtTitle => Table.Get("DtTitle");
    public static string DtAsPbx => Table.Get("DtAsPbx");
    public static string DtOff => Table.Get("DtOff");
    public static string DtHint => Table.Get("DtHint");
    public static string DtNotEnabled => Table.Get("DtNotEnabled");
    public static string DtNotEnabledHint => Table.Get("DtNotEnabledHint");
    public static string DtGotIt => Table.Get("DtGotIt");

    // --- «Говорящий гид» ---
    public static string CtrIcTitle => Table.Get("CtrIcTitle");
    public static string CtrIcIntro => Table.Get("CtrIcIntro");
    public static string CtrIcPair => Table.Get("CtrIcPair");
    public static string CtrIcPairHint => Table.Get("CtrIcPairHint");
    public static string CtrIcCode => Table.Get("CtrIcCode");
    public static string CtrIcPaired(object device) => Table.Format("CtrIcPaired", ("device", device));
    public static string CtrIcPeerOffline => Table.Get("CtrIcPeerOffline");
    public static string CtrIcStart => Table.Get("CtrIcStart");
    public static string CtrIcEnd => Table.Get("CtrIcEnd");
    public static string CtrIcConnecting => Table.Get("CtrIcConnecting");
    public static string CtrIcTalk => Table.Get("CtrIcTalk");
    public static string CtrIcTalkHint => Table.Get("CtrIcTalkHint");
    public static string CtrIcListening => Table.Get("CtrIcListening");
    public static string CtrIcPeerTalking => Table.Get("CtrIcPeerTalking");
    public static string CtrIcPeerLang(object lang) => Table.Format("CtrIcPeerLang", ("lang", lang));
    public static string CtrIcPeerLangDetected(object lang) => Table.Format("CtrIcPeerLangDetected", ("lang", lang));
    public static string CtrIcNoPeerLang => Table.Get("CtrIcNoPeerLang");
    public static string CtrIcMe => Table.Get("CtrIcMe");
    public static string CtrIcPeer => Table.Get("CtrIcPeer");
    public static string CtrIcPointTitle => Table.Get("CtrIcPointTitle");
    public static string CtrIcPointPick => Table.Get("CtrIcPointPick");
    public static string CtrIcPointAuto => Table.Get("CtrIcPointAuto");
    public static string CtrIcMicListening => Table.Get("CtrIcMicListening");
    public static string CtrIcMicPlayback => Table.Get("CtrIcMicPlayback");
    public static string CtrIcMicPeer => Table.Get("CtrIcMicPeer");
    public static string CtrIcMicOff => Table.Get("CtrIcMicOff");
    public static string CtrIcDisclosure => Table.Get("CtrIcDisclosure");
    public static string CtrIcWaitPair => Table.Get("CtrIcWaitPair");
    public static string CtrIcPairCode(object code) => Table.Format("CtrIcPairCode", ("code", code));
    public static string CtrIcWhyOff => Table.Get("CtrIcWhyOff");
    public static string CtrIcWhyRegion => Table.Get("CtrIcWhyRegion");

    // --- экран звонка: панель качества ---
    /// <summary>Строка листа и чипа: <c>{score}</c> и <c>{level}</c>.</summary>
    public static string LaQualityLine(object score, object level) => Table.Format("LaQualityLine", ("score", score), ("level", level));
    public static string LaQualityUnstable => Table.Get("LaQualityUnstable");
    public static string LaMeasuring => Table.Get("LaMeasuring");
    /// <summary>Тултип чипа качества.</summary>
    public static string LaQualityA11y(object score, object level) => Table.Format("LaQualityA11y", ("score", score), ("level", level));
    public static string LaQualitySheetNote => Table.Get("LaQualitySheetNote");
    public static string LaQfScore => Table.Get("LaQfScore");
    public static string LaQfRtt => Table.Get("LaQfRtt");
    public static string LaQfConcealed => Table.Get("LaQfConcealed");
    public static string LaQfCodec => Table.Get("LaQfCodec");
    public static string LaQfBitrateIn => Table.Get("LaQfBitrateIn");
    public static string LaQfBitrateOut => Table.Get("LaQfBitrateOut");
    public static string LaQfRoute => Table.Get("LaQfRoute");
    public static string LaQfEncryption => Table.Get("LaQfEncryption");
    /// <summary>Строка битрейта — <c>{n}</c> кбит/с.</summary>
    public static string LaKbps(object n) => Table.Format("LaKbps", ("n", n));
    /// <summary>Значение строки шифрования — <c>{method}</c> — метод шифрования.</summary>
    public static string LaEncrypted(object method) => Table.Format("LaEncrypted", ("method", method));
    public static string LaNotEncrypted => Table.Get("LaNotEncrypted");
    public static string LaNoData => Table.Get("LaNoData");

    // --- экран звонка: skill-чипы ---
    public static string LaChipNoise => Table.Get("LaChipNoise");
    public static string LaChipTranscript => Table.Get("LaChipTranscript");
    public static string LaChipCoach => Table.Get("LaChipCoach");
    /// <summary>
    /// The On and Off variants take the chip's display name, such as the text of LaChipNoise, not a
    /// key.
    /// </summary>
    public static string LaChipStateOn(object name) => Table.Format("LaChipStateOn", ("name", name));
    public static string LaChipStateOff(object name) => Table.Format("LaChipStateOff", ("name", name));
    public static string LaChipNeedsConsent => Table.Get("LaChipNeedsConsent");
    public static string LaChipNoiseSettings => Table.Get("LaChipNoiseSettings");

    // --- экран звонка: транскрипция, подсказки, гость ---
    public static string LaAttaching => Table.Get("LaAttaching");
    public static string LaCatchupPending => Table.Get("LaCatchupPending");
    public static string LaCatchupUnavailable => Table.Get("LaCatchupUnavailable");
    public static string LaErrLaw => Table.Get("LaErrLaw");
    public static string LaErrBudget => Table.Get("LaErrBudget");
    public static string LaErrNoRight => Table.Get("LaErrNoRight");
    public static string LaErrNoCall => Table.Get("LaErrNoCall");
    public static string LaErrFirmware => Table.Get("LaErrFirmware");
    public static string LaErrFailed => Table.Get("LaErrFailed");
    public static string LaTranscriptTitle => Table.Get("LaTranscriptTitle");
    public static string LaSpeakerYou => Table.Get("LaSpeakerYou");
    public static string LaSpeakerGuest => Table.Get("LaSpeakerGuest");
    public static string LaPartial => Table.Get("LaPartial");
    public static string LaCatchupTitle => Table.Get("LaCatchupTitle");
    public static string LaTranscriptEmpty => Table.Get("LaTranscriptEmpty");
    public static string LaJumpLatest => Table.Get("LaJumpLatest");
    public static string LaTranscriptOnlyNow => Table.Get("LaTranscriptOnlyNow");
    public static string LaPausedBudget => Table.Get("LaPausedBudget");
    public static string LaChecklistTitle => Table.Get("LaChecklistTitle");
    /// <summary>Прогресс чеклиста — «{done} из {total}».</summary>
    public static string LaChecklistProgress(object done, object total) => Table.Format("LaChecklistProgress", ("done", done), ("total", total));
    public static string LaTopicUnknown => Table.Get("LaTopicUnknown");
    public static string LaTopicOrder => Table.Get("LaTopicOrder");
    public static string LaTopicReservation => Table.Get("LaTopicReservation");
    public static string LaTopicComplaint => Table.Get("LaTopicComplaint");
    public static string LaTopicQuestion => Table.Get("LaTopicQuestion");
    /// <summary>
    /// Nudge keys are grouped by the topic prefix after "LaNudge": Order, Res, Com and Q match the
    /// LaTopic entries above. LaTopicUnknown has no nudges of its own.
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
    /// The value n is the guest's order count and goes straight into the template. Plural agreement
    /// for Russian counts has to come from the template, since no plural form is chosen here.
    /// </summary>
    public static string LaGuestOrders(object n) => Table.Format("LaGuestOrders", ("n", n));
    public static string LaGuestReservation(object when) => Table.Format("LaGuestReservation", ("when", when));
    public static string LaGuestCallback => Table.Get("LaGuestCallback");

    // --- «Переадресация входящих» ---
    public static string XfTitle => Table.Get("XfTitle");
    public static string XfConfigure => Table.Get("XfConfigure");
    public static string XfEmpty => Table.Get("XfEmpty");
    public static string XfSeparateNote => Table.Get("XfSeparateNote");
    /// <summary>
    /// The count is unformatted. The zero case has its own texts in XfEmpty and XfNotSet, so
    /// callers choose between them rather than passing 0.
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
    /// This method only receives the limit to display. The limit itself is enforced elsewhere and
    /// is not defined in this class.
    /// </summary>
    public static string XfMaxReached(object max) => Table.Format("XfMaxReached", ("max", max));
    public static string XfErrBadNumber => Table.Get("XfErrBadNumber");
    public static string XfErrBadTarget => Table.Get("XfErrBadTarget");
    public static string XfErrSelf => Table.Get("XfErrSelf");
    public static string XfErrExternal => Table.Get("XfErrExternal");
    public static string XfErrSave => Table.Get("XfErrSave");

    // --- «Моя линия» ---
    public static string ClLineTitle => Table.Get("ClLineTitle");
    public static string ClLineOnline => Table.Get("ClLineOnline");
    public static string ClLinePushOnly => Table.Get("ClLinePushOnly");
    public static string ClLineOffline => Table.Get("ClLineOffline");
    public static string ClLineNoPbx => Table.Get("ClLineNoPbx");
    public static string ClPathDirect => Table.Get("ClPathDirect");
    public static string ClPathCloud => Table.Get("ClPathCloud");
    public static string ClPathDirectA11y => Table.Get("ClPathDirectA11y");
    public static string ClPathCloudA11y => Table.Get("ClPathCloudA11y");
    /// <summary>Мини-бейдж входа с сайта — <c>{page}</c> — страница.</summary>
    public static string ClIncomingFromSite(object page) => Table.Format("ClIncomingFromSite", ("page", page));
    /// <summary>Мини-бейдж входа из чата — <c>{page}</c> — страница.</summary>
    public static string ClIncomingFromChat(object page) => Table.Format("ClIncomingFromChat", ("page", page));
    /// <summary>
    /// The placeholder is "branch", unlike the "page" placeholder used by the two site and chat
    /// badges above.
    /// </summary>
    public static string ClIncomingChoice(object branch) => Table.Format("ClIncomingChoice", ("branch", branch));
    public static string ClRecordingHere => Table.Get("ClRecordingHere");
    public static string ClRecordingHereA11y => Table.Get("ClRecordingHereA11y");

    // --- настольные телефоны: привязка, журнал, PIN ---
    public static string DphTitle => Table.Get("DphTitle");
    public static string DphSettingsHint => Table.Get("DphSettingsHint");
    public static string DphIntro => Table.Get("DphIntro");
    public static string DphPhonesTitle => Table.Get("DphPhonesTitle");
    public static string DphNoPhones => Table.Get("DphNoPhones");
    /// <summary>
    /// DphExt takes the extension value, and the Bound texts below take a time that is already
    /// rendered as display text.
    /// </summary>
    public static string DphExt(object ext) => Table.Format("DphExt", ("ext", ext));
    public static string DphBoundDial(object time) => Table.Format("DphBoundDial", ("time", time));
    public static string DphBoundAdmin(object time) => Table.Format("DphBoundAdmin", ("time", time));
    public static string DphBoundOther(object time) => Table.Format("DphBoundOther", ("time", time));
    public static string DphDetach => Table.Get("DphDetach");
    /// <summary>
    /// The confirm title and the result text both take "place", so the same label the caller shows
    /// in the title should appear again after detaching.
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
    /// Min and max are the PIN length bounds shown to the user. They are not checked here, so the
    /// caller must pass the same bounds it validates against.
    /// </summary>
    public static string DphPinHint(object min, object max) => Table.Format("DphPinHint", ("min", min), ("max", max));
    public static string DphPinSet(object time) => Table.Format("DphPinSet", ("time", time));
    public static string DphPinSetByAdmin(object time) => Table.Format("DphPinSetByAdmin", ("time", time));
    public static string DphPinNotSet => Table.Get("DphPinNotSet");
    /// <summary>
    /// The three not-set variants cover a plain state, an open state and a required state. The
    /// caller picks one according to its policy, and none is chosen here.
    /// </summary>
    public static string DphPinNotSetOpen => Table.Get("DphPinNotSetOpen");
    public static string DphPinNotSetRequired => Table.Get("DphPinNotSetRequired");
    public static string DphPinSetAction => Table.Get("DphPinSetAction");
    public static string DphPinChange => Table.Get("DphPinChange");
}
