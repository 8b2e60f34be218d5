/*
 * Enums for phone navigation: phone modes, the four tabs, kinds of screen presentation, and every
 * screen. PhoneScreen lists the tab screens first, then settings and call screens, then the Pm
 * management pages.
 */
namespace VelreVan.UiModel;

public enum PhoneMode { None, Garvora, Sip, Mixed, Peer }

public enum PhoneTab { Home, Dial, Calls, Contacts }

public enum PhoneScreenKind { Tab, Page, Sheet, Call }

public enum PhoneScreen
{
    /// <summary>
    /// The first four members mirror PhoneTab in name and order, so both enums give them values 0
    /// to 3.
    /// </summary>
    Home, Dial, Calls, Contacts, Settings, Language, View, Sound, MyNumber, DeviceDetails,
    MyGroups, MyDeskPhones, TransferFavorites, CallHelp, Check, About, Diagnostics, Account,
    CallDetail, NumberCard, Call, Transfer, Incoming, DeclineCallback, CallerDossier,
    SipLines, SipAccount, Blf, Gestures,
    PmHub, PmStaff, PmStaffAdd, PmStaffCard, PmTranslateRight, PmStaffDelete, PmDevice,
    PmTrunks, PmTrunkAdd, PmTrunkCard, PmTrunkEdit, PmTrunkNumbers, PmTrunkDiag, PmTrunkDelete,
    PmRoutes, PmRouteInbound, PmRouteOutbound, PmRingGroups, PmRouteCheck,
    PmRules, PmRuleTranslate, PmRuleIntercom, PmRuleRecording, PmRulePresence, PmRuleConnection,
    PmRuleSecurity, PmRuleHours,
    PmDiag, PmDiagChain, PmDiagServer, PmDiagAudit, PmWizard
}
