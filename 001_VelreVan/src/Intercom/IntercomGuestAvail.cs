/*
 * Turns a guest-availability JSON object into a record, returning null for non-objects and folding
 * any non-empty reason into the availability flag.
 */
using System.Text.Json;

namespace VelreVan.Intercom;

public sealed record IntercomGuestAvail(bool Enabled, bool Available, string? Reason)
{
    public static IntercomGuestAvail? Parse(JsonElement e)
    {
        if (e.ValueKind != JsonValueKind.Object) return null;
        var r = IntercomDevice.Str(e, "reason");
        string? reason = r is { Length: > 0 } ? r : null;
        bool enabled = e.TryGetProperty("enabled", out var en) && en.ValueKind == JsonValueKind.True;
        bool available = e.TryGetProperty("available", out var av) && av.ValueKind == JsonValueKind.True && reason is null;
        // The reason resolves as none when available, else the sent one, else guest_off when
        // disabled; {enabled:false} gives Available false, Reason guest_off.
        return new IntercomGuestAvail(enabled, available, available ? null : reason ?? (enabled ? null : "guest_off"))
        {
            PosterCodes = IntercomDevice.Int(e, "posterCodes")
        };
    }

    public int PosterCodes { get; init; }
};
