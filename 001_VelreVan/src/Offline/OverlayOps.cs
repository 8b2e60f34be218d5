using System.Text.Json.Nodes;

namespace VelreVan.Offline;

/// <summary>
/// Rebase algebra: apply an entity's <see cref="OutboxOverlay"/> ops to its banked current copy.
/// Pure (no store, no clock, no HTTP).
/// </summary>
public static class OverlayOps
{
    /// <param name="base">Banked row value (JSON object), or null if not banked.</param>
    /// <param name="ops">The ops to apply, in order.</param>
    /// <returns>A new object with the ops applied. With a null <paramref name="base"/>, ops are skipped
    /// until one carries <see cref="OverlayOp.Create"/>, which starts an empty object; null if none does.</returns>
    public static JsonObject? Apply(JsonObject? @base, IEnumerable<OverlayOp> ops)
    {
        var doc = @base?.DeepClone() as JsonObject;

        foreach (var op in ops)
        {
            if (doc is null)
            {
                // Ops before the first Create are dropped. Once a document exists, later ops apply
                // whether or not they carry Create.
                if (!op.Create) continue;
                doc = new JsonObject();
            }
            ApplyOne(doc, op);
        }
        return doc;
    }

    private static void ApplyOne(JsonObject doc, OverlayOp op)
    {
        switch (op.Op)
        {
            case OverlayOp.Merge:
                // The path is created even when Value is not an object, which leaves an empty
                // object behind.
                if (ObjectAt(doc, op.Path, create: true) is { } m && op.Value is JsonObject mv)
                    DeepMerge(m, mv);
                break;

            case OverlayOp.Set:
                // An empty path would name the root, which Set never replaces.
                if (op.Path.Count == 0) break;
                if (ObjectAt(doc, op.Path.Take(op.Path.Count - 1), create: true) is not { } parent) break;
                var k = op.Path[^1];
                if (op.Value is null) parent.Remove(k);
                else parent[k] = op.Value.DeepClone();
                break;

            case OverlayOp.Upsert:
                if (ArrayAt(doc, op.Path, create: true) is not { } arr) break;
                foreach (var e in arr)
                    if (e is JsonObject eo && op.Matches(eo))
                    {
                        if (op.Value is JsonObject uv) DeepMerge(eo, uv);   // match found: merge into it
                        // Only the first matching element is merged. With a null Match, that is
                        // the first object element.
                        return;
                    }
                var fresh = new JsonObject();
                // Match fields seed the new element so that a later upsert with the same Match
                // finds it. Value may overwrite them.
                foreach (var (mk, mval) in op.Match ?? new JsonObject()) fresh[mk] = mval?.DeepClone();
                if (op.Value is JsonObject value) DeepMerge(fresh, value);
                // Only the exact string "start" prepends; any other At appends.
                if (op.At == "start") arr.Insert(0, fresh); else arr.Add(fresh);
                break;

            case OverlayOp.Remove:
                if (ArrayAt(doc, op.Path, create: false) is not { } rarr) break;
                // The loop walks backwards so RemoveAt does not shift elements not yet visited.
                // Every match is removed.
                for (int i = rarr.Count - 1; i >= 0; i--)
                    if (rarr[i] is JsonObject ro && op.Matches(ro)) rarr.RemoveAt(i);
                break;
        }
    }


    // ---- path resolution over the generic tree ----

    /// <summary>Object at <paramref name="path"/>, materializing empty objects along the way when <paramref name="create"/> — null if a step is missing and creation is off.</summary>
    private static JsonObject? ObjectAt(JsonObject doc, IEnumerable<string> path, bool create)
    {
        var cur = doc;
        foreach (var seg in path)
        {
            // With create on, a non-object value at this segment is replaced by an empty object.
            if (cur[seg] is JsonObject obj) { cur = obj; continue; }
            if (!create) return null;
            var next = new JsonObject();
            cur[seg] = next;
            cur = next;
        }
        return cur;
    }

    /// <summary>Array whose parent is at <paramref name="path"/> minus last, its own key = last — null if any step refuses.</summary>
    private static JsonArray? ArrayAt(JsonObject doc, IReadOnlyList<string> path, bool create)
    {
        if (path.Count == 0) return null;
        if (ObjectAt(doc, path.Take(path.Count - 1), create) is not { } parent) return null;
        if (parent[path[^1]] is JsonArray arr) return arr;
        if (!create) return null;
        var fresh = new JsonArray();
        parent[path[^1]] = fresh;
        return fresh;
    }

    /// <summary>Shallow fold, but recurse on object values so unknown nested props survive (clone before attaching — the merge must not share subtrees between its two inputs).</summary>
    private static void DeepMerge(JsonObject into, JsonObject from)
    {
        foreach (var (k, v) in from)
        {
            // Arrays, scalars and null replace the target whole. A null sets null rather than
            // removing the key.
            if (v is JsonObject vo && into[k] is JsonObject io) DeepMerge(io, vo);
            else into[k] = v?.DeepClone();
        }
    }
}
