/*
 * Exposes UI text as static members of the partial class PhoneStrings, each of which resolves a
 * fixed key against Table at the moment it is read. Text without values comes from Table.Get(key).
 * Text that carries a value goes through Table.Format(key, ...) with one (name, value) tuple per
 * placeholder, so each value is handed over together with its placeholder name. The members keep
 * no state of their own, and because they are expression-bodied they repeat the lookup on every
 * read. The section comments only group members by screen, and the members can be called in any
 * order.
 */
namespace VelreVan.Strings;

// Each string is looked up by key in the string table. A value (language,
// price, delay, ...) only ever goes in through a named placeholder.
public static partial class PhoneStrings
{
    // Diagnostics
    public static string DiagCheckReportTitle => Table.Get("DiagCheckReportTitle");

    /// <summary>
    /// Key literals are typed out by hand and match the member names. Renaming a property leaves
    /// its key unchanged, while editing a literal makes the lookup ask the table for a different
    /// entry.
    /// </summary>
    public static string DiagCheckShareChooser => Table.Get("DiagCheckShareChooser");

    public static string DiagCheckIntro => Table.Get("DiagCheckIntro");

    public static string DiagCheckRunning => Table.Get("DiagCheckRunning");

    public static string DiagCheckStart => Table.Get("DiagCheckStart");

    public static string DiagCheckAgain => Table.Get("DiagCheckAgain");

    /// <summary>
    /// The count is typed as object, so an int, long or string is accepted alike, and a value type
    /// is boxed. It is sent under the placeholder name n, so this literal and the entry's
    /// placeholder have to change together. For example, DiagCheckSummaryFail(3) passes the single
    /// pair ("n", 3).
    /// </summary>
    public static string DiagCheckSummaryFail(object n) =>
        Table.Format("DiagCheckSummaryFail", ("n", n));

    /// <summary>
    /// Same shape as DiagCheckSummaryFail and reuses the placeholder name n, but reads its own key.
    /// The fail and warn wording can therefore differ while callers pass the same count value.
    /// </summary>
    public static string DiagCheckSummaryWarn(object n) =>
        Table.Format("DiagCheckSummaryWarn", ("n", n));

    /// <summary>
    /// The summary states without a count are plain properties. Nothing here inspects any numbers,
    /// so choosing between Fail, Warn, Ok and Pending is left to the caller.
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

    // Analytics — status legend and uptime strings
    public static string DiagAnalyticsTitle => Table.Get("DiagAnalyticsTitle");
    /// <summary>
    /// The title and the hint are separate keys, so a screen can show the title alone or both lines
    /// without splitting one string.
    /// </summary>
    public static string DiagAnalyticsNoDataTitle => Table.Get("DiagAnalyticsNoDataTitle");
    public static string DiagAnalyticsNoDataHint => Table.Get("DiagAnalyticsNoDataHint");
    public static string DiagAnalyticsDay => Table.Get("DiagAnalyticsDay");
    public static string DiagAnalyticsWeek => Table.Get("DiagAnalyticsWeek");
    public static string DiagAnalyticsLegendHint => Table.Get("DiagAnalyticsLegendHint");
    /// <summary>
    /// The four legend entries are independent lookups. Mapping a status value to one of them is
    /// done by the caller.
    /// </summary>
    public static string DiagLegendUp => Table.Get("DiagLegendUp");
    public static string DiagLegendDown => Table.Get("DiagLegendDown");
    public static string DiagLegendProgress => Table.Get("DiagLegendProgress");
    public static string DiagLegendNoData => Table.Get("DiagLegendNoData");
    /// <summary>
    /// This key is separate from DiagUptimePct, so a caller with no percentage can show text
    /// without passing any value into a placeholder.
    /// </summary>
    public static string DiagUptimeNoData => Table.Get("DiagUptimeNoData");
    /// <summary>
    /// The percentage is forwarded under pct exactly as given, and no rounding is done here. For
    /// example, DiagUptimePct(99.5) hands over ("pct", 99.5).
    /// </summary>
    public static string DiagUptimePct(object pct) => Table.Format("DiagUptimePct", ("pct", pct));
    public static string DiagAllAccounts => Table.Get("DiagAllAccounts");
    public static string DiagLastDay => Table.Get("DiagLastDay");
    /// <summary>
    /// There are seven weekday keys, one per property from DiagDowMon to DiagDowSun. Mapping a
    /// DayOfWeek to them is the caller's job, and nothing here depends on which day a week starts.
    /// </summary>
    public static string DiagDowMon => Table.Get("DiagDowMon");
    public static string DiagDowTue => Table.Get("DiagDowTue");
    public static string DiagDowWed => Table.Get("DiagDowWed");
    public static string DiagDowThu => Table.Get("DiagDowThu");
    public static string DiagDowFri => Table.Get("DiagDowFri");
    public static string DiagDowSat => Table.Get("DiagDowSat");
    public static string DiagDowSun => Table.Get("DiagDowSun");

    // Interpreter
    public static string CtrMenu => Table.Get("CtrMenu");

    /// <summary>
    /// CtrMenu and CtrTitle read different keys, so the menu entry and the screen heading can be
    /// worded differently.
    /// </summary>
    public static string CtrTitle => Table.Get("CtrTitle");

    public static string CtrIntro => Table.Get("CtrIntro");

    public static string CtrSwitch => Table.Get("CtrSwitch");

    /// <summary>
    /// The on/off actions and the TurningOn/TurningOff labels are four separate lookups. Pairing an
    /// action with its in-progress label happens at the call site.
    /// </summary>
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
    /// Whatever value the caller passes reaches the lang placeholder. No conversion of the language
    /// value happens in this class.
    /// </summary>
    public static string CtrAutoDetected(object lang) => Table.Format("CtrAutoDetected", ("lang", lang));

    public static string CtrPickTitle => Table.Get("CtrPickTitle");

    public static string CtrSearch => Table.Get("CtrSearch");

    public static string CtrRecent => Table.Get("CtrRecent");

    public static string CtrAllLangs => Table.Get("CtrAllLangs");

    public static string CtrNoMatch => Table.Get("CtrNoMatch");

    /// <summary>
    /// The five state labels, from Off to Error, each read their own key. Nothing here ties them to
    /// a state type, so a new state needs both a property and a table entry.
    /// </summary>
    public static string CtrStateOff => Table.Get("CtrStateOff");

    public static string CtrStateConnecting => Table.Get("CtrStateConnecting");

    public static string CtrStateLive => Table.Get("CtrStateLive");

    public static string CtrStateStopping => Table.Get("CtrStateStopping");

    public static string CtrStateError => Table.Get("CtrStateError");

    /// <summary>
    /// CtrLine and CtrLineTrunk both send their value under the name lang. CtrLineConnecting and
    /// CtrLineError need no value.
    /// </summary>
    public static string CtrLine(object lang) => Table.Format("CtrLine", ("lang", lang));

    public static string CtrLineConnecting => Table.Get("CtrLineConnecting");

    public static string CtrLineError => Table.Get("CtrLineError");

    public static string CtrSwitching => Table.Get("CtrSwitching");

    public static string CtrDisclose => Table.Get("CtrDisclose");

    /// <summary>
    /// The price is forwarded untouched under the placeholder price. This class does no currency or
    /// decimal formatting, so a decimal such as 1.5m is passed on as that decimal.
    /// </summary>
    public static string CtrPrice(object price) => Table.Format("CtrPrice", ("price", price));

    /// <summary>
    /// Each CtrWhy property is one reason text. Deciding which reason applies is not done by these
    /// properties.
    /// </summary>
    public static string CtrWhyNoBalance => Table.Get("CtrWhyNoBalance");

    public static string CtrWhyCapReached => Table.Get("CtrWhyCapReached");

    public static string CtrWhyNoCall => Table.Get("CtrWhyNoCall");

    public static string CtrWhyAmbiguous => Table.Get("CtrWhyAmbiguous");

    public static string CtrFailed => Table.Get("CtrFailed");

    public static string CtrUnavailable => Table.Get("CtrUnavailable");

    public static string CtrDone => Table.Get("CtrDone");

    public static string CtrSourceTrunk => Table.Get("CtrSourceTrunk");

    public static string CtrLineTrunk(object lang) => Table.Format("CtrLineTrunk", ("lang", lang));

    public static string CtrIncomingLang(object lang) => Table.Format("CtrIncomingLang", ("lang", lang));

    public static string CtrIncomingAuto => Table.Get("CtrIncomingAuto");

    public static string CtrSetLangTitle => Table.Get("CtrSetLangTitle");

    /// <summary>
    /// Takes lang like the other language lines but reads a different key from CtrIncomingLang. The
    /// same value can therefore appear in different wording.
    /// </summary>
    public static string CtrSetLangAsLocation(object lang) => Table.Format("CtrSetLangAsLocation", ("lang", lang));

    public static string CtrSetLangHint => Table.Get("CtrSetLangHint");

    public static string CtrSetLangReadOnly => Table.Get("CtrSetLangReadOnly");

    public static string CtrSetLangByAdmin => Table.Get("CtrSetLangByAdmin");

    public static string CtrSetLangFailed => Table.Get("CtrSetLangFailed");

    public static string CtrSetLangSoundHint => Table.Get("CtrSetLangSoundHint");

    public static string CtrChip => Table.Get("CtrChip");

    public static string CtrChipHint(object lang) => Table.Format("CtrChipHint", ("lang", lang));

    public static string CtrChipDetecting => Table.Get("CtrChipDetecting");

    public static string CtrChipConnecting => Table.Get("CtrChipConnecting");

    public static string CtrChipA11yOff => Table.Get("CtrChipA11yOff");

    /// <summary>
    /// The A11y variants are separate keys from the visible chip text, so the accessible wording
    /// can differ from the chip label while taking the same lang value.
    /// </summary>
    public static string CtrChipA11yHint(object lang) => Table.Format("CtrChipA11yHint", ("lang", lang));

    public static string CtrChipA11yLive(object lang) => Table.Format("CtrChipA11yLive", ("lang", lang));

    public static string CtrChipA11yError => Table.Get("CtrChipA11yError");

    /// <summary>
    /// Here key is a placeholder name, not a table key. CtrChipHotkey("F2") looks up
    /// "CtrChipHotkey" and passes the pair ("key", "F2").
    /// </summary>
    public static string CtrChipHotkey(object key) => Table.Format("CtrChipHotkey", ("key", key));

    public static string CtrSuggestTitle => Table.Get("CtrSuggestTitle");

    public static string CtrSuggestA11y(object lang) => Table.Format("CtrSuggestA11y", ("lang", lang));

    /// <summary>
    /// CtrPrerollText and CtrPrerollOriginal send their value under the same placeholder name text
    /// while reading different keys.
    /// </summary>
    public static string CtrPrerollText(object text) => Table.Format("CtrPrerollText", ("text", text));

    public static string CtrPrerollOriginal(object text) => Table.Format("CtrPrerollOriginal", ("text", text));

    public static string DtButton => Table.Get("DtButton");

    /// <summary>
    /// DtButtonOn needs a lang value and DtButton does not. Each is a read of its own key.
    /// </summary>
    public static string DtButtonOn(object lang) => Table.Format("DtButtonOn", ("lang", lang));

    public static string DtTitle => Table.Get("DtTitle");

    public static string DtAsPbx => Table.Get("DtAsPbx");

    public static string DtOff => Table.Get("DtOff");

    public static string DtHint => Table.Get("DtHint");

    public static string DtUnavailable => Table.Get("DtUnavailable");

    /// <summary>
    /// Each DtWhy property is one reason line, and the set of reasons is fixed by the members
    /// written here. A new reason needs a new property and a new table entry.
    /// </summary>
    public static string DtWhyFirmware => Table.Get("DtWhyFirmware");

    public static string DtWhyPolicyOff => Table.Get("DtWhyPolicyOff");

    public static string DtWhyCloud => Table.Get("DtWhyCloud");

    public static string DtWhyNoExtension => Table.Get("DtWhyNoExtension");

    public static string DtWhySharedEdge => Table.Get("DtWhySharedEdge");

    public static string DtWhyRole => Table.Get("DtWhyRole");

    public static string DtWhyPerson => Table.Get("DtWhyPerson");

    public static string DtWhyCheck => Table.Get("DtWhyCheck");

    public static string DtGotIt => Table.Get("DtGotIt");

    // Intercom
    public static string CtrIcTitle => Table.Get("CtrIcTitle");

    public static string CtrIcIntro => Table.Get("CtrIcIntro");

    public static string CtrIcPair => Table.Get("CtrIcPair");

    public static string CtrIcPairHint => Table.Get("CtrIcPairHint");

    public static string CtrIcCode => Table.Get("CtrIcCode");

    /// <summary>
    /// The device value is sent under the placeholder device. CtrIcBarOn and CtrIcUnpairConfirm use
    /// the same placeholder name.
    /// </summary>
    public static string CtrIcPaired(object device) => Table.Format("CtrIcPaired", ("device", device));

    public static string CtrIcPeerOffline => Table.Get("CtrIcPeerOffline");

    public static string CtrIcLinkLost => Table.Get("CtrIcLinkLost");

    public static string CtrIcReconnect => Table.Get("CtrIcReconnect");

    public static string CtrIcStart => Table.Get("CtrIcStart");

    public static string CtrIcEnd => Table.Get("CtrIcEnd");

    public static string CtrIcConnecting => Table.Get("CtrIcConnecting");

    public static string CtrIcTalk => Table.Get("CtrIcTalk");

    public static string CtrIcTalkHint => Table.Get("CtrIcTalkHint");

    public static string CtrIcListening => Table.Get("CtrIcListening");

    public static string CtrIcPeerTalking => Table.Get("CtrIcPeerTalking");

    /// <summary>
    /// CtrIcPeerLang and CtrIcPeerLangDetected take the value under the same name lang.
    /// CtrIcNoPeerLang covers the case with no value to pass.
    /// </summary>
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

    /// <summary>
    /// The code is passed as given. An int code loses any leading zeros before it gets here, while
    /// a string such as "0042" is handed over unchanged.
    /// </summary>
    public static string CtrIcPairCode(object code) => Table.Format("CtrIcPairCode", ("code", code));

    public static string CtrIcWhyOff => Table.Get("CtrIcWhyOff");

    public static string CtrIcWhyRegion => Table.Get("CtrIcWhyRegion");

    // Tracker
    public static string CtrTkTitle => Table.Get("CtrTkTitle");

    public static string CtrTkIntro => Table.Get("CtrTkIntro");

    public static string CtrTkCall => Table.Get("CtrTkCall");

    public static string CtrTkColleagues => Table.Get("CtrTkColleagues");

    public static string CtrTkGroups => Table.Get("CtrTkGroups");

    /// <summary>
    /// The count goes in as object. No plural form is chosen here, since one key serves every
    /// count.
    /// </summary>
    public static string CtrTkMembers(object count) => Table.Format("CtrTkMembers", ("count", count));

    public static string CtrTkMyGroup => Table.Get("CtrTkMyGroup");

    public static string CtrTkDial => Table.Get("CtrTkDial");

    public static string CtrTkDialHint => Table.Get("CtrTkDialHint");

    public static string CtrTkDialGo => Table.Get("CtrTkDialGo");

    public static string CtrTkEmpty => Table.Get("CtrTkEmpty");

    public static string CtrTkIncoming(object name) => Table.Format("CtrTkIncoming", ("name", name));

    /// <summary>
    /// Two placeholders are sent as two tuples. For example, CtrTkIncomingGroup("A", "B") passes
    /// ("name", "A") and then ("group", "B").
    /// </summary>
    public static string CtrTkIncomingGroup(object name, object group) => Table.Format("CtrTkIncomingGroup", ("name", name), ("group", group));

    public static string CtrTkAnswer => Table.Get("CtrTkAnswer");

    public static string CtrTkDecline => Table.Get("CtrTkDecline");

    public static string CtrTkWaiting => Table.Get("CtrTkWaiting");

    public static string CtrTkRing => Table.Get("CtrTkRing");

    public static string CtrTkEnd => Table.Get("CtrTkEnd");

    public static string CtrTkLeave => Table.Get("CtrTkLeave");

    public static string CtrTkOnLine => Table.Get("CtrTkOnLine");

    public static string CtrTkOffLine => Table.Get("CtrTkOffLine");

    public static string CtrTkDeclined => Table.Get("CtrTkDeclined");

    /// <summary>
    /// The value goes in under the placeholder name. CtrTkIncoming and CtrTkMicPeer use the same
    /// placeholder name for their single value.
    /// </summary>
    public static string CtrTkFloorBusy(object name) => Table.Format("CtrTkFloorBusy", ("name", name));

    public static string CtrTkModePtt => Table.Get("CtrTkModePtt");

    public static string CtrTkModeHands => Table.Get("CtrTkModeHands");

    public static string CtrTkPttOnly => Table.Get("CtrTkPttOnly");

    public static string CtrTkMicListening => Table.Get("CtrTkMicListening");

    public static string CtrTkMicPeer(object name) => Table.Format("CtrTkMicPeer", ("name", name));

    public static string CtrTkSameLang => Table.Get("CtrTkSameLang");

    public static string CtrTkNoRight => Table.Get("CtrTkNoRight");

    // Tracker errors
    public static string CtrTkErrSelf => Table.Get("CtrTkErrSelf");

    /// <summary>
    /// There is one key per error kind and no mapping between them here. CtrTkErrGeneric is just
    /// another key, and using it for unmatched cases is up to the caller.
    /// </summary>
    public static string CtrTkErrNotStaff => Table.Get("CtrTkErrNotStaff");

    public static string CtrTkErrNotFound => Table.Get("CtrTkErrNotFound");

    public static string CtrTkErrGroupEmpty => Table.Get("CtrTkErrGroupEmpty");

    public static string CtrTkErrGroupBig => Table.Get("CtrTkErrGroupBig");

    public static string CtrTkErrStandBusy => Table.Get("CtrTkErrStandBusy");

    public static string CtrTkErrGone => Table.Get("CtrTkErrGone");

    public static string CtrTkErrUnsupported => Table.Get("CtrTkErrUnsupported");

    public static string CtrTkErrGeneric => Table.Get("CtrTkErrGeneric");

    // Calls on the interpreter
    public static string CtrIcCallMenu => Table.Get("CtrIcCallMenu");

    public static string CtrIcCallStand => Table.Get("CtrIcCallStand");

    /// <summary>
    /// CtrIcCallTalk and CtrIcCallTalkWaiting both take a name. CtrIcCallWaiting needs no value.
    /// </summary>
    public static string CtrIcCallTalk(object name) => Table.Format("CtrIcCallTalk", ("name", name));

    public static string CtrIcCallWaiting => Table.Get("CtrIcCallWaiting");

    public static string CtrIcCallTalkWaiting(object name) => Table.Format("CtrIcCallTalkWaiting", ("name", name));

    public static string CtrIcCallDone => Table.Get("CtrIcCallDone");

    public static string CtrIcCallFailed => Table.Get("CtrIcCallFailed");

    public static string CtrIcCallEnableOwner => Table.Get("CtrIcCallEnableOwner");

    public static string CtrIcCallEnableStaff => Table.Get("CtrIcCallEnableStaff");

    public static string CtrIcCallWhyNotExt => Table.Get("CtrIcCallWhyNotExt");

    public static string CtrIcCallWhyNoRight => Table.Get("CtrIcCallWhyNoRight");

    /// <summary>
    /// The value is forwarded under place. CtrIcPointTitle, which takes no place, reads a separate
    /// key.
    /// </summary>
    public static string CtrIcPointTitleAt(object place) => Table.Format("CtrIcPointTitleAt", ("place", place));

    public static string CtrIcIdle => Table.Get("CtrIcIdle");

    public static string CtrIcIdleHint => Table.Get("CtrIcIdleHint");

    public static string CtrIcOtherLang => Table.Get("CtrIcOtherLang");

    public static string CtrIcYourLang(object lang) => Table.Format("CtrIcYourLang", ("lang", lang));

    public static string CtrIcYourLangAuto => Table.Get("CtrIcYourLangAuto");

    public static string CtrIcPointArmed => Table.Get("CtrIcPointArmed");

    /// <summary>
    /// The value is sent under the placeholder talk. CtrIcPointFarHint uses the same name, so both
    /// hints can be filled from one value.
    /// </summary>
    public static string CtrIcPointTouchHint(object talk) => Table.Format("CtrIcPointTouchHint", ("talk", talk));

    public static string CtrIcPointFarHint(object talk) => Table.Format("CtrIcPointFarHint", ("talk", talk));

    public static string CtrIcPointCalibrating => Table.Get("CtrIcPointCalibrating");

    public static string CtrIcVolumeUp => Table.Get("CtrIcVolumeUp");

    public static string CtrIcVolumeDown => Table.Get("CtrIcVolumeDown");

    public static string CtrIcVolumeRaise => Table.Get("CtrIcVolumeRaise");

    public static string CtrIcShowCode => Table.Get("CtrIcShowCode");

    public static string CtrIcPointIntro => Table.Get("CtrIcPointIntro");

    /// <summary>
    /// The value goes in untouched, so a TimeSpan, a number or a ready string reaches the table as
    /// passed. No unit conversion happens here.
    /// </summary>
    public static string CtrIcCodeTtl(object time) => Table.Format("CtrIcCodeTtl", ("time", time));

    public static string CtrIcNewCode => Table.Get("CtrIcNewCode");

    public static string CtrIcService => Table.Get("CtrIcService");

    public static string CtrIcServiceA11y => Table.Get("CtrIcServiceA11y");

    public static string CtrIcServiceBack => Table.Get("CtrIcServiceBack");

    public static string CtrIcListenMode => Table.Get("CtrIcListenMode");

    public static string CtrIcListenNear => Table.Get("CtrIcListenNear");

    public static string CtrIcListenTouch => Table.Get("CtrIcListenTouch");

    public static string CtrIcListenAll => Table.Get("CtrIcListenAll");

    public static string CtrIcDefaultVolume => Table.Get("CtrIcDefaultVolume");

    /// <summary>
    /// The value is passed raw. A caller passing -3 sends ("db", -3), and the sign is not changed.
    /// </summary>
    public static string CtrIcVolumeDb(object db) => Table.Format("CtrIcVolumeDb", ("db", db));

    public static string CtrIcLock => Table.Get("CtrIcLock");

    public static string CtrIcUnlock => Table.Get("CtrIcUnlock");

    public static string CtrIcLocked => Table.Get("CtrIcLocked");

    public static string CtrIcLockKiosk => Table.Get("CtrIcLockKiosk");

    public static string CtrIcLockAndroidHint => Table.Get("CtrIcLockAndroidHint");

    public static string CtrIcLockIosHint => Table.Get("CtrIcLockIosHint");

    public static string CtrIcLockIosOn => Table.Get("CtrIcLockIosOn");

    public static string CtrIcLockDesktopHint => Table.Get("CtrIcLockDesktopHint");

    public static string CtrIcLockWebHint => Table.Get("CtrIcLockWebHint");

    public static string CtrIcFullscreen => Table.Get("CtrIcFullscreen");

    public static string CtrIcFullscreenExit => Table.Get("CtrIcFullscreenExit");

    public static string CtrIcLeave => Table.Get("CtrIcLeave");

    public static string CtrIcLeaveConfirm => Table.Get("CtrIcLeaveConfirm");

    public static string CtrIcLeaveYes => Table.Get("CtrIcLeaveYes");

    public static string CtrIcCancel => Table.Get("CtrIcCancel");

    public static string CtrIcPinSet => Table.Get("CtrIcPinSet");

    public static string CtrIcPinSetHint => Table.Get("CtrIcPinSetHint");

    public static string CtrIcPinRepeat => Table.Get("CtrIcPinRepeat");

    public static string CtrIcPinMismatch => Table.Get("CtrIcPinMismatch");

    public static string CtrIcPinShort => Table.Get("CtrIcPinShort");

    public static string CtrIcPinEnter => Table.Get("CtrIcPinEnter");

    /// <summary>
    /// The count is forwarded under count. Nothing here limits or checks it, so zero or a negative
    /// number passes through unchanged.
    /// </summary>
    public static string CtrIcPinWrong(object count) => Table.Format("CtrIcPinWrong", ("count", count));

    /// <summary>
    /// The value goes in under sec with no rounding. A value of 30 is handed over as ("sec", 30).
    /// </summary>
    public static string CtrIcPinPause(object sec) => Table.Format("CtrIcPinPause", ("sec", sec));

    public static string CtrIcPinForgot => Table.Get("CtrIcPinForgot");

    public static string CtrIcPinForgotPinned => Table.Get("CtrIcPinForgotPinned");

    public static string CtrIcPinOk => Table.Get("CtrIcPinOk");

    public static string CtrIcUnlockedByUnpair => Table.Get("CtrIcUnlockedByUnpair");

    public static string CtrIcUnpinManual => Table.Get("CtrIcUnpinManual");

    public static string CtrIcBarOn(object device) => Table.Format("CtrIcBarOn", ("device", device));

    public static string CtrIcBarBack => Table.Get("CtrIcBarBack");

    public static string CtrIcBarOff => Table.Get("CtrIcBarOff");

    /// <summary>
    /// The value is forwarded under min with no unit conversion, so a caller holding seconds must
    /// convert before calling.
    /// </summary>
    public static string CtrIcAutoOff(object min) => Table.Format("CtrIcAutoOff", ("min", min));

    public static string CtrIcMicNeeded => Table.Get("CtrIcMicNeeded");

    public static string CtrIcUnpair => Table.Get("CtrIcUnpair");

    /// <summary>
    /// Reads a different key from CtrIcPaired while taking the device under the same placeholder
    /// name.
    /// </summary>
    public static string CtrIcUnpairConfirm(object device) => Table.Format("CtrIcUnpairConfirm", ("device", device));

    // Call-quality line
    public static string LaQualityLine(object score, object level)
        => Table.Format("LaQualityLine", ("score", score), ("level", level));

    /// <summary>
    /// LaQualityUnstable and LaMeasuring take no values. A caller without a score and level can
    /// read one of them and does not need LaQualityLine.
    /// </summary>
    public static string LaQualityUnstable => Table.Get("LaQualityUnstable");

    public static string LaMeasuring => Table.Get("LaMeasuring");
}
