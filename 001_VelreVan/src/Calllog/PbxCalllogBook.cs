using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Calllog;

/// <summary>Identifies one persisted book. Sub is the account subject, OwnerId the PBX user id,
/// LocationId its site.</summary>
public sealed record PbxCalllogPlace(string Sub, string OwnerId, string LocationId)
{
    /// <summary>
    /// The plain "|" join is ambiguous if an id contains "|": ("a|b","c","d") and ("a","b|c","d")
    /// give the same key.
    /// </summary>
    public string Key => Sub + "|" + OwnerId + "|" + LocationId;
}

/// <summary>One persisted book: the rows plus the sync state needed to keep it current.</summary>
public sealed class PbxCalllogBook
{
    /// <summary>
    /// Ordinal keys: call ids that differ only by case or culture rules stay separate rows.
    /// </summary>
    public Dictionary<string, PbxCalllogRow> Rows { get; } = new(StringComparer.Ordinal);

    /// <summary>The sync state stored together with the rows.</summary>
    public PbxCalllogState State { get; set; } = new("", 0, false, null, 14);

    /// <summary>Newest first; start-time ties break by call id.</summary>
    public List<PbxCalllogRow> Ordered(int limit = int.MaxValue) => Rows.Values
        .OrderByDescending(r => r.StartedAtMs)
        .ThenByDescending(r => r.CallId, StringComparer.Ordinal)
        .Take(limit)
        .ToList();

    /// <summary>Merge a delta: each row replaces any earlier row with the same call id.</summary>
    public void Put(IEnumerable<PbxCalllogRow> rows)
    {
        // Last write wins within one delta too, so a duplicated call id keeps its final
        // occurrence.
        foreach (var row in rows) Rows[row.CallId] = row;
    }

    /// <summary>Keep the newest <paramref name="keep"/> rows.</summary>
    public void Prune(int keep)
    {
        // Zero or negative keep still proceeds and removes every row, because Skip treats it as
        // zero.
        if (Rows.Count <= keep) return;
        // ToList materializes the victims before removal so the dictionary is not mutated while
        // Ordered's source is being read.
        foreach (var row in Ordered(int.MaxValue).Skip(keep).ToList()) Rows.Remove(row.CallId);
    }

    /// <summary>Finds a row by its call id, or else the first row that is a transfer of it.</summary>
    public PbxCalllogRow Find(string callId) => Rows.TryGetValue(callId, out var row)
        ? row : Rows.Values.FirstOrDefault(x => x.TransferOf == callId);

    /// <summary>Envelope v1: state + rows in one JSON object, version first.</summary>
    public string Encode() => new JsonObject
    {
        ["v"] = 1,
        ["state"] = new JsonObject
        {
            ["cursor"] = State.Cursor,
            ["syncedAt"] = State.SyncedAt,
            ["truncated"] = State.Truncated,
            ["extensions"] = new JsonArray(State.Extensions?.Select(x => (JsonNode)JsonValue.Create(x)).ToArray() ?? Array.Empty<JsonNode>()),
            ["windowDays"] = State.WindowDays
        },
        ["rows"] = new JsonArray(Ordered().Select(r => (JsonNode)new JsonObject
        {
            // Rows are written newest first, so decoding them in file order rebuilds the same
            // dictionary content.
            ["callId"] = r.CallId,
            ["startedAtMs"] = r.StartedAtMs,
            ["transferOf"] = r.TransferOf,
            ["receivedAt"] = r.ReceivedAt,
            ["json"] = r.Json
        }).ToArray())
    }.ToJsonString();

    /// <summary>Tolerates damage: an unreadable entry is discarded and refetched next sync.
    /// Anything that is not a JSON object decodes to an empty book.</summary>
    public static PbxCalllogBook Decode(string? raw)
    {
        // Every early exit returns this fresh book with default state: empty cursor, syncedAt 0,
        // windowDays 14.
        var book = new PbxCalllogBook();
        if (string.IsNullOrWhiteSpace(raw)) return book;
        try
        {
            // Parsing the whole document up front means malformed JSON throws here and the catch
            // turns it into an empty book.
            using var doc = JsonDocument.Parse(raw);
            var root = doc.RootElement;
            // Arrays, strings or numbers at the root are treated as no data rather than as an
            // error.
            if (root.ValueKind != JsonValueKind.Object) return book;
            if (root.TryGetProperty("state", out var s) && s.ValueKind == JsonValueKind.Object)
            {
                // Each field falls back on its own: a bad syncedAt becomes 0 and a zero or
                // negative windowDays becomes 14, while the rest are kept.
                book.State = new PbxCalllogState(
                    St(s, "cursor") ?? "",
                    s.TryGetProperty("syncedAt", out var at) && at.ValueKind == JsonValueKind.Number && at.TryGetInt64(out var ai) ? ai : 0,
                    s.TryGetProperty("truncated", out var tr) && tr.ValueKind == JsonValueKind.True,
                    s.TryGetProperty("extensions", out var ex) && ex.ValueKind == JsonValueKind.Array
                        ? ex.EnumerateArray().Where(e => e.ValueKind == JsonValueKind.String).Select(e => e.GetString()!).ToList()
                        : [],
                    s.TryGetProperty("windowDays", out var wd) && wd.ValueKind == JsonValueKind.Number && wd.TryGetInt32(out var wdi) && wdi > 0
                        ? wdi : 14);
            }
            // A row without a string callId or json is dropped; a missing startedAtMs or
            // receivedAt reads as 0, which sorts the row last.
            if (root.TryGetProperty("rows", out var a) && a.ValueKind == JsonValueKind.Array)
                foreach (var o in a.EnumerateArray())
                {
                    if (o.ValueKind != JsonValueKind.Object) continue;
                    var id = St(o, "callId"); if (id is null) continue;
                    var j = St(o, "json"); if (j is null) continue;
                    book.Rows[id] = new PbxCalllogRow(id,
                        o.TryGetProperty("startedAtMs", out var m) && m.ValueKind == JsonValueKind.Number && m.TryGetInt64(out var mi) ? mi : 0,
                        St(o, "transferOf"), j,
                        o.TryGetProperty("receivedAt", out var ra) && ra.ValueKind == JsonValueKind.Number && ra.TryGetInt64(out var rai) ? rai : 0);
                }
        }
        catch (JsonException) { return new PbxCalllogBook(); }
        // A duplicate callId in the file keeps the later entry.
        return book;
    }

    /// <summary>
    /// Only real JSON strings count; a number or null under the key yields null.
    /// </summary>
    private static string? St(JsonElement o, string k) =>
        o.TryGetProperty(k, out var e) && e.ValueKind == JsonValueKind.String ? e.GetString() : null;
}
