using VelreVan.Offline;
using System.Text.Json;

namespace VelreVan.Cache;

/// <summary>
/// Stale-while-revalidate over an <see cref="IPhoneCacheStore"/> (keys: <see cref="PhoneCache"/>).
/// <see cref="GetAsync{T}"/> peeks the store first: a cached value only matters if the fetch then fails — fetch
/// success always wins over what's stored; on failure the cached value is returned marked
/// <c>FromCache</c> with the error attached, and the store is left alone (a network/PBX-down response is not a
/// sign the data is bad). A cached value that no longer parses is deleted and treated as a plain miss.
///
/// Personal data (the caller's own calls, their private phonebook) additionally never outlives
/// <c>PersonalMaxAgeMs</c>: past that, the copy is discarded and the fetch's own offline result stands — a phone
/// that comes back months later must not render last quarter's log.
/// The non-blocking edge: WatchAsync keeps showing the cached copy while refreshing.
/// </summary>
public sealed class PhoneCache(IPhoneCacheStore store, Func<long>? now = null, Func<PaScope, bool>? copyAllowed = null)
{
    private readonly Func<long> _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());

    /// <summary>Personal data (the caller's own calls, their private phonebook) may not outlive this: past it
    /// the cached copy is discarded and the fetch error stands (month-old data must not masquerade as a log).</summary>
    public const long PersonalMaxAgeMs = 30L * 24 * 60 * 60 * 1000;

    /// <summary>Reference data (directory etc.) that serves stale while a revalidation runs.</summary>
    public const long ReferenceRefreshMs = 6L * 60 * 60 * 1000;

    /// <summary>
    /// Only the prefix before the first colon decides; a key with no colon is judged by its whole
    /// text.
    /// </summary>
    public static bool Personal(string key) => key.Split(':')[0] is "pbx" or "ncard" or "callbacks";
    /// <summary>The caller's PA-scoping class of a cache key: the caller's own log and anything unlisted is
    /// Data, other call history is Privileged, extension, queue and connection data is Phone.</summary>
    public static PaScope ScopeOf(string key) => key.Split(':')[0] switch
    {
        "pbx" => key.StartsWith("pbx:mine:", StringComparison.Ordinal) ? PaScope.Data : PaScope.Privileged,
        "ext" or "queues" or "conn" => PaScope.Phone,
        _ => PaScope.Data,
    };
    /// <summary>The host's veto for this key's class (default: allow). Lets a host stop PBX-sourced history
    /// from becoming the caller's own stale copy.</summary>
    public bool CopyAllowed(string key) => copyAllowed?.Invoke(ScopeOf(key)) ?? true;

    /// <summary>
    /// Key prefixes drive Personal and ScopeOf, so a new key builder must pick its prefix with both
    /// in mind.
    /// </summary>
    public static string DirectoryKey(string owner, string loc) => $"dir:{owner}:{loc}";
    public static string LogKey(string scope, string owner, string loc) => $"pbx:{scope}:{owner}:{loc}";
    public static string QueuesKey(string owner, string loc) => $"queues:{owner}:{loc}";
    public static string ExtensionKey(string owner, string loc) => $"ext:{owner}:{loc}";
    public static string CallbacksKey(string owner, string loc) => $"callbacks:{owner}:{loc}";
    public static string ConnectionsKey(string owner, string loc) => $"conn:{owner}:{loc}";
    /// <summary>
    /// Number cards carry the "ncard" prefix and so expire like other personal data.
    /// </summary>
    public static string NumberCardKey(string owner, string loc, string digits) => $"ncard:{owner}:{loc}:{digits}";
    /// <summary>A number's caller card (the CRM counterparty the office screens and the save dialog share).</summary>
    public static string CallerCardKey(string owner, string loc, string digits) => $"card:{owner}:{loc}:{digits}";

    /// <summary>Stale-while-revalidate onto an observer: the cached copy (canonical JSON at a timestamp) is
    /// published immediately via onCopy (Refreshing); the fetch then runs. A fresh success stores the
    /// canonical form and returns normally; a failure returns the cached copy marked FromCache+Error.</summary>
    public async Task<Cached<T>> WatchAsync<T>(string key, Func<Task<(T Value, string CanonicalJson)>> fetch, Func<JsonElement, T> parse, Action<Cached<T>>? onCopy = null, long refreshAfterMs = 0)
        where T : class
    {
        var copy = Peek(key, parse);
        if (copy is { } held)
        {
            // With refreshAfterMs 6h (ReferenceRefreshMs), a copy stored 2h ago is fresh and skips
            // the fetch; at 0 every call fetches.
            var fresh = refreshAfterMs > 0 && _now() - held.FetchedAtMs < refreshAfterMs;
            var shown = new Cached<T>(held.Value, held.FetchedAtMs, FromCache: true, Refreshing: !fresh);
            // The copy is published before any request, so an observer renders at once even if the
            // fetch later hangs.
            onCopy?.Invoke(shown);
            // Reference data inside its refresh window: serve it without a request.
            if (fresh) return shown;
        }
        try
        {
            // The canonical JSON is ignored here because Shared already stored it; the object is
            // cast back since the in-flight map holds values untyped.
            var (value, _) = await Shared(key, fetch).ConfigureAwait(false);
            return new Cached<T>((T)value, _now(), FromCache: false);
        }
        catch (Api.PhoneApiException e) when (e.Status == 403)
        {
            // Revoked authorization: drop the cached snapshot so nothing else serves it.
            store.Delete(key);
            // No fallback to the copy already handed to onCopy: callers must act on Forbidden, not
            // keep showing the earlier copy.
            return new Cached<T>(null, Error: e);
        }
        catch (Api.PhoneApiException e)
        {
            // Reuses the copy peeked before the fetch rather than re-reading the store, so a copy
            // that expired during a long fetch can still be returned.
            return copy is { } c ? new Cached<T>(c.Value, c.FetchedAtMs, FromCache: true, Error: e) : new Cached<T>(null, Error: e);
        }
    }

    /// <summary>Concurrent callers of the same key ride one in-flight request.</summary>
    private Task<(object V, string C)> Shared<T>(string key, Func<Task<(T Value, string CanonicalJson)>> fetch)
        where T : class
    {
        TaskCompletionSource<(object V, string C)> tcs;
        lock (_inflight)
        {
            // A second caller for the same key gets the first caller's task, even if its own fetch
            // delegate or T differs.
            if (_inflight.TryGetValue(key, out var open)) return open;
            // Continuations run asynchronously so awaiting callers do not resume inside Run while
            // it still finishes up.
            tcs = new TaskCompletionSource<(object V, string C)>(TaskCreationOptions.RunContinuationsAsynchronously);
            _inflight[key] = tcs.Task;
        }
        // Run is started without awaiting; its outcome reaches callers only through tcs, which it
        // always completes.
        _ = Run();
        return tcs.Task;

        async Task Run()
        {
            try
            {
                var (value, json) = await fetch().ConfigureAwait(false);
                // Stored before the map entry is dropped, so a caller arriving right after sees
                // the stored copy rather than launching a new fetch first.
                store.Put(key, json, _now());
                Drop();
                tcs.SetResult((value, json));
            }
            catch (Exception e)
            {
                // Dropped on failure too, so the next call retries instead of replaying a failed
                // task.
                Drop();
                tcs.SetException(e);
            }
        }
        void Drop() { lock (_inflight) _inflight.Remove(key); }
    }
    private readonly Dictionary<string, Task<(object V, string C)>> _inflight = new(StringComparer.Ordinal);

    /// <summary>One fetch, three outcomes: success stores and returns; a *definitive authorization answer*
    /// (403) drops the now-forbidden cached copy and reports it to the caller; a *recoverable* failure
    /// (transport, timeout, 5xx) serves the last good cache.</summary>
    public async Task<Cached<T>> GetAsync<T>(string key, Func<Task<(T Value, string CanonicalJson)>> fetch, Func<JsonElement, T> parse)
        where T : class
    {
        try
        {
            // Unlike WatchAsync, calls here are not shared: concurrent GetAsync calls on one key
            // each fetch.
            var (value, json) = await fetch().ConfigureAwait(false);
            var at = _now();
            store.Put(key, json, at);
            return new Cached<T>(value, at, FromCache: false);
        }
        catch (Api.PhoneApiException e)
        {
            // Only 403 clears the copy; any other PhoneApiException, including 401, falls back to
            // the cache.
            if (e.Status == 403)
            {
                store.Delete(key);                       // the cache must not outlive the authorization
                return new Cached<T>(null, Error: e);
            }
            // Peek runs after the failure, so the age limit and the host veto are applied at the
            // time of the error.
            var cached = Peek(key, parse);
            return cached is { } c ? new Cached<T>(c.Value, c.FetchedAtMs, FromCache: true, Error: e) : new Cached<T>(null, Error: e);
        }
    }

    public (T Value, long FetchedAtMs)? Peek<T>(string key, Func<JsonElement, T> parse) where T : class
    {
        // When the host vetoes this key's scope, the stored copy is ignored but not deleted.
        var raw = CopyAllowed(key) ? store.Get(key) : null;
        // Example: with the 30-day limit, a personal copy stored 31 days ago is deleted here and
        // returns null.
        if (raw is not ({ } json, var at)) return null;
        // Past its maximum life, personal data is discarded, not served: a copy from weeks ago must not come
        // back dressed as the caller's recent log. (Expiry only on personal keys; reference data is refreshed,
        // not expired.)
        if (Personal(key) && _now() - at > PersonalMaxAgeMs) { store.Delete(key); return null; }
        try
        {
            using var doc = JsonDocument.Parse(json);
            return (parse(doc.RootElement), at);
        }
        catch (Exception e) when (e is JsonException or InvalidOperationException or FormatException)
        {
            // Only parse errors delete; a parse delegate throwing anything else propagates to the
            // caller.
            store.Delete(key);   // format changed since it was written — a miss, not an error
            return null;
        }
    }

    /// <summary>The stored JSON text under the key as it is, unparsed; null on a miss or when the host vetoes the key's scope.</summary>
    public string? PeekRaw(string key) => CopyAllowed(key) ? store.Get(key)?.Json : null;

    /// <summary>Stores raw JSON under the key, stamped with the current time.</summary>
    public void Put(string key, string raw) => store.Put(key, raw, _now());

    public void Forget(string key) => store.Delete(key);
    public void Clear() => store.Clear();
}
