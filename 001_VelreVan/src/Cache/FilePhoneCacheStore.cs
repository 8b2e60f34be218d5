/*
 * Persists each cache entry as its own JSON file holding the key, the fetch time and the payload
 * text. Reads check that the stored key matches, so two keys sharing a filename read as a miss
 * rather than as each other's data. Missing files, bad JSON and I/O or permission errors all come
 * back as a miss, and failed writes or deletes are silently dropped.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json.Nodes;

namespace VelreVan.Cache;

/// <summary>One JSON file per cache key: each key maps to a fixed hashed filename under <paramref name="dir"/>.</summary>
public sealed class FilePhoneCacheStore(string dir) : IPhoneCacheStore
{
    /// <summary>
    /// The filename is the first 24 hex digits (96 bits) of the SHA-256 of the key's UTF-8 bytes,
    /// lowercased.
    /// </summary>
    private string PathOf(string key) =>
        Path.Combine(dir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(key)))[..24].ToLowerInvariant() + ".json");

    public (string Json, long FetchedAtMs)? Get(string key)
    {
        try
        {
            var p = PathOf(key);
            if (!File.Exists(p)) return null;
            using var doc = System.Text.Json.JsonDocument.Parse(File.ReadAllText(p));
            var r = doc.RootElement;
            if (r.ValueKind != System.Text.Json.JsonValueKind.Object
                || !r.TryGetProperty("key", out var k) || k.GetString() != key
                || !r.TryGetProperty("json", out var j) || j.ValueKind != System.Text.Json.JsonValueKind.String) return null;
            // A missing or non-integer "at" reads as 0, which makes the entry look as old as
            // possible.
            return (j.GetString()!, r.TryGetProperty("at", out var at) && at.TryGetInt64(out var ms) ? ms : 0L);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or System.Text.Json.JsonException)
        {
            return null;
        }
    }

    public void Put(string key, string json, long fetchedAtMs)
    {
        try
        {
            Directory.CreateDirectory(dir);
            var p = PathOf(key);
            // Writing a temp file and then moving it over the target means a reader never sees a
            // half-written entry.
            var tmp = p + ".tmp";
            File.WriteAllText(tmp, new JsonObject { ["key"] = key, ["at"] = fetchedAtMs, ["json"] = json }.ToJsonString());
            File.Move(tmp, p, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public void Delete(string key)
    {
        try { File.Delete(PathOf(key)); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    public void Clear()
    {
        // This removes the whole directory; the next Put recreates it.
        try { if (Directory.Exists(dir)) Directory.Delete(dir, recursive: true); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}
