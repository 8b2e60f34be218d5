namespace VelreVan.SelfServe;

/// What the operator may do in self-service.
public enum PhoneSsCapability
{
    Read,
    Write,
    Order,
    Invite,
    Board,
    Monitor,
    Coach,
    Self,
}

/// <summary>
/// Accepted means the server took the command; Applied means it is in effect.
/// </summary>
public enum PhoneSsCommandState { Sending, Accepted, Applied, Failed }

/// <summary>
/// Listen, Whisper and Barge each let the supervisor be heard by more of the call than the last.
/// </summary>
public enum PhoneSsMonitorMode { Listen, Whisper, Barge }

public enum PhoneSsOperatorAction { Ready, Pause, Dnd }
