using VelreVan.Api;

namespace VelreVan.Ring;

/// <summary>
/// Pure core of "should this device still pull history over the
/// cloud". Poll policy is domain, no platform reference.
/// </summary>
public static class PaLiveOffload
{
    /// <summary>Grace in which your own fresh call spares the cloud.</summary>
    public const long TalkMineGraceMs = 12_000;

    /// <summary>The PBX delivered this talk as its own row.</summary>
    public static bool TalkFromPbx(PaDataState pa, RingBoard board) =>
        pa.PbxLive && board.MyCallsSource == "pbx";

    /// <summary>True when the cloud is still needed for the live
    /// surface.</summary>
    public static bool CloudNeeded(PaDataState pa, RingBoard board, long? talkingForMs)
    {
        // An unhealthy PBX always needs the cloud, talking or not.
        if (!pa.PbxHealthy) return true;
        // When healthy and not talking, the cloud is not needed.
        if (talkingForMs is not { } held) return false;
        // The PBX delivered this talk as its own row: the cloud has
        // nothing left to argue (see TalkFromPbx).
        if (TalkFromPbx(pa, board)) return false;
        // Fresh, and your own: spare the PBX and the battery.
        if (pa.PbxLive && held < TalkMineGraceMs) return false;
        return true;
    }

    /// <summary>Fast polling stays; otherwise only a talking line on a
    /// healthy PBX keeps a slow cloud tick. Null = stop.</summary>
    public static long? PollMs(
        PaDataState pa, bool ringing, bool awaitingAnswer, bool homeStrip, bool talking)
    {
        var ms = RingPoll.IntervalMs(ringing, awaitingAnswer, homeStrip);
        // Intervals under 10 s from RingPoll pass through unchanged.
        if (ms < 10_000) return ms;
        // Slower polling survives only as a 15 s tick while talking on a healthy PBX.
        if (!talking || !pa.PbxHealthy) return null;
        return 15_000;
    }
}
