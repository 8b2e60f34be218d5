/*
 * Exposes phone UI text (PBX call-routing steps, ring-signal settings, the task and message
 * screens, dictation and diagnostics) as static members of one partial class, so callers name a
 * member instead of typing a raw key. Every member here passes a key string that is spelled
 * exactly like the member's own name to Table. Parameterless properties call Table.Get, and
 * methods that take values call Table.Format with (label, value) pairs. Each label repeats the
 * parameter name, which keeps a template's placeholders and the call arguments lined up. No state
 * is held in this file, and the getters can be read in any order.
 */
using Garvora.UI.Localization;

/*
 * PhoneStrings — фасад над таблицей строк телефона
 * с КОМПИЛЯЦИОННОЙ проверкой.
 *
 * !!! НЕ ПРАВЬ ЭТОТ ФАЙЛ КАК ЯЗЫК !!!
 *   Здесь — английский, «земля». Перевод — Resources/strings.<код>.json.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Three labelled values go to Format, and only the labels tie each value to a slot in the
    /// template, so tuple order here need not follow word order in a translation; renaming a label
    /// here means changing every translated template with it.
    /// </summary>
    public static string PbxQueueConnect(object name, object who, object wait) => Table.Format("PbxQueueConnect", ("name", name), ("who", who), ("wait", wait));

    /// <summary>
    /// Four arguments, each typed object, so callers can pass a number such as position 3 or a
    /// preformatted wait string; how each value is rendered is left entirely to Table.Format.
    /// </summary>
    public static string PbxQueueAbandon(object name, object guest, object position, object wait) => Table.Format("PbxQueueAbandon", ("name", name), ("guest", guest), ("position", position), ("wait", wait));

    /// <summary>
    /// Shares the name, position and wait labels with PbxQueueAbandon but has no guest, so a
    /// template written for one cannot be reused for the other without dropping or adding a
    /// placeholder.
    /// </summary>
    public static string PbxQueueTimeout(object name, object position, object wait) => Table.Format("PbxQueueTimeout", ("name", name), ("position", position), ("wait", wait));

    /// <summary>
    /// Unlike PbxQueueUnreached just below, this key takes the same two labels, so the two outcomes
    /// differ only in the key and the template text it selects.
    /// </summary>
    public static string PbxQueueNoanswer(object name, object who) => Table.Format("PbxQueueNoanswer", ("name", name), ("who", who));

    public static string PbxQueueUnreached(object name, object who) => Table.Format("PbxQueueUnreached", ("name", name), ("who", who));

    /// <summary>
    /// The smallest queue template, with one name slot.
    /// </summary>
    public static string PbxQueueStep(object name) => Table.Format("PbxQueueStep", ("name", name));

    /// <summary>Причина ухода из очереди.</summary>
    public static string PbxQueueLeaveReasonTimeout => Table.Get("PbxQueueLeaveReasonTimeout");
    /// <summary>
    /// These getters differ from the one above only by suffix; the key keeps the suffix casing as
    /// written (Joinempty, Leaveunavail), so a rename must change the member and the key string
    /// together.
    /// </summary>
    public static string PbxQueueLeaveReasonFull => Table.Get("PbxQueueLeaveReasonFull");
    public static string PbxQueueLeaveReasonJoinempty => Table.Get("PbxQueueLeaveReasonJoinempty");
    public static string PbxQueueLeaveReasonLeaveempty => Table.Get("PbxQueueLeaveReasonLeaveempty");
    public static string PbxQueueLeaveReasonJoinunavail => Table.Get("PbxQueueLeaveReasonJoinunavail");
    public static string PbxQueueLeaveReasonLeaveunavail => Table.Get("PbxQueueLeaveReasonLeaveunavail");
    /// <summary>
    /// Expression-bodied getters run on every read, so nothing is cached here and each access looks
    /// the key up through Table.Get again.
    /// </summary>
    public static string PbxQueueLeaveReasonContinue => Table.Get("PbxQueueLeaveReasonContinue");

    /// <summary>Кто положил линию.</summary>
    public static string PbxHangupByCaller => Table.Get("PbxHangupByCaller");
    /// <summary>
    /// Three fixed labels with no arguments; which side ended the call is decided by the caller
    /// before it picks one of these getters.
    /// </summary>
    public static string PbxHangupByCallee => Table.Get("PbxHangupByCallee");
    public static string PbxHangupByPbx => Table.Get("PbxHangupByPbx");

    /// <summary>Действия обхода.</summary>
    public static string PbxActionsOperator => Table.Get("PbxActionsOperator");
    /// <summary>
    /// Each action label is a separate getter rather than one method keyed by an enum, so a caller
    /// that maps actions to text needs one branch per member.
    /// </summary>
    public static string PbxActionsGreeting => Table.Get("PbxActionsGreeting");
    public static string PbxActionsBot => Table.Get("PbxActionsBot");
    public static string PbxActionsSecretary => Table.Get("PbxActionsSecretary");
    public static string PbxActionsEcho => Table.Get("PbxActionsEcho");
    public static string PbxActionsHangup => Table.Get("PbxActionsHangup");
    public static string PbxActionsExtension => Table.Get("PbxActionsExtension");
    public static string PbxActionsRingGroup => Table.Get("PbxActionsRingGroup");
    public static string PbxActionsVoicemail => Table.Get("PbxActionsVoicemail");
    /// <summary>
    /// The last of the ten action getters; a new action needs a new member here and a matching key
    /// in every string table, because nothing in this file falls back to a default.
    /// </summary>
    public static string PbxActionsForwardExternal => Table.Get("PbxActionsForwardExternal");

    /// <summary>Префикс внутреннего номера; имя дописывается сразу за ним.</summary>
    public static string PbxExt => Table.Get("PbxExt");

    /// <summary>Обобщённое описание хода обхода.</summary>
    public static string PbxStepRule => Table.Get("PbxStepRule");
    /// <summary>
    /// Two plain step labels; only PbxStepDialTimeout below has a slot.
    /// </summary>
    public static string PbxStepMode => Table.Get("PbxStepMode");
    public static string PbxStepDial => Table.Get("PbxStepDial");
    /// <summary>
    /// The timeout count n is passed unconverted, for example 20 becomes the pair ("n", 20), and
    /// Format alone decides the digits and any unit wording.
    /// </summary>
    public static string PbxStepDialTimeout(object n) => Table.Format("PbxStepDialTimeout", ("n", n));

    /// <summary>Крючок результата звонка — шаг журнала.</summary>
    public static string PbxStepDialResult => Table.Get("PbxStepDialResult");
    /// <summary>
    /// A plain label, placed next to the dial-result getter because the two describe neighbouring
    /// journal steps.
    /// </summary>
    public static string PbxStepFallback => Table.Get("PbxStepFallback");
    /// <summary>
    /// Two slots, name and ext, so one line of the journal can carry a group and its extension
    /// together.
    /// </summary>
    public static string PbxStepGroup(object name, object ext) => Table.Format("PbxStepGroup", ("name", name), ("ext", ext));

    /// <summary>Пропуск шага с причиной.</summary>
    public static string PbxStepSkip(object who, object reason) => Table.Format("PbxStepSkip", ("who", who), ("reason", reason));

    /// <summary>
    /// The success and failure transfer getters take identical kind, by and to labels, so a caller
    /// can pick either one from the outcome and pass the same three arguments.
    /// </summary>
    public static string PbxStepTransfer(object kind, object by, object to) => Table.Format("PbxStepTransfer", ("kind", kind), ("by", by), ("to", to));
    public static string PbxStepTransferFailed(object kind, object by, object to) => Table.Format("PbxStepTransferFailed", ("kind", kind), ("by", by), ("to", to));

    /// <summary>
    /// Two fixed labels that close out the step getters.
    /// </summary>
    public static string PbxStepNoanswer => Table.Get("PbxStepNoanswer");
    public static string PbxStepRelease => Table.Get("PbxStepRelease");

    /// <summary>Длительности и условия.</summary>
    public static string PbxRangFor(object n) => Table.Format("PbxRangFor", ("n", n));
    public static string PbxAnsweredAfter(object n) => Table.Format("PbxAnsweredAfter", ("n", n));

    /// <summary>Заглушка невыполнимого шага и предел цепочки.</summary>
    public static string PbxBlocked => Table.Get("PbxBlocked");
    /// <summary>
    /// A plain getter with no arguments, like PbxBlocked above it.
    /// </summary>
    public static string PbxLegCap => Table.Get("PbxLegCap");

    /// <summary>Вид сигнала — «вызов через шлюз», «прямой», «внутренний», «перевод».</summary>
    public static string RsKindDistributed => Table.Get("RsKindDistributed");
    public static string RsKindDirect => Table.Get("RsKindDirect");
    public static string RsKindInternal => Table.Get("RsKindInternal");
    public static string RsKindTransfer => Table.Get("RsKindTransfer");

    /// <summary>Пояснения единой таблицы: посреднический, гудки, внутренние, перезвоны.</summary>
    public static string RsHintDistributed => Table.Get("RsHintDistributed");
    public static string RsHintDirect => Table.Get("RsHintDirect");
    public static string RsHintInternal => Table.Get("RsHintInternal");
    public static string RsHintTransfer => Table.Get("RsHintTransfer");

    /// <summary>Сигналы ОТВЕТОВ АТС и сигналы ТЕБЯ — разделы одного экрана.</summary>
    public static string RsPbxSignalsTitle => Table.Get("RsPbxSignalsTitle");
    public static string RsPbxSignalsHint => Table.Get("RsPbxSignalsHint");
    public static string RsMySignalsTitle => Table.Get("RsMySignalsTitle");
    public static string RsMySignalsHint => Table.Get("RsMySignalsHint");

    /// <summary>Наследование звука: «Наследую от «{what}»» / от связки по умолчанию.</summary>
    public static string RsInherit(object what) => Table.Format("RsInherit", ("what", what));
    public static string RsInheritFactory => Table.Get("RsInheritFactory");

    /// <summary>Подпись значка «заводской», имя связки по умолчанию и группа всего каталога.</summary>
    public static string RsFactory => Table.Get("RsFactory");
    public static string RsCatalogGroup => Table.Get("RsCatalogGroup");

    // Подпись настроения связки: спокойный / срочный.
    public static string RsCharacterCalm => Table.Get("RsCharacterCalm");
    public static string RsCharacterUrgent => Table.Get("RsCharacterUrgent");
    // Реплика говорящего «от кого» — от вызывающего / оператора / площадки.
    public static string RsFromConnection => Table.Get("RsFromConnection");
    public static string RsFromOperator => Table.Get("RsFromOperator");
    public static string RsFromLocation => Table.Get("RsFromLocation");
    public static string RsPlay => Table.Get("RsPlay");
    public static string RsStop => Table.Get("RsStop");
    /// <summary>
    /// A fixed message with no slot for an error detail, so any cause of the failure is not shown
    /// through this string.
    /// </summary>
    public static string RsPreviewFailed => Table.Get("RsPreviewFailed");
    public static string RsClose => Table.Get("RsClose");
    public static string RsModeOne => Table.Get("RsModeOne");
    public static string RsModeByKind => Table.Get("RsModeByKind");
    public static string RsAllLabel => Table.Get("RsAllLabel");

    /// <summary>Состояния сохранения и загрузки сигналов.</summary>
    public static string RsNeedsUpdate => Table.Get("RsNeedsUpdate");
    public static string RsSaving => Table.Get("RsSaving");
    public static string RsSaveFailed => Table.Get("RsSaveFailed");
    public static string RsErrUnknown => Table.Get("RsErrUnknown");
    public static string RsVenueTones => Table.Get("RsVenueTones");
    public static string RsCantChange => Table.Get("RsCantChange");
    public static string RsSignalsOff => Table.Get("RsSignalsOff");
    public static string RsLoadFailed => Table.Get("RsLoadFailed");
    /// <summary>
    /// The retry caption is separate from the load-failure text, so the two can be shown side by
    /// side.
    /// </summary>
    public static string RsRetry => Table.Get("RsRetry");
    public static string RsAppOverridePbx => Table.Get("RsAppOverridePbx");
    public static string RsNoPlace => Table.Get("RsNoPlace");
    /// <summary>
    /// Last of the save and load getters; like the rest it takes no detail about what conflicted.
    /// </summary>
    public static string RsConflict => Table.Get("RsConflict");

    /// <summary>Экран задач.</summary>
    public static string TaskChannel => Table.Get("TaskChannel");
    /// <summary>
    /// The quiet variant and its hint are separate keys from the plain channel label.
    /// </summary>
    public static string TaskChannelQuiet => Table.Get("TaskChannelQuiet");
    public static string TaskChannelHint => Table.Get("TaskChannelHint");
    /// <summary>
    /// The line is passed as one object; when there is no line the caller uses TaskTitleNoLine
    /// instead, since nothing here checks for null or picks a variant.
    /// </summary>
    public static string TaskTitle(object line) => Table.Format("TaskTitle", ("line", line));
    public static string TaskTitleNoLine => Table.Get("TaskTitleNoLine");
    /// <summary>
    /// Counts such as n here are passed unchanged, and nothing in this file chooses a plural form,
    /// so the whole wording for a given n comes from the table's template.
    /// </summary>
    public static string TaskSummary(object n) => Table.Format("TaskSummary", ("n", n));
    public static string TaskNewGeneric => Table.Get("TaskNewGeneric");
    public static string TaskFrom(object name) => Table.Format("TaskFrom", ("name", name));
    public static string TaskFromSite => Table.Get("TaskFromSite");
    /// <summary>
    /// TaskWaiting takes a count n while TaskWaitingLabel takes an age value; both leave units and
    /// formatting to the template and to Format.
    /// </summary>
    public static string TaskWaiting(object n) => Table.Format("TaskWaiting", ("n", n));
    public static string TaskWaitingLabel(object age) => Table.Format("TaskWaitingLabel", ("age", age));
    public static string TaskJustNow => Table.Get("TaskJustNow");
    public static string TaskOverdue => Table.Get("TaskOverdue");
    /// <summary>
    /// Three action captions with no arguments.
    /// </summary>
    public static string TaskTake => Table.Get("TaskTake");
    public static string TaskCall => Table.Get("TaskCall");
    public static string TaskNotNow => Table.Get("TaskNotNow");
    /// <summary>
    /// A named taker uses this method; when no name is known the caller switches to
    /// TaskTakenBySomeone.
    /// </summary>
    public static string TaskTakenBy(object name) => Table.Format("TaskTakenBy", ("name", name));
    public static string TaskTakenBySomeone => Table.Get("TaskTakenBySomeone");
    /// <summary>
    /// The name slot here is labelled like the one in TaskTakenBy, but the key is different.
    /// </summary>
    public static string TaskBusyCalling(object name) => Table.Format("TaskBusyCalling", ("name", name));
    public static string TaskClosed => Table.Get("TaskClosed");
    public static string TaskTookIt => Table.Get("TaskTookIt");
    public static string TaskQueued => Table.Get("TaskQueued");
    public static string TaskTaking => Table.Get("TaskTaking");
    public static string TaskOffline => Table.Get("TaskOffline");
    /// <summary>
    /// The code is passed through as an object, so a numeric code such as 404 reaches the template
    /// unconverted.
    /// </summary>
    public static string TaskFailed(object code) => Table.Format("TaskFailed", ("code", code));
    /// <summary>
    /// Sits among the task getters, yet lookup goes only by its key, so its place in the file has
    /// no effect.
    /// </summary>
    public static string FormForbidden => Table.Get("FormForbidden");
    /// <summary>
    /// The busy chip and the more counter each take one count n, with the same label.
    /// </summary>
    public static string TaskChipBusy(object n) => Table.Format("TaskChipBusy", ("n", n));
    public static string TaskMore(object n) => Table.Format("TaskMore", ("n", n));

    /// <summary>Меню зоны сообщения.</summary>
    public static string TaskSourceTask => Table.Get("TaskSourceTask");
    public static string TaskCancelTask => Table.Get("TaskCancelTask");
    public static string TaskCanceledDone => Table.Get("TaskCanceledDone");

    /// <summary>Значки состояния строк списка.</summary>
    public static string BadgeTakenBy(object name) => Table.Format("BadgeTakenBy", ("name", name));
    public static string BadgeTakenByMe => Table.Get("BadgeTakenByMe");
    public static string BadgeCallingBy(object name) => Table.Format("BadgeCallingBy", ("name", name));
    public static string BadgeCallingMe => Table.Get("BadgeCallingMe");
    public static string BadgeSearching => Table.Get("BadgeSearching");
    public static string BadgeHours => Table.Get("BadgeHours");
    /// <summary>
    /// The time slot receives an already prepared value; nothing is computed from it here.
    /// </summary>
    public static string BadgeNotBefore(object time) => Table.Format("BadgeNotBefore", ("time", time));
    /// <summary>
    /// The returned badge takes a name in the same way as the taken and calling badges.
    /// </summary>
    public static string BadgeReturned(object name) => Table.Format("BadgeReturned", ("name", name));

    /// <summary>Экран нового сообщения.</summary>
    public static string FormAdd => Table.Get("FormAdd");
    public static string FormTitle => Table.Get("FormTitle");
    public static string FormNumber => Table.Get("FormNumber");
    /// <summary>
    /// A fixed message; it does not carry the rejected number.
    /// </summary>
    public static string FormNumberInvalid => Table.Get("FormNumberInvalid");
    public static string FormName => Table.Get("FormName");
    public static string FormComment => Table.Get("FormComment");
    public static string FormLine => Table.Get("FormLine");
    public static string FormLineDefault => Table.Get("FormLineDefault");
    public static string FormWhen => Table.Get("FormWhen");
    public static string FormNow => Table.Get("FormNow");
    /// <summary>
    /// Minutes and hours each have their own key with the label n, for example FormInMin(15) or
    /// FormInHours(2); no conversion between the two happens here.
    /// </summary>
    public static string FormInMin(object n) => Table.Format("FormInMin", ("n", n));
    public static string FormInHours(object n) => Table.Format("FormInHours", ("n", n));
    public static string FormTomorrow => Table.Get("FormTomorrow");
    /// <summary>
    /// Routing and picker captions, all fixed text.
    /// </summary>
    public static string FormWho => Table.Get("FormWho");
    public static string FormByLine => Table.Get("FormByLine");
    public static string FormGroup => Table.Get("FormGroup");
    public static string FormPerson => Table.Get("FormPerson");
    public static string FormSelf => Table.Get("FormSelf");
    public static string FormPickGroup => Table.Get("FormPickGroup");
    public static string FormPickPerson => Table.Get("FormPickPerson");
    public static string FormIncludeMe => Table.Get("FormIncludeMe");
    public static string FormDue => Table.Get("FormDue");
    /// <summary>
    /// Due rules and due-today are separate keys, so each can be worded on its own.
    /// </summary>
    public static string FormDueRules => Table.Get("FormDueRules");
    public static string FormDueToday => Table.Get("FormDueToday");
    public static string FormCreate => Table.Get("FormCreate");
    public static string FormCancel => Table.Get("FormCancel");
    /// <summary>
    /// Created, merged and reopened are separate fixed results, and the caller shows whichever one
    /// happened.
    /// </summary>
    public static string FormCreated => Table.Get("FormCreated");
    public static string FormMerged => Table.Get("FormMerged");
    public static string FormReopened => Table.Get("FormReopened");
    public static string FormLater => Table.Get("FormLater");
    /// <summary>
    /// The when value arrives prepared by the caller, for example a string built with FormTodayAt,
    /// and is placed into this template unchanged.
    /// </summary>
    public static string FormLaterValue(object when) => Table.Format("FormLaterValue", ("when", when));

    /// <summary>Строки человеческого описания даты выбора — «сегодня в 17:30» и т.д.
    /// Часовой пояс и формат локализуются в рантайме, а ключ хранит только смысл
    /// и время шаблоном «{time}».</summary>
    public static string FormTodayAt(object time) => Table.Format("FormTodayAt", ("time", time));
    /// <summary>
    /// Same time label as FormTodayAt; a caller picks today or tomorrow and passes the same time
    /// value.
    /// </summary>
    public static string FormTomorrowAt(object time) => Table.Format("FormTomorrowAt", ("time", time));
    public static string FormPickDateTime => Table.Get("FormPickDateTime");
    /// <summary>
    /// A fixed message with no slot for the earliest allowed time.
    /// </summary>
    public static string FormPickTooSoon => Table.Get("FormPickTooSoon");
    /// <summary>
    /// Four route captions that follow the FormWho choices.
    /// </summary>
    public static string FormRouteGroup => Table.Get("FormRouteGroup");
    public static string FormRoutePeople => Table.Get("FormRoutePeople");
    public static string FormRouteLine => Table.Get("FormRouteLine");
    public static string FormRouteSelf => Table.Get("FormRouteSelf");
    /// <summary>
    /// The minimum and maximum messages are fixed text; the limits themselves are not passed in.
    /// </summary>
    public static string FormPeopleMin => Table.Get("FormPeopleMin");
    public static string FormPeopleMax => Table.Get("FormPeopleMax");
    public static string FormPeopleSearch => Table.Get("FormPeopleSearch");
    /// <summary>
    /// The names slot takes a single object, so joining several people into one string happens
    /// before this call.
    /// </summary>
    public static string FormPeopleTo(object names) => Table.Format("FormPeopleTo", ("names", names));
    /// <summary>
    /// The date is passed through unchanged.
    /// </summary>
    public static string FormFromCall(object date) => Table.Format("FormFromCall", ("date", date));
    public static string FormOpenCall => Table.Get("FormOpenCall");

    /// <summary>Диктовка.</summary>
    public static string DictStart => Table.Get("DictStart");
    public static string DictStop => Table.Get("DictStop");
    public static string DictListening => Table.Get("DictListening");
    public static string DictOn => Table.Get("DictOn");
    public static string DictOff => Table.Get("DictOff");
    public static string DictBusyCall => Table.Get("DictBusyCall");
    public static string DictUnavailable => Table.Get("DictUnavailable");
    /// <summary>
    /// A fixed message with no slot for why access was refused.
    /// </summary>
    public static string DictDenied => Table.Get("DictDenied");

    /// <summary>Чипы выбора «когда».</summary>
    public static string FormInHour => Table.Get("FormInHour");
    public static string FormTodayChip(object time) => Table.Format("FormTodayChip", ("time", time));
    public static string FormTomorrowChip(object time) => Table.Format("FormTomorrowChip", ("time", time));
    /// <summary>
    /// Plain captions for the other-time and passed-time chips.
    /// </summary>
    public static string FormWhenOther => Table.Get("FormWhenOther");
    public static string FormWhenPassed => Table.Get("FormWhenPassed");
    public static string FormNumberEdit => Table.Get("FormNumberEdit");
    public static string FormMore => Table.Get("FormMore");
    /// <summary>
    /// The line slot is labelled like the one in TaskTitle, but it belongs to a different key.
    /// </summary>
    public static string FormMoreLine(object line) => Table.Format("FormMoreLine", ("line", line));
    public static string FormMoreMeToo => Table.Get("FormMoreMeToo");
    /// <summary>
    /// FormWhoMore takes the hidden count n, and FormWhoLess has no argument.
    /// </summary>
    public static string FormWhoMore(object n) => Table.Format("FormWhoMore", ("n", n));
    public static string FormWhoLess => Table.Get("FormWhoLess");

    /// <summary>Счётчик отбора людей.</summary>
    public static string FormPeopleCount(object n, object max) => Table.Format("FormPeopleCount", ("n", n), ("max", max));
    /// <summary>
    /// The empty and loading states are fixed text.
    /// </summary>
    public static string FormPeopleNone => Table.Get("FormPeopleNone");
    public static string FormLoading => Table.Get("FormLoading");

    /// <summary>Дело.</summary>
    public static string FormOpenCase => Table.Get("FormOpenCase");
    public static string FormAppend => Table.Get("FormAppend");
    /// <summary>
    /// Same who and when labels as FormCreatedAi and FormCreatedAiCall, but each uses its own key,
    /// so the three can be worded apart.
    /// </summary>
    public static string FormCreatedTo(object who, object when) => Table.Format("FormCreatedTo", ("who", who), ("when", when));
    public static string FormOpen => Table.Get("FormOpen");
    public static string FormClose => Table.Get("FormClose");
    public static string FormAiFill => Table.Get("FormAiFill");
    public static string FormManual => Table.Get("FormManual");
    public static string FormAiCard => Table.Get("FormAiCard");

    /// <summary>Карточка состояния ИИ под полем «Текст».</summary>
    public static string FormAiChecking => Table.Get("FormAiChecking");
    public static string FormAiWhyOwner => Table.Get("FormAiWhyOwner");
    public static string FormAiEnable => Table.Get("FormAiEnable");
    public static string FormAiWhyStaff => Table.Get("FormAiWhyStaff");
    public static string FormAiWhyNoRecording => Table.Get("FormAiWhyNoRecording");
    public static string FormAiWhyPersonal => Table.Get("FormAiWhyPersonal");
    public static string FormAiWhyNoSource => Table.Get("FormAiWhyNoSource");
    public static string FormAiWhyBudget => Table.Get("FormAiWhyBudget");
    public static string FormAiWhyMerged => Table.Get("FormAiWhyMerged");
    /// <summary>
    /// Last reason getter; like the rest it carries no detail.
    /// </summary>
    public static string FormAiWhyUnavailable => Table.Get("FormAiWhyUnavailable");

    /// <summary>«Создано {who} · {when}» и вариант без ИИ.</summary>
    public static string FormCreatedAi(object who, object when) => Table.Format("FormCreatedAi", ("who", who), ("when", when));
    /// <summary>
    /// The no-AI variant has no slots, so it shows neither who nor when.
    /// </summary>
    public static string FormCreatedNoAi => Table.Get("FormCreatedNoAi");

    /// <summary>Карточка пополнения дела и прогресс ответа ИИ.</summary>
    public static string BadgeAiFilling => Table.Get("BadgeAiFilling");
    public static string BadgeAiFilled => Table.Get("BadgeAiFilled");
    /// <summary>
    /// The text is embedded as a single value in the template.
    /// </summary>
    public static string TaskAiFilled(object text) => Table.Format("TaskAiFilled", ("text", text));
    public static string TaskAiFailed => Table.Get("TaskAiFailed");
    public static string TaskAiEmpty => Table.Get("TaskAiEmpty");
    /// <summary>
    /// The same text label as TaskAiFilled, used with a different key.
    /// </summary>
    public static string TaskAiWish(object text) => Table.Format("TaskAiWish", ("text", text));
    public static string TaskAiFix => Table.Get("TaskAiFix");
    public static string TaskAiRelease => Table.Get("TaskAiRelease");
    /// <summary>
    /// Plain progress and action captions for the AI reply.
    /// </summary>
    public static string TaskAiPreparing => Table.Get("TaskAiPreparing");

    /// <summary>Правка текста и конфликт с разговором.</summary>
    public static string TaskEditTitle => Table.Get("TaskEditTitle");
    public static string TaskEditSave => Table.Get("TaskEditSave");
    public static string TaskEditSaved => Table.Get("TaskEditSaved");
    public static string TaskEditConflict => Table.Get("TaskEditConflict");
    /// <summary>
    /// The current text goes into the template through the text label; the other edit getters are
    /// fixed text.
    /// </summary>
    public static string TaskEditNow(object text) => Table.Format("TaskEditNow", ("text", text));
    public static string TaskEditAiStill => Table.Get("TaskEditAiStill");

    /// <summary>Карточка «создано из разговора автоматически».</summary>
    public static string FormAiCardCall => Table.Get("FormAiCardCall");
    /// <summary>
    /// A who and when pair, like FormCreatedAi, under a separate key.
    /// </summary>
    public static string FormCreatedAiCall(object who, object when) => Table.Format("FormCreatedAiCall", ("who", who), ("when", when));

    /// <summary>Значки «Оформлен по разговору».</summary>
    public static string BadgeAiAfterCall => Table.Get("BadgeAiAfterCall");
    public static string BadgeNeedsManual => Table.Get("BadgeNeedsManual");

    /// <summary>«Послать» при пустом тексте и предупреждение «ИИ недоступен, нужен текст».</summary>
    public static string TaskSendNoText => Table.Get("TaskSendNoText");
    public static string TaskNeedsManual => Table.Get("TaskNeedsManual");

    /// <summary>Диагностика.</summary>
    public static string DiagBack => Table.Get("DiagBack");
    public static string DiagShare => Table.Get("DiagShare");
    public static string DiagCopy => Table.Get("DiagCopy");
    public static string DiagRefresh => Table.Get("DiagRefresh");
    /// <summary>
    /// Version and code go in as separate labels, so a template can place them in any order.
    /// </summary>
    public static string DiagReportVersion(object version, object code) => Table.Format("DiagReportVersion", ("version", version), ("code", code));
    public static string DiagReportDevice(object device) => Table.Format("DiagReportDevice", ("device", device));
    public static string DiagDiagTitle => Table.Get("DiagDiagTitle");
    public static string DiagDiagReportTitle => Table.Get("DiagDiagReportTitle");
    public static string DiagDiagShareChooser => Table.Get("DiagDiagShareChooser");
    /// <summary>
    /// The state slot expects text that is already resolved, such as one of the DiagEngine getters
    /// below; this file does not map states to those labels.
    /// </summary>
    public static string DiagDiagEngine(object state) => Table.Format("DiagDiagEngine", ("state", state));
    public static string DiagDiagReportAccounts => Table.Get("DiagDiagReportAccounts");
    public static string DiagDiagReportNone => Table.Get("DiagDiagReportNone");
    /// <summary>
    /// The entry count n is passed unchanged.
    /// </summary>
    public static string DiagDiagReportLog(object n) => Table.Format("DiagDiagReportLog", ("n", n));
    public static string DiagDiagStateTitle => Table.Get("DiagDiagStateTitle");
    /// <summary>
    /// Two counts, for example (2, 3) becomes ("ok", 2) and ("total", 3); nothing here checks that
    /// ok is at most total.
    /// </summary>
    public static string DiagDiagRegistered(object ok, object total) => Table.Format("DiagDiagRegistered", ("ok", ok), ("total", total));
    public static string DiagDiagOpenAnalytics => Table.Get("DiagDiagOpenAnalytics");
    public static string DiagDiagOpenChannelTest => Table.Get("DiagDiagOpenChannelTest");
    public static string DiagDiagLogTitle => Table.Get("DiagDiagLogTitle");
    public static string DiagDiagLogEmpty => Table.Get("DiagDiagLogEmpty");
    /// <summary>
    /// A code value and a time value, each passed through to its own template.
    /// </summary>
    public static string DiagDiagSipCode(object code) => Table.Format("DiagDiagSipCode", ("code", code));
    public static string DiagDiagLastOk(object time) => Table.Format("DiagDiagLastOk", ("time", time));
    /// <summary>
    /// Four engine state labels with no arguments.
    /// </summary>
    public static string DiagEngineStopped => Table.Get("DiagEngineStopped");
    public static string DiagEngineStarting => Table.Get("DiagEngineStarting");
    public static string DiagEngineStarted => Table.Get("DiagEngineStarted");
    public static string DiagEngineError => Table.Get("DiagEngineError");
    /// <summary>
    /// Registration state labels with no arguments; choosing one from a result happens elsewhere.
    /// </summary>
    public static string DiagRegOk => Table.Get("DiagRegOk");
    public static string DiagRegProgress => Table.Get("DiagRegProgress");
    public static string DiagRegFailed => Table.Get("DiagRegFailed");
    public static string DiagRegCleared => Table.Get("DiagRegCleared");
    public static string DiagRegNone => Table.Get("DiagRegNone");
    /// <summary>
    /// A fixed title and the last member of the class.
    /// </summary>
    public static string DiagCheckTitle => Table.Get("DiagCheckTitle");
}
