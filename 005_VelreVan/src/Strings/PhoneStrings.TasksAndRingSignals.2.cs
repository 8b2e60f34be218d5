/*
 * Supplies the phone UI's wording for PBX call routing (queue steps, leave reasons, hangup sides,
 * routing actions), ring-signal settings, task cards and badges, the task creation form,
 * dictation, and diagnostics. Fixed texts are read-only properties that call Table.Get with a key.
 * Texts with variable parts are methods that call Table.Format with the key plus (placeholder
 * name, value) pairs. Nothing is cached or stored here: every property read and every method call
 * performs a fresh lookup. In every member below, the key string is spelled exactly like the
 * member name, but only the key string reaches the table.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

/// <summary>
/// Строки UI Garvora телефона.
/// Здесь convenience-обёртка над GarvoraStringTable.
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>Следующий этап: без ответа.</summary>
    public static string PbxQueueNoanswer(object name, object who) => Table.Format("PbxQueueNoanswer", ("name", name), ("who", who));
    /// <summary>Следующий этап, источник не дозвонился.</summary>
    public static string PbxQueueUnreached(object name, object who) => Table.Format("PbxQueueUnreached", ("name", name), ("who", who));
    /// <summary>Следующий этап: без пометки.</summary>
    public static string PbxQueueStep(object name) => Table.Format("PbxQueueStep", ("name", name));
    /// <summary>Причина выхода из очереди → человекочитаемо.</summary>
    public static string PbxQueueLeaveReasonTimeout => Table.Get("PbxQueueLeaveReasonTimeout");
    /// <summary>
    /// Each leave reason gets its own key instead of one formatted string with a reason
    /// placeholder, so each reason's wording is looked up on its own. A new reason needs both a new
    /// property here and a matching key in the table.
    /// </summary>
    public static string PbxQueueLeaveReasonFull => Table.Get("PbxQueueLeaveReasonFull");
    public static string PbxQueueLeaveReasonJoinempty => Table.Get("PbxQueueLeaveReasonJoinempty");
    public static string PbxQueueLeaveReasonLeaveempty => Table.Get("PbxQueueLeaveReasonLeaveempty");
    public static string PbxQueueLeaveReasonJoinunavail => Table.Get("PbxQueueLeaveReasonJoinunavail");
    public static string PbxQueueLeaveReasonLeaveunavail => Table.Get("PbxQueueLeaveReasonLeaveunavail");
    public static string PbxQueueLeaveReasonContinue => Table.Get("PbxQueueLeaveReasonContinue");
    /// <summary>
    /// Three fixed hangup texts, one per side that ended the call (caller, callee, PBX). None takes
    /// arguments, so any detail beyond the side has to be shown by the caller next to this text.
    /// </summary>
    public static string PbxHangupByCaller => Table.Get("PbxHangupByCaller");
    public static string PbxHangupByCallee => Table.Get("PbxHangupByCallee");
    public static string PbxHangupByPbx => Table.Get("PbxHangupByPbx");
    /// <summary>
    /// Ten fixed labels for the routing actions, one key per action, running from
    /// PbxActionsOperator to PbxActionsForwardExternal. Like every property here, each read calls
    /// Table.Get again.
    /// </summary>
    public static string PbxActionsOperator => Table.Get("PbxActionsOperator");
    public static string PbxActionsGreeting => Table.Get("PbxActionsGreeting");
    public static string PbxActionsBot => Table.Get("PbxActionsBot");
    public static string PbxActionsSecretary => Table.Get("PbxActionsSecretary");
    public static string PbxActionsEcho => Table.Get("PbxActionsEcho");
    public static string PbxActionsHangup => Table.Get("PbxActionsHangup");
    public static string PbxActionsExtension => Table.Get("PbxActionsExtension");
    public static string PbxActionsRingGroup => Table.Get("PbxActionsRingGroup");
    public static string PbxActionsVoicemail => Table.Get("PbxActionsVoicemail");
    public static string PbxActionsForwardExternal => Table.Get("PbxActionsForwardExternal");
    /// <summary>добавочный</summary>
    public static string PbxExt => Table.Get("PbxExt");
    /// <summary>Правило</summary>
    public static string PbxStepRule => Table.Get("PbxStepRule");
    /// <summary>Режим</summary>
    public static string PbxStepMode => Table.Get("PbxStepMode");
    /// <summary>Дозвон</summary>
    public static string PbxStepDial => Table.Get("PbxStepDial");
    /// <summary>
    /// The timeout value is boxed as object and handed on unchecked, so 0 or a negative number
    /// reaches Table.Format unchanged. For example, PbxStepDialTimeout(20) becomes
    /// Table.Format("PbxStepDialTimeout", ("n", 20)).
    /// </summary>
    public static string PbxStepDialTimeout(object n) => Table.Format("PbxStepDialTimeout", ("n", n));
    /// <summary>Исход дозвона</summary>
    public static string PbxStepDialResult => Table.Get("PbxStepDialResult");
    /// <summary>
    /// A fixed step label without arguments, unlike the neighbouring step methods that carry
    /// placeholders.
    /// </summary>
    public static string PbxStepFallback => Table.Get("PbxStepFallback");
    /// <summary>вошёл в группу</summary>
    public static string PbxStepGroup(object name, object ext) => Table.Format("PbxStepGroup", ("name", name), ("ext", ext));
    /// <summary>пропуск</summary>
    public static string PbxStepSkip(object who, object reason) => Table.Format("PbxStepSkip", ("who", who), ("reason", reason));
    /// <summary>передан вызов</summary>
    public static string PbxStepTransfer(object kind, object by, object to) => Table.Format("PbxStepTransfer", ("kind", kind), ("by", by), ("to", to));
    /// <summary>перевод не выполнен</summary>
    public static string PbxStepTransferFailed(object kind, object by, object to) => Table.Format("PbxStepTransferFailed", ("kind", kind), ("by", by), ("to", to));
    /// <summary>без ответа</summary>
    public static string PbxStepNoanswer => Table.Get("PbxStepNoanswer");
    /// <summary>вызов завершён</summary>
    public static string PbxStepRelease => Table.Get("PbxStepRelease");
    /// <summary>
    /// Both methods pass n as given and do no duration formatting. Whatever text form the value
    /// needs comes from Table.Format or from the caller.
    /// </summary>
    public static string PbxRangFor(object n) => Table.Format("PbxRangFor", ("n", n));
    public static string PbxAnsweredAfter(object n) => Table.Format("PbxAnsweredAfter", ("n", n));
    /// <summary>
    /// Two fixed PBX status texts that take no arguments.
    /// </summary>
    public static string PbxBlocked => Table.Get("PbxBlocked");
    public static string PbxLegCap => Table.Get("PbxLegCap");
    /// <summary>
    /// The four kind labels and the four hint keys below use the same suffixes (Distributed,
    /// Direct, Internal, Transfer), so every kind has a matching hint. A new kind should get both
    /// keys to keep the pairs in step.
    /// </summary>
    public static string RsKindDistributed => Table.Get("RsKindDistributed");
    public static string RsKindDirect => Table.Get("RsKindDirect");
    public static string RsKindInternal => Table.Get("RsKindInternal");
    public static string RsKindTransfer => Table.Get("RsKindTransfer");
    public static string RsHintDistributed => Table.Get("RsHintDistributed");
    public static string RsHintDirect => Table.Get("RsHintDirect");
    public static string RsHintInternal => Table.Get("RsHintInternal");
    public static string RsHintTransfer => Table.Get("RsHintTransfer");
    /// <summary>
    /// Title and hint pairs for two signal sections, the PBX-defined one and the user's own. Each
    /// pair has separate keys.
    /// </summary>
    public static string RsPbxSignalsTitle => Table.Get("RsPbxSignalsTitle");
    public static string RsPbxSignalsHint => Table.Get("RsPbxSignalsHint");
    public static string RsMySignalsTitle => Table.Get("RsMySignalsTitle");
    public static string RsMySignalsHint => Table.Get("RsMySignalsHint");
    /// <summary>
    /// The inherited item is passed as a single object under the placeholder "what". The factory
    /// case has its own key (RsInheritFactory) and is not built by calling RsInherit with a factory
    /// value.
    /// </summary>
    public static string RsInherit(object what) => Table.Format("RsInherit", ("what", what));
    public static string RsInheritFactory => Table.Get("RsInheritFactory");
    public static string RsFactory => Table.Get("RsFactory");
    public static string RsCatalogGroup => Table.Get("RsCatalogGroup");
    /// <summary>
    /// Two fixed labels for the character of a signal, calm and urgent.
    /// </summary>
    public static string RsCharacterCalm => Table.Get("RsCharacterCalm");
    public static string RsCharacterUrgent => Table.Get("RsCharacterUrgent");
    /// <summary>
    /// Three fixed labels for where a signal setting comes from: connection, operator or location.
    /// </summary>
    public static string RsFromConnection => Table.Get("RsFromConnection");
    public static string RsFromOperator => Table.Get("RsFromOperator");
    public static string RsFromLocation => Table.Get("RsFromLocation");
    /// <summary>
    /// Preview controls and the preview-failure text. All are plain lookups, with no state about
    /// whether playback is running.
    /// </summary>
    public static string RsPlay => Table.Get("RsPlay");
    public static string RsStop => Table.Get("RsStop");
    public static string RsPreviewFailed => Table.Get("RsPreviewFailed");
    public static string RsClose => Table.Get("RsClose");
    /// <summary>
    /// Labels for the two selection modes: one signal for everything, or one per kind.
    /// </summary>
    public static string RsModeOne => Table.Get("RsModeOne");
    public static string RsModeByKind => Table.Get("RsModeByKind");
    public static string RsAllLabel => Table.Get("RsAllLabel");
    /// <summary>
    /// Status and error texts for loading and saving signal settings, through to RsConflict. None
    /// carries a placeholder, so error codes or details are not embedded in these strings.
    /// </summary>
    public static string RsNeedsUpdate => Table.Get("RsNeedsUpdate");
    public static string RsSaving => Table.Get("RsSaving");
    public static string RsSaveFailed => Table.Get("RsSaveFailed");
    public static string RsErrUnknown => Table.Get("RsErrUnknown");
    public static string RsVenueTones => Table.Get("RsVenueTones");
    public static string RsCantChange => Table.Get("RsCantChange");
    public static string RsSignalsOff => Table.Get("RsSignalsOff");
    public static string RsLoadFailed => Table.Get("RsLoadFailed");
    public static string RsRetry => Table.Get("RsRetry");
    public static string RsAppOverridePbx => Table.Get("RsAppOverridePbx");
    public static string RsNoPlace => Table.Get("RsNoPlace");
    public static string RsConflict => Table.Get("RsConflict");
    /// <summary>
    /// The task channel label, its quiet variant and its hint, as three independent keys.
    /// </summary>
    public static string TaskChannel => Table.Get("TaskChannel");
    public static string TaskChannelQuiet => Table.Get("TaskChannelQuiet");
    public static string TaskChannelHint => Table.Get("TaskChannelHint");
    /// <summary>
    /// A separate key exists for a task without a line, so a caller with no line can show
    /// TaskTitleNoLine instead of passing an empty or null value into TaskTitle.
    /// </summary>
    public static string TaskTitle(object line) => Table.Format("TaskTitle", ("line", line));
    public static string TaskTitleNoLine => Table.Get("TaskTitleNoLine");
    /// <summary>
    /// n goes through unchanged. For example, TaskSummary(3) becomes Table.Format("TaskSummary",
    /// ("n", 3)), and any plural wording depends on the stored text.
    /// </summary>
    public static string TaskSummary(object n) => Table.Format("TaskSummary", ("n", n));
    public static string TaskNewGeneric => Table.Get("TaskNewGeneric");
    /// <summary>
    /// The named-sender form and the site form are different keys. TaskFromSite takes no name.
    /// </summary>
    public static string TaskFrom(object name) => Table.Format("TaskFrom", ("name", name));
    public static string TaskFromSite => Table.Get("TaskFromSite");
    /// <summary>
    /// These two use different placeholder names ("n" and "age") and different keys, so they cannot
    /// be swapped by changing only the key.
    /// </summary>
    public static string TaskWaiting(object n) => Table.Format("TaskWaiting", ("n", n));
    public static string TaskWaitingLabel(object age) => Table.Format("TaskWaitingLabel", ("age", age));
    public static string TaskJustNow => Table.Get("TaskJustNow");
    public static string TaskOverdue => Table.Get("TaskOverdue");
    /// <summary>
    /// Fixed labels for the three task actions: take, call and not now.
    /// </summary>
    public static string TaskTake => Table.Get("TaskTake");
    public static string TaskCall => Table.Get("TaskCall");
    public static string TaskNotNow => Table.Get("TaskNotNow");
    /// <summary>
    /// The same pattern as the badges below: a named form with a "name" placeholder and a fixed
    /// fallback for when no name is given.
    /// </summary>
    public static string TaskTakenBy(object name) => Table.Format("TaskTakenBy", ("name", name));
    public static string TaskTakenBySomeone => Table.Get("TaskTakenBySomeone");
    public static string TaskBusyCalling(object name) => Table.Format("TaskBusyCalling", ("name", name));
    public static string TaskClosed => Table.Get("TaskClosed");
    public static string TaskTookIt => Table.Get("TaskTookIt");
    public static string TaskQueued => Table.Get("TaskQueued");
    public static string TaskTaking => Table.Get("TaskTaking");
    public static string TaskOffline => Table.Get("TaskOffline");
    /// <summary>
    /// The failure code is passed as an object under "code". No mapping from code to message
    /// happens here.
    /// </summary>
    public static string TaskFailed(object code) => Table.Format("TaskFailed", ("code", code));
    /// <summary>
    /// This key sits among the task strings. Its place in the file has no effect on the lookup,
    /// which uses only the key.
    /// </summary>
    public static string FormForbidden => Table.Get("FormForbidden");
    /// <summary>
    /// Both methods take a count n as an object. For example, TaskMore(4) becomes ("n", 4) under
    /// the key "TaskMore".
    /// </summary>
    public static string TaskChipBusy(object n) => Table.Format("TaskChipBusy", ("n", n));
    public static string TaskMore(object n) => Table.Format("TaskMore", ("n", n));
    public static string TaskSourceTask => Table.Get("TaskSourceTask");
    public static string TaskCancelTask => Table.Get("TaskCancelTask");
    public static string TaskCanceledDone => Table.Get("TaskCanceledDone");
    /// <summary>
    /// Badges come in pairs: a named form taking "name", and a fixed "Me" form for the current
    /// user, which has its own key.
    /// </summary>
    public static string BadgeTakenBy(object name) => Table.Format("BadgeTakenBy", ("name", name));
    public static string BadgeTakenByMe => Table.Get("BadgeTakenByMe");
    public static string BadgeCallingBy(object name) => Table.Format("BadgeCallingBy", ("name", name));
    public static string BadgeCallingMe => Table.Get("BadgeCallingMe");
    public static string BadgeSearching => Table.Get("BadgeSearching");
    public static string BadgeHours => Table.Get("BadgeHours");
    /// <summary>
    /// The time is passed as an object. If a DateTime is passed, its text form is decided by
    /// Table.Format and not in this method.
    /// </summary>
    public static string BadgeNotBefore(object time) => Table.Format("BadgeNotBefore", ("time", time));
    public static string BadgeReturned(object name) => Table.Format("BadgeReturned", ("name", name));
    /// <summary>
    /// Fixed field labels for the task form. FormNumberInvalid is the only validation text in this
    /// run, and no validation happens here.
    /// </summary>
    public static string FormAdd => Table.Get("FormAdd");
    public static string FormTitle => Table.Get("FormTitle");
    public static string FormNumber => Table.Get("FormNumber");
    public static string FormNumberInvalid => Table.Get("FormNumberInvalid");
    public static string FormName => Table.Get("FormName");
    public static string FormComment => Table.Get("FormComment");
    public static string FormLine => Table.Get("FormLine");
    public static string FormLineDefault => Table.Get("FormLineDefault");
    public static string FormWhen => Table.Get("FormWhen");
    public static string FormNow => Table.Get("FormNow");
    /// <summary>
    /// The preset delays are separate keys: minutes and hours take n, and tomorrow is fixed. The
    /// single-hour preset FormInHour further down is yet another key, not FormInHours(1).
    /// </summary>
    public static string FormInMin(object n) => Table.Format("FormInMin", ("n", n));
    public static string FormInHours(object n) => Table.Format("FormInHours", ("n", n));
    public static string FormTomorrow => Table.Get("FormTomorrow");
    /// <summary>
    /// Fixed labels for choosing who receives the task: by line, group, person or self, plus the
    /// pick prompts.
    /// </summary>
    public static string FormWho => Table.Get("FormWho");
    public static string FormByLine => Table.Get("FormByLine");
    public static string FormGroup => Table.Get("FormGroup");
    public static string FormPerson => Table.Get("FormPerson");
    public static string FormSelf => Table.Get("FormSelf");
    public static string FormPickGroup => Table.Get("FormPickGroup");
    public static string FormPickPerson => Table.Get("FormPickPerson");
    public static string FormIncludeMe => Table.Get("FormIncludeMe");
    /// <summary>
    /// The due-date label, its rules text and the "today" option. No date is computed here.
    /// </summary>
    public static string FormDue => Table.Get("FormDue");
    public static string FormDueRules => Table.Get("FormDueRules");
    public static string FormDueToday => Table.Get("FormDueToday");
    public static string FormCreate => Table.Get("FormCreate");
    public static string FormCancel => Table.Get("FormCancel");
    /// <summary>
    /// Three fixed outcome messages after submitting the form: created, merged or reopened.
    /// </summary>
    public static string FormCreated => Table.Get("FormCreated");
    public static string FormMerged => Table.Get("FormMerged");
    public static string FormReopened => Table.Get("FormReopened");
    public static string FormLater => Table.Get("FormLater");
    /// <summary>
    /// Three time texts with a single placeholder each ("when" or "time"). The caller decides which
    /// one applies.
    /// </summary>
    public static string FormLaterValue(object when) => Table.Format("FormLaterValue", ("when", when));
    public static string FormTodayAt(object time) => Table.Format("FormTodayAt", ("time", time));
    public static string FormTomorrowAt(object time) => Table.Format("FormTomorrowAt", ("time", time));
    public static string FormPickDateTime => Table.Get("FormPickDateTime");
    public static string FormPickTooSoon => Table.Get("FormPickTooSoon");
    /// <summary>
    /// Fixed route labels, parallel in name to the FormWho choices above but under their own keys.
    /// </summary>
    public static string FormRouteGroup => Table.Get("FormRouteGroup");
    public static string FormRoutePeople => Table.Get("FormRoutePeople");
    public static string FormRouteLine => Table.Get("FormRouteLine");
    public static string FormRouteSelf => Table.Get("FormRouteSelf");
    /// <summary>
    /// The min and max texts are fixed. The actual limits are not known or enforced in this method.
    /// </summary>
    public static string FormPeopleMin => Table.Get("FormPeopleMin");
    public static string FormPeopleMax => Table.Get("FormPeopleMax");
    public static string FormPeopleSearch => Table.Get("FormPeopleSearch");
    /// <summary>
    /// names is one object, so joining several people into one value has to happen before this
    /// call.
    /// </summary>
    public static string FormPeopleTo(object names) => Table.Format("FormPeopleTo", ("names", names));
    /// <summary>
    /// The call date is passed as an object under "date".
    /// </summary>
    public static string FormFromCall(object date) => Table.Format("FormFromCall", ("date", date));
    public static string FormOpenCall => Table.Get("FormOpenCall");
    /// <summary>
    /// Fixed dictation texts covering start, stop, listening, on/off and the three cases where
    /// dictation can't run (busy call, unavailable, denied).
    /// </summary>
    public static string DictStart => Table.Get("DictStart");
    public static string DictStop => Table.Get("DictStop");
    public static string DictListening => Table.Get("DictListening");
    public static string DictOn => Table.Get("DictOn");
    public static string DictOff => Table.Get("DictOff");
    public static string DictBusyCall => Table.Get("DictBusyCall");
    public static string DictUnavailable => Table.Get("DictUnavailable");
    public static string DictDenied => Table.Get("DictDenied");
    public static string FormInHour => Table.Get("FormInHour");
    /// <summary>
    /// The chip keys and the FormTodayAt and FormTomorrowAt keys share the "time" placeholder but
    /// are separate keys, so chips and full labels can be worded differently.
    /// </summary>
    public static string FormTodayChip(object time) => Table.Format("FormTodayChip", ("time", time));
    public static string FormTomorrowChip(object time) => Table.Format("FormTomorrowChip", ("time", time));
    public static string FormWhenOther => Table.Get("FormWhenOther");
    public static string FormWhenPassed => Table.Get("FormWhenPassed");
    public static string FormNumberEdit => Table.Get("FormNumberEdit");
    public static string FormMore => Table.Get("FormMore");
    /// <summary>
    /// FormMoreLine takes the line as an object. FormMoreMeToo is fixed.
    /// </summary>
    public static string FormMoreLine(object line) => Table.Format("FormMoreLine", ("line", line));
    public static string FormMoreMeToo => Table.Get("FormMoreMeToo");
    /// <summary>
    /// The expand text takes a count. The collapse text FormWhoLess takes none.
    /// </summary>
    public static string FormWhoMore(object n) => Table.Format("FormWhoMore", ("n", n));
    public static string FormWhoLess => Table.Get("FormWhoLess");
    /// <summary>
    /// Nothing checks that n is at most max. For example, FormPeopleCount(2, 5) becomes ("n", 2),
    /// ("max", 5), and FormPeopleCount(7, 5) is passed just the same.
    /// </summary>
    public static string FormPeopleCount(object n, object max) => Table.Format("FormPeopleCount", ("n", n), ("max", max));
    public static string FormPeopleNone => Table.Get("FormPeopleNone");
    public static string FormLoading => Table.Get("FormLoading");
    public static string FormOpenCase => Table.Get("FormOpenCase");
    public static string FormAppend => Table.Get("FormAppend");
    /// <summary>
    /// The recipient and time go through as "who" and "when", in that order.
    /// </summary>
    public static string FormCreatedTo(object who, object when) => Table.Format("FormCreatedTo", ("who", who), ("when", when));
    public static string FormOpen => Table.Get("FormOpen");
    public static string FormClose => Table.Get("FormClose");
    /// <summary>
    /// Labels for AI-assisted filling and its status. Each FormAiWhy key below gives a separate
    /// reason the AI option is unavailable; none carries a placeholder.
    /// </summary>
    public static string FormAiFill => Table.Get("FormAiFill");
    public static string FormManual => Table.Get("FormManual");
    public static string FormAiCard => Table.Get("FormAiCard");
    public static string FormAiChecking => Table.Get("FormAiChecking");
    public static string FormAiWhyOwner => Table.Get("FormAiWhyOwner");
    public static string FormAiEnable => Table.Get("FormAiEnable");
    public static string FormAiWhyStaff => Table.Get("FormAiWhyStaff");
    public static string FormAiWhyNoRecording => Table.Get("FormAiWhyNoRecording");
    public static string FormAiWhyPersonal => Table.Get("FormAiWhyPersonal");
    public static string FormAiWhyNoSource => Table.Get("FormAiWhyNoSource");
    public static string FormAiWhyBudget => Table.Get("FormAiWhyBudget");
    public static string FormAiWhyMerged => Table.Get("FormAiWhyMerged");
    public static string FormAiWhyUnavailable => Table.Get("FormAiWhyUnavailable");
    /// <summary>
    /// There are three creation messages: with AI, without AI, and the call-based AI variant
    /// further down. Only the AI forms take who and when.
    /// </summary>
    public static string FormCreatedAi(object who, object when) => Table.Format("FormCreatedAi", ("who", who), ("when", when));
    public static string FormCreatedNoAi => Table.Get("FormCreatedNoAi");
    public static string BadgeAiFilling => Table.Get("BadgeAiFilling");
    public static string BadgeAiFilled => Table.Get("BadgeAiFilled");
    /// <summary>
    /// Both methods pass the text as an object under "text". The remaining AI task messages are
    /// fixed.
    /// </summary>
    public static string TaskAiFilled(object text) => Table.Format("TaskAiFilled", ("text", text));
    public static string TaskAiFailed => Table.Get("TaskAiFailed");
    public static string TaskAiEmpty => Table.Get("TaskAiEmpty");
    public static string TaskAiWish(object text) => Table.Format("TaskAiWish", ("text", text));
    public static string TaskAiFix => Table.Get("TaskAiFix");
    public static string TaskAiRelease => Table.Get("TaskAiRelease");
    public static string TaskAiPreparing => Table.Get("TaskAiPreparing");
    /// <summary>
    /// Texts for editing a task. Only TaskEditNow carries a value, the current text.
    /// </summary>
    public static string TaskEditTitle => Table.Get("TaskEditTitle");
    public static string TaskEditSave => Table.Get("TaskEditSave");
    public static string TaskEditSaved => Table.Get("TaskEditSaved");
    public static string TaskEditConflict => Table.Get("TaskEditConflict");
    public static string TaskEditNow(object text) => Table.Format("TaskEditNow", ("text", text));
    public static string TaskEditAiStill => Table.Get("TaskEditAiStill");
    /// <summary>
    /// The call-based AI card text. Its companion FormCreatedAiCall uses the same placeholders as
    /// FormCreatedAi.
    /// </summary>
    public static string FormAiCardCall => Table.Get("FormAiCardCall");
    public static string FormCreatedAiCall(object who, object when) => Table.Format("FormCreatedAiCall", ("who", who), ("when", when));
    /// <summary>
    /// Badges for AI filling after a call and for tasks that need manual filling.
    /// </summary>
    public static string BadgeAiAfterCall => Table.Get("BadgeAiAfterCall");
    public static string BadgeNeedsManual => Table.Get("BadgeNeedsManual");
    /// <summary>
    /// Fixed messages for sending without text and for a task needing manual work.
    /// </summary>
    public static string TaskSendNoText => Table.Get("TaskSendNoText");
    public static string TaskNeedsManual => Table.Get("TaskNeedsManual");
    /// <summary>
    /// Fixed button labels on the diagnostics screen.
    /// </summary>
    public static string DiagBack => Table.Get("DiagBack");
    public static string DiagShare => Table.Get("DiagShare");
    public static string DiagCopy => Table.Get("DiagCopy");
    public static string DiagRefresh => Table.Get("DiagRefresh");
    /// <summary>
    /// The version and the code go through as two separate placeholders, so the report line shows
    /// both without the caller combining them.
    /// </summary>
    public static string DiagReportVersion(object version, object code) => Table.Format("DiagReportVersion", ("version", version), ("code", code));
    public static string DiagReportDevice(object device) => Table.Format("DiagReportDevice", ("device", device));
    public static string DiagDiagTitle => Table.Get("DiagDiagTitle");
    public static string DiagDiagReportTitle => Table.Get("DiagDiagReportTitle");
    public static string DiagDiagShareChooser => Table.Get("DiagDiagShareChooser");
    /// <summary>
    /// The engine state is passed as an object. The fixed DiagEngine texts below are their own
    /// keys, and this method does not pick one of them.
    /// </summary>
    public static string DiagDiagEngine(object state) => Table.Format("DiagDiagEngine", ("state", state));
    public static string DiagDiagReportAccounts => Table.Get("DiagDiagReportAccounts");
    public static string DiagDiagReportNone => Table.Get("DiagDiagReportNone");
    /// <summary>
    /// The log line count is passed as "n".
    /// </summary>
    public static string DiagDiagReportLog(object n) => Table.Format("DiagDiagReportLog", ("n", n));
    public static string DiagDiagStateTitle => Table.Get("DiagDiagStateTitle");
    /// <summary>
    /// For example, DiagDiagRegistered(1, 2) becomes ("ok", 1), ("total", 2). No check ties ok to
    /// total.
    /// </summary>
    public static string DiagDiagRegistered(object ok, object total) => Table.Format("DiagDiagRegistered", ("ok", ok), ("total", total));
    public static string DiagDiagOpenAnalytics => Table.Get("DiagDiagOpenAnalytics");
    public static string DiagDiagOpenChannelTest => Table.Get("DiagDiagOpenChannelTest");
    public static string DiagDiagLogTitle => Table.Get("DiagDiagLogTitle");
    public static string DiagDiagLogEmpty => Table.Get("DiagDiagLogEmpty");
    /// <summary>
    /// The SIP code and the last-success time each go through under their own single placeholder.
    /// </summary>
    public static string DiagDiagSipCode(object code) => Table.Format("DiagDiagSipCode", ("code", code));
    public static string DiagDiagLastOk(object time) => Table.Format("DiagDiagLastOk", ("time", time));
    /// <summary>
    /// Four fixed engine states: stopped, starting, started and error.
    /// </summary>
    public static string DiagEngineStopped => Table.Get("DiagEngineStopped");
    public static string DiagEngineStarting => Table.Get("DiagEngineStarting");
    public static string DiagEngineStarted => Table.Get("DiagEngineStarted");
    public static string DiagEngineError => Table.Get("DiagEngineError");
    /// <summary>
    /// Five fixed registration states, including the case with no registration.
    /// </summary>
    public static string DiagRegOk => Table.Get("DiagRegOk");
    public static string DiagRegProgress => Table.Get("DiagRegProgress");
    public static string DiagRegFailed => Table.Get("DiagRegFailed");
    public static string DiagRegCleared => Table.Get("DiagRegCleared");
    public static string DiagRegNone => Table.Get("DiagRegNone");
    /// <summary>
    /// Texts for the connection check screen and its report, which has separate title and
    /// share-chooser keys from the DiagDiag ones above.
    /// </summary>
    public static string DiagCheckTitle => Table.Get("DiagCheckTitle");
    public static string DiagCheckReportTitle => Table.Get("DiagCheckReportTitle");
    public static string DiagCheckShareChooser => Table.Get("DiagCheckShareChooser");
    public static string DiagCheckIntro => Table.Get("DiagCheckIntro");
    public static string DiagCheckRunning => Table.Get("DiagCheckRunning");
    public static string DiagCheckStart => Table.Get("DiagCheckStart");
    public static string DiagCheckAgain => Table.Get("DiagCheckAgain");
    /// <summary>
    /// The count of failed checks goes through unchanged as "n". For example, 0 becomes ("n", 0)
    /// and is passed like any other value.
    /// </summary>
    public static string DiagCheckSummaryFail(object n) => Table.Format("DiagCheckSummaryFail", ("n", n));
}
