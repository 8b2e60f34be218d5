namespace VelreVan.Manage;

/// Why a manage session ended.
public enum ManageEndReason
{
    Done,
    User,
    Expired,
    /// <summary>
    /// Revoked, LocationChanged and AccountChanged end a session from outside, unlike Done and
    /// User.
    /// </summary>
    Revoked,
    LocationChanged,
    AccountChanged,
    /// <summary>
    /// RendererGone covers a web view that stopped while the session was open.
    /// </summary>
    RendererGone,
    LoadFailed,
}

/// What happens to a navigation inside the manage view.
public enum ManageNav { Load, SystemBrowser, Block }

/// Why the manage view was opened.
public enum ManagePurpose { Setup, Manage }
