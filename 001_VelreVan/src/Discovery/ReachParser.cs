/*
 * Turns a raw JSON reply into a ReachReply, returning null for the whole reply when the text is
 * blank or malformed JSON, the root is not an object, the contour differs from the expected one,
 * or rows is missing or not an array. Invalid rows and brandErrors entries are skipped one by one
 * instead of failing the reply. Brands are trimmed and lowercased before validation, so
 * "Shop.Example " is kept as "shop.example".
 */
using System.Text.Json;
using System.Text.RegularExpressions;

namespace VelreVan.Discovery;

public static partial class ReachParser
{
    /// <summary>
    /// Owner ids are checked without trimming, so one with a surrounding space is dropped.
    /// </summary>
    [GeneratedRegex("^[A-Za-z0-9_-]{1,128}$")]
    private static partial Regex IdRe();
    [GeneratedRegex("^[a-z0-9.-]{3,64}$")]
    private static partial Regex DomainRe();

    public static ReachReply? Parse(string raw, string expectedContour)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        try
        {
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != JsonValueKind.Object) return null;
            // Contract-inverse (mobilka): контур кэша равен запрошенному —
            // разнобой ⇒ ответ не наш (подмена кэша/сбой сборки), как Vote и
            // MembershipPayload. Контур — масштаб качества, не только выборка.
            if (Str(root, "contour") != expectedContour) return null; // ответ не наш — contour obligation
            // An empty rows array is accepted and yields a reply with no rows.
            if (!root.TryGetProperty("rows", out var rowsEl) || rowsEl.ValueKind != JsonValueKind.Array) return null;

            var rows = new List<ReachRow>();
            foreach (var r in rowsEl.EnumerateArray())
            {
                if (r.ValueKind != JsonValueKind.Object) continue;
                var brand = Str(r, "brand")?.Trim().ToLowerInvariant();
                var ownerId = Str(r, "ownerId");
                if (brand is null || !DomainRe().IsMatch(brand)) continue;
                if (ownerId is null || !IdRe().IsMatch(ownerId)) continue;
                // Places becomes null when absent, not a number, outside int32, fractional or
                // negative; for example -1 gives null and 3 gives 3.
                int? places = r.TryGetProperty("places", out var pe) && pe.ValueKind == JsonValueKind.Number && pe.TryGetInt32(out var p) && p >= 0 ? p : null;
                rows.Add(new ReachRow(
                    Brand: brand, OwnerId: ownerId,
                    OwnerName: Str(r, "ownerName")?.Trim() is { Length: > 0 } on ? on : null,
                    Role: Str(r, "role")?.Trim() is { Length: > 0 } rl ? rl : null,
                    Primary: Bool(r, "primary"), Own: Bool(r, "own"), Places: places));
            }

            var errors = new Dictionary<string, string>(StringComparer.Ordinal);
            if (root.TryGetProperty("brandErrors", out var beEl) && beEl.ValueKind == JsonValueKind.Array)
                foreach (var e in beEl.EnumerateArray())
                {
                    if (e.ValueKind != JsonValueKind.Object) continue;
                    var b = Str(e, "brand")?.Trim().ToLowerInvariant();
                    if (b is null || !DomainRe().IsMatch(b)) continue;
                    // A repeated brand keeps the last entry's code, and a missing or empty code
                    // becomes "storage_unavailable".
                    errors[b] = Str(e, "code") is { Length: > 0 } c ? c : "storage_unavailable";
                }

            return new ReachReply(expectedContour, rows, errors);
        }
        catch (JsonException) { return null; }
    }

    /// <summary>
    /// Non-string values read as null, so a numeric ownerId drops the row.
    /// </summary>
    private static string? Str(JsonElement o, string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
    /// <summary>
    /// Only a JSON true counts; the string "true" or a missing key gives false.
    /// </summary>
    private static bool Bool(JsonElement o, string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.True;
}
