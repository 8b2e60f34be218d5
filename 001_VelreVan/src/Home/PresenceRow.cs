using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace VelreVan.Home;

/// <summary>One identity row's managed operation with reactive reconciliation.</summary>
public sealed class PresenceRow(IPresenceRowPort port, Func<long>? monoMs = null)
{
    readonly IPresenceRowPort p = port;
    public const long ElsewhereMs = 10_000;
    readonly Func<long> _now = monoMs ?? (() => Environment.TickCount64);

    public PresenceOperation? Operation { get; private set; }

    public event Action? Changed;

    /// <summary>The clock this row perceives, for boundaries (duration, timer badge) decided
    /// at acceptance rather than at render time.</summary>
    public long NowMs => _now();
    public long AutoRevision => _revision;

    readonly HashSet<(string, int)> _dispatched = [];
    bool _pumping, _pumpAgain;
    int _seq;
    bool? _armedSeen;
    long _revision;
    string? _checked;
    (string Scope, bool? OnSite, bool? Dnd)? _lastFacts;
    long _elsewhereUntil = long.MinValue;
    (long Until, bool? OnSite, bool? Dnd) _echo = (long.MinValue, null, null);
    public const long EchoMs = 30_000;

    public PresentationInput Update(
        string scope, PresenceFacts facts, bool armed, bool? active,
        PresenceCapabilities caps,
        PresenceExec pause = default, PresenceExec dnd = default,
        PresenceAllowed? allowed = null)
    {
        var now = _now();
        // The first armed reading only seeds _armedSeen. Only later flips bump the revision, so
        // the initial load does not count as a change.
        if (_armedSeen != armed) {
            if (_armedSeen is not null) _revision++;
            _armedSeen = armed;
        }
        var op0 = Operation;
        // An operation belongs to one scope. A reading for another scope discards it before
        // anything is reconciled.
        if (op0 is not null && op0.Scope != scope) Drop();
        var op = Operation;
        // Busy is worked out before Reconcile runs, so a reading that completes the operation
        // still does not count as an outside change.
        var busy = op is not null &&
            PresencePresentation.OperationPhase(op, now).Phase is not (PresencePhase.Done or PresencePhase.Expired);
        Reconcile(facts, pause, dnd, now);
        // An outside change is flagged only when this scope was seen before, no operation is in
        // progress, both readings know both fields, a field differs, and the difference is not
        // this row's own echo. The flag lasts ElsewhereMs from the reading that showed it.
        if (_lastFacts is var (prev, pOn, pDnd) && prev == scope && !busy
            && Known(pOn, pDnd) && Known(facts.OnSite, facts.Dnd)
            && (pOn != facts.OnSite || pDnd != facts.Dnd)
            && !IsEcho(pOn, pDnd, facts, now))
            _elsewhereUntil = now + ElsewhereMs;
        // A scope switch ends any elsewhere window, so the new scope does not inherit the badge of
        // the old one.
        if (_lastFacts is var (ps, _, _) && ps != scope) _elsewhereUntil = long.MinValue;
        _lastFacts = (scope, facts.OnSite, facts.Dnd);
        return new(scope, facts with { ChangedElsewhere = facts.ChangedElsewhere || now < _elsewhereUntil },
                   new(armed, active, _revision), caps, Operation, now, allowed);
    }

    static bool Known(bool? a, bool? b) => a is not null && b is not null;

    /// <summary>
    /// Within the echo window, each field must either be unchanged or equal the value this row last
    /// applied. Otherwise the reading counts as someone else's input.
    /// </summary>
    bool IsEcho(bool? onSite, bool? dnd, PresenceFacts facts, long now)
        => now < _echo.Until && (onSite == facts.OnSite || _echo.OnSite == facts.OnSite)
            && (dnd == facts.Dnd || _echo.Dnd == facts.Dnd);

    public long? NextWakeMs()
    {
        var now = _now();
        long? best = null;
        // Take keeps the nearest future deadline as a delay and ignores past ones. For example,
        // with now 1000 and a start at 500, the candidates are 9500 and 59500, so the result is
        // 9500.
        void Take(long at) { if (at > now && (best is null || at - now < best)) best = at - now; }
        if (Operation is { } op && op.Steps.Any(s => s.State is PresenceStepState.Sending or PresenceStepState.Waiting or PresenceStepState.Accepted)) {
            Take(op.StartedAtMs + ElsewhereMs);
            Take(op.StartedAtMs + 60_000);
        }
        Take(_elsewhereUntil);
        return best;
    }

    /// <summary>A step accepted by the service is waiting to be observed in the facts.</summary>
    public bool AwaitingFacts =>
        Operation is { } op && op.Steps.Any(s => s.State == PresenceStepState.Accepted);

    /// <summary>Returns the plan for tests and UI feedback; transition verification arrives by snapshots through Update.</summary>
    public async Task<PresencePlan> PressAsync(PresentationInput input, PresenceButton button,
        Func<Task<bool>>? confirmServiceCall = null, string? timeLabel = null)
    {
        var plan = PresencePresentation.PlanPress(input, button);
        if (plan.Kind == PresencePlanKind.Check) { await CheckAsync().ConfigureAwait(true); return plan; }
        if (plan.Kind != PresencePlanKind.Command) return plan;
        // Declining the confirmation, or having no way to ask, leaves the row untouched.
        if (plan.ConfirmServiceCall && (confirmServiceCall is null || !await confirmServiceCall().ConfigureAwait(true))) return plan;
        // A local-only plan on a busy row only writes the desk value, never as an operation.
        if (plan.LocalOnly && PresencePresentation.Project(input).Busy) {
            // Changed is raised only when the desk write succeeded.
            if (TryWriteAuto(plan.AaArmed, out _)) Raise();
            return plan;
        }
        await StartAsync(button, plan.Action ?? "", plan.Reqs,
            plan.AaArmed != input.Auto.Armed ? plan.AaArmed : null, input.Scope, timeLabel).ConfigureAwait(true);
        return plan;
    }

    /// <summary>Cancels queued managed steps, restores a committed local value and keeps observed external state.</summary>
    public bool Cancel()
    {
        var op = Operation;
        // Cancelling needs a known armed value to decide what to restore.
        if (op is null || _armedSeen is not bool armed) return false;
        var (cancel, autoTo) = PresencePresentation.CancelQueued(op, armed, _revision);
        if (!cancel) return false;
        // Queued steps are withdrawn from the port before the operation is forgotten, so none is
        // sent afterwards.
        foreach (var s in op.Steps.Where(s => s.State == PresenceStepState.Queued)) p.Dequeue(s.Request);
        if (autoTo != armed) TryWriteAuto(autoTo, out _);
        Drop();
        Raise();
        return true;
    }

    /// <summary>Takes the queued steps back from the port and sends them now.</summary>
    public async Task ApplyAsync()
    {
        if (Operation is not { } op || !op.Steps.Any(s => s.State == PresenceStepState.Queued)) return;
        foreach (var s in op.Steps.Where(s => s.State == PresenceStepState.Queued)) p.Dequeue(s.Request);
        // Queued steps are resent under their existing indices, so earlier dispatch marks must not
        // block them.
        _dispatched.Clear();
        Operation = PresencePresentation.SendQueued(op, _now());
        Raise();
        await PumpAsync().ConfigureAwait(true);
    }

    public async Task RetryAsync(PresentationInput input)
    {
        if (Operation is not { } op) return;
        var reqs = PresencePresentation.RetryRequests(op, input.Facts.OnSite, input.Facts.Dnd);
        // The auto-answer is restored only when the last desk write failed and the desired value
        // still differs from what is armed.
        bool? restore = op.Local is { Outcome: PresenceLocalOutcome.Failed } loc && loc.Desired != input.Auto.Armed
            ? loc.Desired : null;
        // If there is nothing to resend and nothing to restore, the operation simply ends.
        if (reqs.Count == 0 && restore is null) { Drop(); Raise(); return; }
        await StartAsync(op.Origin, op.Action, reqs, restore, op.Scope, op.TimeLabel).ConfigureAwait(true);
    }

    public async Task CheckAsync()
    {
        var op = Operation;
        if (op is null) return;
        // Verify whatever was accepted or left unknown through its exact request_id.
        foreach (var s in op.Steps.Where(s => s.State is PresenceStepState.Accepted or PresenceStepState.Unknown))
            await p.CheckAsync(s.Request).ConfigureAwait(true);
        await p.RefreshAsync().ConfigureAwait(true);
        // The marker is set only if the same operation survived the awaits. A newer operation must
        // not get its pending steps skipped.
        if (Operation?.Id == op.Id) _checked = op.Id;
        Raise();
    }

    // The port fails admission itself and must say so rather than leaving the step to its own
    // hop timeout, or never.
    public void OnQueueFailed(PresenceField field, string reason, bool retryable)
    {
        var op = Operation;
        if (op is null) return;
        var i = op.Steps.ToList().FindIndex(s => s.Field == field &&
            s.State is PresenceStepState.Queued or PresenceStepState.Accepted);
        // A failure with no matching queued or accepted step for that field is ignored.
        if (i < 0) return;
        Operation = PresencePresentation.StepUpdate(op, i, PresenceStepState.Failed, null, retryable, reason);
        Raise();
    }

    /// <summary>A lost transport serialized against the port, so every row's operation belongs
    /// to a session that no longer exists — its concluding readings are not evidence either way.</summary>
    public void Reset()
    {
        Drop();
        // The steps they would compare against belong to the dead session — a reconnect's first
        // reading would wear one of those records as its own authorship.
        _armedSeen = null; _lastFacts = null; _elsewhereUntil = long.MinValue;
        // Clearing the echo, last facts and armed value makes the first reading after a reconnect
        // act as a fresh baseline.
        _echo = (long.MinValue, null, null);
    }

    async Task StartAsync(PresenceButton? origin, string action, IReadOnlyList<PresenceRequest> reqs,
                          bool? auto, string scope, string? timeLabel)
    {
        _dispatched.Clear();
        // If no armed reading has arrived yet, the local baseline is assumed to be disarmed.
        var armed = _armedSeen ?? false;
        var plan = new PresencePlan(PresencePlanKind.Command, false, null,
            auto ?? armed, reqs, action, false, false);
        var op = PresencePresentation.BeginOperation(plan,
            new($"pr{++_seq}", scope, origin, _now(), true, armed, _revision, timeLabel));
        if (op.Local is { } loc) {
            // Re-base the local carrier on the revision the write produced.
            if (TryWriteAuto(loc.Desired, out var locW))
                op = PresencePresentation.LocalUpdate(op with { Local = loc with { Revision = _revision } },
                    PresenceLocalOutcome.Saved, null);
            else {
                // The desk write failed before any external step was admitted, so the
                // operation skips its steps instead of sending them.
                op = PresencePresentation.LocalUpdate(op, PresenceLocalOutcome.Failed, locW)
                    with { Steps = op.Steps.Select(s => s with { State = PresenceStepState.Skipped }).ToList() };
            }
        }
        Operation = op;
        // An operation can be done at once, for example when every step was skipped. It then
        // finishes without pumping anything.
        if (PresencePresentation.OperationPhase(op, _now()).Phase == PresencePhase.Done) Finish(op);
        Raise();
        await PumpAsync().ConfigureAwait(true);
    }

    /// <summary>Remembers what just succeeded so the app's immediate echoes of its own writes
    /// are not mistaken for somebody else's input, then ends the operation quietly.</summary>
    void Finish(PresenceOperation op)
    {
        // Only the last step applied per field is remembered. A field with no applied step leaves
        // null, which matches no echo.
        bool? T(PresenceField f) => op.Steps.LastOrDefault(s => s.Field == f && s.State == PresenceStepState.Applied)?.To;
        _echo = (_now() + EchoMs, T(PresenceField.OnSite), T(PresenceField.Dnd));
        Drop();
    }

    void Drop() { Operation = null; _dispatched.Clear(); _checked = null; }

    void Raise() => Changed?.Invoke();

    // Commit failures must surface, not vanish into the background pump.
    bool TryWriteAuto(bool armed, out string? reason)
    {
        // The revision is stamped only after the write has succeeded.
        try { p.WriteAutoAnswer(armed); }
        catch (Exception e) when (e is not OutOfMemoryException) { reason = e.Message; return false; }
        reason = null;
        // A successful write sets the seen value itself, so the reading that follows is not taken
        // as a flip and the revision is not bumped twice.
        _armedSeen = armed;
        _revision++;
        return true;
    }

    static bool? FactOf(PresenceField f, PresenceFacts facts) => f == PresenceField.OnSite ? facts.OnSite : facts.Dnd;

    void Reconcile(PresenceFacts facts, PresenceExec pause, PresenceExec dnd, long now)
    {
        var op = Operation;
        if (op is null) return;
        // The explicit-check marker is used up by the next reading, whether or not any step then
        // changes.
        bool first = _checked == op.Id;  // This reading follows an explicit check of the operation.
        _checked = null;
        PresenceOperation next = op;
        bool transition = false, started = false;
        for (var i = 0; i < next.Steps.Count; i++) {
            var s = next.Steps[i];
            var exec = s.Field == PresenceField.OnSite ? pause : dnd;
            bool atTarget = FactOf(s.Field, facts) == s.To;
            switch (s.State) {
                case PresenceStepState.Queued: // Waiting for port admission.
                    if (exec.Kind == PresenceExecKind.NeedsConfirm) next = next with { StaleAsk = true };
                    else if (exec.Kind != PresenceExecKind.Queued) {
                        // A field already at its target still stays Accepted while the port
                        // reports Pending, because the target may not yet be this request's doing.
                        if (atTarget && exec.Kind != PresenceExecKind.Pending)
                            next = PresencePresentation.StepUpdate(next, i, PresenceStepState.Applied);
                        else {
                            var steps = next.Steps.ToList();
                            steps[i] = s with { State = PresenceStepState.Accepted };
                            // The first step accepted in a pass stamps StartedAtMs. Later steps in
                            // the same pass keep that stamp, so they share one timeout window.
                            next = next with { Steps = steps, StaleAsk = false, StartedAtMs = started ? next.StartedAtMs : now };
                            started = true;
                        }
                    }
                    break;
                case PresenceStepState.Accepted:
                case PresenceStepState.Unknown: // Observed facts confirm the transition.
                    // Confirming a step may unblock the next Sending step. That pump is deferred
                    // so this Update call returns first.
                    if (atTarget && exec.Kind != PresenceExecKind.Pending) { next = PresencePresentation.StepUpdate(next, i, PresenceStepState.Applied); transition = true; }
                    else if (exec.Kind == PresenceExecKind.Unknown && s.State == PresenceStepState.Accepted)
                        next = PresencePresentation.StepUpdate(next, i, PresenceStepState.Unknown);
                    else if (exec.Kind == PresenceExecKind.Conflict)
                        next = PresencePresentation.StepUpdate(next, i, PresenceStepState.Conflict);
                    else if (exec.Kind == PresenceExecKind.Failed)
                        next = PresencePresentation.StepUpdate(next, i, PresenceStepState.Failed, null, exec.Retryable, exec.Reason ?? "");
                    else if (first && exec.Kind == PresenceExecKind.Pending)
                        next = PresencePresentation.StepUpdate(next, i, PresenceStepState.Skipped);
                    break;
            }
        }
        if (!ReferenceEquals(next, op)) Operation = next;
        var cur = Operation;
        if (cur is not null && PresencePresentation.OperationPhase(cur, now).Phase == PresencePhase.Done)
            Finish(cur);
        else if (transition && Operation is { } o2 && o2.Steps.Any(x => x.State == PresenceStepState.Sending))
            _ = PumpSoonAsync();
    }

    // Lets the current callback return before pumping again.
    async Task PumpSoonAsync() { await Task.Yield(); await PumpAsync().ConfigureAwait(true); }

    async Task PumpAsync()
    {
        // One pump drains every step, serially. Without this a multi-step operation could
        // dispatch its second step before the first one's answer arrives.
        if (_pumping) { _pumpAgain = true; return; }
        _pumping = true;
        try { do { _pumpAgain = false; while (Operation is { } op) {
            var idx = op.Steps.ToList().FindIndex(s => s.State == PresenceStepState.Sending);
            if (idx < 0) break;
            // The key is the operation id plus the step index. A step stays in flight until its
            // answer arrives, even across rounds.
            if (!_dispatched.Add((op.Id, idx))) break; // Already in flight.
            PresenceSendResult r;
            try { r = await p.SendAsync(op.Steps[idx].Request).ConfigureAwait(true); }
            catch (Exception e) when (e is not OutOfMemoryException) { r = new(PresenceSendOutcome.Unknown, null, false, e.Message); }
            // Results for an operation that was dropped or replaced while awaiting are discarded.
            if (Operation is not { } cur || cur.Id != op.Id) break; // The operation vanished meanwhile.
            PresenceOperation next = r.Outcome switch {
                PresenceSendOutcome.Applied => PresencePresentation.StepUpdate(cur, idx, PresenceStepState.Applied, r.RequestId),
                PresenceSendOutcome.Accepted => PresencePresentation.StepUpdate(cur, idx, PresenceStepState.Accepted, r.RequestId),
                PresenceSendOutcome.Unknown => PresencePresentation.StepUpdate(cur, idx, PresenceStepState.Unknown, r.RequestId),
                PresenceSendOutcome.Conflict => PresencePresentation.StepUpdate(cur, idx, PresenceStepState.Conflict, r.RequestId),
                PresenceSendOutcome.Failed => PresencePresentation.StepUpdate(cur, idx, PresenceStepState.Failed, r.RequestId, r.Retryable, r.Reason ?? ""),
                _ => Queue(cur, idx),
            };
            cur = next;
            Operation = cur;
            if (PresencePresentation.OperationPhase(cur, _now()).Phase == PresencePhase.Done) Finish(cur);
            Raise();
        } } while (_pumpAgain); }
        finally { _pumping = false; }
    }

    PresenceOperation Queue(PresenceOperation op, int i)
    {
        var steps = op.Steps.ToList();
        // The refused step goes back to the queue, and the steps waiting behind it are
        // handed to the port's queue with it.
        for (var j = 0; j < steps.Count; j++)
            if (j == i) steps[j] = steps[j] with { State = PresenceStepState.Queued };
            else if (steps[j].State == PresenceStepState.Waiting) {
                p.Enqueue(steps[j].Request);
                steps[j] = steps[j] with { State = PresenceStepState.Queued };
            }
        return op with { Steps = steps };
    }
}
