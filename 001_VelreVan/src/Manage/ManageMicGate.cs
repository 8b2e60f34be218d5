namespace VelreVan.Manage;

/// <summary>
/// The pure decision behind the window's microphone permission requests:
/// grant only a microphone-only request from the page's own origin while
/// no call is active.
/// </summary>
public static class ManageMicGate
{
    public enum Decision { Grant, Deny }

    /// <summary>
    /// Short-circuit order means pageOrigin is normalised only after microphoneOnly holds and
    /// requestOrigin is non-null, so callers must pass a non-null page origin then.
    /// </summary>
    public static Decision Decide(
        bool microphoneOnly, string? requestOrigin,
        string? pageOrigin, bool callActive) =>
        microphoneOnly &&
        requestOrigin is not null &&
        ManageWebPolicy.NormalizeOrigin(requestOrigin) ==
            ManageWebPolicy.NormalizeOrigin(pageOrigin!) &&
        !callActive
        ? Decision.Grant : Decision.Deny;
}
