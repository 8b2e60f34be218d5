/*
 * Serves product UI text through static members, each of which passes its own name, taken with
 * nameof, as the key to Table. Members without variable parts are properties that return
 * Table.Get(key). Members with variable parts are methods that return Table.Format(key, pairs),
 * where each pair is a fixed placeholder name plus the caller's argument. No fields are kept here,
 * so no call order is needed. Renaming a member changes the key it sends, but renaming a method
 * parameter leaves the placeholder names as they are.
 */
namespace VelreVan.Strings;

/// <summary>
/// Строки продукта: публичные статики поверх <c>Table</c>
/// (каждое чтение — ходовое Table.Get, БЕЗ кэширования → смена языка видна при повторном чтении).
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// nameof is evaluated at compile time, so SipTestTimeout always sends the literal key
    /// "SipTestTimeout". The same holds for each SipTest lookup that follows.
    /// </summary>
    public static string SipTestTimeout => Table.Get(nameof(SipTestTimeout));
    public static string SipTestDnsError => Table.Get(nameof(SipTestDnsError));
    public static string SipTestForbiddenTarget => Table.Get(nameof(SipTestForbiddenTarget));
    public static string SipTestNotSip => Table.Get(nameof(SipTestNotSip));
    public static string SipTestConnectError => Table.Get(nameof(SipTestConnectError));
    public static string SipTestSocketError => Table.Get(nameof(SipTestSocketError));
    /// <summary>
    /// None of the Handoff members takes arguments, so each one returns whatever Table.Get gives
    /// for its name, and this class does no substitution.
    /// </summary>
    public static string HandoffInstallHint => Table.Get(nameof(HandoffInstallHint));
    public static string HandoffHandedOffTitle => Table.Get(nameof(HandoffHandedOffTitle));
    public static string HandoffHandedOffHint => Table.Get(nameof(HandoffHandedOffHint));
    public static string HandoffOpenPhone => Table.Get(nameof(HandoffOpenPhone));
    /// <summary>
    /// Eight keys ending in Title sit here, one for each SipChkCheck area. The member name is the
    /// only thing sent as the key, so a new area needs a new member whose name is the intended key.
    /// </summary>
    public static string SipChkCheckNetworkTitle => Table.Get(nameof(SipChkCheckNetworkTitle));
    public static string SipChkCheckRegisterTitle => Table.Get(nameof(SipChkCheckRegisterTitle));
    public static string SipChkCheckNatTitle => Table.Get(nameof(SipChkCheckNatTitle));
    public static string SipChkCheckMicTitle => Table.Get(nameof(SipChkCheckMicTitle));
    public static string SipChkCheckAudioTitle => Table.Get(nameof(SipChkCheckAudioTitle));
    public static string SipChkCheckNotifTitle => Table.Get(nameof(SipChkCheckNotifTitle));
    public static string SipChkCheckPushTitle => Table.Get(nameof(SipChkCheckPushTitle));
    public static string SipChkCheckMediaTitle => Table.Get(nameof(SipChkCheckMediaTitle));
    /// <summary>
    /// SipChkCheckFailed is a different key from SipChkMicFailed and SipChkDiagFailedTitle further
    /// down. Names that look alike still send different keys, because each member sends its own
    /// name.
    /// </summary>
    public static string SipChkCheckFailed => Table.Get(nameof(SipChkCheckFailed));
    public static string SipChkNetNone => Table.Get(nameof(SipChkNetNone));
    public static string SipChkNetNoneHint => Table.Get(nameof(SipChkNetNoneHint));
    /// <summary>
    /// The four SipChkNetKind members return single lookups. SipChkNetOk and SipChkNetNotValidated
    /// take kind as object, so either such a word or any other value can be passed in.
    /// </summary>
    public static string SipChkNetKindWifi => Table.Get(nameof(SipChkNetKindWifi));
    public static string SipChkNetKindCellular => Table.Get(nameof(SipChkNetKindCellular));
    public static string SipChkNetKindEthernet => Table.Get(nameof(SipChkNetKindEthernet));
    public static string SipChkNetKindUnknown => Table.Get(nameof(SipChkNetKindUnknown));
    /// <summary>
    /// SipChkNetOk(x) calls Table.Format("SipChkNetOk", ("kind", x)). The placeholder name is the
    /// literal "kind", so renaming the parameter does not change the pair name.
    /// </summary>
    public static string SipChkNetOk(object kind) => Table.Format(nameof(SipChkNetOk), ("kind", kind));
    public static string SipChkNetNotValidated(object kind) => Table.Format(nameof(SipChkNetNotValidated), ("kind", kind));
    public static string SipChkNetNotValidatedHint => Table.Get(nameof(SipChkNetNotValidatedHint));
    public static string SipChkRegNoAccounts => Table.Get(nameof(SipChkRegNoAccounts));
    public static string SipChkRegNoAccountsHint => Table.Get(nameof(SipChkRegNoAccountsHint));
    /// <summary>
    /// The arguments are typed object, so counts arrive boxed, and any conversion to text is left
    /// to Table.Format. Example: SipChkRegSummary(2, 3) sends the key "SipChkRegSummary" with
    /// ("ok", 2) and ("total", 3), in that order.
    /// </summary>
    public static string SipChkRegSummary(object ok, object total) => Table.Format(nameof(SipChkRegSummary), ("ok", ok), ("total", total));
    /// <summary>
    /// The three pairs go out in the order name, transport, reason. All three parameters are
    /// object, so swapping two arguments at a call site still compiles and only changes which value
    /// fills which placeholder. Named arguments keep such calls unambiguous.
    /// </summary>
    public static string SipChkRegFailedLine(object name, object transport, object reason) => Table.Format(nameof(SipChkRegFailedLine), ("name", name), ("transport", transport), ("reason", reason));
    public static string SipChkRegFailedReason => Table.Get(nameof(SipChkRegFailedReason));
    /// <summary>
    /// SipChkRegSipCode(500) sends ("code", 500). The value passes through without a range check,
    /// so any integer, or null, reaches Table.Format unchanged.
    /// </summary>
    public static string SipChkRegSipCode(object code) => Table.Format(nameof(SipChkRegSipCode), ("code", code));
    public static string SipChkRegFailHint => Table.Get(nameof(SipChkRegFailHint));
    public static string SipChkNatNoStun => Table.Get(nameof(SipChkNatNoStun));
    public static string SipChkNatNoStunHint => Table.Get(nameof(SipChkNatNoStunHint));
    /// <summary>
    /// This SipChkNatSymmetric is a method that sends an external pair. It is a different key from
    /// the SipChkChNatSymmetric property below, because the two names differ by their Ch part.
    /// </summary>
    public static string SipChkNatSymmetric(object external) => Table.Format(nameof(SipChkNatSymmetric), ("external", external));
    public static string SipChkNatSymmetricHint => Table.Get(nameof(SipChkNatSymmetricHint));
    /// <summary>
    /// SipChkNatBehind sends external before local, and SipChkChNatLine below uses the same order.
    /// Both parameters are object, so the compiler cannot catch the two being passed in reverse.
    /// </summary>
    public static string SipChkNatBehind(object external, object local) => Table.Format(nameof(SipChkNatBehind), ("external", external), ("local", local));
    public static string SipChkNatDirect(object external) => Table.Format(nameof(SipChkNatDirect), ("external", external));
    public static string SipChkMicNoPermission => Table.Get(nameof(SipChkMicNoPermission));
    public static string SipChkMicNoPermissionHint => Table.Get(nameof(SipChkMicNoPermissionHint));
    public static string SipChkMicUnavailable => Table.Get(nameof(SipChkMicUnavailable));
    public static string SipChkMicBusy => Table.Get(nameof(SipChkMicBusy));
    public static string SipChkMicBusyHint => Table.Get(nameof(SipChkMicBusyHint));
    public static string SipChkMicSilent => Table.Get(nameof(SipChkMicSilent));
    public static string SipChkMicSilentHint => Table.Get(nameof(SipChkMicSilentHint));
    /// <summary>
    /// Level and peak pass through untouched, and nothing here rounds numbers or adds units.
    /// Example: SipChkMicOk(12, 40) sends ("level", 12) and ("peak", 40).
    /// </summary>
    public static string SipChkMicOk(object level, object peak) => Table.Format(nameof(SipChkMicOk), ("level", level), ("peak", peak));
    public static string SipChkMicFailed => Table.Get(nameof(SipChkMicFailed));
    /// <summary>
    /// The audio route keys are plain lookups. SipChkAudioDetail takes a single list object, so
    /// several route words have to be joined into one value before the call.
    /// </summary>
    public static string SipChkAudioEarpiece => Table.Get(nameof(SipChkAudioEarpiece));
    public static string SipChkAudioSpeaker => Table.Get(nameof(SipChkAudioSpeaker));
    public static string SipChkAudioWired => Table.Get(nameof(SipChkAudioWired));
    public static string SipChkAudioBluetooth => Table.Get(nameof(SipChkAudioBluetooth));
    public static string SipChkAudioUsb => Table.Get(nameof(SipChkAudioUsb));
    public static string SipChkAudioNone => Table.Get(nameof(SipChkAudioNone));
    public static string SipChkAudioDetail(object list) => Table.Format(nameof(SipChkAudioDetail), ("list", list));
    /// <summary>
    /// SipChkAudioBtConnected and SipChkAudioWiredConnected are separate keys from
    /// SipChkAudioBluetooth and SipChkAudioWired, so the two sets can carry different text.
    /// </summary>
    public static string SipChkAudioBtConnected => Table.Get(nameof(SipChkAudioBtConnected));
    public static string SipChkAudioWiredConnected => Table.Get(nameof(SipChkAudioWiredConnected));
    /// <summary>
    /// Each notification problem word is looked up on its own. SipChkNotifProblems sends whatever
    /// single list object it is given under the "list" placeholder.
    /// </summary>
    public static string SipChkNotifDisabled => Table.Get(nameof(SipChkNotifDisabled));
    public static string SipChkNotifBgRestricted => Table.Get(nameof(SipChkNotifBgRestricted));
    public static string SipChkNotifBatteryOptimized => Table.Get(nameof(SipChkNotifBatteryOptimized));
    public static string SipChkNotifOk => Table.Get(nameof(SipChkNotifOk));
    public static string SipChkNotifProblems(object list) => Table.Format(nameof(SipChkNotifProblems), ("list", list));
    /// <summary>
    /// FailHint and WarnHint are distinct keys. Nothing in this class links either of them to a
    /// particular problem.
    /// </summary>
    public static string SipChkNotifFailHint => Table.Get(nameof(SipChkNotifFailHint));
    public static string SipChkNotifWarnHint => Table.Get(nameof(SipChkNotifWarnHint));
    public static string SipChkPushInfo => Table.Get(nameof(SipChkPushInfo));
    public static string SipChkPushInfoHint => Table.Get(nameof(SipChkPushInfoHint));
    /// <summary>
    /// SipChkMediaInfo returns one string built from four pairs. Five other media methods each take
    /// a single info object, which can be that string or any other value.
    /// </summary>
    public static string SipChkMediaNoCall => Table.Get(nameof(SipChkMediaNoCall));
    public static string SipChkMediaNoCallHint => Table.Get(nameof(SipChkMediaNoCallHint));
    /// <summary>
    /// The pairs go out as down, up, lossIn, lossOut. Example: SipChkMediaInfo(120, 0, 0, 5) sends
    /// ("down", 120), ("up", 0), ("lossIn", 0), ("lossOut", 5). Zero values are passed like any
    /// other, because nothing here tests them.
    /// </summary>
    public static string SipChkMediaInfo(object down, object up, object lossIn, object lossOut) => Table.Format(nameof(SipChkMediaInfo), ("down", down), ("up", up), ("lossIn", lossIn), ("lossOut", lossOut));
    public static string SipChkMediaOneWayRx(object info) => Table.Format(nameof(SipChkMediaOneWayRx), ("info", info));
    public static string SipChkMediaOneWayRxHint => Table.Get(nameof(SipChkMediaOneWayRxHint));
    public static string SipChkMediaOneWayTx(object info) => Table.Format(nameof(SipChkMediaOneWayTx), ("info", info));
    public static string SipChkMediaOneWayTxHint => Table.Get(nameof(SipChkMediaOneWayTxHint));
    public static string SipChkMediaNotEstablished(object info) => Table.Format(nameof(SipChkMediaNotEstablished), ("info", info));
    public static string SipChkMediaLoss(object info) => Table.Format(nameof(SipChkMediaLoss), ("info", info));
    public static string SipChkMediaLossHint => Table.Get(nameof(SipChkMediaLossHint));
    public static string SipChkMediaOk(object info) => Table.Format(nameof(SipChkMediaOk), ("info", info));
    /// <summary>
    /// SipChkDiagRegistered, SipChkDiagProgress and SipChkDiagCleared stand alone, with no matching
    /// Hint key.
    /// </summary>
    public static string SipChkDiagRegistered => Table.Get(nameof(SipChkDiagRegistered));
    public static string SipChkDiagProgress => Table.Get(nameof(SipChkDiagProgress));
    public static string SipChkDiagCleared => Table.Get(nameof(SipChkDiagCleared));
    /// <summary>
    /// From here on, each of the fourteen SipChkDiag outcomes has a Title key followed by a Hint
    /// key. A new outcome needs both members added for the pairing to stay complete.
    /// </summary>
    public static string SipChkDiagAuthTitle => Table.Get(nameof(SipChkDiagAuthTitle));
    public static string SipChkDiagAuthHint => Table.Get(nameof(SipChkDiagAuthHint));
    public static string SipChkDiagForbiddenTitle => Table.Get(nameof(SipChkDiagForbiddenTitle));
    public static string SipChkDiagForbiddenHint => Table.Get(nameof(SipChkDiagForbiddenHint));
    public static string SipChkDiagNotFoundTitle => Table.Get(nameof(SipChkDiagNotFoundTitle));
    public static string SipChkDiagNotFoundHint => Table.Get(nameof(SipChkDiagNotFoundHint));
    public static string SipChkDiagTimeoutCodeTitle => Table.Get(nameof(SipChkDiagTimeoutCodeTitle));
    public static string SipChkDiagTimeoutCodeHint => Table.Get(nameof(SipChkDiagTimeoutCodeHint));
    public static string SipChkDiagUnavailableTitle => Table.Get(nameof(SipChkDiagUnavailableTitle));
    public static string SipChkDiagUnavailableHint => Table.Get(nameof(SipChkDiagUnavailableHint));
    public static string SipChkDiagBusyTitle => Table.Get(nameof(SipChkDiagBusyTitle));
    public static string SipChkDiagBusyHint => Table.Get(nameof(SipChkDiagBusyHint));
    public static string SipChkDiagServerErrorTitle => Table.Get(nameof(SipChkDiagServerErrorTitle));
    public static string SipChkDiagServerErrorHint => Table.Get(nameof(SipChkDiagServerErrorHint));
    public static string SipChkDiagOverloadedTitle => Table.Get(nameof(SipChkDiagOverloadedTitle));
    public static string SipChkDiagOverloadedHint => Table.Get(nameof(SipChkDiagOverloadedHint));
    public static string SipChkDiagBadParamsTitle => Table.Get(nameof(SipChkDiagBadParamsTitle));
    public static string SipChkDiagBadParamsHint => Table.Get(nameof(SipChkDiagBadParamsHint));
    public static string SipChkDiagNoReplyTitle => Table.Get(nameof(SipChkDiagNoReplyTitle));
    public static string SipChkDiagNoReplyHint => Table.Get(nameof(SipChkDiagNoReplyHint));
    public static string SipChkDiagDnsTitle => Table.Get(nameof(SipChkDiagDnsTitle));
    public static string SipChkDiagDnsHint => Table.Get(nameof(SipChkDiagDnsHint));
    public static string SipChkDiagTlsTitle => Table.Get(nameof(SipChkDiagTlsTitle));
    public static string SipChkDiagTlsHint => Table.Get(nameof(SipChkDiagTlsHint));
    public static string SipChkDiagNetworkTitle => Table.Get(nameof(SipChkDiagNetworkTitle));
    public static string SipChkDiagNetworkHint => Table.Get(nameof(SipChkDiagNetworkHint));
    public static string SipChkDiagFailedTitle => Table.Get(nameof(SipChkDiagFailedTitle));
    public static string SipChkDiagFailedHint => Table.Get(nameof(SipChkDiagFailedHint));
    /// <summary>
    /// The SipChkCh methods send server, transport, identity and host under those literal names.
    /// For example, SipChkChServer(s, t) sends ("server", s) and then ("transport", t).
    /// </summary>
    public static string SipChkChServer(object server, object transport) => Table.Format(nameof(SipChkChServer), ("server", server), ("transport", transport));
    public static string SipChkChAccount(object identity) => Table.Format(nameof(SipChkChAccount), ("identity", identity));
    public static string SipChkChStepDns(object host) => Table.Format(nameof(SipChkChStepDns), ("host", host));
    /// <summary>
    /// SipChkChDnsOk(35, list) sends ("ms", 35) and ("ips", list). The ips value is one object, so
    /// several addresses have to be combined before the call.
    /// </summary>
    public static string SipChkChDnsOk(object ms, object ips) => Table.Format(nameof(SipChkChDnsOk), ("ms", ms), ("ips", ips));
    public static string SipChkChDnsFail => Table.Get(nameof(SipChkChDnsFail));
    public static string SipChkChStepTcp(object server) => Table.Format(nameof(SipChkChStepTcp), ("server", server));
    public static string SipChkChTcpLine(object stats) => Table.Format(nameof(SipChkChTcpLine), ("stats", stats));
    public static string SipChkChStepTls(object server) => Table.Format(nameof(SipChkChStepTls), ("server", server));
    /// <summary>
    /// trust is a plain object. It can be the SipChkChTlsTrusted or SipChkChTlsUntrusted text, or
    /// anything else, because nothing here ties them together.
    /// </summary>
    public static string SipChkChTlsOk(object ms, object trust, object cert) => Table.Format(nameof(SipChkChTlsOk), ("ms", ms), ("trust", trust), ("cert", cert));
    public static string SipChkChTlsTrusted => Table.Get(nameof(SipChkChTlsTrusted));
    public static string SipChkChTlsUntrusted => Table.Get(nameof(SipChkChTlsUntrusted));
    public static string SipChkChTlsFail => Table.Get(nameof(SipChkChTlsFail));
    /// <summary>
    /// SipChkChSipReply sends both stats and code, while SipChkChSipNoReply sends stats only. The
    /// two summary methods below each send only quality and differ by key alone.
    /// </summary>
    public static string SipChkChSipReply(object stats, object code) => Table.Format(nameof(SipChkChSipReply), ("stats", stats), ("code", code));
    public static string SipChkChSipNoReply(object stats) => Table.Format(nameof(SipChkChSipNoReply), ("stats", stats));
    public static string SipChkChStepStun => Table.Get(nameof(SipChkChStepStun));
    public static string SipChkChSummary(object quality) => Table.Format(nameof(SipChkChSummary), ("quality", quality));
    public static string SipChkChSummaryNoReply(object quality) => Table.Format(nameof(SipChkChSummaryNoReply), ("quality", quality));
    public static string SipChkChCertUnavailable => Table.Get(nameof(SipChkChCertUnavailable));
    /// <summary>
    /// The date is sent as an object, so its text form depends on how Table.Format renders it.
    /// Nothing here fixes a format or culture.
    /// </summary>
    public static string SipChkChCertInfo(object cn, object date) => Table.Format(nameof(SipChkChCertInfo), ("cn", cn), ("date", date));
    /// <summary>
    /// The SipChkChNat type words are plain lookups. SipChkChNatLine takes type as object, so one
    /// of them or any other value can fill that placeholder.
    /// </summary>
    public static string SipChkChNatUnknown => Table.Get(nameof(SipChkChNatUnknown));
    public static string SipChkChNatNoReply => Table.Get(nameof(SipChkChNatNoReply));
    public static string SipChkChNatUnknownSingle => Table.Get(nameof(SipChkChNatUnknownSingle));
    public static string SipChkChNatCone => Table.Get(nameof(SipChkChNatCone));
    public static string SipChkChNatSymmetric => Table.Get(nameof(SipChkChNatSymmetric));
    public static string SipChkChNatLine(object external, object local, object type) => Table.Format(nameof(SipChkChNatLine), ("external", external), ("local", local), ("type", type));
    /// <summary>
    /// SipChkPingNoReply(4) sends only ("sent", 4). No timings, loss or received count go with it.
    /// </summary>
    public static string SipChkPingNoReply(object sent) => Table.Format(nameof(SipChkPingNoReply), ("sent", sent));
    /// <summary>
    /// Seven object parameters go out in a fixed order: avg, min, max, jitter, loss, received,
    /// sent. Example: SipChkPingStats(30, 20, 45, 5, 25, 3, 4) sends ("avg", 30) through ("sent",
    /// 4). Every parameter is object, so swapping received and sent still compiles, and named
    /// arguments keep such call sites clear.
    /// </summary>
    public static string SipChkPingStats(object avg, object min, object max, object jitter, object loss, object received, object sent) => Table.Format(nameof(SipChkPingStats), ("avg", avg), ("min", min), ("max", max), ("jitter", jitter), ("loss", loss), ("received", received), ("sent", sent));
    /// <summary>
    /// The five quality words are plain lookups. SipChkChSummary and SipChkChSummaryNoReply accept
    /// quality as object, so one of these words or any other value can be passed.
    /// </summary>
    public static string SipChkQualityExcellent => Table.Get(nameof(SipChkQualityExcellent));
    public static string SipChkQualityGood => Table.Get(nameof(SipChkQualityGood));
    public static string SipChkQualityFair => Table.Get(nameof(SipChkQualityFair));
    public static string SipChkQualityPoor => Table.Get(nameof(SipChkQualityPoor));
    public static string SipChkQualityUnreachable => Table.Get(nameof(SipChkQualityUnreachable));
    /// <summary>
    /// Each SipChkTr member is a plain lookup except SipChkTrModelProgress. That method sends
    /// ("percent", value) with no range check, so 150 or -1 reaches Table.Format unchanged.
    /// </summary>
    public static string SipChkTrNeedAndroid13 => Table.Get(nameof(SipChkTrNeedAndroid13));
    public static string SipChkTrOfflineUnavailable => Table.Get(nameof(SipChkTrOfflineUnavailable));
    public static string SipChkTrPreparing => Table.Get(nameof(SipChkTrPreparing));
    public static string SipChkTrLoadingModel => Table.Get(nameof(SipChkTrLoadingModel));
    public static string SipChkTrModelProgress(object percent) => Table.Format(nameof(SipChkTrModelProgress), ("percent", percent));
    public static string SipChkTrModelQueued => Table.Get(nameof(SipChkTrModelQueued));
    public static string SipChkTrModelFailed => Table.Get(nameof(SipChkTrModelFailed));
    public static string SipChkTrError => Table.Get(nameof(SipChkTrError));
    /// <summary>
    /// The Ss members follow the same two patterns. Properties such as SsKindOwner do no
    /// substitution, and only the members that take arguments call Table.Format.
    /// </summary>
    public static string SsKindOwner => Table.Get(nameof(SsKindOwner));
    public static string SsKindStaff => Table.Get(nameof(SsKindStaff));
    public static string SsKindDevice => Table.Get(nameof(SsKindDevice));
    /// <summary>
    /// Each SsStart entry, SsContinueSetup and SsWaitEmployer is its own lookup. No two of them
    /// share text unless Table returns the same value for both names.
    /// </summary>
    public static string SsStartTitle => Table.Get(nameof(SsStartTitle));
    public static string SsStartSignIn => Table.Get(nameof(SsStartSignIn));
    public static string SsStartCreate => Table.Get(nameof(SsStartCreate));
    public static string SsStartEmployerCode => Table.Get(nameof(SsStartEmployerCode));
    public static string SsStartOffline => Table.Get(nameof(SsStartOffline));
    public static string SsContinueSetup => Table.Get(nameof(SsContinueSetup));
    public static string SsWaitEmployer => Table.Get(nameof(SsWaitEmployer));
    public static string SsWaitEmployerHint => Table.Get(nameof(SsWaitEmployerHint));
    /// <summary>
    /// The six SsType words are plain lookups. Nothing here maps them to any other values.
    /// </summary>
    public static string SsCompanyTitle => Table.Get(nameof(SsCompanyTitle));
    public static string SsCompanyCountry => Table.Get(nameof(SsCompanyCountry));
    public static string SsCompanyCountryHint => Table.Get(nameof(SsCompanyCountryHint));
    public static string SsCompanyName => Table.Get(nameof(SsCompanyName));
    public static string SsCompanyType => Table.Get(nameof(SsCompanyType));
    public static string SsCompanyTypeHint => Table.Get(nameof(SsCompanyTypeHint));
    public static string SsTypeCafe => Table.Get(nameof(SsTypeCafe));
    public static string SsTypeSalon => Table.Get(nameof(SsTypeSalon));
    public static string SsTypeHotel => Table.Get(nameof(SsTypeHotel));
    public static string SsTypeShop => Table.Get(nameof(SsTypeShop));
    public static string SsTypeServices => Table.Get(nameof(SsTypeServices));
    public static string SsTypeOther => Table.Get(nameof(SsTypeOther));
    /// <summary>
    /// SsCloudNotice and SsCloudSeparate each send one ("brand", value) pair, so every caller
    /// supplies the brand value.
    /// </summary>
    public static string SsCloudNotice(object brand) => Table.Format(nameof(SsCloudNotice), ("brand", brand));
    public static string SsCloudSeparate(object brand) => Table.Format(nameof(SsCloudSeparate), ("brand", brand));
    public static string SsJurLicensedOnly => Table.Get(nameof(SsJurLicensedOnly));
    public static string SsJurLocalLicense => Table.Get(nameof(SsJurLocalLicense));
    public static string SsJurSanctions => Table.Get(nameof(SsJurSanctions));
    public static string SsTerms => Table.Get(nameof(SsTerms));
    public static string SsPrivacy => Table.Get(nameof(SsPrivacy));
    public static string SsAgree => Table.Get(nameof(SsAgree));
    public static string SsNext => Table.Get(nameof(SsNext));
    public static string SsBack => Table.Get(nameof(SsBack));
    public static string SsAccountStepTitle => Table.Get(nameof(SsAccountStepTitle));
    public static string SsAuthEmail => Table.Get(nameof(SsAuthEmail));
    public static string SsAuthGoogle => Table.Get(nameof(SsAuthGoogle));
    public static string SsAuthApple => Table.Get(nameof(SsAuthApple));
    public static string SsAuthPasskey => Table.Get(nameof(SsAuthPasskey));
    public static string SsEmail => Table.Get(nameof(SsEmail));
    public static string SsPassword => Table.Get(nameof(SsPassword));
    public static string SsPasswordRule => Table.Get(nameof(SsPasswordRule));
    public static string SsEmailTaken => Table.Get(nameof(SsEmailTaken));
    public static string SsResetPassword => Table.Get(nameof(SsResetPassword));
    public static string SsSocialCancelled => Table.Get(nameof(SsSocialCancelled));
    public static string SsAuthYandex => Table.Get(nameof(SsAuthYandex));
    public static string SsAuthSber => Table.Get(nameof(SsAuthSber));
    public static string SsAuthOr => Table.Get(nameof(SsAuthOr));
    /// <summary>
    /// The SsSocial methods send provider and email under literal names. Example:
    /// SsSocialLinkRequired(e, p) sends ("email", e) and then ("provider", p), while
    /// SsSocialFailed(p) sends only ("provider", p).
    /// </summary>
    public static string SsSocialFailed(object provider) => Table.Format(nameof(SsSocialFailed), ("provider", provider));
    public static string SsSocialUnavailable(object provider) => Table.Format(nameof(SsSocialUnavailable), ("provider", provider));
    public static string SsSocialNoAccount(object email) => Table.Format(nameof(SsSocialNoAccount), ("email", email));
    public static string SsSocialLinkRequired(object email, object provider) => Table.Format(nameof(SsSocialLinkRequired), ("email", email), ("provider", provider));
    public static string SsSocialLinked(object provider) => Table.Format(nameof(SsSocialLinked), ("provider", provider));
    public static string SsSocialLinkExpired(object provider) => Table.Format(nameof(SsSocialLinkExpired), ("provider", provider));
    public static string SsSocialInBrowser => Table.Get(nameof(SsSocialInBrowser));
    public static string SsLinkConfirm => Table.Get(nameof(SsLinkConfirm));
    public static string SsConfirmTitle => Table.Get(nameof(SsConfirmTitle));
    /// <summary>
    /// SsConfirmBody sends a single ("email", value) pair. SsPkCreateBody, SsPkSetPasswordBody and
    /// SsPkResetBody repeat this shape but remain four distinct keys.
    /// </summary>
    public static string SsConfirmBody(object email) => Table.Format(nameof(SsConfirmBody), ("email", email));
    public static string SsConfirmCode => Table.Get(nameof(SsConfirmCode));
    public static string SsConfirmResend => Table.Get(nameof(SsConfirmResend));
    /// <summary>
    /// SsConfirmResendIn(30) sends ("sec", 30). The returned string is fixed once built, so each
    /// new number needs a fresh call.
    /// </summary>
    public static string SsConfirmResendIn(object sec) => Table.Format(nameof(SsConfirmResendIn), ("sec", sec));
    public static string SsConfirmWrong => Table.Get(nameof(SsConfirmWrong));
    public static string SsConfirmLater => Table.Get(nameof(SsConfirmLater));
    public static string SsConfirmNeededForOrder => Table.Get(nameof(SsConfirmNeededForOrder));
    public static string SsCreatingTitle => Table.Get(nameof(SsCreatingTitle));
    /// <summary>
    /// The stage number is part of each member name, not an argument. A further stage therefore
    /// needs a new member.
    /// </summary>
    public static string SsCreatingStage1 => Table.Get(nameof(SsCreatingStage1));
    public static string SsCreatingStage2 => Table.Get(nameof(SsCreatingStage2));
    public static string SsCreatingStage3 => Table.Get(nameof(SsCreatingStage3));
    public static string SsCreatingSlow => Table.Get(nameof(SsCreatingSlow));
    public static string SsCreatingRetry => Table.Get(nameof(SsCreatingRetry));
    /// <summary>
    /// SsPkAccountHint and SsPkAccountHintIos are two separate keys, and this class does not choose
    /// between them.
    /// </summary>
    public static string SsPkAccountButton => Table.Get(nameof(SsPkAccountButton));
    public static string SsPkAccountHint => Table.Get(nameof(SsPkAccountHint));
    public static string SsPkAccountHintIos => Table.Get(nameof(SsPkAccountHintIos));
    public static string SsPkPasswordMode => Table.Get(nameof(SsPkPasswordMode));
    public static string SsPkCreate => Table.Get(nameof(SsPkCreate));
    public static string SsPkCreateBody(object email) => Table.Format(nameof(SsPkCreateBody), ("email", email));
    public static string SsPkNotCreated => Table.Get(nameof(SsPkNotCreated));
    public static string SsPkPasswordInstead => Table.Get(nameof(SsPkPasswordInstead));
    public static string SsPkSetPasswordTitle => Table.Get(nameof(SsPkSetPasswordTitle));
    public static string SsPkSetPasswordBody(object email) => Table.Format(nameof(SsPkSetPasswordBody), ("email", email));
    public static string SsPkResetBody(object email) => Table.Format(nameof(SsPkResetBody), ("email", email));
    public static string SsPkSignInAgainBody => Table.Get(nameof(SsPkSignInAgainBody));
    /// <summary>
    /// SsPbxNone and SsPbxProspect are each followed by a matching Hint key, and all of them are
    /// plain lookups.
    /// </summary>
    public static string SsPbxCardTitle => Table.Get(nameof(SsPbxCardTitle));
    public static string SsPbxNone => Table.Get(nameof(SsPbxNone));
    public static string SsPbxNoneHint => Table.Get(nameof(SsPbxNoneHint));
    public static string SsPbxProspect => Table.Get(nameof(SsPbxProspect));
    public static string SsPbxProspectHint => Table.Get(nameof(SsPbxProspectHint));
}
