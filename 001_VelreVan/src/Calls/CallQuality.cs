/*
 * Converts a MOS from VoiceQuality.OfCall onto a 1–5 scale and estimates it per interval from
 * counter growth between two MediaStats snapshots. Score and MosOf are inverse linear maps, so MOS
 * 3.6 gives 4.0. Grade maps a score back to MOS to pick a level.
 */
using Garvora.Voip;

namespace VelreVan.Calls;

/// <summary>
/// Клиентская шкала MOS→1-5 для телефонного пути.
/// </summary>
public static class CallQuality
{
    public const float ProblemBelow = 2.5f;

    public static float Score(double lossPct, double? jitterMs, double? rttMs)
        => (float)(VoiceQuality.OfCall(lossPct, jitterMs, rttMs).Mos / 4.5 * 5.0);

    /// <summary>Score (1–5) → MOS (1–4.5).</summary>
    public static double MosOf(float score) => score / 5.0 * 4.5;

    /// <summary>Оценка по приросту счётчиков между снимками; null в окнах без RTP.</summary>
    public static float? Estimate(MediaStats? prev, MediaStats cur)
    {
        var expected = Delta(prev?.PacketsReceived, cur.PacketsReceived);
        var lostDelta = Delta(prev?.PacketsLost, cur.PacketsLost);
        if (expected + lostDelta <= 0) return null;
        // Example: 90 packets received and 10 lost in the window give 10% loss.
        var loss = lostDelta * 100.0 / (expected + lostDelta);
        // The remote-reported fraction can raise the loss but never lower it.
        if (cur.RemoteFractionLost is { } reported) loss = Math.Max(loss, reported * 100.0);
        return Score(loss, cur.JitterMs, cur.RttMs ?? cur.PairRttMs ?? cur.RemoteRttMs);
    }

    public static string Grade(float score) => VoiceQuality.LevelOf(MosOf(score)) switch
    {
        VoiceQuality.Level.Excellent => "excellent",
        VoiceQuality.Level.Good => "good",
        VoiceQuality.Level.Fair => "fair",
        _ => "poor",
    };

    /// <summary>
    /// A null current value gives 0, a null previous value counts from 0, and counters that go down
    /// clamp to 0.
    /// </summary>
    private static long Delta(long? from, long? to) => to is null ? 0 : Math.Max(0, to.Value - (from ?? 0));
}
