namespace VelreVan.Calls;

/// <summary>
/// Gating for the OS media-key capture: capture exists to answer a ringing line and
/// hang up — the rest of the time the keys stay with other media apps.
/// </summary>
public static class MediaKeyPolicy
{
    /// <summary>Whether the media keys should be captured right now.</summary>
    /// <param name="enabled">Whether the device handling is armed app-wide.</param>
    /// <param name="s">The call state the gate reads.</param>
    public static bool Capture(bool enabled, HeadsetCallState s) => enabled && s.InCall;
}
