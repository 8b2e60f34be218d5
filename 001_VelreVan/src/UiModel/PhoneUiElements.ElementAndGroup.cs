/*
 * Defines a fixed catalogue of phone UI elements and six groups. The Group extension method maps
 * each catalogued element to the group it belongs to. Callers hold a PhoneUiElement and call
 * element.Group() to learn whether it sits with Global, Home, Dial, Calls, Contacts or Call. The
 * mapping is a single switch expression with no shared state, so calls need no particular order.
 * The explicit arms decide the group, not the name prefix or the position in the enum: DevicesRow
 * lands in Home, while DevicesDisconnectConfirm, declared just before it, lands in Global.
 */
using System;

namespace VelreVan.UiModel;

/// <summary>
/// The six groups that Group returns. Members take implicit values 0 through 5 in declaration
/// order, so Global is 0 and is also default(PhoneUiGroup), and Call is 5. Calls and Call differ by
/// one letter but are separate targets: Calls receives only Calls-prefixed elements, while Call
/// receives the Call-prefixed, Dossier and a few other elements. Take care not to swap them when
/// adding arms.
/// </summary>
public enum PhoneUiGroup
{
    /// <summary>
    /// This is the broadest target in Group. Every Settings-prefixed element maps here, since no
    /// Settings group exists. The Pbx, Console, Order, Manage and Pm administration elements, most
    /// Intercom and Talk elements, and the Places and Account elements map here too.
    /// </summary>
    Global,
    /// <summary>
    /// Receives the Home-prefixed elements, plus DevicesRow, DevicesEdit, DevicesDisconnect,
    /// DevicesProperties, DevicesShowAll, IntercomEntry and TalkEntry.
    /// </summary>
    Home,
    /// <summary>
    /// Only Dial-prefixed elements map here, including later additions such as DialPrefillFromLink,
    /// DialWaysLine and DialTranslate.
    /// </summary>
    Dial,
    /// <summary>
    /// Only Calls-prefixed elements map here, including CallsLocalLog, CallsSwipeActions,
    /// CallsHistorySource and CallsRecState further down.
    /// </summary>
    Calls,
    /// <summary>
    /// Receives the Contacts-prefixed elements, plus ColleagueRemindLater, TalkAction, BlfBoard,
    /// BlfFilters, BlfEdit, BlfPickup, BlfSwipeActions and BlfPeerLamps. BlfTransfer is the one Blf
    /// element that goes to Call instead.
    /// </summary>
    Contacts,
    /// <summary>
    /// Receives the Call-prefixed elements (not the Calls ones), the Dossier elements,
    /// TransferNote, BlfTransfer, IncomingBrand and CallBrand.
    /// </summary>
    Call
}

/// <summary>
/// Members take implicit sequential values from 0 (GlobalTabs) in declaration order, whatever the
/// blank lines or several members per line. default(PhoneUiElement) is therefore GlobalTabs, which
/// Group maps to Global. Inserting a member in the middle renumbers every later member, which
/// matters wherever a numeric value is stored or compared. Each new member also needs an arm in
/// Group, because the discard arm there silences the compiler's missing-case check.
/// </summary>
public enum PhoneUiElement
{
    GlobalTabs,
    GlobalViewButton,
    GlobalSettingsButton,
    GlobalConnectionProblem,
    GlobalPresenceText,
    GlobalCallBar,
    GlobalTechDetails,
    GlobalAiConsent,
    GlobalDeviceReport,
    GlobalRingPlanBanner,
    GlobalVendorPowerSteps,
    /// <summary>
    /// Despite their prefixes, SettingsLanguage, LanguageFlag and HelpSummary map to Global, like
    /// the Global-prefixed members above them.
    /// </summary>
    SettingsLanguage,
    LanguageFlag,
    HelpSummary,
    /// <summary>
    /// Group maps this confirmation to Global, while the five Devices members declared right after
    /// it map to Home.
    /// </summary>
    DevicesDisconnectConfirm,
    DevicesRow,
    DevicesEdit,
    DevicesDisconnect,
    DevicesProperties,
    DevicesShowAll,
    /// <summary>
    /// Declared among Home-mapped Devices members, yet Group sends this and the next four members
    /// (GlobalTransportFallback through GlobalAutoAnswerBadge) to Global.
    /// </summary>
    ManageUnavailable,
    GlobalTransportFallback,
    SettingsRoomPhone,
    SettingsAutoAnswer,
    GlobalAutoAnswerBadge,
    /// <summary>
    /// HomeIdentity through HomeRingingNow all map to Home, each by its own arm.
    /// </summary>
    HomeIdentity,
    HomeDnd,
    HomeAppShortcuts,
    HomeDndQuick,
    HomeCheckConnection,
    HomeCallbacks,
    HomeFavorites,
    HomeGroups,
    HomeQueueLoad,
    HomeHours,
    HomeDevices,
    HomeRingingNow,
    DialSearchPaste,
    DialRecent,
    DialFavorites,
    DialLineReadiness,
    DialCallVia,
    DialDefaultLine,
    DialConnectViaMyNumber,
    /// <summary>
    /// These Calls-prefixed members map to Calls, while the similarly named Call members from
    /// CallCore on map to Call.
    /// </summary>
    CallsRowBasics,
    CallsDuration,
    CallsRecordingMark,
    CallsWhoAnswered,
    CallsMissedNotice,
    CallsRowMenu,
    CallsDevicePersonal,
    ContactsColleagueSince,
    ContactsKindFilters,
    ContactsInCallFilter,
    ContactsSaveContact,
    /// <summary>
    /// Has no Contacts prefix, but Group still maps it to Contacts with its neighbours.
    /// </summary>
    ColleagueRemindLater,
    ContactsMyDescription,
    ContactsRowMenu,
    ContactsFreeFilter,
    ContactsOtherSources,
    ContactsPhoneBookAccess,
    ContactsConferences,
    /// <summary>
    /// Start of the first Call block; Group sends all sixteen members from CallCore through
    /// CallQuality to Call.
    /// </summary>
    CallCore,
    CallCriticalStates,
    CallContextActions,
    CallAddParticipant,
    CallPark,
    CallRecord,
    CallRecordingChip,
    CallIncomingActions,
    CallAlsoRinging,
    CallRingGrid,
    CallNotificationActions,
    CallNumberUnderName,
    CallAvatar,
    CallCallerCard,
    CallCoach,
    CallQuality,

    /// <summary>
    /// Start of a block running through ConsoleMonitor (Pbx, Wall, Console, Order and Manage
    /// members); Group maps every member of this block to Global.
    /// </summary>
    PbxWall,
    WallScreen,
    PbxConsole,
    ConsoleScreen,
    ConsoleOperatorActions,
    ConsoleReserve,
    OrderOffer,
    OrderQuote,
    OrderTopUp,
    OrderInvoice,
    OrderPayment,
    OrderProvisioning,
    OrderHistory,
    PbxCard,
    PbxSetup,
    PbxManage,
    ManageWizard,
    ManageSettings,
    ManageTeam,
    ConsoleMonitor,

    /// <summary>
    /// The pair is split by prefix: SettingsVoiceFx goes to Global and CallVoiceFx to Call.
    /// SettingsTransferFavorites and CallTransferFavorites are split the same way.
    /// </summary>
    SettingsVoiceFx,
    CallVoiceFx,
    SettingsMyPlan,
    SettingsCheckUpdates,
    /// <summary>
    /// Added apart from the first Home block but still mapped to Home.
    /// </summary>
    HomeVoicemail,
    CallLine,
    CallTranslate,
    /// <summary>
    /// The tel-link members are spread by prefix: SettingsTelLinks to Global, HomeTelLinksHint to
    /// Home, DialPrefillFromLink to Dial.
    /// </summary>
    SettingsTelLinks,
    SettingsTranslateLang,
    SettingsTransferFavorites,
    CallTransferFavorites,
    HomeTelLinksHint,
    DialPrefillFromLink,
    HomePresenceButtons,
    HomeOnSite,
    HomeAutoAnswer,
    CallQuickToggles,
    CallQualitySheet,
    CallLiveTranscript,
    CallCoachChecklist,
    CallTranslateAuto,
    /// <summary>
    /// These Dial members sit between Call members in declaration but map to Dial, not Call.
    /// </summary>
    DialConnectManual,
    DialWaysLine,
    DialLineInboundOnly,
    DialTranslate,
    CallTranslateChip,
    CallTranslateOffer,
    CallTranslateOfferChip,
    CallTranslateStopReason,
    CallTranslateDurationWarn,
    CallClaimDeskPhone,
    CallDeclineAll,
    CallNameSource,
    CallCallerKind,
    CallNumberNote,
    CallReason,
    CallReasonChips,
    CallFamiliar,
    CallWaitChip,
    CallDossierButton,
    CallDossierOpen,
    CallDeclineCallback,
    CallTransferredBy,
    CallTransferNote,
    /// <summary>
    /// Has no Call prefix, yet Group maps it to Call, as it does CallTransferNote just above.
    /// </summary>
    TransferNote,
    CallSecretarySummary,
    /// <summary>
    /// A Settings member declared among Call members; Group maps it to Global like every other
    /// Settings member.
    /// </summary>
    SettingsOpenClientOnAnswer,
    /// <summary>
    /// The Dossier members, including DossierMoney further down, map to Call; there is no separate
    /// group for them.
    /// </summary>
    DossierHeader,
    DossierNow,
    DossierRecentCalls,
    DossierHistory,
    DossierLinks,
    DossierBar,
    CallNumberOrigin,
    CallGreetingHint,
    DossierMoney,
    CallIntercom,
    /// <summary>
    /// The cloud-line members follow their prefixes: SettingsCloudLine to Global, HomeCloudLine to
    /// Home, CallPathBadge, CallCloudOrigin and CallCloudRecording to Call.
    /// </summary>
    SettingsCloudLine,
    HomeCloudLine,
    CallPathBadge,
    CallCloudOrigin,
    CallCloudRecording,

    /// <summary>
    /// IntercomEntry is the only Intercom-prefixed member that Group sends to Home. The other
    /// thirty-seven are split over two or-pattern arms, and both arms return Global, so moving a
    /// member between those arms changes no result.
    /// </summary>
    IntercomEntry,
    IntercomPair,
    IntercomMode,
    IntercomTalk,
    IntercomPeerLang,
    /// <summary>
    /// Group sends IntercomFeed, IntercomPointFeed and the other point-side members to Global, the
    /// same group as the pairing and guest members.
    /// </summary>
    IntercomFeed,
    IntercomPointPairCode,
    IntercomPointLang,
    IntercomPointMic,
    IntercomPointFeed,
    IntercomPointDisclosure,
    IntercomPointVolume,
    IntercomPointListen,
    IntercomPointIdle,
    IntercomPointQuickLangs,
    IntercomPointService,
    IntercomPointLock,
    IntercomPointPin,
    IntercomActiveBar,
    IntercomLangOffer,
    IntercomLangOfferChip,
    IntercomLangOfferPoint,
    IntercomLangNotice,
    IntercomAutoOffWarn,
    IntercomStopReason,
    IntercomIssue,
    IntercomPointIssue,
    IntercomGuestQr,
    IntercomGuestCode,
    IntercomGuestLive,
    IntercomGuestPolicy,
    IntercomHub,
    IntercomStands,
    IntercomPlaceStand,
    IntercomMore,
    IntercomPointMicState,
    IntercomKnock,
    IntercomSolo,

    /// <summary>
    /// The Talk members are split three ways: TalkEntry to Home, TalkAction to Contacts, and the
    /// remaining eight to Global.
    /// </summary>
    TalkEntry,
    TalkRoster,
    TalkAction,
    TalkIncoming,
    TalkScreen,
    TalkPtt,
    TalkMode,
    TalkLang,
    TalkFeed,
    TalkStandHost,

    /// <summary>
    /// Members of this SIP block follow their prefixes: Global and Settings to Global, HomeSipLines
    /// to Home, CallsLocalLog to Calls.
    /// </summary>
    GlobalSipOnboarding,
    SettingsSipLines,
    SettingsSipAccount,
    HomeSipLines,
    CallsLocalLog,
    SettingsBackgroundMode,
    GlobalSipBackgroundLimit,
    SettingsWipeLocal,
    SettingsLocalDiagnostics,
    SettingsErrorReports,
    /// <summary>
    /// Each swipe-action member maps by its own prefix: GlobalSwipeActions to Global,
    /// CallsSwipeActions to Calls, ContactsSwipeActions to Contacts. BlfSwipeActions also goes to
    /// Contacts.
    /// </summary>
    GlobalSwipeActions,
    CallsSwipeActions,
    CallsHistorySource,
    CallsRecState,
    ContactsSwipeActions,
    BlfSwipeActions,
    SettingsGestures,
    /// <summary>
    /// Both gesture-related Call members map to Call, while SettingsGestures just above maps to
    /// Global.
    /// </summary>
    CallIncomingGesture,
    CallAnswerRoute,
    /// <summary>
    /// BlfBoard, BlfFilters, BlfEdit and BlfPickup map to Contacts, but BlfTransfer below maps to
    /// Call.
    /// </summary>
    BlfBoard,
    BlfFilters,
    BlfEdit,
    BlfPickup,
    BlfTransfer,

    /// <summary>
    /// In this block the Global and Settings members map to Global, CallP2pStranger and CallP2pPath
    /// map to Call, and BlfPeerLamps maps to Contacts.
    /// </summary>
    GlobalP2pOnboarding,
    SettingsP2p,
    SettingsP2pDevices,
    GlobalP2pAddDevice,
    GlobalP2pPairCode,
    CallP2pStranger,
    CallP2pPath,
    SettingsP2pPrivacy,
    SettingsP2pDiagnostics,
    BlfPeerLamps,

    /// <summary>
    /// Several members share each line here, but each still takes the next sequential value. All
    /// Pm-prefixed members through PmTwoPane, together with ManageDeviceWake, are matched by one
    /// or-pattern arm in Group that returns Global.
    /// </summary>
    PmHubView, PmHubDaynight, PmHubQuickAddStaff, PmHubQuickAddTrunk,
    PmHubQuickSelftest, PmHubQuickBoard,
    PmStaffList, PmStaffCard, PmStaffAdd, PmStaffRename,
    PmStaffResetPassword, PmStaffDisable, PmStaffDelete, PmStaffBindPerson,
    PmStaffInvite, PmStaffRingToggle, PmStaffTranslatePerson, PmStaffTranslateShared,
    PmStaffTranslateLang, PmStaffFire, PmStaffCalls,
    PmDeviceView, PmDeviceDiag, PmDeviceResetPassword, PmDeviceRevoke, ManageDeviceWake,
    PmTrunksList, PmTrunkAdd, PmTrunkEdit, PmTrunkPasswordReplace, PmTrunkDisable,
    PmTrunkDelete, PmTrunkTest, PmTrunkRegister, PmTrunkDiag, PmTrunkDiagView,
    PmTrunkTestCall, PmTrunkLines, PmTrunkDiscovered, PmTrunkAutoTranslate,
    PmTrunkCidRules,
    PmRoutesView, PmRouteSimpleEdit, PmRouteToggle, PmRouteComplexEdit,
    PmOutboundBasic, PmOutboundPatterns, PmRingGroupsEdit, PmRouteCheck,
    PmBlocklistEdit,
    PmPoliciesView, PmPolicyCallTranslate, PmPolicyAllowRu, PmPolicyIntercom,
    PmPolicyRecording, PmPolicyPresence, PmPolicyConnection,
    PmSecurityView, PmSecurityUnblock,
    PmDiagView, PmDiagSelftest, PmDiagServer, PmDiagAudit, PmDiagThisPhone,
    PmMoreBilling, PmMoreWizard, PmMoreWebAdmin,
    PmWizardNumber, PmWizardOwnerExtension, PmWizardTeam, PmWizardTeamInvite,
    PmWizardInbound, PmWizardHours, PmWizardVoicemail, PmWizardTestCall,
    PmWizardDone, PmTwoPane,
    /// <summary>
    /// The Places members and AccountBrands, AccountBrandDisconnect and AccountBrandReconnect share
    /// one Global arm.
    /// </summary>
    PlacesBrandGroup, PlacesBrandStatus, PlacesLimit, PlacesRuConsent,
    /// <summary>
    /// IncomingBrand and CallBrand are the only brand members that Group sends to Call;
    /// AccountBrands on this line goes to Global.
    /// </summary>
    IncomingBrand, CallBrand, AccountBrands,
    /// <summary>
    /// AccountSignOutAll has its own arm returning Global. It is the last member before the
    /// documented GlobalSipSecretMemoryOnly, which also maps to Global.
    /// </summary>
    AccountBrandDisconnect, AccountBrandReconnect, AccountSignOutAll,
    /// <summary>
    /// The warning that the SIP line secrets are kept in memory only; maps to Global like
    /// GlobalSipBackgroundLimit.
    /// </summary>
    GlobalSipSecretMemoryOnly,
}

public static partial class PhoneUiElements
{
    /// <summary>
    /// Extension method, so callers write element.Group(). The switch expression tests arms top to
    /// bottom and returns the first match. Listing a member that an earlier arm already matches is
    /// a compile error, so each member has at most one arm. Because of the final discard arm, the
    /// compiler gives no warning for unmapped members. A member without an arm, or an integer cast
    /// such as (PhoneUiElement)9999 that names no member, throws ArgumentOutOfRangeException with
    /// parameter name "v". Example: DialRecent.Group() returns Dial, and BlfTransfer.Group()
    /// returns Call.
    /// </summary>
    public static PhoneUiGroup Group(this PhoneUiElement v) => v switch
    {
        PhoneUiElement.GlobalTabs => PhoneUiGroup.Global,
        PhoneUiElement.GlobalViewButton => PhoneUiGroup.Global,
        PhoneUiElement.GlobalSettingsButton => PhoneUiGroup.Global,
        PhoneUiElement.GlobalConnectionProblem => PhoneUiGroup.Global,
        PhoneUiElement.GlobalPresenceText => PhoneUiGroup.Global,
        PhoneUiElement.GlobalCallBar => PhoneUiGroup.Global,
        PhoneUiElement.GlobalTechDetails => PhoneUiGroup.Global,
        PhoneUiElement.GlobalAiConsent => PhoneUiGroup.Global,
        PhoneUiElement.GlobalDeviceReport => PhoneUiGroup.Global,
        PhoneUiElement.GlobalRingPlanBanner => PhoneUiGroup.Global,
        PhoneUiElement.GlobalVendorPowerSteps => PhoneUiGroup.Global,
        PhoneUiElement.SettingsLanguage => PhoneUiGroup.Global,
        PhoneUiElement.LanguageFlag => PhoneUiGroup.Global,
        PhoneUiElement.HelpSummary => PhoneUiGroup.Global,
        PhoneUiElement.DevicesDisconnectConfirm => PhoneUiGroup.Global,

        PhoneUiElement.DevicesRow => PhoneUiGroup.Home,
        PhoneUiElement.DevicesEdit => PhoneUiGroup.Home,
        PhoneUiElement.DevicesDisconnect => PhoneUiGroup.Home,
        PhoneUiElement.DevicesProperties => PhoneUiGroup.Home,
        PhoneUiElement.DevicesShowAll => PhoneUiGroup.Home,
        PhoneUiElement.ManageUnavailable => PhoneUiGroup.Global,
        PhoneUiElement.GlobalTransportFallback => PhoneUiGroup.Global,
        PhoneUiElement.SettingsRoomPhone => PhoneUiGroup.Global,
        PhoneUiElement.SettingsAutoAnswer => PhoneUiGroup.Global,
        PhoneUiElement.GlobalAutoAnswerBadge => PhoneUiGroup.Global,
        PhoneUiElement.HomeIdentity => PhoneUiGroup.Home,
        PhoneUiElement.HomeDnd => PhoneUiGroup.Home,
        PhoneUiElement.HomeAppShortcuts => PhoneUiGroup.Home,
        PhoneUiElement.HomeDndQuick => PhoneUiGroup.Home,
        PhoneUiElement.HomeCheckConnection => PhoneUiGroup.Home,
        PhoneUiElement.HomeCallbacks => PhoneUiGroup.Home,
        PhoneUiElement.HomeFavorites => PhoneUiGroup.Home,
        PhoneUiElement.HomeGroups => PhoneUiGroup.Home,
        PhoneUiElement.HomeQueueLoad => PhoneUiGroup.Home,
        PhoneUiElement.HomeHours => PhoneUiGroup.Home,
        PhoneUiElement.HomeDevices => PhoneUiGroup.Home,
        PhoneUiElement.HomeRingingNow => PhoneUiGroup.Home,

        PhoneUiElement.DialSearchPaste => PhoneUiGroup.Dial,
        PhoneUiElement.DialRecent => PhoneUiGroup.Dial,
        PhoneUiElement.DialFavorites => PhoneUiGroup.Dial,
        PhoneUiElement.DialLineReadiness => PhoneUiGroup.Dial,
        PhoneUiElement.DialCallVia => PhoneUiGroup.Dial,
        PhoneUiElement.DialDefaultLine => PhoneUiGroup.Dial,
        PhoneUiElement.DialConnectViaMyNumber => PhoneUiGroup.Dial,

        PhoneUiElement.CallsRowBasics => PhoneUiGroup.Calls,
        PhoneUiElement.CallsDuration => PhoneUiGroup.Calls,
        PhoneUiElement.CallsRecordingMark => PhoneUiGroup.Calls,
        PhoneUiElement.CallsWhoAnswered => PhoneUiGroup.Calls,
        PhoneUiElement.CallsMissedNotice => PhoneUiGroup.Calls,
        PhoneUiElement.CallsRowMenu => PhoneUiGroup.Calls,
        PhoneUiElement.CallsDevicePersonal => PhoneUiGroup.Calls,

        PhoneUiElement.ContactsColleagueSince => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsKindFilters => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsInCallFilter => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsSaveContact => PhoneUiGroup.Contacts,
        PhoneUiElement.ColleagueRemindLater => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsMyDescription => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsRowMenu => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsFreeFilter => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsOtherSources => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsPhoneBookAccess => PhoneUiGroup.Contacts,
        PhoneUiElement.ContactsConferences => PhoneUiGroup.Contacts,

        PhoneUiElement.CallCore => PhoneUiGroup.Call,
        PhoneUiElement.CallCriticalStates => PhoneUiGroup.Call,
        PhoneUiElement.CallContextActions => PhoneUiGroup.Call,
        PhoneUiElement.CallAddParticipant => PhoneUiGroup.Call,
        PhoneUiElement.CallPark => PhoneUiGroup.Call,
        PhoneUiElement.CallRecord => PhoneUiGroup.Call,
        PhoneUiElement.CallRecordingChip => PhoneUiGroup.Call,
        PhoneUiElement.CallIncomingActions => PhoneUiGroup.Call,
        PhoneUiElement.CallAlsoRinging => PhoneUiGroup.Call,
        PhoneUiElement.CallRingGrid => PhoneUiGroup.Call,
        PhoneUiElement.CallNotificationActions => PhoneUiGroup.Call,
        PhoneUiElement.CallNumberUnderName => PhoneUiGroup.Call,
        PhoneUiElement.CallAvatar => PhoneUiGroup.Call,
        PhoneUiElement.CallCallerCard => PhoneUiGroup.Call,
        PhoneUiElement.CallCoach => PhoneUiGroup.Call,
        PhoneUiElement.CallQuality => PhoneUiGroup.Call,

        PhoneUiElement.PbxWall => PhoneUiGroup.Global,
        PhoneUiElement.WallScreen => PhoneUiGroup.Global,

        PhoneUiElement.PbxConsole => PhoneUiGroup.Global,
        PhoneUiElement.ConsoleScreen => PhoneUiGroup.Global,
        PhoneUiElement.ConsoleOperatorActions => PhoneUiGroup.Global,
        PhoneUiElement.ConsoleReserve => PhoneUiGroup.Global,
        PhoneUiElement.OrderOffer => PhoneUiGroup.Global,
        PhoneUiElement.OrderQuote => PhoneUiGroup.Global,
        PhoneUiElement.OrderTopUp => PhoneUiGroup.Global,
        PhoneUiElement.OrderInvoice => PhoneUiGroup.Global,
        PhoneUiElement.OrderPayment => PhoneUiGroup.Global,
        PhoneUiElement.OrderProvisioning => PhoneUiGroup.Global,
        PhoneUiElement.OrderHistory => PhoneUiGroup.Global,
        PhoneUiElement.PbxCard => PhoneUiGroup.Global,
        PhoneUiElement.PbxSetup => PhoneUiGroup.Global,

        PhoneUiElement.PbxManage => PhoneUiGroup.Global,
        PhoneUiElement.ManageWizard => PhoneUiGroup.Global,
        PhoneUiElement.ManageSettings => PhoneUiGroup.Global,
        PhoneUiElement.ManageTeam => PhoneUiGroup.Global,
        PhoneUiElement.ConsoleMonitor => PhoneUiGroup.Global,

        PhoneUiElement.SettingsVoiceFx => PhoneUiGroup.Global,
        PhoneUiElement.CallVoiceFx => PhoneUiGroup.Call,

        PhoneUiElement.SettingsMyPlan => PhoneUiGroup.Global,
        PhoneUiElement.SettingsCheckUpdates => PhoneUiGroup.Global,

        PhoneUiElement.HomeVoicemail => PhoneUiGroup.Home,

        PhoneUiElement.CallLine => PhoneUiGroup.Call,
        PhoneUiElement.CallTranslate => PhoneUiGroup.Call,

        PhoneUiElement.SettingsTelLinks => PhoneUiGroup.Global,
        PhoneUiElement.SettingsTranslateLang => PhoneUiGroup.Global,
        PhoneUiElement.SettingsTransferFavorites => PhoneUiGroup.Global,
        PhoneUiElement.CallTransferFavorites => PhoneUiGroup.Call,
        PhoneUiElement.HomeTelLinksHint => PhoneUiGroup.Home,
        PhoneUiElement.DialPrefillFromLink => PhoneUiGroup.Dial,
        PhoneUiElement.HomePresenceButtons => PhoneUiGroup.Home,
        PhoneUiElement.HomeOnSite => PhoneUiGroup.Home,
        PhoneUiElement.HomeAutoAnswer => PhoneUiGroup.Home,

        PhoneUiElement.CallQuickToggles => PhoneUiGroup.Call,
        PhoneUiElement.CallQualitySheet => PhoneUiGroup.Call,
        PhoneUiElement.CallLiveTranscript => PhoneUiGroup.Call,
        PhoneUiElement.CallCoachChecklist => PhoneUiGroup.Call,
        PhoneUiElement.CallTranslateAuto => PhoneUiGroup.Call,
        PhoneUiElement.DialConnectManual => PhoneUiGroup.Dial,
        PhoneUiElement.DialWaysLine => PhoneUiGroup.Dial,
        PhoneUiElement.DialLineInboundOnly => PhoneUiGroup.Dial,
        PhoneUiElement.DialTranslate => PhoneUiGroup.Dial,
        PhoneUiElement.CallTranslateChip => PhoneUiGroup.Call,
        PhoneUiElement.CallTranslateOffer => PhoneUiGroup.Call,
        PhoneUiElement.CallTranslateOfferChip => PhoneUiGroup.Call,
        PhoneUiElement.CallTranslateStopReason => PhoneUiGroup.Call,
        PhoneUiElement.CallTranslateDurationWarn => PhoneUiGroup.Call,
        PhoneUiElement.CallClaimDeskPhone => PhoneUiGroup.Call,
        PhoneUiElement.CallDeclineAll => PhoneUiGroup.Call,
        PhoneUiElement.CallNameSource => PhoneUiGroup.Call,
        PhoneUiElement.CallCallerKind => PhoneUiGroup.Call,
        PhoneUiElement.CallNumberNote => PhoneUiGroup.Call,
        PhoneUiElement.CallReason => PhoneUiGroup.Call,
        PhoneUiElement.CallReasonChips => PhoneUiGroup.Call,
        PhoneUiElement.CallFamiliar => PhoneUiGroup.Call,
        PhoneUiElement.CallWaitChip => PhoneUiGroup.Call,
        PhoneUiElement.CallDossierButton => PhoneUiGroup.Call,
        PhoneUiElement.CallDossierOpen => PhoneUiGroup.Call,
        PhoneUiElement.CallDeclineCallback => PhoneUiGroup.Call,
        PhoneUiElement.CallTransferredBy => PhoneUiGroup.Call,
        PhoneUiElement.CallTransferNote => PhoneUiGroup.Call,
        PhoneUiElement.TransferNote => PhoneUiGroup.Call,
        PhoneUiElement.CallSecretarySummary => PhoneUiGroup.Call,
        PhoneUiElement.SettingsOpenClientOnAnswer => PhoneUiGroup.Global,
        PhoneUiElement.DossierHeader => PhoneUiGroup.Call,
        PhoneUiElement.DossierNow => PhoneUiGroup.Call,
        PhoneUiElement.DossierRecentCalls => PhoneUiGroup.Call,
        PhoneUiElement.DossierHistory => PhoneUiGroup.Call,
        PhoneUiElement.DossierLinks => PhoneUiGroup.Call,
        PhoneUiElement.DossierBar => PhoneUiGroup.Call,
        PhoneUiElement.CallNumberOrigin => PhoneUiGroup.Call,
        PhoneUiElement.CallGreetingHint => PhoneUiGroup.Call,
        PhoneUiElement.DossierMoney => PhoneUiGroup.Call,
        PhoneUiElement.CallIntercom => PhoneUiGroup.Call,
        PhoneUiElement.SettingsCloudLine => PhoneUiGroup.Global,
        PhoneUiElement.HomeCloudLine => PhoneUiGroup.Home,
        PhoneUiElement.CallPathBadge => PhoneUiGroup.Call,
        PhoneUiElement.CallCloudOrigin => PhoneUiGroup.Call,
        PhoneUiElement.CallCloudRecording => PhoneUiGroup.Call,

        PhoneUiElement.IntercomEntry => PhoneUiGroup.Home,

        PhoneUiElement.IntercomPair
        or PhoneUiElement.IntercomMode or PhoneUiElement.IntercomPointPairCode
        or PhoneUiElement.IntercomPointMicState
                                    or PhoneUiElement.IntercomLangOffer
        or PhoneUiElement.IntercomLangOfferPoint or PhoneUiElement.IntercomAutoOffWarn
        or PhoneUiElement.IntercomGuestLive or PhoneUiElement.IntercomGuestPolicy
        or PhoneUiElement.IntercomPlaceStand
                                    => PhoneUiGroup.Global,

        PhoneUiElement.IntercomTalk or PhoneUiElement.IntercomPeerLang
        or PhoneUiElement.IntercomFeed or PhoneUiElement.IntercomPointLang
        or PhoneUiElement.IntercomPointMic or PhoneUiElement.IntercomPointFeed
        or PhoneUiElement.IntercomPointDisclosure or PhoneUiElement.IntercomPointVolume
        or PhoneUiElement.IntercomPointListen or PhoneUiElement.IntercomPointIdle
        or PhoneUiElement.IntercomPointQuickLangs or PhoneUiElement.IntercomPointService
        or PhoneUiElement.IntercomPointLock or PhoneUiElement.IntercomPointPin
        or PhoneUiElement.IntercomActiveBar or PhoneUiElement.IntercomLangOfferChip
        or PhoneUiElement.IntercomLangNotice or PhoneUiElement.IntercomStopReason
        or PhoneUiElement.IntercomIssue or PhoneUiElement.IntercomPointIssue
        or PhoneUiElement.IntercomGuestQr or PhoneUiElement.IntercomGuestCode
        or PhoneUiElement.IntercomHub or PhoneUiElement.IntercomStands
        or PhoneUiElement.IntercomMore or PhoneUiElement.IntercomKnock
        or PhoneUiElement.IntercomSolo
            => PhoneUiGroup.Global,

        PhoneUiElement.TalkEntry => PhoneUiGroup.Home,
        PhoneUiElement.TalkRoster => PhoneUiGroup.Global,
        PhoneUiElement.TalkAction => PhoneUiGroup.Contacts,
        PhoneUiElement.TalkIncoming => PhoneUiGroup.Global,
        PhoneUiElement.TalkScreen => PhoneUiGroup.Global,
        PhoneUiElement.TalkPtt => PhoneUiGroup.Global,
        PhoneUiElement.TalkMode => PhoneUiGroup.Global,
        PhoneUiElement.TalkLang => PhoneUiGroup.Global,
        PhoneUiElement.TalkFeed => PhoneUiGroup.Global,
        PhoneUiElement.TalkStandHost => PhoneUiGroup.Global,

        PhoneUiElement.GlobalSipOnboarding => PhoneUiGroup.Global,
        PhoneUiElement.SettingsSipLines => PhoneUiGroup.Global,
        PhoneUiElement.SettingsSipAccount => PhoneUiGroup.Global,
        PhoneUiElement.HomeSipLines => PhoneUiGroup.Home,
        PhoneUiElement.CallsLocalLog => PhoneUiGroup.Calls,

        PhoneUiElement.SettingsBackgroundMode => PhoneUiGroup.Global,
        PhoneUiElement.GlobalSipBackgroundLimit => PhoneUiGroup.Global,

        PhoneUiElement.SettingsWipeLocal => PhoneUiGroup.Global,
        PhoneUiElement.SettingsLocalDiagnostics => PhoneUiGroup.Global,
        PhoneUiElement.SettingsErrorReports => PhoneUiGroup.Global,

        PhoneUiElement.GlobalSwipeActions => PhoneUiGroup.Global,
        PhoneUiElement.CallsSwipeActions => PhoneUiGroup.Calls,
        PhoneUiElement.CallsHistorySource => PhoneUiGroup.Calls,
        PhoneUiElement.CallsRecState => PhoneUiGroup.Calls,
        PhoneUiElement.ContactsSwipeActions => PhoneUiGroup.Contacts,
        PhoneUiElement.BlfSwipeActions => PhoneUiGroup.Contacts,
        PhoneUiElement.SettingsGestures => PhoneUiGroup.Global,
        PhoneUiElement.CallIncomingGesture => PhoneUiGroup.Call,
        PhoneUiElement.CallAnswerRoute => PhoneUiGroup.Call,

        PhoneUiElement.BlfBoard => PhoneUiGroup.Contacts,
        PhoneUiElement.BlfFilters => PhoneUiGroup.Contacts,
        PhoneUiElement.BlfEdit => PhoneUiGroup.Contacts,
        PhoneUiElement.BlfPickup => PhoneUiGroup.Contacts,
        PhoneUiElement.BlfTransfer => PhoneUiGroup.Call,

        PhoneUiElement.GlobalP2pOnboarding => PhoneUiGroup.Global,
        PhoneUiElement.SettingsP2p => PhoneUiGroup.Global,
        PhoneUiElement.SettingsP2pDevices => PhoneUiGroup.Global,
        PhoneUiElement.GlobalP2pAddDevice => PhoneUiGroup.Global,
        PhoneUiElement.GlobalP2pPairCode => PhoneUiGroup.Global,
        PhoneUiElement.CallP2pStranger => PhoneUiGroup.Call,
        PhoneUiElement.CallP2pPath => PhoneUiGroup.Call,
        PhoneUiElement.SettingsP2pPrivacy => PhoneUiGroup.Global,
        PhoneUiElement.SettingsP2pDiagnostics => PhoneUiGroup.Global,
        PhoneUiElement.BlfPeerLamps => PhoneUiGroup.Contacts,

        PhoneUiElement.PmHubView
        or PhoneUiElement.PmHubDaynight or PhoneUiElement.PmHubQuickAddStaff
        or PhoneUiElement.PmHubQuickAddTrunk or PhoneUiElement.PmHubQuickSelftest
        or PhoneUiElement.PmHubQuickBoard
        or PhoneUiElement.PmStaffList or PhoneUiElement.PmStaffCard
        or PhoneUiElement.PmStaffAdd or PhoneUiElement.PmStaffRename
        or PhoneUiElement.PmStaffResetPassword or PhoneUiElement.PmStaffDisable
        or PhoneUiElement.PmStaffDelete or PhoneUiElement.PmStaffBindPerson
        or PhoneUiElement.PmStaffInvite or PhoneUiElement.PmStaffRingToggle
        or PhoneUiElement.PmStaffTranslatePerson or PhoneUiElement.PmStaffTranslateShared
        or PhoneUiElement.PmStaffTranslateLang or PhoneUiElement.PmStaffFire
        or PhoneUiElement.PmStaffCalls
        or PhoneUiElement.PmDeviceView or PhoneUiElement.PmDeviceDiag
        or PhoneUiElement.PmDeviceResetPassword or PhoneUiElement.PmDeviceRevoke
        or PhoneUiElement.ManageDeviceWake
        or PhoneUiElement.PmTrunksList or PhoneUiElement.PmTrunkAdd
        or PhoneUiElement.PmTrunkEdit or PhoneUiElement.PmTrunkPasswordReplace
        or PhoneUiElement.PmTrunkDisable or PhoneUiElement.PmTrunkDelete
        or PhoneUiElement.PmTrunkTest or PhoneUiElement.PmTrunkRegister
        or PhoneUiElement.PmTrunkDiag or PhoneUiElement.PmTrunkDiagView
        or PhoneUiElement.PmTrunkTestCall or PhoneUiElement.PmTrunkLines
        or PhoneUiElement.PmTrunkDiscovered or PhoneUiElement.PmTrunkAutoTranslate
        or PhoneUiElement.PmTrunkCidRules
        or PhoneUiElement.PmRoutesView or PhoneUiElement.PmRouteSimpleEdit
        or PhoneUiElement.PmRouteToggle or PhoneUiElement.PmRouteComplexEdit
        or PhoneUiElement.PmOutboundBasic or PhoneUiElement.PmOutboundPatterns
        or PhoneUiElement.PmRingGroupsEdit or PhoneUiElement.PmRouteCheck
        or PhoneUiElement.PmBlocklistEdit
        or PhoneUiElement.PmPoliciesView or PhoneUiElement.PmPolicyCallTranslate
        or PhoneUiElement.PmPolicyAllowRu or PhoneUiElement.PmPolicyIntercom
        or PhoneUiElement.PmPolicyRecording or PhoneUiElement.PmPolicyPresence
        or PhoneUiElement.PmPolicyConnection
        or PhoneUiElement.PmSecurityView or PhoneUiElement.PmSecurityUnblock
        or PhoneUiElement.PmDiagView or PhoneUiElement.PmDiagSelftest
        or PhoneUiElement.PmDiagServer or PhoneUiElement.PmDiagAudit
        or PhoneUiElement.PmDiagThisPhone
        or PhoneUiElement.PmMoreBilling or PhoneUiElement.PmMoreWizard
        or PhoneUiElement.PmMoreWebAdmin
        or PhoneUiElement.PmWizardNumber or PhoneUiElement.PmWizardOwnerExtension
        or PhoneUiElement.PmWizardTeam or PhoneUiElement.PmWizardTeamInvite
        or PhoneUiElement.PmWizardInbound or PhoneUiElement.PmWizardHours
        or PhoneUiElement.PmWizardVoicemail or PhoneUiElement.PmWizardTestCall
        or PhoneUiElement.PmWizardDone
        or PhoneUiElement.PmTwoPane
        => PhoneUiGroup.Global,

        PhoneUiElement.PlacesBrandGroup or PhoneUiElement.PlacesBrandStatus
        or PhoneUiElement.PlacesLimit or PhoneUiElement.PlacesRuConsent
        or PhoneUiElement.AccountBrands or PhoneUiElement.AccountBrandDisconnect
        or PhoneUiElement.AccountBrandReconnect
                                        => PhoneUiGroup.Global,

        PhoneUiElement.IncomingBrand or PhoneUiElement.CallBrand
                                        => PhoneUiGroup.Call,

        PhoneUiElement.AccountSignOutAll => PhoneUiGroup.Global,

        PhoneUiElement.GlobalSipSecretMemoryOnly => PhoneUiGroup.Global,

        _ => throw new ArgumentOutOfRangeException(nameof(v)),
    };
}
