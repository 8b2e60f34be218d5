using System.Collections.Generic;
using System.Text.Json;

namespace VelreVan.Intercom;

// Display record for one live knock, parsed from a remote payload.
public sealed record IntercomKnockInfo(
  string Id, string CodeId, string Label,
  string? Lang, long CreatedAt, long ExpiresAt
) {
  // Null for anything that is not a usable knock: a payload that is not an
  // object, or one missing the id or the expiry.
  public static IntercomKnockInfo? Parse(JsonElement e) {
    // A missing or unreadable expiry reads as 0 and is rejected here; createdAt may stay 0.
    if (e.ValueKind != JsonValueKind.Object) return null;
    string? id = IntercomDevice.Str(e, "id");
    long expiresAt = Long(e, "expiresAt");
    if (string.IsNullOrEmpty(id) || expiresAt <= 0) return null;
    return new IntercomKnockInfo(
      id,
      IntercomDevice.Str(e, "codeId") ?? "",
      IntercomDevice.Str(e, "label") ?? "",
      IntercomDevice.Str(e, "lang") is { Length: > 0 } lang ? lang : null,
      Long(e, "createdAt"),
      expiresAt);
  }

  // A dashboard's `knocks` array; a knock without an expiry is dropped.
  public static IReadOnlyList<IntercomKnockInfo> ParseList(JsonElement parent, string field = "knocks") {
    if (parent.ValueKind != JsonValueKind.Object ||
        !parent.TryGetProperty(field, out JsonElement arr) ||
        arr.ValueKind != JsonValueKind.Array) return [];
    var list = new List<IntercomKnockInfo>();
    foreach (JsonElement e in arr.EnumerateArray()) {
      // Rejected entries are skipped, so the list can be shorter than the array.
      if (Parse(e) is { } k) list.Add(k);
    }
    return list;
  }

  /// <summary>
  /// Yields 0 when the field is absent, not a number, fractional like 1.5, or beyond Int64; callers
  /// treat 0 as unset.
  /// </summary>
  internal static long Long(JsonElement o, string k) {
    return o.ValueKind == JsonValueKind.Object &&
           o.TryGetProperty(k, out JsonElement v) &&
           v.ValueKind == JsonValueKind.Number &&
           v.TryGetInt64(out long n) ? n : 0;
  }
}
