/*
 * Holds the settings for one intercom link and derives three values from them: the voice socket
 * address, a per-install device id and a STUN server list for a cloud name.
 */
using Garvora.Voip.Cloud;

namespace Garvora.Voip.Intercom;

public sealed record IcomConfig(
	string WsUrl,
	string Brand,
	string SocketId,
	string LocationId,
	string PairDeviceId,
	IcomRole Role,
	string? Secret = null)
{
	public static string SocketDeviceId(string installId) => CloudDeviceId.Of("icom-" + installId);

	public System.Uri SocketUri() => new(WsUrl.TrimEnd('/') + (WsUrl.Contains('?') ? "&" : "/?") + "type=voice");

	public static IReadOnlyList<string> StunOf(string cloud) => cloud == "yc" ? ["stun:turn.voice-relay.example:3479"] : ["stun:stun.cloudflare.com:3478"];
}
