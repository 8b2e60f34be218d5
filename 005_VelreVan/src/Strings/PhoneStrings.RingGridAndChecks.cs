/*
 * Exposes a fixed set of display strings as static members, each looked up at the moment it is
 * read rather than stored. Parameterless members are expression-bodied properties that pass a
 * literal key to Table.Get. Members that take arguments pass the same kind of key to Table.Format,
 * together with one (name, value) tuple per argument. In every member here the key literal repeats
 * the member's own name, and each tuple name repeats its parameter's name. The class holds no
 * state of its own and imposes no order of calls, so the text returned depends entirely on Table.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Each property body runs again on every read, so reading it twice calls Table.Get twice;
    /// nothing is cached here. Whether two reads give the same text is up to Table, so a caller
    /// that needs one fixed string must keep the first result itself.
    /// </summary>
    public static string CbCancelled => Table.Get("CbCancelled");
    public static string CbFailed => Table.Get("CbFailed");
    public static string CbVoicemailNote => Table.Get("CbVoicemailNote");

    /// <summary>
    /// Arguments are typed object, so any value is accepted, and value types are boxed on the way
    /// in. How the value becomes text, and what happens on null, is left to Table.Format. For
    /// example, CbCandidate(1234) passes the key "CbCandidate" and the single pair ("last4", 1234).
    /// </summary>
    public static string CbCandidate(object last4) =>
        Table.Format("CbCandidate", ("last4", last4));
    /// <summary>
    /// The key and the placeholder name are plain string literals, not nameof expressions. Renaming
    /// this method or its parameter therefore leaves the lookup unchanged. Editing either literal
    /// changes which entry or which placeholder name is handed to Table.Format.
    /// </summary>
    public static string CbNoLineOffer(object last4) =>
        Table.Format("CbNoLineOffer", ("last4", last4));
    /// <summary>
    /// The CbWhy members are a run of parameterless lookups, each returning only the text under its
    /// own key. Nothing here maps a condition to one of them, so choosing the right one is the
    /// caller's job.
    /// </summary>
    public static string CbWhyYouNoAnswer => Table.Get("CbWhyYouNoAnswer");
    public static string CbWhyYouBusy => Table.Get("CbWhyYouBusy");
    public static string CbWhyYouUnreachable => Table.Get("CbWhyYouUnreachable");
    public static string CbWhyOtherBusy => Table.Get("CbWhyOtherBusy");
    public static string CbWhyOtherNoAnswer => Table.Get("CbWhyOtherNoAnswer");
    public static string CbWhyOtherUnreachable => Table.Get("CbWhyOtherUnreachable");
    public static string CbWhyOutboundDenied => Table.Get("CbWhyOutboundDenied");
    public static string CbWhyOutboundLimit => Table.Get("CbWhyOutboundLimit");
    public static string CbWhyPolicyOff => Table.Get("CbWhyPolicyOff");
    public static string CbWhyNumberOff => Table.Get("CbWhyNumberOff");
    public static string CbWhyNumberDenied => Table.Get("CbWhyNumberDenied");
    public static string CbWhyNumberInvalid => Table.Get("CbWhyNumberInvalid");
    public static string CbWhyInternalOnly => Table.Get("CbWhyInternalOnly");
    public static string CbWhyPbxOffline => Table.Get("CbWhyPbxOffline");
    public static string CbWhyTooLate => Table.Get("CbWhyTooLate");
    public static string CbWhyGeneric => Table.Get("CbWhyGeneric");
    /// <summary>
    /// These properties are getter-only with no backing field, so callers cannot assign them. The
    /// only way to change what they return is through whatever Table.Get yields for the key.
    /// </summary>
    public static string LogFromThisPhone => Table.Get("LogFromThisPhone");
    public static string LogNotAnsweredHere => Table.Get("LogNotAnsweredHere");
    public static string SecAccept => Table.Get("SecAccept");
    public static string SecPassOn => Table.Get("SecPassOn");
    public static string SecReturn => Table.Get("SecReturn");
    public static string SecAnnounce => Table.Get("SecAnnounce");
    public static string SecOfferHint => Table.Get("SecOfferHint");
    public static string RecvBlockedTitle => Table.Get("RecvBlockedTitle");
    public static string RecvBlockedText => Table.Get("RecvBlockedText");
    public static string WakeMissedTitle => Table.Get("WakeMissedTitle");
    public static string WakeMissedText => Table.Get("WakeMissedText");
    public static string WakeMissedChannel => Table.Get("WakeMissedChannel");
    public static string LangTitle => Table.Get("LangTitle");
    public static string LangSystem => Table.Get("LangSystem");
    public static string LangHint => Table.Get("LangHint");
    public static string LangIosHint => Table.Get("LangIosHint");
    public static string LogSearchingOlder => Table.Get("LogSearchingOlder");

    /// <summary>
    /// The date is forwarded untouched as an object, so this method does no date formatting. A
    /// DateTime and a preformatted string both reach Table.Format, but as different types.
    /// </summary>
    public static string LogNoneSince(object date) =>
        Table.Format("LogNoneSince", ("date", date));
    public static string LogSearchOlder => Table.Get("LogSearchOlder");
    public static string TrNow => Table.Get("TrNow");
    public static string TrAsk => Table.Get("TrAsk");

    public static string TrSending(object name) =>
        Table.Format("TrSending", ("name", name));
    /// <summary>
    /// For example, TrUndoHint(3) sends ("n", 3). The count is forwarded unchanged, and no plural
    /// form is picked in this method.
    /// </summary>
    public static string TrUndoHint(object n) =>
        Table.Format("TrUndoHint", ("n", n));
    public static string TrExternalCheck => Table.Get("TrExternalCheck");
    public static string WaysOther => Table.Get("WaysOther");
    public static string WaysTitle => Table.Get("WaysTitle");
    public static string WaysApp => Table.Get("WaysApp");
    public static string WaysAppHint => Table.Get("WaysAppHint");

    /// <summary>
    /// WaysAppLineHint and WaysLine both send a pair named "line", while WaysLineHint sends one
    /// named "number". Each argument reaches Table.Format paired with the name written here,
    /// whatever the caller's variable is called.
    /// </summary>
    public static string WaysAppLineHint(object line) =>
        Table.Format("WaysAppLineHint", ("line", line));

    public static string WaysLine(object line) =>
        Table.Format("WaysLine", ("line", line));

    public static string WaysLineHint(object number) =>
        Table.Format("WaysLineHint", ("number", number));
    public static string WaysMobileHint => Table.Get("WaysMobileHint");
    public static string GridSheetTitle => Table.Get("GridSheetTitle");

    /// <summary>
    /// The count is passed as an object, so an int, a long or a string all compile. No range check
    /// is made here: a zero or negative count is forwarded as given.
    /// </summary>
    public static string GridCallsWaiting(object count) =>
        Table.Format("GridCallsWaiting", ("count", count));

    public static string GridCallN(object n) =>
        Table.Format("GridCallN", ("n", n));

    /// <summary>
    /// Two pairs are sent in a fixed order, n then total. For example, GridCallNofM(2, 5) sends
    /// ("n", 2) and ("total", 5) under "GridCallNofM". Swapping the arguments at a call site swaps
    /// the values but not the names. Nothing here checks that n is at most total.
    /// </summary>
    public static string GridCallNofM(object n, object total) =>
        Table.Format("GridCallNofM", ("n", n), ("total", total));

    public static string GridWaits(object time) =>
        Table.Format("GridWaits", ("time", time));

    public static string GridLongestWait(object time) =>
        Table.Format("GridLongestWait", ("time", time));

    /// <summary>
    /// Group and plain counts use separate keys rather than one method with an optional group. A
    /// caller with no group calls GridStripCount(count), and only a ("count", ...) pair is sent.
    /// </summary>
    public static string GridStripGroupCount(object group, object count) =>
        Table.Format("GridStripGroupCount", ("group", group), ("count", count));

    public static string GridStripCount(object count) =>
        Table.Format("GridStripCount", ("count", count));
    public static string GridRinging => Table.Get("GridRinging");

    /// <summary>
    /// GridSoon takes a time, while GridSoonNow is a plain property. Nothing here inspects the time
    /// to pick between them, so the caller decides which one applies.
    /// </summary>
    public static string GridSoon(object time) =>
        Table.Format("GridSoon", ("time", time));
    public static string GridSoonNow => Table.Get("GridSoonNow");
    public static string GridDone => Table.Get("GridDone");
    public static string GridAnswered => Table.Get("GridAnswered");
    public static string GridSkipped => Table.Get("GridSkipped");
    public static string GridBusy => Table.Get("GridBusy");
    public static string GridDnd => Table.Get("GridDnd");
    public static string GridPaused => Table.Get("GridPaused");
    public static string GridOffline => Table.Get("GridOffline");
    public static string GridOfftime => Table.Get("GridOfftime");
    public static string GridFree => Table.Get("GridFree");
    public static string GridCallAfter => Table.Get("GridCallAfter");

    /// <summary>
    /// The fallback and queue formatters each send exactly one pair. GridQueuePlace names it "n",
    /// while the other three name it "time", so signatures that look alike still carry different
    /// placeholder names.
    /// </summary>
    public static string GridFallbackAi(object time) =>
        Table.Format("GridFallbackAi", ("time", time));

    public static string GridFallbackVoicemail(object time) =>
        Table.Format("GridFallbackVoicemail", ("time", time));

    public static string GridQueueWait(object time) =>
        Table.Format("GridQueueWait", ("time", time));

    public static string GridQueuePlace(object n) =>
        Table.Format("GridQueuePlace", ("n", n));

    /// <summary>
    /// GridMore forwards its count as is; any subtraction that yields the remaining number happens
    /// before the call. GridMore(4) sends ("count", 4).
    /// </summary>
    public static string GridMore(object count) =>
        Table.Format("GridMore", ("count", count));
    public static string GridNow => Table.Get("GridNow");
    public static string GridOpen => Table.Get("GridOpen");
    public static string GridNoPlan => Table.Get("GridNoPlan");
    public static string GridOutcomeColleague => Table.Get("GridOutcomeColleague");
    public static string GridOutcomeCallerGone => Table.Get("GridOutcomeCallerGone");
    public static string GridOutcomeAi => Table.Get("GridOutcomeAi");
    public static string GridOutcomeVoicemail => Table.Get("GridOutcomeVoicemail");
    public static string GridAnswerHold => Table.Get("GridAnswerHold");
    public static string GridAnotherIncoming => Table.Get("GridAnotherIncoming");

    /// <summary>
    /// Status is an object, so a caller may pass one of the Grid strings above or any other value.
    /// Table.Format receives it exactly as given, beside ("name", name).
    /// </summary>
    public static string GridRowA11y(object name, object status) =>
        Table.Format("GridRowA11y", ("name", name), ("status", status));
    public static string AvailabilityHelp => Table.Get("AvailabilityHelp");
    public static string AdvancedSettings => Table.Get("AdvancedSettings");
    public static string QsColleagues => Table.Get("QsColleagues");
    public static string QsDndOn => Table.Get("QsDndOn");
    public static string QsDndOff => Table.Get("QsDndOff");

    /// <summary>
    /// QsCallTo sends a single ("name", ...) pair. An empty name is still forwarded, since no check
    /// is made here.
    /// </summary>
    public static string QsCallTo(object name) =>
        Table.Format("QsCallTo", ("name", name));
    public static string QsWaiting => Table.Get("QsWaiting");
    public static string QsQueued => Table.Get("QsQueued");
    public static string QsInApp => Table.Get("QsInApp");
    public static string QsSignIn => Table.Get("QsSignIn");
    public static string QsFailed => Table.Get("QsFailed");
    public static string NtfOngoing => Table.Get("NtfOngoing");
    public static string NtfMute => Table.Get("NtfMute");
    public static string NtfUnmute => Table.Get("NtfUnmute");
    public static string RowMenuHint => Table.Get("RowMenuHint");
    public static string IntentDndTitle => Table.Get("IntentDndTitle");
    public static string IntentDndParam => Table.Get("IntentDndParam");
    public static string IntentDndOnDone => Table.Get("IntentDndOnDone");
    public static string IntentDndOffDone => Table.Get("IntentDndOffDone");
    public static string IntentDndOpenApp => Table.Get("IntentDndOpenApp");
    public static string QsTileLabel => Table.Get("QsTileLabel");
    public static string RowDetails => Table.Get("RowDetails");
    public static string ContactsFree => Table.Get("ContactsFree");
    public static string ContactsOtherSources => Table.Get("ContactsOtherSources");
    public static string ContactsConferences => Table.Get("ContactsConferences");
    public static string HelpNow => Table.Get("HelpNow");

    /// <summary>
    /// HelpWorksAt and HelpWarnAt share the placeholder name "time" but use distinct keys. The same
    /// argument therefore leads to two different lookups.
    /// </summary>
    public static string HelpWorksAt(object time) =>
        Table.Format("HelpWorksAt", ("time", time));

    public static string HelpWarnAt(object time) =>
        Table.Format("HelpWarnAt", ("time", time));
    public static string HelpNotChecked => Table.Get("HelpNotChecked");

    public static string DeviceDisconnectTitle(object device) =>
        Table.Format("DeviceDisconnectTitle", ("device", device));
    public static string ManageUnavailable => Table.Get("ManageUnavailable");

    /// <summary>
    /// The Lock and MiuiLock properties are independent lookups. No member here reads platform
    /// state, so any per-platform choice between them is made elsewhere by the caller.
    /// </summary>
    public static string LockTitle => Table.Get("LockTitle");
    public static string LockWake => Table.Get("LockWake");
    public static string LockWakeHint => Table.Get("LockWakeHint");
    public static string LockShowCaller => Table.Get("LockShowCaller");
    public static string LockShowCallerHint => Table.Get("LockShowCallerHint");
    public static string LockAnswer => Table.Get("LockAnswer");
    public static string LockAnswerHint => Table.Get("LockAnswerHint");
    public static string LockAnswerIos => Table.Get("LockAnswerIos");
    public static string LockUnlockToAnswer => Table.Get("LockUnlockToAnswer");
    public static string LockWorkCall => Table.Get("LockWorkCall");
    public static string MiuiLockTitle => Table.Get("MiuiLockTitle");
    public static string MiuiLockText => Table.Get("MiuiLockText");
    public static string MiuiLockOpen => Table.Get("MiuiLockOpen");
    public static string TransportViaBackup => Table.Get("TransportViaBackup");
    public static string TransportAudioViaRelay => Table.Get("TransportAudioViaRelay");
    public static string TransportBackupHint => Table.Get("TransportBackupHint");
    public static string TransportSignalingRow => Table.Get("TransportSignalingRow");
    public static string TransportSignalingDirect => Table.Get("TransportSignalingDirect");
    public static string TransportSignalingBackup => Table.Get("TransportSignalingBackup");

    /// <summary>
    /// RingWhoNameExt and RingWhoExt differ only in whether a ("name", ...) pair is sent along with
    /// ("ext", ...). Choosing between them is left to the caller.
    /// </summary>
    public static string RingWhoNameExt(object name, object ext) =>
        Table.Format("RingWhoNameExt", ("name", name), ("ext", ext));

    public static string RingWhoExt(object ext) =>
        Table.Format("RingWhoExt", ("ext", ext));

    public static string CallLine(object line) =>
        Table.Format("CallLine", ("line", line));
    /// <summary>
    /// The ChkStep properties are declared in a fixed order, but declaration order has no effect at
    /// run time. Any sequence in which the steps are shown is set by the code that reads them.
    /// </summary>
    public static string ChkTitle => Table.Get("ChkTitle");
    public static string ChkIntro => Table.Get("ChkIntro");
    public static string ChkStepNetwork => Table.Get("ChkStepNetwork");
    public static string ChkStepClock => Table.Get("ChkStepClock");
    public static string ChkStepDns => Table.Get("ChkStepDns");
    public static string ChkStepTcpTls => Table.Get("ChkStepTcpTls");
    public static string ChkStepSipOptions => Table.Get("ChkStepSipOptions");
    public static string ChkStepRegister => Table.Get("ChkStepRegister");
    public static string ChkStepNat => Table.Get("ChkStepNat");
    public static string ChkStepTurn => Table.Get("ChkStepTurn");
    public static string ChkStepRelayMedia => Table.Get("ChkStepRelayMedia");
    public static string ChkStepPermissions => Table.Get("ChkStepPermissions");
    public static string ChkStepPush => Table.Get("ChkStepPush");
    public static string ChkStepMic => Table.Get("ChkStepMic");
    public static string ChkStepAudio => Table.Get("ChkStepAudio");
    public static string ChkStepMedia => Table.Get("ChkStepMedia");
    public static string ChkModeManual => Table.Get("ChkModeManual");
    public static string ChkModeRemote => Table.Get("ChkModeRemote");
    public static string ChkModeAuto => Table.Get("ChkModeAuto");

    /// <summary>
    /// ChkRemoteRunAt and ChkSeenByAdmin both forward a time under "time" without converting it.
    /// Time zone and format handling is left to Table.Format and the caller.
    /// </summary>
    public static string ChkRemoteRunAt(object time) =>
        Table.Format("ChkRemoteRunAt", ("time", time));
    public static string ChkRemoteNote => Table.Get("ChkRemoteNote");

    public static string ChkSeenByAdmin(object time) =>
        Table.Format("ChkSeenByAdmin", ("time", time));
    public static string ChkProblemsTitle => Table.Get("ChkProblemsTitle");
    public static string ChkNoProblems => Table.Get("ChkNoProblems");
    public static string ChkFix => Table.Get("ChkFix");
    public static string ChkOnlyManual => Table.Get("ChkOnlyManual");
    public static string ChkTimedOut => Table.Get("ChkTimedOut");
    public static string ChkNetWifi => Table.Get("ChkNetWifi");
    public static string ChkNetCellular => Table.Get("ChkNetCellular");
    public static string ChkNetEthernet => Table.Get("ChkNetEthernet");
    public static string ChkNetOther => Table.Get("ChkNetOther");
    public static string ChkNetNone => Table.Get("ChkNetNone");

    /// <summary>
    /// The three network formatters take kind as an object. Nothing here ties the value to the
    /// ChkNet properties declared just above, so any text or value the caller chooses is forwarded
    /// under "kind".
    /// </summary>
    public static string ChkNetOk(object kind) =>
        Table.Format("ChkNetOk", ("kind", kind));

    public static string ChkNetNoInternet(object kind) =>
        Table.Format("ChkNetNoInternet", ("kind", kind));

    public static string ChkNetCaptive(object kind) =>
        Table.Format("ChkNetCaptive", ("kind", kind));
    public static string ChkNetVpn => Table.Get("ChkNetVpn");
    public static string ChkNetDataSaver => Table.Get("ChkNetDataSaver");
    public static string ChkNetPrivateDns => Table.Get("ChkNetPrivateDns");
    public static string ChkNetMetered => Table.Get("ChkNetMetered");

    /// <summary>
    /// ChkClockOk and ChkClockSkew both forward a seconds value under "sec". Any threshold that
    /// decides which one applies lies outside this class. No rounding or sign handling is done
    /// here, so -2.5 is forwarded as -2.5.
    /// </summary>
    public static string ChkClockOk(object sec) =>
        Table.Format("ChkClockOk", ("sec", sec));

    public static string ChkClockSkew(object sec) =>
        Table.Format("ChkClockSkew", ("sec", sec));
    public static string ChkClockUnknown => Table.Get("ChkClockUnknown");

    /// <summary>
    /// The duration goes out under "ms" exactly as passed. Whether it is an integer or a fractional
    /// value is decided by the caller.
    /// </summary>
    public static string ChkDnsOk(object ms) =>
        Table.Format("ChkDnsOk", ("ms", ms));
    public static string ChkDnsFail => Table.Get("ChkDnsFail");

    /// <summary>
    /// This is the widest formatter here, sending five pairs in the order received, sent, avg,
    /// jitter, loss. For example, ChkProbeStats(9, 10, 42, 3, 10) sends ("received", 9), ("sent",
    /// 10), ("avg", 42), ("jitter", 3) and ("loss", 10). Nothing checks that received is at most
    /// sent or that loss agrees with them.
    /// </summary>
    public static string ChkProbeStats(object received, object sent, object avg, object jitter, object loss) =>
        Table.Format("ChkProbeStats", ("received", received), ("sent", sent), ("avg", avg),
            ("jitter", jitter), ("loss", loss));
    public static string ChkTcpFail => Table.Get("ChkTcpFail");

    public static string ChkTlsOk(object ms) =>
        Table.Format("ChkTlsOk", ("ms", ms));
    public static string ChkTlsPinMismatch => Table.Get("ChkTlsPinMismatch");
    public static string ChkTlsFail => Table.Get("ChkTlsFail");

    /// <summary>
    /// ChkSipOk sends the code before the duration. For example, ChkSipOk(200, 35) sends ("code",
    /// 200) and ("ms", 35) under "ChkSipOk".
    /// </summary>
    public static string ChkSipOk(object code, object ms) =>
        Table.Format("ChkSipOk", ("code", code), ("ms", ms));
    public static string ChkSipNoReply => Table.Get("ChkSipNoReply");
    public static string ChkRegOk => Table.Get("ChkRegOk");

    /// <summary>
    /// ChkRegFail forwards a reason and ChkRegCode forwards a code, each under its own key. Both
    /// accept any object, so the same value could be sent to either one.
    /// </summary>
    public static string ChkRegFail(object reason) =>
        Table.Format("ChkRegFail", ("reason", reason));

    public static string ChkRegCode(object code) =>
        Table.Format("ChkRegCode", ("code", code));
    public static string ChkRegPending => Table.Get("ChkRegPending");
    public static string ChkRegNoAccount => Table.Get("ChkRegNoAccount");

    /// <summary>
    /// Two pairs are sent, ("ip", ip) then ("type", type). The type argument is an object, so it
    /// can be one of the ChkNat strings below or any other value; no link between them is made
    /// here.
    /// </summary>
    public static string ChkNatResult(object ip, object type) =>
        Table.Format("ChkNatResult", ("ip", ip), ("type", type));
    public static string ChkNatCone => Table.Get("ChkNatCone");
    public static string ChkNatSymmetric => Table.Get("ChkNatSymmetric");
    public static string ChkNatNone => Table.Get("ChkNatNone");
    public static string ChkNatUnknown => Table.Get("ChkNatUnknown");
    public static string ChkNatNoReply => Table.Get("ChkNatNoReply");

    public static string ChkTurnOk(object ms) =>
        Table.Format("ChkTurnOk", ("ms", ms));

    /// <summary>
    /// The TURN failure formatters send a value under "sec", while the success ones send one under
    /// "ms". Callers must pass the unit each name implies, since nothing here converts between
    /// them.
    /// </summary>
    public static string ChkTurnFail(object sec) =>
        Table.Format("ChkTurnFail", ("sec", sec));
    public static string ChkTurnNone => Table.Get("ChkTurnNone");

    public static string ChkTurnTlsOk(object ms) =>
        Table.Format("ChkTurnTlsOk", ("ms", ms));

    public static string ChkTurnOnlyTls(object ms) =>
        Table.Format("ChkTurnOnlyTls", ("ms", ms));

    public static string ChkTurnTlsFail(object sec) =>
        Table.Format("ChkTurnTlsFail", ("sec", sec));

    public static string ChkTurnCloud(object state) =>
        Table.Format("ChkTurnCloud", ("state", state));

    /// <summary>
    /// The relay result sends four pairs and keeps loss in each direction separate as lossOut and
    /// lossBack. ChkRelayMediaLossy sends just one "loss" value, so a caller choosing it must
    /// reduce the two figures itself.
    /// </summary>
    public static string ChkRelayMediaOk(object proto, object rtt, object lossOut, object lossBack) =>
        Table.Format("ChkRelayMediaOk", ("proto", proto), ("rtt", rtt), ("lossOut", lossOut),
            ("lossBack", lossBack));

    public static string ChkRelayMediaLossy(object proto, object loss) =>
        Table.Format("ChkRelayMediaLossy", ("proto", proto), ("loss", loss));
    public static string ChkRelayMediaOneWay => Table.Get("ChkRelayMediaOneWay");

    public static string ChkRelayMediaBlocked(object sec) =>
        Table.Format("ChkRelayMediaBlocked", ("sec", sec));
    public static string ChkRelayMediaSkipped => Table.Get("ChkRelayMediaSkipped");
    public static string ChkRelayMediaRefused => Table.Get("ChkRelayMediaRefused");

    public static string ChkRelayMediaNoPath(object sec) =>
        Table.Format("ChkRelayMediaNoPath", ("sec", sec));

    /// <summary>
    /// ChkMediaPath and MediaLastPath each forward a path object under "path". Nothing here
    /// restricts that value to the MediaPath properties that follow.
    /// </summary>
    public static string ChkMediaPath(object path) =>
        Table.Format("ChkMediaPath", ("path", path));
    public static string MediaPathDirect => Table.Get("MediaPathDirect");
    public static string MediaPathTurnUdp => Table.Get("MediaPathTurnUdp");
    public static string MediaPathTurnTcp => Table.Get("MediaPathTurnTcp");
    public static string MediaPathTurnTls => Table.Get("MediaPathTurnTls");
    public static string MediaPathUnknown => Table.Get("MediaPathUnknown");

    public static string MediaVoicePathTitle => Table.Get("MediaVoicePathTitle");
    public static string MediaTurnsOnly => Table.Get("MediaTurnsOnly");
    public static string MediaTurnsOnlyHint => Table.Get("MediaTurnsOnlyHint");

    public static string MediaLastPath(object path) =>
        Table.Format("MediaLastPath", ("path", path));
    public static string MediaLastPathNone => Table.Get("MediaLastPathNone");
    public static string ChkPermOk => Table.Get("ChkPermOk");

    /// <summary>
    /// The list is forwarded as a single object. If a collection is passed, no joining is done
    /// here; how it is rendered is up to Table.Format.
    /// </summary>
    public static string ChkPermList(object list) =>
        Table.Format("ChkPermList", ("list", list));
    public static string ChkPushOk => Table.Get("ChkPushOk");

    /// <summary>
    /// ChkPushLast needs a time, while ChkPushNever and ChkPushNoToken are fixed entries. Choosing
    /// between them happens before these members are read.
    /// </summary>
    public static string ChkPushLast(object time) =>
        Table.Format("ChkPushLast", ("time", time));
    public static string ChkPushNever => Table.Get("ChkPushNever");
    public static string ChkPushNoToken => Table.Get("ChkPushNoToken");
    /// <summary>
    /// The ChkProb properties up to ChkProbVendorLockscreenBlockedFix come in pairs: a base key and
    /// the same key with Fix appended. Nothing in code links the two halves of a pair, so each
    /// property is added and read on its own.
    /// </summary>
    public static string ChkProbMicDenied => Table.Get("ChkProbMicDenied");
    public static string ChkProbMicDeniedFix => Table.Get("ChkProbMicDeniedFix");
    public static string ChkProbNotificationsOff => Table.Get("ChkProbNotificationsOff");
    public static string ChkProbNotificationsOffFix => Table.Get("ChkProbNotificationsOffFix");
    public static string ChkProbFullscreenIntentDenied => Table.Get("ChkProbFullscreenIntentDenied");
    public static string ChkProbFullscreenIntentDeniedFix => Table.Get("ChkProbFullscreenIntentDeniedFix");
    public static string ChkProbIncomingChannelBlocked => Table.Get("ChkProbIncomingChannelBlocked");
    public static string ChkProbIncomingChannelBlockedFix => Table.Get("ChkProbIncomingChannelBlockedFix");
    public static string ChkProbIncomingChannelLowered => Table.Get("ChkProbIncomingChannelLowered");
    public static string ChkProbIncomingChannelLoweredFix => Table.Get("ChkProbIncomingChannelLoweredFix");
    public static string ChkProbIncomingHiddenOnLockscreen => Table.Get("ChkProbIncomingHiddenOnLockscreen");
    public static string ChkProbIncomingHiddenOnLockscreenFix => Table.Get("ChkProbIncomingHiddenOnLockscreenFix");
    public static string ChkProbLockscreenNotificationsOff => Table.Get("ChkProbLockscreenNotificationsOff");
    public static string ChkProbLockscreenNotificationsOffFix => Table.Get("ChkProbLockscreenNotificationsOffFix");
    public static string ChkProbVendorLockscreenBlocked => Table.Get("ChkProbVendorLockscreenBlocked");
    public static string ChkProbVendorLockscreenBlockedFix => Table.Get("ChkProbVendorLockscreenBlockedFix");
    public static string ChkProbVendorBackgroundWindowBlocked => Table.Get("ChkProbVendorBackgroundWindowBlocked");
}
