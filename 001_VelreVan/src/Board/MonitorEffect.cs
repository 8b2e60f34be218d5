using VelreVan.SelfServe;

namespace VelreVan.Board;

/// <summary>
/// Pure intent describing an action for the I/O edge to execute.
/// </summary>
public abstract record MonitorEffect
{
    /// <summary>POST the start request and await the outcome.</summary>
    public sealed record SendStart(MonitorStartRequest Request) : MonitorEffect;

    /// <summary>POST a mode-change command for an active monitor.</summary>
    public sealed record SendMode(string MonitorId, PhoneSsMonitorMode Mode) : MonitorEffect;

    /// <summary>POST a stop command for this supervisor's active monitor.</summary>
    public sealed record SendStop(string MonitorId) : MonitorEffect;

    /// <summary>Hang up the monitoring leg.</summary>
    public sealed record HangUp(string SipCallId) : MonitorEffect;

    /// <summary>
    /// Render the supervisor's footer for a mode set outside a mode command.
    /// Unlike <see cref="SendMode"/> it carries no monitorId.
    /// </summary>
    public sealed record Relabel(string? SipCallId, PhoneSsMonitorMode Mode) : MonitorEffect;
}
