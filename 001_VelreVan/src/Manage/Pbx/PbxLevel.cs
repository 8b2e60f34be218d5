using Garvora.Core.Http;
using Garvora.Core.Json;
using VelreVan.Api;
using CoreJ = Garvora.Core.Json.GarvoraJson;
using ApiJ = VelreVan.Api.Model;

namespace VelreVan.Manage.Pbx;

/// <summary>
/// An unset PbxLevel reads as Ok, not as Unknown.
/// </summary>
public enum PbxLevel
{
    Ok,
    Warn,
    Error,
    Unknown,
}
