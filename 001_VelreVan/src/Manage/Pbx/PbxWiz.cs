using Garvora.Core.Json;
using VelreVan.Api.Model;
using Garvora.Core.Http;
using CoreJ = Garvora.Core.Json.GarvoraJson;
using ApiJ = VelreVan.Api.Model;

namespace VelreVan.Manage.Pbx;

public enum PbxWizGreeting
{
    DefaultTts,

    CustomUpload,
}

public enum PbxWizOff
{
    Voicemail,

    Hangup,

    Keep,
}

/// <summary>
/// An unset PbxWizCheck reads as Missing.
/// </summary>
public enum PbxWizCheck
{
    Missing,

    Saved,

    Applied,

    Verified,

    Failed,

    Unknown,
}
