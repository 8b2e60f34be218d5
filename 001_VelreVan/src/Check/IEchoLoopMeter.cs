namespace VelreVan.Check;

/// Where a sound check is.
public enum SoundCheckPhase { Dialing, Measuring, Running, Ask, Done }

/// Measures the echo loop of a running test call.
public interface IEchoLoopMeter
{
    /// <summary>
    /// The result says whether the meter could attach to the given call.
    /// </summary>
    Task<bool> ArmAsync(string callId);
    Task<EchoLoopLive> LiveAsync();
    Task StartSignalAsync();
    Task<EchoLoopReport> FinishAsync();
    /// <summary>
    /// Cancel is synchronous and returns nothing, so it can be called from teardown paths that
    /// cannot await.
    /// </summary>
    void Cancel();
}
