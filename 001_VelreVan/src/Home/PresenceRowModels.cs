namespace VelreVan.Home;

/// The switches of the presence row.
public enum PresenceButton { OnSite, Dnd, AutoAnswer }

/// What one fact is now.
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

/// What one executed action did as a whole, and what the panel therefore says.
public enum PresenceExecKind
{
    /// <summary>
    /// None means no action ran, not that one ran and did nothing.
    /// </summary>
    None,
    Pending,
    Queued,
    /// <summary>
    /// NeedsConfirm waits for the user, while Pending and Queued wait on the system or the
    /// connection.
    /// </summary>
    NeedsConfirm,
    Unknown,
    Failed,
    /// <summary>
    /// Conflict is kept apart from Failed for a change that met a different one made elsewhere.
    /// </summary>
    Conflict,
    Staged,
    /// <summary>
    /// Woken through Already count as already executed by the port (PresenceRow relies on the order).
    /// </summary>
    Woken,
    MaybeDone,
    Already,
}

/// <summary>
/// The tone picks the colour family of the panel.
/// </summary>
public enum PresenceTone { Accent, Warm, Neutral }

/// <summary>
/// OffHours is kept apart from Paused, so the row can tell a schedule from an operator pause.
/// </summary>
public enum QueueMemberState { Off, Paused, OffHours, Active }

/// What one of the switch lines does when tapped.
public enum PresenceInteraction { Command, Refresh, CheckResult, Explain, Disabled, AlreadySending }

/// <summary>
/// These are the states of a change saved only on the device, such as the auto-answer switch.
/// </summary>
public enum PresenceLocalOutcome
{
    Saving,
    Saved,
    Failed,
}

/// Whether one switch is waiting for something, working, or done.
public enum PresencePhase
{
    Idle,
    Sending,
    /// <summary>
    /// Accepted means the request was sent and the phone system has not yet confirmed it.
    /// </summary>
    Accepted,
    SavingLocal,
    QueuedOffline,
    NeedsConfirm,
    /// <summary>
    /// Unconfirmed ends without proof either way and is not shown as Failed.
    /// </summary>
    Unconfirmed,
    Failed,
    Conflict,
    Done,
    Expired,
}

/// What one switch is shown next to.
public enum PresenceStepState
{
    Queued,
    Waiting,
    Sending,
    /// <summary>
    /// Accepted means the request was taken in; Applied means the change is in effect.
    /// </summary>
    Accepted,
    Applied,
    Failed,
    Unknown,
    Conflict,
    /// <summary>
    /// Skipped marks a step that was not run because of an earlier result.
    /// </summary>
    Skipped,
}

/// Which presence fact a request changes.
public enum PresenceField { OnSite, Dnd }

/// What the footer's action does.
public enum PresenceFooterDoes { Cancel, Retry, Check, Apply, Discard, Sound }

/// What the footer of the presence row says.
public enum PresenceFooterKind
{
    Facts,
    Unknown,
    Sending,
    /// <summary>
    /// Slow is shown in place of Sending once a send takes longer than expected.
    /// </summary>
    Slow,
    ServiceCall,
    SavingLocal,
    Partial,
    Queued,
    /// <summary>
    /// StaleAsk asks whether a queued request should still be sent after a reconnect.
    /// </summary>
    StaleAsk,
    Unconfirmed,
    Failed,
    PartialFailed,
    /// <summary>
    /// ChangedElsewhere and ChangingElsewhere tell a finished outside change from one still
    /// running.
    /// </summary>
    ChangedElsewhere,
    ChangingElsewhere,
}

/// <summary>
/// The tone picks the colour and icon of the footer.
/// </summary>
public enum PresenceFooterTone { Info, Progress, Warning, Error }

/// The icon drawn for a switch.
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

/// What a tap on a switch is planned to do.
public enum PresencePlanKind { Ignored, Refresh, Check, Explain, Command }

/// What happens to a queued request once the connection is back.
public enum PresenceReconnect { Send, Ask, Drop }

/// How a sent request ended.
public enum PresenceSendOutcome { Applied, Accepted, Unknown, Conflict, Failed, Offline }

/// Whether a service call can be placed.
public enum PresenceServiceCall { Ready, InCall, NotReady }
