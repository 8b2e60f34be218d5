/*
 * Freshness outcomes of a cached read: updated, cached copy or failed.
 */
namespace VelreVan.Cache;

public enum FreshnessKind
{
    Updated,
    CachedCopy,
    Failed,
}
