namespace VelreVan.Cache;

public interface IPhoneCacheStore
{
    /// <summary>One value per key — json: the canonical JSON text, format defined by the caller
    /// (<see cref="Api.PhoneCanonicalJson"/>); fetchedAtMs: unix ms.</summary>
    (string Json, long FetchedAtMs)? Get(string key);
    /// <summary>
    /// Replaces any earlier value for the key; implementations above swallow storage failures, so a
    /// Put may silently not persist.
    /// </summary>
    void Put(string key, string json, long fetchedAtMs);
    void Delete(string key);
    /// <summary>Drop every entry (sign-out / host switch).</summary>
    void Clear();
}
