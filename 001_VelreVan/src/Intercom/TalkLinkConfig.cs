using Garvora.Voip.Cloud;

namespace VelreVan.Intercom;

/// <summary>Параметры стационарной внутренней рации: staff-сокет и talk-вызовы.</summary>
public sealed record TalkLinkConfig(string WsUrl, string Brand, string SocketId, string LocationId)
{
    /// <summary>deviceId рации: «talk-» + installId, приведённый через CloudDeviceId.</summary>
    public static string SocketDeviceId(string installId) => CloudDeviceId.Of("talk-" + installId);

    public Uri SocketUri() => new(WsUrl.TrimEnd('/') + (WsUrl.Contains('?') ? "&" : "/?") + "type=voice");
}
