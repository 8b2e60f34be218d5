/*
 * Enums for PBX hub destinations, the hub's load state and delete steps; an unset load state reads
 * as Loading.
 */
using System.Diagnostics.CodeAnalysis;

namespace VelreVan.Manage.Pbx;

public enum PbxTarget
{
    Staff,

    StaffAdd,

    Trunks,

    TrunkAdd,

    Routes,

    RouteCheck,

    Rules,

    Diag,

    DiagChain,

    DiagServer,

    Wizard,

    Billing,

    WebAdmin,

    Order,
}

public enum PbxHubLoad
{
    Loading,

    Unavailable,

    Revoked,

    Ready,
}

public enum PbxDeleteStep
{
    Confirm,
    InUse,
    Blocked,
    Done,
}
