using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Intercom;

/// <summary>The operator's own preferences for this kiosk at one place: which device it is bound to, whether the
/// public intercom opens by default (<see cref="Open"/>), whether the device is pinned to it (<see cref="Locked"/>),
/// the recently used panels, the listen mode, the volume and an optional PIN. Pure record, no I/O or time.</summary>
public sealed record KioskPrefs(
    string? DeviceId,
    bool Open,
    bool Locked,
    IReadOnlyList<string> Recent,
    string? Listen,
    int VolumeDb,
    KioskPin? Pin)
{
    public const int VolumeMinDb = -12;
    public const int VolumeMaxDb = 12;
    /// <summary>
    /// ClampVolume's integer division truncates toward zero before clamping, so -5 snaps to -3, 5
    /// to 3, and 14 to 12.
    /// </summary>
    public const int VolumeStepDb = 3;

    /// <summary>
    /// Save tests prefs against this with ==, which runs the custom Equals, so a parsed value with
    /// an empty Recent still matches.
    /// </summary>
    public static readonly KioskPrefs Empty = new(null, false, false, [], null, 0, null);

    /// <summary>Snaps a volume to the step grid and keeps it within the allowed range.</summary>
    public static int ClampVolume(int db) => Math.Clamp(db / VolumeStepDb * VolumeStepDb, VolumeMinDb, VolumeMaxDb);

    /// <summary>Value equality that compares <see cref="Recent"/> by its entries, not by reference.</summary>
    public bool Equals(KioskPrefs? o) =>
        o is not null && DeviceId == o.DeviceId && Open == o.Open && Locked == o.Locked
        && Recent.SequenceEqual(o.Recent) && Listen == o.Listen && VolumeDb == o.VolumeDb && Pin == o.Pin;

    /// <summary>
    /// Hashes Recent by count only, which stays consistent with Equals: lists with the same entries
    /// always have the same count.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(DeviceId, Open, Locked, Recent.Count, Listen, VolumeDb, Pin);

    /// <summary>Round-trip into the same JSON object <see cref="Parse"/> reads; the PIN is emitted only when set.</summary>
    public string ToJson()
    {
        var o = new JsonObject
        {
            ["deviceId"] = DeviceId,
            ["open"] = Open,
            ["locked"] = Locked,
            ["recent"] = new JsonArray(Recent.Select(r => (JsonNode?)JsonValue.Create(r)).ToArray()),
            ["listen"] = Listen,
            ["volumeDb"] = VolumeDb,
        };
        // The PIN's JSON text is parsed back into a node so it nests as an object, not as a quoted
        // string.
        if (Pin is not null) o["pin"] = JsonNode.Parse(Pin.ToJson());
        return o.ToJsonString();
    }

    /// <summary>Tolerant parse of the stored JSON: wrong-typed fields are skipped, not fatal; garbage
    /// bytes or a root that is not an object are <see cref="Empty"/>.</summary>
    public static KioskPrefs Parse(string? raw)
    {
        // Null or empty text never reaches the parser.
        if (string.IsNullOrEmpty(raw)) { return Empty; }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // An array, string or number root gives Empty, not a partial record.
            if (root.ValueKind != JsonValueKind.Object) { return Empty; }
            var recent = new List<string>();
            if (root.TryGetProperty("recent", out var a) && a.ValueKind == JsonValueKind.Array)
            {
                foreach (var n in a.EnumerateArray())
                {
                    // Non-string and empty-string entries are dropped. Duplicates are kept.
                    if (n.ValueKind == JsonValueKind.String && n.GetString() is { Length: > 0 } s) { recent.Add(s); }
                }
            }
            // Only a literal JSON true sets a flag. The string "true" or the number 1 reads as
            // false.
            bool Flag(string key) => root.TryGetProperty(key, out var v) && v.ValueKind == JsonValueKind.True;
            var listen = IntercomDevice.Str(root, "listen");
            // Only the first five recent entries survive. A listen value outside the three known
            // ones becomes null, and a stored volume is clamped back into range.
            return new KioskPrefs(IntercomDevice.Str(root, "deviceId"), Flag("open"), Flag("locked"), [.. recent.Take(5)],
                listen is "all" or "near" or "touch" ? listen : null,
                ClampVolume(IntercomDevice.Int(root, "volumeDb")),
                root.TryGetProperty("pin", out var pin) ? KioskPin.FromJson(pin) : null);
        }
        catch (JsonException) { return Empty; }
    }
}

/// <summary>Per-kiosk store on top of the secret store: the per-place preferences, the remembered last place and
/// the remembered screen bounds.</summary>
public sealed class KioskStore(Garvora.Core.Platform.ISecretStore store)
{
    private readonly Garvora.Core.Platform.ISecretStore _store = store;

    /// <summary>Last-known place remembered for cold boot, kept under this one fixed name;
    /// <see cref="SaveLast"/>(null) clears it.</summary>
    public const string LastName = "phone.intercom.kiosk.last";

    /// <summary>The remembered screen bounds, kept under this one fixed name.</summary>
    public const string ScreenName = "phone.intercom.kiosk.screen";

    /// <summary>
    /// Each owner and location pair gets its own name, so prefs for one place never overwrite
    /// another's.
    /// </summary>
    public static string Name(string ownerId, string locationId) =>
        SecretStoreIntercomSecrets.SafeName("phone.intercom.kiosk.", ownerId, locationId);

    /// <summary>An absent, garbage, or wrong-shaped value is <see cref="KioskPrefs.Empty"/>.</summary>
    public KioskPrefs Load(string ownerId, string locationId)
        => KioskPrefs.Parse(_store.Read(Name(ownerId, locationId)));

    /// <summary>Writes prefs; <see cref="KioskPrefs.Empty"/> REMOVES the value rather than storing it, so absent
    /// reads identically to default.</summary>
    public void Save(string ownerId, string locationId, KioskPrefs p)
        => _store.Write(Name(ownerId, locationId),
            p == KioskPrefs.Empty ? null : p.ToJson());

    /// <summary>The screen's remembered bounds; the store never interprets the string.</summary>
    public void SaveScreen(string? bounds) => _store.Write(ScreenName, bounds);

    /// <summary>The remembered screen bounds, if any.</summary>
    public string? LoadScreen() => _store.Read(ScreenName);

    /// <summary>Records (or, for null, clears) the remembered last-known place.</summary>
    public void SaveLast(IntercomPlace? p)
        => _store.Write(LastName, p is null ? null : new JsonObject
        {
            ["ownerId"] = p.OwnerId, ["locationId"] = p.LocationId, ["wsUrl"] = p.WsUrl,
            ["brand"] = p.Brand, ["cloud"] = p.Cloud, ["installId"] = p.InstallId, ["uiLang"] = p.UiLang,
        }.ToJsonString());

    /// <summary>The remembered place — null for absent, garbage, or wrong-shaped values (a silent no-op, never an
    /// exception).</summary>
    public IntercomPlace? LoadLast()
    {
        var raw = _store.Read(LastName);
        if (raw is not { Length: > 0 }) { return null; }
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var r = doc.RootElement;
            var ownerId = Str(r, "ownerId");
            var locationId = Str(r, "locationId");
            var wsUrl = Str(r, "wsUrl");
            var brand = Str(r, "brand");
            var cloud = Str(r, "cloud");
            var installId = Str(r, "installId");
            // The owner, location and socket URL must be non-empty. Brand, cloud and install id
            // only need to be present, so an empty string passes.
            if (ownerId is not { Length: > 0 } || locationId is not { Length: > 0 } || wsUrl is not { Length: > 0 }
                || brand is null || cloud is null || installId is null) { return null; }
            // uiLang is optional: absent on a value saved by an older build.
            return new IntercomPlace(ownerId, locationId, wsUrl, brand, cloud, installId, Str(r, "uiLang"));
        }
        catch (JsonException) { return null; }
    }

    private static string? Str(JsonElement root, string k) => IntercomDevice.Str(root, k);
}
