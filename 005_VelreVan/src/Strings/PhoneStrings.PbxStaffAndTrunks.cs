/*
 * Turns fixed keys into display text. Each member hands its key to Table: plain texts go through
 * Table.Get, and texts with blanks go through Table.Format, which receives named values. Nothing
 * is stored in the class, so each property read and each method call asks Table again, and the
 * result follows whatever Table holds at that moment. The class is partial, so these members sit
 * beside the other PhoneStrings members under one class name.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    // ─── Место расширений и номеров ───────────────────────────────────────
    public static string PmNothingFound => Table.Get("PmNothingFound");
    public static string PmDangerZone => Table.Get("PmDangerZone");
    /// <summary>
    /// The PmWhy members are fetched one by one and share no logic. Choosing which of them to show
    /// is left to the caller. Adding another one means a new member here plus a matching key
    /// wherever Table.Get looks it up.
    /// </summary>
    public static string PmWhyTitle => Table.Get("PmWhyTitle");
    public static string PmWhyReadOnly => Table.Get("PmWhyReadOnly");
    public static string PmWhyOwnerOnly => Table.Get("PmWhyOwnerOnly");
    public static string PmWhyStaffList => Table.Get("PmWhyStaffList");
    public static string PmWhySuspended => Table.Get("PmWhySuspended");
    public static string PmWhyNotDedicated => Table.Get("PmWhyNotDedicated");
    public static string PmWhyFirmware => Table.Get("PmWhyFirmware");
    public static string PmWhyWebOnly => Table.Get("PmWhyWebOnly");
    public static string PmWhyComplexRule => Table.Get("PmWhyComplexRule");
    public static string PmWhyLaw => Table.Get("PmWhyLaw");
    public static string PmWhyBusy => Table.Get("PmWhyBusy");
    public static string PmWhyNoOwnExtension => Table.Get("PmWhyNoOwnExtension");
    public static string PmWhyUnknown => Table.Get("PmWhyUnknown");
    public static string PmWhyNotApp => Table.Get("PmWhyNotApp");
    /// <summary>
    /// The compiler forbids two members of the same name across all parts of a partial class. Each
    /// key here repeats its member's name, so a duplicate key among members that follow this scheme
    /// shows up as a build error, not a silent clash.
    /// </summary>
    public static string PmStaffTitle => Table.Get("PmStaffTitle");
    public static string PmStaffSearch => Table.Get("PmStaffSearch");
    public static string PmFilterAll => Table.Get("PmFilterAll");
    public static string PmFilterProblem => Table.Get("PmFilterProblem");
    public static string PmFilterOffline => Table.Get("PmFilterOffline");
    public static string PmFilterNoPhone => Table.Get("PmFilterNoPhone");
    public static string PmStaffAdd => Table.Get("PmStaffAdd");
    public static string PmStaffEmpty => Table.Get("PmStaffEmpty");
    /// <summary>
    /// Unlike the getters, the methods take parameters typed object, so any value can be passed,
    /// with value types boxed. How the value becomes text is left to Table.Format. PmStaffPerson(x)
    /// sends the single pair ("name", x).
    /// </summary>
    public static string PmStaffPerson(object name) => Table.Format("PmStaffPerson", ("name", name));
    public static string PmStaffNotLinked => Table.Get("PmStaffNotLinked");
    public static string PmStaffAddTitle => Table.Get("PmStaffAddTitle");
    public static string PmAddWho => Table.Get("PmAddWho");
    public static string PmKindApp => Table.Get("PmKindApp");
    public static string PmKindExternal => Table.Get("PmKindExternal");
    public static string PmFieldExtension => Table.Get("PmFieldExtension");
    public static string PmFieldExtensionHint => Table.Get("PmFieldExtensionHint");
    public static string PmFieldPerson => Table.Get("PmFieldPerson");
    public static string PmFieldPersonNone => Table.Get("PmFieldPersonNone");
    public static string PmFieldViaTrunk => Table.Get("PmFieldViaTrunk");
    public static string PmAddCreate => Table.Get("PmAddCreate");
    public static string PmAddHow => Table.Get("PmAddHow");
    public static string PmHowInvite => Table.Get("PmHowInvite");
    public static string PmHowInviteHint => Table.Get("PmHowInviteHint");
    public static string PmFieldEmail => Table.Get("PmFieldEmail");
    public static string PmInviteSend => Table.Get("PmInviteSend");
    public static string PmInviteWaiting => Table.Get("PmInviteWaiting");
    public static string PmHowSelf => Table.Get("PmHowSelf");
    public static string PmHowSelfHint => Table.Get("PmHowSelfHint");
    public static string PmHowSelfOff => Table.Get("PmHowSelfOff");
    public static string PmHowDesk => Table.Get("PmHowDesk");
    public static string PmDeskPassword => Table.Get("PmDeskPassword");
    public static string PmDeskShownOnce => Table.Get("PmDeskShownOnce");
    /// <summary>
    /// PmStateOnline(3) passes the pair ("n", 3). The tuple's first element is the placeholder
    /// name, as with the {time} in the PmStateOfflineSince summary, so it must stay spelled as the
    /// table text expects.
    /// </summary>
    public static string PmStateOnline(object n) => Table.Format("PmStateOnline", ("n", n));
    public static string PmStateDnd => Table.Get("PmStateDnd");
    /// <summary>«не в сети · был {time}» — строка статуса при отключенном приложении.</summary>
    public static string PmStateOfflineSince(object time) => Table.Format("PmStateOfflineSince", ("time", time));
    /// <summary>«отключено» — расширение отключено и не в сети: пара к
    /// <see cref="PmStateOfflineSince"/>, чтобы строка статуса не врала «не в сети».</summary>
    public static string PmStateDisabled => Table.Get("PmStateDisabled");
    public static string PmCardConnectMore => Table.Get("PmCardConnectMore");
    public static string PmCardRings => Table.Get("PmCardRings");
    public static string PmRingAll => Table.Get("PmRingAll");
    public static string PmRingThisPhone => Table.Get("PmRingThisPhone");
    public static string PmForwardNone => Table.Get("PmForwardNone");
    /// <summary>
    /// PmForwardTo takes the number as object, so a caller can pass a string or a numeric value.
    /// Table.Format receives it unchanged, together with the name "number".
    /// </summary>
    public static string PmForwardTo(object number) => Table.Format("PmForwardTo", ("number", number));
    /// <summary>«Маршруты и графики — на сайте: они собирают звонки в целые конструкции,
    /// а не в одну строку. Что куда звонит — внизу.»</summary>
    public static string PmScheduleWeb => Table.Get("PmScheduleWeb");
    public static string PmCardTranslate => Table.Get("PmCardTranslate");
    public static string PmTrCanPersonal => Table.Get("PmTrCanPersonal");
    public static string PmTrCanRole => Table.Get("PmTrCanRole");
    public static string PmTrCanAll => Table.Get("PmTrCanAll");
    public static string PmTrCannot => Table.Get("PmTrCannot");
    public static string PmCardAccess => Table.Get("PmCardAccess");
    public static string PmNewPassword => Table.Get("PmNewPassword");
    public static string PmNewPasswordDone => Table.Get("PmNewPasswordDone");
    /// <summary>«Выключить» — первая ступень убирания: обратимо, из-за неё одной
    /// окно распада (<see cref="PmDangerZone"/>) не открывают.</summary>
    public static string PmDisableReversible => Table.Get("PmDisableReversible");
    /// <summary>«Включить обратно» — ручка у уже выключенного.</summary>
    public static string PmEnableBack => Table.Get("PmEnableBack");
    /// <summary>«Стереть окончательно» — вторая ступень: необратимое, за
    /// подтверждением набором (как имя папки при уборке).</summary>
    public static string PmDeleteForever => Table.Get("PmDeleteForever");
    public static string PmCardCalls => Table.Get("PmCardCalls");
    public static string PmRename => Table.Get("PmRename");
    public static string PmStaffFireWeb => Table.Get("PmStaffFireWeb");
    public static string PmDevPhoneSays => Table.Get("PmDevPhoneSays");
    public static string PmDevPbxSees => Table.Get("PmDevPbxSees");
    public static string PmDevVerdict => Table.Get("PmDevVerdict");
    public static string PmDevRegistered => Table.Get("PmDevRegistered");
    public static string PmDevNotRegistered => Table.Get("PmDevNotRegistered");
    /// <summary>
    /// PmDevLastSeen uses the same placeholder name, time, as PmStateOfflineSince but reads its own
    /// key, so the two texts can change independently.
    /// </summary>
    public static string PmDevLastSeen(object time) => Table.Format("PmDevLastSeen", ("time", time));
    public static string PmDevPush => Table.Get("PmDevPush");
    public static string PmDevPushOk => Table.Get("PmDevPushOk");
    public static string PmDevPushNo => Table.Get("PmDevPushNo");
    public static string PmDevWake => Table.Get("PmDevWake");
    public static string PmDevWakeVerified => Table.Get("PmDevWakeVerified");
    public static string PmDevWakeUnverified => Table.Get("PmDevWakeUnverified");
    public static string PmDevWakeNotWaking => Table.Get("PmDevWakeNotWaking");
    public static string PmDevWakeSilentIos => Table.Get("PmDevWakeSilentIos");
    public static string PmDevWakeOff => Table.Get("PmDevWakeOff");
    public static string PmDevWakeUnsupported => Table.Get("PmDevWakeUnsupported");
    /// <summary>
    /// These three age methods differ only in their key. Each sends one ("age", age) pair, so a
    /// caller picks the wording by which method it calls, not by an argument.
    /// </summary>
    public static string PmDevWakeByProbe(object age) => Table.Format("PmDevWakeByProbe", ("age", age));
    public static string PmDevWakeByCall(object age) => Table.Format("PmDevWakeByCall", ("age", age));
    public static string PmDevWakeLastOk(object age) => Table.Format("PmDevWakeLastOk", ("age", age));
    public static string PmDevWakePending => Table.Get("PmDevWakePending");
    public static string PmDevWakeNever => Table.Get("PmDevWakeNever");
    /// <summary>
    /// PmDevWakeMisses(0) formats like any other count: the method has no branch on n, so any
    /// special wording for zero or one would have to come from the table text.
    /// </summary>
    public static string PmDevWakeMisses(object n) => Table.Format("PmDevWakeMisses", ("n", n));
    public static string PmDevWakeFixAndroid => Table.Get("PmDevWakeFixAndroid");
    public static string PmDevWakeFixIos => Table.Get("PmDevWakeFixIos");
    public static string PmDevWakeFixOff => Table.Get("PmDevWakeFixOff");
    public static string PmDevWakeFixUpdate => Table.Get("PmDevWakeFixUpdate");
    public static string PmDevPermissions => Table.Get("PmDevPermissions");
    public static string PmDevPermMic => Table.Get("PmDevPermMic");
    public static string PmDevPermNotify => Table.Get("PmDevPermNotify");
    public static string PmDevPermBackground => Table.Get("PmDevPermBackground");
    /// <summary>
    /// PmDevNetwork passes its single argument under the placeholder name type, with no conversion
    /// here.
    /// </summary>
    public static string PmDevNetwork(object type) => Table.Format("PmDevNetwork", ("type", type));
    public static string PmDevStability => Table.Get("PmDevStability");
    public static string PmDevStable => Table.Get("PmDevStable");
    /// <summary>
    /// PmDevDrops is one of the four two-value members in this file: PmDevDrops(4, s) sends ("n",
    /// 4) and then ("side", s). Since side is an object, it can itself be a string fetched from
    /// another member such as PmDevSidePhone, giving a sentence built from two lookups.
    /// </summary>
    public static string PmDevDrops(object n, object side) => Table.Format("PmDevDrops", ("n", n), ("side", side));
    public static string PmDevSidePhone => Table.Get("PmDevSidePhone");
    public static string PmDevSideNetwork => Table.Get("PmDevSideNetwork");
    public static string PmDevSidePbx => Table.Get("PmDevSidePbx");
    public static string PmDevRuns => Table.Get("PmDevRuns");
    public static string PmDevCheck => Table.Get("PmDevCheck");
    public static string PmDevCheckHint => Table.Get("PmDevCheckHint");
    public static string PmDevWaiting => Table.Get("PmDevWaiting");
    public static string PmDevEmpty => Table.Get("PmDevEmpty");
    public static string PmDevTimeout => Table.Get("PmDevTimeout");
    public static string PmDevDisconnect => Table.Get("PmDevDisconnect");
    public static string PmDevHealthOk => Table.Get("PmDevHealthOk");
    public static string PmDevHealthDegraded => Table.Get("PmDevHealthDegraded");
    public static string PmDevHealthBroken => Table.Get("PmDevHealthBroken");
    public static string PmRegHistory => Table.Get("PmRegHistory");
    public static string PmRegLost => Table.Get("PmRegLost");
    /// <summary>
    /// PmRefusedReason passes on whatever reason object it receives. There is no null check here,
    /// so what a null reason produces rests with Table.Format.
    /// </summary>
    public static string PmRefusedReason(object reason) => Table.Format("PmRefusedReason", ("reason", reason));
    public static string PmTranslateRightTitle => Table.Get("PmTranslateRightTitle");
    public static string PmTrModeRole => Table.Get("PmTrModeRole");
    public static string PmTrModeAllow => Table.Get("PmTrModeAllow");
    public static string PmTrModeDeny => Table.Get("PmTrModeDeny");
    public static string PmTrModeLocation => Table.Get("PmTrModeLocation");
    public static string PmTrLanguage => Table.Get("PmTrLanguage");
    public static string PmTrResult => Table.Get("PmTrResult");
    public static string PmTrPolicyLink => Table.Get("PmTrPolicyLink");
    /// <summary>
    /// The call is split over two lines only for width. ext and name are sent in parameter order,
    /// each under its own placeholder name.
    /// </summary>
    public static string PmDelStaffTitle(object ext, object name) =>
        Table.Format("PmDelStaffTitle", ("ext", ext), ("name", name));
    public static string PmDelWhatHappens => Table.Get("PmDelWhatHappens");
    public static string PmDelPhonesStop(object n) => Table.Format("PmDelPhonesStop", ("n", n));
    public static string PmDelLeavesGroup(object name) => Table.Format("PmDelLeavesGroup", ("name", name));
    public static string PmDelNumberFreed(object ext) => Table.Format("PmDelNumberFreed", ("ext", ext));
    public static string PmDelPersonStays => Table.Get("PmDelPersonStays");
    public static string PmDelOwnNumber => Table.Get("PmDelOwnNumber");
    public static string PmDelLastOne => Table.Get("PmDelLastOne");
    public static string PmDelUsedIn(object ext) => Table.Format("PmDelUsedIn", ("ext", ext));
    public static string PmDelUsedRule(object name) => Table.Format("PmDelUsedRule", ("name", name));
    public static string PmDelUsedGroup(object name) => Table.Format("PmDelUsedGroup", ("name", name));
    public static string PmDelRemoveAndDelete => Table.Get("PmDelRemoveAndDelete");
    /// <summary>
    /// The PmDel members mix getters and formatters. Counts go under n, extensions under ext and
    /// names under name, so a caller must pick the method that matches the value it holds; for
    /// example, PmDelRulesOff(2) sends ("n", 2).
    /// </summary>
    public static string PmDelRulesOff(object n) => Table.Format("PmDelRulesOff", ("n", n));
    public static string PmDelDone(object ext) => Table.Format("PmDelDone", ("ext", ext));
    public static string PmDisabledDone(object ext) => Table.Format("PmDisabledDone", ("ext", ext));
    /// <summary>
    /// From here on the members follow the same two patterns and only the key prefixes change. The
    /// class groups nothing beyond source order.
    /// </summary>
    public static string PmTrunksTitle => Table.Get("PmTrunksTitle");
    public static string PmTrkRegistered => Table.Get("PmTrkRegistered");
    public static string PmTrkNotChecked => Table.Get("PmTrkNotChecked");
    public static string PmTrkSwitchedOff => Table.Get("PmTrkSwitchedOff");
    public static string PmTrkIpAccess => Table.Get("PmTrkIpAccess");
    /// <summary>
    /// PmTrkCallsNow(2, 30) sends ("n", 2) and ("max", 30). The method does not compare the two, so
    /// an n above max is passed through as is.
    /// </summary>
    public static string PmTrkCallsNow(object n, object max) => Table.Format("PmTrkCallsNow", ("n", n), ("max", max));
    public static string PmTrkEmpty => Table.Get("PmTrkEmpty");
    public static string PmTrkErrAuth => Table.Get("PmTrkErrAuth");
    public static string PmTrkErrForbidden => Table.Get("PmTrkErrForbidden");
    public static string PmTrkErrNotFound => Table.Get("PmTrkErrNotFound");
    public static string PmTrkErrTimeout => Table.Get("PmTrkErrTimeout");
    public static string PmTrkErrTemporary => Table.Get("PmTrkErrTemporary");
    /// <summary>
    /// PmTrkErrCode sends its value under the name code. It is the only formatter in this run of
    /// PmTrkErr members; the rest are fixed getters.
    /// </summary>
    public static string PmTrkErrCode(object code) => Table.Format("PmTrkErrCode", ("code", code));
    public static string PmTrkErrStopped => Table.Get("PmTrkErrStopped");
    public static string PmTrkState => Table.Get("PmTrkState");
    /// <summary>
    /// PmTrkLastRefusal sends reason first and time second. Where each lands in the final sentence
    /// depends on where the table text places {reason} and {time}, not on the argument order.
    /// </summary>
    public static string PmTrkLastRefusal(object reason, object time) =>
        Table.Format("PmTrkLastRefusal", ("reason", reason), ("time", time));
    public static string PmTrkRetryReg => Table.Get("PmTrkRetryReg");
    public static string PmTrkProbe => Table.Get("PmTrkProbe");
    public static string PmTrkProbeOk => Table.Get("PmTrkProbeOk");
    public static string PmTrkFixServer => Table.Get("PmTrkFixServer");
    public static string PmTrkTestCall => Table.Get("PmTrkTestCall");
    public static string PmTrkInboundFrom => Table.Get("PmTrkInboundFrom");
    public static string PmTrkOutboundVia => Table.Get("PmTrkOutboundVia");
    public static string PmTrkOutDefault => Table.Get("PmTrkOutDefault");
    public static string PmTrkOutInRules(object n) => Table.Format("PmTrkOutInRules", ("n", n));
    public static string PmTrkOutNone => Table.Get("PmTrkOutNone");
    public static string PmTrkAutoTranslate => Table.Get("PmTrkAutoTranslate");
    public static string PmTrkCallerLang => Table.Get("PmTrkCallerLang");
    public static string PmTrkCredentials => Table.Get("PmTrkCredentials");
    /// <summary>
    /// PmTrkLoginSaved inserts the login value it is given under the name login, without checking
    /// or altering it here.
    /// </summary>
    public static string PmTrkLoginSaved(object login) => Table.Format("PmTrkLoginSaved", ("login", login));
    public static string PmTrkSupportReport => Table.Get("PmTrkSupportReport");
    public static string PmTrkSwitchOffRev => Table.Get("PmTrkSwitchOffRev");
    public static string PmTrkSwitchOn => Table.Get("PmTrkSwitchOn");
    public static string PmTrkFilteredBy(object name) => Table.Format("PmTrkFilteredBy", ("name", name));
    public static string PmTrunkEditTitle => Table.Get("PmTrunkEditTitle");
    public static string PmTrkFRegister => Table.Get("PmTrkFRegister");
    public static string PmTrkFPort => Table.Get("PmTrkFPort");
    public static string PmTrkFTransport => Table.Get("PmTrkFTransport");
    public static string PmTrkFProxy => Table.Get("PmTrkFProxy");
    public static string PmTrkFFromDomain => Table.Get("PmTrkFFromDomain");
    public static string PmTrkFFromUser => Table.Get("PmTrkFFromUser");
    public static string PmTrkFAuthUser => Table.Get("PmTrkFAuthUser");
    public static string PmTrkFEncryption => Table.Get("PmTrkFEncryption");
    public static string PmTrkFMaxCalls => Table.Get("PmTrkFMaxCalls");
    public static string PmTrkCidRules => Table.Get("PmTrkCidRules");
    public static string PmTrkAllowedIps => Table.Get("PmTrkAllowedIps");
    public static string PmTrkDidSource => Table.Get("PmTrkDidSource");
    public static string PmTrkViewOnlyWeb => Table.Get("PmTrkViewOnlyWeb");
    /// <summary>
    /// None of the PmPwd members takes an argument, so their texts are fixed per lookup and carry
    /// no value from the caller.
    /// </summary>
    public static string PmPwdSaved => Table.Get("PmPwdSaved");
    public static string PmPwdReplace => Table.Get("PmPwdReplace");
    public static string PmPwdShow => Table.Get("PmPwdShow");
    public static string PmPwdHide => Table.Get("PmPwdHide");
    public static string PmPwdNotShown => Table.Get("PmPwdNotShown");
    public static string PmPwdErased => Table.Get("PmPwdErased");
    public static string PmTrunkAddTitle => Table.Get("PmTrunkAddTitle");
    public static string PmTrkStepProvider => Table.Get("PmTrkStepProvider");
    public static string PmTrkStepData => Table.Get("PmTrkStepData");
    public static string PmTrkStepCheck => Table.Get("PmTrkStepCheck");
    public static string PmTrkCountry => Table.Get("PmTrkCountry");
    public static string PmTrkSearchProvider => Table.Get("PmTrkSearchProvider");
    public static string PmTrkOtherProvider => Table.Get("PmTrkOtherProvider");
    public static string PmTrkGuide => Table.Get("PmTrkGuide");
    public static string PmTrkIpTitle => Table.Get("PmTrkIpTitle");
    public static string PmTrkIpHint => Table.Get("PmTrkIpHint");
    public static string PmTrkPbxAddress => Table.Get("PmTrkPbxAddress");
    public static string PmTrkWaitReport => Table.Get("PmTrkWaitReport");
    public static string PmTrkFixData => Table.Get("PmTrkFixData");
    public static string PmTrkIpNotAllowed => Table.Get("PmTrkIpNotAllowed");
    public static string PmTrkLeftSaved => Table.Get("PmTrkLeftSaved");
    public static string PmTrkAddNumber => Table.Get("PmTrkAddNumber");
    public static string PmTrkWhereInbound => Table.Get("PmTrkWhereInbound");
    public static string PmTrkConnected => Table.Get("PmTrkConnected");
    public static string PmTrunkNumbersTitle => Table.Get("PmTrunkNumbersTitle");
    public static string PmNumLabel => Table.Get("PmNumLabel");
    public static string PmNumEnabled => Table.Get("PmNumEnabled");
    public static string PmNumLanguage => Table.Get("PmNumLanguage");
    public static string PmNumAdd => Table.Get("PmNumAdd");
    public static string PmNumFound => Table.Get("PmNumFound");
    public static string PmNumConfirm => Table.Get("PmNumConfirm");
    public static string PmNumIgnore => Table.Get("PmNumIgnore");
    /// <summary>
    /// PmNumGoesTo takes target as object, so a caller can pass a ready string or any other value.
    /// It is sent as the pair ("target", target).
    /// </summary>
    public static string PmNumGoesTo(object target) => Table.Format("PmNumGoesTo", ("target", target));
    public static string PmNumUnrouted => Table.Get("PmNumUnrouted");
    public static string PmNumEmpty => Table.Get("PmNumEmpty");
    public static string PmTrunkDiagTitle => Table.Get("PmTrunkDiagTitle");
    public static string PmTrkDiagCollect => Table.Get("PmTrkDiagCollect");
    public static string PmTrkDiagCollecting => Table.Get("PmTrkDiagCollecting");
    public static string PmTrkDiagFound => Table.Get("PmTrkDiagFound");
    public static string PmTrkDiagNothing => Table.Get("PmTrkDiagNothing");
    public static string PmTrkDiagShare => Table.Get("PmTrkDiagShare");
    public static string PmTrkDiagNoPassword => Table.Get("PmTrkDiagNoPassword");
    /// <summary>
    /// PmDelStaffTitle takes ext and name, but PmDelTrunkTitle takes only name, so trunk deletion
    /// titles are built from a single value.
    /// </summary>
    public static string PmDelTrunkTitle(object name) => Table.Format("PmDelTrunkTitle", ("name", name));
    public static string PmDelTrunkNumbers => Table.Get("PmDelTrunkNumbers");
    public static string PmDelTrunkCalls(object n) => Table.Format("PmDelTrunkCalls", ("n", n));
    public static string PmDelTrunkOnly => Table.Get("PmDelTrunkOnly");
    public static string PmDelTrunkRuleOff(object name) => Table.Format("PmDelTrunkRuleOff", ("name", name));
    public static string PmDelTrunkRuleNoCond(object name) => Table.Format("PmDelTrunkRuleNoCond", ("name", name));
    public static string PmDelTrunkOutWithout => Table.Get("PmDelTrunkOutWithout");
    public static string PmDelTrunkConnOf(object name) => Table.Format("PmDelTrunkConnOf", ("name", name));
    public static string PmDelTrunkDone(object name) => Table.Format("PmDelTrunkDone", ("name", name));
    public static string PmTrkSwitchedOffDone => Table.Get("PmTrkSwitchedOffDone");
    public static string PmRoutesTitle => Table.Get("PmRoutesTitle");
    public static string PmRtTabInbound => Table.Get("PmRtTabInbound");
    public static string PmRtTabOutbound => Table.Get("PmRtTabOutbound");
    /// <summary>
    /// PmRtNoAnswerThen sends a single ("fallback", value) pair. Because any object is accepted,
    /// the value can itself be text from another getter, such as PmRtThenForward or PmRtThenHangup.
    /// </summary>
    public static string PmRtNoAnswerThen(object fallback) => Table.Format("PmRtNoAnswerThen", ("fallback", fallback));
    public static string PmRtComplex => Table.Get("PmRtComplex");
    public static string PmRtKindConditions => Table.Get("PmRtKindConditions");
    public static string PmRtKindCallerPrefix => Table.Get("PmRtKindCallerPrefix");
    public static string PmRtKindClient => Table.Get("PmRtKindClient");
    public static string PmRtKindBot => Table.Get("PmRtKindBot");
    public static string PmRtKindSecretary => Table.Get("PmRtKindSecretary");
    public static string PmRtKindIvr => Table.Get("PmRtKindIvr");
    public static string PmRtKindDispatch => Table.Get("PmRtKindDispatch");
    public static string PmRtQWho => Table.Get("PmRtQWho");
    public static string PmRtWhoStaff => Table.Get("PmRtWhoStaff");
    public static string PmRtWhoGroup => Table.Get("PmRtWhoGroup");
    public static string PmRtWhoAll => Table.Get("PmRtWhoAll");
    public static string PmRtWhoVoicemail => Table.Get("PmRtWhoVoicemail");
    public static string PmRtQWait => Table.Get("PmRtQWait");
    /// <summary>
    /// PmRtWaitSec(20) sends ("sec", 20). The seconds are passed as given, with no rounding or
    /// range check here, so 0 or a negative value reaches Table.Format unchanged.
    /// </summary>
    public static string PmRtWaitSec(object sec) => Table.Format("PmRtWaitSec", ("sec", sec));
    public static string PmRtThenForward => Table.Get("PmRtThenForward");
    public static string PmRtThenHangup => Table.Get("PmRtThenHangup");
}
