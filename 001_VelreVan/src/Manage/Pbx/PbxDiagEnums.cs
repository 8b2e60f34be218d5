/*
 * Enums for the area a PBX diagnostic fix points to, and a four-state phase from Idle to Timeout.
 */
using System.Net.Sockets;
using System.Security.Authentication;
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

public enum PbxDiagFix
{
    Server,

    Trunks,

    TrunkAdd,

    Routes,

    Staff,

    StaffAdd,

    Order,

    Web,
}

public enum PbxDiagPhase
{
    Idle,

    Waiting,

    Done,

    Timeout,
}
