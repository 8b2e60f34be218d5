namespace Garvora.Peer;

using System.Collections.Concurrent;

//Исполнитель одного узла: Post немедленно, Io в ThreadPool, Schedule через Timer, но все таски одного узла сериализуются в один поток
public sealed class P2pExec : IP2pExec, IDisposable
{
    /// <summary>
    /// The default BlockingCollection is backed by a FIFO queue, so posted tasks run in posting
    /// order.
    /// </summary>
    private readonly BlockingCollection<Action> _q = [];
    private readonly Thread _thread;
    private readonly System.Diagnostics.Stopwatch _mono = System.Diagnostics.Stopwatch.StartNew();
    private readonly Action<string> _log;

    public P2pExec(string name = "p2p-node", Action<string>? log = null)
    {
        _log = log ?? (static _ => { });
        _thread = new Thread(Loop) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public bool OnNodeThread => ReferenceEquals(Thread.CurrentThread, _thread);

    private void Loop()
    {
        try
        {
            // After CompleteAdding the loop still drains the queued tasks, then ends.
            foreach (var task in _q.GetConsumingEnumerable())
            {
                try { task(); }
                catch (Exception ex) when (ex is not OutOfMemoryException) { _log($"p2p: задача узла упала ({ex.GetType().Name})"); } //id: сбой одной задачи не останавливает поток узла
            }
        }
        catch (ObjectDisposedException) { }
    }
    public void Post(Action task)
    {
        try { _q.Add(task); }
        catch (InvalidOperationException) { } //id: после Dispose задача молча отбрасывается
    }

    //id: отложенное тело проходит через Post и проверяет отмену на потоке узла
    public Action Schedule(long delayMs, Action task)
    {
        // The flag is read again on the node thread, so a cancel that lands between Post and the
        // run still skips the task.
        int cancelled = 0;
        // Negative delays are clamped to 0, and the infinite period makes the timer fire only
        // once.
        var timer = new Timer(_ => { if (Volatile.Read(ref cancelled) == 0) Post(() => { if (Volatile.Read(ref cancelled) == 0) task(); }); },
            null, Math.Max(0, delayMs), Timeout.Infinite);
        return () => { Interlocked.Exchange(ref cancelled, 1); timer.Dispose(); };
    }
    public long NowSec() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();
    /// <summary>
    /// These are monotonic milliseconds since construction, so unlike NowSec they ignore wall-clock
    /// changes.
    /// </summary>
    public long NowMs() => _mono.ElapsedMilliseconds;

    public void Io(Action task)
    {
        ThreadPool.UnsafeQueueUserWorkItem(_ => {
            try { task(); }
            catch (Exception ex) when (ex is not OutOfMemoryException) { _log($"p2p: ввод-вывод упал ({ex.GetType().Name})"); } //id: сбой задачи ввода-вывода лишь пишется в журнал
        }, null);
    }
    public void Dispose() => _q.CompleteAdding();
}
