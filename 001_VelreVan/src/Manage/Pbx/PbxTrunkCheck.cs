using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// The bounded overall "is it registered?" check: runs the answer probe once,
/// then reads the machine observation until THIS save is applied and registration is proven
/// or refused, or the budget ends. It owns no timer, and every poll is cancellable.
/// </summary>
public sealed class PbxTrunkCheck
{
    private readonly Func<Task<bool>> _probe;
    private readonly Func<Task<PbxMachineTrunk?>> _machine;
    private readonly Func<TimeSpan, CancellationToken, Task> _delay;
    private readonly Func<DateTimeOffset> _now;

    public PbxTrunkCheck(
        Func<Task<bool>> probe,
        Func<Task<PbxMachineTrunk?>> machine,
        Func<TimeSpan, CancellationToken, Task>? delay = null,
        Func<DateTimeOffset>? now = null)
    {
        _probe = probe; _machine = machine;
        // Task.Delay matches the delegate shape directly; tests can pass their own delay so
        // polling never really waits.
        _delay = delay ?? Task.Delay;
        _now = now ?? (() => DateTimeOffset.UtcNow);
    }

    /// <summary>Answer probe result.</summary>
    public PbxStep Answers { get; private set; } = PbxStep.Idle;
    /// <summary>Registration criterion.</summary>
    public PbxStep Registered { get; private set; } = PbxStep.Idle;
    /// <summary>The machine has not yet applied THIS save.</summary>
    public bool Applying { get; private set; }
    /// <summary>How long after the start the registration verdict arrived.</summary>
    public TimeSpan? AppliedAfter { get; private set; }
    /// <summary>i18n key of the diagnostic on Fail.</summary>
    public string? FailKey { get; private set; }
    /// <summary>The raw SIP code behind FailKey, for the `{code}` argument.</summary>
    public int? FailCode { get; private set; }
    /// <summary>The verifier's fix button for this fail (<see cref="PbxTrunkModel.CheckFix"/>).</summary>
    public string? FixKey { get; private set; }

    public event System.Action? Changed;

    /// <summary>Runs the check from the save acceptance; this only drives the verifier card.</summary>
    public async Task RunAsync(long? savedRev, bool register, CancellationToken ct, long? savedAtMs = null, bool isNew = false)
    {
        // The start time is taken before the probe, so probe time counts against CheckMax, and
        // AppliedAfter is measured from here.
        var t0 = _now();
        Answers = PbxStep.Running; Registered = PbxStep.Idle;
        // Every result is cleared first so a rerun never shows the previous verdict.
        Applying = false; AppliedAfter = null; FailKey = null; FailCode = null; FixKey = null;
        Changed?.Invoke();
        bool answers;
        // A CloseForm error and cancellation propagate; any other probe failure only marks Answers
        // as Fail and the check goes on.
        try { answers = await _probe(); }
        catch (PbxManageException x) when (x.Action == PbxErrorAction.CloseForm) { throw; }
        catch (Exception x) when (x is not OperationCanceledException) { answers = false; }
        // The probe delegate takes no token, so cancellation is checked once it returns.
        ct.ThrowIfCancellationRequested();

        Answers = answers ? PbxStep.Ok : PbxStep.Fail;
        Registered = PbxStep.Running;
        Changed?.Invoke();

        PbxMachineTrunk? last = null;
        // The budget is wall-clock from t0; if the probe used it all up, no poll runs and the
        // timeout branch follows.
        while (_now() - t0 < PbxTrunkModel.CheckMax)
        {
            try { last = await _machine(); }
            catch (PbxManageException x) when (x.Action == PbxErrorAction.CloseForm) { throw; }
            catch (Exception x) when (x is not OperationCanceledException) { last = null; }
            ct.ThrowIfCancellationRequested();
            Applying = !PbxTrunkModel.Applied(last, savedRev, savedAtMs, isNew);
            switch (PbxTrunkModel.RegistrationOutcome(last, savedRev, register, savedAtMs, isNew))
            {
                case PbxCheckOutcome.Ok:
                    Registered = PbxStep.Ok; Applying = false;
                    AppliedAfter = _now() - t0;
                    Changed?.Invoke();
                    return;
                case PbxCheckOutcome.Fail:
                    Registered = PbxStep.Fail; Applying = false;
                    AppliedAfter = _now() - t0;
                    FailKey = PbxTrunkModel.RefusalKey(last?.RegErrorCode, last?.RegErrorKind);
                    FailCode = last?.RegErrorCode;
                    FixKey = PbxTrunkModel.CheckFix(last, register);
                    Changed?.Invoke();
                    return;
            }
            // Neither Ok nor Fail means the save is still being applied or registration is still
            // pending.
            Changed?.Invoke(); // refresh the countdown + tuple while waiting
            await _delay(PbxTrunkModel.CheckPoll, ct);
        }
        // On timeout AppliedAfter and FailCode stay null.
        Registered = PbxStep.Fail; Applying = false;
        // The timeout key is set whether or not the probe answered.
        FailKey = "pmTrkErrTimeout";
        // The fix is chosen from the last observation read, which may be null.
        FixKey = PbxTrunkModel.CheckFix(last, register);
        Changed?.Invoke();
    }
}
