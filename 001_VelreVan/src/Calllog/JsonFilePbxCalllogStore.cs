using System.Security.Cryptography;
using System.Text;

namespace VelreVan.Calllog;

/// <summary>File-based store. File name is a hash of the key: the sub/owner/location ids never
/// hit the filesystem raw.</summary>
public sealed class JsonFilePbxCalllogStore : IPbxCalllogStore
{
    private readonly string _dir;

    public JsonFilePbxCalllogStore(string dir) => _dir = dir;

    /// <summary>
    /// The first 24 hex chars are 96 bits of SHA-256, so the same place always maps to the same
    /// file name.
    /// </summary>
    private string PathOf(PbxCalllogPlace p) =>
        Path.Combine(_dir, Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(p.Key))).ToLowerInvariant()[..24] + ".json");

    public string? Load(PbxCalllogPlace place)
    {
        // A missing or unreadable file reads as null; Decode turns that into an empty book.
        try { var p = PathOf(place); return File.Exists(p) ? File.ReadAllText(p) : null; }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { return null; }
    }

    // Write to a temp file first, then move it over the old book.
    public void Save(PbxCalllogPlace place, string json)
    {
        Directory.CreateDirectory(_dir);
        var p = PathOf(place); var tmp = p + ".tmp";
        // Moving with overwrite swaps in the complete file, so a crash mid-write leaves the old
        // book or a stray .tmp rather than a half-written book.
        File.WriteAllText(tmp, json); File.Move(tmp, p, true);
    }

    /// <summary>Deletes every stored book.</summary>
    public void DeleteAll()
    {
        // This removes the whole directory, including any files in it that this store did not
        // write.
        try { if (Directory.Exists(_dir)) Directory.Delete(_dir, true); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }
}

/// <summary>In-memory store for tests.</summary>
public sealed class MemoryPbxCalllogStore : IPbxCalllogStore
{
    private readonly Dictionary<string, string> _books = new(StringComparer.Ordinal);
    /// <summary>Number of saves so far.</summary>
    public int Saves { get; private set; }
    public string? Load(PbxCalllogPlace place)
    { lock (_books) return _books.GetValueOrDefault(place.Key); }
    /// <summary>
    /// Saves counts every call, including one that rewrites identical JSON.
    /// </summary>
    public void Save(PbxCalllogPlace place, string json) { lock (_books) { _books[place.Key] = json; Saves++; } }
    public void DeleteAll() { lock (_books) _books.Clear(); }
}
