/*
 * Exposes a set of string values as static members, and each member asks Table for an entry by a
 * fixed key at the moment it is read. Members without arguments call Table.Get with their key.
 * Members with arguments call Table.Format with the same kind of key, plus one named pair per
 * argument that carries the caller's value. Nothing is cached or stored here, so each read goes
 * back to Table, and a change in what Table returns shows up on the next access without any reset.
 * In each line the key is a string literal spelled the same as the member's own name.
 */
namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// Expression-bodied, so Table.Get runs on every read rather than once. A caller that reads the
    /// value many times, for example inside a loop, repeats the lookup each time and can hold it in
    /// a local instead. The key "PmRtQAfterHours" is a literal, not nameof, so renaming the
    /// property leaves the key unchanged, and the two must be kept in step by hand.
    /// </summary>
    public static string PmRtQAfterHours => Table.Get("PmRtQAfterHours");
    public static string PmRtSameAsDay => Table.Get("PmRtSameAsDay");
    /// <summary>
    /// The first member here that builds text from arguments. The two values go to Table.Format as
    /// pairs named "hours" and "tz", in parameter order. For example, PmRtHoursFrom(9, "UTC")
    /// passes ("hours", 9) then ("tz", "UTC"). Both parameters are typed object, so the int 9 is
    /// boxed and any value can be passed without conversion at this point.
    /// </summary>
    public static string PmRtHoursFrom(object hours, object tz) => Table.Format("PmRtHoursFrom", ("hours", hours), ("tz", tz));
    public static string PmRtSaveAndCheck => Table.Get("PmRtSaveAndCheck");
    /// <summary>
    /// Takes one value under the pair name "name". PmRtToGroup, PmRtShadowed, PmGrpDeleteTitle and
    /// the PmRch Matched and Skip members reuse that same pair name, each under its own key.
    /// </summary>
    public static string PmRtFromTrunk(object name) => Table.Format("PmRtFromTrunk", ("name", name));
    public static string PmRtNoRules => Table.Get("PmRtNoRules");
    public static string PmRtSetUp => Table.Get("PmRtSetUp");
    public static string PmRtGreeting => Table.Get("PmRtGreeting");
    public static string PmRtAsConfigured => Table.Get("PmRtAsConfigured");
    public static string PmRtThenNothing => Table.Get("PmRtThenNothing");
    public static string PmRtWhyNoForwardAfter => Table.Get("PmRtWhyNoForwardAfter");
    public static string PmRtWhyNoHours => Table.Get("PmRtWhyNoHours");
    /// <summary>
    /// The PmRtOut keys start a run here. PmRtOutRulesCount, PmRtOutCountriesAll,
    /// PmRtOutCountriesList and PmRtOutNone sit further down instead of next to these, so a search
    /// by prefix finds them all but reading in order does not.
    /// </summary>
    public static string PmRouteOutboundTitle => Table.Get("PmRouteOutboundTitle");
    public static string PmRtOutEnabled => Table.Get("PmRtOutEnabled");
    public static string PmRtOutDefaultTrunk => Table.Get("PmRtOutDefaultTrunk");
    public static string PmRtOutCountries => Table.Get("PmRtOutCountries");
    public static string PmRtOutCountrySearch => Table.Get("PmRtOutCountrySearch");
    public static string PmRtOutLimits => Table.Get("PmRtOutLimits");
    public static string PmRtOutPatternRules => Table.Get("PmRtOutPatternRules");
    /// <summary>
    /// The PmGrp run starts here. PmGrpNumber, PmGrpComplexWhy, PmGrpRulesUse and PmGrpDeleteTitle
    /// appear later, mixed in with other prefixes.
    /// </summary>
    public static string PmRingGroupsTitle => Table.Get("PmRingGroupsTitle");
    public static string PmGrpNew => Table.Get("PmGrpNew");
    public static string PmGrpName => Table.Get("PmGrpName");
    public static string PmGrpMembers => Table.Get("PmGrpMembers");
    public static string PmGrpAddMember => Table.Get("PmGrpAddMember");
    public static string PmGrpRemoveMember => Table.Get("PmGrpRemoveMember");
    public static string PmGrpAllAtOnce => Table.Get("PmGrpAllAtOnce");
    public static string PmGrpInTurn => Table.Get("PmGrpInTurn");
    public static string PmGrpEmpty => Table.Get("PmGrpEmpty");
    /// <summary>
    /// The PmRch keys start here and continue with PmRchNoNumbers and with the block of
    /// PmRchMatched through PmRchDependsOnCaller further down.
    /// </summary>
    public static string PmRouteCheckTitle => Table.Get("PmRouteCheckTitle");
    public static string PmRchPickNumber => Table.Get("PmRchPickNumber");
    public static string PmRchWhereNow => Table.Get("PmRchWhereNow");
    public static string PmRchNoAnswer => Table.Get("PmRchNoAnswer");
    /// <summary>
    /// The count n is passed through as object with no formatting in this member. Nothing here
    /// chooses between wordings for 1 and for 5, or decides how digits are shown. PmGrpRulesUse,
    /// PmPeopleCount, PmRecDays, PmSrvHangs and PmPrLimited pass their counts the same way.
    /// </summary>
    public static string PmRtOutRulesCount(object n) => Table.Format("PmRtOutRulesCount", ("n", n));
    /// <summary>
    /// Uses the pair name "ext", which PmErrExtensionReserved also uses, rather than "n" or "name".
    /// </summary>
    public static string PmGrpNumber(object ext) => Table.Format("PmGrpNumber", ("ext", ext));
    public static string PmGrpComplexWhy => Table.Get("PmGrpComplexWhy");
    public static string PmGrpRulesUse(object n) => Table.Format("PmGrpRulesUse", ("n", n));
    public static string PmRchNoNumbers => Table.Get("PmRchNoNumbers");
    public static string PmRtAllNumbers => Table.Get("PmRtAllNumbers");
    public static string PmRtByGeneral => Table.Get("PmRtByGeneral");
    public static string PmRtToGroup(object name) => Table.Format("PmRtToGroup", ("name", name));
    public static string PmRtShadowed(object name) => Table.Format("PmRtShadowed", ("name", name));
    public static string PmRtOutCountriesAll => Table.Get("PmRtOutCountriesAll");
    public static string PmRtOutCountriesList => Table.Get("PmRtOutCountriesList");
    public static string PmRtOutNone => Table.Get("PmRtOutNone");
    public static string PmGrpDeleteTitle(object name) => Table.Format("PmGrpDeleteTitle", ("name", name));
    /// <summary>
    /// The five members from here each pass one "name" value under separate keys: Matched, then
    /// four Skip variants. Nothing here chooses between them, so the caller picks the key by which
    /// member it calls.
    /// </summary>
    public static string PmRchMatched(object name) => Table.Format("PmRchMatched", ("name", name));
    public static string PmRchSkipTime(object name) => Table.Format("PmRchSkipTime", ("name", name));
    public static string PmRchSkipClosed(object name) => Table.Format("PmRchSkipClosed", ("name", name));
    public static string PmRchSkipCaller(object name) => Table.Format("PmRchSkipCaller", ("name", name));
    public static string PmRchSkipDead(object name) => Table.Format("PmRchSkipDead", ("name", name));
    /// <summary>
    /// PmRchDefault, PmRchNotExecuted and PmRchDependsOnCaller close that run as plain getters with
    /// no arguments.
    /// </summary>
    public static string PmRchDefault => Table.Get("PmRchDefault");
    public static string PmRchNotExecuted => Table.Get("PmRchNotExecuted");
    public static string PmRchDependsOnCaller => Table.Get("PmRchDependsOnCaller");
    /// <summary>
    /// The PmBl members form one short run, and all of them are plain getters with no arguments.
    /// </summary>
    public static string PmBlTitle => Table.Get("PmBlTitle");
    public static string PmBlNumberHint => Table.Get("PmBlNumberHint");
    public static string PmBlAdd => Table.Get("PmBlAdd");
    public static string PmBlRemove => Table.Get("PmBlRemove");
    public static string PmBlEmpty => Table.Get("PmBlEmpty");
    public static string PmBlAnonymous => Table.Get("PmBlAnonymous");
    /// <summary>
    /// PmRulesTitle and PmRuleTranslateTitle open the rule runs. Later title members head the
    /// Intercom, Recording, Presence, Connection and Security runs. PmRuleHoursTitle is placed much
    /// later, among the added keys.
    /// </summary>
    public static string PmRulesTitle => Table.Get("PmRulesTitle");
    public static string PmRuleTranslateTitle => Table.Get("PmRuleTranslateTitle");
    /// <summary>
    /// Takes a "who" value. Its counterpart PmRuleSumOff, further down, takes no argument, so a
    /// caller cannot build the on and off summaries through the same call shape.
    /// </summary>
    public static string PmRuleSumOn(object who) => Table.Format("PmRuleSumOn", ("who", who));
    public static string PmTrWhoAll => Table.Get("PmTrWhoAll");
    public static string PmTrWhoRoles => Table.Get("PmTrWhoRoles");
    public static string PmTrWhoMarked => Table.Get("PmTrWhoMarked");
    public static string PmPeopleCount(object n) => Table.Format("PmPeopleCount", ("n", n));
    public static string PmTrAllow => Table.Get("PmTrAllow");
    public static string PmTrWhoCan => Table.Get("PmTrWhoCan");
    public static string PmTrMarked => Table.Get("PmTrMarked");
    public static string PmTrPeerVoice => Table.Get("PmTrPeerVoice");
    public static string PmTrVoiceDuck => Table.Get("PmTrVoiceDuck");
    public static string PmTrVoiceMute => Table.Get("PmTrVoiceMute");
    public static string PmTrVoiceKeep => Table.Get("PmTrVoiceKeep");
    public static string PmWarnPeer => Table.Get("PmWarnPeer");
    public static string PmTrDetectLang => Table.Get("PmTrDetectLang");
    public static string PmTrMonthlyCap => Table.Get("PmTrMonthlyCap");
    /// <summary>
    /// PmTrCapAmount, PmTrSpent and PmTrPrice each pass one value, under "amount" or "price". A
    /// decimal such as 4.5 reaches Table.Format as a boxed object, so rounding and any symbols are
    /// not decided in this class.
    /// </summary>
    public static string PmTrCapAmount(object amount) => Table.Format("PmTrCapAmount", ("amount", amount));
    public static string PmTrPrice(object price) => Table.Format("PmTrPrice", ("price", price));
    public static string PmTrSpent(object amount) => Table.Format("PmTrSpent", ("amount", amount));
    public static string PmTrAllowRu => Table.Get("PmTrAllowRu");
    public static string PmTrRuConsent => Table.Get("PmTrRuConsent");
    public static string PmTrCapReached => Table.Get("PmTrCapReached");
    public static string PmTrNoBalance => Table.Get("PmTrNoBalance");
    /// <summary>
    /// The PmIc run consists entirely of plain getters. The choice among PmIcNoiseAuto and
    /// PmIcNoiseStrong, or among the three PmIcListen variants, is made by which member a caller
    /// reads.
    /// </summary>
    public static string PmRuleIntercomTitle => Table.Get("PmRuleIntercomTitle");
    public static string PmIcAllow => Table.Get("PmIcAllow");
    public static string PmIcDefaultLang => Table.Get("PmIcDefaultLang");
    public static string PmIcKeepText => Table.Get("PmIcKeepText");
    public static string PmIcWhoOpens => Table.Get("PmIcWhoOpens");
    public static string PmIcNoise => Table.Get("PmIcNoise");
    public static string PmIcNoiseAuto => Table.Get("PmIcNoiseAuto");
    public static string PmIcNoiseStrong => Table.Get("PmIcNoiseStrong");
    public static string PmIcListen => Table.Get("PmIcListen");
    public static string PmIcListenNear => Table.Get("PmIcListenNear");
    public static string PmIcListenTap => Table.Get("PmIcListenTap");
    public static string PmIcListenAll => Table.Get("PmIcListenAll");
    public static string PmIcDistance => Table.Get("PmIcDistance");
    public static string PmIcAutoVolume => Table.Get("PmIcAutoVolume");
    public static string PmIcStandOwnerMarked => Table.Get("PmIcStandOwnerMarked");
    /// <summary>
    /// The PmRec keys start here. PmRecOperator, PmRecForever and four more PmRecLaw keys are added
    /// later, after PmRuleSumOff.
    /// </summary>
    public static string PmRuleRecordingTitle => Table.Get("PmRuleRecordingTitle");
    public static string PmRecEnabled => Table.Get("PmRecEnabled");
    public static string PmRecWhat => Table.Get("PmRecWhat");
    public static string PmRecAll => Table.Get("PmRecAll");
    public static string PmRecInbound => Table.Get("PmRecInbound");
    public static string PmRecOutbound => Table.Get("PmRecOutbound");
    public static string PmRecKeep => Table.Get("PmRecKeep");
    /// <summary>
    /// Passes the day count as "n". For example, PmRecDays(30) sends ("n", 30). There is no
    /// separate member for a keep-forever case in this line, because PmRecForever is its own plain
    /// key.
    /// </summary>
    public static string PmRecDays(object n) => Table.Format("PmRecDays", ("n", n));
    public static string PmRecButton => Table.Get("PmRecButton");
    public static string PmRecButtonWho => Table.Get("PmRecButtonWho");
    /// <summary>
    /// The only PmRecLaw member with an argument, "country". Every other PmRecLaw key is a fixed
    /// string.
    /// </summary>
    public static string PmRecLawTitle(object country) => Table.Format("PmRecLawTitle", ("country", country));
    public static string PmRecLawAck => Table.Get("PmRecLawAck");
    public static string PmRecLawFirst => Table.Get("PmRecLawFirst");
    public static string PmRulePresenceTitle => Table.Get("PmRulePresenceTitle");
    public static string PmPrHere => Table.Get("PmPrHere");
    public static string PmPrDnd => Table.Get("PmPrDnd");
    public static string PmPrAutoAnswer => Table.Get("PmPrAutoAnswer");
    public static string PmPrWhoCan => Table.Get("PmPrWhoCan");
    public static string PmPrSelectedRoles => Table.Get("PmPrSelectedRoles");
    public static string PmPrNobody => Table.Get("PmPrNobody");
    public static string PmPrWatchdog => Table.Get("PmPrWatchdog");
    /// <summary>
    /// Sends its value under "min". PmPrWatchdogHintSec and PmPrWatchdogAbout use "sec" instead, so
    /// a caller holding seconds must use one of those to have the value sent under "sec" rather
    /// than "min".
    /// </summary>
    public static string PmPrWatchdogHint(object min) => Table.Format("PmPrWatchdogHint", ("min", min));
    public static string PmRuleConnectionTitle => Table.Get("PmRuleConnectionTitle");
    public static string PmConSelf => Table.Get("PmConSelf");
    public static string PmConMaxDevices => Table.Get("PmConMaxDevices");
    public static string PmConPickLine => Table.Get("PmConPickLine");
    public static string PmConOwnSchedule => Table.Get("PmConOwnSchedule");
    public static string PmConPress1 => Table.Get("PmConPress1");
    public static string PmRuleSecurityTitle => Table.Get("PmRuleSecurityTitle");
    public static string PmSecBlocked => Table.Get("PmSecBlocked");
    public static string PmSecUnblock => Table.Get("PmSecUnblock");
    public static string PmSecEmpty => Table.Get("PmSecEmpty");
    /// <summary>
    /// Sends two values, "time" and "n", in that order. For example, PmSecBlockedAt(t, 3) passes
    /// ("time", t) then ("n", 3). The time is passed as object, so how it is shown is not set here.
    /// </summary>
    public static string PmSecBlockedAt(object time, object n) => Table.Format("PmSecBlockedAt", ("time", time), ("n", n));
    /// <summary>
    /// A run of later additions to earlier groups begins here: PmRuleSumOff, more PmRec, PmPr and
    /// PmSec keys, and PmRuleHoursTitle. Each one still uses its own name as its key.
    /// </summary>
    public static string PmRuleSumOff => Table.Get("PmRuleSumOff");
    public static string PmRecOperator => Table.Get("PmRecOperator");
    public static string PmRecForever => Table.Get("PmRecForever");
    public static string PmRecLawAllowed => Table.Get("PmRecLawAllowed");
    public static string PmRecLawNotice => Table.Get("PmRecLawNotice");
    public static string PmRecLawConsent => Table.Get("PmRecLawConsent");
    public static string PmRecLawForbidden => Table.Get("PmRecLawForbidden");
    public static string PmPrSelectedPeople => Table.Get("PmPrSelectedPeople");
    /// <summary>
    /// Same shape as PmPrWatchdogHint but with the pair name "sec". PmPrWatchdogAbout, a few lines
    /// down, also takes "sec", under a different key.
    /// </summary>
    public static string PmPrWatchdogHintSec(object sec) => Table.Format("PmPrWatchdogHintSec", ("sec", sec));
    public static string PmSecAddress => Table.Get("PmSecAddress");
    public static string PmSecRequested(object time) => Table.Format("PmSecRequested", ("time", time));
    public static string PmSecBlockedWeb => Table.Get("PmSecBlockedWeb");
    public static string PmRuleHoursTitle => Table.Get("PmRuleHoursTitle");
    public static string PmPrWatchdogAbout(object sec) => Table.Format("PmPrWatchdogAbout", ("sec", sec));
    public static string PmSecBadAddress => Table.Get("PmSecBadAddress");
    public static string PmSecTrusted => Table.Get("PmSecTrusted");
    /// <summary>
    /// Passes a count as "n", like the other counting members. No limit is checked here.
    /// </summary>
    public static string PmPrLimited(object n) => Table.Format("PmPrLimited", ("n", n));
    /// <summary>
    /// The PmDiag, PmChain, PmSrv and PmAudit runs begin here. PmChain and PmSrv continue after the
    /// PmErr block, and PmAuditOther stands alone at the end.
    /// </summary>
    public static string PmDiagTitle => Table.Get("PmDiagTitle");
    public static string PmDiagChainTitle => Table.Get("PmDiagChainTitle");
    public static string PmDiagServerTitle => Table.Get("PmDiagServerTitle");
    public static string PmDiagAuditTitle => Table.Get("PmDiagAuditTitle");
    public static string PmDiagThisPhone => Table.Get("PmDiagThisPhone");
    public static string PmDiagSendSupport => Table.Get("PmDiagSendSupport");
    public static string PmDiagProblemsFirst => Table.Get("PmDiagProblemsFirst");
    public static string PmChainNumber => Table.Get("PmChainNumber");
    public static string PmChainRoute => Table.Get("PmChainRoute");
    public static string PmChainStaff => Table.Get("PmChainStaff");
    public static string PmChainRun => Table.Get("PmChainRun");
    /// <summary>
    /// PmChainBroken and PmChainWarnLink both take a "link" value, but under different keys.
    /// Choosing the key is left to the caller.
    /// </summary>
    public static string PmChainBroken(object link) => Table.Format("PmChainBroken", ("link", link));
    public static string PmChainAllOk => Table.Get("PmChainAllOk");
    public static string PmChainFix => Table.Get("PmChainFix");
    public static string PmSrvState => Table.Get("PmSrvState");
    /// <summary>
    /// PmSrvHeartbeat and PmSrvLastHang pass a "time" value. PmSrvLoad, and later PmSrvMemFree and
    /// PmSrvDiskFree, pass "pct". No percent sign or clamping is applied here, so a value like 105
    /// reaches Table.Format unchanged.
    /// </summary>
    public static string PmSrvHeartbeat(object time) => Table.Format("PmSrvHeartbeat", ("time", time));
    public static string PmSrvLoad(object pct) => Table.Format("PmSrvLoad", ("pct", pct));
    public static string PmSrvHangs(object n) => Table.Format("PmSrvHangs", ("n", n));
    public static string PmSrvLastHang(object time) => Table.Format("PmSrvLastHang", ("time", time));
    public static string PmSrvVersion(object version) => Table.Format("PmSrvVersion", ("version", version));
    public static string PmSrvErrorsHour => Table.Get("PmSrvErrorsHour");
    public static string PmSrvNoErrors => Table.Get("PmSrvNoErrors");
    public static string PmSrvFullLogsWeb => Table.Get("PmSrvFullLogsWeb");
    /// <summary>
    /// The only member with three arguments. The pairs go in the order field, from, to, so
    /// PmAuditChange("x", 1, 2) passes ("field", "x"), ("from", 1), ("to", 2). All three parameters
    /// are object, so swapped arguments at a call site are not caught by the compiler.
    /// </summary>
    public static string PmAuditChange(object field, object from, object to) => Table.Format("PmAuditChange", ("field", field), ("from", from), ("to", to));
    public static string PmAuditSection => Table.Get("PmAuditSection");
    public static string PmAuditEmpty => Table.Get("PmAuditEmpty");
    public static string PmAuditSystem => Table.Get("PmAuditSystem");
    public static string PmAuditOwner => Table.Get("PmAuditOwner");
    /// <summary>
    /// The PmErr run is all plain getters except four. PmErrTrunkInUseConnection and
    /// PmErrLineInUseConnection take "list", PmErrExtensionReserved takes "ext", and
    /// PmErrDiagLimitMinute takes "sec".
    /// </summary>
    public static string PmErrSession => Table.Get("PmErrSession");
    public static string PmErrAccessRevoked => Table.Get("PmErrAccessRevoked");
    public static string PmErrReadOnlyNow => Table.Get("PmErrReadOnlyNow");
    public static string PmErrNotProvisioned => Table.Get("PmErrNotProvisioned");
    public static string PmErrGone => Table.Get("PmErrGone");
    public static string PmErrChangedElsewhere => Table.Get("PmErrChangedElsewhere");
    public static string PmErrGeneric => Table.Get("PmErrGeneric");
    public static string PmErrOperatorInUse => Table.Get("PmErrOperatorInUse");
    public static string PmErrQueueShape => Table.Get("PmErrQueueShape");
    public static string PmErrTrunkInUseRouting => Table.Get("PmErrTrunkInUseRouting");
    public static string PmErrTrunkInUseOutbound => Table.Get("PmErrTrunkInUseOutbound");
    /// <summary>
    /// The list arrives as a single object. If a caller hands over a collection rather than ready
    /// text, nothing in this member joins its items.
    /// </summary>
    public static string PmErrTrunkInUseConnection(object list) => Table.Format("PmErrTrunkInUseConnection", ("list", list));
    public static string PmErrLineInUseConnection(object list) => Table.Format("PmErrLineInUseConnection", ("list", list));
    public static string PmErrRuleConditionLost => Table.Get("PmErrRuleConditionLost");
    public static string PmErrIdentity => Table.Get("PmErrIdentity");
    public static string PmErrIdentityOwner => Table.Get("PmErrIdentityOwner");
    public static string PmErrIdentityEmailRegistered => Table.Get("PmErrIdentityEmailRegistered");
    public static string PmErrIdentityAlreadyStaff => Table.Get("PmErrIdentityAlreadyStaff");
    public static string PmErrIdentityOperatorBound => Table.Get("PmErrIdentityOperatorBound");
    public static string PmErrStepTimezone => Table.Get("PmErrStepTimezone");
    public static string PmErrStepNoInbound => Table.Get("PmErrStepNoInbound");
    public static string PmErrStepNoGroup => Table.Get("PmErrStepNoGroup");
    public static string PmErrStepFullEditor => Table.Get("PmErrStepFullEditor");
    public static string PmErrStepTooMany => Table.Get("PmErrStepTooMany");
    public static string PmErrStepAudio => Table.Get("PmErrStepAudio");
    public static string PmErrInvalidField => Table.Get("PmErrInvalidField");
    public static string PmErrExtensionTaken => Table.Get("PmErrExtensionTaken");
    public static string PmErrExtensionReserved(object ext) => Table.Format("PmErrExtensionReserved", ("ext", ext));
    public static string PmErrLimit => Table.Get("PmErrLimit");
    public static string PmErrDiagLimit => Table.Get("PmErrDiagLimit");
    /// <summary>
    /// Sends a "sec" value. Its neighbours PmErrDiagLimit and PmErrDiagLimitDay take nothing.
    /// </summary>
    public static string PmErrDiagLimitMinute(object sec) => Table.Format("PmErrDiagLimitMinute", ("sec", sec));
    public static string PmErrDiagLimitDay => Table.Get("PmErrDiagLimitDay");
    public static string PmErrDeviceDisabled => Table.Get("PmErrDeviceDisabled");
    public static string PmErrRuConsent => Table.Get("PmErrRuConsent");
    public static string PmErrTooFrequent => Table.Get("PmErrTooFrequent");
    public static string PmErrServer => Table.Get("PmErrServer");
    public static string PmErrOffline => Table.Get("PmErrOffline");
    /// <summary>
    /// More PmChain keys added after the PmErr run. PmChainRanAt passes "time", and PmChainWarnLink
    /// passes "link".
    /// </summary>
    public static string PmChainAccount => Table.Get("PmChainAccount");
    public static string PmChainDid => Table.Get("PmChainDid");
    public static string PmChainRingPlan => Table.Get("PmChainRingPlan");
    public static string PmChainRecording => Table.Get("PmChainRecording");
    public static string PmChainMoh => Table.Get("PmChainMoh");
    public static string PmChainRing => Table.Get("PmChainRing");
    public static string PmChainQueue => Table.Get("PmChainQueue");
    public static string PmChainOther => Table.Get("PmChainOther");
    public static string PmChainLastKnown => Table.Get("PmChainLastKnown");
    public static string PmChainRanAt(object time) => Table.Format("PmChainRanAt", ("time", time));
    public static string PmChainNeverRun => Table.Get("PmChainNeverRun");
    public static string PmChainWarnLink(object link) => Table.Format("PmChainWarnLink", ("link", link));
    /// <summary>
    /// The PmSt run starts here. PmStUnknownCode is its only member with an argument, and the rest
    /// are fixed strings, one per key.
    /// </summary>
    public static string PmStOk => Table.Get("PmStOk");
    public static string PmStSkip => Table.Get("PmStSkip");
    /// <summary>
    /// Sends its value under "code". For example, PmStUnknownCode(42) passes ("code", 42) as a
    /// boxed object.
    /// </summary>
    public static string PmStUnknownCode(object code) => Table.Format("PmStUnknownCode", ("code", code));
    public static string PmStAccountDisabled => Table.Get("PmStAccountDisabled");
    public static string PmStVmNotReady => Table.Get("PmStVmNotReady");
    public static string PmStVmDown => Table.Get("PmStVmDown");
    public static string PmStTrunkUnreachable => Table.Get("PmStTrunkUnreachable");
    public static string PmStTrunkNeverTested => Table.Get("PmStTrunkNeverTested");
    public static string PmStLineUntestable => Table.Get("PmStLineUntestable");
    public static string PmStNoLine => Table.Get("PmStNoLine");
    public static string PmStDidUnreachable => Table.Get("PmStDidUnreachable");
    public static string PmStDidSuspect => Table.Get("PmStDidSuspect");
    public static string PmStDidOutDown => Table.Get("PmStDidOutDown");
    public static string PmStDidUnverified => Table.Get("PmStDidUnverified");
    public static string PmStRoutingEcho => Table.Get("PmStRoutingEcho");
    public static string PmStNoExtensions => Table.Get("PmStNoExtensions");
    public static string PmStExtensionsOffline => Table.Get("PmStExtensionsOffline");
    public static string PmStExtensionsStatusUnknown => Table.Get("PmStExtensionsStatusUnknown");
    public static string PmStExtensionsPartial => Table.Get("PmStExtensionsPartial");
    public static string PmStExtensionsDeviceBlockers => Table.Get("PmStExtensionsDeviceBlockers");
    public static string PmStDevicesNotInRingPlan => Table.Get("PmStDevicesNotInRingPlan");
    public static string PmStMohUnknown => Table.Get("PmStMohUnknown");
    public static string PmStMohMissing => Table.Get("PmStMohMissing");
    public static string PmStQueueUnknown => Table.Get("PmStQueueUnknown");
    public static string PmStQueueNoStaff => Table.Get("PmStQueueNoStaff");
    public static string PmStQueueWaitLong => Table.Get("PmStQueueWaitLong");
    public static string PmStRingMissing => Table.Get("PmStRingMissing");
    public static string PmStRingNeedsUpdate => Table.Get("PmStRingNeedsUpdate");
    /// <summary>
    /// PmSrvMemFree and PmSrvDiskFree pass "pct" in the same way as PmSrvLoad, with no rounding
    /// here.
    /// </summary>
    public static string PmSrvMemFree(object pct) => Table.Format("PmSrvMemFree", ("pct", pct));
    public static string PmSrvDiskFree(object pct) => Table.Format("PmSrvDiskFree", ("pct", pct));
    public static string PmSrvHealthOk => Table.Get("PmSrvHealthOk");
    public static string PmSrvHealthWarn => Table.Get("PmSrvHealthWarn");
    public static string PmSrvHealthCrit => Table.Get("PmSrvHealthCrit");
    public static string PmSrvHealthStale => Table.Get("PmSrvHealthStale");
    /// <summary>
    /// Passes "error" as an object, so whatever the caller supplies, whether a message or another
    /// value, reaches Table.Format unchanged.
    /// </summary>
    public static string PmSrvLastError(object error) => Table.Format("PmSrvLastError", ("error", error));

    /// <summary>
    /// Sits apart from the other PmAudit members after a blank line. It is a plain getter, like
    /// PmAuditSystem and PmAuditOwner.
    /// </summary>
    public static string PmAuditOther => Table.Get("PmAuditOther");
}
