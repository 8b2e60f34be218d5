/*
 * Six audit groups, numbered 0 (Staff) to 5 (Other) in listed order.
 */
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

public enum PbxAuditGroup
{
    Staff,

    Trunks,

    Routes,

    Rules,

    Server,

    Other,
}
