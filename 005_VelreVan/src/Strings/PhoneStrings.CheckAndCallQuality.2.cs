/*
 * Maps fixed lookup keys to display text by forwarding every member to Table. Each read-only
 * property passes its key literal to Table.Get, and each method passes a key plus named
 * (placeholder, value) tuples to Table.Format. Nothing is cached or stored in the class, so the
 * text a caller receives is whatever Table produces at the moment of that read or call. Key
 * literals are spelled exactly like their member names. Most problem keys come in pairs, where the
 * second key is the first with Fix appended. The members fall into groups by prefix: Chk, Tr, Cq,
 * Log and Rpt.
 */
using Garvora.UI.Localization;

namespace VelreVan.Strings;

public static partial class PhoneStrings
{
    /// <summary>
    /// The key is a separate string literal, not nameof, so renaming this property by refactoring
    /// leaves the lookup key unchanged, while editing the literal alone changes which table entry
    /// is read.
    /// </summary>
    public static string ChkProbVendorBackgroundWindowBlockedFix
        => Table.Get("ChkProbVendorBackgroundWindowBlockedFix");

    /// <summary>
    /// Expression-bodied getter with no backing field: every access calls Table.Get again, so a
    /// caller holding the returned string keeps the old value, while re-reading the property
    /// performs a new lookup.
    /// </summary>
    public static string ChkProbVendorLockscreenUnverified
        => Table.Get("ChkProbVendorLockscreenUnverified");

    /// <summary>
    /// Second half of a pair: the key repeats the problem key with Fix appended, so adding a new
    /// problem means adding both literals to the table and keeping their spelling in step.
    /// </summary>
    public static string ChkProbVendorLockscreenUnverifiedFix
        => Table.Get("ChkProbVendorLockscreenUnverifiedFix");

    public static string ChkProbLockscreenSelftestFailed
        => Table.Get("ChkProbLockscreenSelftestFailed");

    public static string ChkProbLockscreenSelftestFailedFix
        => Table.Get("ChkProbLockscreenSelftestFailedFix");

    /// <summary>
    /// Battery, background and standby keys follow the same pattern; this class does not decide
    /// which of them applies, it only supplies the text for whichever key is read.
    /// </summary>
    public static string ChkProbBatteryOptimized
        => Table.Get("ChkProbBatteryOptimized");

    public static string ChkProbBatteryOptimizedFix
        => Table.Get("ChkProbBatteryOptimizedFix");

    public static string ChkProbBgRestricted
        => Table.Get("ChkProbBgRestricted");

    public static string ChkProbBgRestrictedFix
        => Table.Get("ChkProbBgRestrictedFix");

    public static string ChkProbStandbyRestricted
        => Table.Get("ChkProbStandbyRestricted");

    public static string ChkProbStandbyRestrictedFix
        => Table.Get("ChkProbStandbyRestrictedFix");

    /// <summary>
    /// Nothing here inspects device state: reading ChkProbDataSaverOn runs no check, it only
    /// returns the table text stored under that key.
    /// </summary>
    public static string ChkProbDataSaverOn
        => Table.Get("ChkProbDataSaverOn");

    public static string ChkProbDataSaverOnFix
        => Table.Get("ChkProbDataSaverOnFix");

    public static string ChkProbTelecomAccountDisabled
        => Table.Get("ChkProbTelecomAccountDisabled");

    public static string ChkProbTelecomAccountDisabledFix
        => Table.Get("ChkProbTelecomAccountDisabledFix");

    public static string ChkProbDndActive
        => Table.Get("ChkProbDndActive");

    public static string ChkProbDndActiveFix
        => Table.Get("ChkProbDndActiveFix");

    /// <summary>
    /// Keys containing Ios are exposed unconditionally; no platform check guards them in this
    /// class, so nothing here chooses the right pair for a platform.
    /// </summary>
    public static string ChkProbIosBgRefreshOff
        => Table.Get("ChkProbIosBgRefreshOff");

    public static string ChkProbIosBgRefreshOffFix
        => Table.Get("ChkProbIosBgRefreshOffFix");

    public static string ChkProbIosLowPower
        => Table.Get("ChkProbIosLowPower");

    public static string ChkProbIosLowPowerFix
        => Table.Get("ChkProbIosLowPowerFix");

    public static string ChkProbIosCellularDataOff
        => Table.Get("ChkProbIosCellularDataOff");

    public static string ChkProbIosCellularDataOffFix
        => Table.Get("ChkProbIosCellularDataOffFix");

    /// <summary>
    /// Push-related pairs start here; as with every property, the getter returns text only and
    /// carries no flag that could tell whether push is configured.
    /// </summary>
    public static string ChkProbVoipPushMissing
        => Table.Get("ChkProbVoipPushMissing");

    public static string ChkProbVoipPushMissingFix
        => Table.Get("ChkProbVoipPushMissingFix");

    public static string ChkProbPushTokenMissing
        => Table.Get("ChkProbPushTokenMissing");

    public static string ChkProbPushTokenMissingFix
        => Table.Get("ChkProbPushTokenMissingFix");

    public static string ChkProbPushNotDelivered
        => Table.Get("ChkProbPushNotDelivered");

    public static string ChkProbPushNotDeliveredFix
        => Table.Get("ChkProbPushNotDeliveredFix");

    /// <summary>
    /// Network reachability pairs: each problem key and its Fix partner are looked up
    /// independently, so both must exist in the table for both getters to find text.
    /// </summary>
    public static string ChkProbNoNetwork
        => Table.Get("ChkProbNoNetwork");

    public static string ChkProbNoNetworkFix
        => Table.Get("ChkProbNoNetworkFix");

    public static string ChkProbCaptivePortal
        => Table.Get("ChkProbCaptivePortal");

    public static string ChkProbCaptivePortalFix
        => Table.Get("ChkProbCaptivePortalFix");

    public static string ChkProbDnsFail
        => Table.Get("ChkProbDnsFail");

    public static string ChkProbDnsFailFix
        => Table.Get("ChkProbDnsFailFix");

    /// <summary>
    /// PBX and TLS entries follow; each Fix key is reached only through its own property, and no
    /// method here builds a Fix key from a base key at runtime.
    /// </summary>
    public static string ChkProbPbxTcpUnreachable
        => Table.Get("ChkProbPbxTcpUnreachable");

    public static string ChkProbPbxTcpUnreachableFix
        => Table.Get("ChkProbPbxTcpUnreachableFix");

    public static string ChkProbTlsPinMismatch
        => Table.Get("ChkProbTlsPinMismatch");

    public static string ChkProbTlsPinMismatchFix
        => Table.Get("ChkProbTlsPinMismatchFix");

    public static string ChkProbTlsHandshakeFail
        => Table.Get("ChkProbTlsHandshakeFail");

    public static string ChkProbTlsHandshakeFailFix
        => Table.Get("ChkProbTlsHandshakeFailFix");

    public static string ChkProbClockSkew
        => Table.Get("ChkProbClockSkew");

    public static string ChkProbClockSkewFix
        => Table.Get("ChkProbClockSkewFix");

    /// <summary>
    /// Registration outcome pairs; the key literal matches the property name character for
    /// character, so a text search for either finds the same line.
    /// </summary>
    public static string ChkProbSipAuthFailed
        => Table.Get("ChkProbSipAuthFailed");

    public static string ChkProbSipAuthFailedFix
        => Table.Get("ChkProbSipAuthFailedFix");

    public static string ChkProbRegisterTimeout
        => Table.Get("ChkProbRegisterTimeout");

    public static string ChkProbRegisterTimeoutFix
        => Table.Get("ChkProbRegisterTimeoutFix");

    public static string ChkProbRegisterRejected
        => Table.Get("ChkProbRegisterRejected");

    public static string ChkProbRegisterRejectedFix
        => Table.Get("ChkProbRegisterRejectedFix");

    /// <summary>
    /// Link quality text is fixed here; any measured value such as a round-trip time can only be
    /// inserted through the Format-based methods further down, not through these getters.
    /// </summary>
    public static string ChkProbHighRtt
        => Table.Get("ChkProbHighRtt");

    public static string ChkProbHighRttFix
        => Table.Get("ChkProbHighRttFix");

    public static string ChkProbPacketLoss
        => Table.Get("ChkProbPacketLoss");

    public static string ChkProbPacketLossFix
        => Table.Get("ChkProbPacketLossFix");

    public static string ChkProbTurnUnreachable
        => Table.Get("ChkProbTurnUnreachable");

    public static string ChkProbTurnUnreachableFix
        => Table.Get("ChkProbTurnUnreachableFix");

    public static string ChkProbSymmetricNat
        => Table.Get("ChkProbSymmetricNat");

    public static string ChkProbSymmetricNatFix
        => Table.Get("ChkProbSymmetricNatFix");

    public static string ChkProbVpnActive
        => Table.Get("ChkProbVpnActive");

    public static string ChkProbVpnActiveFix
        => Table.Get("ChkProbVpnActiveFix");

    public static string ChkProbAppOutdated
        => Table.Get("ChkProbAppOutdated");

    public static string ChkProbAppOutdatedFix
        => Table.Get("ChkProbAppOutdatedFix");

    public static string ChkProbPbxOffline
        => Table.Get("ChkProbPbxOffline");

    public static string ChkProbPbxOfflineFix
        => Table.Get("ChkProbPbxOfflineFix");

    public static string ChkProbConnectionDisabled
        => Table.Get("ChkProbConnectionDisabled");

    public static string ChkProbConnectionDisabledFix
        => Table.Get("ChkProbConnectionDisabledFix");

    public static string ChkProbNotInRingPlan
        => Table.Get("ChkProbNotInRingPlan");

    public static string ChkProbNotInRingPlanFix
        => Table.Get("ChkProbNotInRingPlanFix");

    public static string ChkProbPhoneSaysRegisteredPbxNot
        => Table.Get("ChkProbPhoneSaysRegisteredPbxNot");

    public static string ChkProbPhoneSaysRegisteredPbxNotFix
        => Table.Get("ChkProbPhoneSaysRegisteredPbxNotFix");

    public static string ChkProbPbxRegisteredPhoneNot
        => Table.Get("ChkProbPbxRegisteredPhoneNot");

    public static string ChkProbPbxRegisteredPhoneNotFix
        => Table.Get("ChkProbPbxRegisteredPhoneNotFix");

    public static string ChkProbPublicIpMismatch
        => Table.Get("ChkProbPublicIpMismatch");

    public static string ChkProbPublicIpMismatchFix
        => Table.Get("ChkProbPublicIpMismatchFix");

    public static string ChkProbPbxRejectedAccess
        => Table.Get("ChkProbPbxRejectedAccess");

    public static string ChkProbPbxRejectedAccessFix
        => Table.Get("ChkProbPbxRejectedAccessFix");

    public static string ChkProbPbxIpBlocked
        => Table.Get("ChkProbPbxIpBlocked");

    public static string ChkProbPbxIpBlockedFix
        => Table.Get("ChkProbPbxIpBlockedFix");

    public static string ChkProbRegistrationFlapping
        => Table.Get("ChkProbRegistrationFlapping");

    public static string ChkProbRegistrationFlappingFix
        => Table.Get("ChkProbRegistrationFlappingFix");

    /// <summary>
    /// Report freshness and registration gap texts take no arguments, so any age or count to show
    /// must be composed around the returned string by the caller.
    /// </summary>
    public static string ChkProbReportStale
        => Table.Get("ChkProbReportStale");

    public static string ChkProbReportStaleFix
        => Table.Get("ChkProbReportStaleFix");

    public static string ChkProbRegGaps
        => Table.Get("ChkProbRegGaps");

    public static string ChkProbRegGapsFix
        => Table.Get("ChkProbRegGapsFix");

    /// <summary>
    /// ChkProbVpnDetected is a distinct key from ChkProbVpnActive above; they are looked up
    /// separately, so changing the text of one does not affect the other.
    /// </summary>
    public static string ChkProbVpnDetected
        => Table.Get("ChkProbVpnDetected");

    public static string ChkProbVpnDetectedFix
        => Table.Get("ChkProbVpnDetectedFix");

    public static string ChkProbPushWakeOff
        => Table.Get("ChkProbPushWakeOff");

    public static string ChkProbPushWakeOffFix
        => Table.Get("ChkProbPushWakeOffFix");

    public static string ChkProbNatUdpUnreachable
        => Table.Get("ChkProbNatUdpUnreachable");

    public static string ChkProbNatUdpUnreachableFix
        => Table.Get("ChkProbNatUdpUnreachableFix");

    public static string ChkProbSipAlgSuspected
        => Table.Get("ChkProbSipAlgSuspected");

    public static string ChkProbSipAlgSuspectedFix
        => Table.Get("ChkProbSipAlgSuspectedFix");

    /// <summary>
    /// Process and power-related pairs; Fgs is used as it stands in both the property name and the
    /// key.
    /// </summary>
    public static string ChkProbVendorPowerKiller
        => Table.Get("ChkProbVendorPowerKiller");

    public static string ChkProbVendorPowerKillerFix
        => Table.Get("ChkProbVendorPowerKillerFix");

    public static string ChkProbFgsStartBlocked
        => Table.Get("ChkProbFgsStartBlocked");

    public static string ChkProbFgsStartBlockedFix
        => Table.Get("ChkProbFgsStartBlockedFix");

    public static string ChkProbProcessFrozen
        => Table.Get("ChkProbProcessFrozen");

    public static string ChkProbProcessFrozenFix
        => Table.Get("ChkProbProcessFrozenFix");

    public static string ChkProbLowMemoryKills
        => Table.Get("ChkProbLowMemoryKills");

    public static string ChkProbLowMemoryKillsFix
        => Table.Get("ChkProbLowMemoryKillsFix");

    /// <summary>
    /// Audio direction pairs: ToPhone and FromPhone are separate keys, so each direction's problem
    /// text and Fix text are kept independently in the table.
    /// </summary>
    public static string ChkProbNoAudioToPhone
        => Table.Get("ChkProbNoAudioToPhone");

    public static string ChkProbNoAudioToPhoneFix
        => Table.Get("ChkProbNoAudioToPhoneFix");

    public static string ChkProbNoAudioFromPhone
        => Table.Get("ChkProbNoAudioFromPhone");

    public static string ChkProbNoAudioFromPhoneFix
        => Table.Get("ChkProbNoAudioFromPhoneFix");

    public static string ChkProbMicSilencedBySystem
        => Table.Get("ChkProbMicSilencedBySystem");

    public static string ChkProbMicSilencedBySystemFix
        => Table.Get("ChkProbMicSilencedBySystemFix");

    /// <summary>
    /// Media path pairs for ICE, loss direction, wake timing and relay fallbacks all share the
    /// one-getter-per-key shape.
    /// </summary>
    public static string ChkProbIceFailed
        => Table.Get("ChkProbIceFailed");

    public static string ChkProbIceFailedFix
        => Table.Get("ChkProbIceFailedFix");

    public static string ChkProbLossDownlink
        => Table.Get("ChkProbLossDownlink");

    public static string ChkProbLossDownlinkFix
        => Table.Get("ChkProbLossDownlinkFix");

    public static string ChkProbLossUplink
        => Table.Get("ChkProbLossUplink");

    public static string ChkProbLossUplinkFix
        => Table.Get("ChkProbLossUplinkFix");

    public static string ChkProbWakeLate
        => Table.Get("ChkProbWakeLate");

    public static string ChkProbWakeLateFix
        => Table.Get("ChkProbWakeLateFix");

    public static string ChkProbWakeMissed
        => Table.Get("ChkProbWakeMissed");

    public static string ChkProbWakeMissedFix
        => Table.Get("ChkProbWakeMissedFix");

    public static string ChkProbRelayMediaBlocked
        => Table.Get("ChkProbRelayMediaBlocked");

    public static string ChkProbRelayMediaBlockedFix
        => Table.Get("ChkProbRelayMediaBlockedFix");

    public static string ChkProbSignalingViaRelay
        => Table.Get("ChkProbSignalingViaRelay");

    public static string ChkProbSignalingViaRelayFix
        => Table.Get("ChkProbSignalingViaRelayFix");

    public static string ChkProbMediaViaTurn
        => Table.Get("ChkProbMediaViaTurn");

    public static string ChkProbMediaViaTurnFix
        => Table.Get("ChkProbMediaViaTurnFix");

    public static string ChkProbSignalingFallbackFailed
        => Table.Get("ChkProbSignalingFallbackFailed");

    public static string ChkProbSignalingFallbackFailedFix
        => Table.Get("ChkProbSignalingFallbackFailedFix");

    public static string ChkProbMediaFallbackFailed
        => Table.Get("ChkProbMediaFallbackFailed");

    public static string ChkProbMediaFallbackFailedFix
        => Table.Get("ChkProbMediaFallbackFailedFix");

    /// <summary>
    /// VoiceFx pairs close the problem list; the next group switches to the ChkCallTest prefix and
    /// mixes plain getters with formatting methods.
    /// </summary>
    public static string ChkProbVoiceFxOverload
        => Table.Get("ChkProbVoiceFxOverload");

    public static string ChkProbVoiceFxOverloadFix
        => Table.Get("ChkProbVoiceFxOverloadFix");

    public static string ChkProbVoiceFxModelMissing
        => Table.Get("ChkProbVoiceFxModelMissing");

    public static string ChkProbVoiceFxModelMissingFix
        => Table.Get("ChkProbVoiceFxModelMissingFix");

    public static string ChkProbVoiceFxPlanStale
        => Table.Get("ChkProbVoiceFxPlanStale");

    public static string ChkProbVoiceFxPlanStaleFix
        => Table.Get("ChkProbVoiceFxPlanStaleFix");

    public static string ChkProbVoiceFxProcessorDown
        => Table.Get("ChkProbVoiceFxProcessorDown");

    public static string ChkProbVoiceFxProcessorDownFix
        => Table.Get("ChkProbVoiceFxProcessorDownFix");

    public static string ChkProbVoiceFxProcessorSlow
        => Table.Get("ChkProbVoiceFxProcessorSlow");

    public static string ChkProbVoiceFxProcessorSlowFix
        => Table.Get("ChkProbVoiceFxProcessorSlowFix");

    /// <summary>
    /// Getters without parameters in this group return fixed text; the members with parameters
    /// below go through Table.Format instead of Table.Get.
    /// </summary>
    public static string ChkCallTestTitle
        => Table.Get("ChkCallTestTitle");

    public static string ChkCallTestNoReg
        => Table.Get("ChkCallTestNoReg");

    public static string ChkCallTestBusy
        => Table.Get("ChkCallTestBusy");

    /// <summary>
    /// Passes two named values to Table.Format: ChkCallTestNoConnect(3, 12) becomes
    /// Table.Format("ChkCallTestNoConnect", ("code", 3), ("sec", 12)), so the table text must use
    /// placeholders named code and sec for both values to appear.
    /// </summary>
    public static string ChkCallTestNoConnect(object code, object sec)
        => Table.Format(
            "ChkCallTestNoConnect",
            ("code", code),
            ("sec", sec));

    /// <summary>
    /// Hint text is a separate key with no parameters; it receives none of the values passed to
    /// ChkCallTestNoConnect.
    /// </summary>
    public static string ChkCallTestNoConnectHint
        => Table.Get("ChkCallTestNoConnectHint");

    /// <summary>
    /// Parameters are typed object, so callers may pass a number, a prebuilt string or any other
    /// value; turning it into text is left to Table.Format.
    /// </summary>
    public static string ChkCallTestInterrupted(object info)
        => Table.Format(
            "ChkCallTestInterrupted",
            ("info", info));

    /// <summary>
    /// Same single-placeholder shape as ChkCallTestInterrupted: the argument travels under the name
    /// info, so the table entry must use that placeholder name.
    /// </summary>
    public static string ChkCallTestNoAudio(object info)
        => Table.Format(
            "ChkCallTestNoAudio",
            ("info", info));

    public static string ChkCallTestNoAudioHint
        => Table.Get("ChkCallTestNoAudioHint");

    /// <summary>
    /// Rx and Tx variants are separate keys, each with its own hint getter; the info argument is
    /// forwarded unchanged under the name info.
    /// </summary>
    public static string ChkCallTestOneWayRx(object info)
        => Table.Format(
            "ChkCallTestOneWayRx",
            ("info", info));

    public static string ChkCallTestOneWayRxHint
        => Table.Get("ChkCallTestOneWayRxHint");

    public static string ChkCallTestOneWayTx(object info)
        => Table.Format(
            "ChkCallTestOneWayTx",
            ("info", info));

    public static string ChkCallTestOneWayTxHint
        => Table.Get("ChkCallTestOneWayTxHint");

    public static string ChkCallTestPoor(object info)
        => Table.Format(
            "ChkCallTestPoor",
            ("info", info));

    public static string ChkCallTestPoorHint
        => Table.Get("ChkCallTestPoorHint");

    /// <summary>
    /// Like ChkCallTestInterrupted, ChkCallTestOk has no hint getter beside it, unlike the other
    /// outcome methods in this group.
    /// </summary>
    public static string ChkCallTestOk(object info)
        => Table.Format(
            "ChkCallTestOk",
            ("info", info));

    /// <summary>
    /// Wraps a seconds value in its own key so a duration fragment can be built on its own;
    /// ChkCallTestSeconds(12) formats key ChkCallTestSeconds with ("sec", 12).
    /// </summary>
    public static string ChkCallTestSeconds(object sec)
        => Table.Format(
            "ChkCallTestSeconds",
            ("sec", sec));

    /// <summary>
    /// Three named values are forwarded in parameter order: ChkCallTestLoss(2, 5, 9) sends
    /// ("lossIn", 2), ("lossOut", 5), ("peak", 9), so swapping arguments at the call site swaps
    /// which placeholder gets which number.
    /// </summary>
    public static string ChkCallTestLoss(object lossIn, object lossOut, object peak)
        => Table.Format(
            "ChkCallTestLoss",
            ("lossIn", lossIn), ("lossOut", lossOut), ("peak", peak));

    /// <summary>
    /// Jitter and delay use the same placeholder name ms under different keys, so each can have its
    /// own wording around the value.
    /// </summary>
    public static string ChkCallTestJitter(object ms)
        => Table.Format(
            "ChkCallTestJitter",
            ("ms", ms));

    public static string ChkCallTestDelay(object ms)
        => Table.Format(
            "ChkCallTestDelay",
            ("ms", ms));

    /// <summary>
    /// Level and mos are passed as two independent values; this method does not derive one from the
    /// other, so the caller must supply a matching pair.
    /// </summary>
    public static string ChkCallTestQuality(object level, object mos)
        => Table.Format(
            "ChkCallTestQuality",
            ("level", level), ("mos", mos));

    /// <summary>
    /// The first argument binds to received and the second to sent: ChkCallTestEcho(4, 5) yields
    /// the tuples ("received", 4) and ("sent", 5).
    /// </summary>
    public static string ChkCallTestEcho(object received, object sent)
        => Table.Format(
            "ChkCallTestEcho",
            ("received", received), ("sent", sent));

    /// <summary>
    /// Tr getters use a one-line expression body; they behave the same as the two-line form above,
    /// with one Table.Get call per read.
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
    /// Takes the day count as object: TrExpiredDays(30) calls Table.Format("TrExpiredDays",
    /// ("days", 30)), and this method does no plural handling of its own.
    /// </summary>
    public static string TrExpiredDays(object days)
        => Table.Format(
            "TrExpiredDays",
            ("days", days));

    /// <summary>
    /// The three no-access variants are distinct keys; this class does not choose between them.
    /// </summary>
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
    /// CqEstimate and CqEstimateLoss share the placeholder score; the second adds loss, so only its
    /// table text receives both values.
    /// </summary>
    public static string CqEstimate(object score)
        => Table.Format(
            "CqEstimate",
            ("score", score));

    public static string CqEstimateLoss(object score, object loss)
        => Table.Format(
            "CqEstimateLoss",
            ("score", score), ("loss", loss));

    public static string CqNoAudioIn => Table.Get("CqNoAudioIn");

    public static string CqMicSilent => Table.Get("CqMicSilent");

    public static string CqMicSilenced => Table.Get("CqMicSilenced");

    /// <summary>
    /// Log texts start here, mixing fixed getters with single-argument formatters, each bound to
    /// its own key.
    /// </summary>
    public static string LogYouAnswered => Table.Get("LogYouAnswered");

    /// <summary>
    /// The name argument is forwarded as-is under the placeholder name; this method does not filter
    /// or check it before it reaches Table.Format.
    /// </summary>
    public static string LogTransferredTo(object name)
        => Table.Format(
            "LogTransferredTo",
            ("name", name));

    public static string LogPhoneOffline => Table.Get("LogPhoneOffline");

    public static string LogBusyNotOffered => Table.Get("LogBusyNotOffered");

    public static string LogNotReached => Table.Get("LogNotReached");

    public static string LogDnd => Table.Get("LogDnd");

    /// <summary>
    /// time is an object, so the caller decides whether to pass a date value or a prebuilt string;
    /// this method applies no formatting of its own.
    /// </summary>
    public static string LogCallerHungUp(object time)
        => Table.Format(
            "LogCallerHungUp",
            ("time", time));

    /// <summary>
    /// LogAttempts(3) produces Table.Format("LogAttempts", ("n", 3)); the show and hide getters
    /// below are separate fixed keys.
    /// </summary>
    public static string LogAttempts(object n)
        => Table.Format(
            "LogAttempts",
            ("n", n));

    public static string LogAttemptsShow => Table.Get("LogAttemptsShow");

    public static string LogAttemptsHide => Table.Get("LogAttemptsHide");

    public static string LogCallLoading => Table.Get("LogCallLoading");

    public static string LogCallNotInPbx => Table.Get("LogCallNotInPbx");

    public static string LogCallLive => Table.Get("LogCallLive");

    public static string TrOwnTranscript => Table.Get("TrOwnTranscript");

    public static string TrOwnOff => Table.Get("TrOwnOff");

    public static string TrOwnNone => Table.Get("TrOwnNone");

    /// <summary>
    /// Rpt group: titles and states are fixed keys, and check and log times come in through the two
    /// formatting methods.
    /// </summary>
    public static string RptPbxTitle => Table.Get("RptPbxTitle");

    public static string RptPbxOk => Table.Get("RptPbxOk");

    public static string RptRemoteTitle => Table.Get("RptRemoteTitle");

    public static string RptRemoteNone => Table.Get("RptRemoteNone");

    /// <summary>
    /// RptRemoteCheck and RptRemoteLog both take a value under the placeholder time but use
    /// separate keys, so the two sentences can differ while sharing the value name.
    /// </summary>
    public static string RptRemoteCheck(object time)
        => Table.Format(
            "RptRemoteCheck",
            ("time", time));

    public static string RptRemoteLog(object time)
        => Table.Format(
            "RptRemoteLog",
            ("time", time));

    public static string RptRemoteRunning => Table.Get("RptRemoteRunning");

    public static string RptRemoteSent => Table.Get("RptRemoteSent");

    public static string RptRemoteFailed => Table.Get("RptRemoteFailed");

    public static string RptRemoteNote => Table.Get("RptRemoteNote");

    /// <summary>
    /// Rating words are separate getters; this class has no mapping from a score to one of
    /// CqExcellent, CqGood, CqFair, CqPoor or CqBad.
    /// </summary>
    public static string CqTitle => Table.Get("CqTitle");

    public static string CqExcellent => Table.Get("CqExcellent");

    public static string CqGood => Table.Get("CqGood");

    public static string CqFair => Table.Get("CqFair");

    public static string CqPoor => Table.Get("CqPoor");

    public static string CqBad => Table.Get("CqBad");

    /// <summary>
    /// CqScore and CqGaugeA11y both pass mos under the same placeholder name, but the gauge variant
    /// also passes level, so its table text receives two values.
    /// </summary>
    public static string CqScore(object mos)
        => Table.Format(
            "CqScore",
            ("mos", mos));

    public static string CqGaugeA11y(object level, object mos)
        => Table.Format(
            "CqGaugeA11y",
            ("level", level), ("mos", mos));

    /// <summary>
    /// CqFromCall and CqFromCheck each insert one time value into a different key; nothing in these
    /// methods decides which one applies.
    /// </summary>
    public static string CqFromCall(object time)
        => Table.Format(
            "CqFromCall",
            ("time", time));

    public static string CqFromCheck(object time)
        => Table.Format(
            "CqFromCheck",
            ("time", time));

    public static string CqNone => Table.Get("CqNone");

    public static string CqMeasure => Table.Get("CqMeasure");

    public static string CqMeasuring => Table.Get("CqMeasuring");

    public static string CqLoopSection => Table.Get("CqLoopSection");

    public static string CqLoopDelay => Table.Get("CqLoopDelay");

    /// <summary>
    /// Three values go to Table.Format: CqDelayRange(80, 40, 120) sends ("ms", 80), ("min", 40),
    /// ("max", 120), and this method does not check that ms lies between min and max.
    /// </summary>
    public static string CqDelayRange(object ms, object min, object max)
        => Table.Format(
            "CqDelayRange",
            ("ms", ms), ("min", min), ("max", max));

    /// <summary>
    /// CqMs, CqPct and CqDb share the placeholder n; CqPct(3) formats key CqPct with ("n", 3), and
    /// the method adds no unit text itself.
    /// </summary>
    public static string CqMs(object n)
        => Table.Format(
            "CqMs",
            ("n", n));

    public static string CqPct(object n)
        => Table.Format(
            "CqPct",
            ("n", n));

    public static string CqDb(object n)
        => Table.Format(
            "CqDb",
            ("n", n));

    public static string CqDelayJitter => Table.Get("CqDelayJitter");

    public static string CqOneWay => Table.Get("CqOneWay");

    public static string CqReturned => Table.Get("CqReturned");

    /// <summary>
    /// CqOfN(4, 5) binds got to 4 and sent to 5; reversing the arguments reverses the two counts,
    /// and nothing here detects it.
    /// </summary>
    public static string CqOfN(object got, object sent)
        => Table.Format(
            "CqOfN",
            ("got", got), ("sent", sent));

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

    /// <summary>
    /// CqCheckSection follows the same rule as every getter here: its text is fetched through
    /// Table.Get on each access and never stored.
    /// </summary>
    public static string CqCheckSection => Table.Get("CqCheckSection");
}
