/*
 * Holds a presence model as enums and one port. The enums cover presence buttons, phases, current
 * values and icons; step, send and local outcomes; footer kinds, actions and tones; and device,
 * queue and quick-action kinds. IPresenceRowPort sends, enqueues, dequeues and checks a
 * PresenceRequest, refreshes, and writes the auto-answer flag.
 */
using System;
using System.Diagnostics.CodeAnalysis;
using System.Threading.Tasks;
using VelreVan;
using VelreVan.Api;
using VelreVan.Cache;

namespace VelreVan.Home;

public enum PresenceButton
{
    OnSite,
    Dnd,
    AutoAnswer,
}

public enum PresencePhase
{
    Idle,
    Sending,
    AwaitingPbx,
    SavingLocal,
    QueuedOffline,
    NeedsConfirm,
    Unconfirmed,
    Failed,
    Conflict,
    Done,
}

public enum PresenceCurrent
{
    Here,
    Away,

    CallsPaused,

    DeskPhone,

    On,
    Off,
    Paused,

    Unavailable,
    Unknown,
}

/// <summary>
/// Here, Away and CallsPaused are 0 to 2 here as in PresenceCurrent, but later members differ
/// (DeskPhone is 3 there, DndOn is 3 here), so map the two by name.
/// </summary>
public enum PresenceIcon
{
    Here,
    Away,
    CallsPaused,

    DndOn,
    DndOff,

    AutoOn,
    AutoOff,

    AutoPaused,

    Unknown,
    Queued,
    Error,

    DeskPhone,

    Unavailable,
}

public enum PresenceStepState
{
    Queued,
    Waiting,
    Sending,
    Accepted,
    Applied,
    Failed,
    Unknown,
    Conflict,
    Skipped,
}

public enum PresenceLocalOutcome
{
    Saving,
    Saved,
    Failed,
}

public enum PresenceFooterKind
{
    Facts,

    Unknown,

    Sending,

    Slow,

    ServiceCall,

    SavingLocal,

    Partial,

    Queued,

    StaleAsk,

    Unconfirmed,

    Failed,

    PartialFailed,

    ChangedElsewhere,

    ChangingElsewhere,
}

public enum PresenceFooterDoes
{
    Cancel,
    Retry,
    Check,
    Apply,
    Discard,
    Sound,
}

public enum PresenceFooterTone
{
    Info,
    Progress,
    Warning,
    Error,
}

public enum PresenceSendOutcome
{
    Applied,
    Accepted,
    Unknown,
    Conflict,
    Failed,
    Offline,
}

public enum PresenceServiceCall
{
    Ready,
    InCall,
    NotReady,
}

public enum QueueMemberState
{
    Off,
    Paused,
    OffHours,
    Active,
}

public enum DeviceIcon
{
    Hidden,
    Shown,

    DisabledActiveCall,
}

/// <summary>
/// Values are pinned, so Online (0) is the default and reordering keeps each number; Unknown is 2
/// here but 6 in DeviceKind.
/// </summary>
public enum DeviceStatus
{
    Online = 0,
    Offline = 1,
    Unknown = 2,
    WakeReady = 3,
    Disabled = 4,
}

public enum DeviceKind
{
    Android = 0,
    Ios = 1,
    Desktop = 2,
    Browser = 3,
    Extension = 4,
    DeskPhone = 5,
    Unknown = 6,
}

public enum QuickKind
{
    Dial,
    Colleagues,
    DndOn,
    DndOff,
    Home,
}

public enum DeviceDay
{
    Today,
    Yesterday,
    Tomorrow,
    Other,
}

public enum RingPlanNotice
{
    None,

    NotIncluded,

    GroupOnlyDirect,
}

/// <summary>
/// OnSite (0) and Dnd (1) match PresenceButton, but casting PresenceButton.AutoAnswer (2) here
/// yields a value with no member.
/// </summary>
public enum PresenceField
{
    OnSite,
    Dnd,
}

public enum PresenceExecKind
{
    None,

    Pending,

    Queued,

    NeedsConfirm,

    Unknown,

    Failed,

    Conflict,
}

public enum PresenceReconnect
{
    Send,

    Ask,

    Drop,
}

public enum PresenceTone
{
    Accent,

    Warm,

    Neutral,
}

public enum PresenceInteraction
{
    Command,

    Refresh,

    CheckResult,

    Explain,

    Disabled,
}

/// <summary>
/// Refresh (1) and Explain (3) share numbers with PresenceInteraction, while Command is 4 here and
/// 0 there.
/// </summary>
public enum PresencePlanKind
{
    Ignored,

    Refresh,

    Check,

    Explain,

    Command,
}

public interface IPresenceRowPort
{
    Task<PresenceSendResult> SendAsync(PresenceRequest request);

    void Enqueue(PresenceRequest request);

    void Dequeue(PresenceRequest request);

    Task CheckAsync(PresenceRequest request);

    Task RefreshAsync();

    void WriteAutoAnswer(bool armed);
}
