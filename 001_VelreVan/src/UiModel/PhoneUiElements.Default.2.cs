/*
 * Maps each pairing of a phone UI element and a preset to the default that element starts with
 * under that preset. The Default extension switches on the element. Each arm hands the preset
 * either one value to Every or three values, in Simple, Normal, All order, to ByPreset. Every
 * passes its single value on three times, so ByPreset is the only place the preset is read.
 * Nothing is cached or shared: each lookup builds fresh PhoneUiDefault values and returns one of
 * them, and an element or preset with no matching arm ends in ArgumentOutOfRangeException instead
 * of a fallback.
 */
using System;
using VelreVan.UiModel;

namespace VelreVan.UiModel;

/// <summary>
/// Default visibility (and optional count or display mode) of every
/// <see cref="PhoneUiElement"/> for each <see cref="PhoneUiPreset"/>.
/// </summary>
public static class PhoneUiElements
{
    /// <summary>
    /// Extension method, so callers write element.Default(preset). The element is resolved first
    /// and the preset second, inside ByPreset. An undefined element therefore throws before the
    /// preset is ever looked at. A valid element with an undefined preset throws from ByPreset.
    /// Both cases raise ArgumentOutOfRangeException. Worked example: CallCoach with Normal reaches
    /// the CallCoach arm, which passes the Menu, Button and OneExpanded values to ByPreset.
    /// ByPreset returns the middle one, so the result is visible with mode Button.
    /// </summary>
    public static PhoneUiDefault Default(this PhoneUiElement e, PhoneUiPreset preset)
    {
        // Every arm here calls either Every or ByPreset, and each one lists its Simple, Normal and
        // All values. Checked arm by arm, All is visible for every element. No element is visible
        // in Simple yet hidden in Normal or All, and none is visible in Normal yet hidden in All.
        // A new arm that breaks this order changes that pattern. An enum member added without an
        // arm still compiles, because the discard arm matches it, but it throws on its first
        // lookup. Some arms show every preset as visible and differ only in mode: CallCallerCard,
        // CallCoach and HomeRingingNow. For HomeRingingNow, Simple gets RingMine while Normal and
        // All get RingAll.
        return e switch
        {
            PhoneUiElement.GlobalTabs => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalViewButton => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalSettingsButton => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalConnectionProblem => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalPresenceText => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalCallBar => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalTechDetails => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalAiConsent => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalDeviceReport => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalRingPlanBanner => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalVendorPowerSteps => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsLanguage => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.LanguageFlag => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HelpSummary => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DevicesDisconnectConfirm => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DevicesRow => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DevicesEdit => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DevicesDisconnect => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DevicesProperties => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DevicesShowAll => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ManageUnavailable => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalTransportFallback => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsRoomPhone => Every(e, preset, new PhoneUiDefault(true)),

            PhoneUiElement.SettingsAutoAnswer => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalAutoAnswerBadge => Every(e, preset, new PhoneUiDefault(true)),

            PhoneUiElement.HomeIdentity => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeDnd => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeAppShortcuts => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeDndQuick => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeCheckConnection => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialSearchPaste => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallsRowBasics => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.BlfBoard => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.BlfFilters => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.BlfEdit => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.BlfPickup => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.BlfTransfer => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsColleagueSince => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(false), new PhoneUiDefault(true)),
            PhoneUiElement.ContactsMyDescription => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeTelLinksHint => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialPrefillFromLink => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ColleagueRemindLater => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallCore => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallCriticalStates => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallContextActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallAddParticipant => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallPark => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallRecord => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallRecordingChip => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallIncomingActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallAlsoRinging => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallRingGrid => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallNotificationActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallNumberUnderName => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(true), new PhoneUiDefault(true)),
            PhoneUiElement.CallAvatar => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(true), new PhoneUiDefault(true)),
            PhoneUiElement.CallCallerCard => ByPreset(e, preset,
                new PhoneUiDefault(true, null, PhoneUiMode.Menu),
                new PhoneUiDefault(true, null, PhoneUiMode.Brief),
                new PhoneUiDefault(true, null, PhoneUiMode.BriefExpandable)),
            PhoneUiElement.CallCoach => ByPreset(e, preset,
                new PhoneUiDefault(true, null, PhoneUiMode.Menu),
                new PhoneUiDefault(true, null, PhoneUiMode.Button),
                new PhoneUiDefault(true, null, PhoneUiMode.OneExpanded)),
            PhoneUiElement.ManageWizard => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ManageSettings => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ManageTeam => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ConsoleMonitor => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsVoiceFx => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallVoiceFx => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsMyPlan => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsCheckUpdates => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeVoicemail => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallLine => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallTranslate => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsTelLinks => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsTranslateLang => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsTransferFavorites => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallTransferFavorites => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialTranslate => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallTranslateChip => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialConnectViaMyNumber => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallPathBadge => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallCloudOrigin => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallCloudRecording => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomEntry => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomPair => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomMode => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomTalk => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomPeerLang => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomFeed => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomPointPairCode => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomPointLang => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomPointMic => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomPointFeed => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.IntercomPointDisclosure => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalSipOnboarding => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsSipLines => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsSipAccount => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeSipLines => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallsLocalLog => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsBackgroundMode => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalSipBackgroundLimit => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsWipeLocal => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsLocalDiagnostics => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsErrorReports => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.GlobalSwipeActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallsSwipeActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsSwipeActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.BlfSwipeActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsGestures => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallIncomingGesture => Every(e, preset, new PhoneUiDefault(true)),

            // Home and history extras: off in Simple, some also in Normal
            PhoneUiElement.HomeGroups => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(true), new PhoneUiDefault(true)),
            PhoneUiElement.HomeQueueLoad => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(false), new PhoneUiDefault(true)),
            PhoneUiElement.HomeHours => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(false), new PhoneUiDefault(true)),
            PhoneUiElement.HomeDevices => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(false), new PhoneUiDefault(true)),
            PhoneUiElement.CallsDuration => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(true), new PhoneUiDefault(true)),
            PhoneUiElement.CallsRecordingMark => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(true), new PhoneUiDefault(true)),
            PhoneUiElement.CallsWhoAnswered => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(false), new PhoneUiDefault(true)),
            PhoneUiElement.CallsMissedNotice => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallsRowMenu => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallsDevicePersonal => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsKindFilters => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(true), new PhoneUiDefault(true)),
            PhoneUiElement.ContactsInCallFilter => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(false), new PhoneUiDefault(true)),
            PhoneUiElement.ContactsSaveContact => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsRowMenu => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsFreeFilter => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsOtherSources => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsPhoneBookAccess => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ContactsConferences => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallQuality => Every(e, preset, new PhoneUiDefault(true, null, PhoneUiMode.BriefScore)),
            PhoneUiElement.PbxWall => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.WallScreen => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.PbxConsole => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ConsoleScreen => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ConsoleOperatorActions => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.ConsoleReserve => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.OrderOffer => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.OrderQuote => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.OrderTopUp => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.OrderInvoice => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.OrderPayment => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.OrderProvisioning => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.OrderHistory => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.PbxCard => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.PbxSetup => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.PbxManage => Every(e, preset, new PhoneUiDefault(true)),

            PhoneUiElement.DialConnectManual => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialWaysLine => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialLineInboundOnly => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomePresenceButtons => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeOnSite => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeAutoAnswer => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallQuickToggles => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallQualitySheet => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallLiveTranscript => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallCoachChecklist => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallTranslateAuto => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.CallClaimDeskPhone => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.SettingsCloudLine => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeCloudLine => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeCallbacks => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.HomeRingingNow => ByPreset(e, preset,
                new PhoneUiDefault(true, null, PhoneUiMode.RingMine),
                new PhoneUiDefault(true, null, PhoneUiMode.RingAll),
                new PhoneUiDefault(true, null, PhoneUiMode.RingAll)),

            // Dial screen: recent list shows 3 entries, favorites 4
            PhoneUiElement.HomeFavorites => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialRecent => ByPreset(e, preset, new PhoneUiDefault(false, 3), new PhoneUiDefault(true, 3), new PhoneUiDefault(true, 3)),
            PhoneUiElement.DialDefaultLine => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialFavorites => ByPreset(e, preset, new PhoneUiDefault(false, 4), new PhoneUiDefault(false, 4), new PhoneUiDefault(true, 4)),
            PhoneUiElement.DialCallVia => Every(e, preset, new PhoneUiDefault(true)),
            PhoneUiElement.DialLineReadiness => ByPreset(e, preset, new PhoneUiDefault(false), new PhoneUiDefault(false), new PhoneUiDefault(true)),
            _ => throw new ArgumentOutOfRangeException(nameof(e)),
        };
    }

    /// <summary>
    /// Shorthand for elements whose default is the same under every preset. Because the same value
    /// is passed for all three slots, a new preset added to ByPreset would give these elements that
    /// value too. Elements that need a different default per preset, such as CallQuality's
    /// BriefScore mode, still take this path whenever that value does not change between presets.
    /// </summary>
    private static PhoneUiDefault Every(PhoneUiElement e, PhoneUiPreset preset, PhoneUiDefault value)
    {
        // Sending the single value through ByPreset instead of returning it directly means an
        // undefined preset still throws here. Every and ByPreset reject the same presets,
        // whichever one an arm uses.
        return ByPreset(e, preset, value, value, value);
    }

    /// <summary>
    /// Picks one of three ready-built defaults by preset. The arguments are evaluated before the
    /// call, so every lookup constructs all three PhoneUiDefault values and then discards two. The
    /// element parameter is used only to name the exception. Worked example: DialRecent with Simple
    /// returns the simple value (false, 3), which is hidden yet still carries 3 in its second
    /// argument. DialFavorites with Normal returns (false, 4).
    /// </summary>
    private static PhoneUiDefault ByPreset(PhoneUiElement e, PhoneUiPreset preset, PhoneUiDefault simple, PhoneUiDefault normal, PhoneUiDefault all)
    {
        // Matches exactly the Simple, Normal and All members of PhoneUiPreset. Any other value,
        // for example one cast from an out-of-range integer, falls to the discard arm and throws
        // ArgumentOutOfRangeException. It does not fall back to one of the three defaults.
        return preset switch
        {
            PhoneUiPreset.Simple => simple,
            PhoneUiPreset.Normal => normal,
            PhoneUiPreset.All => all,
            _ => throw new ArgumentOutOfRangeException(nameof(e)),
        };
    }
}
