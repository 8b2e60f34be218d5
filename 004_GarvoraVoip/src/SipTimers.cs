namespace Garvora.Voip;

/// <summary>RFC 3261 §17 timer values (ms).</summary>
public sealed record SipTimers(long T1 = 500, long T2 = 4000, long T4 = 5000)
{
    /// <summary>Timer B/F = 64 * T1.</summary>
    public long B => 64 * T1;
}
