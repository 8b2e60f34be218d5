using VelreVan.Api;

namespace VelreVan.Board;

/// <summary>
/// Спільний кеш історії табло за ключем (власник + місце): поки запис свіжий
/// (<see cref="WallHistory.CacheMs"/>), повторні запити беруть його замість нового завантаження.
/// </summary>
public sealed class WallHistoryCache
{
    /// <summary>
    /// The shared instance uses the wall clock in Unix milliseconds. Other instances take their own
    /// clock.
    /// </summary>
    public static WallHistoryCache Shared { get; } = new(() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    public WallHistoryCache(Func<long> nowMs) => _nowMs = nowMs;

    private readonly Func<long> _nowMs;
    private readonly Dictionary<string, (long At, BoardHistory History)> _map = new(StringComparer.Ordinal);
    private readonly object _gate = new();

    /// <summary>
    /// A newline joins the two parts so that the owner and location boundary stays distinct, for
    /// example "a\nbc" versus "ab\nc".
    /// </summary>
    public static string Key(string ownerId, string locationId) => ownerId + "\n" + locationId;

    /// <summary>Свіжа історія або null (немає або застаріла).</summary>
    public BoardHistory? Fresh(string key)
    {
        // The comparison is strict, so an entry exactly CacheMs old already counts as stale.
        lock (_gate) return _map.TryGetValue(key, out var c) && _nowMs() - c.At < WallHistory.CacheMs
            ? c.History : null;
    }

    /// <summary>
    /// Свіжа історія з кешу, а якщо її немає — результат <paramref name="fetch"/>, що кладеться
    /// в кеш. <paramref name="force"/> — оминути кеш і завантажити заново.
    /// </summary>
    public async Task<BoardHistory> GetAsync(string key, bool force, Func<Task<BoardHistory>> fetch)
    {
        // The fetch runs outside the lock, so concurrent misses on one key each fetch, and the
        // last one stored wins.
        if (!force && Fresh(key) is { } hit) return hit;
        var h = await fetch().ConfigureAwait(false);
        // The time is taken after the fetch finishes. A failed fetch throws before this point and
        // leaves the cached entry untouched.
        lock (_gate) _map[key] = (_nowMs(), h);
        return h;
    }
}
