namespace VelreVan.UiModel
{
    /// <summary>
    /// Stable identifier for a UI element/surface/control on the Computer Phone (the "touch-point" a
    /// person names in an adjustment request).
    ///
    /// <para>Convention: <c>Group&lt;Area&gt;&lt;What&gt;</c>, e.g. <c>HomeDnd</c>, <c>HomeCheckConnection</c>,
    /// <c>DialSearchPaste</c>, <c>CallTransferFavorites</c>, <c>SettingsLanguage</c>. <c>Global*</c> elements are shared behaviours
    /// (the tab bar, the settings button, the problem text, …) that appear on
    /// more than one page and are toggled in one place.
    /// Keep the names stable. New elements must be appended at the end of the enum (never reorder/rename an existing one).</para>
    /// </summary>
    public enum PhoneUiElement
    {
        // --- Global (appear anywhere) ---
        GlobalTabs,                    // the Home | Dial | Calls | Contacts tab bar
        /// <summary>
        /// Members carry no explicit values, so each one's number is its position: GlobalTabs is 0
        /// and this is 1. Inserting a member anywhere above shifts every number after it. Anything
        /// that stores or compares elements as integers would then point at a different element.
        /// </summary>
        GlobalViewButton,              // the eye-icon button in the tab bar (switch the user-switching layout)
        GlobalSettingsButton,          // the settings cog-wheel button (tab bar + Home header)
        GlobalConnectionProblem,       // "⚠ The connection … last problem: …" text
        GlobalPresenceText,            // the status stripe at top ("ReadyRoom 510 - available") and the BLF number chips (just the number text, not highlight/pulse)
        GlobalCallBar,                 // the always-there call indicator (mini bar + button on non-Call tabs)
        GlobalTechDetails,             // technical line: extension number, backend/codec, technical call parameters (version/codec/IP), protocol
        GlobalAiConsent,               // the AI-violation paragraph / the "call involves AI?" prompt
        GlobalDeviceReport,            // the "Not disappearing? Tell the administrator" button
        GlobalRingPlanBanner,          // the "Also ringing: …" banner
        GlobalVendorPowerSteps,        // vendor-specific "allow background / start apps after boot" steps of the doze/work-time help

        // --- Settings, help, devices ---
        SettingsLanguage,              // the language picker (locale)
        LanguageFlag,                  // the flag-chip pictograms on the language buttons
        /// <summary>
        /// This and the Devices/Manage members below have no Group prefix matching a PhoneUiGroup
        /// value. Their tab cannot be read from the name alone.
        /// </summary>
        HelpSummary,
        DevicesDisconnectConfirm,
        DevicesRow,
        DevicesEdit,
        DevicesDisconnect,
        DevicesProperties,
        DevicesShowAll,
        ManageUnavailable,
        /// <summary>
        /// This member keeps the Global prefix but sits in the Settings block. The name, not its
        /// position in the list, tells you the element is shared across pages.
        /// </summary>
        GlobalTransportFallback,       // "couldn't connect – switched transport" line
        SettingsRoomPhone,           // the mobile "room phone" login mode radio (room / personal phone)
        SettingsAutoAnswer,            // the call-settings "automatically accept incoming calls" switch
        /// <summary>
        /// This is the shared counterpart of SettingsAutoAnswer and HomeAutoAnswer. Each is its own
        /// identifier and is adjusted separately.
        /// </summary>
        GlobalAutoAnswerBadge,

        // --- Home card ---
        HomeIdentity,                  // room/extension identity + residence-phone switch (room mode)
        HomeDnd,                       // the "don't disturb" on/off switch
        HomeAppShortcuts,              // App specified shortcuts
        HomeDndQuick,                  // the tiny on-or-off button in the brief headline row
        HomeCheckConnection,           // "Check connection" (+ its "What do the codes mean?")
        HomeCallbacks,                 // "open requests (callback)" (+ its reply-quality feedback menu)
        HomeFavorites,                 // favorite targets (quick-dial)
        HomeGroups,                    // the call groups this extension belongs to (residence line)
        HomeQueueLoad,                 // service load summary (calls in / waiting / long)
        HomeHours,                     // office/recording hours section
        HomeDevices,                   // this room's / my devices (joint)
        HomeRingingNow,                // "Ringing now:" list under Open requests

        // --- Dial ---
        DialSearchPaste,               // the "start dialing" box + Paste button
        DialRecent,                    // recent targets (quick-dial)
        DialFavorites,                 // favorite targets (quick-dial)
        DialLineReadiness,             // ready/register marks on residence/mobile lines
        DialCallVia,                   // the residence/mobile line switch ("Calling via: mobile")
        DialDefaultLine,               // the "Default" per-call line choice (Line-readiness dialog)
        DialConnectViaMyNumber,        // the calling-via-your-own-number row in the Dial tab

        // --- Calls (log) ---
        CallsRowBasics,                // number/name, time, line, direction arrow
        CallsDuration,                 // call length
        CallsRecordingMark,            // the recording indicator
        CallsWhoAnswered,              // who answered
        CallsMissedNotice,             // missed-call notice (residence missed = note, mobile missed = reminder)
        CallsRowMenu,                  // per-call quick menu and its favorite-add command
        CallsDevicePersonal,           // callback ownership / the just-answered-elsewhere / Also ringing notice

        // --- Contacts ---
        ContactsColleagueSince,        // "Since …" row
        ContactsKindFilters,           // colleagues/room numbers/queues chips
        ContactsInCallFilter,          // the "In call" quick filter on the Colleagues list
        ContactsSaveContact,           // saving + delete + cancel (Manage contacts edit/new)
        ColleagueRemindLater,          // "remind me next work day"
        ContactsMyDescription,         // the colleague's own "Description (what I help with)" block (editable by the colleague themselves)
        ContactsRowMenu,               // per-row quick menus and their favorite-add command
        ContactsFreeFilter,            // the "Free" quick filter on the Colleagues list (Busy and Free are alternatives)
        ContactsOtherSources,          // the "Other number sources" support box (Garvora 3CX plugin link)
        ContactsPhoneBookAccess,       // the read-only phone-book search listing (Permissions)
        ContactsConferences,           // the "Conferences" list and per-conference join/edit/delete/participant actions

        // --- Call screen (Call tab + full-screen call) ---
        CallCore,                      // name/number, state line, duration, mute/speaker/hang-up, headset state, announce-name, push-to-talk
        /// <summary>
        /// Profile adjustments that hide or shrink elements should leave this identifier alone. The
        /// states it covers must always stay on screen.
        /// </summary>
        CallCriticalStates,            // On-hold line, recording consent, screening flag, HidBusy - state chips that must stay visible (never made optional)
        CallContextActions,            // in-call transfer + ring-again action row (Basic)
        CallAddParticipant,            // in-call: Add participant (make a regular call while the current call holds, then a local conference - mixing via the PBX)
        CallPark,                      // in-call: Park (park / pick up a parked call on a park code - the PBX answers for us)
        CallRecord,                    // in-call: whole-call recording toggle
        CallRecordingChip,              // the on-screen "Recording"/paused chip
        CallIncomingActions,           // accept / decline / accept-and-log-to-do buttons
        /// <summary>
        /// This overlaps GlobalRingPlanBanner for the ring-plan banner. Both identifiers can affect
        /// the same banner, so keep them consistent.
        /// </summary>
        CallAlsoRinging,               // "Also ringing: …" lines and the ring-plan banner
        CallRingGrid,                  // on-screen "Extensions more" ring grid and pickup directions
        CallNotificationActions,       // the calls-channel notification's own buttons (decline / ignore / log)
        CallNumberUnderName,           // the raw number shown under the name
        CallAvatar,                    // the caller avatar/initials circle
        CallCallerCard,                // BLF/callsHistory panel under the caller
        CallCoach,                     // non-critical coach strip + "Write down what is needed" sheet
        CallQuality,                   // signal/quality stripe + mic indicator

        // --- PBX overview / setup / manage ---
        PbxWall,                       // Manager → public phone: alarm + panic controls, idle board; the CCTV control carries its own element (PbxConsole)
        WallScreen,                    // the dedicated public-phone screen
        PbxConsole,                    // Manager → console colleagues (operator): the CCTV cameras and the live camera view inside this phone
        ConsoleScreen,                 // the dedicated console-colleague screen
        ConsoleOperatorActions,        // the three operator buttons
        ConsoleReserve,                // operator-status pills + my reserve block (+ lined up lamp)
        OrderOffer,                    // the "we can add PBXes" order link on the More options menu
        OrderQuote,                    // a free quote for a new phone
        OrderTopUp,                    // top up an existing PBX - pick what is wanted (extra seats, extra lines, another phone)
        OrderInvoice,                  // the passed design as an invoice
        OrderPayment,                  // how the ordered PBX was paid (check actions, reference, invoice, note) + the user-only payment checklist
        OrderProvisioning,             // requested but not yet active (order id) + the provisioning checklist
        OrderHistory,                  // previous orders
        PbxCard,                       // Home: the PBX brief headline + group-by button (unset/my PBXes/by location)
        PbxSetup,                      // Settings/setup: account, configuration, conformity, missing plan steps (normal view only)
        PbxManage,                     // the PBX edit tabs
        ManageWizard,                  // the Wizard / Modules tab (module toggles + the contact-import step)
        ManageSettings,                // the non-module options block of the Other settings tab
        ManageTeam,                    // the Other PBX (Team) tab + the order/repair invite links
        ConsoleMonitor,                // the Wall screen's own camera view

        // --- Later additions ---
        SettingsVoiceFx,
        CallVoiceFx,
        SettingsMyPlan,                // Home/Settings desk-phone PBX plan picker (button + the price list it opens)
        SettingsCheckUpdates,          // Device data – "Check for updates" button + its live status line
        HomeVoicemail,
        CallLine,
        CallTranslate,
        SettingsTelLinks,
        SettingsTranslateLang,
        SettingsTransferFavorites,     // preset transfer targets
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
        DialConnectManual,             // the gray Connect-via-own-number button
        DialWaysLine,                  // the "Your line:" line in the Ways-to-call box
        DialLineInboundOnly,           // inbound-only lines in the Dial tab/line picker/profiles
        DialTranslate,                 // on-device translation of the call, speak language to the other party's language (Home: Translate)
        CallTranslateChip,             // the in-call translated-caption chip (original + translation)
        /// <summary>
        /// Several later members have no comment. Read their name prefix as the only hint to their
        /// area, following the convention in the summary.
        /// </summary>
        CallClaimDeskPhone,
        SettingsCloudLine,             // mobile cloud GSM line mode/mobile number, claim code, desired/backup line identities and routing
        HomeCloudLine,
        CallPathBadge,
        CallCloudOrigin,
        CallCloudRecording,
        IntercomEntry,
        IntercomPair,
        IntercomMode,
        IntercomTalk,
        IntercomPeerLang,
        IntercomFeed,
        IntercomPointPairCode,
        IntercomPointLang,
        IntercomPointMic,
        IntercomPointFeed,
        IntercomPointDisclosure,
        GlobalSipOnboarding,           // first-start SIP-account wizard shown before required standard SIP login
        SettingsSipLines,              // GarvoraApp standard SIP lines (account, manual/capability pickup, and recents)
        SettingsSipAccount,            // GarvoraApp SIP account authenticator/username connection
        HomeSipLines,                  // Home ordinary and SIP line switch/cards/dial/record/share controls (PBX identity, endpoint count and line mode)
        CallsLocalLog,                 // local-only rows + the our call/call marking header block
        SettingsBackgroundMode,        // the background-mode setting
        GlobalSipBackgroundLimit,      // "we are not connected" background-limit warning for SIP-only devices
        SettingsWipeLocal,             // "Delete locally saved phone data" – device-local request id, secret and call records for this app
        SettingsLocalDiagnostics,      // "Temporary local diagnostics" – re-appliable until the setting goes off
        SettingsErrorReports,          // server-side error-report delivery settings (labels, test/live mode, endpoint details)
        GlobalSwipeActions,
        CallsSwipeActions,             // the per-item swipe-gesture setting on the Calls list
        ContactsSwipeActions,          // the per-item swipe-gesture setting (Colleagues/Room numbers/Queues)
        BlfSwipeActions,
        SettingsGestures,              // swipe-gesture settings (enable switch + per-tab action assignment)
        CallIncomingGesture,
        BlfBoard,
        BlfFilters,
        BlfEdit,
        BlfPickup,
        /// <summary>
        /// This is currently the last member. New identifiers go after it so that every existing
        /// ordinal stays the same.
        /// </summary>
        BlfTransfer,
    }

    /// <summary>
    /// A way of showing one element / one group of things (compact one-liners up to the full screen),
    /// shared by all <see cref="PhoneUiElement"/> / <see cref="PhoneUiGroup"/> components of the phone
    /// app. Not every mode makes sense in every element.
    ///
    /// <para>Meanings: <see cref="Menu"/> - tucked into the overflow (settings) menu · <see cref="Button"/> -
    /// its own tap-target button/legend · <see cref="Brief"/> - a one-liner, non-expandable ·
    /// <see cref="BriefExpandable"/> - a one-liner that expands on tap · <see cref="OneExpanded"/> - never collapses ·
    /// <see cref="ProblemOnly"/> - shows only when the condition hits · <see cref="BriefScore"/> - brief-score
    /// markers only · <see cref="RingMine"/>/<see cref="RingAll"/> - full-screen incoming call, mine / all.</para>
    /// </summary>
    public enum PhoneUiMode
    {
        /// <summary>
        /// The modes have implicit values too, so Menu is 0 and default(PhoneUiMode). Reordering
        /// these would change the meaning of any stored mode number.
        /// </summary>
        Menu,
        Button,
        Brief,
        BriefExpandable,
        OneExpanded,
        ProblemOnly,
        BriefScore,
        /// <summary>
        /// RingMine and RingAll only make sense for incoming-call elements. Nothing in this enum
        /// stops them being paired with another element.
        /// </summary>
        RingMine,
        RingAll,
    }

    /// <summary>
    /// User role, for profile overrides - <see cref="SharedDevice"/> (booked shared device),
    /// <see cref="Staff"/> (residence extension) and <see cref="Operator"/> (switchboard operator).
    /// </summary>
    public enum PhoneUiRole
    {
        /// <summary>
        /// With the explicit values, default(PhoneUiRole) is SharedDevice. A role that was never
        /// set therefore reads as SharedDevice, not Unknown.
        /// </summary>
        SharedDevice = 0,
        Staff = 1,
        Operator = 2,
        /// <summary>
        /// Owner and Unknown are not described in the summary above. Unknown is 4 and sits last, so
        /// new roles must not reuse 0 to 4.
        /// </summary>
        Owner = 3,
        Unknown = 4
    }

    /// <summary>
    /// Target platform, for profile overrides - the phone exists on Android, iOS and Windows.
    /// </summary>
    public enum PhoneUiPlatform
    {
        /// <summary>
        /// Android is 0, so an unset platform field reads as Android. Explicit numbers keep the
        /// values fixed if members are ever reordered.
        /// </summary>
        Android = 0,
        Ios = 1,
        Windows = 2
    }
}
