/*
 * Classifies every listed PhoneUiElement value as one of three PhoneUiControl kinds (Fixed, Toggle
 * or Mode) through a single extension method built on a switch expression. Most elements fall
 * under Fixed, eighteen under Toggle and four under Mode. Any value not named in an arm throws
 * ArgumentOutOfRangeException, so every new element must be placed in exactly one arm before
 * Control is called on it.
 */
using System;

namespace VelreVan.UiModel;

public static partial class PhoneUiElements
{
    /// <summary>
    /// Called as element.Control() because it extends PhoneUiElement; it matches against
    /// or-patterns of constants and returns the PhoneUiControl of the first arm that names the
    /// value. Each element may appear in only one arm, since the compiler rejects a pattern already
    /// handled by an earlier arm. Similar names can fall into different arms: CallQuality gives
    /// Mode, CallQualitySheet gives Fixed, CallAvatar gives Toggle. The discard arm catches any
    /// other value, including one cast from an integer that matches no named enum member, such as
    /// (PhoneUiElement)999, and throws ArgumentOutOfRangeException with the parameter name "v"
    /// rather than falling back to a default kind.
    /// </summary>
    public static PhoneUiControl Control(this PhoneUiElement v) => v switch
    {
        PhoneUiElement.GlobalTabs or PhoneUiElement.GlobalViewButton or PhoneUiElement.GlobalSettingsButton
            or PhoneUiElement.GlobalConnectionProblem or PhoneUiElement.GlobalPresenceText
            or PhoneUiElement.GlobalCallBar or PhoneUiElement.GlobalTechDetails or PhoneUiElement.GlobalAiConsent
            or PhoneUiElement.GlobalDeviceReport or PhoneUiElement.GlobalRingPlanBanner or PhoneUiElement.GlobalVendorPowerSteps
            or PhoneUiElement.SettingsLanguage or PhoneUiElement.LanguageFlag or PhoneUiElement.HelpSummary
            or PhoneUiElement.DevicesDisconnectConfirm or PhoneUiElement.DevicesRow or PhoneUiElement.DevicesEdit
            or PhoneUiElement.DevicesDisconnect or PhoneUiElement.DevicesProperties or PhoneUiElement.DevicesShowAll or PhoneUiElement.ManageUnavailable or PhoneUiElement.GlobalTransportFallback
            or PhoneUiElement.SettingsRoomPhone or PhoneUiElement.SettingsAutoAnswer or PhoneUiElement.GlobalAutoAnswerBadge or PhoneUiElement.HomeIdentity or PhoneUiElement.HomeDnd or PhoneUiElement.HomeAppShortcuts or PhoneUiElement.HomeDndQuick or PhoneUiElement.HomeCheckConnection or PhoneUiElement.HomeCallbacks
            or PhoneUiElement.DialSearchPaste or PhoneUiElement.DialCallVia or PhoneUiElement.DialDefaultLine or PhoneUiElement.DialConnectViaMyNumber
            or PhoneUiElement.CallsRowBasics or PhoneUiElement.CallsMissedNotice or PhoneUiElement.CallsRowMenu or PhoneUiElement.CallsDevicePersonal
            or PhoneUiElement.ContactsSaveContact or PhoneUiElement.ColleagueRemindLater or PhoneUiElement.ContactsMyDescription
            or PhoneUiElement.ContactsRowMenu or PhoneUiElement.ContactsFreeFilter or PhoneUiElement.ContactsOtherSources or PhoneUiElement.ContactsPhoneBookAccess
            or PhoneUiElement.ContactsConferences
            or PhoneUiElement.CallCore or PhoneUiElement.CallCriticalStates or PhoneUiElement.CallContextActions
            or PhoneUiElement.CallAddParticipant or PhoneUiElement.CallPark or PhoneUiElement.CallRecord or PhoneUiElement.CallRecordingChip
            or PhoneUiElement.CallIncomingActions or PhoneUiElement.CallRingGrid
            or PhoneUiElement.CallNotificationActions
            or PhoneUiElement.PbxWall or PhoneUiElement.WallScreen or PhoneUiElement.PbxConsole or PhoneUiElement.ConsoleScreen or PhoneUiElement.ConsoleOperatorActions or PhoneUiElement.ConsoleReserve
            or PhoneUiElement.OrderOffer or PhoneUiElement.OrderQuote or PhoneUiElement.OrderTopUp
            or PhoneUiElement.OrderInvoice or PhoneUiElement.OrderPayment or PhoneUiElement.OrderProvisioning
            or PhoneUiElement.OrderHistory or PhoneUiElement.PbxCard
            or PhoneUiElement.PbxSetup or PhoneUiElement.PbxManage or PhoneUiElement.ManageWizard or PhoneUiElement.ManageSettings
            or PhoneUiElement.ManageTeam or PhoneUiElement.ConsoleMonitor
            or PhoneUiElement.SettingsVoiceFx or PhoneUiElement.CallVoiceFx
            or PhoneUiElement.SettingsMyPlan or PhoneUiElement.SettingsCheckUpdates
            or PhoneUiElement.HomeVoicemail
            or PhoneUiElement.CallLine
            or PhoneUiElement.CallTranslate
            or PhoneUiElement.SettingsTelLinks or PhoneUiElement.SettingsTranslateLang
            or PhoneUiElement.SettingsTransferFavorites or PhoneUiElement.CallTransferFavorites
            or PhoneUiElement.HomeTelLinksHint or PhoneUiElement.DialPrefillFromLink
            or PhoneUiElement.HomePresenceButtons
            or PhoneUiElement.HomeOnSite
            or PhoneUiElement.HomeAutoAnswer
            or PhoneUiElement.CallQuickToggles
            or PhoneUiElement.CallQualitySheet
            or PhoneUiElement.CallLiveTranscript
            or PhoneUiElement.CallCoachChecklist
            or PhoneUiElement.CallTranslateAuto
            or PhoneUiElement.DialConnectManual or PhoneUiElement.DialWaysLine
            or PhoneUiElement.DialLineInboundOnly or PhoneUiElement.DialTranslate
            or PhoneUiElement.CallTranslateChip or PhoneUiElement.CallTranslateOffer
            or PhoneUiElement.CallTranslateOfferChip or PhoneUiElement.CallTranslateStopReason
            or PhoneUiElement.CallTranslateDurationWarn
            or PhoneUiElement.CallClaimDeskPhone or PhoneUiElement.CallDeclineAll
            or PhoneUiElement.CallNameSource
            or PhoneUiElement.CallCallerKind
            or PhoneUiElement.CallNumberNote
            or PhoneUiElement.CallReason
            or PhoneUiElement.CallReasonChips
            or PhoneUiElement.CallFamiliar
            or PhoneUiElement.CallWaitChip
            or PhoneUiElement.CallDossierButton
            or PhoneUiElement.CallDeclineCallback or PhoneUiElement.CallTransferredBy or PhoneUiElement.CallTransferNote
            or PhoneUiElement.TransferNote or PhoneUiElement.CallSecretarySummary or PhoneUiElement.SettingsOpenClientOnAnswer
            or PhoneUiElement.DossierHeader or PhoneUiElement.DossierNow or PhoneUiElement.DossierRecentCalls
            or PhoneUiElement.DossierHistory or PhoneUiElement.DossierLinks or PhoneUiElement.DossierBar
            or PhoneUiElement.CallNumberOrigin or PhoneUiElement.CallGreetingHint or PhoneUiElement.DossierMoney
            or PhoneUiElement.CallIntercom
            or PhoneUiElement.SettingsCloudLine or PhoneUiElement.HomeCloudLine or PhoneUiElement.CallPathBadge
            or PhoneUiElement.CallCloudOrigin or PhoneUiElement.CallCloudRecording
            or PhoneUiElement.IntercomEntry or PhoneUiElement.IntercomPair or PhoneUiElement.IntercomMode
            or PhoneUiElement.IntercomTalk or PhoneUiElement.IntercomPeerLang or PhoneUiElement.IntercomFeed
            or PhoneUiElement.IntercomPointPairCode or PhoneUiElement.IntercomPointLang or PhoneUiElement.IntercomPointMic
            or PhoneUiElement.IntercomPointFeed or PhoneUiElement.IntercomPointDisclosure or PhoneUiElement.IntercomPointVolume
            or PhoneUiElement.IntercomPointListen or PhoneUiElement.IntercomPointIdle or PhoneUiElement.IntercomPointQuickLangs
            or PhoneUiElement.IntercomPointService or PhoneUiElement.IntercomPointLock or PhoneUiElement.IntercomPointPin
            or PhoneUiElement.IntercomActiveBar or PhoneUiElement.IntercomLangOffer or PhoneUiElement.IntercomLangOfferChip
            or PhoneUiElement.IntercomLangOfferPoint or PhoneUiElement.IntercomLangNotice or PhoneUiElement.IntercomAutoOffWarn
            or PhoneUiElement.IntercomStopReason or PhoneUiElement.IntercomIssue or PhoneUiElement.IntercomPointIssue
            or PhoneUiElement.IntercomGuestQr or PhoneUiElement.IntercomGuestCode or PhoneUiElement.IntercomGuestLive
            or PhoneUiElement.IntercomGuestPolicy or PhoneUiElement.IntercomHub or PhoneUiElement.IntercomStands
            or PhoneUiElement.IntercomPlaceStand or PhoneUiElement.IntercomMore or PhoneUiElement.IntercomPointMicState
            or PhoneUiElement.IntercomKnock or PhoneUiElement.IntercomSolo
            or PhoneUiElement.TalkEntry or PhoneUiElement.TalkRoster or PhoneUiElement.TalkAction
            or PhoneUiElement.TalkIncoming or PhoneUiElement.TalkScreen or PhoneUiElement.TalkPtt
            or PhoneUiElement.TalkMode or PhoneUiElement.TalkLang or PhoneUiElement.TalkFeed or PhoneUiElement.TalkStandHost
            or PhoneUiElement.GlobalSipOnboarding or PhoneUiElement.SettingsSipLines or PhoneUiElement.SettingsSipAccount
            or PhoneUiElement.HomeSipLines or PhoneUiElement.CallsLocalLog or PhoneUiElement.SettingsBackgroundMode
            or PhoneUiElement.GlobalSipBackgroundLimit or PhoneUiElement.GlobalSipSecretMemoryOnly or PhoneUiElement.SettingsWipeLocal or PhoneUiElement.SettingsLocalDiagnostics
            or PhoneUiElement.SettingsErrorReports or PhoneUiElement.GlobalSwipeActions or PhoneUiElement.CallsSwipeActions
            or PhoneUiElement.CallsHistorySource or PhoneUiElement.CallsRecState or PhoneUiElement.ContactsSwipeActions
            or PhoneUiElement.BlfSwipeActions or PhoneUiElement.SettingsGestures or PhoneUiElement.CallIncomingGesture
            or PhoneUiElement.CallAnswerRoute
            or PhoneUiElement.BlfBoard or PhoneUiElement.BlfFilters or PhoneUiElement.BlfEdit
            or PhoneUiElement.BlfPickup or PhoneUiElement.BlfTransfer
            or PhoneUiElement.GlobalP2pOnboarding or PhoneUiElement.SettingsP2p or PhoneUiElement.SettingsP2pDevices
            or PhoneUiElement.GlobalP2pAddDevice or PhoneUiElement.GlobalP2pPairCode or PhoneUiElement.CallP2pStranger
            or PhoneUiElement.CallP2pPath or PhoneUiElement.SettingsP2pPrivacy or PhoneUiElement.SettingsP2pDiagnostics
            or PhoneUiElement.BlfPeerLamps
            or PhoneUiElement.PmHubView or PhoneUiElement.PmHubDaynight or PhoneUiElement.PmHubQuickAddStaff
            or PhoneUiElement.PmHubQuickAddTrunk or PhoneUiElement.PmHubQuickSelftest or PhoneUiElement.PmHubQuickBoard
            or PhoneUiElement.PmStaffList or PhoneUiElement.PmStaffCard or PhoneUiElement.PmStaffAdd
            or PhoneUiElement.PmStaffRename or PhoneUiElement.PmStaffResetPassword or PhoneUiElement.PmStaffDisable
            or PhoneUiElement.PmStaffDelete or PhoneUiElement.PmStaffBindPerson or PhoneUiElement.PmStaffInvite
            or PhoneUiElement.PmStaffRingToggle or PhoneUiElement.PmStaffTranslatePerson or PhoneUiElement.PmStaffTranslateShared
            or PhoneUiElement.PmStaffTranslateLang or PhoneUiElement.PmStaffFire or PhoneUiElement.PmStaffCalls
            or PhoneUiElement.PmDeviceView or PhoneUiElement.PmDeviceDiag or PhoneUiElement.PmDeviceResetPassword
            or PhoneUiElement.PmDeviceRevoke or PhoneUiElement.ManageDeviceWake
            or PhoneUiElement.PmTrunksList or PhoneUiElement.PmTrunkAdd or PhoneUiElement.PmTrunkEdit
            or PhoneUiElement.PmTrunkPasswordReplace or PhoneUiElement.PmTrunkDisable or PhoneUiElement.PmTrunkDelete
            or PhoneUiElement.PmTrunkTest or PhoneUiElement.PmTrunkRegister or PhoneUiElement.PmTrunkDiag
            or PhoneUiElement.PmTrunkDiagView or PhoneUiElement.PmTrunkTestCall or PhoneUiElement.PmTrunkLines
            or PhoneUiElement.PmTrunkDiscovered or PhoneUiElement.PmTrunkAutoTranslate or PhoneUiElement.PmTrunkCidRules
            or PhoneUiElement.PmRoutesView or PhoneUiElement.PmRouteSimpleEdit or PhoneUiElement.PmRouteToggle
            or PhoneUiElement.PmRouteComplexEdit or PhoneUiElement.PmOutboundBasic or PhoneUiElement.PmOutboundPatterns
            or PhoneUiElement.PmRingGroupsEdit or PhoneUiElement.PmRouteCheck or PhoneUiElement.PmBlocklistEdit
            or PhoneUiElement.PmPoliciesView or PhoneUiElement.PmPolicyCallTranslate or PhoneUiElement.PmPolicyAllowRu
            or PhoneUiElement.PmPolicyIntercom or PhoneUiElement.PmPolicyRecording or PhoneUiElement.PmPolicyPresence
            or PhoneUiElement.PmPolicyConnection
            or PhoneUiElement.PmSecurityView or PhoneUiElement.PmSecurityUnblock
            or PhoneUiElement.PmDiagView or PhoneUiElement.PmDiagSelftest or PhoneUiElement.PmDiagServer
            or PhoneUiElement.PmDiagAudit or PhoneUiElement.PmDiagThisPhone
            or PhoneUiElement.PmMoreBilling or PhoneUiElement.PmMoreWizard or PhoneUiElement.PmMoreWebAdmin
            or PhoneUiElement.PmWizardNumber or PhoneUiElement.PmWizardOwnerExtension or PhoneUiElement.PmWizardTeam
            or PhoneUiElement.PmWizardTeamInvite or PhoneUiElement.PmWizardInbound or PhoneUiElement.PmWizardHours
            or PhoneUiElement.PmWizardVoicemail or PhoneUiElement.PmWizardTestCall or PhoneUiElement.PmWizardDone
            or PhoneUiElement.PmTwoPane
            or PhoneUiElement.PlacesBrandGroup or PhoneUiElement.PlacesBrandStatus or PhoneUiElement.PlacesLimit
            or PhoneUiElement.PlacesRuConsent or PhoneUiElement.IncomingBrand or PhoneUiElement.CallBrand
            or PhoneUiElement.AccountBrands or PhoneUiElement.AccountBrandDisconnect or PhoneUiElement.AccountBrandReconnect
            or PhoneUiElement.AccountSignOutAll
                => PhoneUiControl.Fixed,

        PhoneUiElement.HomeFavorites or PhoneUiElement.HomeGroups or PhoneUiElement.HomeQueueLoad
            or PhoneUiElement.HomeHours or PhoneUiElement.HomeDevices
            or PhoneUiElement.DialRecent or PhoneUiElement.DialFavorites or PhoneUiElement.DialLineReadiness
            or PhoneUiElement.CallsDuration or PhoneUiElement.CallsRecordingMark or PhoneUiElement.CallsWhoAnswered
            or PhoneUiElement.ContactsColleagueSince or PhoneUiElement.ContactsKindFilters or PhoneUiElement.ContactsInCallFilter
            or PhoneUiElement.CallAlsoRinging or PhoneUiElement.CallNumberUnderName or PhoneUiElement.CallAvatar
            or PhoneUiElement.CallDossierOpen
                => PhoneUiControl.Toggle,

        PhoneUiElement.HomeRingingNow or PhoneUiElement.CallCallerCard or PhoneUiElement.CallCoach or PhoneUiElement.CallQuality
                => PhoneUiControl.Mode,

        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
