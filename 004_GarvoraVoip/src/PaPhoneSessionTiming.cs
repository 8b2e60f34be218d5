/*
 * Holds per-session default time limits, reconnect delays and queue and upload byte budgets, each
 * overridable through init-only properties.
 */
namespace Garvora.Voip;

/// <summary>Session timing and queue budgets.</summary>
public sealed record PaPhoneSessionTiming
{
    /// <summary>
    /// Ten minutes: 10 * 60,000 ms = 600,000 ms.
    /// </summary>
    public long SessionMaxMs { get; init; } = 10 * 60_000;
    public long RenewLeadMs { get; init; } = 60_000;
    public long TicketTtlMs { get; init; } = 30_000;
    public IReadOnlyList<long> BackoffMs { get; init; } = PaWire.ResyncBackoffMs; // reconnect delays
    public int QueueFrames { get; init; } = 128;
    public int QueueBytes { get; init; } = 262144;
    public int UploadBytesPerSec { get; init; } = 262144;
    public int ReadResends { get; init; } = 2;
}
