namespace VelreVan.Calls;

/// <summary>
/// What a headset gesture asks the phone to do; <see cref="Nothing"/> when it does nothing now.
/// </summary>
public abstract record HeadsetAction
{
    public static readonly HeadsetAction Nothing = new None();

    public sealed record None : HeadsetAction;
    public sealed record Answer(string CallId) : HeadsetAction;
    public sealed record Decline(string CallId) : HeadsetAction;
    public sealed record HangUp(string CallId) : HeadsetAction;
    public sealed record Mute(string CallId, bool On) : HeadsetAction;
}
