/*
 * Tracks which packet indexes were already seen in a sliding window behind the highest one. Check
 * only classifies an index and Commit records it. Accept does both in one step, while SrtpContext
 * calls them apart so that only authenticated packets are recorded.
 */
namespace Garvora.Voip.Rtp;

/// <summary>RFC 3711 §3.3.2: защита от replay и слишком старых пакетов (64-битная битмаска).
/// Не commit'ит (Check) — auth-тег должен быть проверен до Commit, иначе forge-пакет отравит ROC.</summary>
public sealed class ReplayWindow
{
    public enum Verdict { Accept, Replay, TooOld }

    private readonly int size;

    private long _top = -1;

    private ulong _bits;

    public ReplayWindow(int size = 64) => this.size = size;

    public Verdict Check(long index)
    {
        if (_top < 0 || index > _top)
        {
            return Verdict.Accept;
        }

        long d = _top - index;
        if (d >= size)
        {
            return Verdict.TooOld;
        }

        // Bit d stands for index top−d. For example, top 100 and index 97 give d 3, and if bit 3
        // is set the packet is a replay.
        return ((long)_bits & (1L << (int)d)) == 0 ? Verdict.Accept : Verdict.Replay;
    }

    public void Commit(long index)
    {
        if (_top < 0)
        {
            _top = index;
            _bits = 1;
            return;
        }

        if (index > _top)
        {
            long shift = index - _top;
            // Advancing the top by shift ages every bit, and a jump of 64 or more clears the whole
            // window.
            _bits = shift >= 64 ? 0 : _bits << (int)shift;
            _bits |= 1;
            _top = index;
            return;
        }

        long d = _top - index;
        if (d < (long)size)
        {
            _bits |= 1UL << (int)d;
        }
    }

    public Verdict Accept(long index)
    {
        var v = Check(index);
        if (v == Verdict.Accept)
        {
            Commit(index);
        }

        return v;
    }
}
