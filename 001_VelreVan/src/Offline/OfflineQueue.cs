using System.Text.Json;
using System.Text.Json.Nodes;

namespace VelreVan.Offline;

/// Постоянная очередь одного устройства: команды переживают закрытие подключения. Один поток рабочего цикла, снимки — в семафоре, триггеры — устройством.
public sealed class OfflineQueue
{
    public static readonly long[] BackoffMs = [5_000, 30_000, 120_000, 600_000];

    private IPendingStore _store;
    private Func<PendingAction, Task<SendOutcome>> _send;

    private readonly Func<long> _now;
    private readonly Func<double> _jitter;
    private readonly SemaphoreSlim _lock = new(1, 1);
    /// <summary>
    /// _flush serializes sending and _lock serializes store writes. AttemptAsync takes _lock only
    /// while it already holds _flush, never the other way round.
    /// </summary>
    private readonly SemaphoreSlim _flush = new(1, 1);

    public OfflineQueue(IPendingStore store, Func<PendingAction, Task<SendOutcome>> send, Func<long>? now = null, Func<double>? jitter = null)
    {
        _store = store;
        _send = send;
        _now = now ?? (() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds());
        _jitter = jitter ?? Random.Shared.NextDouble;
    }

    public event Action? Changed;
    public event Action<PendingAction>? Delivered;
    public event Action<PendingAction>? RejectedRow;
    public event Action<string>? Trace;

    public delegate OfflineQueue Factory(Func<PendingAction, Task<SendOutcome>> send);

    /// <summary>
    /// A null sub yields an empty list without touching the store.
    /// </summary>
    public IReadOnlyList<PendingAction> Of(string? sub) => sub is null ? Array.Empty<PendingAction>() : _store.List(sub);

    /// <summary>
    /// Attempts pick a step clamped to the table: 0 or 1 give 5 s, and 5 or more stay at 600 s.
    /// Jitter scales the step by 0.8 to 1.2, so attempt 2 waits 30 000 ms with jitter 0.5 and 36
    /// 000 ms with jitter 1.0.
    /// </summary>
    public long Backoff(int attempts) => (long)(BackoffMs[Math.Clamp(attempts - 1, 0, BackoffMs.Length - 1)] * (0.8 + 0.4 * Math.Clamp(_jitter(), 0d, 1d)));

    /// Раньше попытаются самая ранняя отложенная не-отказная на адрес.
    public long? NextDueAt(string? sub) =>
        Of(sub)
            .Where(a => !a.Rejected)
            .GroupBy(a => a.Target, StringComparer.Ordinal)
            .Select(g => (long?)g.First().NextAttemptAt)
            .Min();

    /// <summary>
    /// Only projected rows contribute, in id order; a row whose overlay Parse returns null adds no
    /// ops.
    /// </summary>
    public JsonObject Project(string? sub, string? key, JsonObject @base) =>
        OverlayOps.Apply(@base, Of(sub).Where(a => a.Projected).SelectMany(a => OutboxOverlay.Parse(a.Overlay)?.OpsFor(key) ?? Array.Empty<OverlayOp>()));

    public async Task<long?> EnqueueAsync(string? sub, string kind, string target, string payload, bool replace = true, string? overlay = null)
    {
        long added;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Only pending rows with the same sub, kind and target are dropped, so just the latest
            // payload is sent; rejected rows stay visible.
            if (replace) _store.RemovePendingFor(sub, kind, target);
            added = _store.Add(new(0, sub, kind, target, payload, _now(), 0, "pending", null, 0, null, overlay));
        }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException)
        {
            // не вызываю здесь Changed: колбэк может приводить очередь на экране и снова писать (а диск всё ещё не пишет) — пересчёт подхватит описи без записи.
            return null;
        }
        finally { _lock.Release(); }
        // Events fire after the lock is released: SemaphoreSlim is not reentrant, so a handler
        // calling back into the queue would block forever.
        Trace?.Invoke($"#{added} {kind}: на диске");
        Changed?.Invoke();
        return added;
    }

    /// Записать как есть, очередь — только если записи не до́лжно: к адресу уже стоят по очереди более старые дождаться отправки и добавить в конец. Записанная попытка своя между ними не вклинивается: «отпрошено → уволен» должно прийти как «уволен».
    public async Task<SendOutcome> SubmitAsync(string? sub, string kind, string target, string payload)
    {
        long added;
        // A null here means the disk write failed; the action is then sent once directly, with no
        // queue row and no retry.
        if (await EnqueueAsync(sub, kind, target, payload).ConfigureAwait(false) is { } queued) added = queued;
        else
        {
            try { return await _send(new(0, sub, kind, target, payload, _now(), 0, "pending", null, 0, null, null)).ConfigureAwait(false); }
            catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { return SendOutcome.Of(ex); }
        }
        // старые по этому адресу — в том же порядке через рабочий цикл; после — только если своя не отказана: первый отказ значит, и за ним — другие.
        if (_store.List(sub).Any(a => a.Id < added && a.Target == target && !a.Rejected))
        {
            await FlushAsync(sub).ConfigureAwait(false);
            var ours = _store.List(sub).FirstOrDefault(a => a.Id == added);
            // A row that is gone after the flush is reported as Ok; one still present reports its
            // rejection or its last retry reason.
            return ours is not { } r ? SendOutcome.Ok : r.Rejected ? new SendOutcome.Rejected(r.LastError ?? "", r.Detail) : new SendOutcome.RetryLater(r.LastError ?? "queued");
        }
        // Holding _flush keeps a concurrent flush from sending this row at the same time. A null
        // from AttemptAsync, meaning the row is gone or not pending, maps to RetryLater("queued").
        await _flush.WaitAsync().ConfigureAwait(false);
        try { return await AttemptAsync(sub, added).ConfigureAwait(false) ?? new SendOutcome.RetryLater("queued"); }
        finally { _flush.Release(); }
    }

    /// Догонка при включении: всё подряд, и отказ не тормозит — раз уж устройство уже в строю. Иначе свежая попытка на подключение может опередить старые по этому же адресу, а слово «сохранено» тогда стоит про совсем другое команда выглядит проставленной, хотя место ещё не её.
    public Task<FlushResult> FlushAsync(string? sub) => FlushCoreAsync(sub, due: false);

    /// Следующие по часам: чистых сбоев связи не тратим.
    public Task<FlushResult> FlushDueAsync(string? sub) => FlushCoreAsync(sub, due: true);

    private async Task<FlushResult> FlushCoreAsync(string? sub, bool due)
    {
        await _flush.WaitAsync().ConfigureAwait(false);
        try
        {
            var done = 0;
            var rejected = 0;
            // Targets are taken once, but the head row is re-read each round because every attempt
            // changes the store.
            var targets = _store.List(sub).Where(a => a.State == "pending").Select(a => a.Target).Distinct(StringComparer.Ordinal).ToList();
            foreach (var target in targets)
            {
                var stop = false;
                while (true)
                {
                    var a = _store.List(sub).FirstOrDefault(x => x.State == "pending" && x.Target == target);
                    // Only the oldest pending row per target is tried, so a head that is not yet
                    // due holds back everything behind it for that target.
                    if (a is null || (due && a.NextAttemptAt > _now())) break;
                    var outcome = await AttemptAsync(sub, a.Id).ConfigureAwait(false);
                    if (outcome is SendOutcome.Done) { done++; continue; }
                    // A rejected row leaves the pending state, so the loop moves on to the next
                    // row of the same target.
                    if (outcome is SendOutcome.Rejected) { rejected++; continue; }
                    // Any other retry keeps the head pending and ends this target; only a
                    // no-network retry ends the whole flush.
                    stop = outcome is SendOutcome.RetryLater { NoNetwork: true };
                    break;
                }
                if (stop) break;
            }
            return new(done, _store.List(sub).Count(a => a.State == "pending"), rejected);
        }
        finally { _flush.Release(); }
    }

    /// — отказанную поставить отложенной не-отказной, с заводскими счётчиками, как если бы её только что записали; ушло позже записанной оставить как есть и просто разбудить — рабочий цикл спит до расписанного.
    public async Task<bool> RetryAsync(string? sub, long id)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            var a = _store.List(sub).FirstOrDefault(x => x.Id == id);
            if (a is null) return false;
            // A rejected row restarts from zero attempts with error and detail cleared. A pending
            // one keeps its count and error, and NextAttemptAt 0 makes it due now.
            if (a.Rejected) _store.Update(a.Id, 0, "pending", null);
            else _store.Update(a.Id, a.Attempts, "pending", a.LastError, 0, a.Detail);
        }
        finally { _lock.Release(); }
        Changed?.Invoke();
        return true;
    }

    public async Task<FlushResult> RetryNowAsync(string? sub, long id)
    {
        await RetryAsync(sub, id).ConfigureAwait(false);
        return await FlushAsync(sub).ConfigureAwait(false);
    }

    /// Удалённая команда возвращается новым номером: отказ не должен увести её вместе с собой, а отличие от записанной — по номеру в сообщении. Отклонение остаётся тем же действием — цену этого говорит в репере очереди.
    public async Task<long?> RestoreAsync(PendingAction a)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        long id;
        // Id 0 makes the store hand out a new number; every other field, state included, is kept.
        try { id = _store.Add(a with { Id = 0 }); }
        catch (Exception ex) when (ex is System.IO.IOException or UnauthorizedAccessException) { return null; }
        finally { _lock.Release(); }
        Trace?.Invoke($"#{id} {a.Kind}: возвращена (была #{a.Id})");
        Changed?.Invoke();
        return id;
    }

    public async Task DismissAsync(long id)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try { _store.Remove(id); }
        finally { _lock.Release(); }
        Changed?.Invoke();
    }

    private async Task<SendOutcome?> AttemptAsync(string? sub, long id)
    {
        var a = _store.List(sub).FirstOrDefault(x => x.Id == id);
        if (a is null || a.State != "pending") return null;

        SendOutcome outcome;
        // The send runs under _flush only, so enqueue, retry and dismiss are not blocked during
        // the network call.
        try { outcome = await _send(a).ConfigureAwait(false); }
        catch (Exception ex) when (ex is not OperationCanceledException and not OutOfMemoryException) { outcome = SendOutcome.Of(ex); }

        long wait = 0;
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            switch (outcome)
            {
                case SendOutcome.Done: _store.Remove(a.Id); break;
                case SendOutcome.RetryLater rl:
                    // A first failure has attempts 0, so Backoff(1) gives 5 s ±20%.
                    wait = Backoff(a.Attempts + 1);
                    // Updates use the snapshot taken before the send. If the row was dismissed
                    // meanwhile, Update finds no id and does nothing.
                    _store.Update(a.Id, a.Attempts + 1, "pending", rl.Reason, _now() + wait);
                    break;
                // A rejected row is never picked by a flush until RetryAsync sets it back to
                // pending.
                case SendOutcome.Rejected rej: _store.Update(a.Id, a.Attempts + 1, "rejected", rej.Code, 0, rej.Detail); break;
            }
        }
        finally { _lock.Release(); }
        Trace?.Invoke($"#{a.Id} {a.Kind}: попытка {a.Attempts + 1} — {outcome switch { SendOutcome.Done => "доставлено", SendOutcome.RetryLater rl => $"повтор ({rl.Reason}) через {wait / 1000} с", SendOutcome.Rejected rj => "отказ " + rj.Code, _ => outcome.GetType().Name }}");
        switch (outcome)
        {
            case SendOutcome.Done: Delivered?.Invoke(a); break;
            // a is the snapshot from before the send, so the event gets a copy carrying the new
            // state, code and detail.
            case SendOutcome.Rejected rj: RejectedRow?.Invoke(a with { State = "rejected", LastError = rj.Code, Detail = rj.Detail }); break;
        }
        Changed?.Invoke();
        return outcome;
    }
}
