using static VelreVan.Calls.VoiceQuality;

namespace VelreVan.Check;

/// <param name="NoConnect">相手に達しなかった (無応答・着信拒否・タイムアウトを含む)。</param>
/// <param name="FullWindow">計測窓が最後まで回った。</param>
/// <param name="Loop">折り返し録音の採点。相手に達しなかったか録音まで進まなかったときは null。</param>
/// <param name="Code">録音へ折り返す special code。</param>
public sealed record CallTestRun(bool NoConnect, bool FullWindow, CallTestStats Stats, EchoLoopReport? Loop = null,
                                 string Code = "*43")
{
    /// <summary>
    /// Shared instance for a call that never reached the peer: no window and empty stats.
    /// </summary>
    public static readonly CallTestRun NotConnected = new(true, false, CallTestStats.Empty);
}
