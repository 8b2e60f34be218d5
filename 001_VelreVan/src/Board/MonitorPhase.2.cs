namespace VelreVan.Board;

/// <summary>
/// A supervisor monitor's path: requesting → waiting for the call → ringing →
/// active → stopping → ended/failed.
/// </summary>
public enum MonitorPhase
{
    /// <summary><c>watch/start</c> in flight, no answer yet.</summary>
    Requesting,

    /// <summary>Armed and waiting for the call.</summary>
    WaitingCall,
    /// <summary>
    /// The monitored call is ringing.
    /// </summary>
    Ringing,
    /// <summary>
    /// The monitor is live on the call.
    /// </summary>
    Active,

    /// <summary><c>watch/stop</c> sent; waiting for the end.</summary>
    Stopping,
    /// <summary>
    /// Ended is a normal finish and Failed an unsuccessful one; no phase follows either.
    /// </summary>
    Ended,
    Failed,
}
