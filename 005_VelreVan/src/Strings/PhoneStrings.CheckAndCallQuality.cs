/*
 * Supplies further PhoneStrings members for diagnostics, test-call results, the Tr, Cq, Log and
 * Rpt texts, all resolved through Table at read time. Fixed texts are properties calling Table.Get
 * with the member's own name as key. Parameterised texts are methods that pass Table.Format that
 * key and one (name, value) pair per parameter, in declaration order. Unlike the other part of the
 * class, every parameter is declared object?, so callers may pass null without a nullability
 * warning. There is no state here; every read performs a fresh lookup.
 */
namespace VelreVan.Strings;

/// <summary>
/// Strings for the desktop phone, looked up in <see cref="Table"/> and referenced as
/// <c>PhoneStrings.&lt;Key&gt;</c>.
/// </summary>
public static partial class PhoneStrings
{
    /// <summary>
    /// A fix text. After it, the ChkProb keys alternate: a problem key, then the same key with Fix
    /// appended. Adding a problem means adding both keys to the table, and a typo in either literal
    /// compiles but fails only at lookup.
    /// </summary>
    public static string ChkProbVendorBackgroundWindowBlockedFix => Table.Get("ChkProbVendorBackgroundWindowBlockedFix");
    public static string ChkProbVendorLockscreenUnverified => Table.Get("ChkProbVendorLockscreenUnverified");
    public static string ChkProbVendorLockscreenUnverifiedFix => Table.Get("ChkProbVendorLockscreenUnverifiedFix");
    public static string ChkProbLockscreenSelftestFailed => Table.Get("ChkProbLockscreenSelftestFailed");
    public static string ChkProbLockscreenSelftestFailedFix => Table.Get("ChkProbLockscreenSelftestFailedFix");
    /// <summary>
    /// The battery, background, standby and data-saver entries are separate problem/fix pairs, each
    /// fetched by its own key.
    /// </summary>
    public static string ChkProbBatteryOptimized => Table.Get("ChkProbBatteryOptimized");
    public static string ChkProbBatteryOptimizedFix => Table.Get("ChkProbBatteryOptimizedFix");
    public static string ChkProbBgRestricted => Table.Get("ChkProbBgRestricted");
    public static string ChkProbBgRestrictedFix => Table.Get("ChkProbBgRestrictedFix");
    public static string ChkProbStandbyRestricted => Table.Get("ChkProbStandbyRestricted");
    public static string ChkProbStandbyRestrictedFix => Table.Get("ChkProbStandbyRestrictedFix");
    public static string ChkProbDataSaverOn => Table.Get("ChkProbDataSaverOn");
    public static string ChkProbDataSaverOnFix => Table.Get("ChkProbDataSaverOnFix");
    public static string ChkProbTelecomAccountDisabled => Table.Get("ChkProbTelecomAccountDisabled");
    public static string ChkProbTelecomAccountDisabledFix => Table.Get("ChkProbTelecomAccountDisabledFix");
    public static string ChkProbDndActive => Table.Get("ChkProbDndActive");
    public static string ChkProbDndActiveFix => Table.Get("ChkProbDndActiveFix");
    /// <summary>
    /// The ChkProbIos pairs follow the same problem/fix pattern as the rest. The prefix is part of
    /// the key text only; nothing here picks keys by platform.
    /// </summary>
    public static string ChkProbIosBgRefreshOff => Table.Get("ChkProbIosBgRefreshOff");
    public static string ChkProbIosBgRefreshOffFix => Table.Get("ChkProbIosBgRefreshOffFix");
    public static string ChkProbIosLowPower => Table.Get("ChkProbIosLowPower");
    public static string ChkProbIosLowPowerFix => Table.Get("ChkProbIosLowPowerFix");
    public static string ChkProbIosCellularDataOff => Table.Get("ChkProbIosCellularDataOff");
    public static string ChkProbIosCellularDataOffFix => Table.Get("ChkProbIosCellularDataOffFix");
    public static string ChkProbVoipPushMissing => Table.Get("ChkProbVoipPushMissing");
    public static string ChkProbVoipPushMissingFix => Table.Get("ChkProbVoipPushMissingFix");
    public static string ChkProbPushTokenMissing => Table.Get("ChkProbPushTokenMissing");
    public static string ChkProbPushTokenMissingFix => Table.Get("ChkProbPushTokenMissingFix");
    public static string ChkProbPushNotDelivered => Table.Get("ChkProbPushNotDelivered");
    public static string ChkProbPushNotDeliveredFix => Table.Get("ChkProbPushNotDeliveredFix");
    /// <summary>
    /// The network-path pairs run from NoNetwork through TlsHandshakeFail. Every entry is a plain
    /// Get, so none of these texts can carry a runtime value such as an address or error code.
    /// </summary>
    public static string ChkProbNoNetwork => Table.Get("ChkProbNoNetwork");
    public static string ChkProbNoNetworkFix => Table.Get("ChkProbNoNetworkFix");
    public static string ChkProbCaptivePortal => Table.Get("ChkProbCaptivePortal");
    public static string ChkProbCaptivePortalFix => Table.Get("ChkProbCaptivePortalFix");
    public static string ChkProbDnsFail => Table.Get("ChkProbDnsFail");
    public static string ChkProbDnsFailFix => Table.Get("ChkProbDnsFailFix");
    public static string ChkProbPbxTcpUnreachable => Table.Get("ChkProbPbxTcpUnreachable");
    public static string ChkProbPbxTcpUnreachableFix => Table.Get("ChkProbPbxTcpUnreachableFix");
    public static string ChkProbTlsPinMismatch => Table.Get("ChkProbTlsPinMismatch");
    public static string ChkProbTlsPinMismatchFix => Table.Get("ChkProbTlsPinMismatchFix");
    public static string ChkProbTlsHandshakeFail => Table.Get("ChkProbTlsHandshakeFail");
    public static string ChkProbTlsHandshakeFailFix => Table.Get("ChkProbTlsHandshakeFailFix");
    /// <summary>
    /// ClockSkew, the SIP and register pairs, and HighRtt/PacketLoss are fixed texts; the measured
    /// values behind them are not passed in here.
    /// </summary>
    public static string ChkProbClockSkew => Table.Get("ChkProbClockSkew");
    public static string ChkProbClockSkewFix => Table.Get("ChkProbClockSkewFix");
    public static string ChkProbSipAuthFailed => Table.Get("ChkProbSipAuthFailed");
    public static string ChkProbSipAuthFailedFix => Table.Get("ChkProbSipAuthFailedFix");
    public static string ChkProbRegisterTimeout => Table.Get("ChkProbRegisterTimeout");
    public static string ChkProbRegisterTimeoutFix => Table.Get("ChkProbRegisterTimeoutFix");
    public static string ChkProbRegisterRejected => Table.Get("ChkProbRegisterRejected");
    public static string ChkProbRegisterRejectedFix => Table.Get("ChkProbRegisterRejectedFix");
    public static string ChkProbHighRtt => Table.Get("ChkProbHighRtt");
    public static string ChkProbHighRttFix => Table.Get("ChkProbHighRttFix");
    public static string ChkProbPacketLoss => Table.Get("ChkProbPacketLoss");
    public static string ChkProbPacketLossFix => Table.Get("ChkProbPacketLossFix");
    public static string ChkProbTurnUnreachable => Table.Get("ChkProbTurnUnreachable");
    public static string ChkProbTurnUnreachableFix => Table.Get("ChkProbTurnUnreachableFix");
    public static string ChkProbSymmetricNat => Table.Get("ChkProbSymmetricNat");
    public static string ChkProbSymmetricNatFix => Table.Get("ChkProbSymmetricNatFix");
    /// <summary>
    /// ChkProbVpnActive and ChkProbVpnDetected further down are different keys with their own fix
    /// keys, so each can carry its own wording.
    /// </summary>
    public static string ChkProbVpnActive => Table.Get("ChkProbVpnActive");
    public static string ChkProbVpnActiveFix => Table.Get("ChkProbVpnActiveFix");
    public static string ChkProbAppOutdated => Table.Get("ChkProbAppOutdated");
    public static string ChkProbAppOutdatedFix => Table.Get("ChkProbAppOutdatedFix");
    /// <summary>
    /// The Pbx pairs and ChkProbNotInRingPlan are further independent problem/fix keys in the same
    /// alternating layout.
    /// </summary>
    public static string ChkProbPbxOffline => Table.Get("ChkProbPbxOffline");
    public static string ChkProbPbxOfflineFix => Table.Get("ChkProbPbxOfflineFix");
    public static string ChkProbConnectionDisabled => Table.Get("ChkProbConnectionDisabled");
    public static string ChkProbConnectionDisabledFix => Table.Get("ChkProbConnectionDisabledFix");
    public static string ChkProbNotInRingPlan => Table.Get("ChkProbNotInRingPlan");
    public static string ChkProbNotInRingPlanFix => Table.Get("ChkProbNotInRingPlanFix");
    public static string ChkProbPhoneSaysRegisteredPbxNot => Table.Get("ChkProbPhoneSaysRegisteredPbxNot");
    public static string ChkProbPhoneSaysRegisteredPbxNotFix => Table.Get("ChkProbPhoneSaysRegisteredPbxNotFix");
    public static string ChkProbPbxRegisteredPhoneNot => Table.Get("ChkProbPbxRegisteredPhoneNot");
    public static string ChkProbPbxRegisteredPhoneNotFix => Table.Get("ChkProbPbxRegisteredPhoneNotFix");
    public static string ChkProbPublicIpMismatch => Table.Get("ChkProbPublicIpMismatch");
    public static string ChkProbPublicIpMismatchFix => Table.Get("ChkProbPublicIpMismatchFix");
    public static string ChkProbPbxRejectedAccess => Table.Get("ChkProbPbxRejectedAccess");
    public static string ChkProbPbxRejectedAccessFix => Table.Get("ChkProbPbxRejectedAccessFix");
    public static string ChkProbPbxIpBlocked => Table.Get("ChkProbPbxIpBlocked");
    public static string ChkProbPbxIpBlockedFix => Table.Get("ChkProbPbxIpBlockedFix");
    public static string ChkProbRegistrationFlapping => Table.Get("ChkProbRegistrationFlapping");
    public static string ChkProbRegistrationFlappingFix => Table.Get("ChkProbRegistrationFlappingFix");
    /// <summary>
    /// ReportStale and RegGaps pairs keep the same problem-then-Fix order as the rest of the block.
    /// </summary>
    public static string ChkProbReportStale => Table.Get("ChkProbReportStale");
    public static string ChkProbReportStaleFix => Table.Get("ChkProbReportStaleFix");
    public static string ChkProbRegGaps => Table.Get("ChkProbRegGaps");
    public static string ChkProbRegGapsFix => Table.Get("ChkProbRegGapsFix");
    public static string ChkProbVpnDetected => Table.Get("ChkProbVpnDetected");
    public static string ChkProbVpnDetectedFix => Table.Get("ChkProbVpnDetectedFix");
    public static string ChkProbPushWakeOff => Table.Get("ChkProbPushWakeOff");
    public static string ChkProbPushWakeOffFix => Table.Get("ChkProbPushWakeOffFix");
    public static string ChkProbNatUdpUnreachable => Table.Get("ChkProbNatUdpUnreachable");
    public static string ChkProbNatUdpUnreachableFix => Table.Get("ChkProbNatUdpUnreachableFix");
    public static string ChkProbSipAlgSuspected => Table.Get("ChkProbSipAlgSuspected");
    public static string ChkProbSipAlgSuspectedFix => Table.Get("ChkProbSipAlgSuspectedFix");
    /// <summary>
    /// The power, process and memory pairs (VendorPowerKiller through LowMemoryKills) are ordinary
    /// lookups like the rest.
    /// </summary>
    public static string ChkProbVendorPowerKiller => Table.Get("ChkProbVendorPowerKiller");
    public static string ChkProbVendorPowerKillerFix => Table.Get("ChkProbVendorPowerKillerFix");
    public static string ChkProbFgsStartBlocked => Table.Get("ChkProbFgsStartBlocked");
    public static string ChkProbFgsStartBlockedFix => Table.Get("ChkProbFgsStartBlockedFix");
    public static string ChkProbProcessFrozen => Table.Get("ChkProbProcessFrozen");
    public static string ChkProbProcessFrozenFix => Table.Get("ChkProbProcessFrozenFix");
    public static string ChkProbLowMemoryKills => Table.Get("ChkProbLowMemoryKills");
    public static string ChkProbLowMemoryKillsFix => Table.Get("ChkProbLowMemoryKillsFix");
    /// <summary>
    /// The audio direction pairs come in opposites: NoAudioToPhone/NoAudioFromPhone and, below,
    /// LossDownlink/LossUplink. Each direction has its own problem and fix key.
    /// </summary>
    public static string ChkProbNoAudioToPhone => Table.Get("ChkProbNoAudioToPhone");
    public static string ChkProbNoAudioToPhoneFix => Table.Get("ChkProbNoAudioToPhoneFix");
    public static string ChkProbNoAudioFromPhone => Table.Get("ChkProbNoAudioFromPhone");
    public static string ChkProbNoAudioFromPhoneFix => Table.Get("ChkProbNoAudioFromPhoneFix");
    public static string ChkProbMicSilencedBySystem => Table.Get("ChkProbMicSilencedBySystem");
    public static string ChkProbMicSilencedBySystemFix => Table.Get("ChkProbMicSilencedBySystemFix");
    public static string ChkProbIceFailed => Table.Get("ChkProbIceFailed");
    public static string ChkProbIceFailedFix => Table.Get("ChkProbIceFailedFix");
    public static string ChkProbLossDownlink => Table.Get("ChkProbLossDownlink");
    public static string ChkProbLossDownlinkFix => Table.Get("ChkProbLossDownlinkFix");
    public static string ChkProbLossUplink => Table.Get("ChkProbLossUplink");
    public static string ChkProbLossUplinkFix => Table.Get("ChkProbLossUplinkFix");
    /// <summary>
    /// WakeLate and WakeMissed are separate pairs, as are the relay, TURN and fallback pairs that
    /// follow.
    /// </summary>
    public static string ChkProbWakeLate => Table.Get("ChkProbWakeLate");
    public static string ChkProbWakeLateFix => Table.Get("ChkProbWakeLateFix");
    public static string ChkProbWakeMissed => Table.Get("ChkProbWakeMissed");
    public static string ChkProbWakeMissedFix => Table.Get("ChkProbWakeMissedFix");
    public static string ChkProbRelayMediaBlocked => Table.Get("ChkProbRelayMediaBlocked");
    public static string ChkProbRelayMediaBlockedFix => Table.Get("ChkProbRelayMediaBlockedFix");
    public static string ChkProbSignalingViaRelay => Table.Get("ChkProbSignalingViaRelay");
    public static string ChkProbSignalingViaRelayFix => Table.Get("ChkProbSignalingViaRelayFix");
    public static string ChkProbMediaViaTurn => Table.Get("ChkProbMediaViaTurn");
    public static string ChkProbMediaViaTurnFix => Table.Get("ChkProbMediaViaTurnFix");
    public static string ChkProbSignalingFallbackFailed => Table.Get("ChkProbSignalingFallbackFailed");
    public static string ChkProbSignalingFallbackFailedFix => Table.Get("ChkProbSignalingFallbackFailedFix");
    public static string ChkProbMediaFallbackFailed => Table.Get("ChkProbMediaFallbackFailed");
    public static string ChkProbMediaFallbackFailedFix => Table.Get("ChkProbMediaFallbackFailedFix");
    /// <summary>
    /// The VoiceFx pairs end the ChkProb block; like every pair in it, each takes no argument.
    /// </summary>
    public static string ChkProbVoiceFxOverload => Table.Get("ChkProbVoiceFxOverload");
    public static string ChkProbVoiceFxOverloadFix => Table.Get("ChkProbVoiceFxOverloadFix");
    public static string ChkProbVoiceFxModelMissing => Table.Get("ChkProbVoiceFxModelMissing");
    public static string ChkProbVoiceFxModelMissingFix => Table.Get("ChkProbVoiceFxModelMissingFix");
    public static string ChkProbVoiceFxPlanStale => Table.Get("ChkProbVoiceFxPlanStale");
    public static string ChkProbVoiceFxPlanStaleFix => Table.Get("ChkProbVoiceFxPlanStaleFix");
    public static string ChkProbVoiceFxProcessorDown => Table.Get("ChkProbVoiceFxProcessorDown");
    public static string ChkProbVoiceFxProcessorDownFix => Table.Get("ChkProbVoiceFxProcessorDownFix");
    public static string ChkProbVoiceFxProcessorSlow => Table.Get("ChkProbVoiceFxProcessorSlow");
    public static string ChkProbVoiceFxProcessorSlowFix => Table.Get("ChkProbVoiceFxProcessorSlowFix");
    /// <summary>
    /// The test-call texts start here. Several results come as a formatted message plus a separate
    /// fixed Hint key, so showing both takes two lookups.
    /// </summary>
    public static string ChkCallTestTitle => Table.Get("ChkCallTestTitle");
    public static string ChkCallTestNoReg => Table.Get("ChkCallTestNoReg");
    public static string ChkCallTestBusy => Table.Get("ChkCallTestBusy");
    /// <summary>
    /// Passes two pairs, "code" then "sec". Both are object?, so a missing code or duration can be
    /// passed as null; what Table.Format does with null is up to Table.
    /// </summary>
    public static string ChkCallTestNoConnect(object? code, object? sec) => Table.Format("ChkCallTestNoConnect", ("code", code), ("sec", sec));
    public static string ChkCallTestNoConnectHint => Table.Get("ChkCallTestNoConnectHint");
    /// <summary>
    /// Each of these result messages passes a single value under the name "info". The Hint keys
    /// after them take nothing.
    /// </summary>
    public static string ChkCallTestInterrupted(object? info) => Table.Format("ChkCallTestInterrupted", ("info", info));
    public static string ChkCallTestNoAudio(object? info) => Table.Format("ChkCallTestNoAudio", ("info", info));
    public static string ChkCallTestNoAudioHint => Table.Get("ChkCallTestNoAudioHint");
    public static string ChkCallTestOneWayRx(object? info) => Table.Format("ChkCallTestOneWayRx", ("info", info));
    public static string ChkCallTestOneWayRxHint => Table.Get("ChkCallTestOneWayRxHint");
    public static string ChkCallTestOneWayTx(object? info) => Table.Format("ChkCallTestOneWayTx", ("info", info));
    public static string ChkCallTestOneWayTxHint => Table.Get("ChkCallTestOneWayTxHint");
    public static string ChkCallTestPoor(object? info) => Table.Format("ChkCallTestPoor", ("info", info));
    public static string ChkCallTestPoorHint => Table.Get("ChkCallTestPoorHint");
    public static string ChkCallTestOk(object? info) => Table.Format("ChkCallTestOk", ("info", info));
    /// <summary>
    /// The metric texts pass their numbers under names such as "sec", "ms", "lossIn", "lossOut",
    /// "peak", "level", "mos", "received" and "sent". The numbers arrive already measured, and no
    /// unit conversion happens here.
    /// </summary>
    public static string ChkCallTestSeconds(object? sec) => Table.Format("ChkCallTestSeconds", ("sec", sec));
    /// <summary>
    /// Three pairs in parameter order: "lossIn", "lossOut", "peak".
    /// </summary>
    public static string ChkCallTestLoss(object? lossIn, object? lossOut, object? peak) => Table.Format("ChkCallTestLoss", ("lossIn", lossIn), ("lossOut", lossOut), ("peak", peak));
    public static string ChkCallTestJitter(object? ms) => Table.Format("ChkCallTestJitter", ("ms", ms));
    public static string ChkCallTestDelay(object? ms) => Table.Format("ChkCallTestDelay", ("ms", ms));
    /// <summary>
    /// Uses the same "level" and "mos" names as CqGaugeA11y, but under a different key, so the two
    /// texts are translated separately.
    /// </summary>
    public static string ChkCallTestQuality(object? level, object? mos) => Table.Format("ChkCallTestQuality", ("level", level), ("mos", mos));
    public static string ChkCallTestEcho(object? received, object? sent) => Table.Format("ChkCallTestEcho", ("received", received), ("sent", sent));
    /// <summary>
    /// The Tr keys are fixed status texts, apart from TrExpiredDays below.
    /// </summary>
    public static string TrRunning => Table.Get("TrRunning");
    public static string TrRefresh => Table.Get("TrRefresh");
    public static string TrNone => Table.Get("TrNone");
    public static string TrStart => Table.Get("TrStart");
    public static string TrStartAgain => Table.Get("TrStartAgain");
    public static string TrFailed => Table.Get("TrFailed");
    public static string TrFailedBudget => Table.Get("TrFailedBudget");
    public static string TrExpired => Table.Get("TrExpired");
    /// <summary>
    /// Passes the day count as "days". Zero or null is forwarded unchanged.
    /// </summary>
    public static string TrExpiredDays(object? days) => Table.Format("TrExpiredDays", ("days", days));
    public static string TrNoAccess => Table.Get("TrNoAccess");
    public static string TrNoAccessShare => Table.Get("TrNoAccessShare");
    public static string TrNoAccessDenied => Table.Get("TrNoAccessDenied");
    public static string TrLoadFailed => Table.Get("TrLoadFailed");
    public static string TrNeedsInternet => Table.Get("TrNeedsInternet");
    public static string TrNoAudio => Table.Get("TrNoAudio");
    public static string TrStartFailed => Table.Get("TrStartFailed");
    public static string TrSummaryFailed => Table.Get("TrSummaryFailed");
    public static string TrSummaryExpired => Table.Get("TrSummaryExpired");
    public static string TrSearch => Table.Get("TrSearch");
    public static string TrNoMatches => Table.Get("TrNoMatches");
    public static string TrEmpty => Table.Get("TrEmpty");
    /// <summary>
    /// CqEstimate and CqEstimateLoss are separate keys, so a caller chooses the loss-bearing
    /// variant explicitly; CqEstimateLoss passes "score" then "loss".
    /// </summary>
    public static string CqEstimate(object? score) => Table.Format("CqEstimate", ("score", score));
    public static string CqEstimateLoss(object? score, object? loss) => Table.Format("CqEstimateLoss", ("score", score), ("loss", loss));
    public static string CqNoAudioIn => Table.Get("CqNoAudioIn");
    public static string CqMicSilent => Table.Get("CqMicSilent");
    public static string CqMicSilenced => Table.Get("CqMicSilenced");
    /// <summary>
    /// The Log keys follow. Only LogTransferredTo, LogCallerHungUp and LogAttempts take a value.
    /// </summary>
    public static string LogYouAnswered => Table.Get("LogYouAnswered");
    public static string LogDurationHint => Table.Get("LogDurationHint");
    public static string LogTransferredTo(object? name) => Table.Format("LogTransferredTo", ("name", name));
    public static string LogPhoneOffline => Table.Get("LogPhoneOffline");
    public static string LogBusyNotOffered => Table.Get("LogBusyNotOffered");
    public static string LogNotReached => Table.Get("LogNotReached");
    public static string LogDnd => Table.Get("LogDnd");
    public static string LogCallerHungUp(object? time) => Table.Format("LogCallerHungUp", ("time", time));
    /// <summary>
    /// LogAttempts formats the count as "n", and LogAttemptsShow and LogAttemptsHide are the fixed
    /// labels next to it.
    /// </summary>
    public static string LogAttempts(object? n) => Table.Format("LogAttempts", ("n", n));
    public static string LogAttemptsShow => Table.Get("LogAttemptsShow");
    public static string LogAttemptsHide => Table.Get("LogAttemptsHide");
    public static string LogCallLoading => Table.Get("LogCallLoading");
    public static string LogCallNotInPbx => Table.Get("LogCallNotInPbx");
    public static string LogCallLive => Table.Get("LogCallLive");
    /// <summary>
    /// TrOwnTranscript, TrOwnOff and TrOwnNone are distinct keys from the Tr group above.
    /// </summary>
    public static string TrOwnTranscript => Table.Get("TrOwnTranscript");
    public static string TrOwnOff => Table.Get("TrOwnOff");
    public static string TrOwnNone => Table.Get("TrOwnNone");
    /// <summary>
    /// The Rpt keys come in two groups, Pbx and Remote. Only RptRemoteCheck and RptRemoteLog take a
    /// value, each as "time".
    /// </summary>
    public static string RptPbxTitle => Table.Get("RptPbxTitle");
    public static string RptPbxOk => Table.Get("RptPbxOk");
    public static string RptRemoteTitle => Table.Get("RptRemoteTitle");
    public static string RptRemoteNone => Table.Get("RptRemoteNone");
    public static string RptRemoteCheck(object? time) => Table.Format("RptRemoteCheck", ("time", time));
    public static string RptRemoteLog(object? time) => Table.Format("RptRemoteLog", ("time", time));
    public static string RptRemoteRunning => Table.Get("RptRemoteRunning");
    public static string RptRemoteSent => Table.Get("RptRemoteSent");
    public static string RptRemoteFailed => Table.Get("RptRemoteFailed");
    public static string RptRemoteNote => Table.Get("RptRemoteNote");
    /// <summary>
    /// Five quality labels from CqExcellent to CqBad. Mapping a score to one of them happens in the
    /// callers, since these members only return text.
    /// </summary>
    public static string CqTitle => Table.Get("CqTitle");
    public static string CqExcellent => Table.Get("CqExcellent");
    public static string CqGood => Table.Get("CqGood");
    public static string CqFair => Table.Get("CqFair");
    public static string CqPoor => Table.Get("CqPoor");
    public static string CqBad => Table.Get("CqBad");
    /// <summary>
    /// Passes the score as "mos". CqGaugeA11y passes "level" then "mos".
    /// </summary>
    public static string CqScore(object? mos) => Table.Format("CqScore", ("mos", mos));
    public static string CqGaugeA11y(object? level, object? mos) => Table.Format("CqGaugeA11y", ("level", level), ("mos", mos));
    /// <summary>
    /// CqFromCall and CqFromCheck both pass "time" but use different keys, so the caller picks the
    /// text by the source of the measurement.
    /// </summary>
    public static string CqFromCall(object? time) => Table.Format("CqFromCall", ("time", time));
    public static string CqFromCheck(object? time) => Table.Format("CqFromCheck", ("time", time));
    public static string CqNone => Table.Get("CqNone");
    public static string CqMeasure => Table.Get("CqMeasure");
    public static string CqMeasuring => Table.Get("CqMeasuring");
    public static string CqLoopSection => Table.Get("CqLoopSection");
    public static string CqLoopDelay => Table.Get("CqLoopDelay");
    /// <summary>
    /// Three pairs in order: "ms", "min", "max". No check here that min is at most max.
    /// </summary>
    public static string CqDelayRange(object? ms, object? min, object? max) => Table.Format("CqDelayRange", ("ms", ms), ("min", min), ("max", max));
    /// <summary>
    /// CqMs, CqPct and CqDb each wrap one number passed as "n"; the unit lives in the translated
    /// text, not in code.
    /// </summary>
    public static string CqMs(object? n) => Table.Format("CqMs", ("n", n));
    public static string CqPct(object? n) => Table.Format("CqPct", ("n", n));
    public static string CqDb(object? n) => Table.Format("CqDb", ("n", n));
    public static string CqDelayJitter => Table.Get("CqDelayJitter");
    public static string CqOneWay => Table.Get("CqOneWay");
    public static string CqReturned => Table.Get("CqReturned");
    /// <summary>
    /// Passes "got" then "sent", for example 48 and 50. Nothing here guards against got exceeding
    /// sent or sent being zero.
    /// </summary>
    public static string CqOfN(object? got, object? sent) => Table.Format("CqOfN", ("got", got), ("sent", sent));
    /// <summary>
    /// The remaining Cq keys are fixed labels through CqCheckSection; none takes an argument.
    /// </summary>
    public static string CqClarity => Table.Get("CqClarity");
    public static string CqSnr => Table.Get("CqSnr");
    public static string CqLossIn => Table.Get("CqLossIn");
    public static string CqLossOut => Table.Get("CqLossOut");
    public static string CqJitter => Table.Get("CqJitter");
    public static string CqRtt => Table.Get("CqRtt");
    public static string CqJitterBuffer => Table.Get("CqJitterBuffer");
    public static string CqCodecPath => Table.Get("CqCodecPath");
    public static string CqNoEcho => Table.Get("CqNoEcho");
    public static string CqNoSound => Table.Get("CqNoSound");
    public static string CqCheckSection => Table.Get("CqCheckSection");
}
