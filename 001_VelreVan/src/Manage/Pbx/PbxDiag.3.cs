using System.Net.Sockets;
using System.Security.Authentication;
using Garvora.Core.Json;
using VelreVan.Api;
using ApiJ = VelreVan.Api.Model;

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

/// <summary>
/// An unset PbxDiagPhase reads as Idle.
/// </summary>
public enum PbxDiagPhase
{
    Idle,

    Waiting,

    Done,

    Timeout,
}
