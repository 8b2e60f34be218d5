using VelreVan.Coach;
using VelreVan.Platform;

namespace VelreVan.Ui;

/// <summary>One contacts-and-reminders hub per <see cref="PhoneShell"/>.
/// It owns the phonebooks and the two background jobs that make them
/// worth having: the <c>PhoneReminders</c> clock and <c>CallAssistService</c>.
/// Panels and the tray menu all reach the same instance through
/// <see cref="Of"/>, so a reminder set from the menu shows up in Contacts
/// without any plumbing.</summary>
internal sealed class ContactsHub
{
    private ContactsHub(PhoneShell shell)
    {
        Shell = shell;
        Consent = new AiConsentStore(shell);
        Reminders = new PhoneReminders(shell);
        Assist = new CallAssistService(shell, Consent);
    }

    /// <summary>
    /// The table holds each hub only as long as its shell is alive and never keeps the shell alive
    /// itself. GetValue creates at most one hub per shell, so every caller of Of shares it.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<PhoneShell, ContactsHub> All = new();

    /// <summary>The one per shell. Created on first asking, which is not
    /// necessarily the same moment as <see cref="Start"/> — a panel may look
    /// at the phonebook before the shell has finished signing in.</summary>
    public static ContactsHub Of(PhoneShell shell) => All.GetValue(shell, static s => new ContactsHub(s));

    public PhoneShell Shell { get; }
    public PhoneHost Host => Shell.Host;

    /// <summary>Windows' own contacts, writable here.</summary>
    public WindowsContactBook Book { get; } = new();

    /// <summary>The AI consent for every caller of <c>ai/chat</c>. Coach asks
    /// first and uploads nothing without it.</summary>
    public AiConsentStore Consent { get; }

    public PhoneReminders Reminders { get; }

    public CallAssistService Assist { get; }

    /// <summary>Fired when this staff's saved numbers change, so the panels
    /// that list them (the directory "mine" tab, the call-menu submenu) can
    /// re-render without reopening. Only raised for <b>our own</b> edits —
    /// the wire has no "contacts changed" event.</summary>
    public event Action? MineChanged;

    // Start() is the sole writer of _started; Of() runs at shell construction
    // on the STA thread too, so there is no second thread in this path.
    private bool _started;

    /// <summary>Begin the timers. Idempotent — a cold start and a
    /// signed-out-and-back-in both arrive here, and the second must not arm a
    /// second clock (every fire would toast twice).
    ///
    /// Called on the STA thread, right after the voice link is connected, so
    /// WebView2 can be created by the toaster under that colocation (see
    /// <see cref="Platform.ReminderToast"/>).</summary>
    public void Start()
    {
        if (_started)
            return;

        // The flag is set before anything is armed. A second Start, such as after signing out and
        // back in, returns at the check above instead of adding another tick handler and toasting
        // twice.
        _started = true;
        Reminders.Start();
        Assist.Start();
        // This is not awaited, so Start returns before the server answers. Coach stays off until
        // RefreshAsync flips CoachAllowed and raises Changed.
        _ = Consent.RefreshAsync();
    }

    // --- this staff's own phonebook ------------------------------------

    /// <summary>This staff's numbers for the user they are signed in as, or
    /// nothing when signed out.</summary>
    public IReadOnlyList<VelreVan.Contacts.MyContact> Mine =>
        Host.Sub is { } sub ? Host.Prefs.MyContactsOf(sub) : System.Array.Empty<VelreVan.Contacts.MyContact>();

    /// <summary>Add or replace one (<paramref name="c"/> is matched by
    /// <c>Id</c>; a blank id is minted). Returns what was stored, id
    /// included, for the caller that wants to show it straight away.</summary>
    public VelreVan.Contacts.MyContact? SaveMine(VelreVan.Contacts.MyContact c)
    {
        if (Host.Sub is not { } sub)
            return null;

        // A minted id is the first 12 of the 32 hex digits of a "N"-formatted GUID.
        var (list, stored) = VelreVan.Contacts.MyContacts.Upsert(
            Mine, c, static () => Guid.NewGuid().ToString("N")[..12]);

        Host.Prefs.SetMyContacts(sub, list);
        // This is raised only after the new list is written, so listeners that re-read Mine see
        // the saved state.
        MineChanged?.Invoke();

        return stored;
    }

    public void DeleteMine(string id)
    {
        if (Host.Sub is not { } sub)
            return;

        Host.Prefs.SetMyContacts(sub, VelreVan.Contacts.MyContacts.Remove(Mine, id));
        MineChanged?.Invoke();
    }

    /// <summary>Owner and location of the account on screen.</summary>
    public (string OwnerId, string LocationId)? Scope =>
        Host.Connector.Account is { } d ? (d.OwnerId, d.LocationId) : null;
}

/// <summary>The consent that turns the Coach dock on, kept per signed-in
/// user in the preferences. The business rule lives in
/// <c>VelreVan.Coach.AiConsent</c>; this type supplies its inputs.</summary>
internal sealed class AiConsentStore(PhoneShell shell)
{
    private readonly PhoneShell shell = shell;

    // The dialog CloseForCall closed, until ClosedForCall claims it.
    private Garvora.UI.Controls.GarvoraDialog? _closedForCall;

    private PhoneHost Host => shell.Host;

    public event Action? Changed;

    /// <summary>
    /// Signed out reads as Unset, so Ask and ShouldPrompt judge it as undecided.
    /// </summary>
    public AiConsentState State => Host.Sub is { } sub ? Host.Prefs.AiConsentOf(sub) : AiConsentState.Unknown;

    /// <summary>Whether Coach is on for this staff, as last reported by the
    /// server.</summary>
    public bool CoachAllowed { get; private set; }

    /// <summary>Sent to Yandex — said where the consent is given, not after.</summary>
    public bool Yandex => VelreVan.Coach.AiConsent.YandexProviders(Host.Auth.Sessions.Brand.Domain);

    public string PrivacyUrl => VelreVan.Coach.AiConsent.PrivacyUrl(Host.Auth.Sessions.Brand.Domain);

    public bool Ask => VelreVan.Coach.AiConsent.ShouldAsk(State, CoachAllowed);

    public bool InCall =>
        Host.Engine is { } engine && System.Linq.Enumerable.Any(engine.Calls, c => c.IsActive);

    /// <summary>Whether to put the ask on screen now. The condition is
    /// <c>VelreVan.Coach.AiConsent.ShouldPrompt</c>'s; the snooze clock is
    /// read here so that workspace type does not have to know what a shell
    /// is.</summary>
    public bool ShouldPrompt => VelreVan.Coach.AiConsent.ShouldPrompt(
        State, CoachAllowed, InCall,
        Host.Sub is { } sub ? Host.Prefs.AiConsentSnoozedAt(sub) : null,
        DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>An ask is open somewhere — a panel, or the call-time prompt.</summary>
    public bool Prompting { get; set; }

    /// <summary>The ask's own dialog while it is open, so the call can end
    /// the question by closing it. Null the rest of the time.</summary>
    public Garvora.UI.Controls.GarvoraDialog? Open { get; set; }

    /// <summary>Whether the open ask was put up in a call;
    /// <see cref="CloseForCall"/> leaves such an ask open.</summary>
    public bool AskedInCall { get; set; }

    /// <summary>The call ended: close the open ask, unless
    /// <see cref="AskedInCall"/> is set.</summary>
    public void CloseForCall()
    {
        // Nothing is done when no ask is open, or when the ask was put up during the call itself.
        if (Open is not { } d || AskedInCall)
            return;

        // The dialog is recorded before RequestClose, so the close handler it triggers can already
        // claim it through ClosedForCall.
        _closedForCall = d;
        d.RequestClose(false);
    }

    /// <summary>Whether the close that just happened to <paramref name="d"/>
    /// was ours, asking not to write — the decline must not become a snooze.</summary>
    public bool ClosedForCall(Garvora.UI.Controls.GarvoraDialog d)
    {
        // The match is by reference. Only the exact dialog CloseForCall closed counts, and only
        // once, because the claim clears the field.
        if (!ReferenceEquals(_closedForCall, d))
            return false;

        _closedForCall = null;
        return true;
    }

    /// <summary>Close without deciding: shown once per call, asked again on
    /// the next one. Only the deferral is remembered — never a "no".</summary>
    public void Snooze()
    {
        // A snooze is written only while the state is Unset, so it never overwrites a recorded
        // grant or denial. Signed out, nothing is stored.
        if (Host.Sub is not { } sub || State != AiConsentState.Unknown)
            return;

        Host.Prefs.SnoozeAiConsent(sub, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>Ask the server whether Coach is on for this staff. A failed
    /// call counts as no answer.</summary>
    public async Task RefreshAsync()
    {
        VelreVan.Api.PhoneStaffMe? me = null;

        // Only PhoneApiException is swallowed. Then me stays null and CoachAllowed is computed as
        // if the server gave no answer.
        try { me = await Host.Api.StaffMeAsync(); }
        catch (VelreVan.Api.PhoneApiException) { }

        var allowed = VelreVan.Coach.AiConsent.CoachAllowed(Host.Auth.Sessions.CloudWsEnabled, me);

        // The name is updated on every refresh, even when the allowed flag is unchanged. A name
        // change alone does not raise Changed.
        StaffName = me?.Name;

        // Listeners are told only when the allowed flag actually changes.
        if (allowed == CoachAllowed)
            return;

        CoachAllowed = allowed;
        Changed?.Invoke();
    }

    /// <summary>This staff's own name, for whose voice is being sent.</summary>
    public string? StaffName { get; private set; }

    public void Set(bool granted)
    {
        if (Host.Sub is not { } sub)
            return;

        // The decision is stored with its time in milliseconds since the Unix epoch, the same
        // clock the snooze uses.
        Host.Prefs.SetAiConsent(
            sub,
            granted ? AiConsentState.Granted : AiConsentState.Declined,
            DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

        Changed?.Invoke();
    }
}

/// <summary>The colleague-reminder clock: checks every fifteen seconds,
/// toasts what is due and keeps the list in the preferences.
///
/// The card queue lives in <c>VelreVan.Contacts.ReminderBook</c>; timers
/// persist across restarts and fire once.</summary>
internal sealed class PhoneReminders(PhoneShell shell)
{
    private readonly PhoneShell shell = shell;
    private readonly System.Windows.Threading.DispatcherTimer _timer = new() { Interval = TimeSpan.FromSeconds(15) };
    private ReminderToast? _toast;

    private PhoneHost Host => shell.Host;

    /// <summary>The machine's list changed — a panel or the dock re-renders. Not
    /// raised by a tick that changes nothing.</summary>
    public event Action? Changed;

    /// <summary>All open timers, across every location this workstation has
    /// dialled from — not only the one on screen. A colleague who goes back to
    /// her desk should find what she set, which is exactly what
    /// <see cref="Here"/> could not show her.</summary>
    public IReadOnlyList<VelreVan.Contacts.ColleagueReminder> All =>
        Host.Sub is { } sub ? Host.Prefs.RemindersOf(sub) : System.Array.Empty<VelreVan.Contacts.ColleagueReminder>();

    /// <summary>The ones a popup may count down for now.</summary>
    public IReadOnlyList<VelreVan.Contacts.ColleagueReminder> Here =>
        VelreVan.Contacts.ReminderBook.ForLocation(All, Host.Connector.Account?.LocationId);

    /// <summary>Start the clock, and check once straight away rather than
    /// waiting fifteen seconds for the first tick.</summary>
    public void Start()
    {
        // The toaster is created once and reused if Start runs again.
        _toast ??= new ReminderToast(Host.Log);

        _timer.Tick += (_, _) => Fire();
        _timer.Start();

        // This is the immediate check, so reminders that fell due while the app was closed show at
        // start rather than up to 15 seconds later.
        Fire();
    }

    /// <summary>Start a countdown for <paramref name="extension"/> and report
    /// what happened, for a caller that has no window of its own to say it in
    /// — the call menu in particular. Returns the words to show.</summary>
    ///
    /// <remarks>A colleague who already has one gets it <b>replaced</b>, not
    /// stacked — the caller is returning the phone, and two timers for the one
    /// person is how nobody knows which is live.</remarks>
    public string? Remind(string extension, string name,
        VelreVan.Contacts.ReminderWhy why = VelreVan.Contacts.ReminderWhy.Busy)
    {
        // A reminder needs both a signed-in user and a location on screen to be filed under.
        // Without either, nothing is stored and null tells the caller there is nothing to show.
        if (Host.Sub is not { } sub || Host.Connector.Account?.LocationId is not { } location)
            return null;

        var added = VelreVan.Contacts.ReminderBook.Add(
            All, location, extension, name, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(), why);

        Host.Prefs.SetReminders(sub, added.List);
        Changed?.Invoke();

        List<string> lines = [
            VelreVan.Strings.PhoneStrings.RemindSet(ClockTime(added.Reminder.DueAt)),
        ];

        if (added.Replaced)
            lines.Add(VelreVan.Strings.PhoneStrings.RemindReplaced);

        // A missing or disabled toaster means the reminder will only show inside the app, so the
        // user is told that.
        if (_toast is not { Enabled: true })
            lines.Add(VelreVan.Strings.PhoneStrings.RemindInAppOnly);

        // The lines are joined with ". ", for example the set line plus the replaced line gives
        // "X. Y".
        return string.Join(". ", lines);
    }

    public void Cancel(string id)
    {
        if (Host.Sub is not { } sub)
            return;

        Host.Prefs.SetReminders(sub, VelreVan.Contacts.ReminderBook.Cancel(All, id));
        _toast?.Remove(id);
        Changed?.Invoke();
    }

    public void Call(VelreVan.Contacts.ColleagueReminder r)
    {
        // The reminder is removed, and its toast withdrawn, before dialling, so calling back uses
        // it up.
        Cancel(r.Id);
        shell.Dial(r.Extension, r.Name, null, null);
    }

    private void Fire()
    {
        if (Host.Sub is not { } sub)
            return;

        var now = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        var all = All;
        // Expired cards are pruned first, so Due only looks at cards that are still live.
        var kept = VelreVan.Contacts.ReminderBook.Prune(all, now);
        var due = VelreVan.Contacts.ReminderBook.Due(kept, now);

        // With nothing due, the preferences are still rewritten if pruning removed anything.
        // Listeners are told only then, so a tick that changes nothing stays silent.
        if (due.Count == 0)
        {
            // Quiet, but any expired card was still pruned — keep the file
            // honest rather than waiting for the next timer.
            if (kept.Count != all.Count)
            {
                Host.Prefs.SetReminders(sub, kept);
                Changed?.Invoke();
            }
            return;
        }

        foreach (var r in due)
            _toast?.Show(r);

        // Due cards are marked notified in the same write, so the next tick does not toast them
        // again. This is what makes each timer fire once.
        Host.Prefs.SetReminders(sub, VelreVan.Contacts.ReminderBook.MarkNotified(kept, due.Select(r => r.Id)));
        Changed?.Invoke();
    }

    /// <summary>Short local clock, for the line that launched the reminder.</summary>
    public static string ClockTime(long ms)
        => DateTimeOffset.FromUnixTimeMilliseconds(ms).ToLocalTime().ToString("t", System.Globalization.CultureInfo.CurrentCulture);
}
