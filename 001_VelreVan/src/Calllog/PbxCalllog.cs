/*
 * Keeps one call-log book per place and saves it as JSON. PbxCalllogPlace builds the lookup key.
 * PbxCalllogBook holds the sync state plus rows keyed by callId, and Encode and Decode turn it
 * into and out of a versioned JSON document. The two stores save that text under the place key,
 * and on load they fall back to the brandless legacy key. Decode is lenient: missing, mistyped or
 * unparsable input gives default values or an empty book.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VelreVan.Calllog;

/// <summary>
/// Bir çağrı-kaydı defterinin yeri: kullanıcı, sahip, konum ve isteğe bağlı marka.
/// </summary>
public sealed record PbxCalllogPlace(string Sub, string OwnerId, string LocationId, string? Brand = null)
{
    /// <summary>
    /// A brand appears in the key only when it is non-empty, so Brand "x" with Sub "s", OwnerId
    /// "o", LocationId "l" gives "x|s|o|l". Brand null or "" both give "s|o|l", which is the same
    /// key as the legacy place.
    /// </summary>
    public string Key =>
        Brand is { Length: > 0 } b ? $"{b}|{Sub}|{OwnerId}|{LocationId}" : $"{Sub}|{OwnerId}|{LocationId}";

    /// <summary>Markasız eski yer — okumada geri dönüş olarak aranır.</summary>
    public PbxCalllogPlace Legacy => this with { Brand = null };
}

/// <summary>Bir yerin çağrı-kaydı defteri: eşitleme durumu ve callId'ye göre satırlar.</summary>
public sealed class PbxCalllogBook
{
    /// <summary>
    /// These defaults match the fallbacks in Decode, including 14 window days.
    /// </summary>
    public PbxCalllogState State { get; set; } = new("", 0, false, null, 14);

    /// <summary>
    /// Keys compare ordinally, so callIds that differ only in letter case are kept as separate
    /// rows.
    /// </summary>
    public Dictionary<string, PbxCalllogRow> Rows { get; } = new(StringComparer.Ordinal);

    /// <summary>Başlangıç zamanına göre en yeniden eskiye, en fazla <paramref name="limit"/> satır.</summary>
    public List<PbxCalllogRow> Ordered(int limit = int.MaxValue) => Rows.Values
        .OrderByDescending(r => r.StartedAtMs)
        .ThenByDescending(r => r.CallId, StringComparer.Ordinal)
        .Take(limit)
        .ToList();

    /// <summary>Satırları callId'ye göre ekler; aynı callId'li satır yenisiyle değiştirilir.</summary>
    public void Put(IEnumerable<PbxCalllogRow> rows)
    {
        foreach (var r in rows)
        {
            // If a batch holds the same callId twice, the later row wins.
            Rows[r.CallId] = r;
        }
    }

    /// <summary>En yeni <paramref name="keep"/> satır dışındakileri siler.</summary>
    public void Prune(int keep)
    {
        // When keep is at least the row count, nothing is removed.
        if (Rows.Count <= keep) { return; }
        // This uses the same ordering as Ordered, so rows with equal StartedAtMs are ranked by
        // callId descending. ToList copies the sequence before any removal, because removing from
        // the dictionary while enumerating Values would throw.
        foreach (var gone in Rows.Values
                     .OrderByDescending(r => r.StartedAtMs)
                     .ThenByDescending(r => r.CallId, StringComparer.Ordinal)
                     .Skip(keep)
                     .ToList())
        {
            Rows.Remove(gone.CallId);
        }
    }

    /// <summary>callId'ye göre satır; yoksa bu çağrıyı aktaran satır.</summary>
    public PbxCalllogRow? Find(string callId)
    {
        // The fallback scans every row for a matching TransferOf. If several rows match, the one
        // returned depends on dictionary enumeration order.
        return Rows.TryGetValue(callId, out var own)
            ? own
            : Rows.Values.FirstOrDefault(x => x.TransferOf == callId);
    }

    /// <summary>
    /// Writes format "v" 1 with rows newest first. Null extensions are written as an empty array,
    /// and a null TransferOf becomes JSON null.
    /// </summary>
    public string Encode()
    {
        var s = State;
        var o = new JsonObject
        {
            ["v"] = 1,
            ["state"] = new JsonObject
            {
                ["cursor"] = s.Cursor,
                ["syncedAt"] = s.SyncedAt,
                ["truncated"] = s.Truncated,
                ["extensions"] = new JsonArray((s.Extensions ?? Array.Empty<string>()).Select(x => (JsonNode)JsonValue.Create(x)!).ToArray()),
                ["windowDays"] = s.WindowDays,
            },
            ["rows"] = new JsonArray(Ordered().Select(r => (JsonNode)new JsonObject
            {
                ["callId"] = r.CallId,
                ["startedAtMs"] = r.StartedAtMs,
                ["transferOf"] = r.TransferOf,
                ["receivedAt"] = r.ReceivedAt,
                ["json"] = r.Json,
            }).ToArray()),
        };
        return o.ToJsonString();
    }

    public static PbxCalllogBook Decode(string? raw)
    {
        var book = new PbxCalllogBook();
        // Null, empty or whitespace input yields a fresh book with default state.
        if (string.IsNullOrWhiteSpace(raw)) { return book; }
        try
        {
            using var doc = System.Text.Json.JsonDocument.Parse(raw);
            var root = doc.RootElement;
            if (root.ValueKind != System.Text.Json.JsonValueKind.Object) { return book; }
            // Each state field falls back on its own. A missing cursor becomes "", a syncedAt that
            // is not an int64 becomes 0, and truncated is set only by a literal true. Non-string
            // extension entries are dropped, and a windowDays of 0 or below becomes 14. The "v"
            // field is never read.
            if (root.TryGetProperty("state", out var st) && st.ValueKind == System.Text.Json.JsonValueKind.Object)
            {
                book.State = new PbxCalllogState(
                    St(st, "cursor") ?? "",
                    st.TryGetProperty("syncedAt", out var syn) && syn.TryGetInt64(out var s) ? s : 0,
                    st.TryGetProperty("truncated", out var tr) && tr.ValueKind == System.Text.Json.JsonValueKind.True,
                    st.TryGetProperty("extensions", out var ext) && ext.ValueKind == System.Text.Json.JsonValueKind.Array
                        ? ext.EnumerateArray().Where(e => e.ValueKind == System.Text.Json.JsonValueKind.String).Select(e => e.GetString()!).ToList()
                        : new List<string>(),
                    st.TryGetProperty("windowDays", out var wd) && wd.TryGetInt32(out var w) && w > 0 ? w : 14);
            }
            if (root.TryGetProperty("rows", out var rows) && rows.ValueKind == System.Text.Json.JsonValueKind.Array)
            {
                foreach (var r in rows.EnumerateArray())
                {
                    if (r.ValueKind != System.Text.Json.JsonValueKind.Object) { continue; }
                    var id = St(r, "callId");
                    var json = St(r, "json");
                    // Rows without a string callId or json are skipped. If a callId appears twice,
                    // the later entry replaces the earlier one.
                    if (id is null || json is null) { continue; }
                    book.Rows[id] = new PbxCalllogRow(
                        id,
                        r.TryGetProperty("startedAtMs", out var m) && m.TryGetInt64(out var ms) ? ms : 0,
                        St(r, "transferOf"),
                        json,
                        r.TryGetProperty("receivedAt", out var a) && a.TryGetInt64(out var at) ? at : 0);
                }
            }
        }
        catch (System.Text.Json.JsonException)
        {
            // A parse failure throws away anything already read, so the caller gets an empty book
            // rather than a partial one.
            return new PbxCalllogBook();
        }
        return book;
    }

    /// <summary>
    /// Returns null for a missing or non-string value, so a numeric callId counts as absent.
    /// </summary>
    private static string? St(System.Text.Json.JsonElement o, string k) =>
        o.TryGetProperty(k, out var v) && v.ValueKind == System.Text.Json.JsonValueKind.String ? v.GetString() : null;
}

/// <summary>Yerel çağrı-kaydı defteri deposu.</summary>
public interface IPbxCalllogStore
{
    /// <summary><paramref name="place"/> için kayıt; yoksa markasız eski yerdeki kayıt.</summary>
    string? Load(PbxCalllogPlace place);

    /// <summary><paramref name="place"/> için kaydı yazar.</summary>
    void Save(PbxCalllogPlace place, string json);

    /// <summary>Bütün kayıtları siler.</summary>
    void DeleteAll();
}

public sealed class JsonFilePbxCalllogStore : IPbxCalllogStore
{
    private readonly string _dir;

    public JsonFilePbxCalllogStore(string dir) => _dir = dir;

    /// <summary>
    /// The file name is the first 24 hex characters of the SHA-256 of the place key, lowercased,
    /// plus ".json". This means the directory's file names never reveal the key text.
    /// </summary>
    private string PathOf(PbxCalllogPlace p) =>
        System.IO.Path.Combine(_dir,
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.Key)))[..24].ToLowerInvariant() + ".json");

    /// <inheritdoc />
    public string? Load(PbxCalllogPlace place)
    {
        try
        {
            var p = PathOf(place);
            if (System.IO.File.Exists(p))
            {
                return System.IO.File.ReadAllText(p);
            }
            // The legacy file is checked only when Brand is non-null, and only if no file exists
            // for the branded key.
            var legacy = place.Brand is null ? null : PathOf(place.Legacy);
            return legacy is not null && System.IO.File.Exists(legacy)
                ? System.IO.File.ReadAllText(legacy)
                : null;
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // Read errors are reported the same way as a missing file. Decode then turns that null
            // into a fresh book.
            return null;
        }
    }

    /// <inheritdoc />
    public void Save(PbxCalllogPlace place, string json)
    {
        // Creating the directory here lets Save work again after DeleteAll has removed it.
        System.IO.Directory.CreateDirectory(_dir);
        var p = PathOf(place);
        var tmp = p + ".tmp";
        // The text is written to a side file first and then moved over the target. An interrupted
        // write therefore leaves the previous book in place instead of a truncated one. Unlike
        // Load, Save lets IO errors propagate.
        System.IO.File.WriteAllText(tmp, json);
        System.IO.File.Move(tmp, p, overwrite: true);
    }

    /// <inheritdoc />
    public void DeleteAll()
    {
        try
        {
            if (System.IO.Directory.Exists(_dir))
            {
                // Removes every book at once along with the directory itself. Delete errors are
                // swallowed.
                System.IO.Directory.Delete(_dir, recursive: true);
            }
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>Deterministik test-dublörü.</summary>
public sealed class MemoryPbxCalllogStore : IPbxCalllogStore
{
    private readonly System.Collections.Generic.Dictionary<string, string> _books =
        new(StringComparer.Ordinal);

    public int Saves { get; private set; }

    /// <inheritdoc />
    public string? Load(PbxCalllogPlace place)
    {
        // Lookup follows the same two steps as the file store, but uses Key directly instead of a
        // hash. The dictionary itself serves as the lock.
        lock (_books) { return _books.GetValueOrDefault(place.Key) ?? (place.Brand is null ? null : _books.GetValueOrDefault(place.Legacy.Key)); }
    }

    /// <inheritdoc />
    public void Save(PbxCalllogPlace place, string json)
    {
        // Saves counts every Save call, including overwrites of the same key.
        lock (_books) { _books[place.Key] = json; Saves++; }
    }

    /// <inheritdoc />
    public void DeleteAll()
    {
        lock (_books) { _books.Clear(); }
    }
}
