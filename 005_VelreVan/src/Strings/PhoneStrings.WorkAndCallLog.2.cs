/*
 * Supplies the user-facing texts for the assistant status, the work page, the call log and call
 * detail, the CRM section, groups and queues, and the PBX call model. Each text comes from Table
 * by a string key. Parameterless members are properties that call Table.Get on every read and keep
 * no copy. Members that take values call Table.Format with the key and one name/value pair per
 * parameter, each named after its parameter. Every key string matches its member's name, but only
 * the string is passed, so renaming a member alone does not change which entry it reads.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    // Assistant status: the availability hints, the accessibility
    // sentences and the help texts.
    public static string AaStatusSetHere => Table.Get("AaStatusSetHere");
    /// <summary>
    /// Do-not-disturb on and off are two separate keys with no state argument, so the caller picks
    /// the member that matches the current state. The auto-answer pair below works the same way.
    /// </summary>
    public static string AaStatusDndOn => Table.Get("AaStatusDndOn");
    public static string AaStatusDndOff => Table.Get("AaStatusDndOff");
    public static string AaStatusAutoOn => Table.Get("AaStatusAutoOn");
    public static string AaStatusAutoOff => Table.Get("AaStatusAutoOff");
    /// <summary>
    /// AaStatusAutoAndCalls and AaStatusRefresh are fixed texts with no values to insert.
    /// </summary>
    public static string AaStatusAutoAndCalls => Table.Get("AaStatusAutoAndCalls");
    public static string AaStatusRefresh => Table.Get("AaStatusRefresh");
    /// <summary>
    /// The accessibility On, Off and Paused texts are fixed. The formatted accessibility sentences
    /// that follow take their details as values instead.
    /// </summary>
    public static string AaStatusA11yOn => Table.Get("AaStatusA11yOn");
    public static string AaStatusA11yOff => Table.Get("AaStatusA11yOff");
    public static string AaStatusA11yPaused => Table.Get("AaStatusA11yPaused");
    /// <summary>
    /// All four arguments are typed object, so a caller can pass any value, including null. The
    /// values reach Format paired with the placeholders name, state, action and consequence, in
    /// that order. For example, AaStatusA11yReady(a, b, c, d) sends ("name", a), ("state", b),
    /// ("action", c) and ("consequence", d).
    /// </summary>
    public static string AaStatusA11yReady(object name, object state, object action, object consequence) =>
        Table.Format("AaStatusA11yReady", ("name", name), ("state", state), ("action", action), ("consequence", consequence));
    /// <summary>
    /// Takes the same name, state and action pairs as AaStatusA11yReady but has no consequence
    /// placeholder.
    /// </summary>
    public static string AaStatusA11yPending(object name, object state, object action) =>
        Table.Format("AaStatusA11yPending", ("name", name), ("state", state), ("action", action));
    /// <summary>
    /// Adds a time pair between state and action. The placeholder is matched by its name, time, not
    /// by where it sits in the call.
    /// </summary>
    public static string AaStatusA11yQueued(object name, object state, object time, object action) =>
        Table.Format("AaStatusA11yQueued", ("name", name), ("state", state), ("time", time), ("action", action));
    /// <summary>
    /// Takes only the name. Nothing about state or action is passed for this case.
    /// </summary>
    public static string AaStatusA11yUnknown(object name) => Table.Format("AaStatusA11yUnknown", ("name", name));
    /// <summary>
    /// Takes name and state with no action, unlike the Ready and Pending sentences.
    /// </summary>
    public static string AaStatusA11yUnconfirmed(object name, object state) => Table.Format("AaStatusA11yUnconfirmed", ("name", name), ("state", state));
    /// <summary>
    /// Takes a reason pair where the neighbouring sentences take state. A caller moving between
    /// these members must pass the matching value.
    /// </summary>
    public static string AaStatusA11yUnavailable(object name, object reason) => Table.Format("AaStatusA11yUnavailable", ("name", name), ("reason", reason));
    /// <summary>
    /// Takes name and state, the same shape as AaStatusA11yUnconfirmed but read from its own key.
    /// </summary>
    public static string AaStatusA11yBusy(object name, object state) => Table.Format("AaStatusA11yBusy", ("name", name), ("state", state));
    /// <summary>
    /// Three fixed help texts, one each for presence, do-not-disturb and auto-answer.
    /// </summary>
    public static string AaStatusHelpPresence => Table.Get("AaStatusHelpPresence");
    public static string AaStatusHelpDnd => Table.Get("AaStatusHelpDnd");
    public static string AaStatusHelpAuto => Table.Get("AaStatusHelpAuto");

    // Assistant availability: disabled by an administrator, with its hint.
    public static string AaDisabledByAdmin => Table.Get("AaDisabledByAdmin");
    /// <summary>
    /// The hint has its own key, separate from the disabled notice, so the two can be shown or
    /// changed on their own.
    /// </summary>
    public static string AaDisabledByAdminHint => Table.Get("AaDisabledByAdminHint");

    // Work page: the tabs, the list states, the directory states,
    // the presence words and the phone book permission.
    public static string WorkTabColleagues => Table.Get("WorkTabColleagues");
    /// <summary>
    /// The tab titles have no arguments. Their order here has no effect on the order of the tabs.
    /// </summary>
    public static string WorkTabMyContacts => Table.Get("WorkTabMyContacts");
    public static string WorkTabPhoneBook => Table.Get("WorkTabPhoneBook");
    public static string WorkSearchContacts => Table.Get("WorkSearchContacts");
    public static string WorkAddContact => Table.Get("WorkAddContact");
    /// <summary>
    /// An empty contact list and an empty search result use different keys, so the caller chooses
    /// the text by which case it has.
    /// </summary>
    public static string WorkNoContacts => Table.Get("WorkNoContacts");
    public static string WorkNothingFound => Table.Get("WorkNothingFound");
    /// <summary>
    /// WorkLoading and WorkMe are fixed labels read fresh from the table on each access.
    /// </summary>
    public static string WorkLoading => Table.Get("WorkLoading");
    public static string WorkMe => Table.Get("WorkMe");
    /// <summary>
    /// Three distinct directory states: location needed, empty and unavailable. Each has its own
    /// key, and none carries a reason value.
    /// </summary>
    public static string WorkDirectoryNeedsLocation => Table.Get("WorkDirectoryNeedsLocation");
    public static string WorkDirectoryEmpty => Table.Get("WorkDirectoryEmpty");
    public static string WorkDirectoryUnavailable => Table.Get("WorkDirectoryUnavailable");
    /// <summary>
    /// The presence words are fixed texts, one per presence state. Nothing here maps a live
    /// presence value to a word, so that choice is made by the caller.
    /// </summary>
    public static string WorkPresenceNotLive => Table.Get("WorkPresenceNotLive");
    public static string WorkPresenceFree => Table.Get("WorkPresenceFree");
    public static string WorkPresenceRinging => Table.Get("WorkPresenceRinging");
    public static string WorkPresenceTalking => Table.Get("WorkPresenceTalking");
    public static string WorkPresenceOffline => Table.Get("WorkPresenceOffline");
    public static string WorkPresencePaused => Table.Get("WorkPresencePaused");
    public static string WorkPresenceDnd => Table.Get("WorkPresenceDnd");
    /// <summary>
    /// The kind labels for group, room and bot entries are plain lookups.
    /// </summary>
    public static string WorkKindGroup => Table.Get("WorkKindGroup");
    public static string WorkKindRoom => Table.Get("WorkKindRoom");
    public static string WorkKindBot => Table.Get("WorkKindBot");
    /// <summary>
    /// The phone book permission texts are the hint, the allow action and the denied state.
    /// </summary>
    public static string WorkPhoneBookHint => Table.Get("WorkPhoneBookHint");
    public static string WorkPhoneBookAllow => Table.Get("WorkPhoneBookAllow");
    public static string WorkPhoneBookDenied => Table.Get("WorkPhoneBookDenied");

    // Work page: when the list was updated, and the cached-copy note.
    public static string WorkUpdatedAt(object time) => Table.Format("WorkUpdatedAt", ("time", time));
    /// <summary>
    /// Uses the same single time placeholder as WorkUpdatedAt but its own key. WorkCachedCopy(t)
    /// sends ("time", t).
    /// </summary>
    public static string WorkCachedCopy(object time) => Table.Format("WorkCachedCopy", ("time", time));
    /// <summary>
    /// WorkRefresh is a fixed label with no time value.
    /// </summary>
    public static string WorkRefresh => Table.Get("WorkRefresh");

    // Work page: waiting for the network, and the action feedback.
    public static string WorkWaitingForNetwork(object n) => Table.Format("WorkWaitingForNetwork", ("n", n));
    /// <summary>
    /// Sends what and code as two separate pairs. WorkActionRejected(x, 403) sends ("what", x) and
    /// ("code", 403) unchanged.
    /// </summary>
    public static string WorkActionRejected(object what, object code) => Table.Format("WorkActionRejected", ("what", what), ("code", code));
    /// <summary>
    /// The callback and connection feedback texts are fixed and take no details.
    /// </summary>
    public static string WorkActionCallback => Table.Get("WorkActionCallback");
    public static string WorkActionConnection => Table.Get("WorkActionConnection");
    public static string WorkDismiss => Table.Get("WorkDismiss");
    /// <summary>
    /// This saved-while-waiting note takes no count, unlike WorkWaitingForNetwork above, which
    /// takes n.
    /// </summary>
    public static string WorkSavedWaitingNetwork => Table.Get("WorkSavedWaitingNetwork");

    // My calls: the log views, callbacks and the special kinds of call
    // (echo test, nobody, abandoned, linecheck).
    public static string WorkLogMine => Table.Get("WorkLogMine");
    /// <summary>
    /// Each log view has its own fixed title key.
    /// </summary>
    public static string WorkLogLocation => Table.Get("WorkLogLocation");
    public static string WorkLogOnPhone => Table.Get("WorkLogOnPhone");
    /// <summary>
    /// The empty-log text and the no-extension text are separate keys, so the caller chooses
    /// between them.
    /// </summary>
    public static string WorkLogEmpty => Table.Get("WorkLogEmpty");
    public static string WorkLogNoExtension => Table.Get("WorkLogNoExtension");
    /// <summary>
    /// WorkLogCapped carries no count. Any number shown beside it has to come from another member.
    /// </summary>
    public static string WorkLogCapped => Table.Get("WorkLogCapped");
    public static string WorkCallBack => Table.Get("WorkCallBack");
    /// <summary>
    /// Takes the open callback count as n. WorkCallbackOpen(3) sends ("n", 3).
    /// </summary>
    public static string WorkCallbackOpen(object n) => Table.Format("WorkCallbackOpen", ("n", n));
    /// <summary>
    /// The three callback marks are fixed texts: called back, gave up and queued.
    /// </summary>
    public static string WorkMarkCalledBack => Table.Get("WorkMarkCalledBack");
    public static string WorkMarkGaveUp => Table.Get("WorkMarkGaveUp");
    public static string WorkMarkQueued => Table.Get("WorkMarkQueued");
    /// <summary>
    /// Each special call kind has its own fixed key.
    /// </summary>
    public static string WorkSpecialEcho => Table.Get("WorkSpecialEcho");
    public static string WorkSpecialNobody => Table.Get("WorkSpecialNobody");
    public static string WorkSpecialAbandoned => Table.Get("WorkSpecialAbandoned");
    public static string WorkSpecialLinecheck => Table.Get("WorkSpecialLinecheck");

    // Call detail: direction words and the field labels.
    public static string WorkDirIn => Table.Get("WorkDirIn");
    /// <summary>
    /// The direction words are fixed texts, one per direction.
    /// </summary>
    public static string WorkDirOut => Table.Get("WorkDirOut");
    public static string WorkDirInternal => Table.Get("WorkDirInternal");
    public static string WorkDirTransfer => Table.Get("WorkDirTransfer");
    public static string WorkCallDetails => Table.Get("WorkCallDetails");
    /// <summary>
    /// WorkCallNotLoaded is the text for a detail view whose call did not load. WorkCallDetails is
    /// the heading.
    /// </summary>
    public static string WorkCallNotLoaded => Table.Get("WorkCallNotLoaded");
    /// <summary>
    /// The field labels are fixed lookups. The values beside them come from elsewhere.
    /// </summary>
    public static string WorkFromLabel => Table.Get("WorkFromLabel");
    public static string WorkToLabel => Table.Get("WorkToLabel");
    public static string WorkWhenLabel => Table.Get("WorkWhenLabel");
    public static string WorkStatusLabel => Table.Get("WorkStatusLabel");
    public static string WorkAnsweredByLabel => Table.Get("WorkAnsweredByLabel");
    public static string WorkTransferredToLabel => Table.Get("WorkTransferredToLabel");
    public static string WorkTransferredByLabel => Table.Get("WorkTransferredByLabel");
    public static string WorkWaitLabel => Table.Get("WorkWaitLabel");
    public static string WorkTalkLabel => Table.Get("WorkTalkLabel");
    public static string WorkHangupByLabel => Table.Get("WorkHangupByLabel");
    public static string WorkLineLabel => Table.Get("WorkLineLabel");

    // "How it went" and the incomplete-record note.
    public static string WorkHowItWent => Table.Get("WorkHowItWent");
    /// <summary>
    /// WorkIncomplete is a fixed note with no details about what is missing.
    /// </summary>
    public static string WorkIncomplete => Table.Get("WorkIncomplete");

    // Recording playback.
    public static string WorkRecording => Table.Get("WorkRecording");
    /// <summary>
    /// The no-audio text and the play-error text are separate keys, so the caller distinguishes
    /// between them.
    /// </summary>
    public static string WorkRecordingNoAudio => Table.Get("WorkRecordingNoAudio");
    public static string WorkPlay => Table.Get("WorkPlay");
    public static string WorkPlayError => Table.Get("WorkPlayError");

    // Transcript and summary cards; speakers are labelled by role
    // (guest/operator).
    public static string WorkTranscript => Table.Get("WorkTranscript");
    public static string WorkSummary => Table.Get("WorkSummary");
    /// <summary>
    /// The speaker labels are per role, guest or operator, and take no name.
    /// </summary>
    public static string WorkSpeakerGuest => Table.Get("WorkSpeakerGuest");
    public static string WorkSpeakerOperator => Table.Get("WorkSpeakerOperator");

    // Call detail: durations rendered for a person, and the
    // unknown-caller guest label.
    public static string WorkSeconds(object n) => Table.Format("WorkSeconds", ("n", n));
    /// <summary>
    /// Minutes and seconds come in as two separate values, so splitting a duration is up to the
    /// caller. WorkMinutes(2, 5) sends ("m", 2) and ("s", 5).
    /// </summary>
    public static string WorkMinutes(object m, object s) => Table.Format("WorkMinutes", ("m", m), ("s", s));
    /// <summary>
    /// Takes the guest value as its only pair.
    /// </summary>
    public static string WorkUnknownCaller(object guest) => Table.Format("WorkUnknownCaller", ("guest", guest));

    // Client area: the call count, the open callbacks, and the
    // capped list's footer.
    public static string WorkCallsCount(object n) => Table.Format("WorkCallsCount", ("n", n));
    /// <summary>
    /// Takes n, the count of open callbacks, as its only pair.
    /// </summary>
    public static string WorkOpenCallbacks(object n) => Table.Format("WorkOpenCallbacks", ("n", n));
    /// <summary>
    /// Takes n, the number of further matches shown in the capped list's footer.
    /// </summary>
    public static string WorkMoreMatches(object n) => Table.Format("WorkMoreMatches", ("n", n));

    // Client area: the linked business — orders, the limited and
    // partial card states, and opening the record in the business.
    public static string WorkOrders => Table.Get("WorkOrders");
    /// <summary>
    /// The limited and partial card states are fixed texts with no detail values.
    /// </summary>
    public static string WorkCardLimited => Table.Get("WorkCardLimited");
    public static string WorkCardPartial => Table.Get("WorkCardPartial");
    public static string WorkOpenInBusiness => Table.Get("WorkOpenInBusiness");

    // CRM: the section title, the not-linked state, linking and
    // creating a record, the search filters, roles and kinds, the
    // overflow with its total, and the error lines.
    public static string WorkCrmTitle => Table.Get("WorkCrmTitle");
    /// <summary>
    /// The title, not-linked, link and create texts are fixed labels.
    /// </summary>
    public static string WorkCrmNotLinked => Table.Get("WorkCrmNotLinked");
    public static string WorkCrmLinkAction => Table.Get("WorkCrmLinkAction");
    public static string WorkCrmLinkAnother => Table.Get("WorkCrmLinkAnother");
    public static string WorkCrmCreateAction => Table.Get("WorkCrmCreateAction");
    public static string WorkCrmSearchHint => Table.Get("WorkCrmSearchHint");
    /// <summary>
    /// The filter, role and kind labels are plain lookups. WorkCrmRoleBoth has its own key and is
    /// not built from the customer and supplier texts.
    /// </summary>
    public static string WorkCrmFilterAll => Table.Get("WorkCrmFilterAll");
    public static string WorkCrmRoleCustomer => Table.Get("WorkCrmRoleCustomer");
    public static string WorkCrmRoleSupplier => Table.Get("WorkCrmRoleSupplier");
    public static string WorkCrmRoleBoth => Table.Get("WorkCrmRoleBoth");
    public static string WorkCrmKindPerson => Table.Get("WorkCrmKindPerson");
    public static string WorkCrmKindCompany => Table.Get("WorkCrmKindCompany");
    public static string WorkCrmNothingFound => Table.Get("WorkCrmNothingFound");
    /// <summary>
    /// Takes two values, the overflow count and the total. WorkCrmMore(20, 57) sends ("n", 20) and
    /// ("total", 57).
    /// </summary>
    public static string WorkCrmMore(object n, object total) => Table.Format("WorkCrmMore", ("n", n), ("total", total));
    public static string WorkCrmHasNumber => Table.Get("WorkCrmHasNumber");
    public static string WorkCrmLinkTitle => Table.Get("WorkCrmLinkTitle");
    /// <summary>
    /// WorkCrmLinkConfirm(number, name) sends number first and name second. Each is bound by
    /// placeholder name, not by position.
    /// </summary>
    public static string WorkCrmLinkConfirm(object number, object name) => Table.Format("WorkCrmLinkConfirm", ("number", number), ("name", name));
    public static string WorkCrmLinkDo => Table.Get("WorkCrmLinkDo");
    /// <summary>
    /// The success text and the already-there text each take only the name.
    /// </summary>
    public static string WorkCrmLinked(object name) => Table.Format("WorkCrmLinked", ("name", name));
    public static string WorkCrmAlreadyThere(object name) => Table.Format("WorkCrmAlreadyThere", ("name", name));
    public static string WorkCrmCreateTitle => Table.Get("WorkCrmCreateTitle");
    /// <summary>
    /// The form labels and the create action are fixed texts.
    /// </summary>
    public static string WorkCrmName => Table.Get("WorkCrmName");
    public static string WorkCrmNote => Table.Get("WorkCrmNote");
    public static string WorkCrmKind => Table.Get("WorkCrmKind");
    public static string WorkCrmRole => Table.Get("WorkCrmRole");
    public static string WorkCrmCreateDo => Table.Get("WorkCrmCreateDo");
    public static string WorkCrmCreated(object name) => Table.Format("WorkCrmCreated", ("name", name));
    public static string WorkCrmClientOnly => Table.Get("WorkCrmClientOnly");
    /// <summary>
    /// Of the error lines, only WorkCrmErrExists takes a value, the name. The others are fixed.
    /// </summary>
    public static string WorkCrmErrExists(object name) => Table.Format("WorkCrmErrExists", ("name", name));
    public static string WorkCrmErrNoAccess => Table.Get("WorkCrmErrNoAccess");
    public static string WorkCrmErrDisabled => Table.Get("WorkCrmErrDisabled");
    public static string WorkCrmErrNotFound => Table.Get("WorkCrmErrNotFound");
    public static string WorkCrmErrName => Table.Get("WorkCrmErrName");
    public static string WorkCrmErrFailed => Table.Get("WorkCrmErrFailed");
    /// <summary>
    /// A failed search has its own key, separate from WorkCrmErrFailed.
    /// </summary>
    public static string WorkCrmSearchFailed => Table.Get("WorkCrmSearchFailed");

    // My groups: the ring/queue modes and the active member.
    public static string WorkMyGroups => Table.Get("WorkMyGroups");
    /// <summary>
    /// The ring and queue mode words and the active label are fixed.
    /// </summary>
    public static string WorkModeRing => Table.Get("WorkModeRing");
    public static string WorkModeQueue => Table.Get("WorkModeQueue");
    public static string WorkMemberActive => Table.Get("WorkMemberActive");

    // Member state: off, off hours, paused, and the pause reasons.
    public static string WorkMemberOff => Table.Get("WorkMemberOff");
    public static string WorkMemberOffHours => Table.Get("WorkMemberOffHours");
    /// <summary>
    /// Takes the pause reason as an object value. The WorkPause texts below are fixed strings read
    /// through their own keys.
    /// </summary>
    public static string WorkMemberPaused(object reason) => Table.Format("WorkMemberPaused", ("reason", reason));
    public static string WorkPauseSelf => Table.Get("WorkPauseSelf");
    public static string WorkPauseOwner => Table.Get("WorkPauseOwner");
    public static string WorkPauseHours => Table.Get("WorkPauseHours");
    public static string WorkPauseDnd => Table.Get("WorkPauseDnd");

    // Groups tab: waiting callers, longest wait, ready/staffed.
    public static string WorkQueueWaiting(object n) => Table.Format("WorkQueueWaiting", ("n", n));
    /// <summary>
    /// The placeholder for the longest wait is named t, so the template entry must use that name.
    /// </summary>
    public static string WorkQueueLongest(object t) => Table.Format("WorkQueueLongest", ("t", t));
    /// <summary>
    /// WorkQueueReady(2, 5) sends ("ready", 2) and ("staffed", 5). The two counts stay separate
    /// values.
    /// </summary>
    public static string WorkQueueReady(object ready, object staffed) => Table.Format("WorkQueueReady", ("ready", ready), ("staffed", staffed));

    // Send to support, and the coach sheet.
    public static string WorkSendToSupport => Table.Get("WorkSendToSupport");
    /// <summary>
    /// Sending, sent and failed are three fixed keys, one per step of sending to support.
    /// </summary>
    public static string WorkSending => Table.Get("WorkSending");
    public static string WorkSentToSupport => Table.Get("WorkSentToSupport");
    public static string WorkSendFailed => Table.Get("WorkSendFailed");
    /// <summary>
    /// The coach sheet title and the preliminary note are fixed texts.
    /// </summary>
    public static string WorkCoachTitle => Table.Get("WorkCoachTitle");
    public static string WorkCoachPreliminary => Table.Get("WorkCoachPreliminary");

    // PBX call model: the call statuses, leg-target verdicts and
    // line kinds as a person reads them.
    public static string PbxStatusAnswered => Table.Get("PbxStatusAnswered");
    /// <summary>
    /// Each call status has its own fixed key.
    /// </summary>
    public static string PbxStatusForwarded => Table.Get("PbxStatusForwarded");
    public static string PbxStatusMissed => Table.Get("PbxStatusMissed");
    public static string PbxStatusBusy => Table.Get("PbxStatusBusy");
    /// <summary>
    /// PbxStatusCancelled is the only call status in this group that takes a value, the guest.
    /// </summary>
    public static string PbxStatusCancelled(object guest) => Table.Format("PbxStatusCancelled", ("guest", guest));
    public static string PbxStatusAbandoned => Table.Get("PbxStatusAbandoned");
    public static string PbxStatusBot => Table.Get("PbxStatusBot");
    public static string PbxStatusSecretary => Table.Get("PbxStatusSecretary");
    public static string PbxStatusVoicemail => Table.Get("PbxStatusVoicemail");
    public static string PbxStatusConference => Table.Get("PbxStatusConference");
    public static string PbxStatusGreeting => Table.Get("PbxStatusGreeting");
    public static string PbxStatusRejected => Table.Get("PbxStatusRejected");
    public static string PbxStatusFailed => Table.Get("PbxStatusFailed");
    /// <summary>
    /// PbxStatusUpecho and PbxStatusNodial are separate keys from PbxStatusEcho and
    /// PbxStatusFailed.
    /// </summary>
    public static string PbxStatusUpecho => Table.Get("PbxStatusUpecho");
    public static string PbxStatusNodial => Table.Get("PbxStatusNodial");
    public static string PbxStatusBlocked => Table.Get("PbxStatusBlocked");
    public static string PbxStatusEcho => Table.Get("PbxStatusEcho");
    public static string PbxStatusUnknown => Table.Get("PbxStatusUnknown");

    /// <summary>
    /// Every leg-target verdict is a fixed text, and none takes a value.
    /// </summary>
    public static string PbxTargetPlanned => Table.Get("PbxTargetPlanned");
    public static string PbxTargetDialing => Table.Get("PbxTargetDialing");
    public static string PbxTargetRang => Table.Get("PbxTargetRang");
    public static string PbxTargetAnswered => Table.Get("PbxTargetAnswered");
    public static string PbxTargetBusy => Table.Get("PbxTargetBusy");
    public static string PbxTargetDeclined => Table.Get("PbxTargetDeclined");
    public static string PbxTargetNoanswer => Table.Get("PbxTargetNoanswer");
    public static string PbxTargetCancelled => Table.Get("PbxTargetCancelled");
    public static string PbxTargetUnavailable => Table.Get("PbxTargetUnavailable");
    public static string PbxTargetFailed => Table.Get("PbxTargetFailed");
    public static string PbxTargetUnconfirmed => Table.Get("PbxTargetUnconfirmed");
    public static string PbxTargetSkipped => Table.Get("PbxTargetSkipped");

    /// <summary>
    /// Every line kind is a fixed text, and PbxKindsUnknown has its own key like the rest.
    /// </summary>
    public static string PbxKindsCaller => Table.Get("PbxKindsCaller");
    public static string PbxKindsWebcall => Table.Get("PbxKindsWebcall");
    public static string PbxKindsOperator => Table.Get("PbxKindsOperator");
    public static string PbxKindsExternal => Table.Get("PbxKindsExternal");
    public static string PbxKindsUpstream => Table.Get("PbxKindsUpstream");
    public static string PbxKindsForward => Table.Get("PbxKindsForward");
    public static string PbxKindsBot => Table.Get("PbxKindsBot");
    public static string PbxKindsSecretary => Table.Get("PbxKindsSecretary");
    public static string PbxKindsVoicemail => Table.Get("PbxKindsVoicemail");
    public static string PbxKindsConference => Table.Get("PbxKindsConference");
    public static string PbxKindsGroup => Table.Get("PbxKindsGroup");
    public static string PbxKindsTrunk => Table.Get("PbxKindsTrunk");
    public static string PbxKindsLinecheck => Table.Get("PbxKindsLinecheck");
    public static string PbxKindsUnknown => Table.Get("PbxKindsUnknown");

    // Dial results.
    public static string PbxDialResultAnswer => Table.Get("PbxDialResultAnswer");
    /// <summary>
    /// The dial-result texts are fixed except PbxDialResultCancel.
    /// </summary>
    public static string PbxDialResultNoanswer => Table.Get("PbxDialResultNoanswer");
    public static string PbxDialResultBusy => Table.Get("PbxDialResultBusy");
    /// <summary>
    /// Like PbxStatusCancelled, this takes a guest pair but reads its own key.
    /// </summary>
    public static string PbxDialResultCancel(object guest) => Table.Format("PbxDialResultCancel", ("guest", guest));
    public static string PbxDialResultChanunavail => Table.Get("PbxDialResultChanunavail");
    public static string PbxDialResultCongestion => Table.Get("PbxDialResultCongestion");

    // Route step applications and line-check verdicts.
    public static string PbxStepAppBot => Table.Get("PbxStepAppBot");
    /// <summary>
    /// The route step application names are fixed texts, one per application.
    /// </summary>
    public static string PbxStepAppSecretary => Table.Get("PbxStepAppSecretary");
    public static string PbxStepAppVoicemail => Table.Get("PbxStepAppVoicemail");
    public static string PbxStepAppConference => Table.Get("PbxStepAppConference");
    public static string PbxStepAppEcho => Table.Get("PbxStepAppEcho");
    public static string PbxStepAppLinecheck => Table.Get("PbxStepAppLinecheck");
    public static string PbxStepAppStasis => Table.Get("PbxStepAppStasis");
    public static string PbxStepAppPlayback => Table.Get("PbxStepAppPlayback");
    /// <summary>
    /// The line-check verdicts are fixed texts. The two no-audio cases are separate keys by
    /// direction.
    /// </summary>
    public static string PbxLineCheckVerdictGood => Table.Get("PbxLineCheckVerdictGood");
    public static string PbxLineCheckVerdictFair => Table.Get("PbxLineCheckVerdictFair");
    public static string PbxLineCheckVerdictPoor => Table.Get("PbxLineCheckVerdictPoor");
    public static string PbxLineCheckVerdictNoAudioFromPhone => Table.Get("PbxLineCheckVerdictNoAudioFromPhone");
    public static string PbxLineCheckVerdictNoAudioToPhone => Table.Get("PbxLineCheckVerdictNoAudioToPhone");
    public static string PbxLineCheckVerdictNotMeasured => Table.Get("PbxLineCheckVerdictNotMeasured");

    // Call transfers: the transfer kinds and the action outcomes.
    public static string PbxTransferKindBlind => Table.Get("PbxTransferKindBlind");
    /// <summary>
    /// The transfer kinds are fixed labels.
    /// </summary>
    public static string PbxTransferKindAttended => Table.Get("PbxTransferKindAttended");
    public static string PbxTransferKindThreeway => Table.Get("PbxTransferKindThreeway");
    /// <summary>
    /// The transfer outcomes are fixed texts, and none carries an error detail.
    /// </summary>
    public static string PbxTransferResultFail => Table.Get("PbxTransferResultFail");
    public static string PbxTransferResultInvalid => Table.Get("PbxTransferResultInvalid");
    public static string PbxTransferResultNotPermitted => Table.Get("PbxTransferResultNotPermitted");
    public static string PbxTransferResultStarted => Table.Get("PbxTransferResultStarted");
    public static string PbxTransferResultAbandoned => Table.Get("PbxTransferResultAbandoned");

    // Group skip reasons and queue events.
    public static string PbxSkipReasonsOfftime => Table.Get("PbxSkipReasonsOfftime");
    /// <summary>
    /// The skip reasons are fixed texts, one key each.
    /// </summary>
    public static string PbxSkipReasonsPaused => Table.Get("PbxSkipReasonsPaused");
    public static string PbxSkipReasonsDisabled => Table.Get("PbxSkipReasonsDisabled");
    public static string PbxSkipReasonsDnd => Table.Get("PbxSkipReasonsDnd");
    public static string PbxSkipReasonsInuse => Table.Get("PbxSkipReasonsInuse");
    public static string PbxSkipReasonsNoEligibleOperator => Table.Get("PbxSkipReasonsNoEligibleOperator");
    public static string PbxSkipReasonsDialBudget => Table.Get("PbxSkipReasonsDialBudget");
    /// <summary>
    /// Sends the queue name and the guest as two pairs.
    /// </summary>
    public static string PbxQueueJoin(object name, object guest) => Table.Format("PbxQueueJoin", ("name", name), ("guest", guest));
    /// <summary>
    /// Takes the queue name and a reason value for leaving.
    /// </summary>
    public static string PbxQueueLeave(object name, object reason) => Table.Format("PbxQueueLeave", ("name", name), ("reason", reason));
    /// <summary>
    /// Sends name, who and wait. PbxQueueConnect(q, op, 30) sends ("name", q), ("who", op) and
    /// ("wait", 30).
    /// </summary>
    public static string PbxQueueConnect(object name, object who, object wait) => Table.Format("PbxQueueConnect", ("name", name), ("who", who), ("wait", wait));
    /// <summary>
    /// Sends four pairs: name, guest, position and wait.
    /// </summary>
    public static string PbxQueueAbandon(object name, object guest, object position, object wait) =>
        Table.Format("PbxQueueAbandon", ("name", name), ("guest", guest), ("position", position), ("wait", wait));
    /// <summary>
    /// Takes the same position and wait values as PbxQueueAbandon but no guest.
    /// </summary>
    public static string PbxQueueTimeout(object name, object position, object wait) => Table.Format("PbxQueueTimeout", ("name", name), ("position", position), ("wait", wait));
}
