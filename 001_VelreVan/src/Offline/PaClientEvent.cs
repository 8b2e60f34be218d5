namespace VelreVan.Offline;

/// <summary>
/// Events that drive the offline client state. Any mint_* revocation error
/// collapses to <see cref="PaClientEvent.RevokeConfirmed"/> and is cleared by
/// <see cref="PaClientEvent.StatusOk"/>; the client does not mirror the
/// revocation labels as data.
/// </summary>
public abstract record PaClientEvent
{
    /// <summary>Own fresh authoritative status echo, also the
    /// suppressed==false clear event.</summary>
    public sealed record StatusOk(long ServerAtMs) : PaClientEvent;
    /// <summary>
    /// Deadlines are per carrier; a null field in ValidUntil means that carrier has no deadline.
    /// </summary>
    public sealed record PaLease(PaDeadlines ValidUntil, long ServerAtMs) : PaClientEvent;
    /// <summary>Transient errors (not_linked / missing_device_id / network_error /
    /// timeout): truth unchanged, carrier set/profile untouched.</summary>
    public sealed record Noise(string Kind) : PaClientEvent;
    /// <summary>Logout: transition to signed-out and clear the profile.</summary>
    public sealed record Logout : PaClientEvent;
    /// <summary>Any mint_* revocation error.</summary>
    public sealed record RevokeConfirmed : PaClientEvent;
    /// <summary>Daemon tick carrying the current time.</summary>
    public sealed record Clock(long NowMs) : PaClientEvent;
}
