/*
 * Turns string keys into display text through Table, exposing each entry as a member of the static
 * partial class PhoneStrings. Entries without placeholders are properties that call
 * Table.Get(key). Entries with placeholders are methods that call Table.Format(key, ...) with one
 * (name, value) tuple per argument. Nothing is cached or stored here, so the class holds no state
 * of its own and its members can be called in any order.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Because this is an expression-bodied property, Table.Get runs on every read rather than
    /// once. A caller that keeps the returned string keeps that text, even if Table would return
    /// something different on a later read. The lookup uses the string literal, which here matches
    /// the member name. Renaming the property alone leaves the key unchanged, and a typo in the
    /// literal looks up a different key.
    /// </summary>
    public static string PmAuditViaApp => Table.Get("PmAuditViaApp");

    public static string PmAuditViaWeb => Table.Get("PmAuditViaWeb");

    public static string PmAuditViaApi => Table.Get("PmAuditViaApi");

    /// <summary>
    /// This is the first formatted entry: the key comes first, then a tuple per placeholder. The
    /// string "n" in the tuple is the name handed to Table. The C# parameter name plays no part in
    /// the lookup, so renaming the parameter is harmless, but changing "n" changes what Table is
    /// asked to fill. The parameter is object, so ints, strings or other values are passed as
    /// given, and any turning into text is left to Table.Format.
    /// </summary>
    public static string PmAuditMore(object n) => Table.Format("PmAuditMore",
        ("n", n));

    public static string PmAuditLoadMore => Table.Get("PmAuditLoadMore");

    public static string PmAuditStaff => Table.Get("PmAuditStaff");

    public static string PmDiagNoProblemPhones => Table.Get("PmDiagNoProblemPhones");

    public static string PmDiagAllStaff => Table.Get("PmDiagAllStaff");

    public static string PmErrSetupMoved => Table.Get("PmErrSetupMoved");

    public static string PmWizUnknownCheck => Table.Get("PmWizUnknownCheck");

    public static string PmWizSavedOnServer => Table.Get("PmWizSavedOnServer");

    /// <summary>
    /// Follows the same single-placeholder pattern as PmAuditMore. For example, PmWizResume(2)
    /// calls Table.Format("PmWizResume", ("n", 2)).
    /// </summary>
    public static string PmWizResume(object n) => Table.Format("PmWizResume",
        ("n", n));

    public static string PmWizSkip => Table.Get("PmWizSkip");

    public static string PmWizLater => Table.Get("PmWizLater");

    public static string PmWizNumberHint => Table.Get("PmWizNumberHint");

    public static string PmWizOwnerExtHint => Table.Get("PmWizOwnerExtHint");

    public static string PmWizConnectThis => Table.Get("PmWizConnectThis");

    public static string PmWizOwnerOnlyStep => Table.Get("PmWizOwnerOnlyStep");

    public static string PmWizTeamHint => Table.Get("PmWizTeamHint");

    public static string PmWizInboundHint => Table.Get("PmWizInboundHint");

    /// <summary>
    /// PmHrsAlways and PmHrsSchedule are separate fixed keys. The choice between them is made by
    /// the caller, not by any argument here.
    /// </summary>
    public static string PmHrsAlways => Table.Get("PmHrsAlways");

    public static string PmHrsSchedule => Table.Get("PmHrsSchedule");

    public static string PmHrsTimezone => Table.Get("PmHrsTimezone");

    public static string PmHrsOpen => Table.Get("PmHrsOpen");

    public static string PmHrsClose => Table.Get("PmHrsClose");

    public static string PmHrsDayOff => Table.Get("PmHrsDayOff");

    public static string PmHrsCopyWeekdays => Table.Get("PmHrsCopyWeekdays");

    public static string PmHrsAddBreak => Table.Get("PmHrsAddBreak");

    public static string PmHrsHolidaysWeb => Table.Get("PmHrsHolidaysWeb");

    /// <summary>
    /// Seven day-name properties follow, from Mon to Sun. There is no indexed accessor, so code
    /// that maps a day value to a label must select the matching property itself.
    /// </summary>
    public static string PmDayMon => Table.Get("PmDayMon");

    public static string PmDayTue => Table.Get("PmDayTue");

    public static string PmDayWed => Table.Get("PmDayWed");

    public static string PmDayThu => Table.Get("PmDayThu");

    public static string PmDayFri => Table.Get("PmDayFri");

    public static string PmDaySat => Table.Get("PmDaySat");

    public static string PmDaySun => Table.Get("PmDaySun");

    /// <summary>
    /// The value goes to the placeholder named "sec". This method does no unit conversion, so the
    /// caller passes the number exactly as it should be filled in.
    /// </summary>
    public static string PmVmAfter(object sec) => Table.Format("PmVmAfter",
        ("sec", sec));

    public static string PmVmToEmail => Table.Get("PmVmToEmail");

    public static string PmVmGreeting => Table.Get("PmVmGreeting");

    public static string PmVmGreetTts => Table.Get("PmVmGreetTts");

    public static string PmVmGreetTtsHint => Table.Get("PmVmGreetTtsHint");

    public static string PmVmGreetText => Table.Get("PmVmGreetText");

    public static string PmVmGreetSample => Table.Get("PmVmGreetSample");

    public static string PmVmGreetUpload => Table.Get("PmVmGreetUpload");

    public static string PmVmGreetNone => Table.Get("PmVmGreetNone");

    public static string PmVmListen => Table.Get("PmVmListen");

    public static string PmVmRecord => Table.Get("PmVmRecord");

    public static string PmVmStop => Table.Get("PmVmStop");

    public static string PmVmMicNeeded => Table.Get("PmVmMicNeeded");

    /// <summary>
    /// PmVmMaxLen takes no argument, unlike PmVmAfter. Any limit it states is fixed in what Table
    /// returns rather than passed from code.
    /// </summary>
    public static string PmVmMaxLen => Table.Get("PmVmMaxLen");

    public static string PmTcHint => Table.Get("PmTcHint");

    /// <summary>
    /// The number is forwarded untouched under the name "number". This method applies no formatting
    /// of its own, so any grouping must be done before the call.
    /// </summary>
    public static string PmTcNumber(object number) => Table.Format("PmTcNumber",
        ("number", number));

    public static string PmTcWaiting => Table.Get("PmTcWaiting");

    public static string PmTcOk => Table.Get("PmTcOk");

    public static string PmTcNotYet => Table.Get("PmTcNotYet");

    public static string PmTcAgain => Table.Get("PmTcAgain");

    public static string PmTcNotCounted => Table.Get("PmTcNotCounted");

    public static string PmWizDoneHint => Table.Get("PmWizDoneHint");

    public static string PmWizOpenHub => Table.Get("PmWizOpenHub");

    /// <summary>
    /// IncCalledBackMe, IncCalledBackOther and IncCalledBackUs are three keys split by who called
    /// back. Only the Other variant takes a name. All three take "ago" as given. IncAgoNow,
    /// IncAgoMin and IncAgoHours below return strings a caller could pass as that value.
    /// </summary>
    public static string IncCalledBackMe(object ago) => Table.Format("IncCalledBackMe",
        ("ago", ago));

    public static string IncCalledBackOther(object name, object ago) => Table.Format(
        "IncCalledBackOther", ("name", name), ("ago", ago));

    public static string IncCalledBackUs(object ago) => Table.Format("IncCalledBackUs",
        ("ago", ago));

    /// <summary>
    /// IncAgoNow, IncAgoMin and IncAgoHours cover three scales, and picking the scale is up to the
    /// caller. For example, IncAgoMin(5) calls Table.Format("IncAgoMin", ("n", 5)), and
    /// IncAgoHours(2) calls Table.Format("IncAgoHours", ("n", 2)).
    /// </summary>
    public static string IncAgoNow => Table.Get("IncAgoNow");

    public static string IncAgoMin(object n) => Table.Format("IncAgoMin",
        ("n", n));

    public static string IncAgoHours(object n) => Table.Format("IncAgoHours",
        ("n", n));

    public static string IncCallbackSince(object time) => Table.Format("IncCallbackSince",
        ("time", time));

    /// <summary>
    /// The singular key takes no count, while IncCallbacksMany takes n. Whoever calls decides which
    /// one fits.
    /// </summary>
    public static string IncCallback => Table.Get("IncCallback");

    public static string IncCallbacksMany(object n) => Table.Format("IncCallbacksMany",
        ("n", n));

    public static string IncTaskMine => Table.Get("IncTaskMine");

    public static string IncTaskOf(object name) => Table.Format("IncTaskOf",
        ("name", name));

    public static string IncRepeat(object n, object minutes) => Table.Format("IncRepeat",
        ("n", n), ("minutes", minutes));

    /// <summary>
    /// Takes the same n and minutes as IncRepeat plus a third tuple, "missed". Switching between
    /// the two keys means adding or dropping that one argument.
    /// </summary>
    public static string IncRepeatMissed(object n, object minutes, object missed) =>
        Table.Format("IncRepeatMissed", ("n", n), ("minutes", minutes),
            ("missed", missed));

    public static string IncTodayVisit(object visit, object time) => Table.Format(
        "IncTodayVisit", ("visit", visit), ("time", time));

    public static string IncTomorrowVisit(object visit, object time) => Table.Format(
        "IncTomorrowVisit", ("visit", visit), ("time", time));

    public static string IncPartySize(object n) => Table.Format("IncPartySize",
        ("n", n));

    public static string IncOrderToday(object number, object time) => Table.Format(
        "IncOrderToday", ("number", number), ("time", time));

    /// <summary>
    /// A separate key that needs only the time. A caller without an order number uses this key
    /// instead of IncOrderToday.
    /// </summary>
    public static string IncOrderTodayNoNumber(object time) => Table.Format(
        "IncOrderTodayNoNumber", ("time", time));

    public static string IncVisitReservation => Table.Get("IncVisitReservation");

    public static string IncVisitBooking => Table.Get("IncVisitBooking");

    public static string IncVisitLesson => Table.Get("IncVisitLesson");

    /// <summary>
    /// IncTalk, IncTalkWho and IncTalkYou share the "when" placeholder, and only IncTalkWho adds
    /// "who". The "when" value can be any object, such as a string from IncWhenToday,
    /// IncWhenYesterday or IncWhenDaysAgo.
    /// </summary>
    public static string IncTalk(object when) => Table.Format("IncTalk",
        ("when", when));

    public static string IncTalkWho(object when, object who) => Table.Format("IncTalkWho",
        ("when", when), ("who", who));

    public static string IncTalkYou(object when) => Table.Format("IncTalkYou",
        ("when", when));

    public static string IncWhenToday => Table.Get("IncWhenToday");

    public static string IncWhenYesterday => Table.Get("IncWhenYesterday");

    /// <summary>
    /// For example, IncWhenDaysAgo(3) calls Table.Format("IncWhenDaysAgo", ("n", 3)). Choosing
    /// between this and IncWhenToday or IncWhenYesterday for 0 or 1 days is left to the caller.
    /// </summary>
    public static string IncWhenDaysAgo(object n) => Table.Format("IncWhenDaysAgo",
        ("n", n));

    public static string IncDeal(object title) => Table.Format("IncDeal",
        ("title", title));

    /// <summary>
    /// Extends IncDeal with a second placeholder "n" alongside "title". The two tuples are passed
    /// in that order.
    /// </summary>
    public static string IncDealMore(object title, object n) => Table.Format("IncDealMore",
        ("title", title), ("n", n));

    public static string IncFirstCall => Table.Get("IncFirstCall");

    public static string IncSrcContacts => Table.Get("IncSrcContacts");

    public static string IncSrcBook => Table.Get("IncSrcBook");

    public static string IncSrcGuests => Table.Get("IncSrcGuests");

    public static string IncSrcClients => Table.Get("IncSrcClients");

    public static string IncSrcStudents => Table.Get("IncSrcStudents");

    public static string IncSrcCarrier => Table.Get("IncSrcCarrier");

    public static string IncKindCompany => Table.Get("IncKindCompany");

    public static string IncNote => Table.Get("IncNote");

    public static string IncChipTasks => Table.Get("IncChipTasks");

    public static string IncChipOrders => Table.Get("IncChipOrders");

    public static string IncChipDeals => Table.Get("IncChipDeals");

    public static string IncChipReservations => Table.Get("IncChipReservations");

    public static string IncChipBookings => Table.Get("IncChipBookings");

    public static string IncChipLessons => Table.Get("IncChipLessons");

    public static string IncFamiliar => Table.Get("IncFamiliar");

    public static string IncWaiting(object time) => Table.Format("IncWaiting",
        ("time", time));

    public static string IncDosTitle => Table.Get("IncDosTitle");

    public static string IncDosNow => Table.Get("IncDosNow");

    public static string IncDosNowEmpty => Table.Get("IncDosNowEmpty");

    /// <summary>
    /// IncDosRowCallback, IncDosRowTask and IncDosRowOrder each take one value under a different
    /// placeholder name: time, title and number.
    /// </summary>
    public static string IncDosRowCallback(object time) => Table.Format(
        "IncDosRowCallback", ("time", time));

    public static string IncDosRowTask(object title) => Table.Format("IncDosRowTask",
        ("title", title));

    public static string IncDosRowOrder(object number) => Table.Format("IncDosRowOrder",
        ("number", number));

    /// <summary>
    /// This is the fixed counterpart of IncDosRowOrder, for rows that have no number to pass.
    /// </summary>
    public static string IncDosRowOrderNoNumber => Table.Get("IncDosRowOrderNoNumber");

    public static string IncDosRecent => Table.Get("IncDosRecent");

    public static string IncDosRecentEmpty => Table.Get("IncDosRecentEmpty");

    public static string IncDosHistory => Table.Get("IncDosHistory");

    public static string IncDosHistoryEmpty => Table.Get("IncDosHistoryEmpty");

    public static string IncDosMoney => Table.Get("IncDosMoney");

    public static string IncDosOpenBusiness => Table.Get("IncDosOpenBusiness");

    public static string IncBarMissed => Table.Get("IncBarMissed");

    public static string IncBarTaskCallback => Table.Get("IncBarTaskCallback");

    public static string IncBarLocked => Table.Get("IncBarLocked");

    public static string IncTogDossierOpen => Table.Get("IncTogDossierOpen");

    public static string IncKeptDossierTap => Table.Get("IncKeptDossierTap");

    public static string IncDeclineCb => Table.Get("IncDeclineCb");

    public static string IncDeclineCbTitle => Table.Get("IncDeclineCbTitle");

    /// <summary>
    /// IncDeclineCb10m, IncDeclineCb1h and IncDeclineCbEvening are fixed labels, and no time is
    /// computed in this class. IncDeclineCbDone takes the time as an argument, so whatever time the
    /// caller settled on must be passed in.
    /// </summary>
    public static string IncDeclineCb10m => Table.Get("IncDeclineCb10m");

    public static string IncDeclineCb1h => Table.Get("IncDeclineCb1h");

    public static string IncDeclineCbEvening => Table.Get("IncDeclineCbEvening");

    public static string IncDeclineCbCustom => Table.Get("IncDeclineCbCustom");

    public static string IncDeclineCbDone(object time) => Table.Format("IncDeclineCbDone",
        ("time", time));

    /// <summary>
    /// IncDeclineCbHeld fills only "name". IncDeclineCbFailed and IncDeclineCbQueued that follow
    /// take no argument.
    /// </summary>
    public static string IncDeclineCbHeld(object name) => Table.Format("IncDeclineCbHeld",
        ("name", name));

    public static string IncDeclineCbFailed => Table.Get("IncDeclineCbFailed");

    public static string IncDeclineCbQueued => Table.Get("IncDeclineCbQueued");

    /// <summary>
    /// IncXferBy takes both name and ext, while IncXferByExt takes only ext. A caller with no name
    /// picks the second key rather than passing an empty name.
    /// </summary>
    public static string IncXferBy(object name, object ext) => Table.Format("IncXferBy",
        ("name", name), ("ext", ext));

    public static string IncXferByExt(object ext) => Table.Format("IncXferByExt",
        ("ext", ext));

    public static string IncNoteTitle => Table.Get("IncNoteTitle");

    public static string IncNoteHint => Table.Get("IncNoteHint");

    public static string IncNoteBilling => Table.Get("IncNoteBilling");

    public static string IncNoteComplaint => Table.Get("IncNoteComplaint");

    public static string IncNoteManager => Table.Get("IncNoteManager");

    public static string IncNoteLater => Table.Get("IncNoteLater");

    public static string IncNoteReservation => Table.Get("IncNoteReservation");

    public static string IncNoteBooking => Table.Get("IncNoteBooking");

    public static string IncNoteLesson => Table.Get("IncNoteLesson");

    public static string IncNoteOrder => Table.Get("IncNoteOrder");

    public static string IncNoteUrgent => Table.Get("IncNoteUrgent");

    public static string IncNoteFailed => Table.Get("IncNoteFailed");

    public static string IncSecretarySummary => Table.Get("IncSecretarySummary");

    public static string IncOpenOnAnswer => Table.Get("IncOpenOnAnswer");

    public static string IncOpenOnAnswerHint => Table.Get("IncOpenOnAnswerHint");

    public static string IncPromiseMe(object when) => Table.Format("IncPromiseMe",
        ("when", when));

    /// <summary>
    /// Each Overdue key takes the same arguments as its plain counterpart. For example,
    /// IncPromiseOther(name, when) and IncPromiseOtherOverdue(name, when) differ only in the key
    /// string, so marking a promise overdue is a key choice with no change to the arguments.
    /// </summary>
    public static string IncPromiseOther(object name, object when) => Table.Format(
        "IncPromiseOther", ("name", name), ("when", when));

    public static string IncPromiseOtherOverdue(object name, object when) =>
        Table.Format("IncPromiseOtherOverdue", ("name", name), ("when", when));

    public static string IncPromiseColleague(object when) => Table.Format(
        "IncPromiseColleague", ("when", when));

    public static string IncPromiseColleagueOverdue(object when) => Table.Format(
        "IncPromiseColleagueOverdue", ("when", when));

    public static string IncPromiseLate => Table.Get("IncPromiseLate");

    /// <summary>
    /// IncByTime, IncByTomorrow and IncByDate grow from one to two placeholders. Only IncByDate
    /// adds "date" before "time".
    /// </summary>
    public static string IncByTime(object time) => Table.Format("IncByTime",
        ("time", time));

    public static string IncByTomorrow(object time) => Table.Format("IncByTomorrow",
        ("time", time));

    public static string IncByDate(object date, object time) => Table.Format("IncByDate",
        ("date", date), ("time", time));

    public static string IncOriginMobile => Table.Get("IncOriginMobile");

    public static string IncOriginLandline => Table.Get("IncOriginLandline");

    public static string IncOriginMobileHome => Table.Get("IncOriginMobileHome");

    public static string IncOriginLandlineHome => Table.Get("IncOriginLandlineHome");

    public static string IncGreetingHint(object text) => Table.Format("IncGreetingHint",
        ("text", text));

    /// <summary>
    /// The amount is passed as object under "amount". No currency or number formatting happens
    /// here, so the caller decides how the value looks before or via Table.
    /// </summary>
    public static string IncMoneyDebt(object amount) => Table.Format("IncMoneyDebt",
        ("amount", amount));

    public static string IncMoneyOverdue(object amount) => Table.Format("IncMoneyOverdue",
        ("amount", amount));

    public static string IncMoneyOther => Table.Get("IncMoneyOther");

    public static string IncGridOtherCall => Table.Get("IncGridOtherCall");

    /// <summary>
    /// IncAnsRoute fills "name", while IncAnsRouteHeadset is the fixed key a caller can use when
    /// there is no name to show.
    /// </summary>
    public static string IncAnsRoute(object name) => Table.Format("IncAnsRoute",
        ("name", name));

    public static string IncAnsRouteHeadset => Table.Get("IncAnsRouteHeadset");

    public static string IncAnsSpeaker => Table.Get("IncAnsSpeaker");

    public static string IncAnsPhoneA11y => Table.Get("IncAnsPhoneA11y");

    public static string IncAnsSpeakerA11y => Table.Get("IncAnsSpeakerA11y");

    /// <summary>
    /// This mirrors the pairing above: IncAnsBtA11y takes a name, and IncAnsBtHeadsetA11y is the
    /// variant without one.
    /// </summary>
    public static string IncAnsBtA11y(object name) => Table.Format("IncAnsBtA11y",
        ("name", name));

    public static string IncAnsBtHeadsetA11y => Table.Get("IncAnsBtHeadsetA11y");

    public static string IncDeclineAll => Table.Get("IncDeclineAll");

    public static string IncDeclineAllShort => Table.Get("IncDeclineAllShort");

    public static string IncDeclineAllA11y => Table.Get("IncDeclineAllA11y");

    public static string IncDeclinedAllMark => Table.Get("IncDeclinedAllMark");

    /// <summary>
    /// CtrOfferSwitch and CtrOfferSwitchYes fill "lang", but CtrOfferSwitchNo fills "from". A
    /// caller must pass the value meant for each placeholder name, not the same argument to all
    /// three.
    /// </summary>
    public static string CtrOfferSwitch(object lang) => Table.Format("CtrOfferSwitch",
        ("lang", lang));

    public static string CtrOfferSwitchYes(object lang) => Table.Format(
        "CtrOfferSwitchYes", ("lang", lang));

    public static string CtrOfferSwitchNo(object from) => Table.Format(
        "CtrOfferSwitchNo", ("from", from));

    public static string CtrOfferSame => Table.Get("CtrOfferSame");

    public static string CtrOfferSameYes => Table.Get("CtrOfferSameYes");

    public static string CtrOfferSameNo => Table.Get("CtrOfferSameNo");

    public static string CtrOfferContinues(object from) => Table.Format(
        "CtrOfferContinues", ("from", from));

    public static string CtrOfferChip(object lang) => Table.Format("CtrOfferChip",
        ("lang", lang));

    public static string CtrOfferChipA11y(object lang) => Table.Format(
        "CtrOfferChipA11y", ("lang", lang));

    public static string CtrIcPointOfferSwitch(object lang) => Table.Format(
        "CtrIcPointOfferSwitch", ("lang", lang));

    public static string CtrIcPointOfferYes => Table.Get("CtrIcPointOfferYes");

    public static string CtrIcNoticePeerPicked(object lang) => Table.Format(
        "CtrIcNoticePeerPicked", ("lang", lang));

    public static string CtrIcNoticeStaffPicked(object lang) => Table.Format(
        "CtrIcNoticeStaffPicked", ("lang", lang));

    /// <summary>
    /// This takes "from" like CtrOfferSwitchNo and CtrOfferContinues, rather than "lang".
    /// </summary>
    public static string CtrNoticeRevert(object from) => Table.Format("CtrNoticeRevert",
        ("from", from));

    public static string CtrIcFeedOriginal => Table.Get("CtrIcFeedOriginal");

    /// <summary>
    /// The "sec" value is forwarded as given. Any countdown or timing lives outside this class.
    /// </summary>
    public static string CtrIcAutoOffWarn(object sec) => Table.Format("CtrIcAutoOffWarn",
        ("sec", sec));

    public static string CtrIcKeepOn => Table.Get("CtrIcKeepOn");

    /// <summary>
    /// CtrDurationWarn and CtrStopDuration both use the placeholder "min", so the same number can
    /// be passed to each.
    /// </summary>
    public static string CtrDurationWarn(object min) => Table.Format("CtrDurationWarn",
        ("min", min));

    public static string CtrExtend => Table.Get("CtrExtend");

    public static string CtrStopped => Table.Get("CtrStopped");

    public static string CtrStopSame => Table.Get("CtrStopSame");

    public static string CtrStopDuration(object min) => Table.Format("CtrStopDuration",
        ("min", min));

    public static string CtrStopModel => Table.Get("CtrStopModel");

    public static string CtrSideMineDown => Table.Get("CtrSideMineDown");

    public static string CtrSidePeerDown => Table.Get("CtrSidePeerDown");

    public static string CtrTurnOnAgain => Table.Get("CtrTurnOnAgain");

    public static string CtrFixTopUp => Table.Get("CtrFixTopUp");

    public static string CtrWasOn(object lang) => Table.Format("CtrWasOn",
        ("lang", lang));

    public static string CtrWasOnTurnOn => Table.Get("CtrWasOnTurnOn");

    public static string CtrIcStaffLeft => Table.Get("CtrIcStaffLeft");

    public static string CtrIcStopPair => Table.Get("CtrIcStopPair");

    public static string CtrIcPointTranslateDown => Table.Get("CtrIcPointTranslateDown");

    public static string CtrIcConnectingPeer => Table.Get("CtrIcConnectingPeer");

    public static string CtrErrMicDenied => Table.Get("CtrErrMicDenied");

    public static string CtrErrMicBusy => Table.Get("CtrErrMicBusy");

    public static string CtrIcMicCall => Table.Get("CtrIcMicCall");

    public static string CtrFixOpenSettings => Table.Get("CtrFixOpenSettings");

    public static string CtrIcGuestQr => Table.Get("CtrIcGuestQr");

    public static string CtrIcGuestQrHint => Table.Get("CtrIcGuestQrHint");

    public static string CtrIcGuestScan => Table.Get("CtrIcGuestScan");

    public static string CtrIcGuestJoined => Table.Get("CtrIcGuestJoined");

    public static string CtrIcGuestLabel => Table.Get("CtrIcGuestLabel");

    public static string CtrIcGuestEnd => Table.Get("CtrIcGuestEnd");

    public static string CtrIcGuestNext => Table.Get("CtrIcGuestNext");

    public static string CtrIcGuestClose => Table.Get("CtrIcGuestClose");

    public static string CtrIcGuestSilent => Table.Get("CtrIcGuestSilent");

    public static string CtrIcGuestWhyOff => Table.Get("CtrIcGuestWhyOff");

    public static string CtrIcGuestWhyNoAddress => Table.Get("CtrIcGuestWhyNoAddress");

    public static string CtrIcGuestWhyLimit => Table.Get("CtrIcGuestWhyLimit");

    public static string CtrIcGuestPolicy => Table.Get("CtrIcGuestPolicy");

    public static string CtrIcGwMyLang => Table.Get("CtrIcGwMyLang");

    /// <summary>
    /// Only this entry of the Gw group takes an argument. The others are fixed keys.
    /// </summary>
    public static string CtrIcGwStaffLang(object lang) => Table.Format("CtrIcGwStaffLang",
        ("lang", lang));

    public static string CtrIcGwStart => Table.Get("CtrIcGwStart");

    public static string CtrIcGwUsed => Table.Get("CtrIcGwUsed");

    public static string CtrIcGwOver => Table.Get("CtrIcGwOver");

    public static string CtrIcGwBrowser => Table.Get("CtrIcGwBrowser");

    public static string CtrIcGwCopyLink => Table.Get("CtrIcGwCopyLink");

    public static string CtrIcGwKeepOn => Table.Get("CtrIcGwKeepOn");

    public static string CtrIcGwJournal => Table.Get("CtrIcGwJournal");

    public static string CtrIcGwAbroad => Table.Get("CtrIcGwAbroad");

    public static string CtrIcGwUnavailable => Table.Get("CtrIcGwUnavailable");

    public static string CtrIsEntryHint => Table.Get("CtrIsEntryHint");

    /// <summary>
    /// CtrIsEntryStand fills "device" and CtrIsEntryOffline fills "label". Both follow the
    /// single-tuple Format pattern used throughout the class.
    /// </summary>
    public static string CtrIsEntryStand(object device) => Table.Format("CtrIsEntryStand",
        ("device", device));

    public static string CtrIsEntryOffline(object label) => Table.Format(
        "CtrIsEntryOffline", ("label", label));
}
