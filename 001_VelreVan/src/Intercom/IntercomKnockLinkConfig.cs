using Garvora.Voip.Cloud;

namespace VelreVan.Intercom;

/// <summary>
/// Куда подключается ссылка запросов: адрес сокета, бренд, id устройства сокета и место.
/// </summary>
public sealed record IntercomKnockLinkConfig(string WsUrl, string Brand, string SocketId, string LocationId)
{
	/// <summary>
	/// Id устройства сокета запросов, выведенный из <c>InstallId</c>.</summary>
		public static string SocketDeviceId(string installId) => CloudDeviceId.Of("knock-" + installId);

	/// <summary>
	/// Адрес сокета с параметром <c>type=voice</c>.
	/// </summary>
	public Uri SocketUri()
	{
		var sep = WsUrl.Contains('?') ? "&" : "/?";
		return new Uri(WsUrl.TrimEnd('/') + $"{sep}type=voice");
	}
}
