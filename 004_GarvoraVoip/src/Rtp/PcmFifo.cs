/*
 * Keeps a queue of PCM samples as a window (_start, _count) over one array. Append copies samples
 * in at the tail, TakeInto copies them out from the head, and KeepLast drops the oldest samples by
 * moving the head.
 */
namespace Garvora.Voip.Rtp;

/// <summary>FIFO buffer of 16-bit PCM samples.</summary>
internal sealed class PcmFifo
{
    private short[] _buf = new short[4096];
    private int _start;
    private int _count;

    public int Count => _count;

    public void Clear()
    {
        _start = 0;
        _count = 0;
    }

    public void Append(short[] x)
    {
        if (x.Length == 0) return;
        // The tail would run past the array, so it grows when the live data itself no longer fits,
        // and otherwise slides the live samples back to index 0.
        if (_start + _count + x.Length > _buf.Length)
        {
            if (_count + x.Length > _buf.Length)
            {
                // genuine growth: new buffer, clean data (start == 0)
                var next = new short[Math.Max(_buf.Length * 2, _count + x.Length)];
                Array.Copy(_buf, _start, next, 0, _count);
                _buf = next;
            }
            else
            {
                // compact within the existing buffer
                Array.Copy(_buf, _start, _buf, 0, _count);
            }
            _start = 0;
        }
        Array.Copy(x, 0, _buf, _start + _count, x.Length);
        _count += x.Length;
    }
    public short[] Take(int n)
    {
        var o = new short[n];
        TakeInto(o);
        return o;
    }

    public void TakeInto(short[] o)
    {
        // Copies fewer samples than asked when the queue is short. Slots of o past the copied
        // count are left untouched, so Take leaves them zero.
        int n = Math.Min(o.Length, _count);
        Array.Copy(_buf, _start, o, 0, n);
        _start += n;
        _count -= n;
        if (_count == 0) _start = 0;
    }

    /// <summary>Keeps only the last n samples.</summary>
    public void KeepLast(int n)
    {
        if (_count <= n) return;
        _start += _count - n;
        _count = n;
    }
}
