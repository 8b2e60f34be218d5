namespace VelreVan.UiModel;

/// <summary>
/// SharedDevice, not Unknown, is the zero value: an unset role reads as SharedDevice.
/// </summary>
public enum PhoneUiRole { SharedDevice, Staff, Operator, Owner, Unknown }

/// <summary>
/// Menu is zero, the default mode.
/// </summary>
public enum PhoneUiMode
{
    Menu, Button, Brief, BriefExpandable, OneExpanded, ProblemOnly, BriefScore, RingMine, RingAll
}

/// <summary>
/// None is the zero value, the condition an unset field takes.
/// </summary>
public enum PhoneUiCondition { None, OnProblem, WhenApplicable, WhenSupported, WhenPresent, WhenActiveCall, WhenContext }

/// <summary>
/// Simple is zero; an unset preset is Simple, not Normal.
/// </summary>
public enum PhoneUiPreset { Simple, Normal, All }

public enum PhoneUiControl { Fixed, Toggle, Mode }

/// <summary>
/// Home to Contacts equal PhoneTab in name and value, 0 to 3; Call and Global have no tab.
/// </summary>
public enum PhoneUiGroup { Home, Dial, Calls, Contacts, Call, Global }

/// <summary>
/// Matches PhoneLiveAssistPlatform for 0 to 2 only; casting its Extension (3) or Web (4) gives an
/// unnamed value here.
/// </summary>
public enum PhoneUiPlatform { Android, Ios, Windows }

/// <summary>
/// Positional values: (int)P150 is 3, not 150.
/// </summary>
public enum PhoneUiScale { P100, P115, P130, P150, P175, P200 }

public enum PhoneUiSize { Normal, Larger }

/// <summary>
/// System is zero, the theme an unset field takes.
/// </summary>
public enum PhoneUiTheme { System, Light, Dark }

/// <summary>
/// No explicit values, so each member's number is its position. The order follows no prefix, and
/// inserting anywhere but the end renumbers every later member.
/// </summary>
public enum PhoneUiElement
{
    /// <summary>
    /// Five per row, value = 5 × row + column, counting both from zero; HomeIdentity, row 5 column
    /// 0, is 25.
    /// </summary>
    GlobalTabs, GlobalViewButton, GlobalSettingsButton, GlobalConnectionProblem, GlobalPresenceText,
    GlobalCallBar, GlobalTechDetails, GlobalAiConsent, GlobalDeviceReport, GlobalRingPlanBanner,
    GlobalVendorPowerSteps, SettingsLanguage, LanguageFlag, HelpSummary, DevicesDisconnectConfirm,
    DevicesRow, DevicesEdit, DevicesDisconnect, DevicesProperties, DevicesShowAll,
    ManageUnavailable, GlobalTransportFallback, SettingsRoomPhone, SettingsAutoAnswer, GlobalAutoAnswerBadge,
    HomeIdentity, HomeDnd, HomeAppShortcuts, HomeDndQuick, HomeCheckConnection,
    HomeCallbacks, HomeFavorites, HomeGroups, HomeQueueLoad, HomeHours,
    HomeDevices, HomeRingingNow, DialSearchPaste, DialRecent, DialFavorites,
    DialLineReadiness, DialCallVia, DialDefaultLine, DialConnectViaMyNumber, CallsRowBasics,
    CallsDuration, CallsRecordingMark, CallsWhoAnswered, CallsMissedNotice, CallsRowMenu,
    CallsDevicePersonal, ContactsColleagueSince, ContactsKindFilters, ContactsInCallFilter, ContactsSaveContact,
    ColleagueRemindLater, ContactsMyDescription, ContactsRowMenu, ContactsFreeFilter, ContactsOtherSources,
    ContactsPhoneBookAccess, ContactsConferences, CallCore, CallCriticalStates, CallContextActions,
    CallAddParticipant, CallPark, CallRecord, CallRecordingChip, CallIncomingActions,
    CallAlsoRinging, CallRingGrid, CallNotificationActions, CallNumberUnderName, CallAvatar,
    CallCallerCard, CallCoach, CallQuality, PbxWall, WallScreen,
    PbxConsole, ConsoleScreen, ConsoleOperatorActions, ConsoleReserve, OrderOffer,
    OrderQuote, OrderTopUp, OrderInvoice, OrderPayment, OrderProvisioning,
    OrderHistory, PbxCard, PbxSetup, PbxManage, ManageWizard,
    ManageSettings, ManageTeam, ConsoleMonitor, SettingsVoiceFx, CallVoiceFx,
    SettingsMyPlan, SettingsCheckUpdates, HomeVoicemail, CallLine, CallTranslate,
    SettingsTelLinks, SettingsTranslateLang, SettingsTransferFavorites, CallTransferFavorites, HomeTelLinksHint,
    DialPrefillFromLink, HomePresenceButtons, HomeOnSite, HomeAutoAnswer, CallQuickToggles,
    CallQualitySheet, CallLiveTranscript, CallCoachChecklist, CallTranslateAuto, DialConnectManual,
    DialWaysLine, DialLineInboundOnly, DialTranslate, CallTranslateChip, CallTranslateOffer,
    CallTranslateOfferChip, CallTranslateStopReason, CallTranslateDurationWarn, CallClaimDeskPhone, CallDeclineAll,
    CallNameSource, CallCallerKind, CallNumberNote, CallReason, CallReasonChips,
    CallFamiliar, CallWaitChip, CallDossierButton, CallDossierOpen, CallDeclineCallback,
    CallTransferredBy, CallTransferNote, TransferNote, CallSecretarySummary, SettingsOpenClientOnAnswer,
    DossierHeader, DossierNow, DossierRecentCalls, DossierHistory, DossierLinks,
    DossierBar, CallNumberOrigin, CallGreetingHint, DossierMoney, CallIntercom,
    SettingsCloudLine, HomeCloudLine, CallPathBadge, CallCloudOrigin, CallCloudRecording,
    IntercomEntry, IntercomPair, IntercomMode, IntercomTalk, IntercomPeerLang,
    IntercomFeed, IntercomPointPairCode, IntercomPointLang, IntercomPointMic, IntercomPointFeed,
    IntercomPointDisclosure, IntercomPointVolume, IntercomPointListen, IntercomPointIdle, IntercomPointQuickLangs,
    IntercomPointService, IntercomPointLock, IntercomPointPin, IntercomActiveBar, IntercomLangOffer,
    IntercomLangOfferChip, IntercomLangOfferPoint, IntercomLangNotice, IntercomAutoOffWarn, IntercomStopReason,
    IntercomIssue, IntercomPointIssue, IntercomGuestQr, IntercomGuestCode, IntercomGuestLive,
    IntercomGuestPolicy, IntercomHub, IntercomStands, IntercomPlaceStand, IntercomMore,
    IntercomPointMicState, IntercomKnock, IntercomSolo, TalkEntry, TalkRoster,
    TalkAction, TalkIncoming, TalkScreen, TalkPtt, TalkMode,
    TalkLang, TalkFeed, TalkStandHost, GlobalSipOnboarding, SettingsSipLines,
    SettingsSipAccount, HomeSipLines, CallsLocalLog, SettingsBackgroundMode, GlobalSipBackgroundLimit,
    SettingsWipeLocal, SettingsLocalDiagnostics, SettingsErrorReports, GlobalSwipeActions, CallsSwipeActions,
    CallsHistorySource, CallsRecState, ContactsSwipeActions, BlfSwipeActions, SettingsGestures,
    CallIncomingGesture, CallAnswerRoute, BlfBoard, BlfFilters, BlfEdit,
    BlfPickup, BlfTransfer, GlobalP2pOnboarding, SettingsP2p, SettingsP2pDevices,
    GlobalP2pAddDevice, GlobalP2pPairCode, CallP2pStranger, CallP2pPath, SettingsP2pPrivacy,
    SettingsP2pDiagnostics, BlfPeerLamps, PmHubView, PmHubDaynight, PmHubQuickAddStaff,
    /// <summary>
    /// PmStaffCard is 249 here but 32 in PhoneScreen, and 32 cast to this type is HomeGroups;
    /// convert by name.
    /// </summary>
    PmHubQuickAddTrunk, PmHubQuickSelftest, PmHubQuickBoard, PmStaffList, PmStaffCard,
    PmStaffAdd, PmStaffRename, PmStaffResetPassword, PmStaffDisable, PmStaffDelete,
    PmStaffBindPerson, PmStaffInvite, PmStaffRingToggle, PmStaffTranslatePerson, PmStaffTranslateShared,
    PmStaffTranslateLang, PmStaffFire, PmStaffCalls, PmDeviceView, PmDeviceDiag,
    PmDeviceResetPassword, PmDeviceRevoke, ManageDeviceWake, PmTrunksList, PmTrunkAdd,
    PmTrunkEdit, PmTrunkPasswordReplace, PmTrunkDisable, PmTrunkDelete, PmTrunkTest,
    PmTrunkRegister, PmTrunkDiag, PmTrunkDiagView, PmTrunkTestCall, PmTrunkLines,
    PmTrunkDiscovered, PmTrunkAutoTranslate, PmTrunkCidRules, PmRoutesView, PmRouteSimpleEdit,
    PmRouteToggle, PmRouteComplexEdit, PmOutboundBasic, PmOutboundPatterns, PmRingGroupsEdit,
    PmRouteCheck, PmBlocklistEdit, PmPoliciesView, PmPolicyCallTranslate, PmPolicyAllowRu,
    PmPolicyIntercom, PmPolicyRecording, PmPolicyPresence, PmPolicyConnection, PmSecurityView,
    PmSecurityUnblock, PmDiagView, PmDiagSelftest, PmDiagServer, PmDiagAudit,
    PmDiagThisPhone, PmMoreBilling, PmMoreWizard, PmMoreWebAdmin, PmWizardNumber,
    PmWizardOwnerExtension, PmWizardTeam, PmWizardTeamInvite, PmWizardInbound, PmWizardHours,
    PmWizardVoicemail, PmWizardTestCall, PmWizardDone, PmTwoPane, PlacesBrandGroup,
    PlacesBrandStatus, PlacesLimit, PlacesRuConsent, IncomingBrand, CallBrand,
    /// <summary>
    /// The last member, AccountSignOutAll, is 328; there are 329 members in all.
    /// </summary>
    AccountBrands, AccountBrandDisconnect, AccountBrandReconnect, AccountSignOutAll
}
