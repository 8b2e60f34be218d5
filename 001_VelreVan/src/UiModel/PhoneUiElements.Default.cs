/*
 * Gives every phone UI element its starting setting for each of three presets, Simple, Normal and
 * All. The setting is a visibility flag and, for a handful of elements, an item limit or a display
 * mode. The lookup is a single extension method. It first switches on the element and then, inside
 * that element's case, on the preset, and returns a freshly built PhoneUiDefault. No state is
 * stored or shared, so results depend only on the two arguments and calls need no particular
 * order. An element or preset the table does not name ends in ArgumentOutOfRangeException rather
 * than a fallback value.
 */
using System;

namespace VelreVan.UiModel;

/// <summary>
/// Таблица дефолтов: каждый элемент однозначно даёт свой DEFAULT по пресету.
/// </summary>
public static partial class PhoneUiElements
{
    /// <summary>
    /// Extension method, so callers write element.Default(preset). It selects the element's case in
    /// the outer switch, then the matching arm of that case's switch expression, and returns the
    /// PhoneUiDefault built there. It reads and writes no fields, so the same pair of arguments
    /// always gives the same arguments to the result. Worked call:
    /// PhoneUiElement.HomeQueueLoad.Default(PhoneUiPreset.Normal) enters the HomeQueueLoad case,
    /// takes the Normal arm and returns new(false). An element with no case, or a preset value
    /// outside Simple, Normal and All, throws ArgumentOutOfRangeException instead.
    /// </summary>
    public static PhoneUiDefault Default(this PhoneUiElement e, PhoneUiPreset preset)
    {
        // Every case returns, so control never falls into the next label. C# rejects duplicate
        // case labels, so each element has exactly one entry and the order of the cases has no
        // effect on the results. In the shown table, visibility never shrinks as the preset grows.
        // Nothing visible in Simple is hidden in Normal, and nothing visible in Normal is hidden
        // in All. A new entry that breaks this order would be the only one that does. Only
        // DialRecent and DialFavorites set an item limit, and only HomeRingingNow, CallCallerCard,
        // CallCoach and CallQuality set a display mode. Every other entry passes just the
        // visibility flag and leaves Limit and Mode at the values PhoneUiDefault
        // declares for them.
        switch (e)
        {
            // GlobalTabs opens a run of Global entries, ending at GlobalVendorPowerSteps, whose
            // three arms all pass true. For any of them Default returns the same visible setting
            // in Simple, Normal and All. The discard arm catches a preset value cast from an
            // integer that names no member, which C# enums allow, and throws rather than guessing
            // a setting.
            case PhoneUiElement.GlobalTabs: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // Only the arm that matches the preset is evaluated, so one call builds exactly one
            // PhoneUiDefault. The other two constructions in this case do not run for that call.
            case PhoneUiElement.GlobalViewButton: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalSettingsButton: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // Worked call: PhoneUiElement.GlobalConnectionProblem.Default(PhoneUiPreset.Simple)
            // matches this case, takes the Simple arm and returns new(true). The Normal and All
            // arms pass the same single argument, so switching presets leaves this element's
            // default unchanged.
            case PhoneUiElement.GlobalConnectionProblem: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalPresenceText: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // GlobalCallBar is marked visible in the smallest preset as well as the largest. A
            // lookup for it returns the flag true for any of the three named presets and throws
            // only for an unnamed preset value.
            case PhoneUiElement.GlobalCallBar: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalTechDetails: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // GlobalAiConsent has no arm that returns false, so no choice of preset yields a
            // hidden default for it. Hiding it by preset would require changing one or more of
            // these arms.
            case PhoneUiElement.GlobalAiConsent: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalDeviceReport: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalRingPlanBanner: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // Global entries are not kept together. GlobalTransportFallback,
            // GlobalAutoAnswerBadge, GlobalSipOnboarding, GlobalSwipeActions, the GlobalP2p
            // entries and others appear further down, so this run alone does not show every Global
            // element.
            case PhoneUiElement.GlobalVendorPowerSteps: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // SettingsLanguage and the LanguageFlag entry below both return true in every arm. By
            // default the two stay in step: no preset leaves one visible and the other hidden.
            case PhoneUiElement.SettingsLanguage: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.LanguageFlag: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HelpSummary: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DevicesDisconnectConfirm and the DevicesDisconnect entry below both default to
            // visible in every preset. No preset therefore gives one of them a different flag from
            // the other.
            case PhoneUiElement.DevicesDisconnectConfirm: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DevicesRow, DevicesEdit, DevicesProperties and DevicesShowAll pass the same
            // arguments for each preset. A lookup for any of them returns the visible flag for
            // Simple, Normal or All and throws only for an unnamed preset value.
            case PhoneUiElement.DevicesRow: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DevicesEdit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DevicesDisconnect: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DevicesProperties: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DevicesShowAll: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ManageUnavailable sits between the Devices and Global entries rather than beside
            // ManageWizard, ManageSettings and ManageTeam further down. Like them, it defaults to
            // visible in every preset.
            case PhoneUiElement.ManageUnavailable: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // GlobalTransportFallback returns true for all three presets. A preset member added to
            // PhoneUiPreset without an arm here would reach the discard arm and throw from this
            // case, as from every other case.
            case PhoneUiElement.GlobalTransportFallback: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsRoomPhone: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // SettingsAutoAnswer, the GlobalAutoAnswerBadge entry after it and HomeAutoAnswer
            // further down all default to visible in every preset. The table therefore never gives
            // the badge a different flag from the setting, in either direction.
            case PhoneUiElement.SettingsAutoAnswer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalAutoAnswerBadge: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeIdentity begins the Home entries. Up to HomeFavorites they are visible in every
            // preset; from HomeGroups on, several Home entries depend on the preset.
            case PhoneUiElement.HomeIdentity: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeDnd and the HomeDndQuick entry below have identical arms, so their defaults
            // never diverge for any of the three presets.
            case PhoneUiElement.HomeDnd: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeAppShortcuts: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeDndQuick: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeCheckConnection: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeCallbacks: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeFavorites is visible even in Simple, whereas DialFavorites below is hidden in
            // Simple and Normal. The two favourites elements therefore have different defaults in
            // those two presets and the same one only in All.
            case PhoneUiElement.HomeFavorites: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeGroups is the first entry whose flag depends on the preset: Simple false, Normal
            // true, All true. Worked calls: Default(Simple) returns new(false), while
            // Default(Normal) and Default(All) both return new(true). Moving from Simple to Normal
            // is what turns it on.
            case PhoneUiElement.HomeGroups: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeQueueLoad is visible only in All: Simple and Normal return new(false), All
            // returns new(true). Setting Normal to true as well would keep visibility growing with
            // the preset. Setting only Simple to true would not, since Normal would then hide what
            // Simple shows.
            case PhoneUiElement.HomeQueueLoad: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeHours has the same arms as HomeQueueLoad and HomeDevices: hidden in Simple and
            // Normal, visible in All. Only the All preset turns it on by default.
            case PhoneUiElement.HomeHours: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeDevices defaults to hidden below All, even though the Devices entries above are
            // visible in every preset. The table links no element's default to another's, so each
            // entry has to be set on its own.
            case PhoneUiElement.HomeDevices: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeRingingNow is visible in every preset but changes its Mode. Simple is built with
            // PhoneUiMode.RingMine, while Normal and All are built with PhoneUiMode.RingAll.
            // Moving from Normal to All therefore changes nothing for this element; only the step
            // up from Simple does.
            case PhoneUiElement.HomeRingingNow: return preset switch
            {
                PhoneUiPreset.Simple => new(true, Mode: PhoneUiMode.RingMine),
                PhoneUiPreset.Normal => new(true, Mode: PhoneUiMode.RingAll),
                PhoneUiPreset.All => new(true, Mode: PhoneUiMode.RingAll),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DialSearchPaste starts the Dial entries and is visible in all presets. The Dial
            // entries that depend on the preset are DialRecent, DialFavorites and
            // DialLineReadiness.
            case PhoneUiElement.DialSearchPaste: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DialRecent passes Limit 3 in every arm, including Simple, where the flag is false.
            // The limit carried in the result therefore does not depend on visibility.
            // Default(Simple) is built as (false, Limit 3), and Default(Normal) and Default(All)
            // as (true, Limit 3). Changing the limit for one preset means editing only that arm.
            case PhoneUiElement.DialRecent: return preset switch
            {
                PhoneUiPreset.Simple => new(false, Limit: 3),
                PhoneUiPreset.Normal => new(true, Limit: 3),
                PhoneUiPreset.All => new(true, Limit: 3),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DialFavorites carries Limit 4 in all three arms and is visible only in All. Simple
            // and Normal build (false, Limit 4), and All builds (true, Limit 4). Its limit is one
            // higher than DialRecent's 3, and it becomes visible one preset later than DialRecent.
            case PhoneUiElement.DialFavorites: return preset switch
            {
                PhoneUiPreset.Simple => new(false, Limit: 4),
                PhoneUiPreset.Normal => new(false, Limit: 4),
                PhoneUiPreset.All => new(true, Limit: 4),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DialLineReadiness is hidden in Simple and Normal and visible in All, with no limit
            // or mode. The other line-related Dial entries, DialCallVia, DialDefaultLine,
            // DialWaysLine and DialLineInboundOnly, are visible in every preset.
            case PhoneUiElement.DialLineReadiness: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DialCallVia: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DialDefaultLine: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DialConnectViaMyNumber here and DialConnectManual further down both default to
            // visible in every preset, so the two connect entries never differ by preset.
            case PhoneUiElement.DialConnectViaMyNumber: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallsRowBasics is visible in every preset. By contrast, CallsDuration,
            // CallsRecordingMark and CallsWhoAnswered below all start hidden in Simple.
            case PhoneUiElement.CallsRowBasics: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallsDuration has the same shape as HomeGroups: Simple false, Normal true, All true.
            // Default(Simple) returns new(false), and either larger preset returns new(true).
            case PhoneUiElement.CallsDuration: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallsRecordingMark matches CallsDuration arm for arm, so for each of the three
            // presets the two elements get the same flag. CallsRecState further down is visible in
            // every preset.
            case PhoneUiElement.CallsRecordingMark: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallsWhoAnswered needs the All preset, since Simple and Normal both return
            // new(false). Among the Calls entries it is the only one hidden in Normal.
            case PhoneUiElement.CallsWhoAnswered: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallsMissedNotice stays visible in every preset, so choosing Simple does not hide it
            // as it hides CallsDuration.
            case PhoneUiElement.CallsMissedNotice: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallsRowMenu: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallsDevicePersonal: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ContactsColleagueSince is hidden unless the preset is All: Default(Normal) returns
            // new(false) and Default(All) returns new(true).
            case PhoneUiElement.ContactsColleagueSince: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ContactsKindFilters is visible from Normal upward (Simple false, Normal true, All
            // true). ContactsFreeFilter below is visible in every preset and ContactsInCallFilter
            // only in All. The three filter entries therefore become visible at three different
            // presets.
            case PhoneUiElement.ContactsKindFilters: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ContactsInCallFilter returns new(false) for Simple and Normal and new(true) for All.
            // Of the three filter entries it is the last to become visible.
            case PhoneUiElement.ContactsInCallFilter: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ContactsSaveContact: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ColleagueRemindLater has no Contacts prefix and is visible in every preset.
            // ContactsColleagueSince above, by contrast, needs All.
            case PhoneUiElement.ColleagueRemindLater: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ContactsMyDescription: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ContactsRowMenu: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ContactsFreeFilter is the one filter entry visible even in Simple, so under that
            // preset it is the only filter marked visible.
            case PhoneUiElement.ContactsFreeFilter: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ContactsOtherSources: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ContactsPhoneBookAccess: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ContactsConferences: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallCore opens the in-call entries; it and CallCriticalStates are visible in every
            // preset. The Call entries whose default changes with the preset are
            // CallNumberUnderName and CallAvatar, by flag, and CallCallerCard and CallCoach, by
            // mode.
            case PhoneUiElement.CallCore: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallCriticalStates passes true in all three arms. An element that no preset may hide
            // needs true in every arm, as here.
            case PhoneUiElement.CallCriticalStates: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallContextActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallAddParticipant: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallPark: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallRecord and the CallRecordingChip entry after it both default to visible in every
            // preset. No preset gives one a different flag from the other.
            case PhoneUiElement.CallRecord: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallRecordingChip: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallIncomingActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallAlsoRinging and the CallRingGrid entry below are visible in every preset without
            // a mode. HomeRingingNow, by contrast, keeps its flag fixed but varies its Mode.
            case PhoneUiElement.CallAlsoRinging: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallRingGrid: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallNotificationActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallNumberUnderName is hidden in Simple and visible in Normal and All;
            // Default(Simple) gives new(false). The caller-detail entries below it, such as
            // CallNameSource and CallCallerKind, are visible even in Simple.
            case PhoneUiElement.CallNumberUnderName: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallAvatar has exactly the arms of CallNumberUnderName, so the two become visible
            // together when the preset moves from Simple to Normal.
            case PhoneUiElement.CallAvatar: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallCallerCard stays visible, but its Mode grows with the preset: Menu in Simple,
            // Brief in Normal, BriefExpandable in All. Worked call: Default(Normal) builds (true,
            // Mode Brief). A preset outside the three throws rather than picking one of these
            // modes.
            case PhoneUiElement.CallCallerCard: return preset switch
            {
                PhoneUiPreset.Simple => new(true, Mode: PhoneUiMode.Menu),
                PhoneUiPreset.Normal => new(true, Mode: PhoneUiMode.Brief),
                PhoneUiPreset.All => new(true, Mode: PhoneUiMode.BriefExpandable),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallCoach also keeps the flag true and changes only Mode: Menu in Simple, Button in
            // Normal, OneExpanded in All. It shares its Simple mode, Menu, with CallCallerCard,
            // but the two differ in Normal and All. CallCoachChecklist further down has no mode
            // and is visible in every preset.
            case PhoneUiElement.CallCoach: return preset switch
            {
                PhoneUiPreset.Simple => new(true, Mode: PhoneUiMode.Menu),
                PhoneUiPreset.Normal => new(true, Mode: PhoneUiMode.Button),
                PhoneUiPreset.All => new(true, Mode: PhoneUiMode.OneExpanded),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallQuality passes Mode BriefScore in all three arms, so although it sets a mode,
            // the preset changes nothing for it. The mode is written out in each arm, so giving
            // one preset another mode means editing just that arm. CallQualitySheet below carries
            // no mode.
            case PhoneUiElement.CallQuality: return preset switch
            {
                PhoneUiPreset.Simple => new(true, Mode: PhoneUiMode.BriefScore),
                PhoneUiPreset.Normal => new(true, Mode: PhoneUiMode.BriefScore),
                PhoneUiPreset.All => new(true, Mode: PhoneUiMode.BriefScore),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PbxWall and the WallScreen entry after it default to visible in every preset, as do
            // PbxConsole and ConsoleScreen below. Neither pair differs by preset.
            case PhoneUiElement.PbxWall: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.WallScreen: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PbxConsole: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ConsoleScreen: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ConsoleOperatorActions, ConsoleReserve and ConsoleMonitor further down are all
            // visible in every preset. No Console entry depends on the preset.
            case PhoneUiElement.ConsoleOperatorActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ConsoleReserve: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The Order entries from OrderOffer through OrderHistory are visible in every preset.
            // Worked call: PhoneUiElement.OrderPayment.Default(PhoneUiPreset.Simple) returns
            // new(true), the same arguments as for Normal and All.
            case PhoneUiElement.OrderOffer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.OrderQuote: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.OrderTopUp: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.OrderInvoice: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.OrderPayment: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.OrderProvisioning: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.OrderHistory: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PbxCard, PbxSetup and PbxManage return true in every arm. Together with PbxWall and
            // PbxConsole above, no Pbx entry in this table depends on the preset.
            case PhoneUiElement.PbxCard: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PbxSetup: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PbxManage: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // ManageWizard, ManageSettings and ManageTeam default to visible everywhere, as do
            // ManageUnavailable and ManageDeviceWake elsewhere in the switch.
            case PhoneUiElement.ManageWizard: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ManageSettings: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ManageTeam: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ConsoleMonitor: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // SettingsVoiceFx and the CallVoiceFx entry after it have identical arms, so the two
            // VoiceFx entries share a default in each preset.
            case PhoneUiElement.SettingsVoiceFx: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallVoiceFx: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsMyPlan: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsCheckUpdates: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomeVoicemail is visible in every preset, unlike HomeQueueLoad, HomeHours and
            // HomeDevices, which need All.
            case PhoneUiElement.HomeVoicemail: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallLine: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallTranslate is the first of many Translate entries, including CallTranslateAuto,
            // DialTranslate, CallTranslateChip and CallTranslateOffer below. All of them default
            // to visible in every preset, so no preset hides part of that set.
            case PhoneUiElement.CallTranslate: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // SettingsTelLinks, HomeTelLinksHint and DialPrefillFromLink further down are all
            // visible in every preset, so their defaults agree for any preset.
            case PhoneUiElement.SettingsTelLinks: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsTranslateLang: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // SettingsTransferFavorites and CallTransferFavorites return the same arguments in
            // every arm. Favourites entries elsewhere do vary: DialFavorites is hidden below All.
            case PhoneUiElement.SettingsTransferFavorites: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTransferFavorites: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeTelLinksHint: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DialPrefillFromLink: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // HomePresenceButtons, HomeOnSite and HomeAutoAnswer default to visible in every
            // preset, joining the always-visible Home entries above HomeGroups.
            case PhoneUiElement.HomePresenceButtons: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeOnSite: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeAutoAnswer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallQuickToggles: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallQualitySheet: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallLiveTranscript and the CallCoachChecklist entry below are visible in every
            // preset, while CallCoach itself changes mode by preset. Their flags do not follow
            // CallCoach's mode.
            case PhoneUiElement.CallLiveTranscript: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallCoachChecklist: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTranslateAuto: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // DialConnectManual, DialWaysLine and DialLineInboundOnly are visible in every preset.
            // Of the line-related Dial entries, only DialLineReadiness waits for All.
            case PhoneUiElement.DialConnectManual: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DialWaysLine: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DialLineInboundOnly: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DialTranslate: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTranslateChip: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTranslateOffer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTranslateOfferChip: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTranslateStopReason: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTranslateDurationWarn: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallClaimDeskPhone: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallDeclineAll: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallNameSource, CallCallerKind, CallNumberNote, CallReason and CallReasonChips all
            // return true in every arm. By contrast, CallNumberUnderName is hidden in Simple.
            case PhoneUiElement.CallNameSource: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallCallerKind: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallNumberNote: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallReason: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallReasonChips: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallFamiliar: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallWaitChip: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallDossierButton is visible in every preset, while the next entry, CallDossierOpen,
            // is hidden in every preset. No preset therefore starts with both marked visible.
            case PhoneUiElement.CallDossierButton: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallDossierOpen is the one entry that returns false in all three arms:
            // Default(Simple), Default(Normal) and Default(All) each give new(false). No preset,
            // All included, marks it visible by default.
            case PhoneUiElement.CallDossierOpen: return preset switch
            {
                PhoneUiPreset.Simple => new(false),
                PhoneUiPreset.Normal => new(false),
                PhoneUiPreset.All => new(false),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallDeclineCallback: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallTransferredBy, CallTransferNote and TransferNote default to visible in every
            // preset. TransferNote lacks the Call prefix but has the same arms.
            case PhoneUiElement.CallTransferredBy: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallTransferNote: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TransferNote: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallSecretarySummary: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsOpenClientOnAnswer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The Dossier entries, DossierHeader through DossierBar plus DossierMoney further
            // down, are visible in every preset, even though CallDossierOpen above is hidden in
            // all of them. In this table the Dossier entries' flags do not depend on the
            // CallDossierOpen flag.
            case PhoneUiElement.DossierHeader: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DossierNow: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DossierRecentCalls: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DossierHistory: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DossierLinks: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DossierBar: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallNumberOrigin: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallGreetingHint: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.DossierMoney: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallIntercom returns true in each arm, like every Intercom entry below, so turning
            // on intercom elements needs no particular preset.
            case PhoneUiElement.CallIntercom: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // SettingsCloudLine and HomeCloudLine share their arms, and so do CallCloudOrigin and
            // CallCloudRecording below. Every Cloud entry is visible in every preset.
            case PhoneUiElement.SettingsCloudLine: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeCloudLine: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallPathBadge and CallP2pPath further down both default to visible in every preset.
            case PhoneUiElement.CallPathBadge: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallCloudOrigin: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallCloudRecording: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The Intercom block from IntercomEntry to IntercomSolo is visible in every preset:
            // none of its entries passes false, a limit or a mode. Worked call:
            // PhoneUiElement.IntercomTalk.Default(PhoneUiPreset.Normal) returns new(true), as do
            // its Simple and All arms.
            case PhoneUiElement.IntercomEntry: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPair: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // IntercomMode, like TalkMode further down, passes no Mode argument. Its name does not
            // tie it to PhoneUiMode, and it carries only the flag.
            case PhoneUiElement.IntercomMode: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomTalk: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPeerLang: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomFeed: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The IntercomPoint entries, from IntercomPointPairCode to IntercomPointPin plus
            // IntercomPointIssue and IntercomPointMicState later, all default to visible. An
            // IntercomPoint element missing from this switch would reach the default branch and
            // throw, not share these values.
            case PhoneUiElement.IntercomPointPairCode: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointLang: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointMic: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointFeed: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointDisclosure: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointVolume: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointListen: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointIdle: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointQuickLangs: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointService: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointLock: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointPin: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomActiveBar: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // IntercomLangOffer, IntercomLangOfferChip and IntercomLangOfferPoint have identical
            // arms, so for any preset all three get the same flag.
            case PhoneUiElement.IntercomLangOffer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomLangOfferChip: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomLangOfferPoint: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomLangNotice: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomAutoOffWarn: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomStopReason: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomIssue: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointIssue: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The IntercomGuest entries, Qr, Code, Live and Policy, return true in each arm, so no
            // preset gives them different defaults.
            case PhoneUiElement.IntercomGuestQr: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomGuestCode: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomGuestLive: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomGuestPolicy: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomHub: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomStands: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPlaceStand: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomMore: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomPointMicState: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomKnock: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.IntercomSolo: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The Talk entries from TalkEntry to TalkStandHost are visible in every preset. Each
            // element is looked up on its own, so a shared prefix gives these entries no common
            // setting, and changing one does not change the others.
            case PhoneUiElement.TalkEntry: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkRoster: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkAction: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkIncoming: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkScreen: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkPtt: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkMode: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkLang: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkFeed: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.TalkStandHost: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // GlobalSipOnboarding starts the Sip entries. It and SettingsSipLines,
            // SettingsSipAccount, HomeSipLines, GlobalSipBackgroundLimit and
            // GlobalSipSecretMemoryOnly all default to visible in every preset.
            case PhoneUiElement.GlobalSipOnboarding: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsSipLines: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsSipAccount: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.HomeSipLines: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // CallsLocalLog is visible in every preset, unlike CallsWhoAnswered, which needs All.
            case PhoneUiElement.CallsLocalLog: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsBackgroundMode: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalSipBackgroundLimit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalSipSecretMemoryOnly: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // SettingsWipeLocal, SettingsLocalDiagnostics and SettingsErrorReports are visible
            // even under Simple, and no preset marks them hidden.
            case PhoneUiElement.SettingsWipeLocal: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsLocalDiagnostics: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsErrorReports: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // GlobalSwipeActions, CallsSwipeActions, ContactsSwipeActions and BlfSwipeActions all
            // return new(true) for each preset, so their defaults never disagree.
            case PhoneUiElement.GlobalSwipeActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallsSwipeActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallsHistorySource: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallsRecState: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ContactsSwipeActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.BlfSwipeActions: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsGestures: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallIncomingGesture: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallAnswerRoute: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The Blf entries BlfBoard through BlfTransfer, plus BlfSwipeActions and BlfPeerLamps
            // elsewhere, default to visible for every preset.
            case PhoneUiElement.BlfBoard: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.BlfFilters: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.BlfEdit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.BlfPickup: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.BlfTransfer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The P2p entries from GlobalP2pOnboarding to SettingsP2pDiagnostics are visible in
            // every preset. GlobalP2pOnboarding and GlobalSipOnboarding share that default.
            case PhoneUiElement.GlobalP2pOnboarding: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsP2p: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsP2pDevices: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalP2pAddDevice: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.GlobalP2pPairCode: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallP2pStranger: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallP2pPath: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsP2pPrivacy: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.SettingsP2pDiagnostics: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.BlfPeerLamps: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmHubView opens the long Pm run, which continues to PmTwoPane. Every Pm entry passes
            // true in all three arms and sets neither limit nor mode. Worked call:
            // PhoneUiElement.PmStaffDelete.Default(PhoneUiPreset.Simple) matches its case and
            // returns new(true), identical to its Normal and All arms.
            case PhoneUiElement.PmHubView: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmHubDaynight: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmHubQuickAddStaff: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmHubQuickAddTrunk: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmHubQuickSelftest: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmHubQuickBoard: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmStaffList and the staff entries below, PmStaffAdd to PmStaffCalls, are all visible
            // in every preset. The presets do not stage these entries the way they stage
            // HomeGroups or CallsDuration.
            case PhoneUiElement.PmStaffList: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffCard: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffAdd: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffRename: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffResetPassword: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffDisable: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffDelete: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffBindPerson: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffInvite: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffRingToggle: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffTranslatePerson: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffTranslateShared: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffTranslateLang: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffFire: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmStaffCalls: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmDeviceView, PmDeviceDiag, PmDeviceResetPassword and PmDeviceRevoke share visible
            // defaults. ManageDeviceWake, placed right after them, has the same arms even though
            // it carries the Manage prefix.
            case PhoneUiElement.PmDeviceView: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmDeviceDiag: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmDeviceResetPassword: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmDeviceRevoke: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.ManageDeviceWake: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The trunk entries PmTrunksList to PmTrunkCidRules return new(true) for each preset.
            // A preset-dependent trunk entry would need its own arms, since no shared rule covers
            // them.
            case PhoneUiElement.PmTrunksList: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkAdd: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkEdit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkPasswordReplace: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkDisable: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkDelete: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkTest: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkRegister: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkDiag: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkDiagView: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkTestCall: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkLines: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkDiscovered: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkAutoTranslate: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmTrunkCidRules: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmRoutesView and the route entries, including both PmRouteSimpleEdit and
            // PmRouteComplexEdit, default to visible in Simple too. The table does not keep
            // PmRouteComplexEdit back for a larger preset.
            case PhoneUiElement.PmRoutesView: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmRouteSimpleEdit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmRouteToggle: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmRouteComplexEdit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmOutboundBasic and PmOutboundPatterns both return true under every preset, so
            // Simple does not hide the patterns entry.
            case PhoneUiElement.PmOutboundBasic: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmOutboundPatterns: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmRingGroupsEdit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmRouteCheck: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmBlocklistEdit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmPoliciesView and each PmPolicy entry below are visible in every preset.
            case PhoneUiElement.PmPoliciesView: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmPolicyCallTranslate: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmPolicyAllowRu: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmPolicyIntercom: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmPolicyRecording: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmPolicyPresence: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmPolicyConnection: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmSecurityView: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmSecurityUnblock: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmDiagView through PmDiagThisPhone default to visible in every preset, like
            // PmDeviceDiag and PmTrunkDiag above.
            case PhoneUiElement.PmDiagView: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmDiagSelftest: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmDiagServer: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmDiagAudit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmDiagThisPhone: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmMoreBilling, PmMoreWizard and PmMoreWebAdmin return true in all arms.
            case PhoneUiElement.PmMoreBilling: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmMoreWizard: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmMoreWebAdmin: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The PmWizard entries from PmWizardNumber to PmWizardDone are each visible in every
            // preset. Their order here sets no order of wizard steps, since each lookup takes
            // exactly one case.
            case PhoneUiElement.PmWizardNumber: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardOwnerExtension: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardTeam: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardTeamInvite: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardInbound: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardHours: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardVoicemail: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardTestCall: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PmWizardDone: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // PmTwoPane ends the Pm run with the same all-visible arms.
            case PhoneUiElement.PmTwoPane: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // The Places entries PlacesBrandGroup, PlacesBrandStatus, PlacesLimit and
            // PlacesRuConsent are visible in every preset. PlacesLimit is a separate element and
            // passes no Limit argument.
            case PhoneUiElement.PlacesBrandGroup: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PlacesBrandStatus: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PlacesLimit: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.PlacesRuConsent: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // IncomingBrand and CallBrand return true for each preset, matching the Places and
            // Account brand entries around them.
            case PhoneUiElement.IncomingBrand: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.CallBrand: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // AccountBrands, AccountBrandDisconnect, AccountBrandReconnect and AccountSignOutAll
            // are visible in every preset. AccountSignOutAll is the last named case before the
            // default branch.
            case PhoneUiElement.AccountBrands: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.AccountBrandDisconnect: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.AccountBrandReconnect: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            case PhoneUiElement.AccountSignOutAll: return preset switch
            {
                PhoneUiPreset.Simple => new(true),
                PhoneUiPreset.Normal => new(true),
                PhoneUiPreset.All => new(true),
                _ => throw new ArgumentOutOfRangeException(nameof(e))
            };
            // Reached by any PhoneUiElement value that has no case above: a member added to the
            // enum without a matching case here, or an integer cast to the enum that names no
            // member. A switch statement over an enum need not list every member, so nothing at
            // build time flags such a gap. It shows only when Default is called for that element.
            default:
                // Throwing keeps an unlisted element from getting an invented setting. A caller
                // that looks up every enum member will hit this exception for each element left
                // out of the table.
                throw new ArgumentOutOfRangeException(nameof(e));
        }
    }
}
