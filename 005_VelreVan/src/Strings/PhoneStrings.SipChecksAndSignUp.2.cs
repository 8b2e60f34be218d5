/*
 * Maps each static member of this partial class to a text entry kept in Table, looked up by a key
 * string that matches the member's own name. Members without arguments are expression-bodied
 * properties that call Table.Get with that key. Members with arguments call Table.Format with the
 * same-named key and a freshly built array of (placeholder name, value) pairs, one pair per
 * parameter, in parameter order. The class holds no fields or state, so no call order is needed.
 * Each access goes straight to Table, and other parts of the partial class can add members beside
 * these.
 */
namespace VelreVan.Strings;

using Garvora.UI.Localization;

public static partial class PhoneStrings
{
    /// <summary>
    /// Because this is an expression-bodied property, every read runs Table.Get again and nothing
    /// is cached here. A caller that stores the returned string keeps the text it got at that
    /// moment.
    /// </summary>
    public static string SipTestForbiddenTarget => Table.Get("SipTestForbiddenTarget");

    public static string SipTestNotSip => Table.Get("SipTestNotSip");

    public static string SipTestConnectError => Table.Get("SipTestConnectError");

    public static string SipTestSocketError => Table.Get("SipTestSocketError");

    /// <summary>
    /// The quoted key, not the property name, is what Table receives. Renaming a property leaves
    /// its text reachable, but editing the quoted string points it at a different entry.
    /// </summary>
    public static string HandoffInstallHint => Table.Get("HandoffInstallHint");

    public static string HandoffHandedOffTitle => Table.Get("HandoffHandedOffTitle");

    public static string HandoffHandedOffHint => Table.Get("HandoffHandedOffHint");

    public static string HandoffOpenPhone => Table.Get("HandoffOpenPhone");

    /// <summary>
    /// Each check title is its own key, fetched on its own. Nothing in this class links a title to
    /// the result texts that follow, so pairing them is up to the caller.
    /// </summary>
    public static string SipChkCheckNetworkTitle => Table.Get("SipChkCheckNetworkTitle");

    public static string SipChkCheckRegisterTitle => Table.Get("SipChkCheckRegisterTitle");

    public static string SipChkCheckNatTitle => Table.Get("SipChkCheckNatTitle");

    public static string SipChkCheckMicTitle => Table.Get("SipChkCheckMicTitle");

    public static string SipChkCheckAudioTitle => Table.Get("SipChkCheckAudioTitle");

    public static string SipChkCheckNotifTitle => Table.Get("SipChkCheckNotifTitle");

    public static string SipChkCheckPushTitle => Table.Get("SipChkCheckPushTitle");

    public static string SipChkCheckMediaTitle => Table.Get("SipChkCheckMediaTitle");

    public static string SipChkCheckFailed => Table.Get("SipChkCheckFailed");

    /// <summary>
    /// The network keys come in plain and Hint variants. Both are plain lookups, and this class
    /// never chooses between them.
    /// </summary>
    public static string SipChkNetNone => Table.Get("SipChkNetNone");

    public static string SipChkNetNoneHint => Table.Get("SipChkNetNoneHint");

    public static string SipChkNetKindWifi => Table.Get("SipChkNetKindWifi");

    public static string SipChkNetKindCellular => Table.Get("SipChkNetKindCellular");

    public static string SipChkNetKindEthernet => Table.Get("SipChkNetKindEthernet");

    public static string SipChkNetKindUnknown => Table.Get("SipChkNetKindUnknown");

    /// <summary>
    /// Tracing SipChkNetOk(x): it calls Table.Format("SipChkNetOk", [("kind", x)]). The placeholder
    /// name "kind" must match the name used inside that entry's text for x to be placed.
    /// </summary>
    public static string SipChkNetOk(object kind) =>
        Table.Format("SipChkNetOk", new (string, object)[] { ("kind", kind) });

    /// <summary>
    /// This method uses the same single placeholder name "kind" as SipChkNetOk, so one argument
    /// value fits either method.
    /// </summary>
    public static string SipChkNetNotValidated(object kind) =>
        Table.Format("SipChkNetNotValidated", new (string, object)[] { ("kind", kind) });

    public static string SipChkNetNotValidatedHint => Table.Get("SipChkNetNotValidatedHint");

    public static string SipChkRegNoAccounts => Table.Get("SipChkRegNoAccounts");

    public static string SipChkRegNoAccountsHint => Table.Get("SipChkRegNoAccountsHint");

    /// <summary>
    /// Tracing SipChkRegSummary(2, 3): both ints are boxed to object, and Table.Format receives
    /// [("ok", 2), ("total", 3)] under the key "SipChkRegSummary".
    /// </summary>
    public static string SipChkRegSummary(object ok, object total) =>
        Table.Format("SipChkRegSummary", new (string, object)[] { ("ok", ok), ("total", total) });

    /// <summary>
    /// Builds a three-pair array whose order follows the parameters: name, transport, reason. Every
    /// value passes through unchanged as object.
    /// </summary>
    public static string SipChkRegFailedLine(object name, object transport, object reason) =>
        Table.Format("SipChkRegFailedLine", new (string, object)[] { ("name", name), ("transport", transport), ("reason", reason) });

    /// <summary>
    /// This parameterless key sits beside the reason placeholder of SipChkRegFailedLine. This class
    /// never puts one into the other, so any combining happens in the caller.
    /// </summary>
    public static string SipChkRegFailedReason => Table.Get("SipChkRegFailedReason");

    /// <summary>
    /// The code is passed as object, so an int is boxed and its text form is left to Table.Format
    /// and the entry's text.
    /// </summary>
    public static string SipChkRegSipCode(object code) =>
        Table.Format("SipChkRegSipCode", new (string, object)[] { ("code", code) });

    public static string SipChkRegFailHint => Table.Get("SipChkRegFailHint");

    /// <summary>
    /// The NAT keys without arguments are plain lookups. The formatted ones below differ only in
    /// which addresses they take.
    /// </summary>
    public static string SipChkNatNoStun => Table.Get("SipChkNatNoStun");

    public static string SipChkNatNoStunHint => Table.Get("SipChkNatNoStunHint");

    /// <summary>
    /// Takes only the external value. SipChkNatBehind below takes external and local, and
    /// SipChkNatDirect again takes only external.
    /// </summary>
    public static string SipChkNatSymmetric(object external) =>
        Table.Format("SipChkNatSymmetric", new (string, object)[] { ("external", external) });

    public static string SipChkNatSymmetricHint => Table.Get("SipChkNatSymmetricHint");

    /// <summary>
    /// Tracing SipChkNatBehind(e, l): Table.Format receives [("external", e), ("local", l)] under
    /// the key "SipChkNatBehind".
    /// </summary>
    public static string SipChkNatBehind(object external, object local) =>
        Table.Format("SipChkNatBehind", new (string, object)[] { ("external", external), ("local", local) });

    public static string SipChkNatDirect(object external) =>
        Table.Format("SipChkNatDirect", new (string, object)[] { ("external", external) });

    /// <summary>
    /// The microphone keys are independent lookups. A Hint key is fetched separately from its
    /// paired message and is never appended to it here.
    /// </summary>
    public static string SipChkMicNoPermission => Table.Get("SipChkMicNoPermission");

    public static string SipChkMicNoPermissionHint => Table.Get("SipChkMicNoPermissionHint");

    public static string SipChkMicUnavailable => Table.Get("SipChkMicUnavailable");

    public static string SipChkMicBusy => Table.Get("SipChkMicBusy");

    public static string SipChkMicBusyHint => Table.Get("SipChkMicBusyHint");

    public static string SipChkMicSilent => Table.Get("SipChkMicSilent");

    public static string SipChkMicSilentHint => Table.Get("SipChkMicSilentHint");

    /// <summary>
    /// The level and peak values are passed unchanged. Any rounding or unit conversion must happen
    /// before the call, because this method does none.
    /// </summary>
    public static string SipChkMicOk(object level, object peak) =>
        Table.Format("SipChkMicOk", new (string, object)[] { ("level", level), ("peak", peak) });

    public static string SipChkMicFailed => Table.Get("SipChkMicFailed");

    /// <summary>
    /// Each audio key is a separate lookup. Nothing here maps a device to a key.
    /// </summary>
    public static string SipChkAudioEarpiece => Table.Get("SipChkAudioEarpiece");

    public static string SipChkAudioSpeaker => Table.Get("SipChkAudioSpeaker");

    public static string SipChkAudioWired => Table.Get("SipChkAudioWired");

    public static string SipChkAudioBluetooth => Table.Get("SipChkAudioBluetooth");

    public static string SipChkAudioUsb => Table.Get("SipChkAudioUsb");

    public static string SipChkAudioNone => Table.Get("SipChkAudioNone");

    /// <summary>
    /// The list parameter is one object, so joining several items into a single value happens
    /// before this call. This method wraps it in one "list" pair.
    /// </summary>
    public static string SipChkAudioDetail(object list) =>
        Table.Format("SipChkAudioDetail", new (string, object)[] { ("list", list) });

    public static string SipChkAudioBtConnected => Table.Get("SipChkAudioBtConnected");

    public static string SipChkAudioWiredConnected => Table.Get("SipChkAudioWiredConnected");

    /// <summary>
    /// The notification keys are plain lookups. SipChkNotifProblems below takes its details as one
    /// "list" value.
    /// </summary>
    public static string SipChkNotifDisabled => Table.Get("SipChkNotifDisabled");

    public static string SipChkNotifBgRestricted => Table.Get("SipChkNotifBgRestricted");

    public static string SipChkNotifBatteryOptimized => Table.Get("SipChkNotifBatteryOptimized");

    public static string SipChkNotifOk => Table.Get("SipChkNotifOk");

    /// <summary>
    /// It has the same shape as SipChkAudioDetail: one object under the placeholder "list", passed
    /// on without joining or checks.
    /// </summary>
    public static string SipChkNotifProblems(object list) =>
        Table.Format("SipChkNotifProblems", new (string, object)[] { ("list", list) });

    public static string SipChkNotifFailHint => Table.Get("SipChkNotifFailHint");

    public static string SipChkNotifWarnHint => Table.Get("SipChkNotifWarnHint");

    /// <summary>
    /// The push and media keys without arguments are plain lookups, re-read from Table on every
    /// access.
    /// </summary>
    public static string SipChkPushInfo => Table.Get("SipChkPushInfo");

    public static string SipChkPushInfoHint => Table.Get("SipChkPushInfoHint");

    public static string SipChkMediaNoCall => Table.Get("SipChkMediaNoCall");

    public static string SipChkMediaNoCallHint => Table.Get("SipChkMediaNoCallHint");

    /// <summary>
    /// Tracing SipChkMediaInfo(120, 80, 0, 2): Table.Format receives [("down", 120), ("up", 80),
    /// ("lossIn", 0), ("lossOut", 2)], each value boxed, in parameter order.
    /// </summary>
    public static string SipChkMediaInfo(object down, object up, object lossIn, object lossOut) =>
        Table.Format("SipChkMediaInfo", new (string, object)[] { ("down", down), ("up", up), ("lossIn", lossIn), ("lossOut", lossOut) });

    /// <summary>
    /// SipChkMediaOneWayRx, SipChkMediaOneWayTx, SipChkMediaNotEstablished, SipChkMediaLoss and
    /// SipChkMediaOk all take one "info" argument. The same value can therefore be passed to
    /// whichever one the caller picks.
    /// </summary>
    public static string SipChkMediaOneWayRx(object info) =>
        Table.Format("SipChkMediaOneWayRx", new (string, object)[] { ("info", info) });

    public static string SipChkMediaOneWayRxHint => Table.Get("SipChkMediaOneWayRxHint");

    public static string SipChkMediaOneWayTx(object info) =>
        Table.Format("SipChkMediaOneWayTx", new (string, object)[] { ("info", info) });

    public static string SipChkMediaOneWayTxHint => Table.Get("SipChkMediaOneWayTxHint");

    public static string SipChkMediaNotEstablished(object info) =>
        Table.Format("SipChkMediaNotEstablished", new (string, object)[] { ("info", info) });

    public static string SipChkMediaLoss(object info) =>
        Table.Format("SipChkMediaLoss", new (string, object)[] { ("info", info) });

    public static string SipChkMediaLossHint => Table.Get("SipChkMediaLossHint");

    public static string SipChkMediaOk(object info) =>
        Table.Format("SipChkMediaOk", new (string, object)[] { ("info", info) });

    /// <summary>
    /// The three plain keys here come before a run of Title and Hint pairs. Each entry is fetched
    /// separately, so one pair member can be changed without touching the other.
    /// </summary>
    public static string SipChkDiagRegistered => Table.Get("SipChkDiagRegistered");

    public static string SipChkDiagProgress => Table.Get("SipChkDiagProgress");

    public static string SipChkDiagCleared => Table.Get("SipChkDiagCleared");

    /// <summary>
    /// Each diagnosis below has a Title key and a Hint key with the same stem. The class does not
    /// enforce that both exist, since each is only a Table.Get call.
    /// </summary>
    public static string SipChkDiagAuthTitle => Table.Get("SipChkDiagAuthTitle");

    public static string SipChkDiagAuthHint => Table.Get("SipChkDiagAuthHint");

    public static string SipChkDiagForbiddenTitle => Table.Get("SipChkDiagForbiddenTitle");

    public static string SipChkDiagForbiddenHint => Table.Get("SipChkDiagForbiddenHint");

    public static string SipChkDiagNotFoundTitle => Table.Get("SipChkDiagNotFoundTitle");

    public static string SipChkDiagNotFoundHint => Table.Get("SipChkDiagNotFoundHint");

    public static string SipChkDiagTimeoutCodeTitle => Table.Get("SipChkDiagTimeoutCodeTitle");

    public static string SipChkDiagTimeoutCodeHint => Table.Get("SipChkDiagTimeoutCodeHint");

    public static string SipChkDiagUnavailableTitle => Table.Get("SipChkDiagUnavailableTitle");

    public static string SipChkDiagUnavailableHint => Table.Get("SipChkDiagUnavailableHint");

    public static string SipChkDiagBusyTitle => Table.Get("SipChkDiagBusyTitle");

    public static string SipChkDiagBusyHint => Table.Get("SipChkDiagBusyHint");

    public static string SipChkDiagServerErrorTitle => Table.Get("SipChkDiagServerErrorTitle");

    public static string SipChkDiagServerErrorHint => Table.Get("SipChkDiagServerErrorHint");

    public static string SipChkDiagOverloadedTitle => Table.Get("SipChkDiagOverloadedTitle");

    public static string SipChkDiagOverloadedHint => Table.Get("SipChkDiagOverloadedHint");

    public static string SipChkDiagBadParamsTitle => Table.Get("SipChkDiagBadParamsTitle");

    public static string SipChkDiagBadParamsHint => Table.Get("SipChkDiagBadParamsHint");

    public static string SipChkDiagNoReplyTitle => Table.Get("SipChkDiagNoReplyTitle");

    public static string SipChkDiagNoReplyHint => Table.Get("SipChkDiagNoReplyHint");

    /// <summary>
    /// These pairs follow the same Title and Hint pattern. The text of each comes only from Table
    /// under the exact quoted key.
    /// </summary>
    public static string SipChkDiagDnsTitle => Table.Get("SipChkDiagDnsTitle");

    public static string SipChkDiagDnsHint => Table.Get("SipChkDiagDnsHint");

    public static string SipChkDiagTlsTitle => Table.Get("SipChkDiagTlsTitle");

    public static string SipChkDiagTlsHint => Table.Get("SipChkDiagTlsHint");

    public static string SipChkDiagNetworkTitle => Table.Get("SipChkDiagNetworkTitle");

    public static string SipChkDiagNetworkHint => Table.Get("SipChkDiagNetworkHint");

    public static string SipChkDiagFailedTitle => Table.Get("SipChkDiagFailedTitle");

    public static string SipChkDiagFailedHint => Table.Get("SipChkDiagFailedHint");

    /// <summary>
    /// Tracing SipChkChServer(s, t): Table.Format receives [("server", s), ("transport", t)] under
    /// the key "SipChkChServer".
    /// </summary>
    public static string SipChkChServer(object server, object transport) =>
        Table.Format("SipChkChServer", new (string, object)[] { ("server", server), ("transport", transport) });

    public static string SipChkChAccount(object identity) =>
        Table.Format("SipChkChAccount", new (string, object)[] { ("identity", identity) });

    public static string SipChkChStepDns(object host) =>
        Table.Format("SipChkChStepDns", new (string, object)[] { ("host", host) });

    /// <summary>
    /// The ms and ips values are passed as objects. Any formatting of a duration or an address list
    /// must be done before the call or by the entry's text.
    /// </summary>
    public static string SipChkChDnsOk(object ms, object ips) =>
        Table.Format("SipChkChDnsOk", new (string, object)[] { ("ms", ms), ("ips", ips) });

    public static string SipChkChDnsFail => Table.Get("SipChkChDnsFail");

    public static string SipChkChStepTcp(object server) =>
        Table.Format("SipChkChStepTcp", new (string, object)[] { ("server", server) });

    /// <summary>
    /// SipChkChTcpLine, SipChkChSipReply and SipChkChSipNoReply share the placeholder name "stats".
    /// A value built once can feed each of them, and SipChkChSipReply adds "code".
    /// </summary>
    public static string SipChkChTcpLine(object stats) =>
        Table.Format("SipChkChTcpLine", new (string, object)[] { ("stats", stats) });

    public static string SipChkChStepTls(object server) =>
        Table.Format("SipChkChStepTls", new (string, object)[] { ("server", server) });

    /// <summary>
    /// Takes three values in the order ms, trust, cert. Nothing here puts SipChkChTlsTrusted or
    /// SipChkChTlsUntrusted into trust, so that choice is the caller's.
    /// </summary>
    public static string SipChkChTlsOk(object ms, object trust, object cert) =>
        Table.Format("SipChkChTlsOk", new (string, object)[] { ("ms", ms), ("trust", trust), ("cert", cert) });

    public static string SipChkChTlsTrusted => Table.Get("SipChkChTlsTrusted");

    public static string SipChkChTlsUntrusted => Table.Get("SipChkChTlsUntrusted");

    public static string SipChkChTlsFail => Table.Get("SipChkChTlsFail");

    public static string SipChkChSipReply(object stats, object code) =>
        Table.Format("SipChkChSipReply", new (string, object)[] { ("stats", stats), ("code", code) });

    public static string SipChkChSipNoReply(object stats) =>
        Table.Format("SipChkChSipNoReply", new (string, object)[] { ("stats", stats) });

    public static string SipChkChStepStun => Table.Get("SipChkChStepStun");

    /// <summary>
    /// SipChkChSummary and SipChkChSummaryNoReply both take one "quality" value, so the caller can
    /// switch between them without changing the argument.
    /// </summary>
    public static string SipChkChSummary(object quality) =>
        Table.Format("SipChkChSummary", new (string, object)[] { ("quality", quality) });

    public static string SipChkChSummaryNoReply(object quality) =>
        Table.Format("SipChkChSummaryNoReply", new (string, object)[] { ("quality", quality) });

    public static string SipChkChCertUnavailable => Table.Get("SipChkChCertUnavailable");

    /// <summary>
    /// The date is passed as object, so its printed form depends on Table.Format and the entry's
    /// text, not on this method.
    /// </summary>
    public static string SipChkChCertInfo(object cn, object date) =>
        Table.Format("SipChkChCertInfo", new (string, object)[] { ("cn", cn), ("date", date) });

    public static string SipChkChNatUnknown => Table.Get("SipChkChNatUnknown");

    public static string SipChkChNatNoReply => Table.Get("SipChkChNatNoReply");

    public static string SipChkChNatUnknownSingle => Table.Get("SipChkChNatUnknownSingle");

    public static string SipChkChNatCone => Table.Get("SipChkChNatCone");

    public static string SipChkChNatSymmetric => Table.Get("SipChkChNatSymmetric");

    /// <summary>
    /// Tracing SipChkChNatLine(e, l, k): Table.Format receives [("external", e), ("local", l),
    /// ("type", k)]. The type placeholder is separate from the plain NAT label keys above.
    /// </summary>
    public static string SipChkChNatLine(object external, object local, object type) =>
        Table.Format("SipChkChNatLine", new (string, object)[] { ("external", external), ("local", local), ("type", type) });

    /// <summary>
    /// Only the sent count is passed. A reply count is not needed here, unlike SipChkPingStats.
    /// </summary>
    public static string SipChkPingNoReply(object sent) =>
        Table.Format("SipChkPingNoReply", new (string, object)[] { ("sent", sent) });

    /// <summary>
    /// Tracing SipChkPingStats(42, 30, 60, 5, 0, 4, 4): Table.Format receives seven pairs in order,
    /// avg=42, min=30, max=60, jitter=5, loss=0, received=4, sent=4.
    /// </summary>
    public static string SipChkPingStats(object avg, object min, object max, object jitter, object loss, object received, object sent) =>
        Table.Format("SipChkPingStats", new (string, object)[] { ("avg", avg), ("min", min), ("max", max), ("jitter", jitter), ("loss", loss), ("received", received), ("sent", sent) });

    /// <summary>
    /// The quality labels are plain lookups. Whatever picks one and passes it as the quality
    /// argument lives outside this class.
    /// </summary>
    public static string SipChkQualityExcellent => Table.Get("SipChkQualityExcellent");

    public static string SipChkQualityGood => Table.Get("SipChkQualityGood");

    public static string SipChkQualityFair => Table.Get("SipChkQualityFair");

    public static string SipChkQualityPoor => Table.Get("SipChkQualityPoor");

    public static string SipChkQualityUnreachable => Table.Get("SipChkQualityUnreachable");

    /// <summary>
    /// The Tr keys are plain lookups, apart from SipChkTrModelProgress, which takes one value.
    /// </summary>
    public static string SipChkTrNeedAndroid13 => Table.Get("SipChkTrNeedAndroid13");

    public static string SipChkTrOfflineUnavailable => Table.Get("SipChkTrOfflineUnavailable");

    public static string SipChkTrPreparing => Table.Get("SipChkTrPreparing");

    public static string SipChkTrLoadingModel => Table.Get("SipChkTrLoadingModel");

    /// <summary>
    /// The percent value is passed unchanged. Any scaling from a fraction to a percentage, or any
    /// rounding, has to happen before this call.
    /// </summary>
    public static string SipChkTrModelProgress(object percent) =>
        Table.Format("SipChkTrModelProgress", new (string, object)[] { ("percent", percent) });

    public static string SipChkTrModelQueued => Table.Get("SipChkTrModelQueued");

    public static string SipChkTrModelFailed => Table.Get("SipChkTrModelFailed");

    public static string SipChkTrError => Table.Get("SipChkTrError");

    /// <summary>
    /// From here on the Ss keys are all still plain Table.Get lookups, except for the members with
    /// parameters.
    /// </summary>
    public static string SsKindOwner => Table.Get("SsKindOwner");

    public static string SsKindStaff => Table.Get("SsKindStaff");

    public static string SsKindDevice => Table.Get("SsKindDevice");

    public static string SsStartTitle => Table.Get("SsStartTitle");

    public static string SsStartSignIn => Table.Get("SsStartSignIn");

    public static string SsStartCreate => Table.Get("SsStartCreate");

    public static string SsStartEmployerCode => Table.Get("SsStartEmployerCode");

    public static string SsStartOffline => Table.Get("SsStartOffline");

    /// <summary>
    /// Like every property here, these are re-read on each access, so one screen can show them
    /// without holding copies.
    /// </summary>
    public static string SsContinueSetup => Table.Get("SsContinueSetup");

    public static string SsWaitEmployer => Table.Get("SsWaitEmployer");

    public static string SsWaitEmployerHint => Table.Get("SsWaitEmployerHint");

    public static string SsCompanyTitle => Table.Get("SsCompanyTitle");

    public static string SsCompanyCountry => Table.Get("SsCompanyCountry");

    public static string SsCompanyCountryHint => Table.Get("SsCompanyCountryHint");

    public static string SsCompanyName => Table.Get("SsCompanyName");

    public static string SsCompanyType => Table.Get("SsCompanyType");

    public static string SsCompanyTypeHint => Table.Get("SsCompanyTypeHint");

    public static string SsTypeCafe => Table.Get("SsTypeCafe");

    public static string SsTypeSalon => Table.Get("SsTypeSalon");

    public static string SsTypeHotel => Table.Get("SsTypeHotel");

    public static string SsTypeShop => Table.Get("SsTypeShop");

    public static string SsTypeServices => Table.Get("SsTypeServices");

    public static string SsTypeOther => Table.Get("SsTypeOther");

    /// <summary>
    /// SsCloudNotice and SsCloudSeparate both take one "brand" value, so one value can fill either
    /// entry.
    /// </summary>
    public static string SsCloudNotice(object brand) =>
        Table.Format("SsCloudNotice", new (string, object)[] { ("brand", brand) });

    public static string SsCloudSeparate(object brand) =>
        Table.Format("SsCloudSeparate", new (string, object)[] { ("brand", brand) });

    public static string SsJurLicensedOnly => Table.Get("SsJurLicensedOnly");

    public static string SsJurLocalLicense => Table.Get("SsJurLocalLicense");

    public static string SsJurSanctions => Table.Get("SsJurSanctions");

    /// <summary>
    /// The Terms, Privacy and Agree keys are separate lookups. Nothing here joins them into one
    /// sentence.
    /// </summary>
    public static string SsTerms => Table.Get("SsTerms");

    public static string SsPrivacy => Table.Get("SsPrivacy");

    public static string SsAgree => Table.Get("SsAgree");

    public static string SsNext => Table.Get("SsNext");

    public static string SsBack => Table.Get("SsBack");

    public static string SsAccountStepTitle => Table.Get("SsAccountStepTitle");

    /// <summary>
    /// Each sign-in option has its own key. Adding an option means adding a new key here and an
    /// entry in Table.
    /// </summary>
    public static string SsAuthEmail => Table.Get("SsAuthEmail");

    public static string SsAuthGoogle => Table.Get("SsAuthGoogle");

    public static string SsAuthApple => Table.Get("SsAuthApple");

    public static string SsAuthPasskey => Table.Get("SsAuthPasskey");

    public static string SsEmail => Table.Get("SsEmail");

    public static string SsPassword => Table.Get("SsPassword");

    public static string SsPasswordRule => Table.Get("SsPasswordRule");

    public static string SsEmailTaken => Table.Get("SsEmailTaken");

    public static string SsResetPassword => Table.Get("SsResetPassword");

    public static string SsSocialCancelled => Table.Get("SsSocialCancelled");

    public static string SsAuthYandex => Table.Get("SsAuthYandex");

    public static string SsAuthSber => Table.Get("SsAuthSber");

    public static string SsAuthOr => Table.Get("SsAuthOr");

    /// <summary>
    /// SsSocialFailed, SsSocialUnavailable, SsSocialLinked and SsSocialLinkExpired share the single
    /// placeholder "provider".
    /// </summary>
    public static string SsSocialFailed(object provider) =>
        Table.Format("SsSocialFailed", new (string, object)[] { ("provider", provider) });

    public static string SsSocialUnavailable(object provider) =>
        Table.Format("SsSocialUnavailable", new (string, object)[] { ("provider", provider) });

    public static string SsSocialNoAccount(object email) =>
        Table.Format("SsSocialNoAccount", new (string, object)[] { ("email", email) });

    /// <summary>
    /// Tracing SsSocialLinkRequired(m, p): Table.Format receives [("email", m), ("provider", p)],
    /// the only Ss member here with both of these names.
    /// </summary>
    public static string SsSocialLinkRequired(object email, object provider) =>
        Table.Format("SsSocialLinkRequired", new (string, object)[] { ("email", email), ("provider", provider) });

    public static string SsSocialLinked(object provider) =>
        Table.Format("SsSocialLinked", new (string, object)[] { ("provider", provider) });

    public static string SsSocialLinkExpired(object provider) =>
        Table.Format("SsSocialLinkExpired", new (string, object)[] { ("provider", provider) });

    public static string SsSocialInBrowser => Table.Get("SsSocialInBrowser");

    public static string SsLinkConfirm => Table.Get("SsLinkConfirm");

    public static string SsConfirmTitle => Table.Get("SsConfirmTitle");

    /// <summary>
    /// The email is passed as object, unchanged. This method does no masking or checks, so the
    /// entry shows whatever value the caller gives.
    /// </summary>
    public static string SsConfirmBody(object email) =>
        Table.Format("SsConfirmBody", new (string, object)[] { ("email", email) });

    public static string SsConfirmCode => Table.Get("SsConfirmCode");

    public static string SsConfirmResend => Table.Get("SsConfirmResend");

    /// <summary>
    /// The sec value is passed unchanged. Counting down and rebuilding the string each second is
    /// left to the caller, since each call formats once.
    /// </summary>
    public static string SsConfirmResendIn(object sec) =>
        Table.Format("SsConfirmResendIn", new (string, object)[] { ("sec", sec) });

    public static string SsConfirmWrong => Table.Get("SsConfirmWrong");

    public static string SsConfirmLater => Table.Get("SsConfirmLater");

    public static string SsConfirmNeededForOrder => Table.Get("SsConfirmNeededForOrder");

    public static string SsCreatingTitle => Table.Get("SsCreatingTitle");

    /// <summary>
    /// The three stage keys are separate entries. Picking which stage to show, and when, happens
    /// outside this class.
    /// </summary>
    public static string SsCreatingStage1 => Table.Get("SsCreatingStage1");

    public static string SsCreatingStage2 => Table.Get("SsCreatingStage2");

    public static string SsCreatingStage3 => Table.Get("SsCreatingStage3");

    public static string SsCreatingSlow => Table.Get("SsCreatingSlow");

    public static string SsCreatingRetry => Table.Get("SsCreatingRetry");

    public static string SsPkAccountButton => Table.Get("SsPkAccountButton");

    public static string SsPkAccountHint => Table.Get("SsPkAccountHint");

    public static string SsPkAccountHintIos => Table.Get("SsPkAccountHintIos");

    public static string SsPkPasswordMode => Table.Get("SsPkPasswordMode");

    public static string SsPkCreate => Table.Get("SsPkCreate");

    /// <summary>
    /// SsPkCreateBody, SsPkSetPasswordBody and SsPkResetBody each take one "email" value under
    /// three different keys.
    /// </summary>
    public static string SsPkCreateBody(object email) =>
        Table.Format("SsPkCreateBody", new (string, object)[] { ("email", email) });

    public static string SsPkNotCreated => Table.Get("SsPkNotCreated");

    public static string SsPkPasswordInstead => Table.Get("SsPkPasswordInstead");

    public static string SsPkSetPasswordTitle => Table.Get("SsPkSetPasswordTitle");

    public static string SsPkSetPasswordBody(object email) =>
        Table.Format("SsPkSetPasswordBody", new (string, object)[] { ("email", email) });

    public static string SsPkResetBody(object email) =>
        Table.Format("SsPkResetBody", new (string, object)[] { ("email", email) });

    public static string SsPkSignInAgainBody => Table.Get("SsPkSignInAgainBody");

    /// <summary>
    /// The Pbx keys end this part of the class. Like the rest, each Title, state or Hint text is
    /// fetched on its own from Table.
    /// </summary>
    public static string SsPbxCardTitle => Table.Get("SsPbxCardTitle");

    public static string SsPbxNone => Table.Get("SsPbxNone");

    public static string SsPbxNoneHint => Table.Get("SsPbxNoneHint");

    public static string SsPbxProspect => Table.Get("SsPbxProspect");

    public static string SsPbxProspectHint => Table.Get("SsPbxProspectHint");

    public static string SsPbxOrdered => Table.Get("SsPbxOrdered");

    public static string SsPbxOrderedHint => Table.Get("SsPbxOrderedHint");
}
