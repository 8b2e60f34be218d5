/*
 * Phases of a monitor session; an unset value reads as Requesting.
 */
using VelreVan.Api;

namespace VelreVan.Board;

public enum MonitorPhase
{
    Requesting,
    WaitingCall,
    Ringing,
    Active,
    Stopping,
    Ended,
    Failed,
}
