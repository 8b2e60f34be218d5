namespace VelreVan.Calls;

/// <summary>
/// Target state for a call-control headset's indicator LEDs.
/// </summary>
public sealed record HeadsetLeds(bool OffHook, bool Ring, bool Mute)
{
    /// <summary>
    /// LEDs that reflect the exposed call-control state: the line is off-hook while a call
    /// holds it, the ring cadence is on only while an offer is unanswered, and mute is shown
    /// only during a connected call.
    /// </summary>
    public static HeadsetLeds Of(HeadsetCallState s) =>
        new(
            OffHook: s.ActiveId is not null,
            Ring: s.RingingId is not null && s.ActiveId is null,
            Mute: s.ActiveId is not null && s.Muted);
}
