/*
 * Exposes display text for the phone screens as static members that each look up a fixed key in
 * Table. Parameterless members are expression-bodied properties that call Table.Get, and each
 * member uses a key string equal to its own name. Members that take values call Table.Format with
 * that key plus a list of (placeholder name, value) pairs. Nothing is cached or stored in the
 * class, so every read goes back to Table and returns whatever it yields at that moment. No member
 * depends on another, and none needs to be called in any order.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    // MARK: - Auto-Away view

    public static string AaStatusAwayFact => Table.Get("AaStatusAwayFact");

    /// <summary>
    /// Because this is an expression-bodied property and not a stored field, Table.Get runs on
    /// every access. Two reads make two lookups, and a caller that keeps the returned string holds
    /// what Table gave at that read. The key string must stay equal to the entry Table holds, so
    /// renaming the property alone does not change the key.
    /// </summary>
    public static string AaStatusDndFact => Table.Get("AaStatusDndFact");

    public static string AaStatusAutoReturns => Table.Get("AaStatusAutoReturns");

    public static string AaStatusAutoBringsBack => Table.Get("AaStatusAutoBringsBack");

    public static string AaStatusReturnClearsDnd => Table.Get("AaStatusReturnClearsDnd");

    public static string AaStatusDndOffAway => Table.Get("AaStatusDndOffAway");

    public static string AaStatusDndOffAuto => Table.Get("AaStatusDndOffAuto");

    /// <summary>
    /// AaStatusBothPauses, like its neighbours, carries no values, so any detail about what is
    /// paused has to come from text shown beside it.
    /// </summary>
    public static string AaStatusBothPauses => Table.Get("AaStatusBothPauses");

    public static string AaStatusSound => Table.Get("AaStatusSound");

    public static string AaStatusSetAway => Table.Get("AaStatusSetAway");

    public static string AaStatusSetHere => Table.Get("AaStatusSetHere");

    public static string AaStatusDndOn => Table.Get("AaStatusDndOn");

    public static string AaStatusDndOff => Table.Get("AaStatusDndOff");

    public static string AaStatusAutoOn => Table.Get("AaStatusAutoOn");

    public static string AaStatusAutoOff => Table.Get("AaStatusAutoOff");

    public static string AaStatusAutoAndCalls => Table.Get("AaStatusAutoAndCalls");

    public static string AaStatusRefresh => Table.Get("AaStatusRefresh");

    /// <summary>
    /// The On, Off and Paused accessibility strings are fixed. The A11y formatters that follow add
    /// values, but each uses a separate key and not one of these three.
    /// </summary>
    public static string AaStatusA11yOn => Table.Get("AaStatusA11yOn");

    public static string AaStatusA11yOff => Table.Get("AaStatusA11yOff");

    public static string AaStatusA11yPaused => Table.Get("AaStatusA11yPaused");

    /// <summary>
    /// Four values go to Table.Format under the names name, state, action and consequence. The
    /// parameters are typed object, so numbers or enums are boxed and passed without conversion,
    /// and any turning of them into text is left to Table.Format.
    /// </summary>
    public static string AaStatusA11yReady(object name, object state, object action, object consequence)
        => Table.Format("AaStatusA11yReady", ("name", name), ("state", state), ("action", action), ("consequence", consequence));

    /// <summary>
    /// This has the same shape as AaStatusA11yReady without the consequence pair. The queued,
    /// unknown, unconfirmed, unavailable and busy variants differ only in which of name, state,
    /// time, action and reason they pass, each under its own key.
    /// </summary>
    public static string AaStatusA11yPending(object name, object state, object action)
        => Table.Format("AaStatusA11yPending", ("name", name), ("state", state), ("action", action));

    /// <summary>
    /// time is forwarded untouched as an object, so any clock-to-text conversion must happen before
    /// the call or inside Table.Format. This method adds none.
    /// </summary>
    public static string AaStatusA11yQueued(object name, object state, object time, object action)
        => Table.Format("AaStatusA11yQueued", ("name", name), ("state", state), ("time", time), ("action", action));

    /// <summary>
    /// Only the name pair is sent, so the text for this key has no state value to show beside the
    /// name.
    /// </summary>
    public static string AaStatusA11yUnknown(object name)
        => Table.Format("AaStatusA11yUnknown", ("name", name));

    public static string AaStatusA11yUnconfirmed(object name, object state)
        => Table.Format("AaStatusA11yUnconfirmed", ("name", name), ("state", state));

    /// <summary>
    /// Unlike the other two-value A11y formatters, the second pair is named reason instead of
    /// state. A caller switching between this and AaStatusA11yBusy passes a different second value.
    /// </summary>
    public static string AaStatusA11yUnavailable(object name, object reason)
        => Table.Format("AaStatusA11yUnavailable", ("name", name), ("reason", reason));

    public static string AaStatusA11yBusy(object name, object state)
        => Table.Format("AaStatusA11yBusy", ("name", name), ("state", state));

    public static string AaStatusHelpPresence => Table.Get("AaStatusHelpPresence");

    public static string AaStatusHelpDnd => Table.Get("AaStatusHelpDnd");

    public static string AaStatusHelpAuto => Table.Get("AaStatusHelpAuto");

    /// <summary>
    /// The disabled message and its hint are separate keys, so a screen may show either without the
    /// other. Nothing here ties the two together.
    /// </summary>
    public static string AaDisabledByAdmin => Table.Get("AaDisabledByAdmin");

    public static string AaDisabledByAdminHint => Table.Get("AaDisabledByAdminHint");

    // MARK: - Work view (directory + phone book)

    public static string WorkTabColleagues => Table.Get("WorkTabColleagues");

    /// <summary>
    /// Each tab label is its own key. Adding a tab needs both a new member and a Table entry under
    /// the same name for the lookup to find.
    /// </summary>
    public static string WorkTabMyContacts => Table.Get("WorkTabMyContacts");

    public static string WorkTabPhoneBook => Table.Get("WorkTabPhoneBook");

    public static string WorkSearchContacts => Table.Get("WorkSearchContacts");

    public static string WorkAddContact => Table.Get("WorkAddContact");

    public static string WorkNoContacts => Table.Get("WorkNoContacts");

    public static string WorkNothingFound => Table.Get("WorkNothingFound");

    public static string WorkLoading => Table.Get("WorkLoading");

    public static string WorkMe => Table.Get("WorkMe");

    /// <summary>
    /// The NeedsLocation, Empty and Unavailable directory texts are three separate keys. Choosing
    /// which one applies is left to the caller, since none of these members inspects any state.
    /// </summary>
    public static string WorkDirectoryNeedsLocation => Table.Get("WorkDirectoryNeedsLocation");

    public static string WorkDirectoryEmpty => Table.Get("WorkDirectoryEmpty");

    public static string WorkDirectoryUnavailable => Table.Get("WorkDirectoryUnavailable");

    public static string WorkPresenceNotLive => Table.Get("WorkPresenceNotLive");

    /// <summary>
    /// The presence labels from Free through Dnd are fixed strings with no parameters, so a
    /// colleague's name or a duration cannot be folded into them here.
    /// </summary>
    public static string WorkPresenceFree => Table.Get("WorkPresenceFree");

    public static string WorkPresenceRinging => Table.Get("WorkPresenceRinging");

    public static string WorkPresenceTalking => Table.Get("WorkPresenceTalking");

    public static string WorkPresenceOffline => Table.Get("WorkPresenceOffline");

    public static string WorkPresencePaused => Table.Get("WorkPresencePaused");

    public static string WorkPresenceDnd => Table.Get("WorkPresenceDnd");

    public static string WorkKindGroup => Table.Get("WorkKindGroup");

    public static string WorkKindRoom => Table.Get("WorkKindRoom");

    public static string WorkKindBot => Table.Get("WorkKindBot");

    public static string WorkPhoneBookHint => Table.Get("WorkPhoneBookHint");

    public static string WorkPhoneBookAllow => Table.Get("WorkPhoneBookAllow");

    public static string WorkPhoneBookDenied => Table.Get("WorkPhoneBookDenied");

    /// <summary>
    /// The time is taken as object and forwarded under the placeholder name time. WorkCachedCopy
    /// uses the same placeholder name under a different key, so one value can be handed to either.
    /// </summary>
    public static string WorkUpdatedAt(object time)
        => Table.Format("WorkUpdatedAt", ("time", time));

    public static string WorkCachedCopy(object time)
        => Table.Format("WorkCachedCopy", ("time", time));

    public static string WorkRefresh => Table.Get("WorkRefresh");

    /// <summary>
    /// n is forwarded as is, so a count of 0 or 1 reaches Table.Format unchanged. No singular or
    /// plural choice is made in this method.
    /// </summary>
    public static string WorkWaitingForNetwork(object n)
        => Table.Format("WorkWaitingForNetwork", ("n", n));

    /// <summary>
    /// what and code are sent as two pairs, and code is neither parsed nor range-checked before
    /// Table.Format receives it.
    /// </summary>
    public static string WorkActionRejected(object what, object code)
        => Table.Format("WorkActionRejected", ("what", what), ("code", code));

    // MARK: - Call log

    public static string WorkActionCallback => Table.Get("WorkActionCallback");

    public static string WorkActionConnection => Table.Get("WorkActionConnection");

    public static string WorkDismiss => Table.Get("WorkDismiss");

    public static string WorkSavedWaitingNetwork => Table.Get("WorkSavedWaitingNetwork");

    public static string WorkLogMine => Table.Get("WorkLogMine");

    public static string WorkLogLocation => Table.Get("WorkLogLocation");

    public static string WorkLogOnPhone => Table.Get("WorkLogOnPhone");

    public static string WorkLogEmpty => Table.Get("WorkLogEmpty");

    public static string WorkLogNoExtension => Table.Get("WorkLogNoExtension");

    public static string WorkLogCapped => Table.Get("WorkLogCapped");

    // MARK: - Call detail (transcript, audio, outcome)

    public static string WorkCallBack => Table.Get("WorkCallBack");

    /// <summary>
    /// This is a different key from WorkOpenCallbacks in the footer, even though both take a single
    /// count n, so the two texts can be changed independently.
    /// </summary>
    public static string WorkCallbackOpen(object n)
        => Table.Format("WorkCallbackOpen", ("n", n));

    public static string WorkMarkCalledBack => Table.Get("WorkMarkCalledBack");

    public static string WorkMarkGaveUp => Table.Get("WorkMarkGaveUp");

    public static string WorkMarkQueued => Table.Get("WorkMarkQueued");

    public static string WorkSpecialEcho => Table.Get("WorkSpecialEcho");

    public static string WorkSpecialNobody => Table.Get("WorkSpecialNobody");

    public static string WorkSpecialAbandoned => Table.Get("WorkSpecialAbandoned");

    public static string WorkSpecialLinecheck => Table.Get("WorkSpecialLinecheck");

    /// <summary>
    /// The In, Out, Internal and Transfer direction labels are separate parameterless keys. Mapping
    /// a call's direction to one of them happens outside these members.
    /// </summary>
    public static string WorkDirIn => Table.Get("WorkDirIn");

    public static string WorkDirOut => Table.Get("WorkDirOut");

    public static string WorkDirInternal => Table.Get("WorkDirInternal");

    public static string WorkDirTransfer => Table.Get("WorkDirTransfer");

    public static string WorkCallDetails => Table.Get("WorkCallDetails");

    public static string WorkCallNotLoaded => Table.Get("WorkCallNotLoaded");

    /// <summary>
    /// The captions from WorkFromLabel through WorkLineLabel are eleven separate lookups. A detail
    /// view that shows all of them makes eleven Table.Get calls each time it reads them.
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

    public static string WorkHowItWent => Table.Get("WorkHowItWent");

    public static string WorkIncomplete => Table.Get("WorkIncomplete");

    public static string WorkRecording => Table.Get("WorkRecording");

    public static string WorkRecordingNoAudio => Table.Get("WorkRecordingNoAudio");

    public static string WorkPlay => Table.Get("WorkPlay");

    public static string WorkPlayError => Table.Get("WorkPlayError");

    public static string WorkTranscript => Table.Get("WorkTranscript");

    public static string WorkSummary => Table.Get("WorkSummary");

    public static string WorkSpeakerGuest => Table.Get("WorkSpeakerGuest");

    public static string WorkSpeakerOperator => Table.Get("WorkSpeakerOperator");

    /// <summary>
    /// n is forwarded as given, with no rounding or unit change.
    /// </summary>
    public static string WorkSeconds(object n)
        => Table.Format("WorkSeconds", ("n", n));

    /// <summary>
    /// m and s are separate arguments, and nothing here splits a duration. For a 125-second call
    /// the caller passes m = 2 and s = 5 (125 / 60 = 2, remainder 5). Passing 125 as s would be
    /// forwarded unchanged.
    /// </summary>
    public static string WorkMinutes(object m, object s)
        => Table.Format("WorkMinutes", ("m", m), ("s", s));

    /// <summary>
    /// guest is the only pair. PbxStatusCancelled and PbxDialResultCancel also pass a value named
    /// guest, but each does so under its own key.
    /// </summary>
    public static string WorkUnknownCaller(object guest)
        => Table.Format("WorkUnknownCaller", ("guest", guest));

    // Call-log footer.

    public static string WorkCallsCount(object n)
        => Table.Format("WorkCallsCount", ("n", n));

    /// <summary>
    /// A single n is passed straight through, and no capping or subtraction happens before
    /// Table.Format sees it.
    /// </summary>
    public static string WorkOpenCallbacks(object n)
        => Table.Format("WorkOpenCallbacks", ("n", n));

    /// <summary>
    /// As with the other footer counts, n arrives as an object and is forwarded without change.
    /// </summary>
    public static string WorkMoreMatches(object n)
        => Table.Format("WorkMoreMatches", ("n", n));

    // MARK: - CRM (orders on a known customer / supplier)

    public static string WorkOrders => Table.Get("WorkOrders");

    public static string WorkCardLimited => Table.Get("WorkCardLimited");

    public static string WorkCardPartial => Table.Get("WorkCardPartial");

    public static string WorkOpenInBusiness => Table.Get("WorkOpenInBusiness");

    public static string WorkCrmTitle => Table.Get("WorkCrmTitle");

    public static string WorkCrmNotLinked => Table.Get("WorkCrmNotLinked");

    public static string WorkCrmLinkAction => Table.Get("WorkCrmLinkAction");

    public static string WorkCrmLinkAnother => Table.Get("WorkCrmLinkAnother");

    public static string WorkCrmCreateAction => Table.Get("WorkCrmCreateAction");

    public static string WorkCrmSearchHint => Table.Get("WorkCrmSearchHint");

    public static string WorkCrmFilterAll => Table.Get("WorkCrmFilterAll");

    public static string WorkCrmRoleCustomer => Table.Get("WorkCrmRoleCustomer");

    public static string WorkCrmRoleSupplier => Table.Get("WorkCrmRoleSupplier");

    public static string WorkCrmRoleBoth => Table.Get("WorkCrmRoleBoth");

    public static string WorkCrmKindPerson => Table.Get("WorkCrmKindPerson");

    public static string WorkCrmKindCompany => Table.Get("WorkCrmKindCompany");

    public static string WorkCrmNothingFound => Table.Get("WorkCrmNothingFound");

    /// <summary>
    /// Both counts are passed side by side, and no relation between them is checked here. For 20
    /// shown out of 57, the caller supplies n = 20 and total = 57.
    /// </summary>
    public static string WorkCrmMore(object n, object total)
        => Table.Format("WorkCrmMore", ("n", n), ("total", total));

    public static string WorkCrmHasNumber => Table.Get("WorkCrmHasNumber");

    public static string WorkCrmLinkTitle => Table.Get("WorkCrmLinkTitle");

    /// <summary>
    /// number is passed as an object. A phone number kept as text keeps any leading plus sign or
    /// zeros, but one passed as a numeric type has already lost them before this call.
    /// </summary>
    public static string WorkCrmLinkConfirm(object number, object name)
        => Table.Format("WorkCrmLinkConfirm", ("number", number), ("name", name));

    public static string WorkCrmLinkDo => Table.Get("WorkCrmLinkDo");

    /// <summary>
    /// WorkCrmLinked, WorkCrmAlreadyThere, WorkCrmCreated and WorkCrmErrExists each pass only name,
    /// under separate keys. Each outcome can therefore word the name differently.
    /// </summary>
    public static string WorkCrmLinked(object name)
        => Table.Format("WorkCrmLinked", ("name", name));

    public static string WorkCrmAlreadyThere(object name)
        => Table.Format("WorkCrmAlreadyThere", ("name", name));

    public static string WorkCrmCreateTitle => Table.Get("WorkCrmCreateTitle");

    public static string WorkCrmName => Table.Get("WorkCrmName");

    public static string WorkCrmNote => Table.Get("WorkCrmNote");

    public static string WorkCrmKind => Table.Get("WorkCrmKind");

    public static string WorkCrmRole => Table.Get("WorkCrmRole");

    public static string WorkCrmCreateDo => Table.Get("WorkCrmCreateDo");

    public static string WorkCrmCreated(object name)
        => Table.Format("WorkCrmCreated", ("name", name));

    public static string WorkCrmClientOnly => Table.Get("WorkCrmClientOnly");

    public static string WorkCrmErrExists(object name)
        => Table.Format("WorkCrmErrExists", ("name", name));

    /// <summary>
    /// The error keys from NoAccess through Failed carry no parameters, so a code or message from a
    /// failed request cannot be shown through them.
    /// </summary>
    public static string WorkCrmErrNoAccess => Table.Get("WorkCrmErrNoAccess");

    public static string WorkCrmErrDisabled => Table.Get("WorkCrmErrDisabled");

    public static string WorkCrmErrNotFound => Table.Get("WorkCrmErrNotFound");

    public static string WorkCrmErrName => Table.Get("WorkCrmErrName");

    public static string WorkCrmErrFailed => Table.Get("WorkCrmErrFailed");

    public static string WorkCrmSearchFailed => Table.Get("WorkCrmSearchFailed");

    // MARK: - Queues (my groups) and self-pause

    public static string WorkMyGroups => Table.Get("WorkMyGroups");

    public static string WorkModeRing => Table.Get("WorkModeRing");

    public static string WorkModeQueue => Table.Get("WorkModeQueue");

    public static string WorkMemberActive => Table.Get("WorkMemberActive");

    public static string WorkMemberOff => Table.Get("WorkMemberOff");

    public static string WorkMemberOffHours => Table.Get("WorkMemberOffHours");

    /// <summary>
    /// reason is forwarded without any check and is not limited to the WorkPause keys that follow,
    /// which are separate plain strings.
    /// </summary>
    public static string WorkMemberPaused(object reason)
        => Table.Format("WorkMemberPaused", ("reason", reason));

    public static string WorkPauseSelf => Table.Get("WorkPauseSelf");

    public static string WorkPauseOwner => Table.Get("WorkPauseOwner");

    public static string WorkPauseHours => Table.Get("WorkPauseHours");

    public static string WorkPauseDnd => Table.Get("WorkPauseDnd");

    /// <summary>
    /// n goes to Table.Format as given. A queue with nobody waiting still produces a call with n =
    /// 0, not a different key.
    /// </summary>
    public static string WorkQueueWaiting(object n)
        => Table.Format("WorkQueueWaiting", ("n", n));

    /// <summary>
    /// t is a single value forwarded unchanged. Unlike WorkMinutes, there is no separate minutes
    /// and seconds pair, so any splitting must already be reflected in t or done by Table.Format.
    /// </summary>
    public static string WorkQueueLongest(object t)
        => Table.Format("WorkQueueLongest", ("t", t));

    /// <summary>
    /// The two counts, for example ready = 3 and staffed = 5, go to Table.Format as separate pairs.
    /// No ratio or percentage is worked out here.
    /// </summary>
    public static string WorkQueueReady(object ready, object staffed)
        => Table.Format("WorkQueueReady", ("ready", ready), ("staffed", staffed));

    /// <summary>
    /// The send, sending, sent and failed texts are four fixed keys. Moving between them as a send
    /// progresses is up to the caller.
    /// </summary>
    public static string WorkSendToSupport => Table.Get("WorkSendToSupport");

    public static string WorkSending => Table.Get("WorkSending");

    public static string WorkSentToSupport => Table.Get("WorkSentToSupport");

    public static string WorkSendFailed => Table.Get("WorkSendFailed");

    public static string WorkCoachTitle => Table.Get("WorkCoachTitle");

    public static string WorkCoachPreliminary => Table.Get("WorkCoachPreliminary");

    // MARK: - PBX call identities

    public static string PbxStatusAnswered => Table.Get("PbxStatusAnswered");

    public static string PbxStatusForwarded => Table.Get("PbxStatusForwarded");

    public static string PbxStatusMissed => Table.Get("PbxStatusMissed");

    public static string PbxStatusBusy => Table.Get("PbxStatusBusy");

    /// <summary>
    /// This is the only PbxStatus member that takes a value. The others are parameterless lookups.
    /// </summary>
    public static string PbxStatusCancelled(object guest)
        => Table.Format("PbxStatusCancelled", ("guest", guest));

    public static string PbxStatusAbandoned => Table.Get("PbxStatusAbandoned");

    public static string PbxStatusBot => Table.Get("PbxStatusBot");

    public static string PbxStatusSecretary => Table.Get("PbxStatusSecretary");

    public static string PbxStatusVoicemail => Table.Get("PbxStatusVoicemail");

    public static string PbxStatusConference => Table.Get("PbxStatusConference");

    public static string PbxStatusGreeting => Table.Get("PbxStatusGreeting");

    public static string PbxStatusRejected => Table.Get("PbxStatusRejected");

    public static string PbxStatusFailed => Table.Get("PbxStatusFailed");

    public static string PbxStatusUpecho => Table.Get("PbxStatusUpecho");

    public static string PbxStatusNodial => Table.Get("PbxStatusNodial");

    public static string PbxStatusBlocked => Table.Get("PbxStatusBlocked");

    public static string PbxStatusEcho => Table.Get("PbxStatusEcho");

    /// <summary>
    /// A fallback text exists for status, as PbxKindsUnknown does for kinds, but none of these
    /// members maps an unrecognised input to it. That choice lies with the callers.
    /// </summary>
    public static string PbxStatusUnknown => Table.Get("PbxStatusUnknown");

    /// <summary>
    /// The PbxTarget keys from Planned through Skipped are twelve fixed labels. They take no value,
    /// so the target they describe must be shown next to them.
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
    /// Bot, Secretary, Voicemail and Conference appear as PbxStatus, PbxKinds and PbxStepApp keys
    /// alike. These are distinct keys, so editing one text leaves the others as they were.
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

    public static string PbxDialResultAnswer => Table.Get("PbxDialResultAnswer");

    public static string PbxDialResultNoanswer => Table.Get("PbxDialResultNoanswer");

    public static string PbxDialResultBusy => Table.Get("PbxDialResultBusy");

    /// <summary>
    /// This is the only formatted dial result. Like PbxStatusCancelled it forwards guest, but under
    /// its own key.
    /// </summary>
    public static string PbxDialResultCancel(object guest)
        => Table.Format("PbxDialResultCancel", ("guest", guest));

    public static string PbxDialResultChanunavail => Table.Get("PbxDialResultChanunavail");

    public static string PbxDialResultCongestion => Table.Get("PbxDialResultCongestion");

    public static string PbxStepAppBot => Table.Get("PbxStepAppBot");

    public static string PbxStepAppSecretary => Table.Get("PbxStepAppSecretary");

    public static string PbxStepAppVoicemail => Table.Get("PbxStepAppVoicemail");

    public static string PbxStepAppConference => Table.Get("PbxStepAppConference");

    public static string PbxStepAppEcho => Table.Get("PbxStepAppEcho");

    public static string PbxStepAppLinecheck => Table.Get("PbxStepAppLinecheck");

    public static string PbxStepAppStasis => Table.Get("PbxStepAppStasis");

    public static string PbxStepAppPlayback => Table.Get("PbxStepAppPlayback");

    /// <summary>
    /// The six line-check verdicts are fixed strings. None carries a measured figure, so any number
    /// has to be shown separately.
    /// </summary>
    public static string PbxLineCheckVerdictGood => Table.Get("PbxLineCheckVerdictGood");

    public static string PbxLineCheckVerdictFair => Table.Get("PbxLineCheckVerdictFair");

    public static string PbxLineCheckVerdictPoor => Table.Get("PbxLineCheckVerdictPoor");

    public static string PbxLineCheckVerdictNoAudioFromPhone => Table.Get("PbxLineCheckVerdictNoAudioFromPhone");

    public static string PbxLineCheckVerdictNoAudioToPhone => Table.Get("PbxLineCheckVerdictNoAudioToPhone");

    public static string PbxLineCheckVerdictNotMeasured => Table.Get("PbxLineCheckVerdictNotMeasured");

    /// <summary>
    /// The Blind, Attended and Threeway transfer kinds are independent of the transfer results that
    /// follow. A full description needs one lookup from each group.
    /// </summary>
    public static string PbxTransferKindBlind => Table.Get("PbxTransferKindBlind");

    public static string PbxTransferKindAttended => Table.Get("PbxTransferKindAttended");

    public static string PbxTransferKindThreeway => Table.Get("PbxTransferKindThreeway");

    public static string PbxTransferResultFail => Table.Get("PbxTransferResultFail");

    public static string PbxTransferResultInvalid => Table.Get("PbxTransferResultInvalid");

    public static string PbxTransferResultNotPermitted => Table.Get("PbxTransferResultNotPermitted");

    public static string PbxTransferResultStarted => Table.Get("PbxTransferResultStarted");

    public static string PbxTransferResultAbandoned => Table.Get("PbxTransferResultAbandoned");

    /// <summary>
    /// The seven skip reasons from Offtime through DialBudget are parameterless keys, so which
    /// target was skipped is not part of their text.
    /// </summary>
    public static string PbxSkipReasonsOfftime => Table.Get("PbxSkipReasonsOfftime");

    public static string PbxSkipReasonsPaused => Table.Get("PbxSkipReasonsPaused");

    public static string PbxSkipReasonsDisabled => Table.Get("PbxSkipReasonsDisabled");

    public static string PbxSkipReasonsDnd => Table.Get("PbxSkipReasonsDnd");

    public static string PbxSkipReasonsInuse => Table.Get("PbxSkipReasonsInuse");

    public static string PbxSkipReasonsNoEligibleOperator => Table.Get("PbxSkipReasonsNoEligibleOperator");

    public static string PbxSkipReasonsDialBudget => Table.Get("PbxSkipReasonsDialBudget");

    /// <summary>
    /// name and guest are forwarded as two pairs. PbxQueueLeave pairs name with reason instead, so
    /// the join and leave texts use different placeholder sets.
    /// </summary>
    public static string PbxQueueJoin(object name, object guest)
        => Table.Format("PbxQueueJoin", ("name", name), ("guest", guest));

    public static string PbxQueueLeave(object name, object reason)
        => Table.Format("PbxQueueLeave", ("name", name), ("reason", reason));
}
