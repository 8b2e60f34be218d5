/*
 * Exposes user-facing text as static members that look up a string table by key at the moment they
 * are read. Parameterless members are expression-bodied properties that call Table.Get with a
 * literal key equal to the member's own name. Members that take arguments call Table.Format with
 * that key plus a new array that pairs each argument with a fixed name string. Nothing is cached
 * here, so every read or call goes to Table again and returns whatever it holds for the key at
 * that time. No state lives in this class body and the members may be used in any order; each one
 * depends only on Table resolving its key.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Wraps the single argument as the pair ("number", number) in a new one-element array on every
    /// call. The name is a string literal, so renaming the parameter leaves the name Table sees
    /// unchanged, and the key literal must keep matching the entry Table holds.
    /// </summary>
    public static string SaEchoTestWarn(object number) => Table.Format("SaEchoTestWarn", new (string, object)[] { ("number", number) });
    /// <summary>
    /// Being a =&gt; property rather than a field initialiser, this reads Table on each access, so
    /// two reads can give different text if Table's content changes between them.
    /// </summary>
    public static string SaEchoTestNone => Table.Get("SaEchoTestNone");
    public static string SaLoopback => Table.Get("SaLoopback");
    public static string SaLoopbackHint => Table.Get("SaLoopbackHint");
    /// <summary>
    /// The argument is typed object, so a numeric level is boxed before it goes into the pair; how
    /// it is turned into text is left entirely to Table.Format.
    /// </summary>
    public static string SaLoopbackLevel(object level) => Table.Format("SaLoopbackLevel", new (string, object)[] { ("level", level) });
    public static string SaLoopbackSilent => Table.Get("SaLoopbackSilent");
    public static string SaCallsTitle => Table.Get("SaCallsTitle");
    public static string SaCallsEmpty => Table.Get("SaCallsEmpty");
    /// <summary>
    /// Builds three pairs in a fixed order, rx then tx then lost. For example, SaCallRtp(120, 118,
    /// 2) passes key SaCallRtp with [("rx", 120), ("tx", 118), ("lost", 2)]. Positional callers
    /// must keep that argument order, since all three parameters are object and a swap is not
    /// caught at compile time.
    /// </summary>
    public static string SaCallRtp(object rx, object tx, object lost) => Table.Format("SaCallRtp", new (string, object)[] { ("rx", rx), ("tx", tx), ("lost", lost) });
    /// <summary>
    /// As with SaCallRtp, both parameters accept any object, so passing rtt and jitter in swapped
    /// positions compiles; the names attached to the values are fixed by position here, not by
    /// meaning.
    /// </summary>
    public static string SaCallRtcp(object jitter, object rtt) => Table.Format("SaCallRtcp", new (string, object)[] { ("jitter", jitter), ("rtt", rtt) });
    public static string SaCallNoRtcp => Table.Get("SaCallNoRtcp");
    public static string SaStepGarvoraOnly => Table.Get("SaStepGarvoraOnly");
    public static string SaNatNoStun => Table.Get("SaNatNoStun");
    /// <summary>
    /// The BLF labels below are plain lookups. Each key is a literal copy of the property name, so
    /// renaming a property without editing its literal keeps the old key, and editing only the
    /// literal points the property at a different table entry.
    /// </summary>
    public static string SaBlfTitle => Table.Get("SaBlfTitle");
    public static string SaBlfColleagues => Table.Get("SaBlfColleagues");
    /// <summary>
    /// The five filter labels, from SaBlfFilterAll to SaBlfFilterFree, are separate keys; nothing
    /// in this class groups or orders them.
    /// </summary>
    public static string SaBlfFilterAll => Table.Get("SaBlfFilterAll");
    public static string SaBlfFilterPeople => Table.Get("SaBlfFilterPeople");
    public static string SaBlfFilterServices => Table.Get("SaBlfFilterServices");
    public static string SaBlfFilterInCall => Table.Get("SaBlfFilterInCall");
    public static string SaBlfFilterFree => Table.Get("SaBlfFilterFree");
    public static string SaBlfGrid => Table.Get("SaBlfGrid");
    public static string SaBlfList => Table.Get("SaBlfList");
    public static string SaBlfFullScreen => Table.Get("SaBlfFullScreen");
    public static string SaBlfEmptySip => Table.Get("SaBlfEmptySip");
    /// <summary>
    /// Ten lamp-state labels follow, SaLampIdle through SaLampForbidden, each its own key with no
    /// argument. A caller that maps a state to one of these must pick the property itself, as this
    /// class has no lookup by state.
    /// </summary>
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
    /// Unlike the fixed lamp labels, this takes the peer to show and sends it under the name
    /// "peer". A null argument goes into the pair as is; what Table.Format then does with it is not
    /// decided here.
    /// </summary>
    public static string SaLampRingingFrom(object peer) => Table.Format("SaLampRingingFrom", new (string, object)[] { ("peer", peer) });
    /// <summary>
    /// The time is passed as an object, not as a formatted string, so any date or time formatting
    /// happens inside Table.Format or before the call.
    /// </summary>
    public static string SaLampSince(object time) => Table.Format("SaLampSince", new (string, object)[] { ("time", time) });
    public static string SaLampAdd => Table.Get("SaLampAdd");
    public static string SaLampTarget => Table.Get("SaLampTarget");
    public static string SaLampName => Table.Get("SaLampName");
    public static string SaLampLine => Table.Get("SaLampLine");
    /// <summary>
    /// count is handed over unchanged; SaLampLimit(24) sends the pair ("count", 24). No range check
    /// happens here, so zero or negative values reach Table.Format as given.
    /// </summary>
    public static string SaLampLimit(object count) => Table.Format("SaLampLimit", new (string, object)[] { ("count", count) });
    public static string SaLampPin => Table.Get("SaLampPin");
    /// <summary>
    /// The SaAct labels are plain lookups. SaActRemove and SaActDelete are distinct keys, as are
    /// SaActUndo, ObxUndo and PpUndo. Each property reads only its own key, so changing one entry
    /// in Table changes only the members that use it.
    /// </summary>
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
    /// <summary>
    /// The gesture and swipe labels down to SaSwipeHint are all parameterless lookups. A label here
    /// that needs a value would have to use the Table.Format pattern that SaLampRingingFrom uses.
    /// </summary>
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
    /// <summary>
    /// The four incoming-call labels and the two pill labels are independent keys; nothing here
    /// links an SaIncoming choice to SaPillAnswer or SaPillDecline.
    /// </summary>
    public static string SaIncomingGesture => Table.Get("SaIncomingGesture");
    public static string SaIncomingAuto => Table.Get("SaIncomingAuto");
    public static string SaIncomingPill => Table.Get("SaIncomingPill");
    public static string SaIncomingButtons => Table.Get("SaIncomingButtons");
    public static string SaPillAnswer => Table.Get("SaPillAnswer");
    public static string SaPillDecline => Table.Get("SaPillDecline");
    public static string SaHomeLines => Table.Get("SaHomeLines");
    public static string SaHomeNoLines => Table.Get("SaHomeNoLines");
    public static string SaVoicemailListen => Table.Get("SaVoicemailListen");
    /// <summary>
    /// line is sent under the name "line". Any object is accepted, so the caller decides whether it
    /// is a number, a label or something else, and Table.Format decides how it is written out.
    /// </summary>
    public static string SaDialFromLine(object line) => Table.Format("SaDialFromLine", new (string, object)[] { ("line", line) });
    public static string SaErrPassword => Table.Get("SaErrPassword");
    /// <summary>
    /// The SaPresetWarn keys, including SaPresetWarnBlf489, are read as literals; the digits are
    /// part of the key string and must match the Table entry exactly.
    /// </summary>
    public static string SaPresetWarnBlfNoReplaces => Table.Get("SaPresetWarnBlfNoReplaces");
    public static string SaPresetWarnBlf489 => Table.Get("SaPresetWarnBlf489");
    public static string SaPresetWarnRemoteAdmin => Table.Get("SaPresetWarnRemoteAdmin");
    public static string SaPresetWarnLockout => Table.Get("SaPresetWarnLockout");
    public static string SaPresetWarnLatinName => Table.Get("SaPresetWarnLatinName");
    public static string SaBgReasonWhileOpen => Table.Get("SaBgReasonWhileOpen");
    public static string SaBgReasonNotifications => Table.Get("SaBgReasonNotifications");
    public static string SaBgReasonBattery => Table.Get("SaBgReasonBattery");
    /// <summary>
    /// The Obx members start here and use the same two patterns: Get for fixed text, and Format
    /// with named pairs for text built from values.
    /// </summary>
    public static string ObxTitle => Table.Get("ObxTitle");
    public static string ObxEmpty => Table.Get("ObxEmpty");
    public static string ObxNeedsAttention => Table.Get("ObxNeedsAttention");
    /// <summary>
    /// ObxAttentionCount and ObxWaitingCount both name their value "n" but use different keys, so
    /// the same count can come back as different text. For n = 3 each sends [("n", 3)], differing
    /// only in key. No branching on n happens here, so any plural handling is Table.Format's
    /// concern.
    /// </summary>
    public static string ObxAttentionCount(object n) => Table.Format("ObxAttentionCount", new (string, object)[] { ("n", n) });
    public static string ObxWaitingCount(object n) => Table.Format("ObxWaitingCount", new (string, object)[] { ("n", n) });
    public static string ObxWaitingSection => Table.Get("ObxWaitingSection");
    public static string ObxOpen => Table.Get("ObxOpen");
    public static string ObxSendNow => Table.Get("ObxSendNow");
    public static string ObxRetry => Table.Get("ObxRetry");
    public static string ObxOverwrite => Table.Get("ObxOverwrite");
    public static string ObxDiscard => Table.Get("ObxDiscard");
    public static string ObxDiscarded => Table.Get("ObxDiscarded");
    public static string ObxUndo => Table.Get("ObxUndo");
    /// <summary>
    /// ObxSince and ObxNextTry each send a single pair named "time". The caller chooses which
    /// moment to pass, as neither method checks whether the time lies in the past or the future.
    /// </summary>
    public static string ObxSince(object time) => Table.Format("ObxSince", new (string, object)[] { ("time", time) });
    public static string ObxNextTry(object time) => Table.Format("ObxNextTry", new (string, object)[] { ("time", time) });
    /// <summary>
    /// reason is passed as an object and not checked; an empty or null reason still produces a call
    /// with ("reason", value).
    /// </summary>
    public static string ObxRejected(object reason) => Table.Format("ObxRejected", new (string, object)[] { ("reason", reason) });
    public static string ObxNotifTitle => Table.Get("ObxNotifTitle");
    public static string ObxChannel => Table.Get("ObxChannel");
    public static string ObxChange => Table.Get("ObxChange");
    /// <summary>
    /// Five fixed Obx kind labels come first, then four that take a name: ObxKindContact,
    /// ObxKindNote, ObxKindCrmLink and ObxKindBookName. All four use the pair name "name", so only
    /// the key tells Table which text to build.
    /// </summary>
    public static string ObxKindCallback => Table.Get("ObxKindCallback");
    public static string ObxKindTask => Table.Get("ObxKindTask");
    public static string ObxKindConnection => Table.Get("ObxKindConnection");
    public static string ObxKindHours => Table.Get("ObxKindHours");
    public static string ObxKindPlan => Table.Get("ObxKindPlan");
    public static string ObxKindContact(object name) => Table.Format("ObxKindContact", new (string, object)[] { ("name", name) });
    public static string ObxKindNote(object name) => Table.Format("ObxKindNote", new (string, object)[] { ("name", name) });
    public static string ObxKindCrmLink(object name) => Table.Format("ObxKindCrmLink", new (string, object)[] { ("name", name) });
    public static string ObxKindBookName(object name) => Table.Format("ObxKindBookName", new (string, object)[] { ("name", name) });
    public static string ObxAddNoteTo(object name) => Table.Format("ObxAddNoteTo", new (string, object)[] { ("name", name) });
    public static string ObxSaveAsNew => Table.Get("ObxSaveAsNew");
    public static string ObxOpenFix => Table.Get("ObxOpenFix");
    /// <summary>
    /// The Pp members follow. Most are fixed lookups; only the QR expiry, the added and stranger
    /// names, the two code prompts and the own address take values.
    /// </summary>
    public static string PpOnbTitle => Table.Get("PpOnbTitle");
    public static string PpOnbHint => Table.Get("PpOnbHint");
    public static string PpSettingsTitle => Table.Get("PpSettingsTitle");
    public static string PpEnable => Table.Get("PpEnable");
    public static string PpDeviceName => Table.Get("PpDeviceName");
    public static string PpDeviceNameHint => Table.Get("PpDeviceNameHint");
    public static string PpVisibility => Table.Get("PpVisibility");
    /// <summary>
    /// The three visibility options, PpVisAll, PpVisOwn and PpVisOff, plus the hint PpVisAllHint,
    /// are separate keys. This class has no hint key for the other two options.
    /// </summary>
    public static string PpVisAll => Table.Get("PpVisAll");
    public static string PpVisOwn => Table.Get("PpVisOwn");
    public static string PpVisOff => Table.Get("PpVisOff");
    public static string PpVisAllHint => Table.Get("PpVisAllHint");
    public static string PpStrangers => Table.Get("PpStrangers");
    public static string PpStrangersReject => Table.Get("PpStrangersReject");
    public static string PpStrangersShow => Table.Get("PpStrangersShow");
    public static string PpInternet => Table.Get("PpInternet");
    public static string PpInternetHint => Table.Get("PpInternetHint");
    public static string PpAlwaysRelay => Table.Get("PpAlwaysRelay");
    public static string PpAlwaysRelayHint => Table.Get("PpAlwaysRelayHint");
    public static string PpShowStatus => Table.Get("PpShowStatus");
    /// <summary>
    /// PpContourAuto, PpContourCom and PpContourRu are three fixed keys; the suffixes are part of
    /// each literal and are not computed from any setting.
    /// </summary>
    public static string PpContour => Table.Get("PpContour");
    public static string PpContourAuto => Table.Get("PpContourAuto");
    public static string PpContourCom => Table.Get("PpContourCom");
    public static string PpContourRu => Table.Get("PpContourRu");
    /// <summary>
    /// PpWipe and PpWipeConfirm are separate keys, so the action label and its confirmation text
    /// can differ in Table.
    /// </summary>
    public static string PpWipe => Table.Get("PpWipe");
    public static string PpWipeConfirm => Table.Get("PpWipeConfirm");
    public static string PpBgLimit => Table.Get("PpBgLimit");
    public static string PpClock => Table.Get("PpClock");
    public static string PpMyDevices => Table.Get("PpMyDevices");
    public static string PpUnverified => Table.Get("PpUnverified");
    public static string PpSafetyNumber => Table.Get("PpSafetyNumber");
    public static string PpSafetyHint => Table.Get("PpSafetyHint");
    public static string PpAlias => Table.Get("PpAlias");
    public static string PpRemoveDevice => Table.Get("PpRemoveDevice");
    public static string PpRemoveHint => Table.Get("PpRemoveHint");
    public static string PpUnpaired => Table.Get("PpUnpaired");
    public static string PpAdd => Table.Get("PpAdd");
    public static string PpNearby => Table.Get("PpNearby");
    public static string PpNearbyEmpty => Table.Get("PpNearbyEmpty");
    public static string PpShowQr => Table.Get("PpShowQr");
    public static string PpScanQr => Table.Get("PpScanQr");
    public static string PpByLink => Table.Get("PpByLink");
    public static string PpByAddress => Table.Get("PpByAddress");
    /// <summary>
    /// sec is passed unchanged under "sec"; PpQrExpires(30) sends [("sec", 30)]. Each call reads
    /// Table once with the value it is given, so any countdown has to come from repeated calls by
    /// the caller.
    /// </summary>
    public static string PpQrExpires(object sec) => Table.Format("PpQrExpires", new (string, object)[] { ("sec", sec) });
    public static string PpAdded(object name) => Table.Format("PpAdded", new (string, object)[] { ("name", name) });
    public static string PpUndo => Table.Get("PpUndo");
    public static string PpCodeTitle => Table.Get("PpCodeTitle");
    /// <summary>
    /// PpCodeQuestion and PpCodeWaiting both send ("name", name) but under different keys, so one
    /// device name can appear in two different texts.
    /// </summary>
    public static string PpCodeQuestion(object name) => Table.Format("PpCodeQuestion", new (string, object)[] { ("name", name) });
    public static string PpCodeMatch => Table.Get("PpCodeMatch");
    public static string PpCodeMismatch => Table.Get("PpCodeMismatch");
    public static string PpCodeMismatchHint => Table.Get("PpCodeMismatchHint");
    public static string PpCodeLimit => Table.Get("PpCodeLimit");
    public static string PpStranger => Table.Get("PpStranger");
    public static string PpStrangerCalls(object name) => Table.Format("PpStrangerCalls", new (string, object)[] { ("name", name) });
    public static string PpBlock => Table.Get("PpBlock");
    public static string PpAddAfterCall => Table.Get("PpAddAfterCall");
    /// <summary>
    /// The path and reachability states, from PpPathDirect to PpInternetUnavailable, are fixed
    /// lookups with no argument.
    /// </summary>
    public static string PpPathDirect => Table.Get("PpPathDirect");
    public static string PpPathRelay => Table.Get("PpPathRelay");
    public static string PpWaking => Table.Get("PpWaking");
    public static string PpUnreachable => Table.Get("PpUnreachable");
    public static string PpReconnecting => Table.Get("PpReconnecting");
    public static string PpMediaFailed => Table.Get("PpMediaFailed");
    public static string PpRelayQuota => Table.Get("PpRelayQuota");
    public static string PpInternetUnavailable => Table.Get("PpInternetUnavailable");
    public static string PpLampsFilter => Table.Get("PpLampsFilter");
    public static string PpReachPush => Table.Get("PpReachPush");
    public static string PpSeesTitle => Table.Get("PpSeesTitle");
    public static string PpSeesBody => Table.Get("PpSeesBody");
    public static string PpSeesLanOnly => Table.Get("PpSeesLanOnly");
    public static string PpCheckDirect => Table.Get("PpCheckDirect");
    /// <summary>
    /// The five PpDiag results are separate keys; choosing which one applies is not done here.
    /// </summary>
    public static string PpDiagOk => Table.Get("PpDiagOk");
    public static string PpDiagIsolated => Table.Get("PpDiagIsolated");
    public static string PpDiagMdns => Table.Get("PpDiagMdns");
    public static string PpDiagDifferent => Table.Get("PpDiagDifferent");
    public static string PpDiagUnreachable => Table.Get("PpDiagUnreachable");
    public static string PpDefaultPhone => Table.Get("PpDefaultPhone");
    public static string PpDefaultComputer => Table.Get("PpDefaultComputer");
    public static string PpAddressHint => Table.Get("PpAddressHint");
    public static string PpAddressInvalid => Table.Get("PpAddressInvalid");
    /// <summary>
    /// addr is passed as an object that this method neither validates nor formats. PpAddressInvalid
    /// is a separate fixed key and is not chosen by this method.
    /// </summary>
    public static string PpMyAddress(object addr) => Table.Format("PpMyAddress", new (string, object)[] { ("addr", addr) });
    public static string PpConnecting => Table.Get("PpConnecting");
    public static string PpPairFailed => Table.Get("PpPairFailed");
    public static string PpCodeWaiting(object name) => Table.Format("PpCodeWaiting", new (string, object)[] { ("name", name) });
    public static string PpScanHint => Table.Get("PpScanHint");
    public static string PpQrInvalid => Table.Get("PpQrInvalid");
    public static string PpPasteLink => Table.Get("PpPasteLink");
    public static string PpKeyError => Table.Get("PpKeyError");
    public static string PpChecking => Table.Get("PpChecking");
    public static string PpDevicesEmpty => Table.Get("PpDevicesEmpty");
    /// <summary>
    /// The Pm members start here. PmHubFresh sends one pair named "time" and, like ObxSince, leaves
    /// formatting the time to Table.Format.
    /// </summary>
    public static string PmHubFresh(object time) => Table.Format("PmHubFresh", new (string, object)[] { ("time", time) });
    public static string PmHubSwitchLocation => Table.Get("PmHubSwitchLocation");
    public static string PmLightPbx => Table.Get("PmLightPbx");
    public static string PmLightTrunks => Table.Get("PmLightTrunks");
    public static string PmLightPhones => Table.Get("PmLightPhones");
    public static string PmLightInbound => Table.Get("PmLightInbound");
    /// <summary>
    /// The PmPbx state labels are fixed keys, except PmPbxSilent, which needs a value.
    /// </summary>
    public static string PmPbxOk => Table.Get("PmPbxOk");
    public static string PmPbxStarting => Table.Get("PmPbxStarting");
    /// <summary>
    /// min is passed as given; PmPbxSilent(5) sends [("min", 5)]. No check here rejects zero or
    /// negative values.
    /// </summary>
    public static string PmPbxSilent(object min) => Table.Format("PmPbxSilent", new (string, object)[] { ("min", min) });
    public static string PmPbxDegraded => Table.Get("PmPbxDegraded");
    public static string PmPbxStopped => Table.Get("PmPbxStopped");
    public static string PmPbxError => Table.Get("PmPbxError");
    public static string PmPbxSuspended => Table.Get("PmPbxSuspended");
    public static string PmPbxApplying => Table.Get("PmPbxApplying");
    public static string PmPbxShared => Table.Get("PmPbxShared");
    public static string PmPbxDedicated => Table.Get("PmPbxDedicated");
    /// <summary>
    /// Sends two pairs in fixed order, n then total; PmOnlineOf(3, 4) sends [("n", 3), ("total",
    /// 4)]. Nothing here checks that n does not exceed total, and because both parameters are
    /// object, swapped arguments still compile.
    /// </summary>
    public static string PmOnlineOf(object n, object total) => Table.Format("PmOnlineOf", new (string, object)[] { ("n", n), ("total", total) });
    public static string PmNoReportYet => Table.Get("PmNoReportYet");
    public static string PmPhonesProblems(object n) => Table.Format("PmPhonesProblems", new (string, object)[] { ("n", n) });
    /// <summary>
    /// number and target are paired in that order; because both are object, a caller that swaps
    /// them gets no compile error.
    /// </summary>
    public static string PmInboundNow(object number, object target) => Table.Format("PmInboundNow", new (string, object)[] { ("number", number), ("target", target) });
    public static string PmInboundOpen => Table.Get("PmInboundOpen");
    public static string PmInboundClosedUntil(object time) => Table.Format("PmInboundClosedUntil", new (string, object)[] { ("time", time) });
    public static string PmInboundClosedPhone(object code) => Table.Format("PmInboundClosedPhone", new (string, object)[] { ("code", code) });
    public static string PmInboundClosedHoliday => Table.Get("PmInboundClosedHoliday");
    /// <summary>
    /// The attention labels use fixed keys for states with no detail, and Format for those that
    /// name a trunk, phone, line number or time, or give a count.
    /// </summary>
    public static string PmAttnTitle => Table.Get("PmAttnTitle");
    public static string PmAttnMore(object n) => Table.Format("PmAttnMore", new (string, object)[] { ("n", n) });
    public static string PmAttnNone => Table.Get("PmAttnNone");
    public static string PmAttnPbxSuspended => Table.Get("PmAttnPbxSuspended");
    public static string PmAttnPbxError => Table.Get("PmAttnPbxError");
    /// <summary>
    /// PmAttnPbxSilent names its value "since", while PmPbxSilent names its value "min", so the two
    /// send different pair names to Table even though both describe the same silence.
    /// </summary>
    public static string PmAttnPbxSilent(object since) => Table.Format("PmAttnPbxSilent", new (string, object)[] { ("since", since) });
    public static string PmAttnPbxApplyFailed => Table.Get("PmAttnPbxApplyFailed");
    public static string PmAttnPbxDegraded => Table.Get("PmAttnPbxDegraded");
    public static string PmAttnTrunkUnregistered(object name) => Table.Format("PmAttnTrunkUnregistered", new (string, object)[] { ("name", name) });
    public static string PmAttnTrunkOutboundRefused(object name) => Table.Format("PmAttnTrunkOutboundRefused", new (string, object)[] { ("name", name) });
    public static string PmAttnPhoneBroken(object name) => Table.Format("PmAttnPhoneBroken", new (string, object)[] { ("name", name) });
    public static string PmAttnLineUnrouted(object number) => Table.Format("PmAttnLineUnrouted", new (string, object)[] { ("number", number) });
    /// <summary>
    /// PmAttnPbxHang uses the pair name "at", which differs from the "time" and "since" used
    /// elsewhere; the name string is sent exactly as written.
    /// </summary>
    public static string PmAttnPbxHang(object at) => Table.Format("PmAttnPbxHang", new (string, object)[] { ("at", at) });
    public static string PmQuickAddStaff => Table.Get("PmQuickAddStaff");
    public static string PmQuickAddTrunk => Table.Get("PmQuickAddTrunk");
    public static string PmCloseDay => Table.Get("PmCloseDay");
    public static string PmOpenNow => Table.Get("PmOpenNow");
    public static string PmCountNumbers(object n) => Table.Format("PmCountNumbers", new (string, object)[] { ("n", n) });
    public static string PmMoreTitle => Table.Get("PmMoreTitle");
    public static string PmMoreWebAdmin => Table.Get("PmMoreWebAdmin");
    public static string PmHubOrderLink => Table.Get("PmHubOrderLink");
    public static string PmHubConnectNumber => Table.Get("PmHubConnectNumber");
    public static string PmHubAddFirstStaff => Table.Get("PmHubAddFirstStaff");
    public static string PmHubContinueSetup => Table.Get("PmHubContinueSetup");
    /// <summary>
    /// The labels from PmSave to PmHoldToConfirm are general buttons and statuses, all fixed
    /// lookups. PmSave, PmSaving and PmSaved are three distinct keys, so each state's text is read
    /// separately.
    /// </summary>
    public static string PmSave => Table.Get("PmSave");
    public static string PmSaving => Table.Get("PmSaving");
    public static string PmSaved => Table.Get("PmSaved");
    public static string PmCancel => Table.Get("PmCancel");
    public static string PmNext => Table.Get("PmNext");
    public static string PmBackStep => Table.Get("PmBackStep");
    public static string PmDone => Table.Get("PmDone");
    public static string PmEdit => Table.Get("PmEdit");
    public static string PmEditWeb => Table.Get("PmEditWeb");
    public static string PmOpenWeb => Table.Get("PmOpenWeb");
    public static string PmRetry => Table.Get("PmRetry");
    public static string PmLoading => Table.Get("PmLoading");
    public static string PmChecking => Table.Get("PmChecking");
    public static string PmCopy => Table.Get("PmCopy");
    public static string PmCopied => Table.Get("PmCopied");
    public static string PmShare => Table.Get("PmShare");
    public static string PmPaste => Table.Get("PmPaste");
    /// <summary>
    /// PmOn and PmOff are plain lookups, and this class has no overload that takes a boolean, so
    /// the caller picks one per value.
    /// </summary>
    public static string PmOn => Table.Get("PmOn");
    public static string PmOff => Table.Get("PmOff");
    public static string PmShowAll => Table.Get("PmShowAll");
    public static string PmAdvanced => Table.Get("PmAdvanced");
    public static string PmHoldToConfirm => Table.Get("PmHoldToConfirm");
    /// <summary>
    /// The five field labels that close the class are parameterless and read their key from Table
    /// on each access.
    /// </summary>
    public static string PmFieldName => Table.Get("PmFieldName");
    public static string PmFieldServer => Table.Get("PmFieldServer");
    public static string PmFieldLogin => Table.Get("PmFieldLogin");
    public static string PmFieldPassword => Table.Get("PmFieldPassword");
    public static string PmFieldPhoneNumber => Table.Get("PmFieldPhoneNumber");
}
