/*
 * Holds settings for a run of periodic bursts and a result record of counts, per-burst delays and
 * summary statistics, from which a loss percentage is derived.
 */
using System.Collections.Generic;

namespace VelreVan.Check;

public sealed record EchoLoopConfig
{
    public int Bursts { get; init; } = 7;
    public int PeriodMs { get; init; } = 800;
    public int ChirpMs { get; init; } = 120;
    public int LeadMs { get; init; } = 300;
    public int TailMs { get; init; } = 1500;
    public int MaxDelayMs { get; init; } = 1500;
    public int RefineMs { get; init; } = 250;
    public float Amplitude { get; init; } = 8000f;
    public double DetectRho { get; init; } = 0.5;

    /// <summary>
    /// With defaults, 300 + 7 × 800 + 1500 = 7400 ms.
    /// </summary>
    public int TotalMs => LeadMs + Bursts * PeriodMs + TailMs;
}

public sealed record EchoLoopResult(
    int Sent,
    int Received,
    IReadOnlyList<double> DelaysMs,
    IReadOnlyList<double> Rhos,
    double? DelayMedianMs,
    double? DelayMinMs,
    double? DelayMaxMs,
    double? DelayJitterMs,
    double? Fidelity,
    double? LevelDb,
    double? SnrDb,
    bool HeardPbx)
{
    /// <summary>
    /// Zero sent counts as 100% loss instead of dividing by zero; 7 sent and 5 received gives 200 /
    /// 7 ≈ 28.6.
    /// </summary>
    public double LossPct => Sent != 0 ? (Sent - Received) * 100.0 / Sent : 100.0;
}
