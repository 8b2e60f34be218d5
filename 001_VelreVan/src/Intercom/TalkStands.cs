/*
 * Turns a stands JSON object into TalkStands with one TalkStand per entry that has a deviceId,
 * plus an optional IntercomPolicy. Flags go through TalkRoster.Bool, so anything but a literal
 * true reads as false.
 */
using System.Text.Json;

namespace VelreVan.Intercom;

// What this station's stands offer, and how it may use them.
public sealed record TalkStands(bool Available, string? Reason, bool CanHost,
    IReadOnlyList<TalkStand> Stands, IntercomPolicy? Policy = null)
{
    public static TalkStands Parse(JsonElement e)
    {
        var stands = new List<TalkStand>();
        if (e.TryGetProperty("stands", out var sa) && sa.ValueKind == JsonValueKind.Array)
            foreach (var s in sa.EnumerateArray())
            {
                var dev = IntercomDevice.Str(s, "deviceId");
                // Stands without a non-empty deviceId are dropped.
                if (dev is not { Length: > 0 }) continue;
                // A missing state defaults to "pairing".
                stands.Add(new TalkStand(dev, IntercomDevice.Str(s, "label"),
                    IntercomDevice.Str(s, "hostExt"),
                    IntercomDevice.Str(s, "hostLabel"),
                    TalkRoster.Bool(s, "busy"), TalkRoster.Bool(s, "mine"),
                    TalkRoster.Bool(s, "host"),
                    IntercomDevice.Str(s, "state") ?? "pairing")
                {
                    Open = TalkRoster.Bool(s, "open"),
                    Own = TalkRoster.Bool(s, "own"),
                    Online = s.TryGetProperty("online", out var o)
                        && o.ValueKind is JsonValueKind.True or JsonValueKind.False
                        ? o.GetBoolean() : null,
                    BusyBy = s.TryGetProperty("busyBy", out var bb)
                        ? IntercomDevice.Str(bb, "label") : null,
                });
            }
        // The policy is parsed only when intercom is an object; otherwise it stays null, as in
        // None.
        return new TalkStands(TalkRoster.Bool(e, "available"),
            IntercomDevice.Str(e, "reason"), TalkRoster.Bool(e, "canHost"), stands,
            e.TryGetProperty("intercom", out var p) && p.ValueKind == JsonValueKind.Object
                ? IntercomPolicy.Parse(p) : null);
    }

    /// <summary>
    /// The empty result: unavailable, cannot host, no stands and no policy.
    /// </summary>
    public static readonly TalkStands None = new(false, null, false, []);
}

// One stand. Online is absent when it was not reported.
public sealed record TalkStand(string DeviceId, string? Label, string? HostExt,
    string? HostLabel, bool Busy, bool Mine, bool Host, string State)
{
    public bool Open { get; init; }
    public bool Own { get; init; }
    /// <summary>
    /// Null when the reply had no online field or it was not a boolean, so unknown can be told
    /// apart from offline.
    /// </summary>
    public bool? Online { get; init; }
    /// <summary>
    /// Taken from the label of the busyBy value; null when busyBy is absent.
    /// </summary>
    public string? BusyBy { get; init; }
}
