using VelreVan.Diag;

namespace VelreVan.Check;

/// <summary>
/// One *43 run. Active between the start of the dial and a verdict.
/// </summary>
public sealed record SoundCheckRun(
    string Code,
    SoundCheckPhase Phase = SoundCheckPhase.Dialing,
    string CallId = null,
    int? LeftSec = null,
    HelpRowResult Result = HelpRowResult.NotDone,
    bool NoConnect = false,
    long? FinishedAt = null,
    EchoLoopReport Loop = null)
{
    /// <summary>
    /// The run came from the call window's auto-result, not from the Checks step.
    /// </summary>
    public bool Auto { get; init; }

    /// <summary>Packet counters sampled from the same call.</summary>
    public CallTestStats Stats { get; init; } = CallTestStats.Empty;

    /// <summary>The whole window was held before the check hung up the call.</summary>
    public bool FullWindow { get; init; }

    /// <summary>
    /// The echo loop and packet counters travel with the run's own no-connect and full-window
    /// flags, so the call test is judged from this run alone.
    /// </summary>
    public CallTestRun ToCallTest() => new(NoConnect, FullWindow, Stats, Loop, Code);

    /// <summary>
    /// Ask and Done are the only phases outside this set; a run waiting on the user's answer no
    /// longer blocks a new Start.
    /// </summary>
    public bool Active => Phase is SoundCheckPhase.Dialing or SoundCheckPhase.Measuring or SoundCheckPhase.Running;

    public HelpRowResult? LoopResult => Loop is null ? null : SoundCheck.ResultOf(Loop);
}
