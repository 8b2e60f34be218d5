using Garvora.Core.Http;
using Garvora.Core.Json;
using VelreVan.Api;
using CoreJ = Garvora.Core.Json.GarvoraJson;
using ApiJ = VelreVan.Api.Model;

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

/// <summary>
/// An unset PbxCheckOutcome reads as Wait.
/// </summary>
public enum PbxCheckOutcome
{
    Wait,

    Ok,

    Fail,
}
