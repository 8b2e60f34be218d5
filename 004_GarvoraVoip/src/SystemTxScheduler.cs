/*
 * Runs each task once on its own thread-pool Timer after the delay, with negative delays clamped
 * to zero. Exceptions from the task are swallowed, and the timer is disposed afterwards. The
 * returned handle cancels by disposing the same timer.
 */
using System;
using System.Threading;

namespace Garvora.Voip;

/// <summary>Default scheduler: one one-shot <see cref="Timer"/> per task, clock from <see cref="Environment.TickCount64"/>.</summary>
public sealed class SystemTxScheduler : ITxScheduler
{
    public static readonly SystemTxScheduler Instance = new();

    public long Now() => Environment.TickCount64;

    public ITxTimer Schedule(long delayMs, Action task)
    {
        Timer? timer = null;
        // A period of -1 makes the timer one-shot.
        timer = new Timer(_ =>
        {
            try { task(); } catch { }
            timer?.Dispose();
        }, null, Math.Max(0L, delayMs), -1L);
        return new TimerHandle(timer);
    }

    sealed class TimerHandle : ITxTimer
    {
        readonly Timer _timer;
        public TimerHandle(Timer timer) => _timer = timer;
        public void Cancel() => _timer.Dispose();
    }
}
