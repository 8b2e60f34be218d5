using System;

namespace VelreVan.UiModel;

/// <summary>
/// Coverage helpers on <see cref="PhoneUiElement"/>.
/// </summary>
public static class PhoneUiElements
{
    /// <summary>How <paramref name="v"/> may be hidden (see <see cref="PhoneUiControl"/>).
    /// Throws for a value that isn't classified.</summary>
    public static PhoneUiControl Control(this PhoneUiElement v) => v switch
    {
        PhoneUiElement.GlobalTabs or PhoneUiElement.GlobalViewButton or PhoneUiElement.GlobalSettingsButton
            or PhoneUiElement.GlobalConnectionProblem or PhoneUiElement.GlobalPresenceText
            or PhoneUiElement.GlobalCallBar or PhoneUiElement.GlobalTechDetails or PhoneUiElement.GlobalAiConsent
            or PhoneUiElement.GlobalDeviceReport or PhoneUiElement.GlobalRingPlanBanner
            or PhoneUiElement.GlobalVendorPowerSteps or PhoneUiElement.SettingsLanguage
            or PhoneUiElement.LanguageFlag or PhoneUiElement.HelpSummary or PhoneUiElement.DevicesDisconnectConfirm
            or PhoneUiElement.DevicesRow or PhoneUiElement.DevicesEdit or PhoneUiElement.DevicesDisconnect
            or PhoneUiElement.DevicesProperties or PhoneUiElement.DevicesShowAll or PhoneUiElement.ManageUnavailable
            or PhoneUiElement.GlobalTransportFallback or PhoneUiElement.SettingsRoomPhone
            or PhoneUiElement.SettingsAutoAnswer or PhoneUiElement.GlobalAutoAnswerBadge or PhoneUiElement.HomeIdentity
            or PhoneUiElement.HomeDnd
            or PhoneUiElement.HomeAppShortcuts or PhoneUiElement.HomeDndQuick
            or PhoneUiElement.HomeCheckConnection or PhoneUiElement.HomeCallbacks
            or PhoneUiElement.DialSearchPaste or PhoneUiElement.DialCallVia or PhoneUiElement.DialDefaultLine
            or PhoneUiElement.DialConnectViaMyNumber or PhoneUiElement.CallsRowBasics
            or PhoneUiElement.CallsMissedNotice or PhoneUiElement.CallsRowMenu or PhoneUiElement.CallsDevicePersonal
            or PhoneUiElement.ContactsSaveContact or PhoneUiElement.ColleagueRemindLater
            or PhoneUiElement.ContactsMyDescription or PhoneUiElement.ContactsRowMenu
            or PhoneUiElement.ContactsFreeFilter or PhoneUiElement.ContactsOtherSources
            or PhoneUiElement.ContactsPhoneBookAccess or PhoneUiElement.ContactsConferences
            or PhoneUiElement.CallCore or PhoneUiElement.CallCriticalStates or PhoneUiElement.CallContextActions
            or PhoneUiElement.CallAddParticipant or PhoneUiElement.CallPark or PhoneUiElement.CallRecord
            or PhoneUiElement.CallRecordingChip
            or PhoneUiElement.CallIncomingActions or PhoneUiElement.CallRingGrid or PhoneUiElement.CallNotificationActions
            or PhoneUiElement.PbxWall
            or PhoneUiElement.WallScreen or PhoneUiElement.PbxConsole or PhoneUiElement.ConsoleScreen
            or PhoneUiElement.ConsoleOperatorActions or PhoneUiElement.ConsoleReserve
            or PhoneUiElement.OrderOffer or PhoneUiElement.OrderQuote or PhoneUiElement.OrderTopUp
            or PhoneUiElement.OrderInvoice or PhoneUiElement.OrderPayment or PhoneUiElement.OrderProvisioning
            or PhoneUiElement.OrderHistory or PhoneUiElement.PbxCard or PhoneUiElement.PbxSetup
            or PhoneUiElement.PbxManage or PhoneUiElement.ManageWizard or PhoneUiElement.ManageSettings
            or PhoneUiElement.ManageTeam or PhoneUiElement.ConsoleMonitor or PhoneUiElement.SettingsVoiceFx
            or PhoneUiElement.CallVoiceFx or PhoneUiElement.SettingsMyPlan or PhoneUiElement.SettingsCheckUpdates
            or PhoneUiElement.HomeVoicemail or PhoneUiElement.CallLine or PhoneUiElement.CallTranslate
            or PhoneUiElement.SettingsTelLinks or PhoneUiElement.SettingsTranslateLang
            or PhoneUiElement.SettingsTransferFavorites or PhoneUiElement.CallTransferFavorites
            or PhoneUiElement.HomeTelLinksHint or PhoneUiElement.DialPrefillFromLink
            or PhoneUiElement.HomePresenceButtons or PhoneUiElement.HomeOnSite or PhoneUiElement.HomeAutoAnswer
            or PhoneUiElement.CallQuickToggles or PhoneUiElement.CallQualitySheet or PhoneUiElement.CallLiveTranscript
            or PhoneUiElement.CallCoachChecklist or PhoneUiElement.CallTranslateAuto or PhoneUiElement.DialConnectManual
            or PhoneUiElement.DialWaysLine or PhoneUiElement.DialLineInboundOnly or PhoneUiElement.DialTranslate
            or PhoneUiElement.CallTranslateChip or PhoneUiElement.CallClaimDeskPhone or PhoneUiElement.SettingsCloudLine
            or PhoneUiElement.HomeCloudLine or PhoneUiElement.CallPathBadge or PhoneUiElement.CallCloudOrigin
            or PhoneUiElement.CallCloudRecording or PhoneUiElement.IntercomEntry or PhoneUiElement.IntercomPair
            or PhoneUiElement.IntercomMode or PhoneUiElement.IntercomTalk or PhoneUiElement.IntercomPeerLang
            or PhoneUiElement.IntercomFeed or PhoneUiElement.IntercomPointPairCode or PhoneUiElement.IntercomPointLang
            or PhoneUiElement.IntercomPointMic or PhoneUiElement.IntercomPointFeed or PhoneUiElement.IntercomPointDisclosure
            or PhoneUiElement.GlobalSipOnboarding or PhoneUiElement.SettingsSipLines or PhoneUiElement.SettingsSipAccount
            or PhoneUiElement.HomeSipLines or PhoneUiElement.CallsLocalLog
            or PhoneUiElement.SettingsBackgroundMode or PhoneUiElement.GlobalSipBackgroundLimit
            or PhoneUiElement.SettingsWipeLocal
            or PhoneUiElement.SettingsLocalDiagnostics or PhoneUiElement.SettingsErrorReports
            or PhoneUiElement.GlobalSwipeActions or PhoneUiElement.CallsSwipeActions or PhoneUiElement.ContactsSwipeActions
            or PhoneUiElement.BlfSwipeActions or PhoneUiElement.SettingsGestures
            or PhoneUiElement.CallIncomingGesture or PhoneUiElement.BlfBoard or PhoneUiElement.BlfFilters
            or PhoneUiElement.BlfEdit or PhoneUiElement.BlfPickup or PhoneUiElement.BlfTransfer => PhoneUiControl.Fixed,
        PhoneUiElement.HomeFavorites or PhoneUiElement.HomeGroups or PhoneUiElement.HomeQueueLoad or PhoneUiElement.HomeHours
            or PhoneUiElement.HomeDevices or PhoneUiElement.DialRecent or PhoneUiElement.DialFavorites
            or PhoneUiElement.DialLineReadiness or PhoneUiElement.CallsDuration
            or PhoneUiElement.CallsRecordingMark or PhoneUiElement.CallsWhoAnswered or PhoneUiElement.ContactsColleagueSince
            or PhoneUiElement.ContactsKindFilters or PhoneUiElement.ContactsInCallFilter or PhoneUiElement.CallAlsoRinging
            or PhoneUiElement.CallNumberUnderName or PhoneUiElement.CallAvatar => PhoneUiControl.Toggle,
        PhoneUiElement.HomeRingingNow or PhoneUiElement.CallCallerCard or PhoneUiElement.CallCoach or PhoneUiElement.CallQuality
            => PhoneUiControl.Mode,
        _ => throw new ArgumentOutOfRangeException(nameof(v))
    };
}
