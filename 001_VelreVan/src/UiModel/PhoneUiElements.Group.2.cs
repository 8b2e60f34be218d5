/*
 * Assigns every phone UI element to the screen group it belongs to, as an extension method on the
 * element enum. A single switch expression does the lookup, with no state and no call order to
 * keep. Many arms lead to the same group, such as Global, which is spread over several separate
 * arms. The group comes from the arm a value is listed in, not from its name prefix.
 */
using System;
using VelreVan.UiModel;

namespace VelreVan.UiModel;

public static partial class PhoneUiElements
{
    /// <summary>
    /// Returns the group from the arm that lists the element. The compiler rejects an arm whose
    /// value is already covered, so each listed value has one group and the arm order does not
    /// change the result. The name can mislead: DevicesDisconnectConfirm gives Global while
    /// DevicesRow gives Home, and IntercomEntry gives Home while IntercomPair gives Global.
    /// BlfBoard gives Contacts but BlfTransfer gives Call. Any value no arm names, including an
    /// integer cast to the enum, falls to the discard arm and throws ArgumentOutOfRangeException
    /// naming v.
    /// </summary>
    public static PhoneUiGroup Group(this PhoneUiElement v) => v switch
    {
        PhoneUiElement.GlobalTabs or PhoneUiElement.GlobalViewButton
            or PhoneUiElement.GlobalSettingsButton
            or PhoneUiElement.GlobalConnectionProblem
            or PhoneUiElement.GlobalPresenceText
            or PhoneUiElement.GlobalCallBar
            or PhoneUiElement.GlobalTechDetails
            or PhoneUiElement.GlobalAiConsent
            or PhoneUiElement.GlobalDeviceReport
            or PhoneUiElement.GlobalRingPlanBanner
            or PhoneUiElement.GlobalVendorPowerSteps
            or PhoneUiElement.SettingsLanguage
            or PhoneUiElement.LanguageFlag
            or PhoneUiElement.HelpSummary
            or PhoneUiElement.DevicesDisconnectConfirm
            => PhoneUiGroup.Global,

        PhoneUiElement.DevicesRow
            or PhoneUiElement.DevicesEdit or PhoneUiElement.DevicesDisconnect
            or PhoneUiElement.DevicesProperties or PhoneUiElement.DevicesShowAll
            => PhoneUiGroup.Home,

        PhoneUiElement.ManageUnavailable
            or PhoneUiElement.GlobalTransportFallback
            or PhoneUiElement.SettingsRoomPhone
            or PhoneUiElement.SettingsAutoAnswer
            or PhoneUiElement.GlobalAutoAnswerBadge
            => PhoneUiGroup.Global,

        PhoneUiElement.HomeIdentity
            or PhoneUiElement.HomeDnd
            or PhoneUiElement.HomeAppShortcuts
            or PhoneUiElement.HomeDndQuick
            or PhoneUiElement.HomeSipLines
            or PhoneUiElement.HomeCheckConnection
            or PhoneUiElement.HomeCallbacks
            or PhoneUiElement.HomeFavorites
            or PhoneUiElement.HomeGroups
            or PhoneUiElement.HomeQueueLoad
            or PhoneUiElement.HomeHours
            or PhoneUiElement.HomePresenceButtons
            or PhoneUiElement.HomeOnSite
            or PhoneUiElement.HomeAutoAnswer
            or PhoneUiElement.HomeDevices or PhoneUiElement.HomeRingingNow
            or PhoneUiElement.HomeVoicemail
            or PhoneUiElement.HomeTelLinksHint
            or PhoneUiElement.HomeCloudLine
            or PhoneUiElement.IntercomEntry
            => PhoneUiGroup.Home,

        PhoneUiElement.DialConnectManual
            or PhoneUiElement.DialWaysLine
            or PhoneUiElement.DialLineInboundOnly
            or PhoneUiElement.DialTranslate
            => PhoneUiGroup.Dial,

        PhoneUiElement.DialSearchPaste
            or PhoneUiElement.DialRecent or PhoneUiElement.DialFavorites
            or PhoneUiElement.DialLineReadiness
            or PhoneUiElement.DialCallVia
            or PhoneUiElement.DialDefaultLine
            or PhoneUiElement.DialPrefillFromLink
            or PhoneUiElement.DialConnectViaMyNumber
            => PhoneUiGroup.Dial,

        PhoneUiElement.CallsRowBasics
            or PhoneUiElement.CallsDuration
            or PhoneUiElement.CallsRecordingMark
            or PhoneUiElement.CallsWhoAnswered
            or PhoneUiElement.CallsMissedNotice
            or PhoneUiElement.CallsRowMenu
            or PhoneUiElement.CallsDevicePersonal
            => PhoneUiGroup.Calls,

        PhoneUiElement.ContactsColleagueSince
            or PhoneUiElement.ContactsKindFilters
            or PhoneUiElement.ContactsInCallFilter
            or PhoneUiElement.ContactsSaveContact
            or PhoneUiElement.ColleagueRemindLater
            or PhoneUiElement.ContactsMyDescription
            or PhoneUiElement.ContactsRowMenu
            or PhoneUiElement.ContactsFreeFilter
            or PhoneUiElement.ContactsOtherSources
            or PhoneUiElement.ContactsPhoneBookAccess
            or PhoneUiElement.ContactsConferences
            => PhoneUiGroup.Contacts,

        PhoneUiElement.CallCore
            or PhoneUiElement.CallCriticalStates
            or PhoneUiElement.CallContextActions
            or PhoneUiElement.CallAddParticipant
            or PhoneUiElement.CallPark
            or PhoneUiElement.CallRecord
            or PhoneUiElement.CallRecordingChip
            or PhoneUiElement.CallIncomingActions
            or PhoneUiElement.CallAlsoRinging
            or PhoneUiElement.CallRingGrid
            or PhoneUiElement.CallNotificationActions
            or PhoneUiElement.CallNumberUnderName
            or PhoneUiElement.CallAvatar
            or PhoneUiElement.CallCallerCard
            or PhoneUiElement.CallCoach
            or PhoneUiElement.CallQuality
            => PhoneUiGroup.Call,

        PhoneUiElement.PbxWall or PhoneUiElement.WallScreen
            => PhoneUiGroup.Global,

        PhoneUiElement.PbxConsole or PhoneUiElement.ConsoleScreen
            or PhoneUiElement.ConsoleOperatorActions or PhoneUiElement.ConsoleReserve
            or PhoneUiElement.OrderOffer or PhoneUiElement.OrderQuote
            or PhoneUiElement.OrderTopUp or PhoneUiElement.OrderInvoice
            or PhoneUiElement.OrderPayment or PhoneUiElement.OrderProvisioning
            or PhoneUiElement.OrderHistory
            or PhoneUiElement.PbxCard or PhoneUiElement.PbxSetup
            or PhoneUiElement.PbxManage or PhoneUiElement.ManageWizard
            or PhoneUiElement.ManageSettings or PhoneUiElement.ManageTeam
            or PhoneUiElement.ConsoleMonitor
            => PhoneUiGroup.Global,

        PhoneUiElement.SettingsVoiceFx => PhoneUiGroup.Global,

        PhoneUiElement.SettingsCheckUpdates => PhoneUiGroup.Global,

        PhoneUiElement.CallVoiceFx or PhoneUiElement.CallTranslate => PhoneUiGroup.Call,

        PhoneUiElement.SettingsMyPlan => PhoneUiGroup.Global,

        PhoneUiElement.SettingsTelLinks or PhoneUiElement.SettingsTranslateLang
            or PhoneUiElement.SettingsTransferFavorites => PhoneUiGroup.Global,
        PhoneUiElement.CallTransferFavorites => PhoneUiGroup.Call,

        PhoneUiElement.CallQuickToggles
            or PhoneUiElement.CallQualitySheet
            or PhoneUiElement.CallLiveTranscript
            or PhoneUiElement.CallCoachChecklist
            or PhoneUiElement.CallTranslateAuto
            or PhoneUiElement.CallTranslateChip
            or PhoneUiElement.CallClaimDeskPhone => PhoneUiGroup.Call,

        PhoneUiElement.CallLine => PhoneUiGroup.Call,

        PhoneUiElement.SettingsCloudLine => PhoneUiGroup.Global,

        PhoneUiElement.CallPathBadge
            or PhoneUiElement.CallCloudOrigin
            or PhoneUiElement.CallCloudRecording => PhoneUiGroup.Call,

        PhoneUiElement.IntercomFeed
            or PhoneUiElement.IntercomPair or PhoneUiElement.IntercomMode
            or PhoneUiElement.IntercomTalk or PhoneUiElement.IntercomPeerLang
            or PhoneUiElement.IntercomPointPairCode
            or PhoneUiElement.IntercomPointLang or PhoneUiElement.IntercomPointMic
            or PhoneUiElement.IntercomPointFeed
            or PhoneUiElement.IntercomPointDisclosure
            => PhoneUiGroup.Global,

        PhoneUiElement.GlobalSipOnboarding
            or PhoneUiElement.SettingsSipLines or PhoneUiElement.SettingsSipAccount
            => PhoneUiGroup.Global,

        PhoneUiElement.CallsLocalLog => PhoneUiGroup.Calls,

        PhoneUiElement.SettingsBackgroundMode
            or PhoneUiElement.GlobalSipBackgroundLimit => PhoneUiGroup.Global,

        PhoneUiElement.SettingsLocalDiagnostics
            or PhoneUiElement.SettingsErrorReports => PhoneUiGroup.Global,

        PhoneUiElement.SettingsWipeLocal => PhoneUiGroup.Global,

        PhoneUiElement.GlobalSwipeActions => PhoneUiGroup.Global,
        PhoneUiElement.CallsSwipeActions => PhoneUiGroup.Calls,
        PhoneUiElement.ContactsSwipeActions => PhoneUiGroup.Contacts,
        PhoneUiElement.BlfSwipeActions => PhoneUiGroup.Contacts,

        PhoneUiElement.SettingsGestures => PhoneUiGroup.Global,
        PhoneUiElement.CallIncomingGesture => PhoneUiGroup.Call,

        PhoneUiElement.BlfBoard
            or PhoneUiElement.BlfFilters
            or PhoneUiElement.BlfEdit
            or PhoneUiElement.BlfPickup
            => PhoneUiGroup.Contacts,

        PhoneUiElement.BlfTransfer => PhoneUiGroup.Call,

        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
