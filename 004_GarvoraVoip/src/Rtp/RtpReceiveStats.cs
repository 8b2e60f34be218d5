namespace Garvora.Voip.Rtp;

/// <summary>
/// Receive statistics per RFC 3550 Appendix A (cycles/max) plus duplicate detection.
/// Not thread-safe — the caller does its own locking.
/// Extended sequence numbers already seen within the last DupWindow numbers
/// count as duplicates and do not increase Received.
/// </summary>
public sealed class RtpReceiveStats
{
    /// <summary>Duplicate window size in packets.</summary>
    public const int DupWindow = 1024;

    /// <summary>
    /// -1 means no packet yet; every other member reports 0 until the first Update.
    /// </summary>
    private long _base = -1;                    // first accepted seq (extended); -1 = not started
    private int _max;                           // highest 16-bit seq
    /// <summary>
    /// Holds the wrap count times 65536, so ExtendedMax is _cycles + _max.
    /// </summary>
    private long _cycles;                       // extended high bits (cycles<<16)
    private readonly bool[] _seen = new bool[DupWindow];
    private long _seenTop = -1;                 // highest idx marked in _seen (-1 = none)

    public long Received { get; private set; }
    public long Duplicates { get; private set; }

    public long ExtendedMax => _base < 0 ? 0 : _cycles + _max;

    public long CyclesCount => _cycles >>> 16;

    /// <summary>
    /// Example: base 65530, one wrap, max 5 gives ExtendedMax 65541 and Expected 12.
    /// </summary>
    public long Expected => _base < 0 ? 0 : ExtendedMax - _base + 1;

    /// <summary>
    /// Can go negative, because late packets numbered before the first one still count in Received.
    /// </summary>
    public long Lost => Expected - Received;

    public bool Started => _base >= 0;

    /// <summary>Ring slot for an extended number; non-negative also for negative inputs.</summary>
    private static int Slot(long ext) => (int)((ext % DupWindow + DupWindow) % DupWindow);

    /// <summary>Returns the extended seq; duplicates do not increase Received.</summary>
    public long Update(int seq)
    {
        if (_base < 0)
        {
            _base = seq; _max = seq; Received = 1;
            Mark(seq);
            return seq;
        }
        long ext;
        // Forward step (within half the sequence space): a seq below _max means a wrap.
        if ((seq - _max & 0xFFFF) < 0x8000)
        {
            // Example: _max 65535, seq 2 gives a forward distance of 3, so one wrap is added and
            // ext is 65538. A seq equal to _max keeps ext unchanged, so it is caught as a
            // duplicate.
            if (seq < _max) _cycles += 0x10000;   // wrapped forward
            _max = seq;
            ext = _cycles + seq;
        }
        else
        {
            // late or reordered: relative to _max, never changes _max/_cycles.
            ext = _cycles + seq - (seq > _max ? 0x10000 : 0);
        }
        // ext can be negative for a late packet before the first wrap. For example, _max 3 and seq
        // 65534 give -2, and Slot maps negatives into range.
        if (IsSeen(ext)) Duplicates++;
        else { Mark(ext); Received++; }
        return ext;
    }

    /// <summary>
    /// Anything DupWindow or more below the top counts as unseen, so a very late repeat is counted
    /// as received again.
    /// </summary>
    private bool IsSeen(long ext) => ext <= _seenTop && _seenTop - ext < DupWindow && _seen[Slot(ext)];

    private void Mark(long ext)
    {
        // Clears slots between the old and the new top so they don't keep stale entries
        if (ext > _seenTop)
        {
            long from = _seenTop < 0 ? ext : _seenTop + 1;
            // A jump of a whole window or more clears the ring at once instead of looping over
            // every skipped number.
            if (ext - from >= DupWindow) Array.Clear(_seen);
            else for (long i = from; i <= ext; i++) _seen[Slot(i)] = false;
            _seenTop = ext;
        }
        else if (_seenTop - ext >= DupWindow) return; // too old, don't mark
        _seen[Slot(ext)] = true;
    }
}
