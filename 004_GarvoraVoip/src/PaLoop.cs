using System;
using System.Diagnostics;

namespace Garvora.Voip;

// Production loop: an ordered background queue (same discipline the CTI
// owner loop uses) realized as a serial queue + Stopwatch.
public sealed class PaLoop : IPaLoop, IDisposable
{
    private readonly SerialQueue _q;
    /// <summary>
    /// Monotonic clock for elapsed time, so wall-clock jumps do not move NowMs. WallMs is only for
    /// timestamps.
    /// </summary>
    private readonly Stopwatch _mono = Stopwatch.StartNew();

    public PaLoop(Action<Exception>? onError = null) =>
        _q = new SerialQueue("garvora.pa-rpc", onError);

    public long NowMs() => _mono.ElapsedMilliseconds;
    public long WallMs() => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
    public void Post(Action a) => _q.Post(a);
    /// <summary>
    /// Negative delays run as zero, and delays beyond int.MaxValue are capped there, because the
    /// queue takes an int. Disposing the result cancels the timer.
    /// </summary>
    public IDisposable Later(long delayMs, Action a) =>
        new Cancel(_q.Later((int)Math.Clamp(delayMs, 0, int.MaxValue), a));
    public void Drain() => _q.Drain();
    public void Dispose() => _q.Dispose();

    private sealed class Cancel(Cancelable c) : IDisposable
    {
        public void Dispose() => c.Cancel();
    }
}
