using System.Text.Json.Nodes;

namespace VelreVan.Offline;

/// <summary>
/// One rebase intent: <see cref="Key"/> names the row; <see cref="Op"/> says WHAT to do to it,
/// not what the whole row was meant to become — the server has intervened since the write, so
/// whole-value replay would clobber.
/// <see cref="Path"/> is JSON-path segments into the entity (<c>["tags"]</c>, <c>["_files","brain.md","summary"]</c>).
/// Array elements are identified by <see cref="Match"/>. Only <see cref="Set"/> interprets a null <see cref="Value"/> (unset).
/// </summary>
public sealed record OverlayOp(
    string Key,
    string Op,
    IReadOnlyList<string> Path,
    JsonObject? Match = null,
    JsonNode? Value = null,
    string? At = null,
    bool Create = false)
{
    public const string Merge = "merge", Set = "set", Upsert = "upsert", Remove = "remove";

    public static OverlayOp? From(JsonObject o)
    {
        // Verbs are compared case-sensitively. An empty key or an unknown verb drops the op.
        if (o["key"] is not JsonValue kv || !kv.TryGetValue<string>(out var key) || key.Length == 0) return null;
        if (o["op"] is not JsonValue ov || !ov.TryGetValue<string>(out var op)
            || op != Merge && op != Set && op != Upsert && op != Remove) return null;
        // A missing path means the entity root. Non-string segments become their JSON text, so 3
        // becomes "3".
        var path = o["path"] is JsonArray arr
            ? arr.Select(Text).ToList()
            : new List<string>();
        // Nodes are cloned because a JsonNode can have only one parent. A match that is not an
        // object becomes null and so matches anything.
        return new OverlayOp(key, op, path,
            o["match"]?.DeepClone() as JsonObject,
            o["value"]?.DeepClone(),
            o["at"] is JsonValue av && av.TryGetValue<string>(out var a) && a.Length > 0 ? a : null,
            o["create"] is JsonValue cv && cv.TryGetValue<bool>(out var c) && c);
    }

    public JsonObject ToJson()
    {
        var o = new JsonObject
        {
            ["key"] = Key,
            ["op"] = Op,
            ["path"] = new JsonArray(Path.Select(s => (JsonNode)JsonValue.Create(s)!).ToArray()),
        };
        if (Match is not null) o["match"] = Match.DeepClone();
        // Other verbs omit a null value, and From reads absent and null alike.
        if (Op == Set || Value is not null) o["value"] = Value?.DeepClone();   // explicit null = intended unset
        if (At is not null) o["at"] = At;
        if (Create) o["create"] = true;
        return o;
    }

    /// <summary>Does <paramref name="o"/> carry every (key, value) of <see cref="Match"/> (null match ⇒ matches anything)?</summary>
    public bool Matches(JsonObject o) => (Match ?? new()).All(m => o[m.Key] is { } v && m.Value is not null && Text(v) == Text(m.Value));

    /// <summary>
    /// Strings compare by content and other values by JSON text, so the string "2" and the number 2
    /// both give "2" and match.
    /// </summary>
    internal static string Text(JsonNode? n) =>
        n is JsonValue jv && jv.TryGetValue<string>(out var s) ? s : n?.ToJsonString() ?? "";
}
