namespace Garvora.Voip.Rtc;

/// <summary>Input/output-аудиоустройство ОС (JS MediaDeviceInfo: kind/deviceId/label/groupId).</summary>
public sealed record AudioDevice(string Kind, string Id, string Label, string Group)
{
    /// <summary>
    /// Only the exact, case-sensitive "input" counts; any other Kind reads as not input.
    /// </summary>
    public bool IsInput => Kind == "input";
}
