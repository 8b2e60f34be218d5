
/*
 * Enums for push-to-talk and intercom mode, presence, mic, floor, link, stand, pairing, knock and
 * entry states, plus a store that loads a nullable device id and secret per owner and location,
 * and saves them.
 */
namespace VelreVan.Intercom;

public enum TalkMode
{
    Ptt,
    Handsfree,
}

public enum TalkPresence
{
    OnLine,
    OffLine,
    Declined,
}

public enum TalkMicState
{
    Idle,
    Talking,
    FloorBusy,
    Listening,
    MutedPeerTalking,
    MutedPlayback,
}

public enum TalkFloorAction
{
    None,
    On,
    Off,
}

public enum TalkLinkStatus
{
    Off,
    Connecting,
    Ready,
    Offline,
    Refused,
}

public enum IntercomStandKind
{
    Mine,
    Free,
    Offline,
    Busy,
    This,
}

public enum IntercomStandTap
{
    OpenPoint,
    Open,
    Connect,
    Explain,
}

public enum IntercomPairState
{
    None,
    Paired,
    PeerOffline,
}

public enum IntercomKnockState
{
    None,

    Ringing,

    Accepting,

    Accepted,

    Taken,

    Gone,

    Revoked,
}

/// <summary>
/// Same members in the same order as TalkLinkStatus, so a numeric cast between the two lines up
/// only while both lists stay in step.
/// </summary>
public enum IntercomKnockLinkStatus
{
    Off,
    Connecting,
    Ready,
    Offline,
    Refused,
}

public enum IntercomEntryState
{
    Hidden,
    Off,
    Issue,
    Talk,
    Pair,
    None,
}

public enum IntercomEntryQr
{
    Hidden,
    On,

    Dimmed,
}

public enum IntercomEntryTap
{
    None,
    Enable,
    Issue,
    OpenTalk,
    OpenTalks,
    OpenPair,
    OpenHub,
}

/// <summary>
/// Shares names with TalkMicState at other numbers: Listening is 1 here and 3 there, and
/// MutedPlayback is 2 versus 5, so convert by name.
/// </summary>
public enum IntercomMicState
{
    Off,
    Listening,
    MutedPlayback,
    MutedPeerTalking,
}

public interface IIntercomSecrets
{
    (string DeviceId, string Secret)? Load(string ownerId, string locationId);

    void Save(string ownerId, string locationId, string deviceId, string secret);
}
