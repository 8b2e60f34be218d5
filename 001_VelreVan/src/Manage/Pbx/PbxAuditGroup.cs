using Garvora.Core.Http;
using VelreVan.Api;
using Garvora.Core.Json;
using ApiJ = VelreVan.Api.Model;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// An unset PbxAuditGroup reads as Staff.
/// </summary>
public enum PbxAuditGroup
{
    Staff,

    Trunks,

    Routes,

    Rules,

    Server,

    Other,
}
