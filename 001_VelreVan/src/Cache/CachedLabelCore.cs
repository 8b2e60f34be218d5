/*
 * Defines a keyed store of JSON text with its fetch time, whose Get returns a nullable pair, and a
 * freshness result.
 */
using System.Diagnostics.CodeAnalysis;

namespace VelreVan.Cache;

[ExcludeFromCodeCoverage]
public interface IPhoneCacheStore
{
    (string Json, long FetchedAtMs)? Get(string key);

    void Put(string key, string json, long fetchedAtMs);

    void Delete(string key);

    void Clear();
}

public enum FreshnessKind
{
    Updated,
    CachedCopy,
    Failed,
}
