/*
 * Enums for a route's fallback action, inbound kind and check outcome.
 */
using VelreVan.Api;

namespace VelreVan.Manage.Pbx;

public enum PbxRouteThen
{
    Voicemail,

    Hangup,
}

public enum PbxInboundKind
{
    Line,

    Provider,

    General,
}

public enum PbxCheckOutcome
{
    Wait,

    Ok,

    Fail,
}
