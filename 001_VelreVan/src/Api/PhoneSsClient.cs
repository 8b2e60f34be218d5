namespace VelreVan.Api;

/// <summary>
/// Client identity for the user gateway: channel, app version and locale.
/// </summary>
public sealed record PhoneSsClient(string Channel, string AppVersion, string Locale)
{
    /// <summary>
    /// The Windows build identifies itself on the "web" channel.
    /// </summary>
    public const string WindowsChannel = "web";
}
