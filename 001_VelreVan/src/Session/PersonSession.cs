namespace VelreVan.Session;

/// <summary>
/// One named step of wiping the previous user's personal traces.
/// A step failing on its own must not stop the others: the device has to let
/// the next colleague in even if a single channel is already dead.
/// </summary>
public sealed record WipeStep(string Name, Func<Task> Run)
{
    /// <summary>A synchronous step (a file delete).</summary>
    public static WipeStep Sync(string name, Action run) =>
        new(name, () => { run(); return Task.CompletedTask; });
}

/// <summary>
/// What the person stage needs from the rest of the device — wired by phone-core.
/// </summary>
/// <param name="Lines">
/// Every line of the session in sign-out order. When absent the session's single
/// <c>Line</c> is used.
/// </param>
public sealed record PersonPorts(
    Func<(string ownerId, string locationId, string deviceId)?> Line,
    Func<PendingDisconnect, CancellationToken, Task<bool>> Disconnect,
    Action DropLine,
    Func<string, IReadOnlyList<WipeStep>> Personal,
    Func<IReadOnlyList<(string ownerId, string locationId, string deviceId)>>? Lines = null)
{
    /// <summary>
    /// When Lines is null, a missing single line yields an empty list, never null.
    /// </summary>
    public IReadOnlyList<(string ownerId, string locationId, string deviceId)> All() =>
        Lines?.Invoke() ?? (Line() is { } l ? [l] : Array.Empty<(string, string, string)>());
}

/// <summary>
/// Person stage of the contract: reacts to events carrying the
/// subject of the signed-in person.
/// </summary>
public sealed class PersonSession
{
    /// <summary>
    /// The ceiling under the disconnect of the line: the sign-out must not drag out
    /// just because of one communication.
    /// </summary>
    public static readonly TimeSpan DisconnectTimeout = TimeSpan.FromSeconds(8);

    private readonly PersonPorts _ports;
    private readonly SemaphoreSlim _lock = new(1, 1);
    private readonly Action<string> _log;

    public PersonSession(PersonStore store, PersonPorts ports, Action<string>? log = null)
    {
        Store = store;
        _ports = ports;
        _log = log ?? (_ => { });
    }

    public PersonStore Store { get; }

    /// <summary>
    /// Arrival/unlock: what the marker says or does not say. Returns the transition —
    /// phone-core decides on re-authorization by it.
    /// </summary>
    public async Task<PersonChange> EnterAsync(string sub, bool restoring)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // A stale marker: wiping is local-only — the PBX line is freed by its TTL.
            string? marker = Store.Marker;
            // Only a different subject triggers a wipe; the same person unlocking again keeps
            // their traces.
            if (marker != null && marker != sub)
            {
                _log("заход сменился — стереть следы прошлого");
                // queueFor is null, so a stale marker's lines are dropped locally and not sent to
                // the PBX.
                await WipeAsync(marker, queueFor: null).ConfigureAwait(false);
            }

            Store.Marker = sub;
            return PersonGuard.Decide(marker, sub, restoring, Store.Pending.Count > 0);
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The case when the sign-out happened while the process did not see it at all:
    /// a marker or a line survived but the session is gone. Called on arrival.
    /// </summary>
    public async Task<bool> EndedWhileAwayAsync()
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // A line still held counts as a trace too: the wipe died with the process.
            string? marker = Store.Marker;
            // A held line with no marker still counts; the wipe then runs with a null subject and
            // queues nothing.
            if (marker is null && _ports.Line() is null)
            {
                return false;
            }

            _log("сессии на диске нет, а след человека остался — локальный выход");
            await WipeAsync(marker, queueFor: marker).ConfigureAwait(false);
            Store.Marker = null;
            return true;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The session was revoked or erased on the contract side.
    /// The subject is what the holder went away with; without it, the remembered marker.
    /// </summary>
    public async Task RevokedAsync(string? sub)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // With neither a subject nor a marker, the wipe still drops the line and runs the
            // personal steps, but queues nothing.
            string? who = sub ?? Store.Marker;
            _log("сессия стёрта в контуре (вход отозван) — локальный выход");
            await WipeAsync(previousSub: who, queueFor: who).ConfigureAwait(false);
            Store.Marker = null;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// Sign-out: disconnects every line, then wipes the personal traces.
    /// Returns the number of lines noted for deferred disconnection.
    /// </summary>
    public async Task<int> SignOutAsync(string? sub)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            // Every line is tried at once; one the PBX did not confirm is delivered
            // by the next start (FlushPendingAsync).
            string who = sub ?? Store.Marker ?? "";
            var lines = _ports.All().Select(l => new PendingDisconnect(who, l.ownerId, l.locationId, l.deviceId)).ToList();
            // The disconnects run in parallel, so the total wait is bounded by one
            // DisconnectTimeout, not one per line.
            var results = await Task.WhenAll(lines.Select(TryDisconnectAsync)).ConfigureAwait(false);
            // results[i] lines up with lines[i] because Task.WhenAll keeps input order.
            List<PendingDisconnect> noted = [.. lines.Where((_, i) => !results[i]).Where(p => p.Sub.Length > 0)];
            if (noted.Count > 0)
            {
                // A line that was not confirmed is delivered by the next start.
                Store.Enqueue(noted);
                _log($"отключение ПК не подтверждено сервером ({noted.Count} из {lines.Count}) — отложено до следующего входа");
            }

            int queued = noted.Count;
            // queueFor is null here because unconfirmed lines were already queued above; queueing
            // again would add confirmed lines too.
            await WipeAsync(previousSub: sub ?? Store.Marker, queueFor: null).ConfigureAwait(false);
            Store.Marker = null;
            return queued;
        }
        finally
        {
            _lock.Release();
        }
    }

    /// <summary>
    /// The queue of deferred PBX logouts — checked at the start of
    /// every fresh session, i.e. ahead of its own line registrations.
    /// </summary>
    public async Task<int> FlushPendingAsync(string sub)
    {
        await _lock.WaitAsync().ConfigureAwait(false);
        try
        {
            IReadOnlyList<PendingDisconnect> pending = Store.Pending;
            if (pending.Count == 0)
            {
                return 0;
            }

            var left = new List<PendingDisconnect>();
            int done = 0;
            foreach (PendingDisconnect p in pending)
            {
                // Another subject's line stays queued; a failed disconnect stays queued too.
                if (p.Sub != sub || !await TryDisconnectAsync(p).ConfigureAwait(false))
                {
                    left.Add(p);
                    continue;
                }

                done++;
            }

            // The queue is replaced, not appended, so anything enqueued by another PersonStore
            // instance between these two calls would be lost.
            Store.Pending = left;
            if (done > 0)
            {
                _log($"отложенные отключения досланы: {done}");
            }

            return done;
        }
        finally
        {
            _lock.Release();
        }
    }

    private async Task<bool> TryDisconnectAsync(PendingDisconnect p)
    {
        // The timeout token is disposed when this method returns, so Disconnect must not hold on
        // to it.
        using var cts = new CancellationTokenSource(DisconnectTimeout);
        try
        {
            return await _ports.Disconnect(p, cts.Token).ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            _log("отключение ПК: " + ex.GetType().Name);
            return false;
        }
    }

    /// <summary>
    /// Wipes the previous user's personal traces: the lines are queued,
    /// then the line is dropped, then the personal steps run, each under its own guard —
    /// failures are collected, not treated as a stop sign.
    /// <c>queueFor</c> — the subject whose remaining lines are queued as pending PBX
    /// logouts before the line is dropped; when null the line is only dropped.
    /// </summary>
    private async Task<IReadOnlyList<string>> WipeAsync(string? previousSub, string? queueFor)
    {
        var steps = new List<WipeStep>
        {
            WipeStep.Sync("queue", () =>
            {
                // Taken inside the step, when the line being queued is still in place: DropLine runs just after.
                if (queueFor is not null && _ports.All() is { Count: > 0 } all)
                {
                    Store.Enqueue(all.Select(l => new PendingDisconnect(queueFor, l.ownerId, l.locationId, l.deviceId)));
                }
            }),
            WipeStep.Sync("line", _ports.DropLine),
        };

        // Personal steps run after the line is dropped; with previousSub null they get null as the
        // subject.
        steps.AddRange(_ports.Personal(previousSub));

        IReadOnlyList<string> failed = await RunAsync(steps, _log).ConfigureAwait(false);
        if (failed.Count > 0)
        {
            _log("стирание личного: не удались шаги " + string.Join(",", failed));
        }

        return failed;
    }

    /// <summary>
    /// The steps in turn, each under its own guard; the names of the failed steps are returned.
    /// </summary>
    public static async Task<IReadOnlyList<string>> RunAsync(IEnumerable<WipeStep> steps, Action<string>? log = null)
    {
        var failed = new List<string>();
        foreach (WipeStep step in steps)
        {
            try
            {
                await step.Run().ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                failed.Add(step.Name);
                log?.Invoke($"стирание личного ({step.Name}): {ex.GetType().Name}");
            }
        }

        return failed;
    }
}
