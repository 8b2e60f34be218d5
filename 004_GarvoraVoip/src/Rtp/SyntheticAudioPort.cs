namespace Garvora.Voip.Rtp;

/// <summary>Deterministic contract double: a ticker pulls a 10 ms source frame,
/// pushes it to capture, and hands a silence frame to the sink (which may feed it back).
/// Reentrancy-guarded so a slow consumer can't pile up timer callbacks.</summary>
public sealed class SyntheticAudioPort(int sampleRate, Func<long, int, short[]>? source = null,
    Action<short[]>? sink = null) : IRtpAudioPort
{
    public int SampleRate => sampleRate; public Action<string>? OnError { get; set; }
    private readonly Lock _lock = new(); private Timer? _timer; private long _pos; private int _busy;
    public void Start(Action<short[]> capture, Action<short[]> playout)
    {
        lock (_lock)
        {
            // One 10 ms frame, e.g. 48000 Hz gives 480 samples.
            int n = sampleRate / 100;
            _timer = new Timer(_ =>
            {
                if (Interlocked.Exchange(ref _busy, 1) == 1) return;
                // _pos advances only after capture returns. Playout gets a fresh zeroed buffer,
                // and the sink sees what playout wrote into it.
                try { capture(source?.Invoke(_pos, n) ?? new short[n]); _pos += n; var b = new short[n]; playout(b); sink?.Invoke(b); }
                catch (Exception) { }
                finally { Volatile.Write(ref _busy, 0); }
            }, null, 0, 10);
        }
    }
    public void Stop() { lock (_lock) { _timer?.Dispose(); _timer = null; } }
}
