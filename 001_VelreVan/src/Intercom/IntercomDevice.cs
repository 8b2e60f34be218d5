using System.Collections.Generic;
using System.Text.Json;

namespace VelreVan.Intercom;

/// <summary>
/// One intercom device of the caller's org as `list`/`status` returns it.
/// `Code`/`Qr`/`CodeExpiresAt` (and `Secret`) are the platform half of the pairing ceremony and
/// only those calls populate them — everything else carries just the roster shape.
/// </summary>
public sealed record IntercomDevice(
    string DeviceId,
    string? Label,
    string State,
    int Epoch,
    string? Code,
    string? Qr,
    long CodeExpiresAt,
    bool Mine,
    string? Role,
    bool? Available,
    string? Reason,
    string? Secret,
    IReadOnlyList<string> Disclose,
    IntercomPolicy? Policy)
{
    /// <summary>
    /// A missing `state` parses as `off`, so that row never counts as paired.
    /// </summary>
    public bool Paired => State == "paired";

    /// <summary>Live-door mark on the roster row. Defaults false.</summary>
    public bool Open { get; init; }

    /// <summary>True when this row is a guest handset device.</summary>
    public bool Guest { get; init; }

    /// <summary>The live ticket embedded on a guest row.</summary>
    public IntercomGuestTicket? GuestTicket { get; init; }

    /// <summary>
    /// Is this device's bell handset awake *right now*? `null` when the row does not report it.
    /// </summary>
    public bool? Online { get; init; }

    /// <summary>
    /// `e` must be a JSON object: the direct `TryGetProperty` calls throw on any other kind, unlike
    /// the guarded `Str`/`Int` helpers.
    /// </summary>
    public static IntercomDevice Parse(JsonElement e)
    {
        var disclose = new List<string>();
        // A missing or non-array `disclose` gives an empty list. Order and duplicates are kept,
        // and empty entries and entries of other kinds are dropped.
        if (e.TryGetProperty("disclose", out var d) && d.ValueKind == JsonValueKind.Array)
            foreach (var it in d.EnumerateArray())
            {
                if (it.ValueKind == JsonValueKind.String)
                {
                    var key = it.GetString();
                    if (!string.IsNullOrEmpty(key)) disclose.Add(key);
                }
                else if (it.ValueKind == JsonValueKind.Object)
                {
                    // The editable disclosure shape: objects whose `text` is what the row carries.
                    var text = Str(it, "text");
                    if (!string.IsNullOrEmpty(text)) disclose.Add(text);
                }
            }

        // An absent id becomes "", but the guest check below reads the raw value, which is null.
        var deviceId = Str(e, "deviceId") ?? "";

        // `&&` binds before `||`, so `Guest` is true for a `guest` of true or an object, or
        // whenever the device id alone marks a guest device. `Available` and `Online` stay null
        // unless the row sends a real boolean.
        return new IntercomDevice(
                DeviceId: deviceId,
                Label: Str(e, "label"),
                State: Str(e, "state") ?? "off",
                Epoch: Int(e, "epoch"),
                Code: Str(e, "code"),
                Qr: Str(e, "qr"),
                CodeExpiresAt: e.TryGetProperty("codeExpiresAt", out var c) && c.ValueKind == JsonValueKind.Number ? c.GetInt64() : 0L,
                Mine: e.TryGetProperty("mine", out var m) && m.ValueKind == JsonValueKind.True,
                Role: Str(e, "role"),
                // `available` is LIVE enforcement — absent ≠ closed.
                Available: e.TryGetProperty("available", out var av) && av.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? av.GetBoolean() : null,
                Reason: Str(e, "reason"),
                Secret: Str(e, "secret"),
                Disclose: disclose,
                Policy: e.TryGetProperty("intercom", out var p) ? IntercomPolicy.Parse(p) : null)
            {
                Open = e.TryGetProperty("open", out var o) && o.ValueKind == JsonValueKind.True,
                Guest = e.TryGetProperty("guest", out var g)
                        && (g.ValueKind is JsonValueKind.True or JsonValueKind.Object) || IntercomGuest.IsGuestDevice(Str(e, "deviceId")),
                GuestTicket = e.TryGetProperty("guest", out var gt) && gt.ValueKind == JsonValueKind.Object
                    ? IntercomGuestTicket.Parse(gt!) : null,
                Online = e.TryGetProperty("online", out var on) && on.ValueKind is JsonValueKind.True or JsonValueKind.False
                    ? on.GetBoolean() : null,
            };
    }

    /// <summary>
    /// Null for a missing key, a non-string value or a non-object container. An empty string comes
    /// back as is.
    /// </summary>
    internal static string? Str(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    /// <summary>
    /// Missing, non-number, fractional or out-of-range values read as 0, e.g. `2.5` or
    /// `3000000000`.
    /// </summary>
    internal static int Int(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number && v.TryGetInt32(out var i) ? i : 0;
}

/// <summary>The intercom-owned AI knobs (voice / AGC / Siri-gated guest mode).</summary>
public sealed record IntercomPolicy(bool Enabled, string? DefaultGuestLang, bool Journal,
    string Denoise = "auto", bool AutoVolume = true,
    string ListenMode = "near", string ListenZone = "normal")
{
    /// <summary>
    /// Every read is guarded, so a non-object `intercom` such as `null` still yields a policy of
    /// defaults with `Enabled` false.
    /// </summary>
    public static IntercomPolicy Parse(JsonElement e)
    {
        // Nested knobs (audio.*, listen.*). The parser stays TOLERANT: a misspelled mode
        // must ring the default, not brick bell decode.
        string denoise = "auto", mode = "near", zone = "normal";
        var autoVolume = true;
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("listen", out var li)
            && li.ValueKind == JsonValueKind.Object)
        {
            // Matching is exact and case-sensitive: `"Near"` or `"far"` keeps `near`.
            if (IntercomDevice.Str(li, "mode") is "all" or "near" or "touch")
                mode = IntercomDevice.Str(li, "mode")!;
            if (IntercomDevice.Str(li, "zone") is "close" or "normal" or "wide")
                zone = IntercomDevice.Str(li, "zone")!;
        }
        if (e.ValueKind == JsonValueKind.Object && e.TryGetProperty("audio", out var au)
            && au.ValueKind == JsonValueKind.Object)
        {
            if (IntercomDevice.Str(au, "denoise") is "auto" or "strong" or "off")
                denoise = IntercomDevice.Str(au, "denoise")!;
            // Only a JSON boolean counts; a string `"false"` leaves auto volume on.
            if (au.TryGetProperty("autoVolume", out var ag)
                && ag.ValueKind is JsonValueKind.True or JsonValueKind.False)
                autoVolume = ag.ValueKind == JsonValueKind.True;
        }
        return new IntercomPolicy(
            Enabled: e.ValueKind == JsonValueKind.Object && e.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True,
            DefaultGuestLang: IntercomDevice.Str(e, "defaultGuestLang"),
            Journal: e.ValueKind == JsonValueKind.Object && e.TryGetProperty("journal", out var j) && j.ValueKind == JsonValueKind.True,
            Denoise: denoise, AutoVolume: autoVolume, ListenMode: mode, ListenZone: zone)
        {
            Guest = e.ValueKind == JsonValueKind.Object && e.TryGetProperty("guest", out var g)
                ? IntercomGuestAvail.Parse(g) : null,
        };
    }

    /// <summary>
    /// Siri-gated guest mode availability. Null when the policy carries no `guest` entry.
    /// </summary>
    public IntercomGuestAvail? Guest { get; init; }
}
