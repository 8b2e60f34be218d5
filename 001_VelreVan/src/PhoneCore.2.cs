/*
 * Holds fixed identity strings: device platform, media type and protocol name.
 */
namespace VelreVan;

public static class PhoneCore
{
    public const string DevicePlatform = "desktop";
    public const string DeviceMedia = "webrtc";

    public const string Protocol = "garvora-phone";
}
