using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace VelreVan.Offline;

/// <summary>One value per audit axis. Unknown axis → null.</summary>
public sealed record PaAxes(string Sip, string Media, string Cloud, string PbxData, string Push, string Grant, string Registration)
{
    public string? Of(string axis) => axis switch
    {
        "sip" => Sip, "media" => Media, "cloud" => Cloud,
        "pbxData" => PbxData, "push" => Push, "grant" => Grant, "registration" => Registration,
        _ => null,
    };
}

/// <summary>
/// The offline-first work queue. At most one pending row per action and target; a failed background submit stays
/// queued for a later retry. Crash-safety is delegated to <see cref="IPendingStore"/> — this type adds the lifecycle
/// and the backoff schedule.
/// </summary>
public sealed class OfflineQueue
{
    /// <summary>Backoff ladder.</summary>
    public static readonly long[] BackoffMs = [5_000L, 30_000L, 120_000L, 600_000L];

    /// <summary>Resolves the runtime-injected <c>send</c> so an endpoint's queue can be constructed after its own send function.</summary>
    public delegate OfflineQueue Factory(Func<PendingAction, Task<SendOutcome>> send);

    private readonly IPendingStore store;
    private readonly Func<PendingAction, Task<SendOutcome>> send;
    private readonly Func<long> _now;
    private readonly Func<double> _jitter;
    // One gate for every mutation of the store — a concurrent Enqueue and FlushCoreAsync would interleave their
    // read-modify-write and resurrect a removed/rejected row on the next load.
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly SemaphoreSlim _flush = new(1, 1);

    public OfflineQueue(IPendingStore store, Func<PendingAction, Task<SendOutcome>> send, Func<long>? now = null, Func<double>? jitter = null)
    {
        this.store = store;
        this.send = send;
        this._now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        this._jitter = jitter ?? Random.Shared.NextDouble;
    }

    /// <summary>Raised after the store changed — the endpoint's background-pending indicator subscribes.</summary>
    public event Action? Changed;
    /// <summary>A pending row was delivered to the server. Not raised for rejected rows.</summary>
    public event Action<PendingAction>? Delivered;
    /// <summary>A pending row was rejected by the server.</summary>
    public event Action<PendingAction>? RejectedRow;

    public IReadOnlyList<PendingAction> Of(string? sub) => sub is null ? [] : store.List(sub);

    /// <summary>attempts ∈ [1..#ladder], jitter ∈ [−20%,+20%].</summary>
    public long Backoff(int attempts)
    {
        // Attempts below 1 use the first step and attempts past the ladder stay on the last one,
        // so attempts 0, 1 and 9 give 5 s, 5 s and 600 s before jitter.
        var i = Math.Clamp(attempts - 1, 0, BackoffMs.Length - 1);
        // The jitter value is clamped to [0,1], so the factor stays in [0.8,1.2]. For example,
        // attempt 2 with jitter 0.5 gives 30 000 × 1.0 = 30 000 ms, and jitter 1 gives 36 000 ms.
        return (long)(BackoffMs[i] * (0.8 + 0.4 * Math.Clamp(_jitter(), 0, 1)));
    }

    /// <summary>Earliest <c>NextAttemptAt</c> among deliverable rows — the auto-retry ticker's schedule.</summary>
    public long? NextDueAt(string sub) => Of(sub).Where(a => !a.Rejected).Select(static a => (long?)a.NextAttemptAt).Min();

    /// <summary>Record one intended action as a pending row, optionally replacing any pending row for the same action and target.</summary>
    public async Task<long?> EnqueueAsync(string sub, string kind, string target, string payload, bool replace = true)
    {
        await this._lock.WaitAsync().ConfigureAwait(false);
        long id;
        try
        {
            if (replace)
                // Only a pending row is replaced; a rejected row stays until it is dismissed or retried.
                this.store.RemovePendingFor(sub, kind, target);
            id = this.store.Add(new PendingAction(0, sub, kind, target, payload, this._now(), 0, "pending", null, 0, null));
        }
        catch (IOException) { return null; }
        catch (UnauthorizedAccessException) { return null; }
        finally { this._lock.Release(); }
        this.Changed?.Invoke();
        return id;
    }

    /// <summary>
    /// The browser-facing call. An older deliverable row for the same target → drain the queue in order and report
    /// this row's state. Otherwise → one direct attempt of the new row.
    /// </summary>
    public async Task<SendOutcome> SubmitAsync(string sub, string kind, string target, string payload)
    {
        // A row that could not be recorded means no durable enqueue happened — send directly instead
        // (compensation is then best-effort, as before the queue existed).
        var enq = await this.EnqueueAsync(sub, kind, target, payload).ConfigureAwait(false);
        long added;
        if (enq is null)
            try { return await this.send(new PendingAction(0, sub, kind, target, payload, this._now(), 0, "pending", null, 0, null)).ConfigureAwait(false); }
            catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException) { return SendOutcome.Of(e); }
        added = enq.Value;
        // An older deliverable row for the same target is still waiting → drain in order rather than sending this
        // row ahead of it.
        var sameTargetWaiting = this.store.List(sub).Any(a => a.Id < added && a.Target == target && !a.Rejected);
        if (sameTargetWaiting)
        {
            await this.FlushAsync(sub).ConfigureAwait(false);
            // A null row here means the flush delivered this row and removed it, so Ok is
            // reported.
            var mine = this.store.List(sub).FirstOrDefault(a => a.Id == added);
            return mine switch
            {
                null => SendOutcome.Ok,
                { Rejected: false } => new SendOutcome.RetryLater(mine.LastError ?? "queued"),
                _ => new SendOutcome.Rejected(mine.LastError ?? "", mine.Detail),
            };
        }
        // A direct attempt must not overlap a queue drain.
        await this._flush.WaitAsync().ConfigureAwait(false);
        try
        {
            return await AttemptAsync(sub, added).ConfigureAwait(false) ?? new SendOutcome.RetryLater("queued");
        }
        finally { this._flush.Release(); }
    }

    /// <summary>Send every pending row NOW, ignoring <c>NextAttemptAt</c>. Used on connect / foreground / online edge,
    /// where a Retry-After hint may be pessimistic.</summary>
    public Task<FlushResult> FlushAsync(string sub) => this.FlushCoreAsync(sub, dueOnly: false);

    /// <summary>Send only rows whose <c>NextAttemptAt</c> has been reached. Used by the auto-retry ticker, so that
    /// recovery does not require the user to tap "retry now".</summary>
    public Task<FlushResult> FlushDueAsync(string sub) => this.FlushCoreAsync(sub, dueOnly: true);

    /// <summary>Send the pending rows of a subscriber. Rows PER TARGET run in order and preserve their relative order;
    /// a different target still gets its own attempt afterwards. A connectivity failure
    /// (<see cref="SendOutcome.RetryLater.NoNetwork"/>) stops the whole flush — it says every remaining send would fail too.</summary>
    private async Task<FlushResult> FlushCoreAsync(string sub, bool dueOnly)
    {
        await this._flush.WaitAsync().ConfigureAwait(false);
        try
        {
            var done = 0; var rejected = 0;
            // This holds the targets whose earlier row was skipped or left waiting. Later rows for
            // the same target are not sent, so per-target order holds within one pass.
            var blocked = new HashSet<string>(StringComparer.Ordinal);
            var now = this._now();
            // The ToList snapshot is taken before any send. Rows that are enqueued during the
            // flush are not sent until the next flush.
            foreach (var a in this.store.List(sub).Where(static a => a.State == "pending").ToList())
            {
                if (blocked.Contains(a.Target)) continue;
                // A row that is not due yet still blocks its target. Without this, a later row of
                // the same target that is already due would overtake it.
                if (dueOnly && a.NextAttemptAt > now) { blocked.Add(a.Target); continue; }
                var outcome = await this.AttemptAsync(sub, a.Id).ConfigureAwait(false);
                if (outcome is SendOutcome.Done) done++;
                else if (outcome is SendOutcome.Rejected) rejected++;
                else if (outcome is SendOutcome.RetryLater later)
                {
                    // Breaking out of the loop leaves every remaining row untouched, so no attempt
                    // count is added and no backoff grows on them.
                    if (later.NoNetwork) break; // connectivity: all attempts would fail
                    blocked.Add(a.Target);       // transient by the server: later rows of this target may depend on it
                }
            }
            // The pending count is read again after the loop. It therefore includes rows left
            // waiting and rows enqueued meanwhile.
            return new FlushResult(done, this.store.List(sub).Count(static a => a.State == "pending"), rejected);
        }
        finally { this._flush.Release(); }
    }

    /// <summary>Retry a single row from the Pending tab, bypassing its backoff wait.</summary>
    public async Task<FlushResult> RetryNowAsync(string sub, long id)
    {
        await this._lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var row = this.store.List(sub).FirstOrDefault(a => a.Id == id);
            // Setting the state to "pending" also turns a rejected row back into a deliverable
            // one. The attempt count is kept, so the next failure backs off from where it stopped.
            if (row is not null) this.store.Update(row.Id, row.Attempts, "pending", row.LastError, nextAttemptAt: 0);
        }
        finally { this._lock.Release(); }
        this.Changed?.Invoke();
        return await this.FlushAsync(sub).ConfigureAwait(false);
    }

    /// <summary>Accept the ground truth: drop the row without sending.</summary>
    public async Task DismissAsync(long id)
    {
        await this._lock.WaitAsync().ConfigureAwait(false);
        try { this.store.Remove(id); }
        finally { this._lock.Release(); }
        this.Changed?.Invoke();
    }

    private async Task<SendOutcome?> AttemptAsync(string sub, long id)
    {
        // Callers hold the flush gate: a row only ever moves pending → removed or → rejected.
        var row = this.store.List(sub).FirstOrDefault(x => x.Id == id);
        // Only "pending" rows are sent, so a rejected row is never resent unless RetryNowAsync
        // resets it.
        if (row is null || row.State != "pending") return null; // dismissed / delivered / superseded meanwhile
        SendOutcome outcome;
        // send runs outside _lock, so an enqueue or dismiss can proceed while the network call is
        // in flight.
        try { outcome = await this.send(row).ConfigureAwait(false); }
        catch (Exception e) when (e is not OperationCanceledException and not OutOfMemoryException) { outcome = SendOutcome.Of(e); }

        // The row may have been dismissed or replaced while send ran. Update and Remove then find
        // no row and do nothing.
        await this._lock.WaitAsync().ConfigureAwait(false);
        try
        {
            switch (outcome)
            {
                case SendOutcome.Done: this.store.Remove(row.Id); break;
                case SendOutcome.RetryLater later:
                    this.store.Update(row.Id, row.Attempts + 1, "pending", later.Reason,
                        nextAttemptAt: this._now() + this.Backoff(row.Attempts + 1));
                    break;
                case SendOutcome.Rejected rejected:
                    this.store.Update(row.Id, row.Attempts + 1, "rejected", rejected.Code, nextAttemptAt: 0, detail: rejected.Detail);
                    break;
            }
        }
        finally { this._lock.Release(); }

        if (outcome is SendOutcome.Done) this.Delivered?.Invoke(row);
        else if (outcome is SendOutcome.Rejected r) this.RejectedRow?.Invoke(row with { State = "rejected", LastError = r.Code, Detail = r.Detail });
        this.Changed?.Invoke();
        return outcome;
    }
}

/// <summary>In-memory store: <see cref="List"/> is in insertion order (Id-ordered) and returns a snapshot.</summary>
public sealed class MemoryPendingStore : IPendingStore
{
    /// <summary>
    /// The List itself is used as the lock object for every member.
    /// </summary>
    private readonly List<PendingAction> _rows = [];
    private long _next = 1;

    public long Add(PendingAction a)
    {
        lock (this._rows)
        {
            var id = this._next++;
            this._rows.Add(a with { Id = id });
            return id;
        }
    }
    public IReadOnlyList<PendingAction> List(string sub) { lock (this._rows) return this._rows.Where(r => r.Sub == sub).OrderBy(static r => r.Id).ToList(); }
    public void Remove(long id) { lock (this._rows) this._rows.RemoveAll(r => r.Id == id); }
    public void RemovePendingFor(string sub, string kind, string target) { lock (this._rows) this._rows.RemoveAll(r => r.Sub == sub && r.Kind == kind && r.Target == target && r.State == "pending"); }
    public void Update(long id, int attempts, string state, string? error, long nextAttemptAt = 0, string? detail = null)
    {
        lock (this._rows)
        {
            var i = this._rows.FindIndex(r => r.Id == id);
            if (i >= 0) this._rows[i] = this._rows[i] with { Attempts = attempts, State = state, LastError = error, NextAttemptAt = nextAttemptAt, Detail = detail };
        }
    }
}
