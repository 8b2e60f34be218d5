using VelreVan.Calls;
using VelreVan.Diag;
using Garvora.Voip;

namespace VelreVan.Check;

/// <summary>
/// The *43 sound check: dials the echo service, measures the echo loop when the line can,
/// holds a voice window, hangs up and, for a manual run, asks whether the sound was heard.
/// </summary>
public sealed class SoundCheck
{
    public const string Code = "*43";
    public const int Seconds = 12;
    /// <summary>The voice window after a measured echo loop.</summary>
    public const int VoiceSeconds = 8;
    public const long ConnectTimeoutMs = 25000;
    /// <summary>The call window's test run is 10 s (a *43 itself is 12).</summary>
    public const int CallTestSeconds = 10;
    /// <summary>One second of talking, the sampling step.</summary>
    public const long SampleMs = 1000;
    public const int TickMs = 250;
    ICheckLine _line;
    Func<long> _mono, _wallMs;
    Func<int, Task> _delay;
    SoundCheckRun _run;
    int _gen;

    public SoundCheck(ICheckLine line, Func<long> mono, Func<long> wallMs, Func<int, Task> delay)
    {
        _line = line;
        _mono = mono;
        _wallMs = wallMs;
        _delay = delay;
    }

    public SoundCheckRun Run => _run;

    public event Action Changed;

    /// <summary>
    /// Fires every time an echo loop was measured, with the measurement.
    /// </summary>
    public event Action<EchoLoopReport> LoopMeasured;

    /// <summary>
    /// The result a measurement proved. No echo, or a level worse than Ok, fails it; a
    /// measurement without a quality estimate could not verify.
    /// </summary>
    public static HelpRowResult ResultOf(EchoLoopReport r)
    {
        if (r.NoEcho) return HelpRowResult.NeedsFix;
        var q = r.Quality;
        if (q is null) return HelpRowResult.CouldNotVerify;
        return (int)q.Level > (int)VoiceQuality.Level.Good
            ? HelpRowResult.NeedsFix
            : HelpRowResult.Works;
    }

    /// <summary>
    /// Seconds left of the window after this much call, clamped at zero. Null while the
    /// call has not started talking.
    /// </summary>
    public static int? LeftSeconds(long? talkStartedAt, long now, int seconds = Seconds)
    {
        if (talkStartedAt is not { } from) return null;
        // Whole seconds, rounded down, and a clock that runs backwards counts as zero: 2,600 ms of
        // talking against 12 s leaves 10.
        var elapsed = (int)(Math.Max(0, now - from) / SampleMs);
        return Math.Max(0, seconds - elapsed);
    }

    /// <summary>The call belongs to the active *43 run (answer, watch, hang up).</summary>
    public bool IsCheckCall(string callId)
    {
        var run = _run;
        return run is not null && run.Active && run.CallId == callId;
    }

    /// <summary>
    /// Dials the check. Not while the line is busy or a run is active. An auto run that
    /// cannot dial finishes at once as not verified.
    /// </summary>
    public bool Start(bool auto = false)
    {
        // A finished run, even one still asking its question, does not block a new dial.
        if (_line.Busy || (_run?.Active ?? false)) return false;

        // Taken before dialing so that only an incoming call that arrives later stops the check.
        var incoming = _line.LastIncomingId;
        var id = _line.Dial(Code);
        if (id is null)
        {
            if (!auto) return false;
            // Bumping the generation makes any task from an earlier run stop at its next tick.
            _gen++;
            Set(new SoundCheckRun(Code) { Auto = true });
            Finish(HelpRowResult.CouldNotVerify, ask: false, noConnect: true);
            return true;
        }
        var gen = ++_gen;
        Set(new SoundCheckRun(Code, SoundCheckPhase.Dialing, id) { Auto = auto });
        _ = LoopAsync(gen, id, incoming, auto);
        return true;
    }

    /// <summary>
    /// Runs an auto check and waits for it to end, at most 61 s, then returns its call test.
    /// Null when the check could not start or another run took over.
    /// </summary>
    public async Task<CallTestRun> CallTestAsync(CancellationToken ct = default)
    {
        if (!Start(true)) return null;
        // Start already bumped the generation, so this is the value our own run carries.
        var gen = _gen;
        var done = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged()
        {
            // Another run took over, or ours ended; either way the wait is over.
            if (gen != _gen || _run is { Active: false }) done.TrySetResult();
        }
        Changed += OnChanged;
        try
        {
            // The run may already be finished here (an auto run that could not dial), and then no
            // further Changed would come.
            OnChanged();
            using var reg = ct.Register(() => done.TrySetCanceled(ct));
            // 61 s covers the connect timeout, a measured echo loop and the voice window;
            // past it the run is stopped and its result still returned.
            var timeout = _delay(61000);
            if (await Task.WhenAny(done.Task, timeout) != done.Task && gen == _gen)
            {
                Stop();
                // Stop bumped the generation, so take it again to still return this run's result.
                gen = _gen;
            }
            await done.Task;
            return gen == _gen && _run is { } r ? r.ToCallTest() : null;
        }
        finally
        {
            Changed -= OnChanged;
            // Only our own run is cut down; a stale task that outlived its window must not
            // hang up whatever call came after it.
            if (gen == _gen && _run is { Active: true }) Stop();
        }
    }

    /// <summary>
    /// Stops an active check and hangs up the dialed call.
    /// </summary>
    public void Stop()
    {
        var run = _run;
        if (run is null || !run.Active) return;
        _gen++;
        if (run.CallId is { } callId) _line.Hangup(callId);
        // Only a run still dialing with no sampled second counts as never connected; Finish sets
        // NoConnect from this flag either way.
        Finish(HelpRowResult.NotDone, ask: false, noConnect: run.Stats.Seconds == 0 && run.Phase == SoundCheckPhase.Dialing);
    }

    async Task LoopAsync(int gen, string callId, string incomingBefore, bool auto)
    {
        var started = _mono();
        long? talkAt = null;
        // Starting at -1 means the first second of talking (slot 0) is also sampled.
        var sampledSlot = -1; // nothing sampled yet, slot zero counts
        var sampler = new CallTestSampler();
        var connected = false;
        var alive = true;
        Task<EchoLoopReport> measuring = null;
        var measureTried = false;
        long? voiceFrom = null;
        var seconds = Seconds;
        try
        {
            while (gen == _gen)
            {
                await _delay(TickMs);
                // The run may have been stopped or replaced during the delay.
                if (gen != _gen) return;

                // Another incoming call arrived meanwhile: hang up the check.
                var incomingId = _line.LastIncomingId;
                // The check's own id is excluded in case the line reports its call as incoming.
                if (incomingId is not null && incomingId != incomingBefore && incomingId != callId)
                {
                    // Clearing this stops a running echo measurement through its alive callback.
                    alive = false;
                    _line.Hangup(callId);
                    Finish(HelpRowResult.NotDone, ask: false);
                    return;
                }

                var call = _line.ActiveCall(callId);
                if (call is null)
                {
                    alive = false;
                    // The far end hung up after talking started, so a manual run still asks
                    // whether the sound was heard.
                    if (connected) { Finish(HelpRowResult.NotDone, ask: !auto); return; }
                    Finish(HelpRowResult.CouldNotVerify, ask: false, noConnect: true);
                    return;
                }

                if (call.IsTalking)
                {
                    var now = _mono();
                    connected = true;
                    talkAt ??= now;
                    // An auto run samples the packet counters once per second of talking,
                    // up to ten.
                    if (auto && talkAt is { } spoke)
                    {
                        // Capped at 10, so at most eleven samples, slots 0 to 10, are taken
                        // however long the call lasts.
                        var slot = (int)Math.Min((now - spoke) / SampleMs, 10);
                        if (slot > sampledSlot)
                        {
                            sampledSlot = slot;
                            var stats = await SafeStats(callId);
                            if (gen != _gen) return; // the run was stopped meanwhile
                            // The sampler may return null, for example when a read has nothing to
                            // add; such a read is skipped.
                            var sample = stats is null ? null : sampler.Add(stats, now);
                            if (sample is not null) Update(r => r with { Stats = r.Stats.Add(sample) });
                        }
                    }
                    // The echo loop is measured once, when talking starts; without a meter
                    // the voice window starts at once.
                    if (!measureTried)
                    {
                        measureTried = true;
                        if (_line.EchoLoopMeter(callId) is { } loopMeter)
                        {
                            Update(r => r with { Phase = SoundCheckPhase.Measuring, LeftSec = null });
                            // The measurement stops as soon as the run ends.
                            measuring = SafeMeasure(loopMeter, callId, () => alive && gen == _gen);
                        }
                        else voiceFrom = now;
                    }
                    if (measuring is not null)
                    {
                        // The voice window and timeout wait until the measurement ends; the
                        // connect timeout check below is skipped while talking.
                        if (!measuring.IsCompleted) continue; // keep waiting for the measurement
                        var rep = await measuring;
                        measuring = null;
                        Update(r => r with { Loop = rep });
                        if (rep is not null) LoopMeasured?.Invoke(rep);
                        voiceFrom = _mono();
                        // A measured loop shortens the voice window to 8 s; a failed measurement
                        // keeps the full 12 s.
                        seconds = rep is not null ? VoiceSeconds : Seconds;
                    }
                    if (voiceFrom is not { } from) continue;
                    // An auto run counts the call test's seconds from the start of talking,
                    // a manual one the voice window.
                    var left = auto ? LeftSeconds(talkAt, now, CallTestSeconds) ?? CallTestSeconds
                        : LeftSeconds(from, _mono(), seconds) ?? seconds;
                    Update(r => r with { Phase = SoundCheckPhase.Running, LeftSec = left });
                    if (left > 0) continue;
                    alive = false;
                    _line.Hangup(callId);
                    Update(r => r with { FullWindow = true });
                    Finish(HelpRowResult.NotDone, ask: !auto);
                    return;
                }

                // Reached only while not talking; the timeout is measured from the dial, 25 s.
                if (_mono() - started > ConnectTimeoutMs)
                {
                    // The call never connected. Hang it up so it stops ringing.
                    alive = false;
                    _line.Hangup(callId);
                    Finish(HelpRowResult.CouldNotVerify, ask: false, noConnect: true);
                    return;
                }
            }
        }
        finally
        {
            // Ends a measurement still running for this task.
            alive = false;
        }
    }

    /// <summary>
    /// One read of the call's packet counters, null when it fails.
    /// </summary>
    async Task<MediaStats> SafeStats(string callId)
    {
        try { return await _line.CallStatsAsync(callId); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// The echo loop measurement, null when it fails.
    /// </summary>
    async Task<EchoLoopReport> SafeMeasure(IEchoLoopMeter meter, string callId, Func<bool> alive)
    {
        try { return await EchoLoop.MeasureAsync(meter, callId, alive, _mono, _delay); }
        catch (Exception ex) when (ex is not OutOfMemoryException) { return null; }
    }

    /// <summary>
    /// The user answer to "did you hear the sound?". Heard verifies the check, or takes the
    /// measured loop's result when it told one; not heard means there is a problem.
    /// </summary>
    public void Answer(bool heard)
        => Update(r => r with
        {
            Phase = SoundCheckPhase.Done,
            Result = heard
                ? (r.LoopResult is { } loop && loop != HelpRowResult.CouldNotVerify ? loop : HelpRowResult.Works)
                : HelpRowResult.NeedsFix,
        });

    /// <summary>
    /// Closes an open question without an answer; the verdict already set is kept.
    /// </summary>
    public void DismissQuestion()
    {
        if (_run is { Phase: SoundCheckPhase.Ask })
            Update(r => r with { Phase = SoundCheckPhase.Done });
    }

    /// <summary>
    /// The hang-up paths call this after clearing alive, so a measurement still running ends with
    /// the run.
    /// </summary>
    void Finish(HelpRowResult result, bool ask = false, bool noConnect = false)
        => Update(r => r with
        {
            Phase = ask ? SoundCheckPhase.Ask : SoundCheckPhase.Done,
            // A given verdict stays; otherwise the measured loop decides, and an auto run
            // without one is judged from its packet counters.
            Result = result != HelpRowResult.NotDone ? result
                : r.LoopResult ?? (r.Auto ? CallTest.StatsResult(r.Stats) : result),
            NoConnect = noConnect,
            LeftSec = null,
            FinishedAt = _wallMs(),
        });

    void Update(Func<SoundCheckRun, SoundCheckRun> f)
    {
        // Nothing to change before the first Start.
        if (_run is null) return;
        Set(f(_run));
    }

    void Set(SoundCheckRun r)
    {
        // Records compare by value, so an update that changes nothing raises no Changed event.
        if (r == _run) return;
        _run = r;
        Changed?.Invoke();
    }
}
