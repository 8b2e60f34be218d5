namespace VelreVan.Calls;

/// <summary>The one-step flow's visible phase machine.</summary>
public enum ConnectPhase
{
    /// <summary>
    /// Phases of the one-step connect flow.
    /// </summary>
    Preparing,
    CallingYou,
    Dialing,
    Connected,
    Ended,
    Failed,
}
