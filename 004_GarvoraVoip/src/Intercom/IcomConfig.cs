namespace Garvora.Voip.Intercom;

/// <summary>
/// Аудио интеркома: конфигурация WS-сокета интеркома (адрес, бренд,
/// идентификаторы, роль и необязательный секрет).
/// </summary>
public sealed record IcomConfig(
    string WsUrl,
    string Brand,
    string SocketId,
    string LocationId,
    string PairDeviceId,
    IcomRole Role,
    string? Secret = null)
{
    /// <summary>
    /// device_id WS-удостоверения — производный от installId (префикс <c>icom-</c>).
    /// </summary>
    public static string SocketDeviceId(string installId) => Cloud.CloudDeviceId.Of("icom-" + installId);
    /// <summary>
    /// Адрес WS сокета: всегда <c>?type=voice</c> — обязательно для voice-пира на
    /// любом хосте.
    /// </summary>
    public Uri SocketUri() =>
        new(WsUrl.TrimEnd('/') + (WsUrl.Contains('?') ? "&" : "/?") + "type=voice");

    /// <summary>ICE-серверы под конфиг: Cloudflare (anycast, без кредов),
    /// при схеме yc — собственный coturn.</summary>
    public static IReadOnlyList<string> StunOf(string cloud) =>
        cloud == "yc" ? ["stun:turn.voice.example:3479"] : ["stun:stun.cloudflare.com:3478"];
}
