namespace Garvora.Voip.Rtc;

/// <summary>One enumerated media device for the device picker - the v1 <c>audio-devices</c>
/// verb's wire element, carried as a real type instead of a hand-framed JSON line.</summary>
/// <param name="Kind"><c>"input"</c> (microphones) or <c>"output"</c> (speakers).</param>
/// <param name="Id">The device id fed back to <c>SetAudioInput</c>/<c>SetAudioOutput</c>.</param>
/// <param name="Label">The human-readable device name.</param>
/// <param name="Group">Devices sharing a group id are one physical device (e.g. mic + its headset-jack twin).</param>
public sealed record AudioDevice(string Kind, string Id, string Label, string Group)
{
    /// <summary>True when this is a microphone (input) rather than a speaker (output).</summary>
    public bool IsInput => Kind == "input";
}
