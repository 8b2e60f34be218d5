namespace VelreVan.Home;

/// <summary>The icon a device gets in the list.</summary>
public enum DeviceIcon
{
    Hidden,
    Shown,
    /// <summary>
    /// DisabledActiveCall lets a row show its icon as unusable while a call is running.
    /// </summary>
    DisabledActiveCall,
}

/// <summary>What kind of device a row is.</summary>
public enum DeviceKind
{
    Android,
    Ios,
    Desktop,
    Browser,
    Extension,
    DeskPhone,
    Unknown,
}

/// <summary>What the list shows as the device's state.</summary>
public enum DeviceStatus
{
    /// Reachable right now.
    Online,
    /// Known but not reachable.
    Offline,
    Unknown,
    /// <summary>
    /// WakeReady is kept apart from Online and Offline, for a device that can be reached by waking
    /// it.
    /// </summary>
    WakeReady,
    Disabled,
}

/// Which day a device was last seen on.
public enum DeviceDay
{
    Today,
    Yesterday,
    /// <summary>
    /// Tomorrow is a listed value, so a last-seen time ahead of the local clock still maps to a
    /// day.
    /// </summary>
    Tomorrow,
    Other,
}
