namespace VelreVan.Calls;

/// <summary>
/// Action table mapping a call-control headset gesture to a phone action — the headset never
/// carries out its own: a ringing call always being answered first, and both the switchhook and
/// the answer button only ever meaning "answer".
/// </summary>
public static class HeadsetControl
{
    /// <summary>
    /// The phone action for <paramref name="signal"/> given the current call state, or
    /// <see cref="HeadsetAction.Nothing"/> when the gesture does nothing right now.
    /// </summary>
    public static HeadsetAction Decide(HeadsetSignal signal, HeadsetCallState s) => signal switch
    {
        HeadsetSignal.HookOffHook or HeadsetSignal.Answer => s.RingingId is { } r
            ? new HeadsetAction.Answer(r)
            : HeadsetAction.Nothing,
        HeadsetSignal.Toggle => s.RingingId is { } r
            ? new HeadsetAction.Answer(r)
            : s.ActiveId is { } a
                ? new HeadsetAction.HangUp(a)
                : HeadsetAction.Nothing,
        HeadsetSignal.HookOnHook => s.ActiveId is { } a ? new HeadsetAction.HangUp(a) : HeadsetAction.Nothing,
        HeadsetSignal.HangUp => s.ActiveId is { } a
            ? new HeadsetAction.HangUp(a)
            : s.RingingId is { } r ? new HeadsetAction.Decline(r) : HeadsetAction.Nothing,
        HeadsetSignal.MuteToggle => s.ActiveId is { } a ? new HeadsetAction.Mute(a, !s.Muted) : HeadsetAction.Nothing,
        _ => HeadsetAction.Nothing,
    };
}
