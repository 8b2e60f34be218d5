namespace Garvora.Voip.Rtp;

/// <summary>RFC 3550 §A.8 interarrival jitter in timestamp units (Q4, integer).</summary>
public sealed class JitterEstimator
{
    // J is stored ×16 (Q4) in an integer so the 1/16 filter has no float drift.
    private long _j16, _prevArrival; private uint _prevTs; private bool _has;
    public void Update(long arrival, uint timestamp)
    {
        // The unsigned difference cast to int gives a signed delta across timestamp wraparound.
        // Differences of 2^30 or more leave J unchanged.
        if (_has) { long d = (int)(timestamp - _prevTs), diff = long.Abs(arrival - _prevArrival - d); if (diff < 1L << 30) _j16 += diff - ((_j16 + 8) >> 4); }
        _prevArrival = arrival; _prevTs = timestamp; _has = true;
    }
    public void Reset() { _has = false; _j16 = 0; }
    public long Jitter => _j16 >> 4;
}
