/*
 * Runs posted actions one after another on a dedicated background thread that drains a blocking
 * collection. Delayed actions use a timer that posts back onto the same queue, and a Cancelable
 * can stop them before they run. Exceptions go to the onError callback, and the loop keeps going.
 */
using System.Collections.Concurrent;

namespace Garvora.Voip;

/// <summary>
/// A single background thread that runs posted actions one at a time, in the
/// order they were posted.
/// </summary>
public sealed class SerialQueue : IDisposable
{
    private readonly BlockingCollection<Action> _work = new();
    private readonly Thread _thread;
    private readonly Action<Exception> _onError;
    private volatile bool _disposed;

    public SerialQueue(string name, Action<Exception>? onError = null)
    {
        _onError = onError ?? (_ => { });
        _thread = new Thread(Run) { IsBackground = true, Name = name };
        _thread.Start();
    }

    public bool IsCurrent => Thread.CurrentThread == _thread;
    public bool IsDisposed => _disposed;

    public void Post(Action action)
    {
        if (_disposed) return;
        // Dispose can complete the collection between the flag check and Add, so the resulting
        // InvalidOperationException is swallowed and the late item is dropped.
        try { _work.Add(action); } catch (InvalidOperationException) { }
    }

    public Cancelable Later(int ms, Action action)
    {
        var cancelable = new Cancelable();
        if (_disposed) { cancelable.Cancel(); return cancelable; }
        cancelable.Timer = new Timer(_ =>
        {
            // Cancellation is checked when the timer fires and again when the queued item runs, so
            // a Cancel that lands in between still stops the action.
            if (!cancelable.IsCancelled) Post(() => { if (!cancelable.IsCancelled) action(); });
        }, null, Math.Max(0, ms), Timeout.Infinite);
        return cancelable;
    }

    /// <summary>Block until every previously posted item has run, or for at most
    /// ten seconds.</summary>
    public void Drain()
    {
        // Waiting here on the queue's own thread would block the very item that sets the gate.
        if (IsCurrent) return;
        using var gate = new ManualResetEventSlim();
        Post(gate.Set);
        gate.Wait(TimeSpan.FromSeconds(10));
    }

    private void Run()
    {
        foreach (var action in _work.GetConsumingEnumerable())
        {
            try { action(); }
            catch (Exception e) { _onError(e); }
        }
    }

    public void Dispose()
    {
        _disposed = true;
        _work.CompleteAdding();
    }
}

public sealed class Cancelable
{
    private volatile bool _cancelled;
    internal Timer? Timer;
    public bool IsCancelled => _cancelled;
    public void Cancel()
    {
        _cancelled = true;
        Timer?.Dispose();
    }
}
