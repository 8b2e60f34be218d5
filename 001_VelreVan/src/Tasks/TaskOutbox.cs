using System.Linq;
using System.Text.Json.Nodes;

namespace VelreVan.Tasks;

/// <summary>
/// Per-account durable queue for case writes. An entry is identified by its key together with the account's
/// <c>sub</c>; a newer submit under the same key replaces the older payload, so a double submit does not stack.
/// Entries are sent in queue order, one at a time.
/// </summary>
public sealed class TaskOutbox
{
    private ITaskOutboxStore _store;

    /// <summary>
    /// A pending write outlives the call that spawned it, while a rejection is news and is dropped sooner:
    /// pending is retained a lot longer than a rejection.
    /// </summary>
    public const long PendingTtlMs = 6 * 24 * 3_600_000L;

    /// <summary>
    /// A rejection is kept for 24 h (86,400,000 ms), while a pending write is kept for 6 days
    /// (518,400,000 ms). Both ages count from the entry's AtMs.
    /// </summary>
    public const long RejectedTtlMs = 24 * 3_600_000L;

    /// <summary>
    /// When the queue holds more than this, the oldest entries are dropped first, whatever their
    /// account or state.
    /// </summary>
    public const int Cap = 100;

    private readonly System.Func<long> _now;

    private readonly object _gate = new object();

    /// <summary>
    /// This list is loaded from the store on first use and then kept. Read and change it only while
    /// holding _gate.
    /// </summary>
    private System.Collections.Generic.List<TaskOutboxEntry>? _items;

    /// <summary>
    /// Each key here is sub + "\n" + key, the same form that FlushAsync looks up.
    /// </summary>
    private readonly System.Collections.Generic.HashSet<string> _inFlight = new System.Collections.Generic.HashSet<string>(System.StringComparer.Ordinal);

    public TaskOutbox(ITaskOutboxStore store, System.Func<long>? now = null)
    {
        _store = store;
        _now = now ?? (System.Func<long>)(() => System.DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
    }

    /// <summary>
    /// The request id is used first. Without one, two create drafts for the same number share one
    /// key, and the newer replaces the older.
    /// </summary>
    public static string CreateKey(CallbackTaskDraft d) => "create:" + (System.String.IsNullOrWhiteSpace(d.RequestId) ? CallbackTaskDraft.NormalizedPhone(d.Phone) ?? d.Phone : d.RequestId);

    /// <summary>
    /// Updates get their own key per operation and item, so that the same action pressed twice does not stack:
    /// the newer payload replaces the older one.
    /// </summary>
    public static string OpKey(string op, string itemId) => op + ":" + itemId;

    public System.Collections.Generic.IReadOnlyList<TaskOutboxEntry> Of(string sub)
    {
        // A copy is returned, so callers can enumerate it without the lock.
        lock (_gate) return Items().Where(e => e.Sub == sub).ToList();
    }

    public bool Submit(string key, string sub, string ownerId, string itemId, JsonObject @case)
    {
        lock (_gate)
        {
            var list = Items();
            // Removing and then appending moves a resubmitted entry to the back of the queue. It
            // also gets a new AtMs, which restarts its TTL.
            list.RemoveAll(e => e.Key == key && e.Sub == sub);
            list.Add(new TaskOutboxEntry(key, sub, ownerId, itemId, @case.ToJsonString(), _now()));
            while (list.Count > Cap)
            {
                list.RemoveAt(0);
            }
            // False means the store failed, but the in-memory change still stands.
            return Persist(list);
        }
    }

    /// <summary>
    /// Queues the entry and marks it as in flight, so that a concurrent flush skips it until <c>Landed</c>
    /// is called; this keeps the same item from being sent twice.
    /// </summary>
    public bool SubmitInFlight(string key, string sub, string ownerId, string itemId, JsonObject @case)
    {
        // The entry is marked before it is queued, so a flush between the two locks cannot pick up
        // the new entry.
        lock (_gate) _inFlight.Add(sub + "\n" + key);
        return Submit(key, sub, ownerId, itemId, @case);
    }

    public void Landed(string key, string sub)
    {
        lock (_gate) _inFlight.Remove(sub + "\n" + key);
    }

    /// <summary>
    /// The server declined: mark the entry as rejected with a reason, and <em>do not</em> retry it forever.
    /// </summary>
    public void MarkRejected(string key, string sub, string code)
    {
        lock (_gate)
        {
            var list = Items();
            // An entry that is already rejected keeps its first code and time.
            var i = list.FindIndex(e => e.Key == key && e.Sub == sub && !e.Rejected);
            if (i < 0) return;
            // AtMs is reset here so the rejected TTL counts from the rejection.
            list[i] = list[i] with { Code = code, AtMs = _now() };
            Persist(list);
        }
    }

    /// <summary>
    /// Exit an account: the queued writes belong only to the account that made them, so all of its entries are dropped.
    /// </summary>
    public void Forget(string sub)
    {
        lock (_gate)
        {
            var list = Items();
            if (list.RemoveAll(e => e.Sub == sub) > 0) Persist(list);
        }
    }

    public void Dismiss(string key, string sub)
    {
        lock (_gate)
        {
            var list = Items();
            if (list.RemoveAll(e => e.Key == key && e.Sub == sub) > 0) Persist(list);
        }
    }

    /// <summary>
    /// Sends the account's pending entries in queue order, skipping those in flight. <c>RetryLater</c> stops the flush
    /// and keeps the order; <c>Ok</c> removes the entry; any other result marks it rejected with its code.
    /// The lock is not held across the network call; an entry removed or replaced meanwhile is left as it is.
    /// </summary>
    public async System.Threading.Tasks.Task<System.Collections.Generic.IReadOnlyList<(TaskOutboxEntry Entry, CallbackCaseResult.Ok Result)>> FlushAsync(
        string sub, System.Func<TaskOutboxEntry, System.Threading.Tasks.Task<CallbackCaseResult>> send)
    {
        System.Collections.Generic.List<TaskOutboxEntry> pending;
        lock (_gate)
        {
            Expire();
            pending = Items().Where(e => e.Sub == sub && !e.Rejected && !_inFlight.Contains(e.Sub + "\n" + e.Key)).ToList();
        }

        var done = new System.Collections.Generic.List<(TaskOutboxEntry, CallbackCaseResult.Ok)>();
        foreach (var e in pending)
        {
            var r = await send(e).ConfigureAwait(false);
            // The later entries stay queued and untouched until the next flush.
            if (r is CallbackCaseResult.RetryLater) break;  // The link is down: we stop, the order is preserved.
            lock (_gate)
            {
                var list = Items();
                // Submit gives a replacing entry a new AtMs, so matching on AtMs avoids settling a
                // newer payload with an answer to the older one.
                var i = list.FindIndex(x => x.Key == e.Key && x.Sub == e.Sub && x.AtMs == e.AtMs);
                if (i < 0) continue;                       // Removed or replaced while on the network — the answer is not needed.
                if (r is CallbackCaseResult.Ok ok)
                {
                    list.RemoveAt(i);
                    done.Add((e, ok));
                }
                else
                {
                    list[i] = e with { Code = CodeOf(r), AtMs = _now() };
                }
                Persist(list);
            }
        }
        return done;
    }

    public static string CodeOf(CallbackCaseResult r) => r switch
    {
        CallbackCaseResult.Held => "case_held",
        CallbackCaseResult.Busy => "case_busy",
        CallbackCaseResult.Closed => "case_closed",
        CallbackCaseResult.Rejected j => j.Code,
        _ => "unknown",
    };

    private void Expire()
    {
        var list = Items();
        var now = _now();
        // Each entry is judged by its own TTL. For example, a rejected entry 25 h old is dropped,
        // while a pending one of that age is kept.
        if (list.RemoveAll(e => now - e.AtMs > (e.Rejected ? RejectedTtlMs : PendingTtlMs)) > 0) Persist(list);
    }

    private System.Collections.Generic.List<TaskOutboxEntry> Items()
    {
        if (_items is not null) return _items;
        // The list is set before loading, so unreadable JSON leaves an empty queue that is not
        // reloaded.
        _items = new();
        try
        {
            var raw = _store.Load();
            if (!System.String.IsNullOrEmpty(raw))
            {
                var parsed = System.Text.Json.JsonSerializer.Deserialize<System.Collections.Generic.List<TaskOutboxEntry>>(raw, Json);
                // Entries missing a key, sub or case are dropped when loaded.
                if (parsed is not null) _items = parsed.Where(e => e.Key is not null && e.Sub is not null && e.Case is not null).ToList();
            }
        }
        catch (System.Text.Json.JsonException) { _items = new(); }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { _items = null; throw; }
        return _items;
    }

    /// The in-memory list stays as it is when the store fails; the return value tells whether it was saved.
    private bool Persist(System.Collections.Generic.List<TaskOutboxEntry> items)
    {
        // Only IO and access errors count as a failed save. Any other exception propagates.
        try { _store.Save(System.Text.Json.JsonSerializer.Serialize(items, Json)); return true; }
        catch (System.Exception ex) when (ex is System.IO.IOException or System.UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Stored entries use camelCase names, so changing this policy stops existing data from
    /// loading.
    /// </summary>
    private static readonly System.Text.Json.JsonSerializerOptions Json = new() { PropertyNamingPolicy = System.Text.Json.JsonNamingPolicy.CamelCase };
}
