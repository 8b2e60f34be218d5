using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Calls;
using VelreVan.CallTranslate;
using VelreVan.Coach;
using VelreVan.Contacts;
using VelreVan.LocalSip;
using VelreVan.UiModel;
using Garvora.Voip;

namespace VelreVan.Settings;

/// <summary>
/// Local device preferences for the softphone — small, read-at-startup
/// state kept next to the other local files.
/// </summary>
public sealed class PhonePrefs
{
    public const string FileName = "phone-prefs.json";

    private readonly string _path;
    /// <summary>
    /// The lock is a Monitor and is reentrant. That lets Str and Set lock again when they are
    /// called from code that already holds it.
    /// </summary>
    private readonly object _lock = new();
    /// <summary>
    /// The document is changed in place and shared by every member. Every read and write of it goes
    /// through _lock.
    /// </summary>
    private JsonObject _doc;

    // ── Media (local device prefs; never synced) ────────────────────────

    /// <summary>Auto-answer — the mode, the delay (0-10s) and the intercom exception. See <see cref="Calls.AutoAnswerSettings"/>.</summary>
    public VelreVan.Calls.AutoAnswerSettings AutoAnswer
    {
        get
        {
            lock (_lock)
            {
                // A missing or non-string mode is passed to Of as null.
                var mode = AutoAnswerModes.Of(_doc["autoAnswerMode"] is JsonValue m && m.TryGetValue<string>(out var s) ? s : null);
                var delay = _doc["autoAnswerDelaySec"] is JsonValue d && d.TryGetValue<int>(out var n) ? n : 0;
                // A missing or non-bool value reads as true, so the intercom exception is on by
                // default. Only an explicit false turns it off.
                var intercom = _doc["intercomAutoAnswer"] is not JsonValue i || !i.TryGetValue<bool>(out var b) || b;
                // The delay is clamped on read as well as on write, so a hand-edited file cannot
                // go out of range. For example, 15 reads as 10 and -3 reads as 0.
                return new VelreVan.Calls.AutoAnswerSettings(mode, Math.Clamp(delay, 0, 10), intercom);
            }
        }
        set
        {
            lock (_lock)
            {
                // Arm time for the all-mode safety — only on a switch INTO all (re-picking all keeps it).
                if (value.Mode == AutoAnswerMode.All
                    && (_doc["autoAnswerMode"] is not JsonValue m || !m.TryGetValue<string>(out var prev) || prev != "all"))
                {
                    _doc["autoAnswerArmedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                _doc["autoAnswerMode"] = AutoAnswerModes.Wire(value.Mode);
                _doc["autoAnswerDelaySec"] = Math.Clamp(value.DelaySec, 0, 10);
                _doc["intercomAutoAnswer"] = value.Intercom;
                Save();
            }
            // The event is raised after the lock is released, so handlers run without holding it.
            // It also fires when the save failed silently, because the in-memory value has already
            // changed.
            AutoAnswerChanged?.Invoke();
        }
    }

    /// <summary>UTC ms when auto-answer-ALL was armed (0 = unset). Only the anchor survives a restart.</summary>
    public long AutoAnswerArmedAtMs
    {
        // A missing value or a non-long value reads as 0, which means not armed.
        get { lock (_lock) return _doc["autoAnswerArmedAt"] is JsonValue v && v.TryGetValue<long>(out var n) ? n : 0L; }
    }

    /// <summary>Raised after the auto-answer settings change — the indicator syncs (the preference is the single source of truth).</summary>
    public event Action AutoAnswerChanged;

    /// <summary>Recently used local video/audio file — the picker default.</summary>
    public string LastMediaPath
    {
        get => Str("lastMediaPath");
        set => Set("lastMediaPath", value);
    }


    // ── Call background (local device pref) ─────────────────────────────

    /// <summary>The in-call background — the gray default or the rolling colour wash. An ON-CALL pref, deliberately
    /// NOT <see cref="ThemeColors"/> (which is always applied). Off ⇒ behaves as today.</summary>
    public bool ColorfulCallBackground
    {
        get { lock (_lock) return _doc["colorfulCallBackground"] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        set { lock (_lock) { _doc["colorfulCallBackground"] = value; Save(); } }
    }


    // ── Call flow (local device prefs) ──────────────────────────────────

    /// <summary>Open the user's Garvora client app (the tab last open there) when a call is answered.</summary>
    public bool OpenClientOnAnswer
    {
        get { lock (_lock) return _doc["openClientOnAnswer"] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        set { lock (_lock) { _doc["openClientOnAnswer"] = value; Save(); } }
    }

    // ── Connectivity (local device debug pref) ──────────────────────────

    /// <summary>TURN policy captured for the next call only and retired after dialing; see <see cref="TurnPolicies"/>.</summary>
    public string TurnAtCall
    {
        get => Str("turnAtCall");
        set => Set("turnAtCall", value);
    }


    // ── Colleague directory (personal, local — per manual 42) ───────────

    /// <summary>The personal colleague order — for a connection that is the ORDER KEY ({sub, ownerId, locationId} — the
    /// Asterisk device location); a user-owned Home keeps the user id as the location.</summary>
    static string OrderKey(string sub, string ownerId, string locationId) => $"{sub}|{ownerId}|{locationId}";

    /// <summary>The saved colleague order for this user and connection, or null until first saved — the user's own
    /// ORDER as stored, never reconciled with the directory or Favorites (use <see cref="ColleagueOrderOf"/> for that).</summary>
    public IReadOnlyList<string> SavedColleagueOrder(string sub, string ownerId, string locationId)
    {
        lock (_lock)
            return _doc["colleagueOrder"]?[OrderKey(sub, ownerId, locationId)] is JsonArray a
                ? a.Select(n => n?.GetValue<string>()).OfType<string>().ToList() : null;
    }

    /// <summary>The user's preferred list, reconciled: saved order + new Favorites first (per <see cref="ColleagueOrder.Effective"/>).</summary>
    public IReadOnlyList<string> ColleagueOrderOf(string sub, string ownerId, string locationId)
        => ColleagueOrder.Effective(SavedColleagueOrder(sub, ownerId, locationId), Favorites(sub));

    public void SetColleagueOrder(string sub, string ownerId, string locationId, IEnumerable<string> rows)
    {
        lock (_lock)
        {
            // A missing value or a non-object value is replaced by a fresh object. The object is
            // assigned back below, so a newly created one gets attached.
            var orders = _doc["colleagueOrder"] as JsonObject ?? [];
            // Distinct keeps the first occurrence of each row, so duplicates collapse without
            // reordering the list.
            orders[OrderKey(sub, ownerId, locationId)] = new JsonArray(rows.Distinct().Select(e => (JsonNode)JsonValue.Create(e)).ToArray());
            _doc["colleagueOrder"] = orders;
            Save();
        }
    }

    /// <summary>Restore the server's order: an empty saved order falls back to Favorites (per ColleagueOrderOf).</summary>
    public void ResetColleagueOrder(string sub, string ownerId, string locationId) => SetColleagueOrder(sub, ownerId, locationId, []);

    /// <summary>Favorite toggle that keeps the displayed order: if the user has no saved order yet, freeze the
    /// CURRENT list first (minus the toggled row, which unstar removes and a star appends anyway).</summary>
    public void ToggleFavorite(string sub, string ownerId, string locationId, string extension)
    {
        // Favorites are read before any seeding, so the seeded order is the list as displayed
        // before the toggle.
        var favs = Favorites(sub).ToList();
        // Seeding happens only when owner and location are both known and this connection has no
        // saved order yet. Each call below takes the lock on its own.
        if (ownerId is not null && locationId is not null
            && SavedColleagueOrder(sub, ownerId, locationId) is null)
            SetColleagueOrder(sub, ownerId, locationId, favs); // seeded from Favorites ⇒ display unchanged
        // Remove returns false when the extension was not a favorite, which turns the call into a
        // star. A new star is appended at the end.
        if (!favs.Remove(extension)) favs.Add(extension);
        SetFavorites(sub, favs);
    }

    // ── Consent per content kind (local per device) ─────────────────────

    /// <summary>The user's consent state toward Call Tools AI on THIS device. Default <see cref="AiConsentState.Ask"/>.</summary>
    public AiConsentState AiConsentOf(string sub)
    {
        lock (_lock)
            return AiConsent.Decode(_doc["aiConsent"]?[sub] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null);
    }

    /// <summary>Set the consent. <paramref name="atMs"/> records WHEN (consulted for the once-a-year re-ask).</summary>
    public void SetAiConsent(string sub, AiConsentState state, long atMs)
    {
        lock (_lock)
        {
            var all = _doc["aiConsent"] as JsonObject ?? [];
            var wire = AiConsent.Encode(state, atMs);
            // A null encoding means Ask, and Ask is stored as a missing key.
            if (wire is not null) all[sub] = wire; else all.Remove(sub); // Ask = missing key (absent ≡ Ask)
            _doc["aiConsent"] = all;
            // A decided choice closes any open snooze — no dead per-device state left behind.
            if (_doc["aiConsentSnooze"] is JsonObject snooze) snooze.Remove(sub);
            Save();
        }
    }

    // ── Request-time consent memory (local per device, per platform user) ──

    /// <summary>When Ask was last snoozed (the consent dialog's "Not now") — the baseline for the daily re-ask;
    /// null until the first snooze.</summary>
    public long? AiConsentSnoozedAt(string sub)
    {
        lock (_lock)
            return _doc["aiConsentSnooze"]?[sub] is JsonValue v && v.TryGetValue<long>(out var n) ? n : null;
    }

    /// <summary>Record a snooze (UTC ms) — hides the consent dialog until ≥1 day passes.</summary>
    public void SnoozeAiConsent(string sub, long atMs)
    {
        lock (_lock)
        {
            // A new snooze object is created and attached in one statement when none exists or the
            // stored value is not an object.
            if (_doc["aiConsentSnooze"] is not JsonObject snooze) _doc["aiConsentSnooze"] = snooze = [];
            snooze[sub] = atMs;
            Save();
        }
    }

    // ── My Contacts (per user, local) ──

    /// <summary>The user's personally managed contacts, stored per user in this file.</summary>
    public IReadOnlyList<MyContact> MyContactsOf(string sub)
    {
        lock (_lock)
            return MyContacts.Decode(_doc["myContacts"]?[sub]);
    }

    public void SetMyContacts(string sub, IEnumerable<MyContact> list)
    {
        lock (_lock)
        {
            var all = _doc["myContacts"] as JsonObject ?? [];
            all[sub] = MyContacts.Encode(list);
            _doc["myContacts"] = all;
            Save();
        }
    }

    // ── Tactical reminders (manual follow-up badges; per user, local) ──

    /// <summary>Reminders of this user, decoded per the <see cref="ReminderBook"/> rules.</summary>
    public IReadOnlyList<ColleagueReminder> RemindersOf(string sub)
    {
        lock (_lock)
            return ReminderBook.Decode(_doc["reminders"]?[sub] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null);
    }

    /// <summary>Replace the list (after the 100 cap).</summary>
    public void SetReminders(string sub, IEnumerable<ColleagueReminder> list)
    {
        lock (_lock)
        {
            var all = _doc["reminders"] as JsonObject ?? [];
            all[sub] = ReminderBook.Encode(list);
            _doc["reminders"] = all;
            Save();
        }
    }


    // ── key-removal hygiene: forget a user's LOCAL files on key removal / 403-Gone / own delete ──

    /// <summary>Drops a user's local personal files (call-tools off-switch de-provision). Local-only and idempotent.
    /// My Contacts, reminders, the live-transcript flag and the remembered manual phone numbers drop outright;
    /// colleague order and transfer favorites drop for every connection.</summary>
    public void ForgetPersonal(string sub)
    {
        lock (_lock)
        {
            var dirty = false;
            foreach (var key in new[] { "myContacts", "reminders", LiveTranscriptKey, "myPhones" })
                if (_doc[key] is JsonObject o && o.Remove(sub)) dirty = true;
            // This drops every per-connection entry of the user. It matches keys that start with
            // the subject followed by the separator from OrderKey, compared ordinally. For
            // example, "u1|o2|L3" goes for "u1", while "u10|o2|L3" stays.
            foreach (var key in new[] { "colleagueOrder", "transferFavorites" })
                if (_doc[key] is JsonObject o)
                    foreach (var k in o.Select(kv => kv.Key).Where(k => k.StartsWith(sub + "|", StringComparison.Ordinal)).ToList())
                        dirty |= o.Remove(k);
            // The file is written only when something was removed, so a second call for the same
            // user writes nothing. Favorites, view, consent, snooze and translate entries of the
            // user are not touched here.
            if (dirty) Save();
        }
    }

    public PhonePrefs(string path)
    {
        _path = path;
        // Load does not throw for a missing, unreadable or malformed file. It returns an empty
        // document instead.
        _doc = Load(_path);
    }

    // ── Phone window (the card's own settings — not the non-attach setup window's, which is read-only
    //    for an already-connected user) ──

    /// <summary>The user's own call-window UI preferences (sound/contrast/keyboard/captions/layout), for
    /// this login. Defaults on first read (screen mode per role, the system's medium tone and text
    /// size); remembered WITHIN a process even when the file can't be written.</summary>
    public PhoneUiPrefs View(string sub, PhoneUiRole role)
    {
        lock (_lock)
        {
            var raw = new Dictionary<string, string>();
            if (_doc["view"]?[sub] is JsonObject o)
                foreach (var (field, node) in o)
                    if (node is JsonValue v && v.TryGetValue<string>(out var s)) raw[field] = s;
            // When Decode yields null, the role-based initial preferences are returned. Nothing is
            // written on read.
            return PhoneUiPrefs.Decode(raw) ?? PhoneUiPrefs.Initial(role);
        }
    }

    /// <summary>Saves the user's UI preferences, always under the LOGGED-IN subject (they are that
    /// user's own settings; they cannot be edited from another account's level).</summary>
    public void SaveView(string sub, PhoneUiPrefs prefs)
    {
        lock (_lock)
        {
            var views = _doc["view"] as JsonObject ?? [];
            var item = new JsonObject();
            // A new object replaces the user's whole entry, so fields that Encode no longer emits
            // are dropped.
            foreach (var (field, val) in prefs.Encode()) item[field] = val;
            views[sub] = item;
            _doc["view"] = views;
            Save();
        }
    }

    // ── Favorites (a personal workspace list — per manual 13: every entrance "返回与使用者权限相符的清单") ──

    /// <summary>Favorite colleague extensions of this user, in file order (empty when none).</summary>
    public IReadOnlyList<string> Favorites(string sub)
    {
        lock (_lock)
            return _doc["favorites"]?[sub] is JsonArray a
                ? a.Select(n => n?.GetValue<string>()).OfType<string>().ToList()
                : [];
    }

    public void SetFavorites(string sub, IEnumerable<string> extensions)
    {
        lock (_lock)
        {
            var favs = _doc["favorites"] as JsonObject ?? [];
            // Duplicate extensions collapse to their first position.
            favs[sub] = new JsonArray(extensions.Distinct().Select(e => (JsonNode)JsonValue.Create(e)).ToArray());
            _doc["favorites"] = favs;
            Save();
        }
    }

    // ── WebRTC local audio selections (a softphone pref, even though every value is exposed for SIP/PBX
    //    configuration) ────────────────────────────────────────────────────────────────────────────────

    public string AudioInput
    {
        get => Str("audioInput");
        set => Set("audioInput", value);
    }

    public string AudioOutput
    {
        get => Str("audioOutput");
        set => Set("audioOutput", value);
    }

    /// <summary>The phone's OWN guest-call devices (manual 14.5.2): two slots like the staff ones above but INDEPENDENT
    /// (a guest can be in ANOTHER site than staff, where another device would colour the conversation); migration copies
    /// the staff pair once into ONLY these two slots, so a staff change never drags the guest one.</summary>
    public string SoloGuestInput
    {
        get => Str("soloGuestInput");
        set => Set("soloGuestInput", value);
    }

    public string SoloGuestOutput
    {
        get => Str("soloGuestOutput");
        set => Set("soloGuestOutput", value);
    }

    // ── Language follow (the Phone window is its own host; the DESK reads and writes through the same
    //    file, so the two follow each other — see MainForm) ──

    /// <summary>The tag the user's CLIENT window shows on.</summary>
    public string Language
    {
        get => Str("language");
        set => Set("language", value);
    }

    /// <summary>Call by call voice path for locked-down line owners. Media rail has no SIP signaling path: off ⇒ direct-first, on ⇒ TURN-first.</summary>
    public bool ForceTurnsOnly
    {
        get { lock (_lock) return _doc["forceTurnsOnly"] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        set { lock (_lock) { _doc["forceTurnsOnly"] = value; Save(); } }
    }

    // ── Device button commands (a softphone pref) ──────────────────────

    /// <summary>A device OPINION — applies to the whole app, not per user (the store is already per Unix
    /// account): headsets with physical answer/hang-up cycle the active call. Off suppresses the
    /// headset intent routing; foreground shortcuts still work.</summary>
    public bool HeadsetButtons
    {
        // A missing or non-bool value reads as true, so headset buttons are on by default.
        get { lock (_lock) return _doc["headsetButtons"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b; }
        set { lock (_lock) { _doc["headsetButtons"] = value; Save(); } }
    }

    /// <summary>Desktop MediaPlayPause/TogglePlayPause answers a ringing call or cycles the active one
    /// (one consent, one preference — no separate callback setting exists). Wayland desktops are
    /// the supported media-key path; X11 and hardware buttons use the same native commands/headset
    /// evidence. Off suppresses app-level handling only, leaving desktop global shortcuts untouched.</summary>
    public bool MediaKeyAnswer
    {
        // A missing or non-bool value reads as true, so media-key answering is on by default.
        get { lock (_lock) return _doc["mediaKeyAnswer"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b; }
        set { lock (_lock) { _doc["mediaKeyAnswer"] = value; Save(); } }
    }

    // ── Shared call setup (signaling/account/call rail; local app state) ──

    /// <summary>The installation's learned signaling route. It remembers the transport winner by policy
    /// generation and network key, NEVER traversal success
    /// (see <see cref="SignalingRouteMemory"/>). Malformed or incomplete values read as "no memory" — the
    /// lenient-read contract — so a damaged entry can never pin a path. Device policy NUDGE authors clear it.</summary>
    public SignalingRouteMemory? SignalingRoute
    {
        get
        {
            lock (_lock)
            {
                if (_doc["signalingRoute"] is not JsonObject o) return null;
                var path = SignalingPaths.Parse(o["path"] is JsonValue p && p.TryGetValue<string>(out var s) ? s : null);
                var net = o["networkKey"] is JsonValue n && n.TryGetValue<string>(out var ns) ? ns : null;
                var policy = o["policyId"] is JsonValue q && q.TryGetValue<string>(out var ps) ? ps : null;
                long? at = o["atMs"] is JsonValue t && t.TryGetValue<long>(out var ta) ? ta : null;
                // All four fields must be present and of the right type, and networkKey must be
                // non-empty. Any gap reads as no memory instead of a partial route. An empty
                // policy id still passes.
                return path is { } pp && !string.IsNullOrEmpty(net) && policy is not null && at is { } x
                    ? new SignalingRouteMemory(pp, net, x, policy)
                    : null;
            }
        }
        set
        {
            lock (_lock)
            {
                // Assigning null deletes the whole entry, so the next read returns null.
                if (value is null) _doc.Remove("signalingRoute");
                else _doc["signalingRoute"] = new JsonObject
                {
                    ["path"] = SignalingPaths.Wire(value.Path),
                    ["networkKey"] = value.NetworkKey,
                    ["atMs"] = value.AtMs,
                    ["policyId"] = value.PolicyId,
                };
                Save();
            }
        }
    }

    /// <summary>Local SignalingSwitches.set document from CLIENT_REQUEST (recording/invite-timer/queue-trunk).</summary>
    public string SignalingSwitches
    {
        get => Str("signalingSwitches");
        set => Set("signalingSwitches", value);
    }

    private string Str(string key)
    {
        lock (_lock)
            return _doc[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
    }

    private void Set(string key, string? value)
    {
        lock (_lock)
        {
            // Null removes the key. An empty string is stored, but it still reads back as null
            // through Str.
            if (value is null) _doc.Remove(key);
            else _doc[key] = value;
            Save();
        }
    }

    /// <summary>
    /// Writes atomically (temp file + rename, same directory) like the other local
    /// files the client writes at runtime.
    /// </summary>
    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            // For a bare file name the directory is empty and the file goes to the working
            // directory. CreateDirectory does nothing when the directory already exists.
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            var tmp = _path + ".tmp";
            // When the write fails, _doc still holds the change. Values therefore stay remembered
            // for the rest of the process even though nothing reached disk.
            File.WriteAllText(tmp, _doc.ToJsonString());
            // The temp file sits in the same directory as the target, so the rename stays on one
            // volume and replaces the old file whole. A reader then sees either the old or the new
            // document, never a partial one.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            // an unwritable config dir costs this session's persistence, not the call
        }
    }

    private static JsonObject Load(string path)
    {
        try
        {
            // A root that is not an object, such as an array, a number or the literal null, falls
            // back to defaults like a missing file does.
            if (File.Exists(path) && JsonNode.Parse(File.ReadAllText(path)) is JsonObject o) return o;
        }
        catch (Exception e) when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // unreadable prefs are just defaults, not a crash
        }
        // The document starts empty here, so every getter returns its own default until a setter
        // runs.
        return [];
    }

    // ── Live transcript opt-in (per user, default OFF — manual 14.8.7) ──
    /// <summary>The why-panel "show all we heard" opt-in OF THIS USER (off by default). Only the local opt-in,
    /// stored per user.</summary>
    const string LiveTranscriptKey = "liveTranscript";

    public bool LiveTranscriptOn(string sub)
    {
        lock (_lock)
            return _doc[LiveTranscriptKey]?[sub] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
    }

    public void SetLiveTranscriptOn(string sub, bool on)
    {
        lock (_lock)
        {
            var all = _doc[LiveTranscriptKey] as JsonObject ?? [];
            all[sub] = on;
            _doc[LiveTranscriptKey] = all;
            Save();
        }
    }

    // ── Intercom gesture personalization (device-local screen controls) ──

    /// <summary>Gesture labels by action. Only known actions/labels are retained;
    /// a failed write cannot make the call UI unavailable.</summary>
    public GestureSettings Gestures
    {
        get
        {
            lock (_lock)
                return _doc["gestures"] is not JsonObject o ? GestureSettings.Default
                    : GestureSettings.Decode(o.Where(kv => kv.Value is JsonValue).ToDictionary(kv => kv.Key, kv => kv.Value.ToString()));
        }
        set
        {
            lock (_lock)
            {
                var o = new JsonObject();
                // The whole gestures object is rebuilt from the encoded values, so stale keys do
                // not survive.
                foreach (var kv in value.Encode()) o[kv.Key] = kv.Value;
                _doc["gestures"] = o;
                Save();
            }
            // This is raised outside the lock after the save attempt, the same as
            // AutoAnswerChanged.
            GesturesChanged?.Invoke();
        }
    }

    /// <summary>Fires after the gesture SETTINGS change (assignment / clear) — live openers re-render
    /// (see <see cref="Call.RendererFactory.OpenersFor"/>).</summary>
    public event Action GesturesChanged;

    // ── Anonymous error reports (device-local, OFF by default) ──
    /// <summary>The convenience opt-in for anonymous runtime error reports (manual 14.15 — NO user/contact context, separate
    /// from diagnostics; manual 32.3). Off by default.</summary>
    public bool AnonymousErrorReports
    {
        get { lock (_lock) return _doc["anonymousErrorReports"] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        set { lock (_lock) { _doc["anonymousErrorReports"] = value; Save(); } }
    }

    /// <summary>Messenger targets pressed this wall clock day (<see cref="ColleagueOrder.OpenedToday"/>).</summary>
    public IReadOnlyList<string> OpenInMessengers
    {
        get
        {
            lock (_lock)
                return _doc["openInMessengers"] is JsonArray a ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var x) ? x : null).OfType<string>().ToList() : null;
        }
        set
        {
            lock (_lock)
            {
                if (value is null) _doc.Remove("openInMessengers");
                else _doc["openInMessengers"] = new JsonArray([.. value.Distinct().Select(id => (JsonNode)JsonValue.Create(id)!)]);
                Save();
            }
        }
    }

    // ── Remembered manual numbers (latest three) ─────────────────────────
    /// <summary>The user's three most recent manually entered "my phone" numbers, newest first. Others'/malformed data fails closed to empty.</summary>
    public IReadOnlyList<string> RecentMyPhones(string sub)
    {
        lock (_lock)
            return _doc["myPhones"]?[sub] is JsonArray a
                ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().Take(3).ToList() : [];
    }

    /// <summary>Records a used number as most recent (latest-three rule).</summary>
    public void RememberMyPhone(string sub, string phone) => SetMyPhones(sub, ManualPhone.Remember(RecentMyPhones(sub), phone));

    /// <summary>Removes one a user chose to delete.</summary>
    public void ForgetMyPhone(string sub, string phone) => SetMyPhones(sub, ManualPhone.Forget(RecentMyPhones(sub), phone));

    void SetMyPhones(string sub, IReadOnlyList<string> phones)
    {
        lock (_lock)
        {
            var all = _doc["myPhones"] as JsonObject ?? [];
            // An empty list removes the user's key instead of storing [].
            if (phones.Count == 0) all.Remove(sub);
            else all[sub] = new JsonArray([.. phones.Select(p => (JsonNode)JsonValue.Create(p)!)]);
            _doc["myPhones"] = all;
            Save();
        }
    }


    // ── Extension transfer (device-local; never syncs) ──

    /// <summary>The parent's ring-new-phone/PBX-signal choice. Default on: a new phone for the SAME line stops
    /// ringing. Whenever either element is on, the remembered GUEST phone leaves ITS call (PBX entry/exit rules); only preferences
    /// are ever stored, never a transfer a user finished.</summary>
    public bool PbxRingSignals
    {
        // A missing or non-bool value reads as true, which matches the stated default of on.
        get { lock (_lock) return _doc["pbxRingSignals"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b; }
        set { lock (_lock) { _doc["pbxRingSignals"] = value; Save(); } }
    }

    /// <summary>Ringtone loudness 0-100 %. The configured static toll set shares this volume; backend specifics stay 32.11-private.</summary>
    public int RingVolume
    {
        // A stored value is clamped on read, so 150 reads as 100. A missing or non-int value reads
        // as DefaultRingVolume.
        get { lock (_lock) return _doc["ringVolume"] is JsonValue v && v.TryGetValue<int>(out var n) ? Math.Clamp(n, 0, 100) : DefaultRingVolume; }
        set { lock (_lock) { _doc["ringVolume"] = Math.Clamp(value, 0, 100); Save(); } }
    }

    public const int DefaultRingVolume = 80;

    /// <summary>The user muted the directory's "Normal telephone numbers now work" card. Settable again from Settings.</summary>
    public bool TelHintDismissed
    {
        get { lock (_lock) return _doc["telHintDismissed"] is JsonValue v && v.TryGetValue<bool>(out var b) && b; }
        set { lock (_lock) { _doc["telHintDismissed"] = value; Save(); } }
    }


    // ── Transfer straight-buttons (per manual 33.7.5: a selectable personal list, default for a new account =
    //    the company list's first ITEMS — each button a fresh server search — and synced via Home's customparameters.phone) ──

    /// <summary>The per-connection preference-list row (per manual 33.7.5: per-集線 personalization; same order key as <see cref="ColleagueOrderOf"/>).</summary>
    public string TransferFavoritesCache(string sub, string ownerId, string locationId)
    {
        lock (_lock)
            return _doc["transferFavorites"]?[OrderKey(sub, ownerId, locationId)] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null;
    }

    public void SetTransferFavoritesCache(string sub, string ownerId, string locationId, string json)
    {
        lock (_lock)
        {
            var all = _doc["transferFavorites"] as JsonObject ?? [];
            var key = OrderKey(sub, ownerId, locationId);
            // A null json removes the connection's entry.
            if (json is null) all.Remove(key); else all[key] = json;
            _doc["transferFavorites"] = all;
            Save();
        }
    }

    // ── Translation: what THIS user's own speech becomes when captions are seen (call-captions only; manual 14.8.10) ──

    /// <summary>The user's remembered own translate language — one direction only;
    /// null until first chosen. THIS user's only (the account travels between PCs, the preference must not).</summary>
    public string TranslateMyLang(string sub)
    {
        lock (_lock)
            return _doc["translateMy"]?[sub] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0 ? s : null;
    }

    public void SetTranslateMyLang(string sub, string code)
    {
        lock (_lock)
        {
            var all = _doc["translateMy"] as JsonObject ?? [];
            all[sub] = code;
            _doc["translateMy"] = all;
            Save();
        }
    }

    /// <summary>Remembered call-captions translate choice for dial-in calls: "", a language code, "auto", or "off".
    /// THIS user's only (manual 14.8.7).</summary>
    public string TranslateDial(string sub)
    {
        lock (_lock)
            return DialTranslate.Normalize(_doc["translateDial"]?[sub] is JsonValue v && v.TryGetValue<string>(out var s) ? s : null);
    }

    public void SetTranslateDial(string sub, string choice)
    {
        // Normalizing happens outside the lock. A null result means unset.
        var normalized = DialTranslate.Normalize(choice);
        lock (_lock)
        {
            var all = _doc["translateDial"] as JsonObject ?? [];
            // A choice that normalizes to null removes the key.
            if (normalized is null) all.Remove(sub); else all[sub] = normalized; // "" or garbage = unset
            _doc["translateDial"] = all;
            Save();
        }
        // Only a concrete language code goes into the recent list. "off", "auto" and unset choices
        // leave the list as it is. This update takes the lock separately from the write above.
        if (normalized is not (null or "off" or "auto"))
            SetTranslateRecent(sub, CallTranslateLogic.PushRecent(TranslateRecent(sub), normalized));
    }

    /// <summary>Up to three remembered picked languages, newest first (the smaller recent choice group).</summary>
    public IReadOnlyList<string> TranslateRecent(string sub)
    {
        lock (_lock)
            return _doc["translateRecent"]?[sub] is JsonArray a
                ? a.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null).OfType<string>().ToList() : [];
    }

    public void SetTranslateRecent(string sub, IEnumerable<string> codes)
    {
        lock (_lock)
        {
            var all = _doc["translateRecent"] as JsonObject ?? [];
            // The codes are stored as given, with no dedupe or cap on this path.
            all[sub] = new JsonArray([.. codes.Select(c => (JsonNode)JsonValue.Create(c)!)]);
            _doc["translateRecent"] = all;
            Save();
        }
    }

    /// <summary>The phone-window size/position this machine remembers — set from the window's own
    /// resize/move events — null when there is none yet (or the stored value is unreadable).</summary>
    public SavedWindow? Window
    {
        get => PhoneWindowLayout.Decode(Str("window"));
        // A null window removes the key, so the next read decodes from null.
        set => Set("window", value is { } w ? PhoneWindowLayout.Encode(w) : null);
    }
}
