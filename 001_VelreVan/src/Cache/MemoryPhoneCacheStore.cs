/*
 * Holds entries in a dictionary and locks on it for every read and write, so concurrent calls
 * never interleave. Put overwrites any existing value for the key.
 */
namespace VelreVan.Cache;

/// <summary>In-process store; nothing survives a restart.</summary>
public sealed class MemoryPhoneCacheStore : IPhoneCacheStore
{
    public (string Json, long FetchedAtMs)? Get(string key)
    {
        lock (_m) return _m.TryGetValue(key, out var entry) ? entry : null;
    }

    public void Put(string key, string json, long fetchedAtMs)
    {
        lock (_m) _m[key] = (json, fetchedAtMs);
    }

    public void Delete(string key)
    {
        lock (_m) _m.Remove(key);
    }

    public void Clear()
    {
        lock (_m) _m.Clear();
    }

    public int Count
    {
        get { lock (_m) return _m.Count; }
    }

    /// <summary>
    /// Ordinal comparison keeps keys that differ only by case as separate entries.
    /// </summary>
    private readonly Dictionary<string, (string Json, long FetchedAtMs)> _m = new(StringComparer.Ordinal);
}
