/*
 * Builds the intercom overview from a JSON object by parsing each device, the policy, an optional
 * enable offer and the knocks; absent parts get defaults or null.
 */
using System.Text.Json;

namespace VelreVan.Intercom;

public sealed record IntercomOverview(bool Available, string? Reason, IntercomPolicy Policy, IReadOnlyList<IntercomDevice> Devices)
{
    public IntercomEnableOffer? Enable { get; init; }

    public static IntercomOverview Parse(JsonElement e)
    {
        var devices = new List<IntercomDevice>();
        if (e.TryGetProperty("devices", out var arr) && arr.ValueKind == JsonValueKind.Array)
        {
            // Array entries that are not objects are skipped rather than passed to the device
            // parser.
            foreach (var d in arr.EnumerateArray())
                if (d.ValueKind == JsonValueKind.Object) devices.Add(IntercomDevice.Parse(d));
        }
        // Policy falls back to a fixed default when there is no intercom key; Enable is parsed
        // whenever its key exists, and Knocks only when it is an array.
        return new IntercomOverview(
            Available: e.TryGetProperty("available", out var av) && av.ValueKind == JsonValueKind.True,
            Reason: IntercomDevice.Str(e, "reason"),
            Policy: e.TryGetProperty("intercom", out var po)
                ? IntercomPolicy.Parse(po)
                : new IntercomPolicy(false, null, false, "auto", true, "near", "normal"),
            Devices: devices)
        {
            Enable = e.TryGetProperty("enable", out var en) ? IntercomEnableOffer.Parse(en) : null,
            Knocks = e.TryGetProperty("knocks", out var kn) && kn.ValueKind == JsonValueKind.Array ? IntercomKnockInfo.ParseList(e, "knocks") : null
        };
    }

    public IReadOnlyList<IntercomKnockInfo>? Knocks { get; init; }
}
