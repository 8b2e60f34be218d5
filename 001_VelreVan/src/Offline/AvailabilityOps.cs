namespace VelreVan.Offline;

/// Which availability switch a grant or a pending action or a command outcome is
/// about.
public enum AvailabilityKind
{
    Pause,
    Dnd,
}

/// Which credential family carried a request.
public enum PaScope
{
    /// <summary>
    /// Each scope is a separate credential family, so a grant under one does not cover a request
    /// under another.
    /// </summary>
    Privileged,
    Data,
    Phone,
}

/// Where one grant lease stands after the server answered or was not asked.
public enum PaCloudState
{
    Ok,
    /// <summary>
    /// Degraded means the cloud answered only in part, unlike Down.
    /// </summary>
    Degraded,
    Down,
}

/// How a request reached the office.
public enum PaOpPath
{
    /// <summary>
    /// Pbx means the request went to the office phone system directly; Cloud means it went through
    /// the cloud service.
    /// </summary>
    Pbx,
    Cloud,
}

/// Where the request itself stands once it has been sent.
public enum PaOpPhase
{
    Sending,
    Pending,
    Applied,
    Conflict,
    /// <summary>
    /// Unknown means the outcome could not be learned, which is not the same as Failed.
    /// </summary>
    Unknown,
    Failed,
}

public enum PaBannerTone { Info, Waiting, Error }

/// Where the grant for a request came from.
public enum PaGrantSource
{
    PaLease,
    /// <summary>
    /// LegacyStatus is an older grant source kept beside the lease.
    /// </summary>
    LegacyStatus,
    None,
    /// <summary>
    /// LoggedOut is kept apart from None for a request made with no signed-in user.
    /// </summary>
    LoggedOut,
}
