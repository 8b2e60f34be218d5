/*
 * Resolves a dotted control id, written as a screen prefix and a control name, to a single
 * PhoneUiElement value, and returns null when the id is not recognised. The static method Of does
 * the whole job as one string switch. It reads and writes no state, so calls can come in any order
 * or at the same time. The ids are never split or parsed, so the full literal is the only key.
 * Callers must handle the null result themselves, because an unknown id is never reported as an
 * error.
 */
namespace VelreVan.UiModel;

/// <summary>
/// Resolves a freeform control id (екран.контрол) to its closed
/// <see cref="PhoneUiElement"/>. Null когда id невідомий.
/// </summary>
public static partial class PhoneUiElements
{
    /// <summary>
    /// Looks up the id against the case labels and returns the matching member, or null if none
    /// matches. A C# string switch compares ordinally, so matching is exact and case-sensitive. For
    /// example, Of("home.dnd") returns HomeDnd, while Of("Home.DND"), Of("home.dnd ") and Of("")
    /// all reach the final return and yield null. A null id matches no constant label either, so it
    /// also returns null instead of throwing.
    /// </summary>
    public static PhoneUiElement? Of(string id)
    {
        // Every label is a distinct constant, so the order of the cases never changes which one
        // matches. Adding a label that repeats an existing string is a compile error, which
        // guarantees that each id string leads to at most one element.
        switch (id)
        {
            // The "global." prefix belongs to the literal like any other text. Nothing here checks
            // or strips it, so "tabs" alone or "global.Tabs" both return null.
            case "global.tabs": return PhoneUiElement.GlobalTabs;
            case "global.viewButton": return PhoneUiElement.GlobalViewButton;
            case "global.settingsButton": return PhoneUiElement.GlobalSettingsButton;
            case "global.connectionProblem": return PhoneUiElement.GlobalConnectionProblem;
            case "global.presenceText": return PhoneUiElement.GlobalPresenceText;
            case "global.callBar": return PhoneUiElement.GlobalCallBar;
            case "global.techDetails": return PhoneUiElement.GlobalTechDetails;
            case "global.aiConsent": return PhoneUiElement.GlobalAiConsent;
            case "global.deviceReport": return PhoneUiElement.GlobalDeviceReport;
            case "global.ringPlanBanner": return PhoneUiElement.GlobalRingPlanBanner;
            case "global.vendorPowerSteps": return PhoneUiElement.GlobalVendorPowerSteps;
            // Here "settings.language" and "language.flag" are two separate keys. Because prefixes
            // are not nested, "settings.language.flag" matches neither and returns null.
            case "settings.language": return PhoneUiElement.SettingsLanguage;
            case "language.flag": return PhoneUiElement.LanguageFlag;
            case "help.summary": return PhoneUiElement.HelpSummary;
            // The devices.* ids map one to one onto Devices* members. Only the exact suffixes
            // listed here resolve; any other devices.* id returns null.
            case "devices.disconnectConfirm": return PhoneUiElement.DevicesDisconnectConfirm;
            case "devices.row": return PhoneUiElement.DevicesRow;
            case "devices.edit": return PhoneUiElement.DevicesEdit;
            case "devices.disconnect": return PhoneUiElement.DevicesDisconnect;
            case "devices.properties": return PhoneUiElement.DevicesProperties;
            case "devices.showAll": return PhoneUiElement.DevicesShowAll;
            case "manage.unavailable": return PhoneUiElement.ManageUnavailable;
            // This id sits among ids with other prefixes, but its position has no effect. The
            // lookup finds it the same way wherever it is placed in the switch.
            case "global.transportFallback": return PhoneUiElement.GlobalTransportFallback;
            case "settings.roomPhone": return PhoneUiElement.SettingsRoomPhone;
            case "settings.autoAnswer": return PhoneUiElement.SettingsAutoAnswer;
            case "global.autoAnswerBadge": return PhoneUiElement.GlobalAutoAnswerBadge;
            case "home.identity": return PhoneUiElement.HomeIdentity;
            case "home.dnd": return PhoneUiElement.HomeDnd;
            case "home.appShortcuts": return PhoneUiElement.HomeAppShortcuts;
            case "home.dndQuick": return PhoneUiElement.HomeDndQuick;
            case "home.checkConnection": return PhoneUiElement.HomeCheckConnection;
            case "home.callbacks": return PhoneUiElement.HomeCallbacks;
            case "home.favorites": return PhoneUiElement.HomeFavorites;
            case "home.groups": return PhoneUiElement.HomeGroups;
            case "home.queueLoad": return PhoneUiElement.HomeQueueLoad;
            case "home.hours": return PhoneUiElement.HomeHours;
            case "home.devices": return PhoneUiElement.HomeDevices;
            case "home.ringingNow": return PhoneUiElement.HomeRingingNow;
            case "dial.searchPaste": return PhoneUiElement.DialSearchPaste;
            case "dial.recent": return PhoneUiElement.DialRecent;
            case "dial.favorites": return PhoneUiElement.DialFavorites;
            case "dial.lineReadiness": return PhoneUiElement.DialLineReadiness;
            case "dial.callVia": return PhoneUiElement.DialCallVia;
            case "dial.defaultLine": return PhoneUiElement.DialDefaultLine;
            case "dial.connectViaMyNumber": return PhoneUiElement.DialConnectViaMyNumber;
            // The calls.* prefix, plural, is a separate key space from the call.* ids further
            // down. For example, "calls.rowMenu" resolves to CallsRowMenu, while "call.rowMenu"
            // has no case and returns null.
            case "calls.rowBasics": return PhoneUiElement.CallsRowBasics;
            case "calls.duration": return PhoneUiElement.CallsDuration;
            case "calls.recordingMark": return PhoneUiElement.CallsRecordingMark;
            case "calls.whoAnswered": return PhoneUiElement.CallsWhoAnswered;
            case "calls.missedNotice": return PhoneUiElement.CallsMissedNotice;
            case "calls.rowMenu": return PhoneUiElement.CallsRowMenu;
            case "calls.devicePersonal": return PhoneUiElement.CallsDevicePersonal;
            case "contacts.colleagueSince": return PhoneUiElement.ContactsColleagueSince;
            case "contacts.kindFilters": return PhoneUiElement.ContactsKindFilters;
            case "contacts.inCallFilter": return PhoneUiElement.ContactsInCallFilter;
            case "contacts.saveContact": return PhoneUiElement.ContactsSaveContact;
            // This id uses the "colleague." prefix, not "contacts.". So "colleague.remindLater"
            // gives ColleagueRemindLater, while "contacts.remindLater" returns null.
            case "colleague.remindLater": return PhoneUiElement.ColleagueRemindLater;
            case "contacts.myDescription": return PhoneUiElement.ContactsMyDescription;
            case "contacts.rowMenu": return PhoneUiElement.ContactsRowMenu;
            case "contacts.freeFilter": return PhoneUiElement.ContactsFreeFilter;
            case "contacts.otherSources": return PhoneUiElement.ContactsOtherSources;
            case "contacts.phoneBookAccess": return PhoneUiElement.ContactsPhoneBookAccess;
            case "contacts.conferences": return PhoneUiElement.ContactsConferences;
            // The call.* ids resolve to the Call* members. Note that "call.quality" and
            // "call.qualitySheet" are separate labels. Since matching is exact rather than by
            // prefix, the longer id never falls back to the shorter one.
            case "call.core": return PhoneUiElement.CallCore;
            case "call.criticalStates": return PhoneUiElement.CallCriticalStates;
            case "call.contextActions": return PhoneUiElement.CallContextActions;
            case "call.addParticipant": return PhoneUiElement.CallAddParticipant;
            case "call.park": return PhoneUiElement.CallPark;
            case "call.record": return PhoneUiElement.CallRecord;
            case "call.recordingChip": return PhoneUiElement.CallRecordingChip;
            case "call.incomingActions": return PhoneUiElement.CallIncomingActions;
            case "call.alsoRinging": return PhoneUiElement.CallAlsoRinging;
            case "call.ringGrid": return PhoneUiElement.CallRingGrid;
            case "call.notificationActions": return PhoneUiElement.CallNotificationActions;
            case "call.numberUnderName": return PhoneUiElement.CallNumberUnderName;
            case "call.avatar": return PhoneUiElement.CallAvatar;
            case "call.callerCard": return PhoneUiElement.CallCallerCard;
            case "call.coach": return PhoneUiElement.CallCoach;
            case "call.quality": return PhoneUiElement.CallQuality;
            // The pairs "pbx.wall" and "wall.screen", and "pbx.console" and "console.screen", are
            // four separate keys with their own members. Looking up one id never returns the
            // member of another.
            case "pbx.wall": return PhoneUiElement.PbxWall;
            case "wall.screen": return PhoneUiElement.WallScreen;
            case "pbx.console": return PhoneUiElement.PbxConsole;
            case "console.screen": return PhoneUiElement.ConsoleScreen;
            case "console.operatorActions": return PhoneUiElement.ConsoleOperatorActions;
            case "console.reserve": return PhoneUiElement.ConsoleReserve;
            // Each of the seven order.* ids returns its own Order* member. An order.* id that is
            // not listed returns null like any other unknown id.
            case "order.offer": return PhoneUiElement.OrderOffer;
            case "order.quote": return PhoneUiElement.OrderQuote;
            case "order.topUp": return PhoneUiElement.OrderTopUp;
            case "order.invoice": return PhoneUiElement.OrderInvoice;
            case "order.payment": return PhoneUiElement.OrderPayment;
            case "order.provisioning": return PhoneUiElement.OrderProvisioning;
            case "order.history": return PhoneUiElement.OrderHistory;
            case "pbx.card": return PhoneUiElement.PbxCard;
            case "pbx.setup": return PhoneUiElement.PbxSetup;
            case "pbx.manage": return PhoneUiElement.PbxManage;
            case "manage.wizard": return PhoneUiElement.ManageWizard;
            case "manage.settings": return PhoneUiElement.ManageSettings;
            case "manage.team": return PhoneUiElement.ManageTeam;
            case "console.monitor": return PhoneUiElement.ConsoleMonitor;
            // The control name voiceFx appears under both "settings." and "call.". The prefix
            // alone decides whether the result is SettingsVoiceFx or CallVoiceFx.
            case "settings.voiceFx": return PhoneUiElement.SettingsVoiceFx;
            case "call.voiceFx": return PhoneUiElement.CallVoiceFx;
            case "settings.myPlan": return PhoneUiElement.SettingsMyPlan;
            case "settings.checkUpdates": return PhoneUiElement.SettingsCheckUpdates;
            case "home.voicemail": return PhoneUiElement.HomeVoicemail;
            // The "call.line" key is separate from the dial.* line ids such as "dial.defaultLine"
            // and "dial.waysLine". A screen prefix is never swapped or inferred, so
            // "call.defaultLine" returns null.
            case "call.line": return PhoneUiElement.CallLine;
            case "call.translate": return PhoneUiElement.CallTranslate;
            case "settings.telLinks": return PhoneUiElement.SettingsTelLinks;
            case "settings.translateLang": return PhoneUiElement.SettingsTranslateLang;
            case "settings.transferFavorites": return PhoneUiElement.SettingsTransferFavorites;
            case "call.transferFavorites": return PhoneUiElement.CallTransferFavorites;
            case "home.telLinksHint": return PhoneUiElement.HomeTelLinksHint;
            case "dial.prefillFromLink": return PhoneUiElement.DialPrefillFromLink;
            case "home.presenceButtons": return PhoneUiElement.HomePresenceButtons;
            case "home.onSite": return PhoneUiElement.HomeOnSite;
            case "home.autoAnswer": return PhoneUiElement.HomeAutoAnswer;
            case "call.quickToggles": return PhoneUiElement.CallQuickToggles;
            case "call.qualitySheet": return PhoneUiElement.CallQualitySheet;
            case "call.liveTranscript": return PhoneUiElement.CallLiveTranscript;
            case "call.coachChecklist": return PhoneUiElement.CallCoachChecklist;
            case "call.translateAuto": return PhoneUiElement.CallTranslateAuto;
            case "dial.connectManual": return PhoneUiElement.DialConnectManual;
            case "dial.waysLine": return PhoneUiElement.DialWaysLine;
            case "dial.lineInboundOnly": return PhoneUiElement.DialLineInboundOnly;
            case "dial.translate": return PhoneUiElement.DialTranslate;
            case "call.translateChip": return PhoneUiElement.CallTranslateChip;
            case "call.claimDeskPhone": return PhoneUiElement.CallClaimDeskPhone;
            case "settings.cloudLine": return PhoneUiElement.SettingsCloudLine;
            case "home.cloudLine": return PhoneUiElement.HomeCloudLine;
            case "call.pathBadge": return PhoneUiElement.CallPathBadge;
            case "call.cloudOrigin": return PhoneUiElement.CallCloudOrigin;
            case "call.cloudRecording": return PhoneUiElement.CallCloudRecording;
            // The intercom.* ids come in two forms: plain names such as "intercom.talk" and
            // point-prefixed names such as "intercom.pointMic". Each form resolves on its own, so
            // "intercom.mic" has no case and returns null.
            case "intercom.entry": return PhoneUiElement.IntercomEntry;
            case "intercom.pair": return PhoneUiElement.IntercomPair;
            case "intercom.mode": return PhoneUiElement.IntercomMode;
            case "intercom.talk": return PhoneUiElement.IntercomTalk;
            case "intercom.peerLang": return PhoneUiElement.IntercomPeerLang;
            case "intercom.feed": return PhoneUiElement.IntercomFeed;
            case "intercom.pointPairCode": return PhoneUiElement.IntercomPointPairCode;
            case "intercom.pointLang": return PhoneUiElement.IntercomPointLang;
            case "intercom.pointMic": return PhoneUiElement.IntercomPointMic;
            case "intercom.pointFeed": return PhoneUiElement.IntercomPointFeed;
            case "intercom.pointDisclosure": return PhoneUiElement.IntercomPointDisclosure;
            // The sip-related ids span the global, settings and home prefixes. "settings.sipLines"
            // and "home.sipLines" return different members even though the control name is the
            // same.
            case "global.sipOnboarding": return PhoneUiElement.GlobalSipOnboarding;
            case "settings.sipLines": return PhoneUiElement.SettingsSipLines;
            case "settings.sipAccount": return PhoneUiElement.SettingsSipAccount;
            case "home.sipLines": return PhoneUiElement.HomeSipLines;
            case "calls.localLog": return PhoneUiElement.CallsLocalLog;
            case "settings.backgroundMode": return PhoneUiElement.SettingsBackgroundMode;
            case "global.sipBackgroundLimit": return PhoneUiElement.GlobalSipBackgroundLimit;
            case "settings.wipeLocal": return PhoneUiElement.SettingsWipeLocal;
            case "settings.localDiagnostics": return PhoneUiElement.SettingsLocalDiagnostics;
            case "settings.errorReports": return PhoneUiElement.SettingsErrorReports;
            // The control name swipeActions appears under four prefixes: global, calls, contacts
            // and blf. Each returns a separate member, so a caller that wants the member for one
            // screen must pass that screen's prefix.
            case "global.swipeActions": return PhoneUiElement.GlobalSwipeActions;
            case "calls.swipeActions": return PhoneUiElement.CallsSwipeActions;
            case "contacts.swipeActions": return PhoneUiElement.ContactsSwipeActions;
            case "blf.swipeActions": return PhoneUiElement.BlfSwipeActions;
            case "settings.gestures": return PhoneUiElement.SettingsGestures;
            case "call.incomingGesture": return PhoneUiElement.CallIncomingGesture;
            // The blf.* ids resolve the same way as the others. "blf.swipeActions", listed above,
            // and the ids from here to the end of the switch share a prefix but need no particular
            // order.
            case "blf.board": return PhoneUiElement.BlfBoard;
            case "blf.filters": return PhoneUiElement.BlfFilters;
            case "blf.edit": return PhoneUiElement.BlfEdit;
            case "blf.pickup": return PhoneUiElement.BlfPickup;
            case "blf.transfer": return PhoneUiElement.BlfTransfer;
        }
        // This line is reached for every id that matches no case, including null and the empty
        // string. No exception is thrown for any input, so null is the only sign of a miss. A new
        // PhoneUiElement member also needs its own case here, or its id will resolve to null.
        return null;
    }
}
