namespace VelreVan.Cache;

public interface IPhoneCacheStore
{
    /// <summary>(envelope JSON, fetchedAtMs) or null on a miss.</summary>
    (string Json, long FetchedAtMs)? Get(string key);
    /// <summary>
    /// fetchedAtMs is stored with the JSON and returned by Get.
    /// </summary>
    void Put(string key, string json, long fetchedAtMs);
    void Delete(string key);
    void Clear();
}
