namespace VelreVan;

/// <summary>
/// Root anchor for the Garvora Phone core: device platform, media and protocol name.
/// </summary>
public static class PhoneCore
{
    /// <summary>
    /// Fixed identity values for this core build.
    /// </summary>
    public const string DevicePlatform = "desktop";
    public const string DeviceMedia = "webrtc";
    public const string Protocol = "garvora-phone";
}
