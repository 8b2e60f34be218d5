namespace VelreVan.UiModel;

/// <summary>
/// The app's ENTIRE screen model — every screen with its presentation
/// and its menu structure — as pure data. Like <see cref="ViewProfile"/>
/// (which models how EXISTING screens look), this models what each
/// screen CONTAINS, so the structure of the whole app is data too: one
/// place to read, test and page-by-page preview it in isolation from
/// the page code.
/// </summary>
/// <remarks>
/// <para>
/// META — who consumes this: the device PAGES (.NET MAUI,
/// VelreVan), which declare their structure from it instead of
/// each headercell / row / screen list keeping its own copy.
/// Deliberately not wired as a handler import contract — the IDs
/// below are UI rendition ids (chips, headercells, blocks), not wire
/// contracts; the wire-ID placeholders stay the source of truth for
/// the cloud UI. Phase 1 of the menu overhaul (Docs/ANDROID-COMPAT.md
/// §71): the SAME ScreenSpec that EMITS tool headercells (§70.3)
/// carries navigation destinations too — header actions, parent tabs,
/// sections — with no separate nav model. A `nav` row gets its own
/// drill-in page; a `sheet` row stays an over-screen sheet.
/// </para>
/// <para>
/// The model is declarative data plus one pure query: the enum IS the
/// complete, closed list of screens (a switch over it, without a
/// default, fails the build until a new screen is given its data),
/// and <see cref="Of"/> recovers a screen from its id with no
/// registry to keep in sync by hand. <see cref="Kind"/> carries the
/// hosting decision the pages already follow: Page for device-side
/// stack pages, Sheet for dialogs, Tab for the bottom-bar roots.
/// Icon is a MAUI font icon name and Glyph its Segoe Fluent Icons /
/// FontIcon codepoint; both are null where a screen has no own icon.
/// </para>
/// <para>
/// ARCHITECTURE — the screen model lives here (structure-and-behaviour
/// contract rule, §69): what a screen CONTAINS is not visual, so
/// clients (Android, later Windows/iOS gallery pages and serve-out
/// bindings) build from THIS, the same way the pages already share the
/// profile's look. Presentation-only by construction — states, toggles
/// and controller logic are device-page behaviour and stay out; every
/// string a client shows goes through its own resolver with these keys
/// as defaults (unresolved keys show verbatim, so a client that lags
/// degrades visibly). Headercell.UniqueId stays the wire-invisible tag
/// (§G.4).
/// </para>
/// </remarks>
public static class PhoneScreens
{
    /// <summary>Every screen, in declaration order — the gallery's and the spec test's worklist.</summary>
    public static readonly IReadOnlyList<PhoneScreen> All = Enum.GetValues<PhoneScreen>();

    /// <summary>The stable route / UniqueId key — exactly today's per-page <c>ScreenId</c> constants, so a screen emitted by the model and a directly-constructed headercell client can never grow two distinct tags.</summary>
    public static string Id(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => "home",
        PhoneScreen.Dial => "dial",
        PhoneScreen.Calls => "calls",
        PhoneScreen.Contacts => "contacts",
        PhoneScreen.Settings => "settings",
        PhoneScreen.Language => "language",
        PhoneScreen.View => "view",
        PhoneScreen.Sound => "sound",
        PhoneScreen.MyNumber => "myNumber",
        PhoneScreen.DeviceDetails => "deviceDetails",
        PhoneScreen.MyGroups => "myGroups",
        PhoneScreen.MyDeskPhones => "myDeskPhones",
        PhoneScreen.TransferFavorites => "transferFavorites",
        PhoneScreen.CallHelp => "callHelp",
        PhoneScreen.Check => "check",
        PhoneScreen.About => "about",
        PhoneScreen.Diagnostics => "diagnostics",
        PhoneScreen.Account => "account",
        PhoneScreen.CallDetail => "callDetail",
        PhoneScreen.NumberCard => "numberCard",
        PhoneScreen.Call => "call",
        PhoneScreen.Transfer => "transfer",
        PhoneScreen.Incoming => "incoming",
        PhoneScreen.SipLines => "sipLines",
        PhoneScreen.SipAccount => "sipAccount",
        PhoneScreen.Blf => "blf",
        PhoneScreen.Gestures => "gestures",
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>How the hosting device sees the screen (the page code already decides its kind the same way).</summary>
    public static PhoneScreenKind Kind(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => PhoneScreenKind.Tab,
        PhoneScreen.Dial => PhoneScreenKind.Tab,
        PhoneScreen.Calls => PhoneScreenKind.Tab,
        PhoneScreen.Contacts => PhoneScreenKind.Tab,
        PhoneScreen.Settings => PhoneScreenKind.Page,
        PhoneScreen.Language => PhoneScreenKind.Sheet,
        PhoneScreen.View => PhoneScreenKind.Page,
        PhoneScreen.Sound => PhoneScreenKind.Page,
        PhoneScreen.MyNumber => PhoneScreenKind.Page,
        PhoneScreen.DeviceDetails => PhoneScreenKind.Sheet,
        PhoneScreen.MyGroups => PhoneScreenKind.Page,
        PhoneScreen.MyDeskPhones => PhoneScreenKind.Page,
        PhoneScreen.TransferFavorites => PhoneScreenKind.Page,
        PhoneScreen.CallHelp => PhoneScreenKind.Page,
        PhoneScreen.Check => PhoneScreenKind.Page,
        PhoneScreen.About => PhoneScreenKind.Page,
        PhoneScreen.Diagnostics => PhoneScreenKind.Page,
        PhoneScreen.Account => PhoneScreenKind.Page,
        PhoneScreen.CallDetail => PhoneScreenKind.Page,
        PhoneScreen.NumberCard => PhoneScreenKind.Page,
        PhoneScreen.Call => PhoneScreenKind.Call,
        PhoneScreen.Transfer => PhoneScreenKind.Sheet,
        PhoneScreen.Incoming => PhoneScreenKind.Call,
        PhoneScreen.SipLines => PhoneScreenKind.Page,
        PhoneScreen.SipAccount => PhoneScreenKind.Page,
        PhoneScreen.Blf => PhoneScreenKind.Page,
        PhoneScreen.Gestures => PhoneScreenKind.Page,
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>The screen's strings.json key; a client with a localised catalogue resolves it, an unresolved key shows verbatim.</summary>
    public static string TitleKey(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => "TabHome",
        PhoneScreen.Dial => "TabDial",
        PhoneScreen.Calls => "TabCalls",
        PhoneScreen.Contacts => "TabContacts",
        PhoneScreen.Settings => "Settings",
        PhoneScreen.Language => "LangTitle",
        PhoneScreen.View => "CustomizeInterface",
        PhoneScreen.Sound => "SoundAndNotifications",
        PhoneScreen.MyNumber => "MyWorkNumber",
        PhoneScreen.DeviceDetails => "DevicesPropertiesTitle",
        PhoneScreen.MyGroups => "MyGroups",
        PhoneScreen.MyDeskPhones => "DphTitle",
        PhoneScreen.TransferFavorites => "XfTitle",
        PhoneScreen.CallHelp => "CallHelp",
        PhoneScreen.Check => "ChkTitle",
        PhoneScreen.About => "AboutApp",
        PhoneScreen.Diagnostics => "TechDetails",
        PhoneScreen.Account => "SsAccountTitle",
        PhoneScreen.CallDetail => null,
        PhoneScreen.NumberCard => "BrdNumTitle",
        PhoneScreen.Call => null,
        PhoneScreen.Transfer => "TransferWho",
        PhoneScreen.Incoming => null,
        PhoneScreen.SipLines => "SaLinesTitle",
        PhoneScreen.SipAccount => "SaEditTitle",
        PhoneScreen.Blf => null,
        PhoneScreen.Gestures => "SaGestures",
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>The §71 hierarchy: where the screen's back chevron navigates; null for a tab root (back exits).</summary>
    public static PhoneScreen? Parent(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => null,
        PhoneScreen.Dial => null,
        PhoneScreen.Calls => null,
        PhoneScreen.Contacts => null,
        PhoneScreen.Settings => PhoneScreen.Home,
        PhoneScreen.Language => PhoneScreen.Settings,
        PhoneScreen.View => PhoneScreen.Settings,
        PhoneScreen.Sound => PhoneScreen.Settings,
        PhoneScreen.MyNumber => PhoneScreen.Settings,
        PhoneScreen.DeviceDetails => PhoneScreen.MyNumber,
        PhoneScreen.MyGroups => PhoneScreen.Settings,
        PhoneScreen.MyDeskPhones => PhoneScreen.Settings,
        PhoneScreen.TransferFavorites => PhoneScreen.Settings,
        PhoneScreen.CallHelp => PhoneScreen.Settings,
        PhoneScreen.Check => PhoneScreen.CallHelp,
        PhoneScreen.About => PhoneScreen.Settings,
        PhoneScreen.Diagnostics => PhoneScreen.CallHelp,
        PhoneScreen.Account => PhoneScreen.Settings,
        PhoneScreen.CallDetail => PhoneScreen.Calls,
        PhoneScreen.NumberCard => PhoneScreen.CallDetail,
        PhoneScreen.Call => null,
        PhoneScreen.Transfer => PhoneScreen.Call,
        PhoneScreen.Incoming => null,
        PhoneScreen.SipLines => PhoneScreen.Settings,
        PhoneScreen.SipAccount => PhoneScreen.SipLines,
        PhoneScreen.Blf => PhoneScreen.Contacts,
        PhoneScreen.Gestures => PhoneScreen.Settings,
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>The bottom bar's highlight while the screen is up: only the tab roots highlight a tab.</summary>
    public static PhoneTab? Tab(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => PhoneTab.Home,
        PhoneScreen.Dial => PhoneTab.Dial,
        PhoneScreen.Calls => PhoneTab.Calls,
        PhoneScreen.Contacts => PhoneTab.Contacts,
        PhoneScreen.Settings => null,
        PhoneScreen.Language => null,
        PhoneScreen.View => null,
        PhoneScreen.Sound => null,
        PhoneScreen.MyNumber => null,
        PhoneScreen.DeviceDetails => null,
        PhoneScreen.MyGroups => null,
        PhoneScreen.MyDeskPhones => null,
        PhoneScreen.TransferFavorites => null,
        PhoneScreen.CallHelp => null,
        PhoneScreen.Check => null,
        PhoneScreen.About => null,
        PhoneScreen.Diagnostics => null,
        PhoneScreen.Account => null,
        PhoneScreen.CallDetail => null,
        PhoneScreen.NumberCard => null,
        PhoneScreen.Call => null,
        PhoneScreen.Transfer => null,
        PhoneScreen.Incoming => null,
        PhoneScreen.SipLines => null,
        PhoneScreen.SipAccount => null,
        PhoneScreen.Blf => null,
        PhoneScreen.Gestures => null,
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// The screen's own identity icon as a MAUI font icon name. The tab roots
    /// carry the bottom bar's icons; every other screen has none (null).
    /// Clients pick the rendition they render: the serve-out gallery loads the
    /// MAUI font icon, the device (VelreVan), which renders Segoe Fluent
    /// Icons, the codepoint from <see cref="Glyph"/>.
    /// </summary>
    public static string? Icon(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => "home",
        PhoneScreen.Dial => "dialpad",
        PhoneScreen.Calls => "history",
        PhoneScreen.Contacts => "contacts",
        PhoneScreen.Settings => null,
        PhoneScreen.Language => null,
        PhoneScreen.View => null,
        PhoneScreen.Sound => null,
        PhoneScreen.MyNumber => null,
        PhoneScreen.DeviceDetails => null,
        PhoneScreen.MyGroups => null,
        PhoneScreen.MyDeskPhones => null,
        PhoneScreen.TransferFavorites => null,
        PhoneScreen.CallHelp => null,
        PhoneScreen.Check => null,
        PhoneScreen.About => null,
        PhoneScreen.Diagnostics => null,
        PhoneScreen.Account => null,
        PhoneScreen.CallDetail => null,
        PhoneScreen.NumberCard => null,
        PhoneScreen.Call => null,
        PhoneScreen.Transfer => null,
        PhoneScreen.Incoming => null,
        PhoneScreen.SipLines => null,
        PhoneScreen.SipAccount => null,
        PhoneScreen.Blf => null,
        PhoneScreen.Gestures => null,
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// The screen's identity icon as a Segoe Fluent Icons codepoint (FontIcon
    /// rendition of <see cref="Icon"/>); null where the screen has no icon.
    /// </summary>
    public static string? Glyph(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => "\uE80F",
        PhoneScreen.Dial => "\uE75F",
        PhoneScreen.Calls => "\uE81C",
        PhoneScreen.Contacts => "\uE716",
        PhoneScreen.Settings => null,
        PhoneScreen.Language => null,
        PhoneScreen.View => null,
        PhoneScreen.Sound => null,
        PhoneScreen.MyNumber => null,
        PhoneScreen.DeviceDetails => null,
        PhoneScreen.MyGroups => null,
        PhoneScreen.MyDeskPhones => null,
        PhoneScreen.TransferFavorites => null,
        PhoneScreen.CallHelp => null,
        PhoneScreen.Check => null,
        PhoneScreen.About => null,
        PhoneScreen.Diagnostics => null,
        PhoneScreen.Account => null,
        PhoneScreen.CallDetail => null,
        PhoneScreen.NumberCard => null,
        PhoneScreen.Call => null,
        PhoneScreen.Transfer => null,
        PhoneScreen.Incoming => null,
        PhoneScreen.SipLines => null,
        PhoneScreen.SipAccount => null,
        PhoneScreen.Blf => null,
        PhoneScreen.Gestures => null,
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// The screen's header actions — header IS an action container (§71.1):
    /// the tab roots get Settings (container-local navigation; the bottom bar
    /// stays root navigation), Dial adds Search, Calls adds Add + Refresh;
    /// every pushed screen gets the standard back. The glyph is the Fluent
    /// codepoint rendition; actions without one show their word.
    /// </summary>
    public static IReadOnlyList<PhoneScreenAction> Header(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home =>
        [
            new("settings", "global.settingsButton", "settings", "\uE713", "settings"),
        ],
        PhoneScreen.Dial =>
        [
            new("search", "dial_by_name", "search", "\uE721"),
            new("settings", "global.settingsButton", "settings", "\uE713", "settings"),
        ],
        PhoneScreen.Calls =>
        [
            new("add", "calllog_task_new", "add", "\uE710"),
            new("refresh", "calllog_refresh", "refresh", "\uE72C"),
            new("settings", "global.settingsButton", "settings", "\uE713", "settings"),
        ],
        PhoneScreen.Contacts =>
        [
            new("settings", "global.settingsButton", "settings", "\uE713", "settings"),
        ],
        PhoneScreen.Settings => [new("back", null, "back", "\uE72B")],
        PhoneScreen.Language => [new("close", "settings-language-sheet")],
        PhoneScreen.View =>
        [
            new("back", null, "back", "\uE72B"),
            new("done", "view_done"),
        ],
        PhoneScreen.Sound => [new("back", null, "back", "\uE72B")],
        PhoneScreen.MyNumber =>
        [
            new("back", null, "back", "\uE72B"),
            new("refresh", null, "refresh", "\uE72C"),
        ],
        PhoneScreen.DeviceDetails => [new("close", "device_details_close")],
        PhoneScreen.MyGroups =>
        [
            new("back", null, "back", "\uE72B"),
            new("refresh", null, "refresh", "\uE72C"),
        ],
        PhoneScreen.MyDeskPhones =>
        [
            new("back", null, "back", "\uE72B"),
            new("refresh", null, "refresh", "\uE72C"),
        ],
        PhoneScreen.TransferFavorites =>
        [
            new("back", null, "back", "\uE72B"),
            new("refresh", null, "refresh", "\uE72C"),
        ],
        PhoneScreen.CallHelp => [new("back", null, "back", "\uE72B")],
        PhoneScreen.Check =>
        [
            new("back", null, "back", "\uE72B"),
            new("share", null, "share", "\uE72D"),
        ],
        PhoneScreen.About => [new("back", null, "back", "\uE72B")],
        PhoneScreen.Diagnostics =>
        [
            new("back", null, "back", "\uE72B"),
            new("share", null, "share", "\uE72D"),
        ],
        PhoneScreen.Account => [new("back", null, "back", "\uE72B")],
        PhoneScreen.CallDetail =>
        [
            new("back", null, "back", "\uE72B"),
            new("more", "detail_more", "more", "\uE712"),
        ],
        PhoneScreen.NumberCard =>
        [
            new("back", null, "back", "\uE72B"),
            new("more", "number_card_more", "more", "\uE712"),
        ],
        PhoneScreen.Call => [new("minimize", "call_minimize")],
        PhoneScreen.Transfer => [new("close", "transfer_sheet")],
        PhoneScreen.Incoming => [],
        PhoneScreen.SipLines =>
        [
            new("back", null, "back", "\uE72B"),
            new("add", "sa_lines_add", "add", "\uE710", PhoneScreen.SipAccount.Id()),
        ],
        PhoneScreen.SipAccount => [new("back", null, "back", "\uE72B")],
        PhoneScreen.Blf =>
        [
            new("back", null, "back", "\uE72B"),
            new("add", "blf_add", "add", "\uE710"),
        ],
        PhoneScreen.Gestures => [new("back", null, "back", "\uE72B")],
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// The screen's blocks in order — one EMITTED headercell per block
    /// (§71.2/§70.3 presence rules applied at emit time: a block appears
    /// when its card/banner/list has content, a button when its action
    /// might be pressable now). An id ending in <c>*</c> is a pattern for
    /// a group of alternative placeholder ids, one emitted copy per id;
    /// titles are strings.json keys or inline defaults, clients resolve
    /// and fall back (§29). Settings carries its rows in
    /// <see cref="Sections"/> instead.
    /// </summary>
    public static IReadOnlyList<PhoneScreenItem> Blocks(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home =>
        [
            new("home.signin", "card"),
            new("pending_actions", "banner"),
            new("global.connectionProblem", "banner"),
            new("global.ringPlanBanner", "banner"),
            new("home.identity", "card"),
            new("home.checkConnection", "row", null, PhoneScreen.CallHelp.Id()),
            new("home.presenceButtons", "row")
            {
                Rows =
                [
                    new("home.onSite", "toggle"),
                    new("home.dnd", "toggle"),
                    new("home.autoAnswer", "toggle"),
                ],
            },
            new("home.telLinksHint", "card"),
            new("home.voicemail", "card"),
            new("home.ringingNow", "strip"),
            new("home_task_offers", "list"),
            new("home.callbacks", "row", null, PhoneScreen.Calls.Id()),
            new("task_new", "button"),
            new("remind-pending", "list"),
            new("home.favorites", "chips"),
            new("home_pbx", "chips"),
            new("home.groups", "card"),
            new("home.hours", "card"),
            new("home.devices", "card"),
        ],
        PhoneScreen.Dial =>
        [
            new("dial.lineReadiness", "banner"),
            new("dial_contact_hit", "list"),
            new("dial.recent", "chips"),
            new("dial.favorites", "chips"),
            new("dial_save_contact", "button"),
            new("dial.searchPaste", "field"),
            new("dial_keypad", "keypad"),
            new("dial.connectViaMyNumber", "button"),
            new("dial_call", "button"),
        ],
        PhoneScreen.Calls =>
        [
            new("calllog_mine", "chips"),
            new("calllog_kinds", "chips"),
            new("calllog_filters", "chips"),
            new("pending_actions", "banner"),
            new("calllog_by_number", "text"),
            new("calls.rowBasics", "list"),
            new("calllog_older", "button"),
        ],
        // Phase 2a (§71): the unified Contacts tab — chips on the contacts subject
        // (§50 DeviceContract.cs contacts-row-kind-chip / g.22 d contacts-tab-bar-chip),
        // a search FIELD for client-side filtering (the Android TextWatcher seam), and
        // keyed LIST containers: the colleague daily-list grid, the zero-friction my-card,
        // the device address book, and the honest "other sources" stand message. Keys are
        // the §50 uniqueIds.
        PhoneScreen.Contacts =>
        [
            new("contacts_tab_*", "tabs"),
            new("contacts_search", "field"),
            new("contacts_colleagues", "list")
            {
                Rows =
                [
                    new("contacts.kindFilters", "chips"),
                    new("contacts.inCallFilter", "chips"),
                    new("contacts.freeFilter", "chips"),
                    new("contacts.conferences", "row"),
                    new("contacts.rowMenu", "list"),
                ],
            },
            new("contacts_my", "list")
            {
                Rows = [new("my_contact_row", "row")],
            },
            new("contacts_phonebook", "list")
            {
                Rows =
                [
                    new("contacts.phoneBookAccess", "card"),
                    new("phonebook_row", "row"),
                ],
            },
            new("contacts.otherSources", "list"),
        ],
        // Phase 2a (§71): Contacts SUB-screens. Language IS the P-44 menu language
        // sheet (§50 DeviceContract.cs settings-language-*); Blf is the §49 board —
        // filter/layout chips, per-row swipe actions (blf.swipeActions — spoken labels
        // only, placeholder id unassigned by a contract round), and the
        // tap / press-hold parity rows (blf.pickup / blf.edit).
        PhoneScreen.Language =>
        [
            new("settings-language-system", "choice"),
            new("settings-language-*", "list"),
        ],
        PhoneScreen.Blf =>
        [
            new("blf.filters", "chips"),
            new("blf_layout", "chips"),
            new("blf.board", "list")
            {
                Rows =
                [
                    new("blf.swipeActions", "row"),
                    new("blf.pickup", "action"),
                    new("blf.edit", "action"),
                ],
            },
        ],
        PhoneScreen.Settings => [],
        PhoneScreen.View =>
        [
            new("view_customized", "text"),
            new("preset_*", "choice"),
            new("view_restore_saved", "button"),
            new("size_*", "chips"),
            new("scale_*", "chips"),
            new("theme_*", "chips"),
            new("start_*", "chips"),
            new("view_colorful_call_background", "toggle"),
            new("view_preview", "card"),
            new("toggle_*", "list"),
            new("view_reset", "button"),
        ],
        // Phase 2b (§71): More-menu drill-ins, pure presence rules. The P-24 spec's
        // about_summary / sound_check_pending are folded into app_version (client
        // already shows "not checked yet" when the label is empty) — a new wire
        // placeholder would be an intake event (§G.19 c).
        PhoneScreen.MyNumber =>
        [
            new("this_phone", "card"),
            new("home.hours", "card"),
            new("settings.myPlan", "card"),
            new("home.devices", "card"),
            new("home.groups", "card"),
        ],
        PhoneScreen.Sound =>
        [
            new("settings_incoming_sound", "card"),
            new("settings_lock_screen_call", "card"),
            new("settings.autoAnswer", "card"),
            new("settings_pbx_ring", "card"),
            new("settings_my_ring_signals", "nav"),
            new("settings.voiceFx", "nav"),
            new("settings.translateLang", "nav", "CtrSetLangTitle"),
            new("settings_system", "card"),
            new("settings_advanced", "nav"),
        ],
        PhoneScreen.DeviceDetails =>
        [
            new("device_identity", "card"),
            new("devices.edit", "button"),
            new("devices.disconnect", "button"),
            new("device_scope", "text"),
            new("device_connection", "text"),
            new("device_schedule", "card"),
            new("device_ring_plan", "card"),
            new("device_help", "card"),
            new("device_connected_at", "text"),
            new("device_limit", "text"),
            new("device_technical", "card"),
        ],
        PhoneScreen.MyGroups =>
        [
            new("no_groups", "text"),
            new("home.groups", "list"),
        ],
        PhoneScreen.MyDeskPhones =>
        [
            new("dph_intro", "text"),
            new("dph_phones", "list"),
            new("dph_recent", "list"),
            new("dph_pin", "card"),
        ],
        PhoneScreen.TransferFavorites =>
        [
            new("xfav-row-*", "list"),
            new("xfav-add", "button", "XfAdd"),
            new("xfav-note", "text"),
        ],
        PhoneScreen.CallHelp =>
        [
            new("help.summary", "card"),
            new("help-run-check", "button", null, PhoneScreen.Check.Id()),
            new("sound_check_ask", "card"),
            new("global.techDetails", "nav"),
            new("help_diagnostics", "nav", null, PhoneScreen.Diagnostics.Id()),
        ],
        PhoneScreen.Check =>
        [
            new("check_summary", "card"),
            new("check_run", "button"),
            new("check.problems", "list"),
            new("check_step", "list"),
            new("global.deviceReport", "card"),
        ],
        PhoneScreen.About =>
        [
            new("app_version", "text"),
            new("settings.checkUpdates", "action", "CheckUpdates"),
            new("global.techDetails", "nav"),
        ],
        PhoneScreen.Diagnostics => [new("diag_account", "list")],
        PhoneScreen.Account =>
        [
            new("account_delete_confirm", "card"),
            new("account_device_disconnect", "button"),
            new("account_delete_status", "card"),
        ],
        // Phase 3 (§71): CallDetail is CONTRACT-BACKED — the handler emits
        // `RowMenu`, the MAUI page already renders it, Android opens the call-detail
        // sheet from the row: the menu's screen-emitted tier is carried over
        // UNCHANGED (hidden = call gone/favourite/no recording & trace/not a number,
        // enabled = accent), the nav / sheet rows join as `nav`s and
        // `forget_number` (HISTORY-VIEW §2 §25 b, sticky feed mute) is the
        // confirm sheet's destructive button.
        PhoneScreen.CallDetail =>
        [
            new("detail_call", "button"),
            new("detail_save_contact", "button"),
            new("detail_number_card", "nav", null, PhoneScreen.NumberCard.Id()),
            new("detail_all_calls", "nav"),
            new("detail_trace_toggle", "nav"),
            new("detail_brief", "card"),
            new("transcript", "card"),
            new("summary", "card"),
            new("recording", "player"),
            new("forget_number", "action"),
        ],
        PhoneScreen.NumberCard =>
        [
            new("number_card_header", "card"),
            new("number_card_history", "list"),
            new("number_card_book", "card"),
            new("number_card_callbacks", "list"),
        ],
        PhoneScreen.Call =>
        [
            new("call.avatar", "card"),
            new("call.numberUnderName", "text"),
            new("call.line", "text"),
            new("call.criticalStates", "banner"),
            new("call.recordingChip", "info"),
            new("call.quality", "info"),
            new("call.quickToggles", "chips"),
            new("call.contextActions", "chips"),
            new("call.liveTranscript", "card"),
            new("call.coachChecklist", "card"),
            new("call.core", "keypad")
            {
                Rows =
                [
                    new("call_mic", "toggle"),
                    new("call_audio", "action"),
                    new("call_keypad", "action"),
                    new("call_hold", "toggle"),
                    new("call_transfer", "action"),
                    new("call_more", "menu"),
                ],
            },
            new("call_end", "button"),
        ],
        PhoneScreen.Transfer =>
        [
            new("call.transferFavorites", "list", "XfTitle"),
            new("transfer_dial_number", "nav", "TransferDialNumber"),
        ],
        PhoneScreen.Incoming =>
        [
            new("call.avatar", "card"),
            new("call.line", "text"),
            new("call.translateAuto", "text"),
            new("call.alsoRinging", "info"),
            new("call.incomingActions", "keypad")
            {
                Rows =
                [
                    new("call_decline", "button"),
                    new("call_deflect", "button"),
                    new("call_answer", "button"),
                ],
            },
            new("call.claimDeskPhone", "button"),
        ],
        // Phase 1b (§71): the SIP Accounts sub-tree. Every block is
        // one EMITTED headercell; captions are strings.json keys the
        // client resolver turns into the previous inline defaults.
        PhoneScreen.SipLines =>
        [
            new("global.sipBackgroundLimit", "banner"),
            new("sa_lines_list", "list", null, PhoneScreen.SipAccount.Id()),
            new("sa_lines_note", "info", "SaLinesLocalNote"),
            new("settings.backgroundMode", "choice", "SaBgTitle"),
            new("settings.wipeLocal", "action", "SaWipeLocal"),
        ],
        PhoneScreen.SipAccount =>
        [
            new("sa_preset", "choice", "SaPreset"),
            new("sa_short_form", "field"),  // server + username + password fields
            new("sa_tls_trust", "card"),
            new("sa_advanced", "row", "SaAdvanced"),
            new("sa_check", "button", "SaCheckRegister"),
            new("sa_save", "button", "SaSaveConnect"),
            new("sa_delete", "action", "SaDeleteLine"),
        ],
        PhoneScreen.Gestures =>
        [
            new("sa_swipe_enabled", "toggle", "SaSwipeEnabled"),
            new("sa_swipe_left", "choice", "SaSwipeLeft"),
            new("sa_swipe_full", "toggle", "SaSwipeFull"),
            new("call.incomingGesture", "choice", "SaIncomingGesture"),
        ],
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// The screen's titled row groups; empty for every screen but the Settings HUB.
    /// </summary>
    public static IReadOnlyList<PhoneScreenSection> Sections(this PhoneScreen s) => s switch
    {
        PhoneScreen.Home => [],
        PhoneScreen.Dial => [],
        PhoneScreen.Calls => [],
        PhoneScreen.Contacts => [],
        // Phase 2b (§71): the Settings HUB. Sections drive the devices'
        // subtitled BUTTON LIST, so grouping is carried as real section
        // headers: the group title keys resolve in the client's catalogue
        // per §29, the main group has no header. Section order IS the
        // visual order.
        PhoneScreen.Settings =>
        [
            new PhoneScreenSection("settings_interface_group", "SettingsInterface",
            [
                new("settings.language", "nav", "LangTitle", PhoneScreen.Language.Id()),
                new("global.viewButton", "nav", "ViewButton", PhoneScreen.View.Id()),
                new("settings.gestures", "nav", "SaGestures", PhoneScreen.Gestures.Id()),
            ]),
            new PhoneScreenSection("settings_main", null,
            [
                new("settings.sipLines", "nav", "SaLinesTitle", PhoneScreen.SipLines.Id()),
                new("settings_sound", "nav", "SoundAndNotifications", PhoneScreen.Sound.Id()),
                new("settings_my_number", "nav", "MyWorkNumber", PhoneScreen.MyNumber.Id()),
                new("dial.defaultLine", "nav"),
                new("settings_my_groups", "nav", "MyGroups", PhoneScreen.MyGroups.Id()),
                new("settings_my_desk_phones", "nav", "DphTitle", PhoneScreen.MyDeskPhones.Id()),
                new("settings.transferFavorites", "nav", "XfTitle", PhoneScreen.TransferFavorites.Id()),
                new("settings_call_help", "nav", "CallHelp", PhoneScreen.CallHelp.Id()),
                new("settings.telLinks", "row"),
                new("global.aiConsent", "toggle"),
                new("calls.devicePersonal", "toggle"),
                new("settings.roomPhone", "nav"),
                new("settings_about", "nav", "AboutApp", PhoneScreen.About.Id()),
            ]),
            new PhoneScreenSection("settings_account", "SsAccountTitle",
            [
                new("account.screen", "nav", "SsAccountTitle", PhoneScreen.Account.Id()),
                new("sign_out", "action"),
            ]),
        ],
        PhoneScreen.Language => [],
        PhoneScreen.View => [],
        PhoneScreen.Sound => [],
        PhoneScreen.MyNumber => [],
        PhoneScreen.DeviceDetails => [],
        PhoneScreen.MyGroups => [],
        PhoneScreen.MyDeskPhones => [],
        PhoneScreen.TransferFavorites => [],
        PhoneScreen.CallHelp => [],
        PhoneScreen.Check => [],
        PhoneScreen.About => [],
        PhoneScreen.Diagnostics => [],
        PhoneScreen.Account => [],
        PhoneScreen.CallDetail => [],
        PhoneScreen.NumberCard => [],
        PhoneScreen.Call => [],
        PhoneScreen.Transfer => [],
        PhoneScreen.Incoming => [],
        PhoneScreen.SipLines => [],
        PhoneScreen.SipAccount => [],
        PhoneScreen.Blf => [],
        PhoneScreen.Gestures => [],
        _ => throw new ArgumentOutOfRangeException(nameof(s)),
    };

    /// <summary>
    /// The inverse lookup the enum exists for: resolve a UniqueId back to
    /// its screen, no registry to keep in sync. Null for an id the model
    /// does not own.
    /// </summary>
    public static PhoneScreen? Of(string id)
        => All.Cast<PhoneScreen?>().FirstOrDefault(s => s!.Value.Id() == id);

    /// <summary>The screen a selected bottom-bar tab shows as root.</summary>
    public static PhoneScreen Of(PhoneTab tab) => All.First(s => s.Tab() == tab);
}
