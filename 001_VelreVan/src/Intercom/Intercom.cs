/*
 * Enums for intercom call phases, language classes, talk and kiosk states, plus a host seam that
 * hangs up a call by id and shows the stand, staff or talk view.
 */
using System.Diagnostics.CodeAnalysis;
using VelreVan.Api;
using VelreVan.Calls;

namespace VelreVan.Intercom;

public enum CallIntercomPhase
{
    Idle,
    Waiting,
    Connected,
    Failed,
}

public enum LangClass { Human, Expected, Detected }

public interface ICallIntercomHost
{
    string DeviceLabel { get; }

    void Hangup(string callId);

    void ShowStand();

    void ShowStaff(string standDeviceId);

    void ShowTalk(TalkSession session);
}

public enum IntercomTalkState
{
    Idle,
    Talking,
    PeerTalking,
}

public enum KioskLayoutKind
{
    Compact,
    Medium,
    Wide,
}

/// <summary>
/// An unset KioskPhase reads as Loading, the zero member.
/// </summary>
public enum KioskPhase
{
    Loading,
    Unavailable,
    Unbound,
    Pairing,
    Idle,
    Live,
    Offline,
    Paused,
}

public enum KioskPinOutcome
{
    Ok,
    Wrong,
    Paused,
}
