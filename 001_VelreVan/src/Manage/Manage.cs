/*
 * Enums for how a management view treats a navigation, its purpose, and why a session ended.
 */
using System.Diagnostics.CodeAnalysis;

namespace VelreVan.Manage;

public enum ManageNav
{
    Load,

    SystemBrowser,

    Block,
}

public enum ManagePurpose
{
    Setup,
    Manage,
}

public enum ManageEndReason
{
    Done,

    User,

    Expired,

    Revoked,

    LocationChanged,

    AccountChanged,

    RendererGone,

    LoadFailed,
}
