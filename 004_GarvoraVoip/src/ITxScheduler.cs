/*
 * Clock plus delayed tasks: Schedule takes a delay in milliseconds and returns a cancellable
 * timer.
 */
namespace Garvora.Voip;

public interface ITxScheduler
{
    long Now();
    ITxTimer Schedule(long delayMs, Action task);
}

public interface ITxTimer
{
    void Cancel();
}
