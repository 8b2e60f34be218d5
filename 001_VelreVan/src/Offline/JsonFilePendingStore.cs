using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Threading;

namespace VelreVan.Offline;

/// <summary>
/// <see cref="IPendingStore"/> over a single <c>{"v":2,"next":N,"rows":[…]}</c> JSON file. Ids are monotonic even
/// across rows that left the queue, so a row id keyed in a delivery callback never collides with a later one.
/// </summary>
public sealed class JsonFilePendingStore : IPendingStore
{
    private readonly string path;
    private readonly Lock _gate = new();
    private List<PendingAction>? _rows;
    private long _next = 1;

    public JsonFilePendingStore(string path) => this.path = path;

    public long Add(PendingAction a)
    {
        lock (this._gate)
        {
            var rows = this.Rows();
            var id = this._next++;
            rows.Add(a with { Id = id });
            // The id has already been taken, so _next stays advanced even when the write fails. A
            // failed id is never reused.
            if (!this.Save()) // a background queue's disk can fill while the gateway still answers
            {
                // The row is taken back out of memory, so a later successful Save does not quietly
                // persist an enqueue that the caller was told had failed.
                rows.RemoveAll(r => r.Id == id); // never acknowledge an enqueue that is not durable
                throw new IOException("pending store: write failed");
            }
            return id;
        }
    }

    public IReadOnlyList<PendingAction> List(string sub)
    {
        lock (this._gate) return this.Rows().Where(r => r.Sub == sub).OrderBy(static r => r.Id).ToList(); // aggregate in Id asc
    }

    public void Remove(long id)
    {
        lock (this._gate)
            if (this.Rows().RemoveAll(r => r.Id == id) > 0) this.Save(); // a row already gone is not worth a rewrite
    }

    public void RemovePendingFor(string sub, string kind, string target)
    {
        lock (this._gate)
            if (this.Rows().RemoveAll(r => r.Sub == sub && r.Kind == kind && r.Target == target && r.State == "pending") > 0)
                this.Save();
    }

    public void Update(long id, int attempts, string state, string? error, long nextAttemptAt = 0, string? detail = null)
    {
        lock (this._gate)
        {
            var rows = this.Rows();
            var i = rows.FindIndex(r => r.Id == id);
            if (i < 0) return;
            rows[i] = rows[i] with { Attempts = attempts, State = state, LastError = error, NextAttemptAt = nextAttemptAt, Detail = detail };
            // The Save result is ignored here as well. After a restart the row comes back with its
            // state from before the update.
            this.Save();
        }
    }

    /// <summary>First read parses the file once; every row regardless of state is then kept in memory
    /// (only Remove deletes them).</summary>
    private List<PendingAction> Rows()
    {
        // The file is read once only. Later edits to the file by another writer are never seen.
        if (this._rows is not null) return this._rows;
        this._rows = [];
        try
        {
            if (!File.Exists(this.path)) return this._rows;
            using var doc = JsonDocument.Parse(File.ReadAllText(this.path));
            var root = doc.RootElement;
            // The stored "next" is read first and then raised to the largest row id + 1. Ids stay
            // monotonic even if "next" is missing or too low.
            if (root.TryGetProperty("next", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt64(out var next)) this._next = next;
            if (!root.TryGetProperty("rows", out var r) || r.ValueKind != JsonValueKind.Array) return this._rows;
            foreach (var el in r.EnumerateArray())
            {
                if (el.ValueKind != JsonValueKind.Object) continue;
                var id = el.TryGetProperty("id", out var i) && i.ValueKind == JsonValueKind.Number && i.TryGetInt64(out var v) ? v : 0L;
                // Rows without a positive id are dropped, because 0 is the placeholder id the
                // queue passes to Add.
                if (id <= 0) continue;
                // Rows missing any of the four required strings are skipped one by one instead of
                // failing the whole load.
                if (S(el, "sub") is not { } sub || S(el, "kind") is not { } kind || S(el, "target") is not { } target || S(el, "payload") is not { } payload) continue;
                this._rows.Add(new PendingAction(
                    id,
                    sub, kind, target, payload,
                    el.TryGetProperty("createdAt", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out var ca) ? ca : 0L,
                    el.TryGetProperty("attempts", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var at) ? at : 0,
                    S(el, "state") ?? "pending",
                    S(el, "lastError"),
                    el.TryGetProperty("nextAttemptAt", out var na) && na.ValueKind == JsonValueKind.Number && na.TryGetInt64(out var nav) ? nav : 0L,
                    S(el, "detail")
                ));
                this._next = Math.Max(this._next, id + 1);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or JsonException)
        {
            // Corrupt or unreadable file — start empty, do not poison. The corrupt bytes stay on disk until the
            // next Save() replaces them.
        }
        return this._rows;
    }

    private bool Save()
    {
        var doc = new JsonObject
        {
            ["v"] = 2,
            ["next"] = this._next,
            ["rows"] = new JsonArray(this._rows!.Select(static r => (JsonNode)new JsonObject
            {
                ["id"] = r.Id, ["sub"] = r.Sub, ["kind"] = r.Kind, ["target"] = r.Target, ["payload"] = r.Payload,
                ["createdAt"] = r.CreatedAt, ["attempts"] = r.Attempts, ["state"] = r.State, ["lastError"] = r.LastError,
                ["nextAttemptAt"] = r.NextAttemptAt, ["detail"] = r.Detail,
            }).ToArray()),
        };
        try
        {
            // The null-forgiving operator assumes the path has a directory part. A bare root path
            // would give null here.
            Directory.CreateDirectory(Path.GetDirectoryName(this.path)!);
            var tmp = this.path + ".tmp";
            // The JSON is written to a sibling temp file and then moved over the real file. A
            // crash mid-write leaves the old file whole.
            File.WriteAllText(tmp, doc.ToJsonString());
            File.Move(tmp, this.path, overwrite: true);
            return true;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return false; } // keep in-memory truth; do not crash the call flow
    }

    private static string? S(JsonElement o, string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
