/*
 * Turns intercom JSON from the backend into immutable records and fills in defaults for missing or
 * mistyped fields. IntercomOverview.Parse passes each object in "devices" to IntercomDevice.Parse,
 * which passes its "intercom" member to IntercomPolicy.Parse. All three read fields through the
 * shared Str and Int helpers.
 */
namespace VelreVan.Intercom;

using System.Text.Json;

/// <summary>Intercom settings (defaults off; bad stored values read as the defaults).</summary>
public sealed record IntercomPolicy(bool Enabled, string? DefaultGuestLang, bool Journal)
{
    /// <summary>
    /// Only a literal JSON true turns a flag on; the string "true", the number 1, or a non-object
    /// element all read as false.
    /// </summary>
    public static IntercomPolicy Parse(JsonElement e) => new(
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("enabled", out var en)
            && en.ValueKind == JsonValueKind.True,
        IntercomDevice.Str(e, "defaultGuestLang"),
        e.ValueKind == JsonValueKind.Object && e.TryGetProperty("journal", out var jr)
            && jr.ValueKind == JsonValueKind.True);
}

/// <summary>One doorbell identity. <see cref="Code"/>/<see cref="Qr"/> carry the pairing data
/// when the backend sends them.</summary>
public sealed record IntercomDevice(
    string DeviceId, string Label, string State, int Epoch, string? Code, string? Qr,
    long CodeExpiresAt, bool Mine, string? Role, bool? Available, string? Reason,
    string? Secret, IReadOnlyList<string> Disclose, IntercomPolicy? Policy)
{
    /// <summary>
    /// This is an exact, case-sensitive match, so any other state string counts as unpaired.
    /// </summary>
    public bool Paired => State is "paired";

    public static IntercomDevice Parse(JsonElement e)
    {
        var disclose = new List<string>();
        if (e.TryGetProperty("disclose", out var d) && d.ValueKind == JsonValueKind.Array)
            foreach (var it in d.EnumerateArray())
            {
                // Entries may be plain strings or objects with a "text" string; for example ["a",
                // {"text":"b"}, "", 3] yields ["a","b"].
                if (it.ValueKind == JsonValueKind.String && it.GetString() is { Length: > 0 } s) disclose.Add(s);
                else if (it.ValueKind == JsonValueKind.Object && Str(it, "text") is { Length: > 0 } t) disclose.Add(t);
            }
        // Missing fields fall back to deviceId "", state "off" and epoch 0. Available stays null
        // unless it is a JSON boolean, which keeps "unknown" apart from false. A present
        // "intercom" of any kind gives a policy; an absent one gives null.
        return new IntercomDevice(
            Str(e, "deviceId") ?? "", Str(e, "label"), Str(e, "state") ?? "off", Int(e, "epoch"),
            Str(e, "code"), Str(e, "qr"),
            e.TryGetProperty("codeExpiresAt", out var ce) && ce.ValueKind == JsonValueKind.Number ? ce.GetInt64() : 0,
            e.TryGetProperty("mine", out var mi) && mi.ValueKind == JsonValueKind.True,
            Str(e, "role"),
            e.TryGetProperty("available", out var av) && av.ValueKind is JsonValueKind.True or JsonValueKind.False
                ? av.GetBoolean() : null,
            Str(e, "reason"), Str(e, "secret"), disclose,
            e.TryGetProperty("intercom", out var p) ? IntercomPolicy.Parse(p) : null);
    }

    /// <summary>
    /// Gives null for a non-object element, a missing key or a non-string value, so callers can
    /// chain ?? for defaults.
    /// </summary>
    internal static string? Str(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.String
            ? v.GetString() : null;
    /// <summary>
    /// Gives 0 when the value is absent, not a number, fractional or outside int32; for example 3.5
    /// and 3000000000 both read as 0.
    /// </summary>
    internal static int Int(JsonElement o, string k) =>
        o.ValueKind == JsonValueKind.Object && o.TryGetProperty(k, out var v) && v.ValueKind == JsonValueKind.Number
        && v.TryGetInt32(out var i) ? i : 0;
}

public sealed record IntercomOverview(bool Available, string? Reason, IntercomPolicy Policy, IReadOnlyList<IntercomDevice> Devices)
{
    public static IntercomOverview Parse(JsonElement e)
    {
        var list = new List<IntercomDevice>();
        // Non-object entries in the array are skipped.
        if (e.TryGetProperty("devices", out var a) && a.ValueKind == JsonValueKind.Array)
            foreach (var it in a.EnumerateArray()) if (it.ValueKind == JsonValueKind.Object) list.Add(IntercomDevice.Parse(it));
        // Unlike a device, a missing "intercom" here gives an all-off policy, so Policy is never
        // null.
        return new IntercomOverview(
            e.TryGetProperty("available", out var av) && av.ValueKind == JsonValueKind.True,
            IntercomDevice.Str(e, "reason"),
            e.TryGetProperty("intercom", out var p) ? IntercomPolicy.Parse(p) : new IntercomPolicy(false, null, false),
            list);
    }
}
