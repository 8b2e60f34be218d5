using System.Text.Json;
using System.Text.Json.Nodes;
using VelreVan.Calls;
using VelreVan.Coach;
using VelreVan.Contacts;
using VelreVan.UiModel;
using Garvora.Voip;
namespace VelreVan.Settings;

/// <summary>Tiny JSON file for client-side toggles and window geometry.</summary>
public sealed class PhonePrefs
{
    private string _path;
    private readonly object _lock = new();

    /// <summary>One JSON object per install, rewritten wholesale on change.</summary>
    public PhonePrefs(string path) { _path = path; _doc = Load(_path); }
    public const string FileName = "phone-prefs.json";
    private const string LiveTranscriptKey = "liveTranscript";

    private static JsonObject Load(string path)
    {
        try
        {
            // A missing file, a non-object root (array, number, literal null) and an unreadable or
            // corrupt file all yield an empty document, so every getter falls back to its default.
            return (File.Exists(path) ? JsonNode.Parse(File.ReadAllText(path)) as JsonObject : null)
                ?? new JsonObject();
        }
        catch (Exception e)
            when (e is IOException or JsonException or UnauthorizedAccessException)
        {
            // Only IO, parse and access errors are caught here; any other exception still escapes
            // the constructor.
            return new JsonObject();
        }
    }

    private void Save()
    {
        try
        {
            var dir = Path.GetDirectoryName(_path);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            // The temp file sits beside the target so the move stays on the same volume.
            var tmp = _path + ".tmp";
            File.WriteAllText(tmp, _doc.ToJsonString());
            // File.Move with overwrite replaces the target in one step, so a crash mid-write
            // leaves the old file intact and only a stray .tmp behind.
            File.Move(tmp, _path, overwrite: true);
        }
        catch (IOException) { }
    }

    private JsonObject _doc;

    private string? Str(string key)
    {
        // An empty string reads back as null, the same as an absent key or a non-string value.
        lock (_lock)
            return _doc[key] is JsonValue v && v.TryGetValue<string>(out var s) && s.Length > 0
                ? s
                : null;
    }

    private void Set(string key, string? value)
    {
        lock (_lock)
        {
            // Null removes the key instead of storing a JSON null, so the file never carries
            // explicit nulls for these settings.
            if (value is null) _doc.Remove(key);
            else _doc[key] = value;
            // Save runs inside the lock so two writers cannot interleave temp-file writes for the
            // same path.
            Save();
        }
    }

    public string? LastMediaPath
    {
        get => Str("lastMediaPath");
        set => Set("lastMediaPath", value);
    }

    /// <summary>Decorative gradient backdrop on the active-call tiles. Off unless turned on.</summary>
    public bool ColorfulCallBackground
    {
        get
        {
            lock (_lock)
                return _doc["colorfulCallBackground"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }
        set
        {
            lock (_lock)
            {
                _doc["colorfulCallBackground"] = value;
                Save();
            }
        }
    }

    /// <summary>TURN-at-call mode (off / ice / force / auto). Absent key = follow the policy.</summary>
    public string? TurnAtCall
    {
        get => Str("turnAtCall");
        set => Set("turnAtCall", value);
    }

    /// <summary>
    /// The key joins the parts with '|', so a sub containing '|' could collide with another
    /// operator's prefix in ForgetPersonal.
    /// </summary>
    private static string OrderKey(string sub, string ownerId, string locationId)
        => $"{sub}|{ownerId}|{locationId}";

    /// <summary>The operator's saved colleague order for this phone. Null while nothing is
    /// saved — <see cref="ColleagueOrderOf"/> then falls back to the favorites list.
    /// Keyed by operator+owner+location.</summary>
    public IReadOnlyList<string>? SavedColleagueOrder(
        string sub, string ownerId, string locationId)
    {
        // Null entries and non-string elements are dropped; a non-string element makes GetValue
        // throw rather than skip.
        lock (_lock)
            return _doc["colleagueOrder"]?[OrderKey(sub, ownerId, locationId)] is JsonArray arr
                ? arr.Select(n => n?.GetValue<string>()).OfType<string>().ToList()
                : null;
    }

    /// <summary>The colleague order for presentation: saved order combined with the favorites
    /// (see <see cref="ColleagueOrder.Effective"/>).</summary>
    public IReadOnlyList<string> ColleagueOrderOf(string sub, string ownerId, string locationId)
        => ColleagueOrder.Effective(
            SavedColleagueOrder(sub, ownerId, locationId), Favorites(sub));

    public void SetColleagueOrder(
        string sub, string ownerId, string locationId, IEnumerable<string> rows)
    {
        lock (_lock)
        {
            // The sub-map is created on first write and reattached below, so a non-object value
            // stored under this key is replaced.
            var root = _doc["colleagueOrder"] as JsonObject ?? [];
            root[OrderKey(sub, ownerId, locationId)] = new JsonArray(
                [.. rows.Distinct().Select(e => (JsonNode)JsonValue.Create(e)!)]);
            _doc["colleagueOrder"] = root;
            Save();
        }
    }

    /// <summary>
    /// Resetting stores an empty array rather than removing the key, so SavedColleagueOrder then
    /// returns an empty list, not null.
    /// </summary>
    public void ResetColleagueOrder(string sub, string ownerId, string locationId)
        => SetColleagueOrder(sub, ownerId, locationId, []);

    /// <summary>Star/unstar an extension for this signed-in user.</summary>
    public void ToggleFavorite(string sub, string ownerId, string locationId, string extension)
    {
        // The order is seeded from the favorites as they were before this toggle, so the newly
        // starred or unstarred extension is not part of the seed.
        var list = Favorites(sub).ToList();
        // First star: seed the colleague order with the current favorites so the list keeps
        // its presentation once an explicit order exists.
        if (ownerId is not null && locationId is not null
            && SavedColleagueOrder(sub, ownerId, locationId) is null)
            SetColleagueOrder(sub, ownerId, locationId, list);
        // Remove succeeds only for an existing entry, so a second call undoes the first: [1, 2]
        // toggled with 2 gives [1], toggled again gives [1, 2].
        if (!list.Remove(extension)) list.Add(extension);
        SetFavorites(sub, list);
    }

    /// <summary>Has <paramref name="sub"/> answered the AI-features notice, and how (absent =
    /// unanswered).</summary>
    public AiConsentState AiConsentOf(string sub)
    {
        lock (_lock)
            return AiConsent.Decode(_doc["aiConsent"]?[sub] is JsonValue v
                && v.TryGetValue<string>(out var s) ? s : null);
    }

    public void SetAiConsent(string sub, AiConsentState state, long atMs)
    {
        lock (_lock)
        {
            var root = _doc["aiConsent"] as JsonObject ?? [];
            // A null encoding removes the entry.
            if (AiConsent.Encode(state, atMs) is { } wire) root[sub] = wire;
            else root.Remove(sub);
            _doc["aiConsent"] = root;
            // Answering ends the snooze, so drop it.
            if (_doc["aiConsentSnooze"] as JsonObject is { } snz) snz.Remove(sub);
            Save();
        }
    }

    /// <summary>When <paramref name="sub"/> postponed the notice, in ms; null = never postponed
    /// (or answered).</summary>
    public long? AiConsentSnoozedAt(string sub)
    {
        lock (_lock)
            return _doc["aiConsentSnooze"]?[sub] is JsonValue v && v.TryGetValue<long>(out var t)
                ? t
                : null;
    }

    /// <summary>Remember that <paramref name="sub"/> postponed the AI-features notice at
    /// <paramref name="atMs"/>. Local and per-user, like the consent choice itself.</summary>
    public void SnoozeAiConsent(string sub, long atMs)
    {
        lock (_lock)
        {
            var root = _doc["aiConsentSnooze"] as JsonObject ?? [];
            // A later snooze overwrites the earlier timestamp; only the most recent postponement
            // is kept.
            root[sub] = atMs;
            _doc["aiConsentSnooze"] = root;
            Save();
        }
    }

    /// <summary>Contacts <paramref name="sub"/> added personally. Per-browser like every pref
    /// here. Empty for a user who has never added one.</summary>
    public IReadOnlyList<MyContact> MyContactsOf(string sub)
    {
        lock (_lock)
            return MyContacts.Decode(_doc["myContacts"]?[sub]);
    }

    public void SetMyContacts(string sub, IEnumerable<MyContact> list)
    {
        lock (_lock)
        {
            var root = _doc["myContacts"] as JsonObject ?? [];
            root[sub] = MyContacts.Encode(list);
            _doc["myContacts"] = root;
            Save();
        }
    }

    /// <summary>Colleague follow-ups (the operator's reminders). Per-browser like every pref.</summary>
    public IReadOnlyList<ColleagueReminder> RemindersOf(string sub)
    {
        lock (_lock)
            return ReminderBook.Decode(_doc["reminders"]?[sub] is JsonValue v
                && v.TryGetValue<string>(out var s) ? s : null);
    }

    public void SetReminders(string sub, IEnumerable<ColleagueReminder> list)
    {
        lock (_lock)
        {
            var root = _doc["reminders"] as JsonObject ?? [];
            root[sub] = ReminderBook.Encode(list);
            _doc["reminders"] = root;
            Save();
        }
    }

    /// <summary>Drop everything keyed by the outgoing <paramref name="sub"/>: personal contacts,
    /// reminders, the live-transcript toggle, the remembered own-number picks, the
    /// colleague-order rows ("sub|owner|location"), and the transfer-favorites cache
    /// (same key shape as order) so the next operator never inherits them. A no-op write is
    /// skipped entirely.</summary>
    public void ForgetPersonal(string sub)
    {
        lock (_lock)
        {
            var changed = false;
            // These maps are keyed by sub alone, so removing the key drops the whole entry;
            // favorites, view, translator and consent entries are not in this list and survive
            // sign-out.
            foreach (var map in new[] { "myContacts", "reminders", LiveTranscriptKey, "myPhones" }
                .Select(k => _doc[k] as JsonObject))
                if (map?.Remove(sub) == true) changed = true;
            // Owner/location-scoped maps key by "{sub}|{ownerId}|{locationId}" (OrderKey): drop
            // this operator's rows.
            foreach (var name in new[] { "colleagueOrder", "transferFavorites" })
                if (_doc[name] is JsonObject orders)
                    foreach (var k in orders.Select(kv => kv.Key)
                            .Where(k => k.StartsWith(sub + "|", StringComparison.Ordinal))
                            .ToList())
                        changed |= orders.Remove(k);
            // Nothing is written when no entry matched, so signing out an operator with no data
            // leaves the file untouched.
            if (changed) Save();
        }
    }

    /// <summary>The user's saved view preferences, or the role's initial ones when none are
    /// saved.</summary>
    public PhoneUiPrefs View(string sub, PhoneUiRole role)
    {
        lock (_lock)
        {
            var fields = new Dictionary<string, string>();
            if (_doc["view"]?[sub] is JsonObject map)
                foreach (var (k, node) in map)
                    if (node is JsonValue v && v.TryGetValue<string>(out var s))
                        fields[k] = s;
            // If Decode rejects the saved fields, the role's initial preferences are used, as when
            // nothing is saved.
            return PhoneUiPrefs.Decode(fields) ?? PhoneUiPrefs.Initial(role);
        }
    }

    public void SaveView(string sub, PhoneUiPrefs prefs)
    {
        lock (_lock)
        {
            var map = _doc["view"] as JsonObject ?? [];
            var row = new JsonObject();
            // The row is rebuilt from scratch, so keys no longer produced by Encode disappear on
            // the next save.
            foreach (var (k, v) in prefs.Encode()) row[k] = v;
            map[sub] = row;
            _doc["view"] = map;
            Save();
        }
    }

    /// <summary>Favorite extensions per signed-in user.</summary>
    public IReadOnlyList<string> Favorites(string sub)
    {
        lock (_lock)
            return _doc["favorites"]?[sub] is JsonArray arr
                ? arr.Select(n => n?.GetValue<string>()).OfType<string>().ToList()
                : [];
    }

    public void SetFavorites(string sub, IEnumerable<string> extensions)
    {
        lock (_lock)
        {
            var map = _doc["favorites"] as JsonObject ?? [];
            map[sub] = new JsonArray([.. extensions.Distinct().Select(e => (JsonNode)JsonValue.Create(e)!)]);
            _doc["favorites"] = map;
            Save();
        }
    }

    public string? AudioInput
    {
        get => Str("audioInput");
        set => Set("audioInput", value);
    }

    public string? AudioOutput
    {
        get => Str("audioOutput");
        set => Set("audioOutput", value);
    }

    public string? Language
    {
        get => Str("language");
        set => Set("language", value);
    }

    /// <summary>Operator override: dial with the TURN-only transport policy. Off unless set.</summary>
    public bool ForceTurnsOnly
    {
        get
        {
            lock (_lock)
                return _doc["forceTurnsOnly"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }
        set
        {
            lock (_lock)
            {
                _doc["forceTurnsOnly"] = value;
                Save();
            }
        }
    }

    /// <summary>Operator override: answer a ringing call from the headset's physical call button.
    /// On by default.</summary>
    public bool HeadsetButtons
    {
        get
        {
            lock (_lock)
                return _doc["headsetButtons"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : true;
        }
        set
        {
            lock (_lock)
            {
                _doc["headsetButtons"] = value;
                Save();
            }
        }
    }

    /// <summary>Operator override: answer a ringing call from the media keys (Play/Pause on a
    /// headset or keyboard). On by default like the headset toggle.</summary>
    public bool MediaKeyAnswer
    {
        get
        {
            lock (_lock)
                return _doc["mediaKeyAnswer"] is JsonValue v && v.TryGetValue<bool>(out var b) ? b : true;
        }
        set
        {
            lock (_lock)
            {
                _doc["mediaKeyAnswer"] = value;
                Save();
            }
        }
    }

    /// <summary>Last working signaling route, the network it was seen on, when, and the policy
    /// built from it. Null when never saved or incomplete.</summary>
    public SignalingRouteMemory? SignalingRoute
    {
        get
        {
            lock (_lock)
            {
                if (_doc["signalingRoute"] is not JsonObject o)
                    return null;
                var path = SignalingPaths.Parse(
                    o["path"] is JsonValue pv && pv.TryGetValue<string>(out var ps) ? ps : null);
                var key = o["networkKey"] is JsonValue kv && kv.TryGetValue<string>(out var ks)
                    ? ks : null;
                var policy = o["policyId"] is JsonValue bv && bv.TryGetValue<string>(out var bs)
                    ? bs : null;
                var at = o["atMs"] is JsonValue tv && tv.TryGetValue<long>(out var ts) ? (long?)ts : null;
                // Any missing or invalid field makes the whole route read as null; an empty
                // network key counts as missing.
                return path is not null && !string.IsNullOrEmpty(key) && policy is not null && at is not null
                    ? new SignalingRouteMemory(path.Value, key, at.Value, policy)
                    : null;
            }
        }
        set
        {
            lock (_lock)
            {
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

    public string? SignalingSwitches
    {
        get => Str("signalingSwitches");
        set => Set("signalingSwitches", value);
    }

    /// <summary>The operator's persisted auto-answer choice — whether a new call is answered by
    /// itself, and how. Delay defaults to 0 s; intercom auto-answer defaults to on.</summary>
    public AutoAnswerSettings AutoAnswer
    {
        get
        {
            lock (_lock)
            {
                var mode = AutoAnswerModes.Of(_doc["autoAnswerMode"] is JsonValue m
                    && m.TryGetValue<string>(out var s) ? s : null);
                // Delay is clamped to 0–10 s on read as well as write, so a hand-edited 25 reads
                // back as 10 and -3 as 0.
                var delay = _doc["autoAnswerDelaySec"] is JsonValue d && d.TryGetValue<int>(out var sec) ? sec : 0;
                // Missing or non-boolean reads as on; only a stored false turns intercom
                // auto-answer off.
                var intercom = _doc["intercomAutoAnswer"] is not JsonValue i || !i.TryGetValue<bool>(out var b) || b;
                return new AutoAnswerSettings(mode, Math.Clamp(delay, 0, 10),
                    intercom);
            }
        }
        set
        {
            lock (_lock)
            {
                if (value.Mode == AutoAnswerMode.All)
                {
                    // Stamp the arming moment so a call buffered from earlier cannot be
                    // mass-answered by this fresh switch-on.
                    var prev = _doc["autoAnswerMode"] is JsonValue pm
                        && pm.TryGetValue<string>(out var ps) ? ps : null;
                    // The arming time is stamped only on a transition into "all"; re-saving while
                    // already in "all" keeps the first timestamp.
                    if (prev != "all")
                        _doc["autoAnswerArmedAt"] = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                }
                _doc["autoAnswerMode"]
                    = AutoAnswerModes.Wire(value.Mode);
                _doc["autoAnswerDelaySec"] = Math.Clamp(value.DelaySec, 0, 10);
                _doc["intercomAutoAnswer"] = value.Intercom;
                Save();
            }
            // Notify the live session outside the lock.
            AutoAnswerChanged?.Invoke();
        }
    }

    /// <summary>The time (Unix ms) at which answer-all last became armed — 0 when it never was.</summary>
    public long AutoAnswerArmedAtMs
    {
        get
        {
            lock (_lock)
                return _doc["autoAnswerArmedAt"] is JsonValue v
                    && v.TryGetValue<long>(out var t) ? t : 0;
        }
    }

    /// <summary>Fired after <see cref="AutoAnswer"/> is written, so the live session can
    /// reconcile with the stored mode.</summary>
    public event Action? AutoAnswerChanged;

    /// <summary>The operator's live-transcript choice for <paramref name="sub"/>, keyed per
    /// user so one browser profile serves several operators. Off unless someone turned it on.</summary>
    public bool LiveTranscriptOn(string sub)
    {
        lock (_lock)
            return _doc[LiveTranscriptKey]?[sub] is JsonValue v && v.TryGetValue<bool>(out var b)
                && b;
    }

    public void SetLiveTranscriptOn(string sub, bool on)
    {
        lock (_lock)
        {
            var root = _doc[LiveTranscriptKey] as JsonObject ?? [];
            root[sub] = on;
            _doc[LiveTranscriptKey] = root;
            Save();
        }
    }

    /// <summary>Recent own-number picks (<see cref="Calls.ManualPhone"/>), newest first, at most
    /// three.</summary>
    public IReadOnlyList<string> RecentMyPhones(string sub)
    {
        lock (_lock)
            return _doc["myPhones"]?[sub] is JsonArray arr
                ? arr.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                    .OfType<string>()
                    .Take(3)
                    .ToList()
                : [];
    }

    public void RememberMyPhone(string sub, string phone)
        => SetMyPhones(sub, ManualPhone.Remember(RecentMyPhones(sub), phone));

    public void ForgetMyPhone(string sub, string phone)
        => SetMyPhones(sub, ManualPhone.Forget(RecentMyPhones(sub), phone));

    private void SetMyPhones(string sub, IReadOnlyList<string> phones)
    {
        lock (_lock)
        {
            var root = _doc["myPhones"] as JsonObject ?? [];
            // An empty list removes the operator's entry instead of storing an empty array.
            if (phones.Count == 0) root.Remove(sub);
            else root[sub] = new JsonArray([.. phones.Select(p => (JsonNode)JsonValue.Create(p)!)]);
            _doc["myPhones"] = root;
            Save();
        }
    }

    /// <summary>The operator's audible-ring preference. On by default.</summary>
    public bool PbxRingSignals
    {
        get
        {
            lock (_lock)
                return _doc["pbxRingSignals"] is not JsonValue v || !v.TryGetValue<bool>(out var b) || b;
        }
        set
        {
            lock (_lock)
            {
                _doc["pbxRingSignals"] = value;
                Save();
            }
        }
    }

    /// <summary>The saved ring volume, 0–100. Defaults to
    /// <see cref="DefaultRingVolume"/>.</summary>
    public int RingVolume
    {
        get
        {
            lock (_lock)
                return _doc["ringVolume"] is JsonValue v && v.TryGetValue<int>(out var n)
                    ? Math.Clamp(n, 0, 100)
                    : DefaultRingVolume;
        }
        set
        {
            lock (_lock)
            {
                _doc["ringVolume"] = Math.Clamp(value, 0, 100);
                Save();
            }
        }
    }

    public const int DefaultRingVolume = 80;

    /// <summary>Set once the operator dismisses the tel: hint, so it stops reappearing.</summary>
    public bool TelHintDismissed
    {
        get
        {
            lock (_lock)
                return _doc["telHintDismissed"] is JsonValue v && v.TryGetValue<bool>(out var b) && b;
        }
        set
        {
            lock (_lock)
            {
                _doc["telHintDismissed"] = value;
                Save();
            }
        }
    }

    /// <summary>A cached transfer-favorites read as a JSON string, scoped like the order keys.
    /// Null when nothing is cached.</summary>
    public string? TransferFavoritesCache(string sub, string ownerId, string locationId)
    {
        lock (_lock)
            return _doc["transferFavorites"]?[OrderKey(sub, ownerId, locationId)] is JsonValue v
                && v.TryGetValue<string>(out var s)
                    ? s
                    : null;
    }

    public void SetTransferFavoritesCache(
        string sub, string ownerId, string locationId, string? json)
    {
        lock (_lock)
        {
            var root = _doc["transferFavorites"] as JsonObject ?? [];
            var key = OrderKey(sub, ownerId, locationId);
            if (json is null)
                root.Remove(key);
            else
                root[key] = json;
            _doc["transferFavorites"] = root;
            Save();
        }
    }

    /// <summary>Call translator: the language code this operator usually translates TO.
    /// Null until they set one. Per-operator, like every other preference here.</summary>
    public string? TranslateMyLang(string sub)
    {
        lock (_lock)
            return _doc["translateMy"]?[sub] is JsonValue v
                && v.TryGetValue<string>(out var s)
                && s.Length > 0
                    ? s
                    : null;
    }

    public void SetTranslateMyLang(string sub, string code)
    {
        lock (_lock)
        {
            var root = _doc["translateMy"] as JsonObject ?? [];
            root[sub] = code;
            _doc["translateMy"] = root;
            Save();
        }
    }

    /// <summary>The operator's last translate dial choice: "off", "auto", a language code, or
    /// null when unset.</summary>
    public string? TranslateDial(string sub)
    {
        lock (_lock)
        {
            var value = _doc["translateDial"]?[sub] is JsonValue v && v.TryGetValue<string>(out var s)
                ? s
                : null;
            return VelreVan.CallTranslate.DialTranslate.Normalize(value);
        }
    }

    public void SetTranslateDial(string sub, string? choice)
    {
        // Normalize runs before the lock, so the stored value and the recent-list check both use
        // the same normalized form.
        var wire = VelreVan.CallTranslate.DialTranslate.Normalize(choice);
        lock (_lock)
        {
            var root = _doc["translateDial"] as JsonObject ?? [];
            if (wire is null)
                root.Remove(sub);
            else
                root[sub] = wire;
            _doc["translateDial"] = root;
            Save();
        }
        // "off" and "auto" are modes rather than languages, so only an explicit language code
        // enters the recent list.
        if (wire is not null
            && wire != "off"
            && wire != "auto")
            SetTranslateRecent(
                sub,
                VelreVan.CallTranslate.CallTranslateLogic.PushRecent(TranslateRecent(sub), wire));
    }

    /// <summary>Recently used explicit dial translate languages, per operator.</summary>
    public IReadOnlyList<string> TranslateRecent(string sub)
    {
        lock (_lock)
            return _doc["translateRecent"]?[sub] is JsonArray arr
                ? arr.Select(n => n is JsonValue v && v.TryGetValue<string>(out var s) ? s : null)
                    .OfType<string>()
                    .ToList()
                : [];
    }

    public void SetTranslateRecent(string sub, IEnumerable<string> codes)
    {
        lock (_lock)
        {
            var root = _doc["translateRecent"] as JsonObject ?? [];
            root[sub] = new JsonArray([.. codes.Select(c => (JsonNode)JsonValue.Create(c)!)]);
            _doc["translateRecent"] = root;
            Save();
        }
    }

    /// <summary>The phone's client window geometry. Null when never saved.</summary>
    public SavedWindow? Window
    {
        get => PhoneWindowLayout.Decode(Str("window"));
        // A null window removes the key, and the getter then returns whatever Decode yields for
        // null.
        set => Set("window", value is { } w ? PhoneWindowLayout.Encode(w) : null);
    }
}
