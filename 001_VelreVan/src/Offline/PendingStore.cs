/*
 * Two stores of queued actions: one kept only in a list, one mirrored to a JSON file. Both give
 * each added row a number from a counter that only grows and return a sub's rows ordered by id as
 * a fresh list. Every step is guarded by a lock, so the queue can call them from any thread. The
 * file store reads the file once, on first use, and then rewrites the whole file after each
 * change.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Offline;

public sealed class MemoryPendingStore : IPendingStore
{
    /// <summary>
    /// The list doubles as the lock object; List hands out a copy, so callers can iterate after the
    /// lock is released.
    /// </summary>
    private readonly List<PendingAction> _rows = [];
    private long _next = 1;

    public long Add(PendingAction a)
    {
        long id;
        // The id is taken and the counter advanced inside the lock, so two concurrent Adds never
        // share an id; the incoming Id is always replaced.
        lock (_rows) _rows.Add(a with { Id = id = _next++ });
        return id;
    }

    public IReadOnlyList<PendingAction> List(string sub) { lock (_rows) return _rows.Where(r => r.Sub == sub).OrderBy(r => r.Id).ToList(); }

    public void Remove(long id) { lock (_rows) _rows.RemoveAll(r => r.Id == id); }

    public void RemovePendingFor(string? sub, string kind, string target)
    {
        // Only rows still in state "pending" go; rejected rows with the same kind and target stay.
        lock (_rows) _rows.RemoveAll(r => r.Sub == sub && r.Kind == kind && r.Target == target && r.State == "pending");
    }

    public void Update(long id, int attempts, string state, string? error, long nextAttemptAt = 0, string? detail = null)
    {
        lock (_rows)
        {
            var i = _rows.FindIndex(r => r.Id == id);
            // An unknown id is ignored; nextAttemptAt and detail fall back to 0 and null when the
            // caller omits them.
            if (i >= 0) _rows[i] = _rows[i] with { Attempts = attempts, State = state, LastError = error, NextAttemptAt = nextAttemptAt, Detail = detail };
        }
    }
}

/// Устройство без базы: один файл рядом с настройками. Читается в память при первом обращении, каждое изменение — весь файл через .tmp: записи с местом считанны в первый вечер у машины (число, срок записи), повторяться не могут — потеря всего ради записи было бы хуже потери одной: команда не стоит голоса.
public sealed class JsonFilePendingStore(string path) : IPendingStore
{
    /// <summary>
    /// One lock covers the rows, the counter and the file write, so a snapshot on disk always
    /// matches one consistent state.
    /// </summary>
    private readonly Lock _gate = new();
    /// <summary>
    /// Null until the first Rows call; after that the memory copy is authoritative and the file is
    /// only written, never read again.
    /// </summary>
    private List<PendingAction>? _rows;
    private long _next = 1;

    public long Add(PendingAction a)
    {
        lock (_gate)
        {
            var rows = Rows();
            // The counter advances even when the save below fails, so that id is never handed out
            // again: with _next at 5 and a failed write, the next Add gets 6.
            var id = _next++;
            rows.Add(a with { Id = id });
            // без записи на диск команду не предлагают: её ещё могут поставить отказанной ветка рабочего цикла не ждёт записи снимка
            if (!Save()) { rows.RemoveAll(r => r.Id == id); throw new IOException("pending store: write failed"); }
            return id;
        }
    }

    public IReadOnlyList<PendingAction> List(string sub) { lock (_gate) return Rows().Where(r => r.Sub == sub).OrderBy(r => r.Id).ToList(); }

    public void Remove(long id)
    {
        lock (_gate)
            if (Rows().RemoveAll(r => r.Id == id) > 0) Save();
    }

    public void RemovePendingFor(string? sub, string kind, string target)
    {
        lock (_gate)
            if (Rows().RemoveAll(r => r.Sub == sub && r.Kind == kind && r.Target == target && r.State == "pending") > 0) Save();
    }

    public void Update(long id, int attempts, string state, string? error, long nextAttemptAt = 0, string? detail = null)
    {
        lock (_gate)
        {
            var rows = Rows();
            var i = rows.FindIndex(r => r.Id == id);
            // No matching row means no rewrite of the file.
            if (i < 0) return;
            rows[i] = rows[i] with { Attempts = attempts, State = state, LastError = error, NextAttemptAt = nextAttemptAt, Detail = detail };
            Save();
        }
    }

    private List<PendingAction> Rows()
    {
        if (_rows is not null) return _rows;
        // Assigned before reading, so a missing or unreadable file still leaves an empty list and
        // is not read again on later calls.
        _rows = [];
        try
        {
            if (!File.Exists(path)) return _rows;
            using var doc = JsonDocument.Parse(File.ReadAllText(path));
            var root = doc.RootElement;
            if (root.TryGetProperty("next", out var n) && n.ValueKind == JsonValueKind.Number && n.TryGetInt64(out var next)) _next = next;
            // строка в числовое и пустое поле не рушит устройство, как одна порча уже не роняет утреннюю смену; новое поле — null, старый файл читается как прежде
            if (root.TryGetProperty("rows", out var arr) && arr.ValueKind == JsonValueKind.Array)
                foreach (var o in arr.EnumerateArray())
                    if (o.ValueKind == JsonValueKind.Object
                        && (o.TryGetProperty("id", out var id) && id.ValueKind == JsonValueKind.Number && id.TryGetInt64(out var idv) ? idv : 0) is > 0 and var idKey
                        && S(o, "sub") is { } sub && S(o, "kind") is { } kind && S(o, "target") is { } target && S(o, "payload") is { } payload)
                    {
                        // Absent or non-numeric counters become 0 and an absent state becomes
                        // "pending"; rows without a positive id or without string sub, kind,
                        // target and payload are skipped.
                        _rows.Add(new(idKey, sub, kind, target, payload,
                            o.TryGetProperty("createdAt", out var c) && c.ValueKind == JsonValueKind.Number && c.TryGetInt64(out var cv) ? cv : 0,
                            o.TryGetProperty("attempts", out var a) && a.ValueKind == JsonValueKind.Number && a.TryGetInt32(out var av) ? av : 0,
                            S(o, "state") ?? "pending", S(o, "lastError"),
                            o.TryGetProperty("nextAttemptAt", out var nx) && nx.ValueKind == JsonValueKind.Number && nx.TryGetInt64(out var nxv) ? nxv : 0,
                            S(o, "detail"), S(o, "overlay")));
                        // Keeps new ids above every loaded one even when "next" is missing or
                        // stale: "next": 5 with a row of id 7 gives 8.
                        _next = Math.Max(_next, idKey + 1);
                    }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or JsonException) { }
        // битый файл — пустая очередь, как не даёт порча утреннего обхода рухнуть целиком
        return _rows;
    }

    private bool Save()
    {
        // The whole queue is serialized on every change; Rows reads "next" and "rows" and does not
        // look at "v".
        var doc = new JsonObject
        {
            ["v"] = 2,
            ["next"] = _next,
            ["rows"] = new JsonArray(_rows!.Select(r => (JsonNode)new JsonObject
            {
                ["id"] = r.Id, ["sub"] = r.Sub, ["kind"] = r.Kind, ["target"] = r.Target, ["payload"] = r.Payload,
                ["createdAt"] = r.CreatedAt, ["attempts"] = r.Attempts, ["state"] = r.State, ["lastError"] = r.LastError,
                ["nextAttemptAt"] = r.NextAttemptAt, ["detail"] = r.Detail, ["overlay"] = r.Overlay,
            }).ToArray()),
        };
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            var tmp = path + ".tmp";
            // The real file is replaced only after the full text sits in the .tmp sibling, so a
            // failed write leaves the previous file as it was.
            File.WriteAllText(tmp, doc.ToJsonString());
            File.Move(tmp, path, overwrite: true);
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return false; } // память верна, пока живо устройство
    }

    /// <summary>
    /// Yields text only for a JSON string value; null, numbers or an absent key give null.
    /// </summary>
    private static string? S(JsonElement o, string k) => o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
