using System.Text.Json.Nodes;

namespace VelreVan.Offline;

/// <summary>
/// A per-profile rebase intent — what this user wants done to the entity if it's been edited
/// remotely by the time the op applies. Travels with the op, dies with it.
/// One vocabulary, four verbs:
/// <list type="bullet">
/// <item><see cref="OverlayOp.Merge"/> — deep merge of an object value at <see cref="OverlayOp.Path"/>.</item>
/// <item><see cref="OverlayOp.Set"/> — scalar at path; null unsets.</item>
/// <item><see cref="OverlayOp.Upsert"/> — array-of-objects: merge into the matching element or append a new one.</item>
/// <item><see cref="OverlayOp.Remove"/> — array-of-objects: delete elements whose <see cref="OverlayOp.Match"/> fields equal.</item>
/// </list>
/// Plus <see cref="KeepOnReject"/>: a flag telling the caller to keep the intent on rejection
/// rather than dropping it.
/// Pure (no HTTP, no clock): compose → parse is the whole seam.
/// </summary>
public sealed record OutboxOverlay(IReadOnlyList<OverlayOp> Ops, bool KeepOnReject = false)
{
    /// <summary>Null on blank input, invalid JSON, a non-object, or empty ops — "no overlay" and "empty overlay" are the same thing.</summary>
    public static OutboxOverlay? Parse(string? raw)
    {
        if (string.IsNullOrWhiteSpace(raw)) return null;
        // Invalid JSON throws JsonException, caught below. A valid root that is an array or a
        // scalar also yields null.
        try { return JsonNode.Parse(raw) is JsonObject o ? From(o) : null; }
        catch (System.Text.Json.JsonException) { return null; }
    }

    /// <summary>Lenient: drop only malformed ops, keep valid siblings.</summary>
    public static OutboxOverlay? From(JsonObject o)
    {
        var ops = new List<OverlayOp>();
        // A missing or non-array "ops" leaves the list empty. Elements that are not objects, or
        // that OverlayOp.From rejects, are skipped.
        if (o["ops"] is JsonArray arr)
            foreach (var n in arr)
                if (n is JsonObject ob && OverlayOp.From(ob) is { } op) ops.Add(op);
        // An overlay with no surviving ops is null even when keepOnReject is set. Only a JSON
        // boolean true turns the flag on; the string "true" does not.
        return ops.Count == 0 ? null : new OutboxOverlay(ops, o["keepOnReject"] is JsonValue k && k.TryGetValue<bool>(out var kr) && kr);
    }

    /// <summary>Which row keys this overlay touches (distinct, stable order).</summary>
    public IEnumerable<string> Keys => Ops.Select(o => o.Key).Distinct(StringComparer.Ordinal);

    /// <summary>The ops aimed at one key — what <c>OverlayOps.Apply</c> takes.</summary>
    public IEnumerable<OverlayOp> OpsFor(string key) => Ops.Where(o => o.Key == key);

    public string ToJson()
    {
        var o = new JsonObject { ["v"] = 1 };
        // Written only when true. From reads an absent flag as false, so the round trip holds.
        if (KeepOnReject) o["keepOnReject"] = true;
        o["ops"] = new JsonArray(Ops.Select(op => (JsonNode)op.ToJson()).ToArray());
        return o.ToJsonString();
    }
}
