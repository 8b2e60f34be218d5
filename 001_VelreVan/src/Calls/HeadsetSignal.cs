namespace VelreVan.Calls;

/// <summary>Transport-neutral headset/keyboard action.</summary>
public enum HeadsetSignal
{
    /// <summary>
    /// Hook state signals sent by a headset.
    /// </summary>
    HookOffHook,
    HookOnHook,
    Toggle,
    MuteToggle,

    /// <summary>Answer an incoming call.</summary>
    Answer,

    HangUp,
}
