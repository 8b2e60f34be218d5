/*
 * Reads a call link out of a JSON response. Of requires an object response with an object-valued
 * "link" and passes that to Parse, which reads each field through FromCallCheck.Str and tolerates
 * a missing disclose list or epoch.
 */
using System.Text.Json;

namespace VelreVan.Intercom;

/// <summary>
/// GET /v1/phone/call-link 返回的一条关联（可能早已失效）。
/// 找不到由 <see cref="Of"/> 返回 null。
/// </summary>
public sealed record FromCallLink(
    string LinkId, string State, string? Mine, string? Need,
    string? StandDeviceId, int Epoch, IReadOnlyList<string> Disclose)
{
    /// <summary>
    /// Needs both the "paired" state and a stand device id; either one alone reads as unpaired.
    /// </summary>
    public bool Paired => State == "paired" && StandDeviceId is not null;

    public static FromCallLink? Of(JsonElement response)
    {
        if (response.ValueKind != JsonValueKind.Object
            || !response.TryGetProperty("link", out var l)
            || l.ValueKind != JsonValueKind.Object) return null;
        return Parse(l);
    }

    public static FromCallLink Parse(JsonElement l)
    {
        var disclose = new List<string>();
        // Entries may be non-empty strings or items whose "text" FromCallCheck.Str returns.
        // Anything else is skipped, and a missing or non-array disclose leaves the list empty.
        if (l.TryGetProperty("disclose", out var d) && d.ValueKind == JsonValueKind.Array)
            foreach (var it in d.EnumerateArray())
            {
                if (it.ValueKind == JsonValueKind.String)
                {
                    var v = it.GetString();
                    if (!string.IsNullOrEmpty(v))
                    {
                        disclose.Add(v!);
                        continue;
                    }
                }
                if (FromCallCheck.Str(it, "text") is { } v2) disclose.Add(v2);
            }
        // An absent or non-numeric epoch, or one that is not an Int32 such as 3.5 or a value
        // beyond int range, falls back to 0.
        var epoch = l.TryGetProperty("epoch", out var e) && e.ValueKind == JsonValueKind.Number && e.TryGetInt32(out var n) ? n : 0;
        return new FromCallLink(
            FromCallCheck.Str(l, "linkId")!, FromCallCheck.Str(l, "state") ?? "",
            FromCallCheck.Str(l, "mine"), FromCallCheck.Str(l, "need"),
            FromCallCheck.Str(l, "standDeviceId"), epoch, disclose);
    }
}
