using System.Runtime.CompilerServices;
using System.Text.Json;

namespace VelreVan.Intercom;

/// <summary>A frame the server pushed on one location's guest channel. A
/// value, not a decision: the reducer decides what it does to the card. The
/// knock's authenticated sender never reaches the phone (<see
/// cref="IntercomKnockInfo"/>) - the wire never carries who sent it.
/// </summary>
public sealed record IntercomKnockFrame(
    string LocationId,
    IntercomKnockInfo? Knock,      // non-null only for icom.knock
    string? ClosedId,              // non-null only for icom.knock.closed
    string? Reason,                // why the knock closed
    string? ByLabel                // who accepted it, when the server names them
)
{
    /// <summary>Parse one guest-channel frame. Anything unrecognizable - a
    /// future frame, a malformed one - is rejected so the reader ignores it.
    /// The label arrives already sanitized by the server; the phone puts it
    /// in the notification as data, never as markup.
    /// </summary>
    public static IntercomKnockFrame? Parse(JsonElement m)
    {
        // TryGetProperty throws on a non-object element, so arrays, strings and nulls are rejected
        // here before any lookup.
        if (m.ValueKind != JsonValueKind.Object)
        {
            return null;
        }

        // A missing location id does not reject the frame; it becomes the empty string.
        var locationId = IntercomDevice.Str(m, "locationId") ?? "";
        switch (IntercomDevice.Str(m, "t"))
        {
            case "icom.knock":
                if (!m.TryGetProperty("knock", out var k))
                {
                    return null;
                }
                // A knock payload that fails to parse drops the whole frame, so no half-built
                // knock reaches the reducer.
                var info = IntercomKnockInfo.Parse(k);
                return info is null ? null : new(locationId, info, null, null, null);
            case "icom.knock.closed":
                var closedId = IntercomDevice.Str(m, "knockId");
                // A close with no id, or an empty one, is dropped.
                if (closedId is not { Length: > 0 })
                {
                    return null;
                }
                string? byLabel = null;
                if (m.TryGetProperty("by", out var by))
                {
                    // A whitespace-only label counts as no label.
                    var l = IntercomDevice.Str(by, "label")?.Trim();
                    if (l is { Length: > 0 })
                    {
                        byLabel = l;
                    }
                }
                // A missing reason arrives as the empty string, never null.
                return new(locationId, null, closedId, IntercomDevice.Str(m, "reason") ?? "", byLabel);
            default:
                return null;
        }
    }
}
