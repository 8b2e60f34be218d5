// Stand-in for the maker's Windows platform kit (Garvora.Platform.Power): keeps the PC and its
// display awake while any hold is open (SetThreadExecutionState).
using System.Runtime.InteropServices;

namespace Garvora.Platform.Power;

public static class KeepAwake
{
    private const uint EsContinuous = 0x80000000;
    private const uint EsSystemRequired = 0x00000001;
    private const uint EsDisplayRequired = 0x00000002;
    private static readonly object Gate = new();
    private static int _holds;

    [DllImport("kernel32.dll")]
    private static extern uint SetThreadExecutionState(uint flags);

    /// <summary>Keeps the PC awake until the returned hold is disposed.</summary>
    public static IDisposable Hold(string reason)
    {
        lock (Gate)
        {
            if (_holds++ == 0) Set(EsContinuous | EsSystemRequired | EsDisplayRequired);
        }
        return new Holding();
    }

    private static void Release()
    {
        lock (Gate)
        {
            if (--_holds == 0) Set(EsContinuous);
        }
    }

    private static void Set(uint flags)
    {
        try { SetThreadExecutionState(flags); }
        catch (Exception e) when (e is DllNotFoundException or EntryPointNotFoundException) { }
    }

    private sealed class Holding : IDisposable
    {
        private int _done;

        public void Dispose()
        {
            if (Interlocked.Exchange(ref _done, 1) == 0) Release();
        }
    }
}
