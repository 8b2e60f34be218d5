using System.Diagnostics.CodeAnalysis;

namespace VelreVan.UiModel;

/// <summary>A screen a phone app has — used to group the picker. An
/// app maps each element to one of these.</summary>
public enum PhoneUiGroup
{
    /// <summary>Tabs, header, and chrome that appear on every screen.</summary>
    Global,
    /// <summary>
    /// Values are implicit and follow declaration order (Global = 0, Home = 1, Dial = 2, Calls = 3,
    /// Contacts = 4, Call = 5). Inserting or reordering a member shifts every later number, so any
    /// stored or synced integer would then name a different group.
    /// </summary>
    Home,
    Dial,
    Calls,
    Contacts,
    /// <summary>
    /// Call is the in-call screen (incoming and active), while Calls is the call history list.
    /// Don't merge the two when assigning elements.
    /// </summary>
    Call,
}

/// <summary>One moveable element of the phone apps.</summary>
public enum PhoneUiElement
{
    // Global
    GlobalTabs,
    /// <summary>
    /// The element values are implicit too, so each one's number is its position in this list. Add
    /// new members at the end so the members already declared keep their numbers.
    /// </summary>
    GlobalViewButton,
    GlobalSettingsButton,
    GlobalConnectionProblem,
    GlobalPresenceText,
    /// <summary>Bottom call control bar (End / Hold / Mute / keypad / number).</summary>
    GlobalCallBar,
    /// <summary>“Call quality” details block shown under the keypad.</summary>
    GlobalTechDetails,
    /// <summary>One-time recording consent notice under the keypad.</summary>
    GlobalAiConsent,
    /// <summary>“Report this device” health card in the More menu.</summary>
    GlobalDeviceReport,
    /// <summary>Tappable "Your numbers ring as: …" banner on Home,
    /// Calls etc. — opens the ring-plan sheet. The Home screen itself
    /// is custom-laid-out; this is the generic location hook.</summary>
    GlobalRingPlanBanner,
    /// <summary>The vendor "Enable my phone" step-by-step card in the
    /// More menu (desktop has it framed; users report the generic
    /// checklist alone, without it, is too generic).</summary>
    GlobalVendorPowerSteps,
    /// <summary>Toggle to show or hide translation features across the
    /// phone (dial-pad language picker, transfer-favorites tweaks).</summary>
    SettingsLanguage,
    /// <summary>The folded-in language chooser — markdown help carries a
    /// <c>&lt;!--help:language--&gt;</c> marker and the host renders the
    /// picker here on each screen, so every screen documents it once.</summary>
    LanguageFlag,
    /// <summary>The folded-in per-screen summary — every markdown page
    /// carries a <c>&lt;!--help:summary--&gt;</c> …
    /// <c>&lt;!--/help:summary--&gt;</c> block rendered between the
    /// flag and the headings, so each screen summarises itself before
    /// the deep sections (and remains visibly editable on Help).</summary>
    HelpSummary,
    /// <summary>Long-press disconnect confirm sheet.</summary>
    DevicesDisconnectConfirm,
    /// <summary>
    /// The Devices* members sit among the Global declarations, but Group maps DevicesRow to
    /// DevicesShowAll to Home. DevicesDisconnectConfirm maps to Global.
    /// </summary>
    DevicesRow, // whole individual device row
    DevicesEdit,
    DevicesDisconnect,
    DevicesProperties,
    DevicesShowAll,
    /// <summary>Shown in place of device-slot controls while the vendor
    /// manager is away — so slot numbers aren’t used to imply devices are gone.</summary>
    ManageUnavailable,
    /// <summary>Small banner when this app is on the emergency Garvora
    /// connection (it fell back when the vendor route was down).</summary>
    GlobalTransportFallback,
    /// <summary>Make/receive room calls — Settings.</summary>
    SettingsRoomPhone,
    /// <summary>Auto-answer this device — Settings (per-device flags;
    /// bell-ups always ring regardless).</summary>
    SettingsAutoAnswer,
    /// <summary>The lock/auto-answer badge on the phone header.</summary>
    GlobalAutoAnswerBadge,
    // Home
    /// <summary>Large "how to contact me" block — colleague's name + numbers with a Call button.
    /// Tap to open searching. Hosted by VelreVan.Core's HomeScreenHost.</summary>
    HomeIdentity,
    /// <summary>My availability — Settings flow, reachable from Home.</summary>
    HomeDnd,
    /// <summary>Your favourite phone apps, shown as icons on Home.</summary>
    HomeAppShortcuts,
    /// <summary>Inline DND mirror on Home (hidden by default; shows when DND is on).</summary>
    HomeDndQuick,
    /// <summary>"How are call arrangements working?" — Home tile that opens the
    /// connection-history + report sheet.</summary>
    HomeCheckConnection,
    /// <summary>Suggested callbacks you owe (preview).</summary>
    HomeCallbacks,
    /// <summary>
    /// HomeFavorites and HomeGroups both map to Home.
    /// </summary>
    HomeFavorites,
    HomeGroups,
    /// <summary>Queue load — cross-call fleet glance (separate from team BLF via same API row).</summary>
    HomeQueueLoad,
    /// <summary>Hours schedules grid tile.</summary>
    HomeHours,
    /// <summary>
    /// HomeDevices is the whole "My phones" section, and HomeRingingNow is a row inside it. Both
    /// map to Home, so moving the section moves its rows under the same group.
    /// </summary>
    HomeDevices, // whole “My phones” section
    HomeRingingNow, // per-row inside that same Home section (ringing phones only)
    HomeVoicemail,
    HomeTelLinksHint,
    HomePresenceButtons,
    HomeOnSite,
    HomeAutoAnswer,
    // Dial
    /// <summary>Dial search field paste control.</summary>
    DialSearchPaste,
    /// <summary>
    /// Dial members are spread over two arms in Group, and both arms return Dial. A new Dial
    /// element can go in either.
    /// </summary>
    DialRecent,
    DialFavorites,
    DialLineReadiness,
    DialCallVia,
    DialDefaultLine,
    DialConnectViaMyNumber,
    DialPrefillFromLink,
    /// <summary>
    /// DialConnectManual, DialWaysLine, DialLineInboundOnly and DialTranslate are the Dial members
    /// of the first Dial arm in Group.
    /// </summary>
    DialConnectManual,
    DialWaysLine,
    DialLineInboundOnly,
    DialTranslate,
    // Calls
    CallsRecent,   // the recents list area
    CallsFavorites, // the favorites row area
    CallsRowBasics,
    /// <summary>Duration on each recent-call row.</summary>
    CallsDuration,
    /// <summary>Call row and playback: recording notes / “someone may listen in”.</summary>
    CallsRecordingMark,
    /// <summary>Which colleague picked up or refused (colour marks), when known.</summary>
    CallsWhoAnswered,
    /// <summary>Who missed the call when the device is accountable.</summary>
    CallsMissedNotice,
    /// <summary>Long-press / “more” sheet on a recent-call row (number actions, play recording).</summary>
    CallsRowMenu,
    /// <summary>
    /// CallsDevicePersonal is the last member of the Calls arm in Group, alongside the row-level
    /// members.
    /// </summary>
    CallsDevicePersonal,
    // Contacts
    ContactsColleagueSince,
    ContactsKindFilters,
    /// <summary>Dual “On another call now” filter row (people vs queues).</summary>
    ContactsInCallFilter,
    /// <summary>Merged local + LDAP rows use userId.</summary>
    ContactsSaveContact,
    /// <summary>“Ask again later” chip on the save offer.</summary>
    ColleagueRemindLater,
    /// <summary>
    /// ContactsMyDescription and ContactsRowMenu map to Contacts.
    /// </summary>
    ContactsMyDescription,
    ContactsRowMenu,
    /// <summary>Toggle on Contacts to show or hide the free/paid filter.</summary>
    ContactsFreeFilter,

    /// <summary>Settings toggle: show aggregated BETA contact sources.</summary>
    ContactsOtherSources,

    /// <summary>Manage permission — whether the colleague has authorised the vendor to read their contacts.</summary>
    ContactsPhoneBookAccess,
    /// <summary>The chip on each Contacts row for active conference
    /// bridges (long-press to start a meeting with that one).</summary>
    ContactsConferences,
    // Call (incoming/active)
    CallCore,            // the call view overall — what most phone apps will call "the call screen"
    CallCriticalStates,  // join/download/provisioning/registration/subscription/service-issue gates
    CallContextActions,  // the action bar (transfer/call-via/kebab)
    CallAddParticipant,  // on an existing call
    CallPark,            // park the call in a shared slot
    /// <summary>
    /// CallRecord is the colleague's action on the call. Its persistent indicator is the separate
    /// CallRecordingChip element, and both map to Call.
    /// </summary>
    CallRecord,          // record the call — a colleague's action (device recording belongs to the organisation)
    CallRecordingChip,   // “Recording” shown persistently on the call screen while a call is recorded
    CallIncomingActions, // answer/decline/answer-with set
    CallAlsoRinging,     // while ringing
    CallRingGrid,        // the device's ring-assignment grid
    CallNotificationActions, // the system-notification actions (answer with X, transfer)
    /// <summary>Dialled number as secondary text under the caller name.</summary>
    CallNumberUnderName,
    /// <summary>Avatar beside the in-call caller identity.</summary>
    CallAvatar,
    /// <summary>
    /// CallCallerCard maps to Call with the rest of the caller identity members.
    /// </summary>
    CallCallerCard,
    /// <summary>Callback/setback coaching text during the call (either direction).</summary>
    CallCoach,
    /// <summary>Live link-quality readout on the back phone (hidden by default; the
    /// eighth gesture shows it — like the desktop's Haptic quality metric).</summary>
    CallQuality,
    /// <summary>
    /// CallQuickToggles to CallClaimDeskPhone are grouped in one arm of Group that returns Call.
    /// </summary>
    CallQuickToggles,
    CallQualitySheet,
    CallLiveTranscript,
    CallCoachChecklist,
    CallTranslateAuto,
    CallTranslateChip,
    CallClaimDeskPhone,
    // Global — the PBX's public calling card (passkey-gated file view)
    PbxWall,            // its tab
    WallScreen,         // the whole screen
    // Global — the PBX operator's live console (toggled tabs, live updates)
    PbxConsole,
    ConsoleScreen,
    /// <summary>Mark-as-responded / busy actions on a call card — shown to operators.</summary>
    ConsoleOperatorActions,
    /// <summary>Reserve a device — outside the operator permission.</summary>
    ConsoleReserve,
    // Global — the order/quote flow entered from the public wall
    /// <summary>Offer an order (small plan) from the wall.</summary>
    OrderOffer,
    /// <summary>Offer a quote (big / Enterprise → a salesperson follows up).</summary>
    OrderQuote,
    /// <summary>The request form (invited: the wall; pass holders: My PBX).</summary>
    OrderTopUp,
    /// <summary>Issue and print an invoice for it.</summary>
    OrderInvoice,
    /// <summary>Process the payment — records it (regnskab).</summary>
    OrderPayment,
    /// <summary>Provision the package on the vendor's side.</summary>
    OrderProvisioning,
    /// <summary>An invoice / quote's history — the operator reprints.</summary>
    OrderHistory,
    /// <summary>The PBX business card — restyles the public wall.</summary>
    PbxCard,
    /// <summary>Rename the company (kept everywhere, syncs).</summary>
    PbxSetup,             // setup section
    /// <summary>The manage-this-PBX panel entry.</summary>
    PbxManage,
    /// <summary>Set up or sign in with a CUSTOMER vendor — feature-flagged.</summary>
    ManageWizard,
    /// <summary>The custom-vendor sign-in config editor.</summary>
    ManageSettings,
    /// <summary>Manage users and devices — list + access + board + messaging.</summary>
    ManageTeam,
    /// <summary>Monitor the company's calls — the operator console tab.</summary>
    ConsoleMonitor,
    /// <summary>
    /// SettingsMyPlan and SettingsCheckUpdates each map to Global through single-member arms.
    /// </summary>
    SettingsMyPlan,
    SettingsCheckUpdates,
    /// <summary>“If I miss — forward to …” target rows (Calls,
    /// Contacts and a Service peer — not "my device" — card).</summary>
    SettingsTelLinks,
    /// <summary>The translate-side picker for pinned transfer favourites —
    /// Calls&#92;Contacts favourites detail sheet and a Service peer’s card.</summary>
    SettingsTranslateLang,
    /// <summary>Prefill Settings transfer-context pins — Settings, Calls&Contacts favourites sheet,
    /// Service-peer contact detail.</summary>
    SettingsTransferFavorites,
    /// <summary>Pinned transfer favourites on the in-call screen — Call,
    /// Calls&#92;Contacts favourites detail sheet and a Service peer’s card (when target is connected).</summary>
    CallTransferFavorites,
    /// <summary>Settings — on-device voice feedback.</summary>
    SettingsVoiceFx,
    /// <summary>Call screen — one-tap mute of the processed view.</summary>
    CallVoiceFx,
    /// <summary>Peer ringing row — ride on an already-ringing phone.</summary>
    CallLine,
    /// <summary>Control bar 8th button — on-device translation dock.</summary>
    CallTranslate,
    /// <summary>Settings — BroadWorks number-only line.</summary>
    SettingsCloudLine,
    /// <summary>Home — the cloud line below Favorites/Groups.</summary>
    HomeCloudLine,
    /// <summary>Call-screen path badge (connection vs My number).</summary>
    CallPathBadge,
    /// <summary>Call-screen calling-number origin submit row.</summary>
    CallCloudOrigin,
    /// <summary>Call-screen server recording chip.</summary>
    CallCloudRecording,
    // Intercom mode
    /// <summary>Home entry tile — opens the flow picker.</summary>
    IntercomEntry,
    /// <summary>Pairing screen (fresh and rejoin — see code shown on
    /// one phone, typed on the other; session survives phone restart).</summary>
    IntercomPair,
    /// <summary>⚙ override on the pair screen — pick which room this
    /// listener hears before pairing.</summary>
    IntercomMode,
    /// <summary>The broadcaster's push-to-talk control (hold to speak).
    /// Named IntercomTalk — CallBar's GlobalCallBar naming lineage.</summary>
    IntercomTalk,
    /// <summary>The listener's peer-language picker prefix — content
    /// after it mirrors to the broadcaster (translated).</summary>
    IntercomPeerLang,
    /// <summary>The broadcaster's live captions of the other side.
    /// Named IntercomFeed — BlfBoard naming lineage.</summary>
    IntercomFeed,
    // Point mode (new name for IntercomFeed — kept its stable
    // literal so element sync continues unbroken)
    /// <summary>The speaker's pair code, shown in the pair card — the
    /// buddy's listener scans/types it to open the link.</summary>
    IntercomPointPairCode,
    /// <summary>The speaker's language picker for what it SAYS —
    /// default English, listener translates locally into their
    /// Polyglot-phrasebook language.</summary>
    IntercomPointLang,
    /// <summary>The speaker's phone mic — picked so the iPad slot
    /// can use the iPad's mic when physically separated from the
    /// phone holder.</summary>
    IntercomPointMic,
    /// <summary>The BUDDY's captions on the listener's device —
    /// what the speaker's phone caught, translated to the buddy's
    /// Polyglot-phrasebook language.</summary>
    IntercomPointFeed,
    /// <summary>The mid-session mic-off nudge (never interrupts a
    /// call — the call ends the mode entirely).</summary>
    IntercomPointDisclosure,

    // Global — softphone (Generic SIP line, 1.5)
    /// <summary>The softphone onboarding form shown when the
    /// running app has no SipProfile set up yet.</summary>
    GlobalSipOnboarding,
    /// <summary>The list of SIP accounts in the app's persistent
    /// store + a pick + edit affordance. Hosted on the device's own
    /// Settings screen.</summary>
    SettingsSipLines,
    /// <summary>The edit/delete form for a single named SIP account
    /// — name, registrar host, port, username, password, service,
    /// "use as default", "auto-register at launch".</summary>
    SettingsSipAccount,
    /// <summary>The host's Home screen entry to a Generic SIP line:
    /// a button showing the active line, plus an inline picker
    /// chip when more than one profile is stored.</summary>
    HomeSipLines,
    /// <summary>Call-log rows that live only on this device — SIP calls, and BroadWorks ones the
    /// server history missed. Replaces the generic row menu on those rows (Call / SMS /
    /// copy number; no favourite / block / forward). Calls &amp; contacts card.</summary>
    CallsLocalLog,
    /// <summary>Phones — keep listening even with the screen off / the app in the background.
    /// Settings card.</summary>
    SettingsBackgroundMode,
    /// <summary>Phones — status of the always-on proxy registration vs the number of accounts
    /// the OS allows (the app warns the user to switch some to manual). Calls &amp; contacts card.</summary>
    GlobalSipBackgroundLimit,
    /// <summary>Phones — wipe this app's locally stored data AND rebuild the app, when its
    /// local database can't be opened. Appears only in that situation (outside the host's
    /// swipe/gesture scroller, so the two-step confirm is enough). For testers.</summary>
    SettingsWipeLocal,
    /// <summary>
    /// SettingsLocalDiagnostics and SettingsErrorReports share one Global arm in Group.
    /// </summary>
    SettingsLocalDiagnostics,
    SettingsErrorReports,

    /// <summary>The swipe-to-action setting (Settings): per-program left/right swipes on a
    /// recent-call row or contact row — call now, SMS, transfer, contact, or off — behind a
    /// reveal chip with hints. Shared element id; each app hosts it on its own Settings host.</summary>
    GlobalSwipeActions,

    /// <summary>What a swipe does on a Calls recent row (programs that support swipes only).</summary>
    CallsSwipeActions,

    /// <summary>What a swipe does on a Contacts row.</summary>
    ContactsSwipeActions,

    /// <summary>What a swipe does on a BLF board tile. Reserved — the vendors' IBlfBoardHost
    /// has no swipe props yet — so the board's fallback picker draws no Swipe card until it does.</summary>
    BlfSwipeActions,

    // Gestures (rendered on device; same 8 the desktop VendorMenu uses)
    SettingsGestures,
    /// <summary>The priority call (element id named for the intercom feature
    /// that introduced it — point mode's speaker screen shows it, not the Call screen).</summary>
    CallIncomingGesture,
    /// <summary>A contact's BLF tile: a tri-chip toggle of OTHER device names
    /// that might be reflecting a busy light meaning you YOU (phantom calls,
    /// presence forks). Per-colleague, not per-device.</summary>
    ContactsBlfExpectations,

    // BLF board — same element ids each vendor uses on its dedicated BLF
    // screen, repeated on the in-call contacts panel. The COMPANY group
    // — keyed by extension, org-synced behind the Supervisor gate —
    // is REMOVED (2026-04-24 director's call). Extensions are the
    // bridge vendors' internal plumbing; the form asked admins for a
    // number most users don't know. The five below are the user's own
    // colleagues-based picks (Group/From/People/Chosen devices), built
    // without extension input. `BlfSection` keeps its shifted enum slots
    // for sync stability (10=Company and 13=Custom are orphaned;
    // only the seven active screens emit BlfSection so nothing else
    // surfaces on the wire).
    BlfBoard,
    /// <summary>
    /// BlfBoard, BlfFilters, BlfEdit and BlfPickup map to Contacts, the same group BlfSwipeActions
    /// uses. BlfTransfer, declared further down, maps to Call instead.
    /// </summary>
    BlfFilters,
    BlfEdit,
    /// <summary>Local “My groups” — BLF-only, licensed per colleague (PhoneGroupsStore).</summary>
    BlfMyGroups,
    /// <summary>This phone’s curated Board name chips — pick from known BLF devices (AddressPitch).</summary>
    BlfMyDevices,
    /// <summary>The “Curated by” filter on Savings &amp; tightenings (People Contacts) — and its BLF
    /// phone-boards mirror, the chosen board's curator filter. Who curated a tightening,
    /// resolved to a directory name (same lookup as the author byline), so each
    /// tightening can be judged by who wrote it.</summary>
    BlfCuratedBy,
    /// <summary>The Made-for stripes-vs-whole-colour choice on the public
    /// wall's Edit look panel — "Stripes" celebrates the holiday's real
    /// flag, but for some holidays (Belarus's red–green) that looks like a
    /// party flag, so the colleague can have it whole-band instead. Which
    /// colours the flag has lives in the theme code, not the file (the
    /// public wall can't pull pack vocab), so the choice is plain data the
    /// console makes and sends: the same signed public-file channel as the
    /// colour override / header font / font size, unverified for that reason.</summary>
    WallFetOrnament,
    /// <summary>The chosen-device board on the PBX's public calling wall —
    /// petty callers SEE the colleagues' controlled lights too.
    /// Lives on the public wall (unauthenticated), so it gets its own remote
    /// element id — the same BlfSection lights-only list, signed in the
    /// console's pick/drag flow. Scrolled heavily in callback lists, so a
    /// place here sync-renders onto the owning operator's screen (the
    /// operator-owned entries' disclosure demands it).</summary>
    WallBlfBoard,
    /// <summary>Pick up one of your own BLF phones remotely — the
    /// marked tile on the shared wall board (resolved by the answer pass;
    /// hidden for public/saved-colleague wall passes).</summary>
    BlfPickup,
    /// <summary>Hand a call on one of YOUR watched BLF tiles to another phone
    /// of yours — the wall board's transfer pill. The server resolves both ends
    /// from the watch grant — no card fields, origins can't escalate.</summary>
    BlfTransfer,
    // Setup wizard — the single startup window that drives the required
    // items in order (folds the old SettingsScreen companion body into the
    // same surface).
    /// <summary>The progress bar at the top of the startup wizard.</summary>
    StartupProgress,
    /// <summary>The required-step checklist (expandable details).</summary>
    StartupChecklist,
    /// <summary>“What’s missing / how to fix it” steps for a blocked requirement.</summary>
    StartupBlockedSteps,
    /// <summary>Highlight — walk the app’s visual tour (dismissible, re-openable from the setup wizard).</summary>
    StartupTour,
    /// <summary>The unified setup wizard — one resizable window that holds the
    /// startup window's checklist + required-item steps AND Settings' companion-
    /// mode controls (They answer here ⇄ Use as my phone + phone lock).
    /// The SettingsScreen window for a companion IS this wizard (one combined
    /// window with --startup).</summary>
    SetupWizard,
    /// <summary>One-time install setup (name + vendor/session).</summary>
    StartupInstall,
    /// <summary>Enter binding + mode + role + audio on a second phone.</summary>
    SetupCompanion,
    /// <summary>Call-colour mapping (named colours; companion-only rows hidden).</summary>
    StartupColors,
    /// <summary>Ring sounds plan + connection strength.</summary>
    StartupRings,
    /// <summary>Full panel when holding a call count ≥ para cap.</summary>
    CallRingFanoutLimit, // name kept — the capability id shipped under it (manifest ids are permanent)
    /// <summary>Which user's public face the phone's wall +
    /// manage-PBX card use — the wall owner when you are a member, or one of your
    /// other own users. The phone's companion-case settings form — see
    /// Phone.Core/PhoneCompanionUi.cs.</summary>
    CompanionUserPick,
    /// <summary>
    /// These companion members have no arm in Group, so calling Group on them throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    CompanionAnswerHere,
    CompanionSetupMode,
    CompanionSelectedDevice,
    CompanionRole,
    CompanionDisplayName,
    /// <summary>Show my number to the companion-paired phone — in
    /// the phone's companion-case section of the unified
    /// 'What this device can do' screen.</summary>
    CompanionShowNumber,
    /// <summary>Alert this phone when the companion-paired phone's
    /// custom-lines watch fires on a call while no call slot is active
    /// — nested under "Show my number when idle" in the same per-device
    /// personal subsection. Pressure-supportive only; never
    /// participates in DND, ring routing, or fan-out arithmetic.</summary>
    CompanionIdleCallAlert,
    /// <summary>Always hear the phone's ring on both phones — in
    /// the phone's companion-case section of the unified
    /// 'What this device can do' screen. Same per-paired-device
    /// personal scope as the two toggles above.</summary>
    CompanionRingOnBoth,
    /// <summary>Call Device A → answer on Device B: "pick up
    /// here" card on the watching phone that fires the primary's
    /// Pickup action on the paired phone. Pressure-supportive —
    /// REQUIRES Pickup (RemoteControl / Supervisor) on the watching
    /// user — does not speed ring paths or fan-out arithmetic.</summary>
    CompanionInCasePickup,
    /// <summary>The auto-offer settings row for "Connect
    /// via my number" — when on, a dial on that line that lands on voicemail offers the
    /// retry-on-my-number path automatically (2026-07-07 director
    /// call); when off, the path lives on tap-to-choose only.</summary>
    CompanionConnectViaMyNumber,
    /// <summary>The "on the call, after 2 seconds of dead silence,
    /// offer 'Connect via my number'" toggle (2026-07-07 director
    /// call, default off) — Home + Preferences, the "Connect via my
    /// number" group. Lights up the offer on our own rings (the muted
    /// hand-setup + the voicemail bounce still offer without it).</summary>
    SilenceOffersConnectViaMyNumber,
    /// <summary>The import button on the Phone-book "other
    /// sources (beta)" card — takes the picked file (or the pasted JSON)
    /// and adds it as a merged contact source that stamps each source
    /// contact's upstream address onto its entry.</summary>
    ContactsImport,
    /// <summary>The list of merged contact sources on the
    /// Phone-book "other sources (BETA)" card — one row per source with
    /// its name, schema, size and a forget button.</summary>
    ContactsMergedSources,
}
