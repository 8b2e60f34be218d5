using Garvora.Core.Http;
using Garvora.Core.Json;
using VelreVan.Api;
using CoreJ = Garvora.Core.Json.GarvoraJson;
using ApiJ = VelreVan.Api.Model;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// An unset PbxStaffState reads as Online, not as Unknown.
/// </summary>
public enum PbxStaffState
{
    Online,
    Offline,
    Disabled,
    NoPhone,
    Unknown,
}

public enum PbxStaffFilter
{
    All,
    Problem,
    Offline,
    NoPhone,
}
