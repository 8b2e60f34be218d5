namespace Garvora.Voip.Rtp;

/// <summary>
/// Adaptive playout buffer: frames are stored compressed (G.711 = 160 B, Opus = a few hundred B,
/// so ~100 × 20 ms stays in the tens of KB), decoded lazily when the window overlaps, and gaps
/// are concealed — Opus thanks to <see cref="IAudioCodec.DecodeLost"/>, G.711/G.722 via the
/// pitch-repeat <see cref="Plc"/>.
/// Pull() always returns exactly n samples so the consumer clock runs continuously.
/// A jump of more than 1 s away from the read position (sender restart → SSRC change)
/// resyncs instead of emitting a long stretch of concealment; smaller gaps are mid-stream loss,
/// concealed on read.
/// </summary>
public sealed class JitterBuffer
{
    /// <summary>
    /// rate is the PCM sample rate frames are stored and read at; clock is the RTP timestamp tick
    /// rate.
    /// </summary>
    public JitterBuffer (int rate, int clock, int minMs = 40, int maxMs = 200)
    {
        Rate = rate; ClockRate = clock; _minMs = minMs; _maxMs = maxMs;
        _frames = [];
        _lock = new();
        // The initial frame size guess is 20 ms; Put replaces it with each accepted frame's
        // length.
        _frameSamples = rate / 50;
        _plc = new(rate);
        _targetSamples = (long)rate * _minMs / 1000;
    }

    public int Rate { get; }
    public int ClockRate { get; }
    /// <summary>Frames that arrived for playout that already passed (dropped).</summary>
    public long Late { get; private set; }
    public long ConcealedSamples { get; private set; }
    public long TotalSamples { get; private set; }
    /// <summary>Σ (playout backlog in seconds × samples emitted); divided by <see cref="Emitted"/>
    /// this is the per-sample time-averaged jitter-buffer delay in seconds.</summary>
    public double DelaySumSec { get; private set; }
    public long Emitted { get; private set; }
    public long Resyncs { get; private set; }

    private readonly int _minMs, _maxMs;

    private long Ms(int v) => (long)Rate * v / 1000;
    /// <summary>Current target playout delay, ms (adapted from observed jitter).</summary>
    public int TargetMs => (int)(_targetSamples * 1000 / Rate);

    /// <summary>Adapt the target delay to observed RFC-3550 inter-arrival jitter (in clock ticks).</summary>
    public void SetJitter (long jitterTs)
    {
        using var _ = _lock.EnterScope();
        // floor and ceiling from the constructor's min/max delay.
        _targetSamples = Math.Clamp(2 * jitterTs * Rate / ClockRate + _frameSamples, Ms(_minMs), Ms(_maxMs));
    }

    // ---- unwrap SSRC-relative 32-bit ts ----
    private bool _hasExt;
    private long _lastExt;

    /// <summary>Forward-biased extension of a 32-bit clock tick (fine within a few seconds of history each way).</summary>
    private long Unwrap (uint ts32)
    {
        // The first timestamp seeds the extension.
        if (!_hasExt) { _hasExt = true; _lastExt = ts32; return ts32; }
        // A signed 32-bit difference carries steps across wraparound: last 0xFFFFFFF0 and ts32
        // 0x10 give +32. Only forward steps move the reference, so reordered older packets don't
        // pull it back.
        long diff = (int)(ts32 - (uint)_lastExt);
        long ext = _lastExt + diff;
        if (diff > 0) _lastExt = ext;
        return ext;
    }

    private sealed class Frame(byte[] payload, IAudioCodec codec, int samples)
    {
        public readonly byte[] Payload = payload;
        public readonly IAudioCodec Codec = codec;
        public readonly int Samples = samples;
        public short[]? Pcm;
    }

    /// <summary>
    /// Sorted, so index 0 is always the oldest frame.
    /// </summary>
    private readonly SortedList<long, Frame> _frames;   // start sample (at Rate) → frame
    private long NewestEnd()
    {
        if (_frames.Count == 0) return _playPos;
        var last = _frames.Keys[^1];
        return last + _frames.Values[^1].Samples;
    }
    private readonly Lock _lock;
    private long _playPos;           // end (exclusive) of what we've consumed
    private bool _started;
    private int _frameSamples;
    private readonly Plc _plc;
    private long _targetSamples;
    private IAudioCodec? _lastCodec;

    public void Put (uint ts32, byte[] payload, IAudioCodec codec)
    {
        using var _ = _lock.EnterScope();
        // Frames decoded at a different PCM rate, and empty payloads, are ignored.
        if (codec.SampleRate != Rate || payload.Length == 0) return;
        int n = codec.FrameSamples(payload);
        if (n <= 0) return;
        _frameSamples = n;

        // Converts ticks to samples at Rate in long arithmetic. With clock 8000 and rate 48000,
        // tick 160 becomes sample 960.
        long start = Unwrap(ts32) * Rate / ClockRate;
        var f = new Frame(payload, codec, n);

        if (!_started)
        {
            _started = true;
            // Reading starts one target delay before the first frame, so that much buffer builds
            // before real audio plays.
            _playPos = start - _targetSamples;   // start the window one target-delay in the past
            _frames[start] = f;
            return;
        }

        // big jump → resync (source changed: far end restarted, or line resume)
        long bigjump = Ms(1000);
        // A frame more than 1 s ahead, or ending more than 1 s behind, discards everything and
        // restarts the timeline at this frame.
        if (start > _playPos + bigjump || start + n < _playPos - bigjump)
        {
            _frames.Clear();
            _playPos = start - _targetSamples;
            Resyncs++;
            _frames[start] = f;
            return;
        }

        // already played → drop, unless the buffer has drained an idle gap below the play position
        if (start + n <= _playPos)
        {
            // Instead of dropping, an empty buffer rewinds the play position when the frame is at
            // most maxMs behind.
            if (_frames.Count == 0 && _playPos - start <= Ms(_maxMs))
                _playPos = start;   // dead air: the resumed stream slips in under the read pointer
            else
            {
                Late++;
                return;
            }
        }
        // The first copy of a timestamp wins.
        if (_frames.ContainsKey(start)) return; // duplicate
        _frames[start] = f;

        // cap excessive buffering (above the ceiling): drop oldest
        while (_frames.Count > 1 && NewestEnd() - _playPos > Ms(_maxMs) + _frameSamples)
        {
            var key = _frames.Keys[0];
            var oldest = _frames.Values[0];
            _frames.RemoveAt(0);
            _playPos = Math.Max(_playPos, key + oldest.Samples);
        }
    }

    private short[] PcmOf(Frame f)
    {
        if (f.Pcm is { } p) return p;
        // Remembers the codec of the latest decoded frame; FillHoles uses it for DecodeLost.
        _lastCodec = f.Codec;
        short[] d;
        try { d = f.Codec.Decode(f.Payload); }
        catch { d = new short[f.Samples]; }
        if (d.Length != f.Samples)
        {
            // pad or trim to the metadata length so holes and clamps stay in step
            if (d.Length > f.Samples) d = d[..f.Samples];
            else { var fix = new short[f.Samples]; d.CopyTo(fix, 0); d = fix; }
        }
        // Cached, so each frame is decoded at most once.
        f.Pcm = d;
        return d;
    }

    /// <summary>Read n samples at the playout position; always length n.</summary>
    public short[] Pull (int n)
    {
        using var _ = _lock.EnterScope();
        // Before any frame arrives: silence, and no statistics are counted.
        if (!_started) return new short[n];

        // backlog well above the target: skip a quiet window to drain toward the target
        long backlog = NewestEnd() - _playPos;
        // Drains only when the backlog exceeds the target by more than two frames, and only by
        // skipping a fully buffered window with RMS below 300. Skipped samples are not counted in
        // Emitted.
        if (backlog > _targetSamples + 2 * _frameSamples)
        {
            var peek = Read(_playPos, n);
            if (peek != null && Tones.Rms(peek) < 300)
            {
                _playPos += n;
                DropBefore(_playPos);
            }
        }

        var out_ = Read(_playPos, n);
        short[] outp;
        // A full window still goes through the Plc so it is blended after a loss and enters pitch
        // history.
        if (out_ != null) outp = _plc.Good(out_);
        else outp = FillHoles(_playPos, n);   // PLC pitch-repeat per hole

        // Backlog is measured before the play position advances past this window.
        long continuousDelay = Math.Max(0, NewestEnd() - _playPos);
        DelaySumSec += (double)continuousDelay / Rate * n;
        Emitted += n;
        TotalSamples += n;
        _playPos += n;
        DropBefore(_playPos);
        return outp;
    }

    /// <summary>Index of the rightmost frame whose start ≤ pos, or −1 if none. O(log n).</summary>
    private int FloorIndex (long pos)
    {
        var s = _frames.Keys;
        int lo = 0, hi = s.Count - 1, idx = -1;
        while (lo <= hi)   // O(log n): read runs twice per pull and can span 100 frames
        {
            int mid = (lo + hi) >> 1;
            if (s[mid] <= pos) { idx = mid; lo = mid + 1; }
            else hi = mid - 1;
        }
        return idx;
    }

    /// <summary>Gather n actual samples from buffered frames starting at pos (null if any part of the window isn't covered).</summary>
    private short[]? Read (long from, int n)
    {
        var outp = new short[n];
        long p = from;
        int got = 0;
        while (got < n)
        {
            int idx = FloorIndex(p);
            if (idx < 0) return null;
            (long start, Frame f) = (_frames.Keys[idx], _frames.Values[idx]);
            int off = (int)(p - start);
            // p lies in a gap after this frame.
            if (off >= f.Samples) return null;   // out of range
            var pcm = PcmOf(f);
            int take = Math.Min(n - got, f.Samples - off);
            Array.Copy(pcm, off, outp, got, take);
            got += take;
            p += take;
        }
        return outp;
    }

    /// <summary>Partial/missing window: copy whatever buffered frames cover, then fill each gap with the codec's
    /// DecodeLost (given the payload of the first frame at or after the gap end when it starts one frame length after
    /// the gap start), falling back to the PLC. If any real samples were present the window is passed through the Plc
    /// so its boundaries stay click-free.</summary>
    private short[] FillHoles (long from, int n)
    {
        var outp = new short[n];
        var have = new bool[n];
        for (int idx = 0; idx < _frames.Count; idx++)
        {
            long s = _frames.Keys[idx];
            // Looks back four frame lengths so a frame that starts before the window but overlaps
            // it still contributes.
            if (s < from - _frameSamples * 4L || s >= from + n) continue;
            var pcm = PcmOf(_frames.Values[idx]);
            for (int i = 0; i < pcm.Length; i++)
            {
                long o = s + i - from;
                if (o < 0 || o >= n) continue;
                outp[o] = pcm[i];
                have[o] = true;
            }
        }
        int k = 0; bool any = false;
        while (k < n)
        {
            if (have[k]) { k++; any = true; continue; }
            int e = k; while (e < n && !have[e]) e++;
            // the first frame at or after the gap end — its bytes may help decode the hole
            byte[]? payload = null;
            for (int idx = 0; idx < _frames.Count; idx++)
                if (_frames.Keys[idx] >= from + e) { if (_frames.Keys[idx] - (from + k) == _frames.Values[idx].Samples) payload = _frames.Values[idx].Payload; break; }
            var decoded = _lastCodec?.DecodeLost(e - k, payload);
            // A DecodeLost result is used only if it has exactly the gap length; null, no codec
            // yet, or a wrong length falls back to the Plc.
            var fill = decoded is { Length: var fl } && fl == e - k ? decoded : _plc.Conceal(e - k);
            Array.Copy(fill, 0, outp, k, e - k);
            ConcealedSamples += e - k;
            k = e;
        }
        // All-concealed windows skip Plc.Good, so synthesis isn't stored as good history and the
        // loss run continues.
        if (!any) return outp;        // no real PCM in the window: all of it was concealed
        return _plc.Good(outp);
    }

    private void DropBefore (long pos)
    {
        // Removes only frames that end at or before pos; a frame straddling pos stays.
        while (_frames.Count > 0 && _frames.Keys[0] + _frames.Values[0].Samples <= pos)
            _frames.RemoveAt(0);
    }

    public void Reset ()
    {
        // Counters, the target delay and _lastCodec survive; the next Put reseeds the timeline and
        // timestamp extension.
        using var _ = _lock.EnterScope();
        _frames.Clear();
        _started = false;
        _hasExt = false;
        _plc.Reset();
    }
}
